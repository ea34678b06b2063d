using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    sealed partial class PrintDialogState
    {
        internal async Task RenderPreviewAsync()
        {
            if (pdf == null || refreshing || sending)
            {
                return;
            }

            // Each call takes a new version number, so a render that finishes after a later call
            // started can tell it is stale and drop its result.
            int requested = ++version;
            SetSubmitEnabled(false);
            notice.Visibility = Visibility.Visible;
            try
            {
                pages = PrintPlan.Pages((string)selection.SelectedItem, custom.Text, (int)pdf.PageCount, printerSource.current);
                PrintDevice.Paper paper = device != null ? papers.SelectedItem as PrintDevice.Paper : null;
                if (paper == null)
                {
                    notice.Text = "Tidak ada printer yang tersedia. Periksa Windows atau sambungan printer.";
                    return;
                }
                // Copies must be a whole number from 1 to 99, and copies times pages must not
                // exceed 10,000. For example, 99 copies of 102 pages makes 10,098 and is rejected.
                // The message is shown to the user through the InvalidOperationException catch
                // below.
                if (!(double.IsFinite(copies.Value) && copies.Value == Math.Truncate(copies.Value) && !(copies.Value < 1.0) && !(copies.Value > 99.0)) || copies.Value * pages.Length > 10000.0)
                {
                    throw new InvalidOperationException("Salinan harus 1–99; maksimal 10.000 lembar.");
                }
                device.Configure(paper.Id, orientation.SelectedIndex == 1, color.IsChecked == true, (short)(duplex.SelectedIndex + 1));
                PrintDevice.Bounds area = device.Geometry();
                // This needs at least one page. With an empty list the maximum is -1, below the
                // minimum, so Math.Clamp throws and the catch handles it.
                cursor = Math.Clamp(cursor, 0, pages.Length - 1);
                using PdfPage page = pdf.GetPage((uint)pages[cursor]);
                (double left, double top, double width, double height) = PrintPlan.Placement(page.Size.Width, page.Size.Height, area, scaling.SelectedIndex == 1);
                sheet.Width = ToDipX(area.Width, area);
                sheet.Height = ToDipY(area.Height, area);
                image.Clip = new RectangleGeometry
                {
                    Rect = new Rect(ToDipX(area.Left - left, area), ToDipY(area.Top - top, area), ToDipX(area.PrintableWidth, area), ToDipY(area.PrintableHeight, area))
                };
                image.Width = ToDipX(width, area);
                image.Height = ToDipY(height, area);
                Canvas.SetLeft(image, ToDipX(left, area));
                Canvas.SetTop(image, ToDipY(top, area));
                boundary.Width = ToDipX(area.PrintableWidth, area);
                boundary.Height = ToDipY(area.PrintableHeight, area);
                // The outline widens with the sheet but never drops below 1. For example, a sheet
                // 800 wide gives a stroke of 2.
                boundary.StrokeThickness = Math.Max(1.0, sheet.Width / 400.0);
                Canvas.SetLeft(boundary, ToDipX(area.Left, area));
                Canvas.SetTop(boundary, ToDipY(area.Top, area));
                (uint rasterWidth, uint rasterHeight) = PrintPlan.RasterSize(page.Size.Width, page.Size.Height, 800, 1600, 2000000.0);
                using var stream = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
                {
                    DestinationWidth = rasterWidth,
                    DestinationHeight = rasterHeight
                });
                // The render leaves the position at the end, so the stream is rewound before the
                // bitmap reads it.
                stream.Seek(0uL);
                var rendered = new BitmapImage();
                await rendered.SetSourceAsync(stream);
                // Another preview may have started during the awaits above; only the newest one
                // may update the controls.
                if (requested != version)
                {
                    return;
                }
                image.Source = rendered;
                counter.Text = $"{cursor + 1} dari {pages.Length}";
                prev.IsEnabled = cursor > 0;
                next.IsEnabled = cursor + 1 < pages.Length;
                printerStatus.Text = device.Status;
                if (printerSource.owner.auditPrintStatus != null)
                {
                    printerStatus.Text = printerSource.owner.auditPrintStatus;
                }
                summary.Text = $"{pages.Length} halaman · {copies.Value:0} salinan · {paper.Name} · {orientation.SelectedItem}";
                // Readiness comes only from the status text. An audit status replaces the device
                // status first, so it decides readiness when set.
                bool ready = !printerStatus.Text.Contains("Offline", StringComparison.Ordinal) && !printerStatus.Text.Contains("perhatian", StringComparison.Ordinal);
                notice.Text = ready ? "Printer terdaftar di Windows; keterjangkauan belum diverifikasi. Periksa sambungan dan antrean bila pengiriman gagal." : "Windows melaporkan printer offline/perlu perhatian. Periksa sambungan/antrean; pilih ulang printer.";
                // The general notice is hidden only while a job notice is showing and the printer
                // looks ready.
                if (jobNotice.Visibility == Visibility.Visible && ready)
                {
                    notice.Visibility = Visibility.Collapsed;
                }
                SetSubmitEnabled(ready);
                dialog.Tag = device.Name;
            }
            catch (Exception ex)
            {
                LocalDiagnostics.Record("print-preview", ex);
                // Only InvalidOperationException messages, such as the copies limit, are shown
                // verbatim; any other failure gets the generic text.
                notice.Text = ex is InvalidOperationException ? ex.Message : "Pratinjau tidak tersedia. Periksa dokumen dan driver.";
            }
        }
    }

    private sealed class SendProgress
    {
        public CancellationTokenSource attempt;
        public PrintDialogState owner;

        internal void Report(int page)
        {
            owner.printerSource.owner.DispatcherQueue.TryEnqueue(() =>
            {
                // This runs later on the UI thread. It skips the update if sending has ended, the
                // attempt was cancelled, or a newer attempt has replaced this one's token source.
                if (owner.sending && ReferenceEquals(owner.cancellation, attempt) && !attempt.IsCancellationRequested)
                {
                    owner.jobNotice.Text = $"Mengirim halaman {page}…";
                }
            });
        }
    }

    private sealed class SnapshotSource
    {
        public string snapshotPath;

        internal async Task<PdfDocument> LoadSnapshotAsync()
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(snapshotPath);
            return await PdfDocument.LoadFromFileAsync(file);
        }
    }

    private sealed class ResultPreview
    {
        public TextBlock metadata;
        public bool fitViewport;
        public Grid layout;
        public StackPanel info;
        public TextBlock name;
        public Border well;
        public Image bitmap;
        public string path;
        public UIElement actions;
        public TextBlock previewText;

        internal void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (fitViewport)
            {
                // Below 650 wide, the layout switches to its compact form.
                bool compact = layout.ActualWidth < 650.0;
                layout.ColumnSpacing = compact ? 12.0 : 28.0;
                info.Spacing = compact ? 8.0 : 20.0;
                name.FontSize = compact ? 16.0 : 20.0;
                // The info panel must contain a Border, or First throws; this handler has no
                // catch.
                info.Children.OfType<Border>().First().Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                layout.ColumnDefinitions[0].Width = new GridLength(compact ? 2.0 : 46.0, GridUnitType.Star);
                layout.ColumnDefinitions[1].Width = new GridLength(compact ? 3.0 : 54.0, GridUnitType.Star);
            }
            else
            {
                bool compact = layout.ActualWidth < 650.0;
                Grid.SetColumn(info, compact ? 0 : 1);
                Grid.SetRow(info, compact ? 1 : 0);
                Grid.SetColumnSpan(well, compact ? 2 : 1);
                Grid.SetColumnSpan(info, compact ? 2 : 1);
                bitmap.MaxHeight = compact ? 240.0 : 420.0;
            }
        }

        /// <summary>
        /// This is an async void event handler, so every failure must be caught here; the try
        /// covers all the work.
        /// </summary>
        internal async void OnPreviewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // For encrypted files, buttons whose automation name starts with "Cetak" are
                // removed, and the preview is never loaded.
                if (await PrintSecurity.HasEncryptionAsync(path))
                {
                    if (actions is Panel panel)
                    {
                        Button[] printButtons = panel.Children.OfType<Button>().Where(b => AutomationProperties.GetName(b).StartsWith("Cetak", StringComparison.Ordinal)).ToArray();
                        foreach (Button button in printButtons)
                        {
                            panel.Children.Remove(button);
                        }
                    }
                    previewText.Text = "PDF dilindungi · cetak tidak tersedia";
                    return;
                }

                // The document is loaded on a pool thread to keep it off the UI thread.
                PdfDocument document = await Task.Run<PdfDocument>(LoadDocumentAsync);
                if (!bitmap.IsLoaded || document.PageCount == 0)
                {
                    return;
                }
                using PdfPage page = document.GetPage(0u);
                (uint rasterWidth, uint rasterHeight) = PrintPlan.RasterSize(page.Size.Width, page.Size.Height, 500, 1600, 2000000.0);
                using var stream = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
                {
                    DestinationWidth = rasterWidth,
                    DestinationHeight = rasterHeight
                });
                stream.Seek(0uL);
                var rendered = new BitmapImage();
                await rendered.SetSourceAsync(stream);
                // The element may have been unloaded during the render; in that case the result is
                // discarded.
                if (!bitmap.IsLoaded)
                {
                    return;
                }
                bitmap.Source = rendered;
                previewText.Text = $"Halaman 1 dari {document.PageCount}";
                metadata.Text = $"PDF · {document.PageCount} halaman · {HistoryFileSize(new FileInfo(path).Length)}";
            }
            catch (Exception ex)
            {
                LocalDiagnostics.Record("print-result-preview", ex);
                previewText.Text = "Pratinjau tidak tersedia. Periksa file hasil.";
            }
        }

        internal async Task<PdfDocument> LoadDocumentAsync()
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            return await PdfDocument.LoadFromFileAsync(file);
        }
    }

    private sealed partial class jy
    {
        public ResponsiveWrapPanel chips;
        public ResultPreview preview;
    }
}
