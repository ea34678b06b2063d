/*
 * Runs a scripted audit of the main window's startup and later behaviour. It records PASS or FAIL
 * lines in a report and sets a nonzero process exit code on any failure. AuditStartupWindowAsync
 * walks a fixed sequence: maximized checks, a snapshot, restore and resize, repeat preparation and
 * activation, navigation, a dialog, opening a generated PDF, minimize and restore, then a second
 * snapshot. SettleAsync waits between steps so each window change has landed before it is checked.
 * The local helpers share the report list and output directory, and WriteSnapshotPng turns
 * captured pixels into PNG artifacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obsabex.Garnotia.Desktop.App
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Encodes RGBA pixels, 4 bytes each, as a PNG at path, replacing an earlier file. It
        /// returns once the file is written.
        /// </summary>
        private static void WriteSnapshotPng(string path, byte[] pixels, int width, int height)
        {
            // The stream stays open until the method returns, so the flush below writes into it
            // before it is disposed.
            using var file = File.Create(path);
            // Blocks on the WinRT async calls so callers get a finished file without awaiting.
            // AsRandomAccessStream wraps the .NET stream for the encoder.
            var encoder = Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, file.AsRandomAccessStream()).AsTask().GetAwaiter().GetResult();
            // The bytes are declared premultiplied RGBA at 96 DPI.
            encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Rgba8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)width, (uint)height, 96, 96, pixels);
            encoder.FlushAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// A failed Check does not stop the run; it only sets Environment.ExitCode to 1. Only a
        /// thrown exception ends the sequence early, and the report collected so far is still
        /// written afterwards.
        /// </summary>
        internal async Task AuditStartupWindowAsync()
        {
            // Artifacts and audit.txt go beside the app binaries. CreateDirectory does nothing if
            // the folder already exists.
            string? directory = Path.Combine(AppContext.BaseDirectory, "startup-window-audit");
            Directory.CreateDirectory(directory);
            List<string> report = new List<string>();
            try
            {
                await SettleAsync();
                // Check only records the result, so a non-overlapped presenter makes the cast
                // below throw, and the catch records it.
                Check(AppWindow.Presenter is OverlappedPresenter, "normal overlapped presenter, not fullscreen");
                OverlappedPresenter? presenter = (OverlappedPresenter)AppWindow.Presenter;
                Check(presenter.State == OverlappedPresenterState.Maximized, "first activation is maximized");
                // A loaded startup PDF is required only when this variable is exactly "1".
                if (Environment.GetEnvironmentVariable("GARNOTIA_STARTUP_WINDOW_AUDIT") == "1")
                    Check(pdfReader?.ReadingDocument is not null, "real PDF startup argument loaded before window audit");
                Check(presenter.HasTitleBar && presenter.HasBorder, "native caption and border retained");
                Check(presenter.IsMinimizable && presenter.IsMaximizable && presenter.IsResizable,
                    "native window controls remain enabled");
                Check(AppWindow.IsShownInSwitchers && !presenter.IsAlwaysOnTop,
                    "ordinary taskbar/switcher window, not always on top");

                await CaptureAsync("01-maximized-content");
                // With this variable set, the maximized window stays visible for 20 seconds before
                // the sequence continues.
                if (Environment.GetEnvironmentVariable("GARNOTIA_STARTUP_WINDOW_VISUAL") == "1")
                    await Task.Delay(20_000);
                presenter.Restore();
                await SettleAsync();
                Windows.Graphics.RectInt32 workArea = DisplayArea.GetFromWindowId(AppWindow.Id,
                    DisplayAreaFallback.Nearest).WorkArea;
                Check(presenter.State == OverlappedPresenterState.Restored, "Restore works");
                // Both edges must fit. For example, with work area X=0, Width=1920, a window at
                // X=100 with Width=1850 fails because 1950 > 1920.
                Check(AppWindow.Size.Width <= workArea.Width && AppWindow.Size.Height <= workArea.Height
                    && AppWindow.Position.X >= workArea.X && AppWindow.Position.Y >= workArea.Y
                    && AppWindow.Position.X + AppWindow.Size.Width <= workArea.X + workArea.Width
                    && AppWindow.Position.Y + AppWindow.Size.Height <= workArea.Y + workArea.Height,
                    "restore rectangle fits current work area");
                WindowMinimum minimum = windowSizePolicy.Minimum;
                // Targets 900x650, shrunk to 4/5 of the work area, raised to the policy minimum,
                // then capped at the work area. Example: with a 1000x600 work area and a 500x400
                // minimum, width is min(1000, max(500, 800)) = 800 and height is min(600, max(400,
                // 480)) = 480.
                Windows.Graphics.SizeInt32 resized = new(
                    Math.Min(workArea.Width, Math.Max(minimum.Width, Math.Min(900, workArea.Width * 4 / 5))),
                    Math.Min(workArea.Height, Math.Max(minimum.Height, Math.Min(650, workArea.Height * 4 / 5))));
                AppWindow.Resize(resized);
                await SettleAsync();
                Check(AppWindow.Size.Width == resized.Width && AppWindow.Size.Height == resized.Height,
                    "user resize remains effective");
                // Repeating preparation and activation must leave the user's restored state alone.
                // Only the width is compared afterwards.
                PrepareStartupWindow();
                Activate();
                await SettleAsync();
                Check(presenter.State == OverlappedPresenterState.Restored
                    && AppWindow.Size.Width == resized.Width,
                    "repeat preparation and activation preserve user restore/resize");
                ShowSettings();
                await SettleAsync();
                ShowHome();
                await SettleAsync();
                Check(presenter.State == OverlappedPresenterState.Restored,
                    "navigation never remaximizes");
                ContentDialog? dialog = new()
                {
                    XamlRoot = root.XamlRoot,
                    Title = "Audit sintetis",
                    Content = "Jendela tetap dapat diubah ukurannya.",
                    CloseButtonText = "Tutup"
                };
                // The dialog is started but not awaited, so it stays open during the settle. Hide
                // completes the operation, which is awaited before the check.
                IAsyncOperation<ContentDialogResult>? dialogOperation = dialog.ShowAsync();
                await SettleAsync();
                dialog.Hide();
                await dialogOperation;
                Check(presenter.State == OverlappedPresenterState.Restored, "dialog never remaximizes");

                // A GUID name keeps each run's fixture separate from earlier ones in the same
                // folder.
                string? syntheticPdf = Path.Combine(directory, "synthetic-" + Guid.NewGuid().ToString("N") + ".pdf");
                WriteHistoryAuditFixture(syntheticPdf, 595, 842);
                Check(File.Exists(syntheticPdf), "synthetic PDF fixture exists");
                await OpenPdfReaderAsync(syntheticPdf, false);
                await SettleAsync();
                Check(presenter.State == OverlappedPresenterState.Restored,
                    "opening a document in the running instance never remaximizes");
                presenter.Minimize();
                await SettleAsync();
                Check(presenter.State == OverlappedPresenterState.Minimized, "Minimize works");
                presenter.Restore();
                await SettleAsync();
                Check(presenter.State == OverlappedPresenterState.Restored,
                    "restore from minimize keeps user window state");
                await CaptureAsync("02-restored-content");
            }
            catch (Exception exception)
            {
                // Only the exception type name is recorded, not its message.
                report.Add("FAIL exception " + exception.GetType().Name);
                Environment.ExitCode = 1;
            }
            // Runs after both success and failure. WriteAllLines replaces any earlier report.
            File.WriteAllLines(Path.Combine(directory, "audit.txt"), report);

            void Check(bool condition, string message)
            {
                report.Add((condition ? "PASS " : "FAIL ") + message);
                if (!condition) Environment.ExitCode = 1;
            }

            // Three 250 ms delays give the window 750 ms in total to apply layout and state
            // changes.
            async Task SettleAsync()
            {
                await Task.Delay(250);
                await Task.Delay(250);
                await Task.Delay(250);
            }

            async Task CaptureAsync(string name)
            {
                NativeCaptureResult? result = await NativeCapture.CapturePixelsAsync(this, new JsonObject {
                    ["method"] = "nativeHostSnapshot",
                    ["params"] = new JsonObject()
                });
                // Settling after the capture keeps the next window change from overlapping it.
                await SettleAsync();
                Check(result?.Success == true, name + " capture succeeded");
                // For a 1280x720 snapshot, the array must hold 1280*720*4 = 3,686,400 bytes. A
                // null result makes the lifted comparison false, and && skips the remaining member
                // accesses.
                Check(result?.PixelWidth > 0 && result.PixelHeight > 0 && result.Pixels.Length == result.PixelWidth * result.PixelHeight * 4,
                    name + " RGBA snapshot has exact dimensions");
                Check(result?.Host is { Type: "WindowRoot", ContentWidth: > 0.0, ContentHeight: > 0.0 },
                    name + " metadata includes the window root and content size");
                // Compares the snapshot with the client size at this moment, so it must run before
                // any later resize.
                Check(result?.ClientWidth == AppWindow.ClientSize.Width
                    && result.ClientHeight == AppWindow.ClientSize.Height,
                    name + " metadata matches current client size");
                Check(result?.EffectiveScale > 0.0, name + " metadata includes the effective scale");
                string? path = Path.Combine(directory, name + ".png");
                // The PNG is written whenever a width is present, even if earlier checks failed.
                // The following check therefore reflects only whether writing produced a file.
                if (result is not null && result.PixelWidth > 0)
                    WriteSnapshotPng(path, result.Pixels, result.PixelWidth, result.PixelHeight);
                Check(File.Exists(path) && new FileInfo(path).Length > 0, name + " PNG artifact exists and is non-empty");
            }
        }
    }
}
