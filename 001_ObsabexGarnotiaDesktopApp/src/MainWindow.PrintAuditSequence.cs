/*
 * Runs an end-to-end print self-test from inside the main window and collects result lines in a
 * report that sets the process exit code. It first feeds boundary inputs to the pure helpers on
 * PrintDevice, PrintWorker, PrintPlan and PrintSecurity. When the Microsoft Print to PDF queue
 * exists, it submits real jobs and reopens the output to check page count, orientation and
 * rendered pixels. It then drives the organizer, print dialog, reader and result views through the
 * audit hook fields, setting each hook before calling ShowPrintAsync and clearing it afterwards.
 * The finally block resets the five hook fields, writes audit.txt and sets the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns once the report is written. An exception inside the run never escapes: the inner
    /// catch turns it into a FAIL line and the finally still writes the report and sets the exit
    /// code.
    /// </summary>
    internal async Task AuditPrintAsync()
    {
        // The run object is shared by every step below: it holds the owning window, the output
        // folder beside the executable and the report list that the finally block writes out.
        var run = new SelfTest();
        run.owner = this;
        run.output = Path.Combine(AppContext.BaseDirectory, "print-audit");
        Directory.CreateDirectory(run.output);
        // The report list is created before the try so that the finally block can always write it,
        // even when the first check throws.
        run.report = new List<string>();
        try
        {
            // This inner catch stops at the first exception and skips all later steps, recording
            // one FAIL line for the whole remainder.
            try
            {
                var fixture = new PrinterScenario();
                fixture.test = run;

                // Each name is copied into a 64-char slot pre-filled with 'z'. A terminator
                // follows only names shorter than 64, so the 64-char name has none and must be
                // read whole. The empty name gets '\0' at index 0 and must parse back to an empty
                // string.
                foreach (var name in new[] { "A4", "Letter", "日本語 ukuran", "", new string('x', 64) })
                {
                    var slot = new string('z', 64).ToCharArray();
                    name.CopyTo(0, slot, 0, name.Length);
                    if (name.Length < 64) slot[name.Length] = '\0';
                    run.Check(PrintDevice.ParsePaperName(slot) == name, "64-char paper slot stops at first null, synthetic case length " + name.Length);
                }

                // Slots of length 0, 63 and 65 must each throw ArgumentException, so lengths just
                // below and just above 64 are both covered.
                foreach (var length in new[] { 0, 63, 65 })
                {
                    var rejected = false;
                    try
                    {
                        PrintDevice.ParsePaperName(new char[length]);
                    }
                    catch (ArgumentException)
                    {
                        rejected = true;
                    }
                    run.Check(rejected, "paper slot length rejected " + length);
                }

                // Counts outside 1 to 1000 must throw InvalidOperationException. This includes
                // both int extremes, where 128 times the count would not fit in an int. The next
                // check pins 128 bytes per paper: 1 gives 128 and 1000 gives 128000.
                foreach (var count in new[] { int.MinValue, -1, 0, 1001, int.MaxValue })
                {
                    var bounded = false;
                    try
                    {
                        PrintDevice.PaperBufferBytes(count);
                    }
                    catch (InvalidOperationException)
                    {
                        bounded = true;
                    }
                    run.Check(bounded, "paper count bounded " + count);
                }
                run.Check(PrintDevice.PaperBufferBytes(1) == 128 && PrintDevice.PaperBufferBytes(1000) == 128000, "paper allocation count boundaries");

                // Every status, including null and the unknown value 1, must carry the
                // unverified-reachability phrase. Status 0 must also mention the cache and 0x80
                // must mention Offline.
                foreach (var status in new int?[] { null, 0, 0x80, 1 })
                    run.Check(PrintDevice.WindowsStatus(status).Contains("Keterjangkauan belum diverifikasi", StringComparison.Ordinal), "Windows status never implies verified reachability " + status);
                run.Check(PrintDevice.WindowsStatus(0).Contains("cache", StringComparison.Ordinal) && PrintDevice.WindowsStatus(0x80).Contains("Offline", StringComparison.Ordinal), "cached ready and offline distinguished");

                // All four exception types carry the same message text, and the reason returned
                // for each must not contain it.
                foreach (var failure in new Exception[] { new IOException("SYNTHETIC_PRIVATE_VALUE"), new InvalidOperationException("SYNTHETIC_PRIVATE_VALUE"), new UnauthorizedAccessException("SYNTHETIC_PRIVATE_VALUE"), new NotSupportedException("SYNTHETIC_PRIVATE_VALUE") })
                    run.Check(!PrintWorker.SafeFailureReason(failure).Contains("SYNTHETIC_PRIVATE_VALUE", StringComparison.Ordinal), "safe reason excludes exception message " + failure.GetType().Name);

                // The calls pass mode, range text, page count and current zero-based page. "Semua
                // halaman" with 8 pages yields 0 through 7 and ignores the current index 3.
                run.Check(PrintPlan.Pages("Semua halaman", "", 8, 3).SequenceEqual(Enumerable.Range(0, 8)), "all page mapping");

                // Aspect ratios of 1:100000, 100000:1 and a huge square must each give a raster at
                // most 1600 on each side and at most 2,000,000 pixels. The product is taken in
                // ulong so that two uint sides cannot wrap.
                foreach (var size in new (double, double)[] { (1d, 100000d), (100000d, 1d), (100000d, 100000d) })
                {
                    var raster = PrintPlan.RasterSize(size.Item1, size.Item2, 800, 1600, 2e6);
                    run.Check(raster.Item1 <= 1600u && raster.Item2 <= 1600u && !((long)((ulong)raster.Item1 * raster.Item2) > 2_000_000L), "extreme-aspect preview raster bounded " + size);
                }

                // "Halaman saat ini" returns the current index itself, 3, without shifting it.
                run.Check(PrintPlan.Pages("Halaman saat ini", "", 8, 3).SequenceEqual(new[] { 3 }), "current page zero-based mapping");
                // The range text is one-based and accepts an en dash: "1, 3–5, 4" becomes 0, then
                // 2, 3, 4, and the repeated 4 is dropped.
                run.Check(PrintPlan.Pages("Rentang halaman", "1, 3–5, 4", 8, 0).SequenceEqual(new[] { 0, 2, 3, 4 }), "custom ranges and duplicate removal");

                // Each of these must throw InvalidOperationException: empty text, page 0, page 9
                // beyond 8 pages, a reversed range, an empty item, letters, a three-part range, a
                // leading minus and a decimal.
                foreach (var range in new[] { "", "0", "9", "5-2", "1,,2", "a", "1-2-3", "-1", "2.5" })
                {
                    var rejected = false;
                    try
                    {
                        PrintPlan.Pages("Rentang halaman", range, 8, 0);
                    }
                    catch (InvalidOperationException)
                    {
                        rejected = true;
                    }
                    run.Check(rejected, "invalid range rejected: " + range);
                }

                var bounds = new PrintDevice.Bounds(2480, 3508, 50, 60, 2380, 3388, 300, 300);
                // Portrait and landscape of two page sizes are placed in both modes. Fit placement
                // must stay inside the driver's printable rectangle within one unit. Actual size
                // must scale width by 300/96; for example, 595 gives 1859.375.
                foreach (var page in new (double, double)[] { (595d, 842d), (842d, 595d), (1123d, 1587d), (1587d, 1123d) })
                {
                    var fit = PrintPlan.Placement(page.Item1, page.Item2, bounds, false);
                    var actual = PrintPlan.Placement(page.Item1, page.Item2, bounds, true);
                    run.Check(fit.Item1 >= bounds.Left - 1 && fit.Item2 >= bounds.Top - 1 && fit.Item3 <= bounds.PrintableWidth + 1 && fit.Item4 <= bounds.PrintableHeight + 1, "fit within driver printable bounds " + page);
                    run.Check(Math.Abs(actual.Item3 - page.Item1 * 300d / 96d) < 0.01, "actual size uses printer DPI " + page);
                }

                // The printer list is read once and reused for the virtual-printer lookup and for
                // the final enumeration check.
                var printers = PrintDevice.Names();
                // A Guid in the fixture name keeps it apart from files left by earlier runs. The
                // hash is taken before any printing so that the end of the run can prove the
                // source bytes were never written.
                fixture.source = Path.Combine(run.output, "fixture-" + Guid.NewGuid().ToString("N") + ".pdf");
                WriteHistoryAuditFixture(fixture.source, 595, 842);
                var sourceHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fixture.source)));

                var ordinaryEncrypted = await PrintSecurity.HasEncryptionAsync(fixture.source);
                run.Check(!ordinaryEncrypted, "ordinary PDF admitted by encryption guard");

                var protectedPath = Path.Combine(run.output, "protected-" + Guid.NewGuid().ToString("N") + ".pdf");
                // The worker's "protect" operation makes an encrypted copy. The check passes only
                // if that call succeeded and the guard then flags the copy.
                var protectReply = await WorkerClient.RunAsync(new PdfRequest("protect", new[] { fixture.source }, protectedPath, "", "", 90, 20d, "", "synthetic-print-test", null, null, null, "original"), CancellationToken.None);
                var encryptedRejected = protectReply.Success && await PrintSecurity.HasEncryptionAsync(protectedPath);
                run.Check(encryptedRejected, "real encrypted PDF rejected before rendering/submission");

                var markerPath = Path.Combine(run.output, "boundary-marker.bin");
                // 65533 zero bytes are followed by "/Encrypt", so the eight token bytes straddle
                // offset 65536, a 64 KiB boundary. The guard must still find a token split that
                // way.
                File.WriteAllBytes(markerPath, new byte[65533].Concat(Encoding.ASCII.GetBytes("/Encrypt")).ToArray());
                run.Check(await PrintSecurity.HasEncryptionAsync(markerPath), "encryption token across scan buffer boundary rejected");

                // The queue is matched by exact name, ignoring case. The printer-list hook stays
                // pointed at the fixture for the dialog steps until the no-printer step replaces
                // it.
                fixture.virtualPrinter = printers.FirstOrDefault(n => n.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                auditPrintPrinters = fixture.VirtualPrinters;
                if (fixture.virtualPrinter != null)
                {
                    var virtualScope = new VirtualPrintScope();
                    using (var device = new PrintDevice(fixture.virtualPrinter))
                    {
                        // An A4 paper is preferred, with the driver's first paper used otherwise.
                        // The same paper id is reused for every later Configure call on this
                        // device.
                        var paper = device.Papers.FirstOrDefault(p => p.Name.Contains("A4", StringComparison.OrdinalIgnoreCase)) ?? device.Papers[0];
                        device.Configure(paper.Id, false, false, 1);
                        virtualScope.virtualOutput = Path.Combine(run.output, "virtual-" + Guid.NewGuid().ToString("N") + ".pdf");
                        // One page index (0) with two copies must come back as a two-page PDF,
                        // which the roundtrip check below confirms.
                        var request = new PrintWorker.Request(fixture.source, fixture.virtualPrinter, device.ExportMode(), new int[1], 2, false, virtualScope.virtualOutput);
                        var jobId = await PrintWorker.SubmitAsync(request, _ => { }, CancellationToken.None);
                        run.Check(jobId > 0, "actual isolated virtual print accepted by spooler");

                        // Opening the output runs through Task.Run, so the PDF is read off the UI
                        // thread.
                        var roundtrip = await Task.Run<Windows.Data.Pdf.PdfDocument>(virtualScope.OpenOutputAsync);
                        run.Check(roundtrip.PageCount == 2u, "actual virtual PDF roundtrip with two copies");

                        using (var cancelled = new CancellationTokenSource())
                        {
                            // The token is cancelled before the call, so SubmitAsync must throw
                            // OperationCanceledException instead of queuing a second job.
                            cancelled.Cancel();
                            var prevented = false;
                            try
                            {
                                await PrintWorker.SubmitAsync(request, _ => { }, cancelled.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                prevented = true;
                            }
                            run.Check(prevented, "pre-submit cancellation prevents another job");

                            var mixedPath = Path.Combine(run.output, "mixed-" + Guid.NewGuid().ToString("N") + ".pdf");
                            PdfReaderView.WritePrintMixed(mixedPath);
                            var rotatedPath = Path.Combine(run.output, "mixed-rotated-" + Guid.NewGuid().ToString("N") + ".pdf");
                            // The mixed-size fixture is passed through the worker's "rotate"
                            // operation. The rotated copy is the input for the orientation matrix
                            // that follows.
                            var rotateReply = await WorkerClient.RunAsync(new PdfRequest("rotate", new[] { mixedPath }, rotatedPath, "3", "", 90, 20d, "", "", null, null, null, "original"), CancellationToken.None);
                            run.Check(rotateReply.Success, "mixed A4/A3/A2 and explicit page rotation fixture validated by admitted worker");

                            // Four runs cover portrait and landscape, each with fit and actual
                            // size. Pages 0 and 2 with one copy must give two pages, and the first
                            // page's width exceeding its height must match the landscape flag.
                            foreach (var landscape in new[] { false, true })
                            {
                                foreach (var actualSize in new[] { false, true })
                                {
                                    var targetScope = new VirtualTargetScope();
                                    device.Configure(paper.Id, landscape, false, 1);
                                    targetScope.target = Path.Combine(run.output, $"virtual-{landscape}-{actualSize}-" + Guid.NewGuid().ToString("N") + ".pdf");
                                    await PrintWorker.SubmitAsync(new PrintWorker.Request(rotatedPath, fixture.virtualPrinter, device.ExportMode(), new[] { 0, 2 }, 1, actualSize, targetScope.target), _ => { }, CancellationToken.None);
                                    var document = await Task.Run<Windows.Data.Pdf.PdfDocument>(targetScope.OpenTargetAsync);
                                    using (var firstPage = document.GetPage(0))
                                    {
                                        run.Check(document.PageCount == 2u && firstPage.Size.Width > firstPage.Size.Height == landscape, $"virtual custom-page/physical-orientation roundtrip landscape={landscape} actual={actualSize}");
                                        using (var rendered = new InMemoryRandomAccessStream())
                                        {
                                            // The first page is rendered 800 wide and saved as a
                                            // PNG beside the output. The stream is rewound twice
                                            // because copying to the file leaves the position at
                                            // the end before decoding.
                                            await firstPage.RenderToStreamAsync(rendered, new PdfPageRenderOptions { DestinationWidth = 800 });
                                            rendered.Seek(0);
                                            using (var readStream = rendered.AsStreamForRead())
                                            {
                                                using (var png = new FileStream(targetScope.target + ".png", FileMode.CreateNew, FileAccess.Write))
                                                {
                                                    await readStream.CopyToAsync(png);
                                                }
                                                rendered.Seek(0);
                                                var decoder = await BitmapDecoder.CreateAsync(rendered);
                                                var provider = await decoder.GetPixelDataAsync();
                                                var pixels = provider.DetachPixelData();
                                                // Every fourth byte, the alpha byte in each group of
                                                // four, is skipped. Colour bytes below 240 count as
                                                // ink, and Take(101) stops the scan once 101 are
                                                // found, which is enough to pass.
                                                run.Check(pixels.Where((b, i) => i % 4 != 3 && b < 240).Take(101).Count() > 100, "virtual output has real rendered content " + landscape + "/" + actualSize);
                                            }
                                        }
                                    }
                                }
                            }

                            // One hundred copies of page 0 keep the job running long enough for
                            // cancellation to land mid-flight. The progress callback from
                            // virtualScope works on the same token source that is passed in.
                            var cancelPath = Path.Combine(run.output, "virtual-cancel-" + Guid.NewGuid().ToString("N") + ".pdf");
                            using (virtualScope.during = new CancellationTokenSource())
                            {
                                var cancelledDuring = false;
                                try
                                {
                                    await PrintWorker.SubmitAsync(new PrintWorker.Request(fixture.source, fixture.virtualPrinter, device.ExportMode(), Enumerable.Repeat(0, 100).ToArray(), 1, false, cancelPath), virtualScope.CancelOnProgress, virtualScope.during.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    cancelledDuring = true;
                                }
                                // Besides the cancellation exception, no job-* folder may remain
                                // in the output directory.
                                run.Check(cancelledDuring && !Directory.EnumerateDirectories(run.output, "job-*").Any(), "in-flight virtual cancellation joins child and cleans request/progress state");
                            }
                        }
                    }
                }
                else
                {
                    // Without the virtual queue, only this NOT_TESTED line is recorded and the
                    // spooler roundtrips are skipped.
                    run.report.Add("NOT_TESTED actual virtual-print roundtrip: Microsoft Print to PDF unavailable.");
                }

                // The fixture goes through the normal home and selection lists, and the step waits
                // until the run reports the organizer preview ready.
                homeFiles.Add(fixture.source);
                chosenFiles.Add(fixture.source);
                ShowOrganizer();
                var imported = await WaitFor(run.IsPreviewReady);
                run.Check(imported, "synthetic organizer import completed through existing path");
                root.UpdateLayout();
                // The Add button is found by its "Tambah PDF" label. It must contain exactly one
                // FontIcon with glyph U+E710 and no text containing a fullwidth plus.
                var addButton = Descendants(root).OfType<Microsoft.UI.Xaml.Controls.Button>().FirstOrDefault(b => Descendants(b).OfType<Microsoft.UI.Xaml.Controls.TextBlock>().Any(t => t.Text == "Tambah PDF"));
                run.Check(addButton != null && Descendants(addButton).OfType<Microsoft.UI.Xaml.Controls.FontIcon>().Count(i => i.Glyph == "\uE710") == 1 && !Descendants(addButton).OfType<Microsoft.UI.Xaml.Controls.TextBlock>().Any(t => t.Text.Contains('＋')), "organizer Add PDF uses single plus and unchanged native button");
                await run.CaptureAsync(root, "organizer-single-plus");

                if (fixture.virtualPrinter != null)
                {
                    // These status-dialog passes run only when the virtual queue exists. The
                    // window is resized to each width, and the dialog hook is set before
                    // ShowPrintAsync so that the inspection runs while the dialog is open.
                    foreach (var width in new[] { 1100, 620, 480 })
                    {
                        var statusScope = new StatusDialogScope();
                        statusScope.fixture = fixture;
                        statusScope.width = width;
                        AppWindow.Resize(new SizeInt32(statusScope.width, 600));
                        await Task.Delay(250);
                        auditPrintDialog = statusScope.InspectDialogAsync;
                        await ShowPrintAsync(statusScope.fixture.source, "SIMULASI status cetak · Tidak mengirim job", 0);
                    }
                }

                // After each layout pass at widths from 1400 down to 480, both printOpen and
                // messageOpen must be false, showing that the modal was released.
                foreach (var width in new[] { 1400, 760, 620, 480 })
                {
                    var layoutScope = new DialogLayoutCheck();
                    layoutScope.harness = fixture;
                    layoutScope.width = width;
                    AppWindow.Resize(new SizeInt32(layoutScope.width, 900));
                    await Task.Delay(250);
                    root.UpdateLayout();
                    auditPrintDialog = layoutScope.RunAsync;
                    await ShowPrintAsync(layoutScope.harness.source, "Dokumen uji", 0);
                    layoutScope.harness.test.Check(!printOpen && !messageOpen, "modal lifecycle released " + layoutScope.width);
                }

                // An empty printer list drives the no-printer path. Afterwards the notice hook
                // receives the unavailable reports for a missing file, the boundary-marker file
                // and the encrypted copy.
                auditPrintPrinters = () => Array.Empty<string>();
                auditPrintDialog = run.CheckNoPrinterAsync;
                await ShowPrintAsync(fixture.source, "Dokumen uji", 0);
                auditPrintPrinters = null;
                auditPrintDialog = null;
                auditPrintNotice = run.OnPrintUnavailable;
                await ShowPrintAsync(Path.Combine(run.output, "missing.pdf"), "Dokumen uji", 0);
                await ShowPrintAsync(markerPath, "Dokumen uji", 0);
                await ShowPrintAsync(protectedPath, "Dokumen uji", 0);
                auditPrintNotice = null;

                // The reader is moved to page 1 and its page and zoom are recorded. Printing from
                // the reader must leave both unchanged, with zoom allowed to drift by less than
                // 0.001.
                await OpenPdfReaderAsync(fixture.source, false);
                await pdfReader.NavigateAsync(1);
                var readingPage = pdfReader.ReadingPage;
                var zoom = pdfReader.ReadingViewport.ZoomFactor;
                auditPrintDialog = fixture.InspectReaderPrintDialogAsync;
                await PrintActiveAsync();
                run.Check(pdfReader.ReadingPage == readingPage && Math.Abs(pdfReader.ReadingViewport.ZoomFactor - zoom) < 0.001, "print preserves reader page and zoom");
                auditPrintDialog = null;

                // Editor routing reuses the same source and output folder and reports through
                // run.Check.
                await AuditEditorPrintRoutingAsync(fixture.source, run.output, run.Check);
                run.Check(sourceHash == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fixture.source))), "source bytes unchanged");
                // The shared print snapshot folder under the temp path must hold no files once
                // every print path has finished.
                run.Check(!Directory.EnumerateFiles(Path.Combine(Path.GetTempPath(), "ObsabexGARNOTIA-Print")).Any(), "print snapshots cleaned up");

                AppWindow.Resize(new SizeInt32(1400, 1000));
                await Task.Delay(250);
                // Result views are checked at 1400x1000. A 1500 ms pause comes before the capture
                // of the single-result card.
                ShowUnifiedResult(new[] { fixture.source }, "Hasil uji", ShowHome, null, null, null);
                root.UpdateLayout();
                await Task.Delay(1500);
                await run.CaptureAsync(latestResultCard, "result-single");
                run.Check(Descendants(root).OfType<Microsoft.UI.Xaml.Controls.Button>().Any(b => AutomationProperties.GetName(b).Contains("Cetak hasil", StringComparison.Ordinal)), "single PDF result print action");

                // The same path given twice must produce exactly two "Cetak hasil ini" buttons,
                // one per output.
                ShowUnifiedResult(new[] { fixture.source, fixture.source }, "Hasil uji", ShowHome, null, null, null);
                root.UpdateLayout();
                run.Check(Descendants(root).OfType<Microsoft.UI.Xaml.Controls.Button>().Count(b => AutomationProperties.GetName(b) == "Cetak hasil ini") == 2, "multi-output explicit per-file print selection");

                // A .jpg result must offer no button whose name contains "Cetak hasil".
                ShowUnifiedResult(new[] { Path.Combine(run.output, "image.jpg") }, "Hasil gambar", ShowHome, null, null, null);
                root.UpdateLayout();
                run.Check(!Descendants(root).OfType<Microsoft.UI.Xaml.Controls.Button>().Any(b => AutomationProperties.GetName(b).Contains("Cetak hasil", StringComparison.Ordinal)), "non-PDF results do not show print");

                // The enumeration passes either when no printers exist or when every name is
                // non-blank.
                run.Check(printers.Length == 0 || printers.All(n => !string.IsNullOrWhiteSpace(n)), $"Windows printer enumeration valid ({printers.Length})");
                run.report.Add("NOT_TESTED physical printers, monitor DPI, hardware keyboard/accessibility UAT. Only Microsoft Print to PDF used for spooler roundtrip; no physical jobs.");
            }
            catch (Exception failure)
            {
                // The exception's full text becomes one FAIL line, and the remaining steps do not
                // run.
                run.report.Add("FAIL " + failure);
            }
        }
        finally
        {
            // The hooks are reset even after a failure, including the worker and status hooks, so
            // the window returns to its normal print paths.
            auditPrintDialog = null;
            auditPrintNotice = null;
            auditPrintPrinters = null;
            auditPrintWorker = null;
            auditPrintStatus = null;
            File.WriteAllLines(Path.Combine(run.output, "audit.txt"), run.report);
            // The exit code is 1 exactly when some report line starts with "FAIL ", and 0
            // otherwise; NOT_TESTED lines do not count.
            Environment.ExitCode = run.report.Any(s => s.StartsWith("FAIL ", StringComparison.Ordinal)) ? 1 : 0;
        }
    }
}
