/*
 * Wraps one Windows printer: the constructor opens it by name, loads the driver's current DEVMODE
 * into an unmanaged buffer, and reads its paper list, color, duplex and landscape support and its
 * spooler status. Configure, ImportMode and Preferences change that shared buffer, and each passes
 * it back through DocumentProperties so the driver merges it. ExportMode copies the buffer out.
 * CreateContext builds a GDI device context from the buffer, so settings must be applied before
 * the context is created. Callers use the exposed GDI entry points to drive the page output, and
 * Dispose releases the buffer and the printer handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed class PrintDevice : IDisposable
{
    private IntPtr printer;
    /// <summary>
    /// Holds the driver's DEVMODEW. Every property and method that reads or writes it needs it to
    /// still be allocated, so none of them may run after Dispose.
    /// </summary>
    private IntPtr mode;
    /// <summary>
    /// The size the driver reported, which includes its private extra bytes. ExportMode, ImportMode
    /// and SupportsColorMode copy exactly this many bytes.
    /// </summary>
    private int modeSize;
    private bool colorSelectable;
    internal string Name { get; }
    internal bool Duplex { get; }
    internal bool Color => colorSelectable;
    internal bool Landscape { get; }
    /// <summary>
    /// These read DEVMODEW fields live from the buffer: dmOrientation at offset 76, dmPaperSize at
    /// 78, dmColor at 92 and dmDuplex at 94.
    /// </summary>
    internal short PaperId => Marshal.ReadInt16(mode, 78);
    internal short ColorMode => Marshal.ReadInt16(mode, 92);
    internal short DuplexMode => Marshal.ReadInt16(mode, 94);
    internal short Orientation => Marshal.ReadInt16(mode, 76);

    internal static string WindowsStatus(int? state)
    {
        // Bit 0x80 is PRINTER_STATUS_OFFLINE, and it is checked before the generic nonzero case.
        // For example, 0x88 reports offline, while 0x08 reports that the printer needs attention.
        var value = state is null
            ? "Status Windows tidak tersedia"
            : state == 0
                ? "Siap menurut Windows (dapat berasal dari cache)"
                : (state & 0x80) != 0
                    ? "Offline menurut Windows"
                    : "Printer membutuhkan perhatian menurut Windows";
        // Every message ends with this suffix, because a spooler status alone does not prove the
        // printer can be reached.
        return value + " · Keterjangkauan belum diverifikasi.";
    }

    private string ReadWindowsStatus()
    {
        // The first call passes no buffer and only asks for the size of PRINTER_INFO_6, whose
        // single field is the status DWORD. A size outside 4 to 64 KiB falls back to the
        // unavailable text.
        GetPrinter(printer, 6, IntPtr.Zero, 0, out var needed);
        if (needed is < 4 or > 65536) return WindowsStatus(null);
        var output = Marshal.AllocHGlobal((int)needed);
        try
        {
            return !GetPrinter(printer, 6, output, needed, out _)
                ? WindowsStatus(null)
                : WindowsStatus(Marshal.ReadInt32(output));
        }
        finally { Marshal.FreeHGlobal(output); }
    }

    internal static string ParsePaperName(ReadOnlySpan<char> slot)
    {
        if (slot.Length != 64)
            throw new ArgumentException("Slot nama kertas harus 64 karakter.", nameof(slot));
        // The driver fills fixed 64-character slots. The text is cut at the first NUL, and a slot
        // with no NUL is kept whole.
        var terminator = slot.IndexOf('\0');
        return new string(terminator < 0 ? slot : slot[..terminator]);
    }

    internal static int PaperBufferBytes(int count)
    {
        if (count is < 1 or > 1000) throw new InvalidOperationException("Ukuran kertas driver tidak tersedia.");
        // Each paper name slot holds 64 UTF-16 characters, which is 128 bytes. For example, 30
        // papers need 3840 bytes.
        return checked(count * 128);
    }

    internal static string[] Names()
    {
        // Flags 0x06 combine local printers and connections. The first call asks for the byte
        // count only.
        EnumPrinters(0x06, null, 4, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return [];
        if (needed > 4_194_304) throw new InvalidOperationException("Daftar printer terlalu besar.");
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(0x06, null, 4, buffer, needed, out _, out var count))
                throw new InvalidOperationException("Printer Windows tidak tersedia.");
            // A PRINTER_INFO_4 entry holds two pointers and a DWORD, which is 24 bytes with
            // padding on 64-bit and 12 bytes on 32-bit. The name pointer is the first field of
            // each entry.
            var stride = IntPtr.Size == 8 ? 24 : 12;
            // Distinct drops names that appear in both the local and the connection lists.
            return Enumerable.Range(0, checked((int)count))
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, i * stride)))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct().ToArray();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    internal List<Paper> Papers { get; } = new();
    internal string Status { get; } = "Status Windows tidak tersedia · Keterjangkauan belum diverifikasi.";

    internal PrintDevice(string name)
    {
        Name = name;
        try
        {
            if (!OpenPrinter(name, out printer, IntPtr.Zero))
                throw new InvalidOperationException("Printer tidak dapat diakses.");
            // With no buffers and mode 0, DocumentProperties returns the DEVMODE size. A size
            // below 220 cannot hold the public DEVMODEW fields that this class reads.
            var size = DocumentProperties(IntPtr.Zero, printer, name, IntPtr.Zero, IntPtr.Zero, 0);
            if (size is < 220 or > 1_048_576)
                throw new InvalidOperationException("Driver printer tidak didukung.");
            modeSize = size;
            mode = Marshal.AllocHGlobal(size);
            // Mode 2 (DM_OUT_BUFFER) fills the buffer with the driver's current settings. The call
            // returns 1 (IDOK) on success.
            if (DocumentProperties(IntPtr.Zero, printer, name, mode, IntPtr.Zero, 2) != 1)
                throw new InvalidOperationException("Pengaturan printer tidak tersedia.");
            var count = Capability(2);
            var nameBytes = PaperBufferBytes(count);
            // Capability 2 (DC_PAPERS) and 16 (DC_PAPERNAMES) must report the same count so that
            // the IDs and names pair up by index. Both are queried again below with buffers, and
            // the counts are checked again.
            if (Capability(16) != count)
                throw new InvalidOperationException("Daftar kertas berubah.");
            var ids = Marshal.AllocHGlobal(count * 2);
            var names = Marshal.AllocHGlobal(nameBytes);
            try
            {
                // The name buffer is zeroed first, so any slot the driver leaves short reads as
                // NUL-terminated.
                Marshal.Copy(new byte[nameBytes], 0, names, nameBytes);
                if (DeviceCapabilities(name, null, 2, ids, mode) != count
                    || DeviceCapabilities(name, null, 16, names, mode) != count)
                    throw new InvalidOperationException("Daftar kertas berubah.");
                for (var i = 0; i < count; i++)
                    Papers.Add(new Paper(Marshal.ReadInt16(ids, i * 2),
                        ParsePaperName(Marshal.PtrToStringUni(names + i * 128, 64))));
            }
            finally { Marshal.FreeHGlobal(ids); Marshal.FreeHGlobal(names); }
            // A printer counts as color-selectable only when DC_COLORDEVICE (32) reports 1 and the
            // driver keeps both monochrome (1) and color (2) when each is tried.
            colorSelectable = Capability(32) == 1 && SupportsColorMode(1) && SupportsColorMode(2);
            // Capability 7 is DC_DUPLEX. Capability 17 is DC_ORIENTATION, and it returns 0 when
            // landscape is not supported.
            Duplex = Capability(7) == 1;
            Landscape = Capability(17) > 0;
            Status = ReadWindowsStatus();
        }
        catch
        {
            // Dispose frees whatever was allocated before the failure, which is why it checks each
            // handle first.
            Dispose();
            throw;
        }
    }

    private int Capability(short kind) => DeviceCapabilities(Name, null, kind, IntPtr.Zero, mode);

    private bool SupportsColorMode(short value)
    {
        var candidate = Marshal.AllocHGlobal(modeSize);
        try
        {
            // The probe works on a copy of the current settings, so the real buffer is never
            // changed while testing.
            Marshal.Copy(ExportMode(), 0, candidate, modeSize);
            // Offset 72 is dmFields, and 2048 is DM_COLOR.
            var flags = Marshal.ReadInt32(candidate, 72) | 2048;
            Marshal.WriteInt32(candidate, 72, flags);
            Marshal.WriteInt16(candidate, 92, value);
            // Flags 8|2 (DM_IN_BUFFER|DM_OUT_BUFFER) merge the buffer in place. The mode passes
            // only if the driver returns IDOK and still reports DM_COLOR with the requested value.
            return DocumentProperties(IntPtr.Zero, printer, Name, candidate, candidate, 8 | 2) == 1
                && (Marshal.ReadInt32(candidate, 72) & 2048) != 0
                && Marshal.ReadInt16(candidate, 92) == value;
        }
        finally { Marshal.FreeHGlobal(candidate); }
    }

    internal void Preferences(IntPtr window)
    {
        // Adding 4 (DM_IN_PROMPT) shows the driver's dialog owned by the window, and the result is
        // written back into the shared buffer. Only a negative result counts as a failure.
        if (DocumentProperties(window, printer, Name, mode, mode, 2 | 8 | 4) < 0)
            throw new InvalidOperationException("Preferensi driver gagal.");
    }

    internal void Configure(short paper, bool landscape, bool color, short duplex)
    {
        // DM_PAPERLENGTH (4) and DM_PAPERWIDTH (8) are cleared so the size comes from the paper ID
        // rather than from custom dimensions. The flags set here are orientation, paper size,
        // scale and copies.
        var flags = Marshal.ReadInt32(mode, 72) & ~(4 | 8);
        flags |= 1 | 2 | 16 | 256;
        // Scale is set to 100 percent and copies to 1.
        Marshal.WriteInt16(mode, 84, 100);
        Marshal.WriteInt16(mode, 76, landscape ? (short)2 : (short)1);
        Marshal.WriteInt16(mode, 78, paper);
        Marshal.WriteInt16(mode, 86, 1);
        // Color and duplex are written only when the constructor found the printer supports them,
        // so an unsupported choice is ignored rather than sent to the driver.
        if (Color)
        {
            flags |= 2048;
            Marshal.WriteInt16(mode, 92, color ? (short)2 : (short)1);
        }
        if (Duplex)
        {
            flags |= 4096;
            Marshal.WriteInt16(mode, 94, duplex);
        }
        Marshal.WriteInt32(mode, 72, flags);
        // After the merge, each value is read back, because a driver can return IDOK and still
        // replace a value. For example, asking for landscape writes 2 and requires 2 again here.
        if (DocumentProperties(IntPtr.Zero, printer, Name, mode, mode, 8 | 2) != 1)
            throw new InvalidOperationException("Driver menolak pengaturan.");
        if (PaperId != paper || Orientation != (landscape ? 2 : 1))
            throw new InvalidOperationException("Driver tidak mendukung tata letak yang dipilih.");
        if (Color && ColorMode != (color ? 2 : 1) || Duplex && DuplexMode != duplex || Marshal.ReadInt16(mode, 86) > 1)
            throw new InvalidOperationException("Driver tidak mendukung pilihan warna, dua sisi atau salinan ini.");
    }

    internal byte[] ExportMode()
    {
        var bytes = new byte[modeSize];
        Marshal.Copy(mode, bytes, 0, bytes.Length);
        return bytes;
    }

    internal void ImportMode(byte[] bytes)
    {
        // Offsets 68 and 70 are dmSize and dmDriverExtra, and together they must fit the array.
        // For example, a dmSize of 220 with 100 extra bytes needs at least 320 bytes.
        if (bytes.Length != modeSize
            || BitConverter.ToUInt16(bytes, 68) is < 220 || BitConverter.ToUInt16(bytes, 68) + BitConverter.ToUInt16(bytes, 70) > bytes.Length)
            throw new InvalidOperationException("Pengaturan driver berubah.");
        Marshal.Copy(bytes, 0, mode, bytes.Length);
        // The imported bytes are merged through the driver so that it validates them.
        if (DocumentProperties(IntPtr.Zero, printer, Name, mode, mode, 8 | 2) != 1)
            throw new InvalidOperationException("Pengaturan driver ditolak.");
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern bool SetJob(IntPtr handle, uint job, uint level, IntPtr info, uint command);

    internal static void CancelJob(string name, int job)
    {
        if (OpenPrinter(name, out var handle, IntPtr.Zero))
        {
            // Command 3 is JOB_CONTROL_CANCEL. Nothing happens when the printer cannot be opened.
            try { SetJob(handle, (uint)job, 0, IntPtr.Zero, 3); }
            finally { ClosePrinter(handle); }
        }
    }

    internal IntPtr CreateContext()
    {
        // The context reflects the buffer as it is at the time of this call. The caller owns the
        // returned DC and must release it with DeleteDC.
        var dc = CreateDC("WINSPOOL", Name, null, mode);
        if (dc == IntPtr.Zero) throw new InvalidOperationException("Driver tidak menyediakan konteks cetak.");
        return dc;
    }

    internal Bounds Geometry()
    {
        var dc = CreateContext();
        try { return Geometry(dc); }
        finally { _ = DeleteDC(dc); }
    }

    internal static Bounds Geometry(IntPtr dc)
    {
        // The indexes are PHYSICALWIDTH/HEIGHT (110/111), PHYSICALOFFSETX/Y (112/113),
        // HORZRES/VERTRES (8/10) and LOGPIXELSX/Y (88/90), and they are in the record's parameter
        // order.
        var bounds = new Bounds(GetDeviceCaps(dc, 110), GetDeviceCaps(dc, 111), GetDeviceCaps(dc, 112), GetDeviceCaps(dc, 113),
            GetDeviceCaps(dc, 8), GetDeviceCaps(dc, 10), GetDeviceCaps(dc, 88), GetDeviceCaps(dc, 90));
        // The offsets may legitimately be zero, so only sizes and resolution must be positive.
        if (bounds.Width <= 0 || bounds.Height <= 0 || bounds.PrintableWidth <= 0
            || bounds.PrintableHeight <= 0 || bounds.DpiX <= 0 || bounds.DpiY <= 0)
            throw new InvalidOperationException("Area cetak driver tidak valid.");
        return bounds;
    }

    internal sealed record Paper(short Id, string Name)
    {
        public override string ToString() => Name;
    }
    internal sealed record Bounds(int Width, int Height, int Left, int Top, int PrintableWidth, int PrintableHeight, int DpiX, int DpiY);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr data, uint size, out uint needed, out uint returned);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DocumentProperties(IntPtr window, IntPtr printer, string name, IntPtr output, IntPtr input, uint flags);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DeviceCapabilities(string name, string port, short capability, IntPtr output, IntPtr mode);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(IntPtr printer, uint level, IntPtr output, uint size, out uint needed);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr mode);
    [DllImport("gdi32.dll")]
    internal static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr dc, int index);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DocInfo { internal int Size; internal string Name, Output, Type; internal int Flags; }
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int StartDoc(IntPtr dc, ref DocInfo info);
    [DllImport("gdi32.dll")]
    internal static extern int StartPage(IntPtr dc);
    [DllImport("gdi32.dll")]
    internal static extern int EndPage(IntPtr dc);
    [DllImport("gdi32.dll")]
    internal static extern int EndDoc(IntPtr dc);
    [DllImport("gdi32.dll")]
    internal static extern int AbortDoc(IntPtr dc);
    [StructLayout(LayoutKind.Sequential)]
    internal struct BitmapInfo
    { internal uint Size; internal int Width, Height; internal ushort Planes, Bits; internal uint Compression, Bytes;
      internal int X, Y; internal uint Used, Important; }
    [DllImport("gdi32.dll")]
    internal static extern int StretchDIBits(IntPtr dc, int x, int y, int width, int height, int sx, int sy, int sw, int sh,
        byte[] pixels, ref BitmapInfo info, uint usage, uint rop);

    public void Dispose()
    {
        // Zeroing the handles after release makes a repeated Dispose harmless.
        if (mode != IntPtr.Zero) { Marshal.FreeHGlobal(mode); mode = IntPtr.Zero; }
        if (printer != IntPtr.Zero) { ClosePrinter(printer); printer = IntPtr.Zero; }
    }
}
