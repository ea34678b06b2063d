/*
 * Opens a print dialog over a temporary copy of a PDF, renders a preview of the chosen page on the
 * chosen paper, and hands the job to a print worker; it also loads first-page previews for result
 * files. ShowPrintAsync copies the source to a snapshot and validates it, then loads it as a
 * PdfDocument and builds every dialog control into a PrintDialogState. It then wires that state's
 * handlers, lists printers on a background thread and awaits the dialog, and its finally block
 * cancels pending work, disposes the device and deletes the snapshot. RenderPreviewAsync
 * recomputes the page plan, configures the device and lays out sheet, page image and printable
 * boundary, keeping a bitmap only if no newer render started. PrintSubmit sends the job, with
 * SendProgress moving page reports onto the UI thread. ResultPreview adapts a result card to its
 * width and removes print buttons for encrypted PDFs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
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
    /// <summary>
    /// Opens the print dialog on a snapshot of path, so the printed bytes cannot change while it
    /// is open; the source stays open for reading until the dialog closes. page is the zero-based
    /// page that "Halaman saat ini" prints. Any failure before the dialog shows, such as a missing,
    /// empty, oversized or protected file, is reported as "Cetak tidak tersedia".
    /// </summary>
    private async Task ShowPrintAsync(string path, string source, int page = 0)
    {
        // Returns without a message while another print dialog, a message, an active job, an
        // import or a live editor is busy; printOpen and messageOpen are set together here and
        // cleared together in the final finally, so a second call while the dialog is open returns
        // at once.
        if (printOpen || messageOpen || active is not null || importing || liveEditor?.Working == true) return;
        printOpen = true;
        messageOpen = true;
        // printerSource carries the window as owner and the requested page as current, which
        // RenderPreviewAsync passes to PrintPlan.Pages.
        var state = new PrintDialogState { printerSource = new PrinterListSource { owner = this, current = page } };
        FileStream? stream = null;
        try
        {
            // FileShare.Read admits other readers but blocks writers while this stream is open,
            // and it stays open until the outer finally disposes it after the dialog closes.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Allows 1 to 536,870,912 bytes (512 × 1,048,576); it throws InvalidOperationException
            // so the catch shows this text as it stands.
            if (stream.Length == 0 || stream.Length > 512L * 1_048_576) throw new InvalidOperationException("Batas cetak adalah PDF hingga 512 MB.");
            var snapshotDirectory = Path.Combine(Path.GetTempPath(), "ObsabexGARNOTIA-Print");
            Directory.CreateDirectory(snapshotDirectory);
            // A fresh GUID in "N" format (32 hex digits, no hyphens) names each snapshot, and
            // CreateNew makes the copy fail rather than overwrite if that name already exists.
            state.snapshot = Path.Combine(snapshotDirectory, Guid.NewGuid().ToString("N") + ".pdf");
            // The using block closes the copy before the snapshot is checked for encryption and
            // loaded.
            using (var output = new FileStream(state.snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await stream.CopyToAsync(output);
            // Encryption is tested on the snapshot, the bytes that will be printed, before
            // PdfDocument parses it; IsPasswordProtected is checked again after loading.
            if (await PrintSecurity.HasEncryptionAsync(state.snapshot)) throw new InvalidOperationException("PDF dilindungi. Gunakan hasil tanpa proteksi yang Anda berwenang cetak.");
            // Task.Run keeps the StorageFile lookup and PDF parsing off the UI thread.
            state.pdf = await Task.Run(new SnapshotSource { snapshotPath = state.snapshot }.LoadSnapshotAsync);
            if (state.pdf.IsPasswordProtected) throw new InvalidOperationException("PDF dilindungi. Cetak dokumen tanpa proteksi yang Anda berwenang gunakan.");
            if (state.pdf.PageCount == 0 || state.pdf.PageCount > 10000) throw new InvalidOperationException("Jumlah halaman tidak didukung.");

            // No default button and a disabled primary button, because Cetak and Batal are custom
            // footer buttons rather than the dialog's built-in ones.
            state.dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { new FontIcon { Glyph = "\uE749", FontSize = 28 }, HistoryText("Cetak dokumen", 22, true) } },
                DefaultButton = ContentDialogButton.None,
                IsPrimaryButtonEnabled = false
            };
            // Submit starts disabled; only RenderPreviewAsync and PrintSubmit change it, through
            // SetSubmitEnabled.
            state.submit = new Button { Content = "Cetak", IsEnabled = false, MinWidth = 104, MinHeight = 40, Background = Brush(8, 102, 232), Foreground = Brush(255, 255, 255) };
            AutomationProperties.SetName(state.submit, "Cetak dokumen");
            state.cancelButton = new Button { Content = "Batal", MinWidth = 96, MinHeight = 40 };
            state.notice = HistoryText("Menyiapkan dokumen dan printer…", 13, false, true);
            // jobNotice stays collapsed until the first send, and its polite live setting lets
            // screen readers announce send progress and outcomes without interrupting.
            state.jobNotice = HistoryText("", 13, true);
            state.jobNotice.Visibility = Visibility.Collapsed;
            AutomationProperties.SetName(state.jobNotice, "Status pengiriman cetak");
            AutomationProperties.SetLiveSetting(state.jobNotice, AutomationLiveSetting.Polite);

            // Three rows: file details and footer size to content, while the settings and preview
            // columns take the remaining height.
            state.content = new Grid { RowSpacing = 12 };
            state.content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            state.content.RowDefinitions.Add(new RowDefinition());
            state.content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var details = new StackPanel { Spacing = 4 };
            details.Children.Add(HistoryText(Path.GetFileName(path), 16, true));
            // The size shown comes from the still-open source stream that the snapshot was copied
            // from.
            details.Children.Add(HistoryText($"{source} · {state.pdf.PageCount} halaman · {HistoryFileSize(stream.Length)} · File tetap di perangkat", 12, false, true));
            state.content.Children.Add(details);
            state.columns = new Grid { ColumnSpacing = 20 };
            state.columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            state.columns.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(state.columns, 1);
            state.content.Children.Add(state.columns);
            state.settings = new StackPanel { Spacing = 12 };
            // With horizontal scrolling disabled, settings are constrained to the 300-wide column
            // and scroll only vertically.
            state.columns.Children.Add(new ScrollViewer { Content = state.settings, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

            // printers is created empty and filled below from ListPrinters.
            state.printers = state.AddChoice("Tujuan cetak");
            state.printerStatus = HistoryText("", 12, false, true);
            state.settings.Children.Add(state.printerStatus);
            state.preferences = new Button { Content = "Preferensi printer", HorizontalAlignment = HorizontalAlignment.Right };
            state.settings.Children.Add(state.preferences);
            // RenderPreviewAsync casts the selected item to string and passes it to
            // PrintPlan.Pages, so these exact texts are the values it receives.
            state.selection = state.AddChoice("Halaman", "Semua halaman", "Halaman saat ini", "Rentang halaman");
            // The custom range stays collapsed here; its text is passed to PrintPlan.Pages on
            // every render, and MaxLength caps it at 2048 characters.
            state.custom = new TextBox { PlaceholderText = "Contoh: 1, 3–5", MaxLength = 2048, Visibility = Visibility.Collapsed };
            state.settings.Children.Add(state.custom);
            // The NumberBox bounds are 1–99, but RenderPreviewAsync still checks Value, which a
            // NumberBox reports as NaN when cleared.
            state.copies = new NumberBox { Header = "Salinan", Minimum = 1, Maximum = 99, Value = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
            state.settings.Children.Add(state.copies);
            state.papers = state.AddChoice("Kertas");
            state.orientation = state.AddChoice("Orientasi", "Potret", "Lanskap");
            state.scaling = state.AddChoice("Skala cetak", "Sesuaikan area cetak", "Ukuran sebenarnya");
            state.color = new CheckBox { Content = "Warna", IsChecked = true };
            state.duplex = new ComboBox { Header = "Dua sisi", HorizontalAlignment = HorizontalAlignment.Stretch, Items = { "Satu sisi", "Balik sisi panjang", "Balik sisi pendek" }, SelectedIndex = 0 };
            state.settings.Children.Add(new Expander { Header = "Pengaturan lanjutan", Content = new StackPanel { Spacing = 8, Children = { state.color, state.duplex } }, HorizontalAlignment = HorizontalAlignment.Stretch });

            // The sheet canvas stands for the whole paper, image for the rendered page placed on
            // it, and boundary for the dashed printable area drawn over the image without taking
            // pointer input.
            state.preview = new Grid { Background = Brush(237, 242, 248), Padding = new Thickness(14), RowSpacing = 8 };
            Grid.SetColumn(state.preview, 1);
            state.columns.Children.Add(state.preview);
            state.preview.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            state.preview.RowDefinitions.Add(new RowDefinition());
            state.preview.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            state.preview.Children.Add(HistoryText("Pratinjau cetak", 15, true));
            state.sheet = new Canvas { Background = Brush(255, 255, 255) };
            state.image = new Image { Stretch = Stretch.Fill };
            state.boundary = new Microsoft.UI.Xaml.Shapes.Rectangle { Stroke = Brush(122, 150, 188), StrokeThickness = 1, StrokeDashArray = [4, 3], IsHitTestVisible = false };
            state.sheet.Children.Add(state.image);
            state.sheet.Children.Add(state.boundary);
            // The sheet's Width and Height are set in DIPs of the paper size; Uniform stretch
            // scales it into the preview row while keeping its aspect ratio.
            var viewer = new Viewbox { Child = state.sheet, Stretch = Stretch.Uniform, Margin = new Thickness(12) };
            Grid.SetRow(viewer, 1);
            state.preview.Children.Add(viewer);
            state.prev = new Button { Content = "‹" };
            state.next = new Button { Content = "›" };
            state.counter = HistoryText("", 12);
            AutomationProperties.SetName(state.prev, "Halaman pratinjau sebelumnya");
            AutomationProperties.SetName(state.next, "Halaman pratinjau berikutnya");
            var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Children = { state.prev, state.counter, state.next } };
            Grid.SetRow(pager, 2);
            state.preview.Children.Add(pager);
            state.compactPreview = new Expander { Header = "Pratinjau cetak", HorizontalAlignment = HorizontalAlignment.Stretch };

            state.summary = HistoryText("", 13, true);
            // Two lines at most, with an ellipsis for longer summaries.
            state.summary.MaxLines = 2;
            state.summary.TextTrimming = TextTrimming.CharacterEllipsis;
            state.footer = new StackPanel { Spacing = 4, Children = { state.summary, state.notice, state.jobNotice } };
            state.footerGrid = new Grid { ColumnSpacing = 16, Padding = new Thickness(0, 12, 0, 0), BorderBrush = Brush(220, 229, 241), BorderThickness = new Thickness(0, 1, 0, 0) };
            state.footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            state.footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            state.footerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom, Children = { state.cancelButton, state.submit } };
            state.footerGrid.Children.Add(state.footer);
            state.footerGrid.Children.Add(state.footerButtons);
            Grid.SetRow(state.footerGrid, 2);
            state.content.Children.Add(state.footerGrid);
            state.dialog.Content = state.content;
            // Runs once before any size handler is attached so the first arrangement already
            // matches the current window size.
            state.UpdateLayoutForSize();

            // The five combo boxes on the next line share PrintPaper, so a change to any page,
            // paper, orientation, scaling or duplex setting goes through one handler.
            state.printers.SelectionChanged += state.PrintPrinter;
            foreach (var combo in new[] { state.selection, state.papers, state.orientation, state.scaling, state.duplex }) combo.SelectionChanged += state.PrintPaper;
            state.custom.TextChanged += state.PrintCustom;
            state.copies.ValueChanged += state.PrintNumber;
            state.color.Click += state.PrintOption;
            state.prev.Click += state.PrintBefore;
            state.next.Click += state.PrintAfter;
            state.preferences.Click += state.PrintPreferences;
            state.cancelButton.Click += state.PrintClose;
            state.submit.Click += state.PrintSubmit;
            state.dialog.Closing += state.PrintClosing;
            state.dialog.KeyDown += state.PrintKey;
            state.dialog.Opened += state.PrintOpened;
            state.dialog.SizeChanged += state.OnDialogSizeChanged;
            // root and its XamlRoot outlive the dialog, so these two subscriptions are removed in
            // the inner finally once the dialog closes; the dialog's own handlers go with the
            // dialog.
            root.SizeChanged += state.OnContentSizeChanged;
            root.XamlRoot.Changed += state.OnXamlRootChanged;
            try
            {
                // ListPrinters runs on a thread-pool thread; the names are added to the combo
                // after the await, back on the UI thread.
                foreach (var name in await Task.Run(state.printerSource.ListPrinters)) state.printers.Items.Add(name);
                // Selecting the first printer starts its capability refresh, which renders the
                // preview when it ends.
                if (state.printers.Items.Count > 0) state.printers.SelectedIndex = 0;
                else state.notice.Text = "Tidak ada printer tersedia di Windows.";
                // Awaiting ShowAsync holds the stream, snapshot and device until the dialog
                // closes, when the finally blocks release them.
                await state.dialog.ShowAsync();
            }
            finally
            {
                root.SizeChanged -= state.OnContentSizeChanged;
                root.XamlRoot.Changed -= state.OnXamlRootChanged;
            }
        }
        catch (Exception exception)
        {
            // Failures from file checks, PDF loading, dialog construction or printer listing end
            // here.
            LocalDiagnostics.Record("print-open", exception);
            // messageOpen is cleared before the notice is awaited, while printOpen stays set until
            // the finally, so no new print dialog can start while the notice shows.
            messageOpen = false;
            // Only InvalidOperationException text is shown as it stands, which covers the size,
            // protection and page-count messages thrown above; any other exception gets the
            // generic text.
            await PrintNoticeAsync("Cetak tidak tersedia", exception is InvalidOperationException ? exception.Message : "PDF tidak dapat dibaca atau printer Windows tidak tersedia. File asli tetap aman.");
        }
        finally
        {
            // Bumping both counters marks any pending refresh or render as stale before the
            // device is released and the snapshot deleted.
            state.version++;
            state.printerGeneration++;
            // Cancels a send that is still running when the dialog closes.
            state.cancellation?.Cancel();
            state.device?.Dispose();
            stream?.Dispose();
            // A failed delete is only recorded, so the two flags below are still reset.
            if (state.snapshot is not null) { try { File.Delete(state.snapshot); } catch (Exception deleteException) { LocalDiagnostics.Record("print-cleanup", deleteException); } }
            printOpen = false;
            messageOpen = false;
        }
    }

    sealed partial class PrintDialogState
    {
        /// <summary>
        /// Skips while no PDF is loaded, while a capability refresh is running or while a send is
        /// in progress.
        /// </summary>
        internal async Task RenderPreviewAsync()
        {
            if (pdf == null || refreshing || sending)
            {
                return;
            }

            // Each render takes a new version; after the awaits a mismatch means a newer render,
            // or the dialog closing, has superseded this one, and its bitmap is dropped.
            int requested = ++version;
            // Every path other than the successful one leaves submit disabled, including the
            // no-paper return and the catch.
            SetSubmitEnabled(false);
            notice.Visibility = Visibility.Visible;
            try
            {
                // pages holds the indices passed straight to PdfDocument.GetPage, which is
                // zero-based; the counter adds one for display.
                pages = PrintPlan.Pages((string)selection.SelectedItem, custom.Text, (int)pdf.PageCount, printerSource.current);
                // paper is null when no device is configured or the paper combo holds no Paper,
                // and that case ends the render with the no-printer notice.
                PrintDevice.Paper paper = device != null ? papers.SelectedItem as PrintDevice.Paper : null;
                if (paper == null)
                {
                    notice.Text = "Tidak ada printer yang tersedia. Periksa Windows atau sambungan printer.";
                    return;
                }
                // Copies must be finite, whole and between 1 and 99, and copies times pages at
                // most 10,000; 99 copies of 101 pages (9,999) pass, while 99 of 102 pages (10,098)
                // throw.
                if (!(double.IsFinite(copies.Value) && copies.Value == Math.Truncate(copies.Value) && !(copies.Value < 1.0) && !(copies.Value > 99.0)) || copies.Value * pages.Length > 10000.0)
                {
                    throw new InvalidOperationException("Salinan harus 1–99; maksimal 10.000 lembar.");
                }
                // Orientation index 1 sets landscape, and the duplex index 0–2 is sent as 1–3.
                device.Configure(paper.Id, orientation.SelectedIndex == 1, color.IsChecked == true, (short)(duplex.SelectedIndex + 1));
                // Geometry is read after Configure, so the bounds follow the paper and orientation
                // just applied.
                PrintDevice.Bounds area = device.Geometry();
                // Keeps the cursor inside the new plan; a cursor of 7 with a 3-page plan becomes
                // 2.
                cursor = Math.Clamp(cursor, 0, pages.Length - 1);
                using PdfPage page = pdf.GetPage((uint)pages[cursor]);
                (double left, double top, double width, double height) = PrintPlan.Placement(page.Size.Width, page.Size.Height, area, scaling.SelectedIndex == 1);
                sheet.Width = ToDipX(area.Width, area);
                sheet.Height = ToDipY(area.Height, area);
                // The clip is in the image's own coordinates: with area.Left 100 and left 40 it
                // starts 60 units into the image, so only the part over the printable area shows.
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
                // Thickens the dashed line as the sheet grows, so it stays visible after Viewbox
                // scaling: 1 up to 400 DIPs of width, 2 at 800.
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
                // Rewinds the stream, which rendering leaves at its end, before the bitmap reads
                // it.
                stream.Seek(0uL);
                var rendered = new BitmapImage();
                await rendered.SetSourceAsync(stream);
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
                    // auditPrintStatus, when set on the window, replaces the status reported by
                    // the device.
                    printerStatus.Text = printerSource.owner.auditPrintStatus;
                }
                summary.Text = $"{pages.Length} halaman · {copies.Value:0} salinan · {paper.Name} · {orientation.SelectedItem}";
                // Readiness is an ordinal, case-sensitive search of the status text for "Offline"
                // or "perhatian".
                bool ready = !printerStatus.Text.Contains("Offline", StringComparison.Ordinal) && !printerStatus.Text.Contains("perhatian", StringComparison.Ordinal);
                notice.Text = ready ? "Printer terdaftar di Windows; keterjangkauan belum diverifikasi. Periksa sambungan dan antrean bila pengiriman gagal." : "Windows melaporkan printer offline/perlu perhatian. Periksa sambungan/antrean; pilih ulang printer.";
                // Once a send has shown jobNotice, a ready render hides the general notice so the
                // job outcome stays the visible message.
                if (jobNotice.Visibility == Visibility.Visible && ready)
                {
                    notice.Visibility = Visibility.Collapsed;
                }
                SetSubmitEnabled(ready);
                // Records the configured printer's name on the dialog.
                dialog.Tag = device.Name;
            }
            catch (Exception ex)
            {
                LocalDiagnostics.Record("print-preview", ex);
                // Only InvalidOperationException text, such as the copies rule above, is shown as
                // it stands; submit stays disabled from the start of the render.
                notice.Text = ex is InvalidOperationException ? ex.Message : "Pratinjau tidak tersedia. Periksa dokumen dan driver.";
            }
        }
        /// <summary>
        /// Sends the chosen pages of the snapshot once per click. The audit worker, when set,
        /// stands in for the print worker process. Every ending re-enables submit, and the job
        /// notice keeps the outcome until the next send.
        /// </summary>
        internal async void PrintSubmit(object _, RoutedEventArgs a)
        {
            // Ignores the click while a send is running, with no device, or with an empty page
            // plan.
            if (sending || device == null || pages.Length == 0) return;
            // A new source for each attempt is stored in cancellation so closing the dialog can
            // cancel it, while attempt keeps this send's own reference.
            var attempt = cancellation = new CancellationTokenSource();
            sending = true;
            SetSubmitEnabled(false);
            jobNotice.Text = "Mengirim ke printer…";
            jobNotice.Visibility = Visibility.Visible;
            // SendProgress ties each page report to this attempt, so reports from an earlier send
            // cannot change the text.
            var progress = new SendProgress { attempt = attempt, owner = this };
            try
            {
                // The worker reads the snapshot, not the original file, along with the printer
                // name, the device's exported settings, the page plan, copies and the actual-size
                // choice.
                var request = new PrintWorker.Request(snapshot, device.Name, device.ExportMode(), pages, (int)copies.Value, scaling.SelectedIndex == 1, null);
                int job = await (printerSource.owner.auditPrintWorker ?? PrintWorker.SubmitAsync)(request, progress.Report, attempt.Token);
                // job is the number returned by the worker and is shown so the user can find it in
                // the Windows queue.
                jobNotice.Text = $"Diterima antrean Windows (pekerjaan {job}). Periksa printer untuk hasil cetak.";
            }
            catch (OperationCanceledException)
            {
                jobNotice.Text = "Dibatalkan. Halaman yang belum dikirim tidak dicetak.";
            }
            catch (Exception ex)
            {
                // Only the fixed reason text is shown; the exception message stays in the local
                // diagnostics.
                LocalDiagnostics.Record("print-send", ex);
                jobNotice.Text = "Gagal: " + PrintWorker.SafeFailureReason(ex);
            }
            finally
            {
                sending = false;
                // Cleared only if it still refers to this attempt, and before Dispose, so a later
                // Cancel through cancellation never reaches a disposed source.
                if (ReferenceEquals(cancellation, attempt)) cancellation = null;
                attempt.Dispose();
                SetSubmitEnabled(true);
            }
        }
    }

    /// <summary>
    /// Page reports from a send are turned into jobNotice updates on the UI thread.
    /// </summary>
    private sealed class SendProgress
    {
        public CancellationTokenSource attempt;
        public PrintDialogState owner;

        internal void Report(int page)
        {
            // Report may be called from a worker thread, so the text change is queued on the
            // window's DispatcherQueue.
            owner.printerSource.owner.DispatcherQueue.TryEnqueue(() =>
            {
                // By the time the queued update runs the send may have ended or been cancelled;
                // then the finished outcome text is left as it is.
                if (owner.sending && ReferenceEquals(owner.cancellation, attempt) && !attempt.IsCancellationRequested)
                {
                    owner.jobNotice.Text = $"Mengirim halaman {page}…";
                }
            });
        }
    }

    /// <summary>
    /// Holds the snapshot path so LoadSnapshotAsync can be handed to Task.Run as a method group.
    /// </summary>
    private sealed class SnapshotSource
    {
        public string snapshotPath;

        /// <summary>
        /// Looks up the file by path, then parses it; exceptions reach the catch in ShowPrintAsync.
        /// </summary>
        internal async Task<PdfDocument> LoadSnapshotAsync()
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(snapshotPath);
            return await PdfDocument.LoadFromFileAsync(file);
        }
    }

    /// <summary>
    /// State for a result file card: its layout grid, info panel, image well and bitmap, action
    /// buttons and preview texts, used by the size-change and load handlers.
    /// </summary>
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

        /// <summary>
        /// Both modes switch at a layout width of 650 DIPs; only fitViewport decides which
        /// properties change.
        /// </summary>
        internal void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (fitViewport)
            {
                bool compact = layout.ActualWidth < 650.0;
                layout.ColumnSpacing = compact ? 12.0 : 28.0;
                info.Spacing = compact ? 8.0 : 20.0;
                name.FontSize = compact ? 16.0 : 20.0;
                // Compact mode hides the first Border child of info.
                info.Children.OfType<Border>().First().Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                // At 600 DIPs the star widths 2 and 3 give 40% and 60%; at 650 or more, 46 and 54
                // give 46% and 54%.
                layout.ColumnDefinitions[0].Width = new GridLength(compact ? 2.0 : 46.0, GridUnitType.Star);
                layout.ColumnDefinitions[1].Width = new GridLength(compact ? 3.0 : 54.0, GridUnitType.Star);
            }
            else
            {
                bool compact = layout.ActualWidth < 650.0;
                // Outside fitViewport a compact card moves info under the well in row 1, both
                // spanning two columns, and lowers the bitmap's height limit from 420 to 240.
                Grid.SetColumn(info, compact ? 0 : 1);
                Grid.SetRow(info, compact ? 1 : 0);
                Grid.SetColumnSpan(well, compact ? 2 : 1);
                Grid.SetColumnSpan(info, compact ? 2 : 1);
                bitmap.MaxHeight = compact ? 240.0 : 420.0;
            }
        }

        internal async void OnPreviewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A protected PDF gets no render; its print buttons are removed so printing cannot
                // start from this card.
                if (await PrintSecurity.HasEncryptionAsync(path))
                {
                    if (actions is Panel panel)
                    {
                        // Buttons are matched by automation name prefix "Cetak", and ToArray
                        // copies the matches before any are removed from Children.
                        Button[] printButtons = panel.Children.OfType<Button>().Where(b => AutomationProperties.GetName(b).StartsWith("Cetak", StringComparison.Ordinal)).ToArray();
                        foreach (Button button in printButtons)
                        {
                            panel.Children.Remove(button);
                        }
                    }
                    previewText.Text = "PDF dilindungi · cetak tidak tersedia";
                    return;
                }

                // PDF parsing runs on the thread pool, as in the print dialog.
                PdfDocument document = await Task.Run<PdfDocument>(LoadDocumentAsync);
                // The card may have been unloaded during the awaits; then nothing is updated, and
                // a zero-page document is left unrendered.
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
                // Checked again because rendering and decoding awaited.
                if (!bitmap.IsLoaded)
                {
                    return;
                }
                bitmap.Source = rendered;
                previewText.Text = $"Halaman 1 dari {document.PageCount}";
                // The file size is read from disk again here rather than kept from earlier.
                metadata.Text = $"PDF · {document.PageCount} halaman · {HistoryFileSize(new FileInfo(path).Length)}";
            }
            catch (Exception ex)
            {
                // This handler is async void, so every failure is caught here, recorded, and shown
                // only as a fallback text.
                LocalDiagnostics.Record("print-result-preview", ex);
                previewText.Text = "Pratinjau tidak tersedia. Periksa file hasil.";
            }
        }

        /// <summary>
        /// The same path lookup and parse as SnapshotSource, for the result file.
        /// </summary>
        internal async Task<PdfDocument> LoadDocumentAsync()
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            return await PdfDocument.LoadFromFileAsync(file);
        }
    }

    private sealed partial class ResultChipsScope
    {
        /// <summary>
        /// Pairs a ResponsiveWrapPanel of chips with the ResultPreview of the same result.
        /// </summary>
        public ResponsiveWrapPanel chips;
        public ResultPreview preview;
    }
}
