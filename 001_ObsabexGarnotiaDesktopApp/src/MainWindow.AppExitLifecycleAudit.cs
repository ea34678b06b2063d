/*
 * Audits the app-exit confirmation dialog at two window widths and for two outcomes, writing a
 * text report and PNG captures into the output folder. For each width and each expected result it
 * builds a fresh confirmation and shows it without awaiting, then checks the footer buttons, the
 * text, focus, button sizes, accessibility, the high-contrast resources and the image. It then
 * invokes the matching button through UI Automation and confirms the dialog's result. The close
 * flag, file list and draft count are read before the loops and must match after every dialog.
 * Afterwards it returns home, runs the retention audit through the same check and writes
 * audit.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;
sealed partial class MainWindow : Window
{
    internal async Task AuditAppExitLifecycle(string output)
    {
        Directory.CreateDirectory(output);
        var report = new List<string>();
        // A failed check throws; the loop below closes the open dialog before rethrowing it.
        void Check(bool ok, string label) => MainWindow.Check(ok, label, report);
        var allowClose = this.allowClose;
        var sources = files.ToArray();
        var draftCount = toolDrafts.Count;
        var presenter = AppWindow.Presenter as OverlappedPresenter;
        // Only an overlapped presenter is restored, so a maximized or minimized window returns to
        // normal size before the resizes; with any other presenter this step is skipped.
        presenter?.Restore();
        var widths = new[] { 1400, 660 };
        foreach (var width in widths)
        {
            // The 1400 width pairs with a height of 1000, and 660 with 810, so the dialog is laid
            // out in a wide window and a narrow one.
            AppWindow.Resize(new(width, width == 660 ? 810 : 1000));
            await Task.Delay(200);
            // None runs first for each width, and only that pass saves a PNG, so each width gets
            // one capture taken before any button is pressed.
            var results = new[] { ContentDialogResult.None, ContentDialogResult.Primary };
            foreach (var result in results)
            {
                var appExit = BuildAppExitConfirmation();
                // The show task is kept rather than awaited, so the checks below run while the
                // dialog is still open.
                var show = appExit.Dialog.ShowAsync();
                object? failure = null;
                try
                {
                    await Task.Delay(250);
                    appExit.Dialog.UpdateLayout();
                    Check(appExit.Dialog.PrimaryButtonText.Length == 0 && appExit.Dialog.SecondaryButtonText.Length == 0 && appExit.Dialog.CloseButtonText.Length == 0, $"{width}: no duplicate footer actions");
                    Check(Descendants(appExit.Dialog).OfType<Button>().Count(b => b.Name is "AppExitConfirm" or "AppExitReturn") == 2, $"{width}: exactly two app exit actions");
                    // The result must still be None here because no button has been invoked yet.
                    Check(appExit.Return.FocusState != FocusState.Unfocused && appExit.Result == ContentDialogResult.None, $"{width}: safe initial focus and default intent");
                    var copy = Descendants(appExit.Dialog).OfType<TextBlock>().Select(t => t.Text).ToArray();
                    foreach (var expected in new[] { "Keluar dari GARNOTIA?", "Draf dan pilihan dokumen tidak disimpan otomatis.", "Simpan hasil yang diperlukan sebelum keluar.", "File asli dan hasil tersimpan tetap aman." })
                        Check(copy.Contains(expected), $"{width}: exact copy {expected}");
                    foreach (var button in new[] { appExit.Exit, appExit.Return })
                    {
                        // Each action needs at least 44 by 44 pixels and must be no wider than the
                        // window content.
                        Check(button.ActualWidth >= 44 && button.ActualHeight >= 44 && button.ActualWidth <= root!.ActualWidth, $"{width}: {button.Name} bounded hit target");
                        Check(AutomationProperties.GetName(button).Length > 0 && button.UseSystemFocusVisuals && button.IsTabStop, $"{width}: {button.Name} native accessibility");
                    }
                    Check(appExit.Exit.Resources.ThemeDictionaries.ContainsKey("HighContrast"), $"{width}: exit native high contrast fallback");
                    var asset = Descendants(appExit.Dialog).OfType<Image>().Single(i => i.Name == "AppExitBiblo");
                    var bitmap = (BitmapImage)asset.Source;
                    Check(bitmap.PixelWidth > 0 && asset.ActualWidth > 0, $"{width}: exact asset decoded");
                    var background = Descendants(appExit.Dialog).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement");
                    Check(background.ActualWidth <= root!.ActualWidth && background.ActualHeight <= root.ActualHeight, $"{width}: modal fits client");
                    if (result == ContentDialogResult.None)
                    {
                        var before = new RenderTargetBitmap();
                        await before.RenderAsync(background);
                        var directory = await StorageFolder.GetFolderFromPathAsync(output);
                        var png = await directory.CreateFileAsync($"app-exit-{width}.png", CreationCollisionOption.ReplaceExisting);
                        IRandomAccessStream stream = await png.OpenAsync(FileAccessMode.ReadWrite);
                        try
                        {
                            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                            var pixels = await before.GetPixelsAsync();
                            // The pixels are written as premultiplied Bgra8 at 96 DPI, sized to
                            // the rendered bitmap.
                            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)before.PixelWidth, (uint)before.PixelHeight, 96, 96, pixels.ToArray());
                            await encoder.FlushAsync();
                        }
                        finally { stream.Dispose(); }
                    }
                    var clickTarget = result == ContentDialogResult.Primary ? appExit.Exit : appExit.Return;
                    ((IInvokeProvider)new ButtonAutomationPeer(clickTarget).GetPattern(PatternInterface.Invoke)).Invoke();
                    await show;
                    Check(appExit.Result == result, $"{width}: exact result mapping {result}");
                    Check(allowClose == this.allowClose && files.SequenceEqual(sources) && toolDrafts.Count == draftCount, $"{width}: dialog intent leaves close authority and session untouched");
                }
                catch (Exception exception) { failure = exception; }
                // Runs on success and on failure, so a failed check still closes the dialog and
                // awaits it before the error surfaces.
                appExit.Dialog.Hide();
                await show;
                // Capture rethrows with the original stack trace, and that stops the remaining
                // widths and outcomes.
                if (failure is not null) ExceptionDispatchInfo.Capture((Exception)failure).Throw();
            }
        }
        ShowHome();
        await Task.Delay(250);
        // Failures in the retention audit go through the same Check and end the run in the same
        // way.
        await AuditAppExitRetentionAsync((r, detail) => Check(r, detail));
        report.Add("LIMIT physical Enter/Escape, pointer states, screen reader, DPI and live high contrast remain manual/native integration checks.");
        report.Add("LIMIT this fixture verifies dialog intent only; universal menu/window routing and busy/pending guards require integrator lifecycle verification.");
        // The report is reached only when every check passed, because a failed check throws before
        // this line.
        File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
    }
}
