/*
 * Shows a modal print dialog for a PDF and sends it to a chosen Windows printer. It refuses to
 * start while another dialog, an import or the live editor is busy. The PDF is copied to a
 * temporary snapshot and checked for size, encryption, password protection and page count. Then
 * the printer list is filled and the dialog is shown. Its settings, preview, paging and send
 * handlers are local functions that share captured state: pages, cursor, version,
 * printerGeneration, device and sending. The finally block unhooks the root handler, disposes the
 * device and stream, deletes the snapshot and clears the open flags.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.Desktop.App.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using WinRTStorage = Windows.Storage;
using WinRTFileAccessMode = Windows.Storage.FileAccessMode;
using WinRTStreams = Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.UI;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// path is the PDF to print and source is the label shown in the details line. current is the
    /// zero-based page used by "Halaman saat ini"; for example, current 2 is sent as "Page=3".
    /// </summary>
    private async System.Threading.Tasks.Task OpenPrintDialogAsync(string path, string source, uint current)
    {
        // Returns silently without showing anything when any other modal or long operation is in
        // progress.
        if (printOpen || messageOpen || active is not null || importing || liveEditor?.Working == true) return;
        // Both flags stay set for the dialog's lifetime and are reset only in the finally block at
        // the end.
        printOpen = true;
        messageOpen = true;
        PdfDocument? pdf = null;
        FileStream? stream = null;
        string? snapshot = null;
        // version and printerGeneration are counters, not values. They are read through getter
        // lambdas, so RefreshPrintCapabilitiesAsync always sees the latest count rather than a
        // copy taken when it started.
        var version = 0;
        var printerGeneration = 0;
        // Filled only by the callback given to RefreshPrintCapabilitiesAsync. SubmitClicked
        // refuses to send while it is null, and it is disposed in the finally block.
        IDisposable? device = null;
        // Zero-based page indices to print. It stays empty until OnOpened seeds it with the first
        // page, so the submit and paging logic see no pages before then.
        int[] pages = [];
        var refreshing = false;
        var sending = false;
        System.Threading.CancellationTokenSource? cancellation = null;
        ContentDialog dialog = new()
        {
            XamlRoot = root.XamlRoot,
            Title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { new FontIcon { Glyph = "\uE749", FontSize = 28 }, HistoryText("Cetak dokumen", 22, bold: true) } },
            DefaultButton = ContentDialogButton.None,
            IsPrimaryButtonEnabled = false
        };
        // Lets the dialog grow to the window width minus a 48-pixel margin, but never below 280
        // pixels.
        dialog.Resources["ContentDialogMaxWidth"] = Math.Max(280, root.ActualWidth - 48);
        Button submit = new()
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new FontIcon { Glyph = "\uE749", FontSize = 16 }, new TextBlock { Text = "Cetak" } } },
            IsEnabled = false,
            MinWidth = 104,
            MinHeight = 40,
            Background = Brush(8, 102, 232),
            Foreground = Brush(255, 255, 255)
        };
        Button cancelButton = new() { Content = "Batal", MinWidth = 96, MinHeight = 40 };
        AutomationProperties.SetName(submit, "Cetak dokumen");
        TextBlock notice = HistoryText("Menyiapkan dokumen dan printer…", 13, muted: true);
        TextBlock jobNotice = HistoryText("", 13, bold: true);
        jobNotice.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(jobNotice, "Status pengiriman cetak");
        AutomationProperties.SetLiveSetting(jobNotice, AutomationLiveSetting.Polite);

        // Width is clamped to 280–940 and height to 100–680. For a 1200×900 root this gives
        // 940×680; for a 500-pixel-wide root, the width is 400.
        Grid content = new()
        {
            RowSpacing = 12,
            Width = Math.Max(280, Math.Min(940, root.ActualWidth - 100)),
            Height = Math.Max(100, Math.Min(680, root.ActualHeight - 170))
        };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StackPanel documentDetails = new() { Spacing = 4 };
        TextBlock documentName = HistoryText(Path.GetFileName(path), 16, bold: true);
        documentName.MaxLines = 2;
        documentName.TextTrimming = TextTrimming.CharacterEllipsis;
        documentDetails.Children.Add(documentName);
        TextBlock documentSource = HistoryText($"{source} · File tetap di perangkat", 12, muted: true);
        documentSource.MaxLines = 2;
        documentSource.TextTrimming = TextTrimming.CharacterEllipsis;
        documentDetails.Children.Add(documentSource);
        content.Children.Add(documentDetails);
        Grid columns = new() { ColumnSpacing = 20 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(columns, 1);
        content.Children.Add(columns);

        StackPanel settings = new() { Spacing = 12 };
        columns.Children.Add(new ScrollViewer { Content = settings, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        // Appends each combo to settings as it is created, so the order of Combo calls sets the
        // panel order. A combo with no items is left with no selection.
        ComboBox Combo(string header, params string[] items)
        {
            ComboBox combo = new() { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var item in items) combo.Items.Add(item);
            if (items.Length > 0) combo.SelectedIndex = 0;
            settings.Children.Add(combo);
            return combo;
        }

        // Created empty; items are added after the PDF loads. Selecting one triggers the
        // capability refresh wired below.
        ComboBox printers = Combo("Tujuan cetak");
        TextBlock printerStatus = HistoryText("", 12, muted: true);
        settings.Children.Add(printerStatus);
        Button preferences = new() { Content = "Preferensi printer", HorizontalAlignment = HorizontalAlignment.Right };
        settings.Children.Add(preferences);
        ComboBox selection = Combo("Halaman", "Semua halaman", "Halaman saat ini", "Rentang halaman");
        TextBox custom = new() { PlaceholderText = "Contoh: 1, 3–5", MaxLength = 2048, Visibility = Visibility.Collapsed };
        settings.Children.Add(custom);
        // Copies are limited to 1–99. The value is rounded wherever it is used in the page-limit
        // check.
        NumberBox copies = new() { Header = "Salinan", Minimum = 1, Maximum = 99, Value = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        settings.Children.Add(copies);
        ComboBox papers = Combo("Kertas");
        ComboBox orientation = Combo("Orientasi", "Potret", "Lanskap");
        Grid paperOptions = new() { ColumnSpacing = 12 };
        paperOptions.ColumnDefinitions.Add(new ColumnDefinition());
        paperOptions.ColumnDefinitions.Add(new ColumnDefinition());
        // Combo already appended these two to settings. They are removed so they can sit side by
        // side in the two-column grid instead.
        settings.Children.Remove(papers);
        settings.Children.Remove(orientation);
        paperOptions.Children.Add(papers);
        Grid.SetColumn(orientation, 1);
        paperOptions.Children.Add(orientation);
        settings.Children.Add(paperOptions);
        ComboBox scaling = Combo("Skala cetak", "Sesuaikan area cetak", "Ukuran sebenarnya");
        settings.Children.Add(HistoryText("Skala cetak terpisah dari zoom pembaca. Ukuran sebenarnya dapat terpotong pada batas printer.", 12, muted: true));
        CheckBox color = new() { Content = "Warna", IsChecked = true };
        ComboBox duplex = new() { Header = "Dua sisi", HorizontalAlignment = HorizontalAlignment.Stretch };
        duplex.Items.Add("Satu sisi");
        duplex.Items.Add("Balik sisi panjang");
        duplex.Items.Add("Balik sisi pendek");
        duplex.SelectedIndex = 0;
        StackPanel advanced = new() { Spacing = 8 };
        advanced.Children.Add(color);
        advanced.Children.Add(duplex);
        settings.Children.Add(new Expander { Header = "Pengaturan lanjutan", Content = advanced, HorizontalAlignment = HorizontalAlignment.Stretch });

        Grid previewPane = new() { Background = Brush(237, 242, 248), Padding = new Thickness(14), RowSpacing = 8 };
        Grid.SetColumn(previewPane, 1);
        columns.Children.Add(previewPane);
        previewPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewPane.RowDefinitions.Add(new RowDefinition());
        previewPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewPane.Children.Add(HistoryText("Pratinjau cetak", 15, bold: true));
        Canvas sheet = new() { Background = Brush(255, 255, 255) };
        // Fill stretches the rendered bitmap to the image size. The dashed boundary rectangle is
        // later bound to the image's actual size so it outlines it exactly.
        Image image = new() { Stretch = Stretch.Fill };
        Microsoft.UI.Xaml.Shapes.Rectangle boundary = new() { Stroke = Brush(122, 150, 188), StrokeThickness = 1, StrokeDashArray = [4, 3], IsHitTestVisible = false };
        sheet.Children.Add(image);
        sheet.Children.Add(boundary);
        // The Viewbox scales the whole sheet uniformly into the available preview area.
        Viewbox viewer = new() { Child = sheet, Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        Grid.SetRow(viewer, 1);
        previewPane.Children.Add(viewer);
        StackPanel pager = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        Button previous = new() { Content = "‹" }, next = new() { Content = "›" };
        TextBlock counter = HistoryText("", 12);
        pager.Children.Add(previous);
        pager.Children.Add(counter);
        pager.Children.Add(next);
        Grid.SetRow(pager, 2);
        previewPane.Children.Add(pager);
        AutomationProperties.SetName(previous, "Halaman pratinjau sebelumnya");
        AutomationProperties.SetName(next, "Halaman pratinjau berikutnya");

        StackPanel footer = new() { Spacing = 4 };
        TextBlock summary = HistoryText("", 13, bold: true);
        summary.MaxLines = 2;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        footer.Children.Add(summary);
        footer.Children.Add(notice);
        footer.Children.Add(jobNotice);
        Grid footerGrid = new()
        {
            ColumnSpacing = 16,
            Padding = new Thickness(0, 12, 0, 0),
            BorderBrush = Brush(220, 229, 241),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footerGrid.Children.Add(footer);
        StackPanel footerButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
        footerButtons.Children.Add(cancelButton);
        footerButtons.Children.Add(submit);
        Grid.SetColumn(footerButtons, 1);
        footerGrid.Children.Add(footerButtons);
        Grid.SetRow(footerGrid, 2);
        content.Children.Add(footerGrid);
        dialog.Content = content;
        Expander compactPreview = new() { Header = "Pratinjau cetak", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Initial compact layout, the same rule UpdateLayout applies. Below 650 pixels the
        // settings column takes the remaining space and the preview gets 150 pixels. Below 450 the
        // preview column is 0 wide, so a 400-pixel dialog hides the preview.
        if (content.Width < 650)
        {
            columns.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            columns.ColumnDefinitions[1].Width = new GridLength(content.Width < 450 ? 0 : 150);
        }

        void UpdateLayout()
        {
            var compact = content.Width < 650;
            columns.ColumnDefinitions[0].Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
            columns.ColumnDefinitions[1].Width = compact ? new GridLength(content.Width < 450 ? 0 : 150) : new GridLength(1, GridUnitType.Star);
        }
        // Recomputes the dialog and content limits from the current root size whenever the
        // XamlRoot changes.
        void XamlRootChanged(XamlRoot _, XamlRootChangedEventArgs __)
        {
            dialog.MaxWidth = Math.Max(300, Math.Min(940, root.XamlRoot.Size.Width - 48));
            content.Width = Math.Max(280, Math.Min(940, root.ActualWidth - 100));
            content.Height = Math.Max(100, Math.Min(680, root.ActualHeight - 170));
            dialog.MaxHeight = root.ActualHeight - 12;
        }
        void DialogSizeChanged(object sender, SizeChangedEventArgs e) => dialog.MaxHeight = root.ActualHeight - 12;
        root.XamlRoot.Changed += XamlRootChanged;
        dialog.SizeChanged += DialogSizeChanged;
        // Keeps the job status text between 120 and 180 pixels wide. For example, a new width of
        // 300 gives 180, and a width of 100 gives 120.
        void JobNoticeSizeChanged(object sender, SizeChangedEventArgs e) => jobNotice.MaxWidth = Math.Min(180, Math.Max(120, e.NewSize.Width - 16));
        jobNotice.SizeChanged += JobNoticeSizeChanged;
        UpdateLayout();

        // Position within pages of the page currently shown in the preview, not a PDF page number.
        uint cursor = 0;
        // Any setting change bumps version and sends the preview back to the first selected page.
        void InvalidateRender() { version++; cursor = 0; }
        void InvalidatePrinters() { printerGeneration++; }
        // printerGeneration is bumped before the capability refresh starts, so an earlier refresh
        // can compare generations. The refresh is fire-and-forget and stores its device handle
        // through the setter lambda.
        printers.SelectionChanged += (_, _) => { InvalidatePrinters(); if (!refreshing) _ = RefreshPrintCapabilitiesAsync(printers, papers, orientation, scaling, duplex, copies, printerStatus, () => cursor, () => version, () => printerGeneration, token => device = token); };
        // Each of these combos changes what would be printed, so each one invalidates the render
        // state.
        foreach (var combo in new[] { selection, papers, orientation, scaling, duplex }) combo.SelectionChanged += (_, _) => InvalidateRender();
        custom.TextChanged += (_, _) => InvalidateRender();
        copies.ValueChanged += (_, _) => InvalidateRender();
        color.Click += (_, _) => InvalidateRender();
        // Renders pages[pageIndex] of the loaded PDF to an in-memory stream and runs a preview
        // print through the device with a five-second timeout. It then copies the rendered bytes
        // into a fresh stream and decodes them into a bitmap. When refreshAfter is set, only the
        // summary and page dimensions are recomputed. An index past the end of pages returns
        // without doing anything.
        async System.Threading.Tasks.Task RenderAsync(uint pageIndex, bool refreshAfter = false, bool moveAfter = false)
        {
            if (pageIndex >= pages.Length) return;
            cursor = pageIndex;
            try
            {
                var renderedPage = pages[pageIndex];
                using var renderStream = new WinRTStreams.InMemoryRandomAccessStream();
                // With both destination sizes given, every page renders at 1400×1000 pixels,
                // whatever its own proportions.
                await pdf!.GetPage((uint)renderedPage).RenderToStreamAsync(renderStream, new PdfPageRenderOptions { DestinationWidth = 1400, DestinationHeight = 1000 });
                renderStream.Seek(0);
                var token = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Index 1 is the current-page choice. The one-based page is passed, so
                // renderedPage 4 becomes "Page=5"; other choices use default options.
                var configured = selection.SelectedIndex == 1 ? new PrintOptions { CurrentPage = $"Page={renderedPage + 1}" } : new PrintOptions();
                // Awaited before the bitmap is decoded. A preview failure or the timeout throws
                // into the catch, so no image is shown for that page.
                await PdfPrinter.PrintAsync(device!, WinRTStorage.StorageFile.GetFileFromPathAsync(snapshot!).AsTask(), configured, preview: true, cancellationToken: token.Token);
                var data = new byte[(int)renderStream.Size];
                await renderStream.AsStreamForRead().ReadExactlyAsync(data, System.Threading.CancellationToken.None);
                using var preview = new WinRTStreams.InMemoryRandomAccessStream();
                await preview.WriteAsync(data.AsBuffer());
                preview.Seek(0);
                BitmapImage bitmap = new();
                await bitmap.SetSourceAsync(preview);
                if (refreshAfter)
                {
                    RefreshSummary();
                    RefreshSelectedDimensions();
                    InvalidateRender();
                }
                // The image, counter and paging buttons are updated for a plain render or a page
                // move, not when refreshAfter is set.
                if (refreshAfter) return;
                // Height over width of the decoded bitmap, which is 1000/1400 ≈ 0.714 for the
                // fixed render size above. It falls back to 0 when the bitmap has no positive
                // pixel size.
                paperRatio = bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0 ? 0 : (double)bitmap.PixelHeight / bitmap.PixelWidth;
                ApplyPaperRatio();
                boundary.SetBinding(Microsoft.UI.Xaml.Shapes.Rectangle.WidthProperty, new Microsoft.UI.Xaml.Data.Binding { Source = image, Path = new PropertyPath(nameof(image.ActualWidth)) });
                boundary.SetBinding(Microsoft.UI.Xaml.Shapes.Rectangle.HeightProperty, new Microsoft.UI.Xaml.Data.Binding { Source = image, Path = new PropertyPath(nameof(image.ActualHeight)) });
                image.Source = bitmap;
                counter.Text = $"{pageIndex + 1} / {pages.Length}";
                // For example, with 3 pages and index 2, previous is enabled and next is disabled.
                previous.IsEnabled = pageIndex > 0; next.IsEnabled = pageIndex + 1 < pages.Length;
                submit.IsEnabled = pages.Length > 0 && !importing && !sending;
            }
            catch (Exception exception)
            {
                // On the refresh path the summary is still updated but submit is disabled. Only
                // InvalidOperationException messages are shown to the user verbatim.
                LocalDiagnostics.Record("print-preview", exception);
                if (refreshAfter)
                {
                    RefreshSummary();
                    InvalidateRender();
                    submit.IsEnabled = false;
                }
                await PrintNoticeAsync("Pratinjau tidak tersedia", exception is InvalidOperationException ? exception.Message : "Pratinjau tidak dapat dibuat. Periksa driver atau perangkat lalu coba lagi.");
            }
        }
        // Recomputes pages from the selection and writes the summary line. It also sets the submit
        // label, which shows the policy warning when pages times rounded copies exceeds
        // MaxPagesPerPrintJob from the active policy or the fallback. For example, 12 pages × 3
        // copies = 36.
        void RefreshSummary()
        {
            // With no selection (index -1), the previous pages array is kept.
            if (selection.SelectedIndex >= 0) pages = PageSelection(selection.SelectedIndex, current, pdf!.PageCount, custom.Text);
            summary.Text = $"{pages.Length} halaman dipilih · {Math.Round(copies.Value)} salinan" + (pdf!.IsPasswordProtected ? " · PDF terproteksi" : "");
            // Only the label changes here; SubmitClicked repeats the same limit check before
            // sending.
            submit.Content = sending ? "Mengirim…" : pages.Length > 0 && (long)pages.Length * Math.Round(copies.Value) > ((app.HasOrganizationPolicy ? app.ActivePolicy : EntryAppPolicy.Fallback).MaxPagesPerPrintJob)
                ? "Melebihi batas kebijakan"
                : app.IsBusinessMode ? "Cetak PDF" : "Cetak PDF (Pribadi)";
        }
        // Picks the page whose shape drives the preview ratio. That is the current page for index
        // 1, or the first number of the custom text for a range selection. For example, "3–5, 8"
        // yields "3", which is index 2. Text that does not parse, or is outside 1..PageCount,
        // falls back to current.
        void RefreshSelectedDimensions()
        {
            uint selected;
            // The range is split on the en dash '–' only, so "3-5" written with a hyphen does not
            // parse and falls back to current.
            if (selection.SelectedIndex == 1) selected = current;
            else if (selection.SelectedIndex != 0 && uint.TryParse(custom.Text.Split(',').FirstOrDefault()?.Split('–')[0].Trim(), out var raw) && raw >= 1 && raw <= pdf!.PageCount) selected = raw - 1;
            else selected = current;
            var dimensions = pdf!.GetPage(selected).Size;
            // Converts the rotation enum to degrees, so Rotate90 (1) gives 90 and Normal (0) gives
            // 0.
            pageRotation = (int)pdf.GetPage(selected).Rotation * 90 % 360;
            // For sideways pages the ratio is inverted. A 595×842 page rotated 90 gives 0.71
            // instead of 1.41.
            paperRatio = pageRotation == 90 || pageRotation == 270 ? dimensions.Width / dimensions.Height : dimensions.Height / dimensions.Width;
            ApplyPaperRatio();
        }
        // One handler serves three buttons. The cursor checks keep moves inside pages, and the
        // preferences button opens printer preferences instead.
        void PageChanged(object sender, RoutedEventArgs e)
        {
            if (sender == previous && cursor > 0) _ = RenderAsync(cursor - 1, moveAfter: true);
            else if (sender == next && cursor + 1 < pages.Length) _ = RenderAsync(cursor + 1, moveAfter: true);
            else if (sender == preferences) _ = OpenPreferencesAsync();
        }
        previous.Click += PageChanged; next.Click += PageChanged; preferences.Click += PageChanged;
        // Blocks every close, including the dialog's own, while a job is being sent. Cancelling
        // then goes through the cancellation token.
        void DialogClosing(ContentDialog _, ContentDialogClosingEventArgs args)
        {
            if (sending) args.Cancel = true;
        }
        void CancelClicked(object sender, RoutedEventArgs e)
        {
            if (sending) cancellation?.Cancel();
            else dialog.Hide();
        }
        // Escape is marked handled and routed to CancelClicked, so during sending it cancels the
        // job rather than closing the dialog.
        void DialogKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            e.Handled = true;
            CancelClicked(sender, e);
        }
        // Returns early unless a device, a snapshot and at least one page exist. It also returns
        // when the page-times-copies limit is exceeded, so a label showing the limit warning
        // cannot be bypassed.
        async void SubmitClicked(object sender, RoutedEventArgs e)
        {
            if (sending || device is null || snapshot is null || pages.Length == 0) return;
            if ((long)pages.Length * Math.Round(copies.Value) > ((app.HasOrganizationPolicy ? app.ActivePolicy : EntryAppPolicy.Fallback).MaxPagesPerPrintJob)) return;
            sending = true;
            submit.IsEnabled = false;
            RefreshSummary();
            jobNotice.Text = "Mengirim ke printer…";
            jobNotice.Visibility = Visibility.Visible;
            cancellation = new System.Threading.CancellationTokenSource();
            try
            {
                // Current-page selection sends the one-based current page. Every other selection
                // sends default options.
                var configured = selection.SelectedIndex == 1 ? new PrintOptions { CurrentPage = $"Page={current + 1}" } : new PrintOptions();
                await PdfPrinter.PrintAsync(device, WinRTStorage.StorageFile.GetFileFromPathAsync(snapshot).AsTask(), configured, preview: false, cancellationToken: cancellation.Token);
                // sending is cleared before Hide. Otherwise DialogClosing would cancel the close
                // for a finished job.
                sending = false;
                dialog.Hide();
            }
            catch (OperationCanceledException)
            {
                // A cancelled or failed send leaves the dialog open with a status message so the
                // user can retry.
                jobNotice.Text = "Pengiriman cetak dibatalkan.";
            }
            catch (Exception exception)
            {
                LocalDiagnostics.Record("print-send", exception);
                jobNotice.Text = "Dokumen tidak dapat dikirim ke printer.";
            }
            finally
            {
                // Runs after success, cancellation or failure. It releases the token source and
                // re-enables submit whenever pages remain.
                sending = false;
                cancellation?.Dispose();
                cancellation = null;
                RefreshSummary();
                submit.IsEnabled = pages.Length > 0;
            }
        }
        dialog.Closing += DialogClosing;
        cancelButton.Click += CancelClicked;
        dialog.KeyDown += DialogKeyDown;
        submit.Click += SubmitClicked;
        // Detaches itself, so this setup runs only on the first Opened event. It then seeds pages
        // with the first page and derives the summary and preview proportions from it.
        async void OnOpened(ContentDialog _, ContentDialogOpenedEventArgs __)
        {
            dialog.Opened -= OnOpened;
            if (pdf!.IsPasswordProtected) { notice.Text = "PDF terproteksi. Masukkan password di dialog tampilan PDF sebelum mencetak."; printers.IsEnabled = false; submit.IsEnabled = false; return; }
            pages = [0];
            RefreshSummary();
            RefreshSelectedDimensions();
        }
        // Any failure in the loading steps is recorded and shown as a message instead of the
        // dialog. The text of InvalidOperationException is shown as written.
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Accepts 1 byte up to 512 MiB (536,870,912 bytes); an empty file is rejected.
            if (stream.Length == 0 || stream.Length > 512L * 1_048_576) throw new InvalidOperationException("Batas cetak adalah PDF hingga 512 MB.");
            var snapshotDirectory = Path.Combine(Path.GetTempPath(), "ObsabexGARNOTIA-Print");
            Directory.CreateDirectory(snapshotDirectory);
            // A 32-hex-digit GUID name with CreateNew means an existing file of that name makes
            // the copy throw rather than overwrite it.
            snapshot = Path.Combine(snapshotDirectory, Guid.NewGuid().ToString("N") + ".pdf");
            using (var output = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await stream.CopyToAsync(output);
            // The encryption check, PDF loading and printing all use the snapshot, never the
            // original path.
            if (await PrintSecurity.HasEncryptionAsync(snapshot)) throw new InvalidOperationException("PDF dilindungi. Gunakan hasil tanpa proteksi yang Anda berwenang cetak.");
            // A non-null local copy of the snapshot path for the lambda below.
            var snapshotPath = snapshot;
            pdf = await System.Threading.Tasks.Task.Run(async () => await PdfDocument.LoadFromFileAsync(await WinRTStorage.StorageFile.GetFileFromPathAsync(snapshotPath)));
            if (pdf.IsPasswordProtected) throw new InvalidOperationException("PDF dilindungi. Cetak dokumen tanpa proteksi yang Anda berwenang gunakan.");
            ((TextBlock)documentDetails.Children[1]).Text = $"{source} · {pdf.PageCount} halaman · {HistoryFileSize(stream.Length)} · PDF diproses lokal; printer dapat memerlukan jaringan";
            // Accepts 1 to 10,000 pages.
            if (pdf.PageCount == 0 || pdf.PageCount > 10000) throw new InvalidOperationException("Jumlah halaman tidak didukung.");
            var printerNames = await System.Threading.Tasks.Task.Run(() => PrinterNames());
            foreach (var printerName in printerNames) printers.Items.Add(printerName);
            // Selecting the first printer raises SelectionChanged, which starts the capability
            // refresh before the dialog is shown.
            if (printers.Items.Count > 0) printers.SelectedIndex = 0;
            else notice.Text = "Tidak ada printer tersedia di Windows.";
            // Attached before ShowAsync so it fires on the first open. ShowAsync completes only
            // when the dialog closes, so the finally block runs after that.
            dialog.Opened += OnOpened;
            await dialog.ShowAsync();
        }
        catch (Exception exception) { LocalDiagnostics.Record("print-open", exception); messageOpen = false; await PrintNoticeAsync("Cetak tidak tersedia", exception is InvalidOperationException ? exception.Message : "PDF tidak dapat dibaca atau printer Windows tidak tersedia. File asli tetap aman."); }
        finally
        {
            // Root events outlive the dialog, so this handler must be removed; the other handlers
            // are on objects local to this dialog.
            root.XamlRoot.Changed -= XamlRootChanged;
            // Bumping both counters after close lets a capability refresh still in flight see that
            // its generation is stale.
            version++; printerGeneration++; device?.Dispose();
            stream?.Dispose();
            // A failed delete is recorded and swallowed, so cleanup always continues to reset the
            // open flags.
            if (snapshot is not null) { try { File.Delete(snapshot); } catch (Exception deleteException) { LocalDiagnostics.Record("print-cleanup", deleteException); } }
            printOpen = false; messageOpen = false;
        }
    }
}
