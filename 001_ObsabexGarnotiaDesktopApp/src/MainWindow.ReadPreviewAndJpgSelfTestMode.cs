/*
 * Adds three MainWindow routines: a read-only PDF preview dialog, a prompt shown after an update,
 * and a self-test of the JPG export. Both dialogs share the messageOpen flag, so neither opens
 * while another message is up. Both pause the live editor first and resume it only after the flag
 * is cleared. The preview loads its document through the dialog's Opened handler, and offers a
 * password box only when no document was passed in. The self-test writes a two-page PDF by hand,
 * runs RunJpgExportAsync on good and bad requests, and writes its results to jpg-selftest.txt.
 */
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private async Task ShowReadPreviewAsync(string input, PdfDocument? loaded, int page, string? explanation)
    {
        // Only one message dialog may be open at a time, and none is shown while importing or
        // while a job is running.
        if (messageOpen || active is not null || importing) return;
        // PauseForReadPreview returns a resume callback, or null when there is no live editor; the
        // finally block awaits it, so the editor resumes even if building or showing the dialog
        // throws.
        var resumeEditor = liveEditor?.PauseForReadPreview();
        messageOpen = true;
        using var reader = new PdfReaderView(this, true);
        ContentDialog? dialog = null;
        var secret = new PasswordBox { Header = "Kata sandi PDF", MaxLength = 127 };
        // Clamps the viewer height to 100..600; for example, a root height of 500 gives 240, and
        // 300 gives 100.
        reader.View.Height = Math.Clamp(root.ActualHeight - 260, 100, 600);
        try
        {
            try
            {
                StackPanel content = new() { Spacing = 8 };
                if (explanation is not null)
                    content.Children.Add(HistoryText(explanation, 12, false, true));
                content.Children.Add(reader.View);
                // With no loaded document the first open may fail on an encrypted file, so the
                // user can reopen the same path and page with a typed password.
                if (loaded is null)
                {
                    var unlock = new StackPanel { Spacing = 8 };
                    unlock.Children.Add(secret);
                    var open = HistoryButton("scan-eye", "Buka dengan kata sandi", true);
                    open.Click += async (_, _) => await reader.OpenAsync(input, secret.Password, page);
                    unlock.Children.Add(open);
                    content.Children.Add(new Expander
                    {
                        Header = "PDF terkunci?",
                        Content = unlock,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    });
                }
                dialog = new()
                {
                    XamlRoot = root.XamlRoot,
                    Title = Path.GetFileName(input),
                    Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
                    CloseButtonText = "Kembali",
                    DefaultButton = ContentDialogButton.Close
                };
                ResponsiveLayout.BoundDialog(dialog, (ScrollViewer)dialog.Content, root);
                // Opened loads the document (ReadPreviewDialogScope.LoadReaderAsync, MainWindow.ReadPreviewLoadAndAudit.cs): from its path with an empty password,
                // or the passed-in document at its page, then runs the audit hook if one is set.
                dialog.Opened += new ReadPreviewDialogScope { reader = reader, dialog = dialog, secret = secret, source = new ReadPreviewSourceScope { loaded = loaded, input = input, page = page, owner = this } }.OnDialogOpened;
                await dialog.ShowAsync();
            }
            catch (Exception error) { LocalDiagnostics.Record("read-preview-dialog", error); }
        }
        finally
        {
            // Clears the typed password and releases the dialog flag on every exit path, before
            // the editor callback runs.
            secret.Password = "";
            messageOpen = false;
            if (resumeEditor is not null) await resumeEditor();
        }
    }

    private async Task ShowUpdateCompletionAsync(string nextVersion)
    {
        if (messageOpen || restartRequested) return;
        // Remembers the focused control so focus can return to it once the modal closes.
        var focused = FocusManager.GetFocusedElement(root.XamlRoot) as Microsoft.UI.Xaml.Controls.Control;
        var pauseLiveEditor = liveEditor?.PauseForReadPreview();
        messageOpen = true;
        var result = ContentDialogResult.None;
        Exception? error = null;
        try
        {
            updateCompletion = BuildUpdateCompletion(nextVersion);
            result = await updateCompletion.ShowAsync();
        }
        catch (Exception modalError) { error = modalError; }
        finally
        {
            // Clearing these in finally keeps a failed modal from blocking every later dialog.
            updateCompletion = null;
            messageOpen = false;
        }
        // Resumes the editor and restores focus before rethrowing, so a failed dialog still leaves
        // the window usable.
        if (pauseLiveEditor is not null) await pauseLiveEditor();
        if (focused is { IsLoaded: true }) focused.Focus(FocusState.Programmatic);
        // Rethrows the captured modal error with its original stack trace, after all cleanup.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        if (result == ContentDialogResult.Primary) await RestartApplication(nextVersion);
    }

    internal async Task RunJpgSelfTestAsync()
    {
        // Uses a per-run temp folder with a GUID name, so runs never share files.
        var root = Path.Combine(Path.GetTempPath(), $"garnotia-jpg-test-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var report = new List<string>();
        try
        {
            // Builds a minimal PDF: catalog, page tree, then a 200x300 portrait page and a 300x200
            // landscape page.
            var pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = [];
            string[] objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] /Resources << >> >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << >> >>"];
            for (var index = 0; index < objects.Length; index++)
            {
                // Records each object's start before appending it, because the xref table needs
                // byte offsets. The text is ASCII, so character count equals byte count; the first
                // object starts at 9, right after "%PDF-1.4\n".
                offsets.Add(pdf.Length);
                pdf.Append(CultureInfo.InvariantCulture, $"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
            }
            var xref = pdf.Length;
            // The five xref entries are the free object 0 plus the four objects, each offset
            // padded to ten digits, e.g. 9 becomes 0000000009.
            pdf.Append("xref\n0 5\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            // startxref holds the offset where the xref keyword begins.
            pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
            var source = Path.Combine(root, "synthetic.pdf");
            File.WriteAllText(source, pdf.ToString(), Encoding.ASCII);
            // Hashes the source now so the end of the test can prove no export changed it.
            var sourceHash = SHA256.HashData(File.ReadAllBytes(source));
            var output = Path.Combine(root, "result.jpg");
            var request = new PdfRequest("pdf-jpg", [source], output, "", "", 90, 20, "", "", null, null, null, "medium");
            var result = await RunJpgExportAsync(request, CancellationToken.None);
            Check(result.Success && result.Pages == 2, "two-page export", ref report);
            // A multi-page export is read back from a "result" folder beside the requested output.
            var jpegs = Directory.GetFiles(Path.Combine(root, "result"), "*.jpg").Order().ToArray();
            Check(jpegs.Length == 2, "direct JPG count", ref report);
            foreach (var image in jpegs)
            {
                using var jpeg = File.OpenRead(image);
                // Every JPEG file begins with the SOI marker bytes 0xFF 0xD8.
                Check(jpeg.ReadByte() == 0xff && jpeg.ReadByte() == 0xd8, "JPEG signature", ref report);
            }
            using (var rendered = new InMemoryRandomAccessStream())
            using (var stream = File.OpenRead(jpegs[0]))
            using (var writer = rendered.AsStreamForWrite())
            {
                await stream.CopyToAsync(writer);
                await writer.FlushAsync();
                // Rewinds the copied stream; otherwise the decoder would start reading at its end.
                rendered.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(rendered);
                // The first page is 200x300, so this expects a wider-than-tall image with a ratio
                // within 0.02 of 300/200 = 1.5, i.e. the page turned a quarter turn.
                Check(decoder.PixelWidth > decoder.PixelHeight &&
                    Math.Abs((double)decoder.PixelWidth / decoder.PixelHeight - 3.0 / 2) < 0.02,
                    "90-degree output dimensions", ref report);
            }
            // Repeats the identical request; the first run's output already exists, so this run
            // must fail.
            result = await RunJpgExportAsync(request, CancellationToken.None);
            Check(!result.Success, "existing target rejected", ref report);
            var single = Path.Combine(root, "single.jpg");
            // The with expression copies the record, changing only the output path and page range.
            result = await RunJpgExportAsync(request with { Output = single, Pages = "1" }, CancellationToken.None);
            Check(result.Success && File.Exists(single), "single page direct JPG", ref report);
            result = await RunJpgExportAsync(request with { Output = single, Pages = "1" }, CancellationToken.None);
            Check(!result.Success, "existing JPG rejected", ref report);
            // Page 3 is out of range for this two-page document.
            result = await RunJpgExportAsync(request with { Output = Path.Combine(root, "invalid.zip"), Pages = "3" },
                CancellationToken.None);
            Check(!result.Success, "invalid range rejected", ref report);
            // The token is cancelled before the call, so the export must fail.
            using var cancellation = new CancellationTokenSource(); cancellation.Cancel();
            result = await RunJpgExportAsync(request with { Output = Path.Combine(root, "cancel.zip") }, cancellation.Token);
            Check(!result.Success, "cancelled export rejected", ref report);
            Check(sourceHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(source))), "source unchanged", ref report);
            // Searches only the top level of the test folder for staging files left by any of the
            // runs.
            Check(Directory.GetFileSystemEntries(root, "*.tmp").Length == 0, "no staging leftovers", ref report);
        }
        catch (Exception error) { report.Add("FAIL " + error.GetType().Name + ": " + error.Message); }
        // The report is written to the application's base directory whether or not the checks
        // passed, replacing any earlier report.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "jpg-selftest.txt"), report);
    }
}
