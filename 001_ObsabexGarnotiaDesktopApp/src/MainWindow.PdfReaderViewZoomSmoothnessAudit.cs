/*
 * Runs a scripted zoom audit inside the PDF reader view. It writes a fixture PDF, opens it, and
 * for each window width and target scale sets a start view, drives a button step and an
 * alternating burst through ZoomController.Route, then restores the scale while a FrameSampler
 * hooked to ViewChanged and CompositionTarget.Rendering watches the frames. Render, eviction and
 * thumbnail counters are read before each run and differenced after it. Check results go through a
 * shared DiagnosticsSession into the report list, and per-run metrics go into the transitions
 * list; the finally block writes both, so partial results survive an exception.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Input;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Copies the file into the folder as its base name plus "_salinan.pdf"; GenerateUniqueName
        /// gives the copy a different name when that name is already taken, rather than failing.
        /// </summary>
        private static async Task<StorageFile> SafeCopyAsync(string original, StorageFolder folder) =>
            await (await StorageFile.GetFileFromPathAsync(original)).CopyAsync(folder, Path.GetFileNameWithoutExtension(original) + "_salinan.pdf", NameCollisionOption.GenerateUniqueName);

        internal async Task AuditSmoothnessAsync()
        {
            var output = Path.Combine(AppContext.BaseDirectory, "zoom-smoothness");
            Directory.CreateDirectory(output);
            var report = new List<string>();
            var transitions = new List<object>();
            // Only an exact, case-sensitive "--zoom-baseline" argument turns this on; the flag is
            // passed on to the session.
            var baseline = Environment.GetCommandLineArgs().Contains("--zoom-baseline", StringComparer.Ordinal);
            var session = new DiagnosticsSession { baseline = baseline, report = report, output = output, view = this };
            void Check(bool value, string name) => session.Check(value, name);
            Task CaptureAsync(string name) => session.CaptureAsync(name);
            Task SettleAsync() => SettleLayoutAsync();
            try
            {
                var fixture = Path.Combine(output, "mixed.pdf");
                WriteZoomSurfaceFixture(fixture);
                // The hash is taken before the file is opened, so the comparison at the end is
                // against untouched bytes.
                var before = SHA256.HashData(await File.ReadAllBytesAsync(fixture));
                await OpenAsync(fixture, "");
                await SettleAsync();
                // Two widths times four factors gives eight runs, each with its own sampler and
                // checks.
                foreach (var width in new[] { 1586, 720 })
                {
                    foreach (var factor in new[] { 0.5f, 1f, 1.25f, 2f })
                    {
                        // The window is resized on every inner pass, not only when the width
                        // changes, so each factor starts from the same 900-pixel-high window.
                        owner.AppWindow.Resize(new(width, 900));
                        await SettleAsync();
                        fit = false;
                        // Jumps without animation so that the view top sits 180 px below the
                        // scaled top of slot index 5; for example, Top 4000 at factor 1.25 gives
                        // offset 5180.
                        viewport.ChangeView(null, pageSlots[5].Top * factor + 180, factor, true);
                        await SettleAsync();
                        var rendersBefore = pageRenderRequests;
                        var evictionsBefore = bitmapEvictions;
                        var thumbnailsBefore = thumbnailRebuilds;
                        // Only slots that already hold a decoded image are handed to the sampler
                        // as pages that must stay painted.
                        var sampler = new FrameSampler { session = session, retained = pageSlots.Where(p => p.Image.Source is not null).ToArray() };
                        var frameIdentities = pageSlots.Select(p => p.Frame).ToArray();
                        // Content-space y of the viewport centre; offset 1000, height 800 and zoom
                        // 2 give (1000 + 400) / 2 = 700.
                        var anchor = (viewport.VerticalOffset + viewport.ActualHeight / 2) / viewport.ZoomFactor;
                        sampler.lastRenderCount = pageRenderRequests;
                        sampler.blankSamples = new List<string>();
                        viewport.ViewChanged += sampler.OnViewChanged;
                        CompositionTarget.Rendering += sampler.Sample;
                        // The finally block unhooks both handlers, so a throwing check cannot
                        // leave a sampler attached to later runs.
                        try
                        {
                            // One step of +1, with five captures about 20 ms apart to record
                            // frames while the zoom is still in motion.
                            ZoomController.Route(viewport, 1);
                            for (var step = 0; step < 5; step++)
                            {
                                await Task.Delay(20);
                                await CaptureAsync($"{width}-{factor:0.##}-{step}");
                            }

                            await SettleAsync();
                            // After the step, the centre may drift by less than 3 content units
                            // from the anchor.
                            Check(Math.Abs((viewport.VerticalOffset + viewport.ActualHeight / 2) / viewport.ZoomFactor - anchor) < 3.0, $"button center anchor {width}/{factor}");
                            for (var step = 0; step < 8; step++)
                            {
                                // Eight alternating steps of -1 and +1 end on +1 and sum to zero.
                                ZoomController.Route(viewport, step % 2 == 0 ? -1 : 1);
                                await Task.Delay(25);
                            }

                            await SettleAsync();
                            var centerX = (viewport.HorizontalOffset + viewport.ActualWidth / 2) / viewport.ZoomFactor;
                            var centerY = (viewport.VerticalOffset + viewport.ActualHeight / 2) / viewport.ZoomFactor;
                            // Returns to the target factor while keeping the current content
                            // centre; centre y 700 at factor 0.5 with height 800 gives 350 - 400 =
                            // -50, which is clamped to 0.
                            viewport.ChangeView(Math.Max(0, centerX * factor - viewport.ActualWidth / 2), Math.Max(0, centerY * factor - viewport.ActualHeight / 2), factor, false);
                            await SettleAsync();
                            transitions.Add(new
                            {
                                requestedWidth = width,
                                targetFactor = factor,
                                sampler.frames,
                                sampler.blank,
                                sampler.lost,
                                renders = pageRenderRequests - rendersBefore,
                                evictions = bitmapEvictions - evictionsBefore,
                                sampler.scaleChangingRenders,
                                sampler.peakPixels,
                                sampler.blankSamples,
                            });
                            Check(sampler.frames > 0 && sampler.blank == 0 && sampler.lost == 0, $"retained visible pages never clear during burst/native zoom {width}/{factor}");
                            Check(pageSlots.Select(p => p.Frame).SequenceEqual(frameIdentities) && thumbnailRebuilds == thumbnailsBefore, $"page and thumbnail identities stable {width}/{factor}");
                            Check(sampler.scaleChangingRenders == 0, $"no raster work at intermediate native scale {width}/{factor}");
                            // Each slot's raster area is its render width times the height scaled
                            // by the image aspect ratio; the sum over all slots must stay within
                            // 8,000,000 pixels.
                            Check(pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width) <= 8_000_000, $"steady raster budget {width}/{factor}");
                        }
                        finally
                        {
                            CompositionTarget.Rendering -= sampler.Sample;
                            viewport.ViewChanged -= sampler.OnViewChanged;
                        }
                    }
                }

                foreach (var preset in new[] { "50%", "100%", "125%", "200%", "500%" })
                {
                    zoomControls.Percent.SelectedItem = preset;
                    await SettleAsync();
                    // The preset text is parsed within the range 0.1 to 5.0, and the applied zoom
                    // must match the parsed scale within 0.001.
                    Check(ZoomController.TryPercent(preset, 0.1, 5.0, out var scale) && Math.Abs(viewport.ZoomFactor - scale) < 0.001, "editable preset uses actual scale " + preset);
                    Check(pageSlots.Any(p => p.Image.Source is not null), "preset retains decoded page " + preset);
                }

                ZoomController.Route(viewport, 0);
                await SettleAsync();
                FitPreview(false);
                // Waits for the pending render before settling, so the zoom factor is read after
                // the fit is applied.
                await Rendering;
                await SettleAsync();
                Check(Math.Abs(viewport.ZoomFactor - FitFactor()) < 0.001, "fit page retains truthful percentage");
                FitPreview(true);
                await Rendering;
                await SettleAsync();
                Check(Math.Abs(viewport.ZoomFactor - FitFactor()) < 0.001, "fit width retains truthful percentage");
                var after = SHA256.HashData(await File.ReadAllBytesAsync(fixture));
                Check(before.SequenceEqual(after), "zoom leaves source PDF bytes unchanged");
                // Recorded only when every step ran without an exception.
                report.Add("NOT_TESTED physical pinch, monitor DPI, user PDF and every GPU frame; native ChangeView and sampled WinUI captures only.");
            }
            catch (Exception ex)
            {
                report.Add("FAIL " + ex);
                // Any exception ends the whole audit and is logged with a FAIL prefix and a
                // non-zero exit code.
                Environment.ExitCode = 1;
            }
            finally
            {
                // Runs even after a failure, so transitions.json may hold only the runs that
                // finished.
                await File.WriteAllLinesAsync(Path.Combine(output, "audit.txt"), report);
                await File.WriteAllTextAsync(Path.Combine(output, "transitions.json"), JsonSerializer.Serialize(transitions));
            }
        }
    }
}
