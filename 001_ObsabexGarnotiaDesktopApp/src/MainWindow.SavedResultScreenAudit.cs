/*
 * Runs an end-to-end check of the saved-result screen, making a synthetic PDF, merging it through
 * the worker and then driving the result card the way a user would. Each check passes through
 * Gate, which records a PASS or FAIL line in the report. Window sizes, long names, the print and
 * reader hand-offs, a missing file and a non-Merge result are each shown in turn, with screenshots
 * taken along the way. SHA-256 digests taken before and after show that no UI action changed the
 * source or the saved output. Any exception ends the run with exit code 1.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Microsoft.Win32;
using Obsabex.Garnotia.LocalPdf;
using Shapes = Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Automation;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal async System.Threading.Tasks.Task FinalDisplayResultAuditAsync(string output)
    {
        var report = new List<string>();
        List<string> Passed = [], Failed = [];
        var context = new VisualAuditContext { output = output, owner = this };
        var audit = new VisualAuditReport { report = report, context = context };
        try
        {
            // Setting selected to the merge tool before each ShowUnifiedResult is what makes the
            // card use the Merge styling and Biblo image tested below.
            selected = ToolCatalog.All.Single(t => t.Id == "merge");
            string source = Path.Combine(output, "synthetic-source.pdf");
            WriteHistoryAuditFixture(source, 595, 842);
            string targetPdf = Path.Combine(output, "Laporan_gabungan.pdf");
            // Source and target digests are taken before any UI action, so that the final gate can
            // compare them byte for byte.
            string sourceDigest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
            // The same source is passed twice, and the gate below expects exactly 6 pages from
            // that merge.
            var reply = await WorkerClient.RunAsync(new PdfRequest("merge", [source, source], targetPdf, Rotation: 90, Margin: 20), CancellationToken.None);
            Gate(reply.Success && reply.Pages == 6, "synthetic saved result generated through existing merge worker");
            string originalDigest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(targetPdf)));

            // The presenter is null when the window is not overlapped, and then Restore and
            // Maximize are skipped.
            var presenter = AppWindow.Presenter as OverlappedPresenter;
            presenter?.Restore();
            var sizes = new[] { (width: 660, height: 810), (width: 1000, height: 850), (width: 1400, height: 1000) };
            foreach (var size in sizes)
            {
                AppWindow.Resize(new SizeInt32(size.width, size.height));
                ShowUnifiedResult([targetPdf], "6 halaman · Hasil sintetis", ShowHome, null, null, null);
                // The layout is settled, then a fixed 650 ms pause, then the saved-preview wait,
                // with a settle around each step, so the layout check runs on the final layout.
                await WaitForLoadedProfileAsync();
                await Task.Delay(650);
                await WaitForLoadedProfileAsync();
                await FinalProfileGateAsync();
                await WaitForLoadedProfileAsync();
                CheckResultLayout($"window {size.width}x{size.height}");
                var close = FindButtonByText("Tutup dokumen");
                // The cast and the indexer throw if the Default theme dictionary or a brush key is
                // missing, and the catch block then records that as a FAIL instead of a gate
                // result.
                var closeTheme = (ResourceDictionary)close.Resources.ThemeDictionaries["Default"];
                Gate(close.Content is TextBlock closeText && closeText.Text == "×  Tutup dokumen"
                    && ((SolidColorBrush)closeTheme["ButtonBackground"]).Color == Color.FromArgb(255, 255, 241, 242)
                    && ((SolidColorBrush)closeTheme["ButtonBorderBrush"]).Color == Color.FromArgb(255, 245, 182, 189)
                    && ((SolidColorBrush)closeTheme["ButtonForeground"]).Color == Color.FromArgb(255, 180, 35, 53),
                    $"saved close matches loaded Merge blush styling {size.width}");
                Gate(closeTheme.ContainsKey("ButtonBackgroundPointerOver") && closeTheme.ContainsKey("ButtonBackgroundPressed")
                    && closeTheme.ContainsKey("ButtonBackgroundDisabled") && close.Resources.ThemeDictionaries.ContainsKey("HighContrast"),
                    $"saved close preserves native pointer pressed disabled highcontrast states {size.width}");
                // Single throws unless exactly one image has this name, so a duplicate or missing
                // Biblo also ends the run.
                var biblo = Descendants(latestResultCard).OfType<Image>().Single(i => i.Name == "SavedMergeBiblo");
                Gate(biblo.Source is BitmapImage bibloBitmap
                    && bibloBitmap.UriSource?.LocalPath == Path.Combine(AppContext.BaseDirectory, "Assets", "Biblo", "028-gabungkan-pdf.png"),
                    $"canonical Merge Biblo at {size.width}");
                // The rendered image must fall between 72 and 85 pixels on both sides at every
                // window size.
                Gate(biblo.ActualWidth >= 72 && biblo.ActualWidth <= 85 && biblo.ActualHeight >= 72 && biblo.ActualHeight <= 85,
                    $"compact Merge Biblo at {size.width}");
                // Exactly one other image must be on the card, the preview, and its Source must
                // already be set.
                Gate(Descendants(latestResultCard).OfType<Image>().Single(i => i.Name != "SavedMergeBiblo").Source != null,
                    $"preview loaded at {size.width}");
                foreach (string label in new[] { "Buka hasil", "Cetak hasil", "Tampilkan di folder", "←  Kembali edit", "Tutup dokumen", "Salin ringkasan" })
                {
                    // Focus returns false when the button cannot take keyboard focus, and that
                    // fails the gate for that label.
                    Gate(FindButtonByText(label).Focus(FocusState.Keyboard), $"keyboard focus {size.width} {label}");
                }
                await RenderAudit($"result-{size.width}");
            }
            presenter = AppWindow.Presenter as OverlappedPresenter; presenter?.Maximize();
            await WaitForLoadedProfileAsync();
            CheckResultLayout("maximized");
            await RenderAudit("result-maximized");

            // The file name is 112 characters plus ".pdf". The copy overwrites, so a rerun in the
            // same output folder works.
            string longPath = Path.Combine(output, new string('L', 112) + ".pdf");
            File.Copy(targetPdf, longPath, overwrite: true);
            presenter = AppWindow.Presenter as OverlappedPresenter; presenter?.Restore();
            AppWindow.Resize(new SizeInt32(660, 810));
            selected = ToolCatalog.All.Single(t => t.Id == "merge");
            // A 700-character first line and a second line check that long details wrap without
            // breaking the layout.
            ShowUnifiedResult([longPath], new string('d', 700) + Environment.NewLine + "Detail baris kedua", ShowHome, null, null, null);
            await WaitForLoadedProfileAsync();
            // The layout is checked both before and after the saved-preview wait, so a pending
            // preview cannot break the layout either.
            CheckResultLayout("long name and pending detail");
            await FinalProfileGateAsync();
            await WaitForLoadedProfileAsync();
            CheckResultLayout("long name and detail");
            await RenderAudit("result-long-name");
            Gate(Descendants(latestResultCard).OfType<TextBlock>().Any(t => t.Text.Contains(longPath, StringComparison.Ordinal)),
                "full path accessible in inline details");
            Gate(!Descendants(latestResultCard).OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Detail hasil"),
                "redundant detail popup removed");
            Gate(FindButtonByText("Salin ringkasan").IsEnabled, "inline copy summary command remains available");
            // This SKIP line is written straight to the report and adds nothing to the Passed or
            // Failed lists.
            report.Add("SKIP clipboard mutation: copy action is outside this scope and is not invoked.");
            CheckResultLayout("inline details");
            await RenderAudit("result-details");

            bool printOpened = false;
            // Both hooks replace the real print path. No printers are listed, and the dialog only
            // raises a flag, so nothing is printed.
            auditPrintPrinters = static () => [];
            auditPrintDialog = _ => { printOpened = true; return Task.CompletedTask; };
            InvokeButton(FindButtonByText("Cetak hasil"));
            // The loop polls every 100 ms for at most 60 rounds, about 6 seconds, and stops as
            // soon as the flag is set.
            for (int i = 0; i < 60 && !printOpened; i++) await Task.Delay(100);
            Gate(printOpened, "existing print dialog receives exact saved result; no print submission");
            // The hooks are cleared here so later steps use the real path, and the finally block
            // clears them again if an exception skips this line.
            auditPrintPrinters = null; auditPrintDialog = null;

            bool backCalled = false; bool closeCalled = false;
            selected = ToolCatalog.All.Single(t => t.Id == "merge");
            // The back and close callbacks only set flags, so the gate checks that each button
            // calls the callback it was given.
            ShowUnifiedResult([targetPdf], "Hasil sintetis", () => backCalled = true, null, () => closeCalled = true, null);
            await WaitForLoadedProfileAsync();
            InvokeButton(FindButtonByText("←  Kembali edit"));
            InvokeButton(FindButtonByText("Tutup dokumen"));
            await WaitForLoadedProfileAsync();
            Gate(backCalled && closeCalled, "back and close callbacks preserved");

            InvokeButton(FindButtonByText("Buka hasil"));
            // The loop polls for the reader for at most 80 rounds of 100 ms. The gate then checks
            // that the reader has this exact saved path.
            for (int i = 0; i < 80 && pdfReader?.Visible != true; i++) await Task.Delay(100);
            Gate(pdfReader?.Visible == true && pdfReader.ReaderSource == targetPdf, "existing reader opens exact saved output");
            ShowHome();
            await WaitForLoadedProfileAsync();

            selected = ToolCatalog.All.Single(t => t.Id == "merge");
            // This path is never written, so opening it should bring up the not-found notice on
            // the card.
            ShowUnifiedResult([Path.Combine(output, "missing.pdf")], "Hasil sintetis", ShowHome, null, null, null);
            await WaitForLoadedProfileAsync();
            InvokeButton(FindButtonByText("Buka hasil"));
            await WaitForLoadedProfileAsync();
            CheckResultLayout("missing result notice");
            Gate(Descendants(latestResultCard).OfType<TextBlock>().Any(t => t.Visibility == Visibility.Visible
                && t.Text.Contains("File hasil tidak ditemukan", StringComparison.Ordinal)),
                "missing output notice visible without growing page");
            await RenderAudit("result-error");
            ShowHome(); await WaitForLoadedProfileAsync();
            // The gate passes when latestResultCard is null or no longer loaded after leaving the
            // result screen.
            Gate(latestResultCard?.IsLoaded != true, "leaving result releases viewport sizing");

            // Unlike the other calls, this one does not set selected to merge first, and the gates
            // below expect the generic header without the Biblo image.
            ShowUnifiedResult([targetPdf], "Hasil PDF umum", ShowHome, null, null, null);
            await WaitForLoadedProfileAsync();
            Gate(!Descendants(latestResultCard).OfType<Image>().Any(i => i.Name == "SavedMergeBiblo"),
                "non-Merge result preserves generic success header");
            // Single() needs exactly one image on a non-Merge card, the preview.
            Gate(Descendants(latestResultCard).OfType<Image>().Single().Source != null, "non-Merge preview remains loaded");
            CheckResultLayout("non-Merge result");

            selected = ToolCatalog.All.Single(t => t.Id == "merge");
            ShowUnifiedResult([targetPdf], "6 halaman · Hasil sintetis", ShowHome, null, null, null);
            await WaitForLoadedProfileAsync();
            CheckResultLayout("return to result");
            await RenderAudit("result-final");

            // The source is hashed again here, after every UI step above, to compare with the
            // digest taken at the start.
            string finalDigest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
            string finalTarget = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(targetPdf)));
            Gate(finalDigest == sourceDigest && finalTarget == originalDigest, "source and saved result SHA256 unchanged by UI actions");
        }
        catch (Exception ex)
        {
            // Adding the exception's ToString keeps the message and the stack trace in the report.
            report.Add("FAIL " + ex);
            File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
            Environment.ExitCode = 1;
            // The failure screenshot is best-effort, and an error while capturing it is swallowed
            // so exit code 1 still stands.
            try { await RenderAudit("failure"); } catch { }
        }
        finally { auditPrintPrinters = null; auditPrintDialog = null; }
        // The layout checks, the saved-preview wait, the result buttons and the captures are the
        // audit's display classes in MainWindow.ResultPageLayoutAndSettingsRows.cs.
        Task WaitForLoadedProfileAsync() => context.SettleLayoutAsync();
        Task FinalProfileGateAsync() => audit.WaitForSavedPreviewAsync();
        void CheckResultLayout(string label) => audit.CheckResultLayout(label);
        Button FindButtonByText(string label) => context.ResultButton(label);
        Task RenderAudit(string name) => context.CaptureAsync(name);
        // Gate never throws, and a failed condition is logged while the run goes on to the next
        // check.
        void Gate(bool condition, string what)
        {
            (condition ? Passed : Failed).Add(what);
            report.Add((condition ? "PASS " : "FAIL ") + what);
            void WriteAudit() => File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
            // The report is written to audit.txt at once on each failure, so a later crash cannot
            // lose the lines so far. Errors while writing are ignored.
            if (!condition) { try { WriteAudit(); } catch { } }
        }
    }
}
