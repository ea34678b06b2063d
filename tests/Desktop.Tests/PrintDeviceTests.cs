using Obsabex.Garnotia.Desktop.App;

namespace Garnotia.Desktop.Tests;

/// <summary>The printer rules the print dialog reads: the status words that hold back "Cetak", and the driver's paper slots.</summary>
public sealed class PrintDeviceTests
{
    [Fact]
    public void Printer_status_words_and_paper_slots()
    {
        Assert.Contains("Offline", PrintDevice.WindowsStatus(0x80 | 0x2));
        Assert.Contains("perhatian", PrintDevice.WindowsStatus(0x2));
        Assert.DoesNotContain("Offline", PrintDevice.WindowsStatus(0));
        Assert.DoesNotContain("perhatian", PrintDevice.WindowsStatus(0));
        Assert.Equal("A4", PrintDevice.ParsePaperName(("A4" + new string('\0', 62)).AsSpan()));
        Assert.Throws<ArgumentException>(() => PrintDevice.ParsePaperName("A4".AsSpan()));
        Assert.Equal(128_000, PrintDevice.PaperBufferBytes(1000));
        Assert.Throws<InvalidOperationException>(() => PrintDevice.PaperBufferBytes(1001));
    }
}
