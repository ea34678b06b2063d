/*
 * Holds the main window's shared static tables (tool order, file extensions, search keywords, a
 * preview document cache, an HTTP client and JSON options) together with window event handlers and
 * helpers that walk the visual tree and press buttons through UI Automation. File drops are passed
 * to ReceiveHomeFilesAsync, and read failures become user notices. The collection-change handlers
 * refresh a view only when its tool is selected and its control is loaded. A window close is
 * cancelled and handed to a single queued confirmation. The Check, Verify and ReleaseCheck helpers
 * collect PASS or FAIL lines; they differ only in whether a failure also sets the exit code or
 * throws.
 */
#pragma warning disable CA1416
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tool ids use the same lowercase, hyphenated form that is matched against ToolCard ids
    /// elsewhere in this class, such as "merge" and "word-pdf".
    /// </summary>
    private static readonly string[] CatalogRevisionExpectedOrder = ["merge", "split", "organize", "compress", "remove", "extract", "images", "word-pdf", "pdf-jpg", "rotate", "numbers", "watermark", "crop", "edit", "unlock", "protect"];
    /// <summary>
    /// Every entry is lowercase and includes its leading dot.
    /// </summary>
    private static readonly string[] HomeExtensions = [".pdf", ".jpg", ".jpeg", ".png"];
    /// <summary>
    /// Keys are matched ordinally, so a lookup needs the exact lowercase tool id. Each value is one
    /// space-separated string of search words, so new words go inside that string rather than into
    /// a new entry. Several keys, such as "ocr" and "scan", do not appear in
    /// CatalogRevisionExpectedOrder.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal) { ["merge"] = "gabung gabungkan satukan menyatukan marge merge sambung", ["split"] = "pisah pisahkan pecah membagi", ["compress"] = "kompres kecilkan perkecil ukuran", ["rotate"] = "putar rotasi miring", ["images"] = "gambar foto jpg png ke pdf", ["remove"] = "hapus halaman", ["extract"] = "ambil ekstrak halaman", ["organize"] = "atur susun urut halaman", ["watermark"] = "watermark cap stempel tanda air", ["numbers"] = "nomor halaman penomoran", ["protect"] = "kunci sandi lindungi enkripsi", ["unlock"] = "buka kunci sandi", ["crop"] = "potong pangkas margin", ["ocr"] = "ocr baca teks scan", ["scan"] = "pindai scanner", ["summary"] = "ringkas ringkasan rangkum", ["translate"] = "terjemah terjemahkan bahasa", ["sign"] = "tanda tangan", ["compare"] = "banding bandingkan beda", ["repair"] = "perbaiki rusak", ["redact"] = "redaksi sensor", ["forms"] = "form formulir", ["edit"] = "edit sunting" };
    /// <summary>
    /// With an initial and maximum count of 1, at most one caller holds the gate at a time. Because
    /// the field is static, the gate is shared by every MainWindow instance.
    /// </summary>
    private static readonly SemaphoreSlim RenderGate = new(1, 1);
    /// <summary>
    /// Keys are compared case-insensitively. Each cached PdfDocument is stored with a modification
    /// time and size, so a cached entry can be checked against the file's current values before it
    /// is reused.
    /// </summary>
    private static readonly Dictionary<string, (DateTimeOffset Modified, ulong Size, PdfDocument Document)> PreviewDocuments = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Three single-glyph labels kept in a fixed order.
    /// </summary>
    private static readonly string[] MergeRevisionActionOrder = ["↻", "×", "⤢"];
    /// <summary>
    /// Redirects are not followed, so a 3xx response reaches the caller as is. No cookies are kept
    /// between requests. Pooled connections are replaced after five minutes, so a long-lived static
    /// client still opens fresh connections over time.
    /// </summary>
    private static readonly HttpClient OnlineHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) });
    private static readonly int[] OrganizerTransferAuditWidths = [1400, 660];
    private static readonly string[] AllToolsFilter = ["Semua alat"];
    /// <summary>
    /// A ConditionalWeakTable does not keep an Image alive. Once an Image is collected, its
    /// PreviewRaster entry can be collected as well.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Image, PreviewRaster> previewRasters = new();
    /// <summary>
    /// IncludeFields makes public fields serialize too, which includes the items of value tuples.
    /// Without it those items would be skipped.
    /// </summary>
    private static readonly JsonSerializerOptions WindowAuditJson = new() { WriteIndented = true, IncludeFields = true };
    /// <summary>
    /// Does nothing while active is set, so the report screen never replaces a screen that has an
    /// operation in progress.
    /// </summary>
    private void ShowIssueReport()
    {
        if (active is not null) return;
        BeginScreen("Laporkan masalah", "Buat ringkasan lokal untuk disalin ke percakapan proyek. Tidak ada pengiriman otomatis.");
        // MaxLength caps the title at 120 characters and the details at 4000, which bounds the
        // size of the copied summary.
        TextBox title = new() { Header = "Judul masalah", MaxLength = 120 }, detail = new() { Header = "Langkah dan hasil yang Anda temukan", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxLength = 4000 };
        TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap };
        body.Children.Add(title); body.Children.Add(detail);
        body.Children.Add(Section("Tangkapan layar (opsional)", "Tekan Win + Shift + S secara manual, pilih area yang relevan, lalu tempel di percakapan proyek. Periksa dan tutupi nama, isi dokumen, serta kata sandi sebelum mengirim. Aplikasi tidak mengambil screenshot otomatis.", null));
        body.Children.Add(ActionButton("Salin ringkasan laporan", () =>
        {
            // Both fields must contain non-whitespace text. The copied text is the app name line,
            // then the trimmed title, a blank line and the trimmed details. Any clipboard
            // exception is caught and reported as a message, and nothing is sent anywhere.
            if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(detail.Text)) feedback.Text = "Isi judul dan langkah masalah terlebih dahulu.";
            else try { DataPackage package = new(); package.SetText($"{PdfAssociation.AppName} — laporan lokal\n{title.Text.Trim()}\n\n{detail.Text.Trim()}"); Clipboard.SetContent(package); feedback.Text = "Ringkasan disalin. Periksa isinya sebelum menempel dan mengirim. Belum ada tiket yang dikirim."; } catch (Exception) { feedback.Text = "Clipboard tidak tersedia. Pilih dan salin teks laporan secara manual."; }
        }));
        body.Children.Add(feedback);
    }
    /// <summary>
    /// Builds three placeholder sections in which every button and text box is disabled, so nothing
    /// can be picked, set or run.
    /// </summary>
    private void ShowPendingWorkspace(ToolCard tool)
    {
        body.Children.Add(Section("01  File sumber", "Area dokumen disiapkan. Pemilihan input dinonaktifkan sampai mesin fitur ini tersedia.", new Button { Content = "Pilih file — belum tersedia", IsEnabled = false }));
        StackPanel expected = new() { Spacing = 12 };
        // The tool id selects two field labels, and any id not listed gets the default pair. For
        // example, "ocr" produces two disabled boxes headed by its two labels.
        foreach (string field in tool.Id switch { "ocr" => new[] { "Bahasa pengenalan", "Halaman yang diproses" }, "scan" => new[] { "Perangkat scanner", "Resolusi dan warna" }, "pdf-jpg" => new[] { "Halaman", "Resolusi gambar" }, "pdfa" => new[] { "Profil PDF/A", "Hasil validasi konformitas" }, "edit" => new[] { "Teks dan objek", "Halaman aktif" }, "forms" => new[] { "Field formulir", "Nilai field" }, "sign" => new[] { "Tanda tangan visual", "Halaman dan posisi" }, "redact" => new[] { "Area redaksi permanen", "Pemeriksaan konten tersembunyi" }, "compare" => new[] { "Dokumen pembanding", "Mode perbandingan" }, "translate" => new[] { "Bahasa sumber", "Bahasa tujuan" }, "summary" => new[] { "Cakupan halaman", "Panjang ringkasan" }, _ => new[] { "Format hasil", "Cakupan halaman" } })
            expected.Children.Add(new TextBox { Header = field, PlaceholderText = "Tersedia setelah integrasi mesin", IsEnabled = false });
        body.Children.Add(Section("02  Pengaturan", "Opsi belum dapat dijalankan atau disimpan.", expected));
        body.Children.Add(Section("03  Hasil", "Belum ada hasil. Aplikasi tidak membuat dokumen atau progress simulasi.", new Button { Content = "Proses — belum tersedia", IsEnabled = false }));
    }
    /// <summary>
    /// A lazy depth-first pre-order walk: each child is yielded before its own subtree, and the
    /// starting node is never yielded. Recursion depth equals tree depth, and each yielded item
    /// passes through one nested iterator per level.
    /// </summary>
    internal static IEnumerable<DependencyObject> TreeDescendants(DependencyObject node)
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            yield return child;
            foreach (var nested in TreeDescendants(child)) yield return nested;
        }
    }
    /// <summary>
    /// Invokes the button through its automation peer, which raises Click the same way a user
    /// activation would, with no pointer input.
    /// </summary>
    internal static void Press(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    internal static Button WatchdogButton(string name, string label) => new()
    {
        Name = name, Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
        MinHeight = 52, MinWidth = 44, Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(8),
        HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, UseSystemFocusVisuals = true, IsTabStop = true
    };
    /// <summary>
    /// Shows the PDF reader, then writes a fixed JSON status to the data root, overwriting any
    /// earlier file. The interactive argument does not affect this path.
    /// </summary>
    internal async Task AuditZoomAsync(bool interactive)
    {
        ShowPdfReader();
        System.IO.File.WriteAllText(System.IO.Path.Combine(PortableProfile.DataRoot, "smart-zoom-audit.json"), "{\"status\":\"started\",\"mode\":\"PDF Reader\"}");
    }
    /// <summary>
    /// Keeps the viewport's centre point fixed while zooming. The centre is first converted to
    /// unscaled content coordinates, then rescaled, and the new offset is clamped at 0. Example:
    /// offset 0, width 800 and zoom 1 give focusX = 400; at scale 2 the new offset is 800 − 400 =
    /// 400, so content point 400 stays centred. Passing true disables the animation, so the view
    /// jumps.
    /// </summary>
    private static void ApplyViewportZoom(ScrollViewer viewport, double scale)
    {
        double oldZoom = viewport.ZoomFactor;
        double focusX = (viewport.HorizontalOffset + viewport.ActualWidth / 2) / oldZoom;
        double focusY = (viewport.VerticalOffset + viewport.ActualHeight / 2) / oldZoom;
        viewport.ChangeView(Math.Max(0, focusX * scale - viewport.ActualWidth / 2), Math.Max(0, focusY * scale - viewport.ActualHeight / 2), (float)scale, true);
    }
    /// <summary>
    /// Depends on ShowPdfReader having set pdfReader before the null-forgiving access.
    /// </summary>
    internal async Task AuditZoomSmoothnessAsync() { ShowPdfReader(); await pdfReader!.AuditSmoothnessAsync(); }

    /// <summary>
    /// Searches every open popup on this window's XamlRoot, including each popup's own child, for a
    /// ContentDialog. Single throws if no dialog or more than one dialog is open.
    /// </summary>
    private ContentDialog Dialog() => VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(p => Descendants(p.Child).Prepend(p.Child)).OfType<ContentDialog>().Single();
    /// <summary>
    /// Throws unless the open dialog contains exactly one button with this Name.
    /// </summary>
    private void Invoke(string name) => ((IInvokeProvider)new ButtonAutomationPeer(Descendants(Dialog()).OfType<Button>().Single(b => b.Name == name)).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// A failure sets the process exit code to 1 but lets checking continue. The ref parameter
    /// separates this overload from the one that throws.
    /// </summary>
    private static void Check(bool ok, string name, ref List<string> report) { report.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) Environment.ExitCode = 1; }
    /// <summary>
    /// These async void wrappers send any exception from the awaited task to the dispatcher's
    /// synchronization context, not to the caller.
    /// </summary>
    private async void PickSource() => await PickEmptyToolAsync();
    private async void PasteSource() => await PasteEmptyToolAsync();
    /// <summary>
    /// Returns without a deferral when neither format is offered. The deferral is taken before the
    /// first await so the drag stays open until finally completes it on every path.
    /// FileNotFoundException must stay ahead of IOException because it derives from it.
    /// </summary>
    private async void Drop(object _, DragEventArgs e) { if (!(e.DataView.Contains(StandardDataFormats.StorageItems) || e.DataView.Contains(StandardDataFormats.Text))) return; DataPackageView package = e.DataView; DragOperationDeferral defer = e.GetDeferral(); try { await ReceiveHomeFilesAsync(await package.GetStorageItemsAsync()); } catch (Exception error) { HomeNotice(error switch { FileNotFoundException => "File tidak ditemukan di lokasi tersebut.", UnauthorizedAccessException => "Aplikasi tidak memiliki izin membaca dokumen itu.", IOException => "File sedang dipakai aplikasi lain. Tutup dan coba lagi.", OperationCanceledException => "Pembacaan dokumen dibatalkan.", _ => "Dokumen tidak dapat diproses dengan aman." }); } finally { defer.Complete(); } }
    private async void PickEmpty() => await PickEmptyToolAsync();
    private async void PasteEmpty() => await PasteEmptyToolAsync();
    /// <summary>
    /// Mirrors Drop exactly, so any change to the accepted formats or messages belongs in both
    /// handlers.
    /// </summary>
    private async void DropEmpty(object _, DragEventArgs e) { if (!(e.DataView.Contains(StandardDataFormats.StorageItems) || e.DataView.Contains(StandardDataFormats.Text))) return; DataPackageView package = e.DataView; DragOperationDeferral defer = e.GetDeferral(); try { await ReceiveHomeFilesAsync(await package.GetStorageItemsAsync()); } catch (Exception error) { HomeNotice(error switch { FileNotFoundException => "File tidak ditemukan di lokasi tersebut.", UnauthorizedAccessException => "Aplikasi tidak memiliki izin membaca dokumen itu.", IOException => "File sedang dipakai aplikasi lain. Tutup dan coba lagi.", OperationCanceledException => "Pembacaan dokumen dibatalkan.", _ => "Dokumen tidak dapat diproses dengan aman." }); } finally { defer.Complete(); } }
    /// <summary>
    /// For a named item with a parent, first yields the element that the parent's FindName resolves
    /// for that name, which may be a different element sharing the name. It throws if nothing
    /// resolves. It then yields Descendants of item.
    /// </summary>
    internal static IEnumerable<DependencyObject> DescendantsUnderPointer(DependencyObject item)
    {
        DependencyObject? parent = VisualTreeHelper.GetParent(item);
        if (item is FrameworkElement { Name: not null and not "" } named && parent is not null)
            yield return (parent as FrameworkElement)?.FindName(named.Name) as DependencyObject ?? throw new InvalidOperationException("Automation could not disambiguate the source-file control");
        foreach (var child in Descendants(item)) yield return child;
    }
    /// <summary>
    /// Layout is forced, a 350 ms delay lets queued UI work run, and layout is forced again so
    /// measurements reflect that work.
    /// </summary>
    private async Task WaitForLayout()
    {
        root.UpdateLayout();
        await Task.Delay(350);
        root.UpdateLayout();
    }
    /// <summary>
    /// For a named item, locates it among its parent's children and yields it, then yields the
    /// Descendants of each child from that index onward. The sibling sequence is lazy and is
    /// enumerated twice, once by Any and once by foreach. An unnamed item yields itself and then
    /// its Descendants.
    /// </summary>
    internal static IEnumerable<DependencyObject> ButtonScope(DependencyObject item)
    {
        DependencyObject? parent = VisualTreeHelper.GetParent(item);
        if (item is FrameworkElement { Name: not null and not "" } named && parent is not null)
        {
            int index = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent))
                .First(index => VisualTreeHelper.GetChild(parent, index) == item);
            yield return VisualTreeHelper.GetChild(parent, index);
            var followingSiblings = Enumerable.Range(index, VisualTreeHelper.GetChildrenCount(parent) - index)
                .Select(index => VisualTreeHelper.GetChild(parent, index));
            if (!followingSiblings.Any(sibling => Descendants(sibling).Prepend(sibling).Contains(item))) throw new InvalidOperationException("Invoke could not disambiguate a repeated statement action");
            foreach (var sibling in followingSiblings) foreach (var node in Descendants(sibling)) yield return node;
            yield break;
        }
        yield return item;
        foreach (var child in Descendants(item)) yield return child;
    }
    private async Task PressHistoryAction(string name)
    {
        // First throws if no button in the scope has this automation name, and only the first
        // match is pressed.
        var button = ButtonScope(historyPage).OfType<Button>().First(b => AutomationProperties.GetName(b) == name);
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
        await WaitForLayout();
    }
    private void OnLanguageChanged(object sender, NotifyCollectionChangedEventArgs e) => UpdateAutomaticOutputName();
    private void OnOrganizerPagesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Changes to the organizer pages rebuild the Word source only while the word-pdf tool is
        // selected.
        if (selected?.Id == "word-pdf") RefreshWordSource();
    }
    private void OnSourceFileChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Refreshes only while the merge tool is selected and its tile control is loaded, so no
        // refresh reaches an unloaded control.
        if (mergeTiles is not null && mergeTiles.IsLoaded && selected?.Id == "merge") RefreshMergeTiles();
    }
    private void OnSourceVisibilityChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (sourcePreviewHost is not null && sourcePreviewHost.IsLoaded) RefreshSourcePreview();
    }
    private void Snooze(object _, RoutedEventArgs e) => active?.Cancel();
    /// <summary>
    /// Every exception is caught here, because a throw from an async void handler would otherwise
    /// reach the dispatcher.
    /// </summary>
    private async void CheckNow(object _, RoutedEventArgs e) { try { await CheckOnlineUpdateAsync(true); } catch (Exception error) { LocalDiagnostics.Record("check-now", error); HomeNotice("Belum ada izin web. Pastikan Akun Online masuk dan koneksi aktif, lalu periksa lagi."); } }
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        active?.Cancel();
        liveEditor?.ReleaseFiles();
        pdfReader?.Dispose();
    }
    /// <summary>
    /// Unless allowClose is set, the close is cancelled and one confirmation is queued.
    /// closeCheckQueued stops repeated close clicks from stacking confirmations. The flag is
    /// cleared in finally, or at once if TryEnqueue fails, so later close attempts still work.
    /// </summary>
    private void ClosingRequested(AppWindow _, AppWindowClosingEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        if (closeCheckQueued) return;
        closeCheckQueued = true;
        if (!DispatcherQueue.TryEnqueue(async () =>
        {
            try { await ConfirmCloseAsync(); }
            catch (Exception error) { LocalDiagnostics.Record("close-window", error); }
            finally { closeCheckQueued = false; }
        })) closeCheckQueued = false;
    }
    private void OnSizeChanged(object s, SizeChangedEventArgs e) => LayoutCards();
    /// <summary>
    /// Returns 0 for a path that has no entry.
    /// </summary>
    private int Angle(string p) => mergeAngles.GetValueOrDefault(p);
    private void TaskStatus(string label) => status.Text = label;
    private static void Verify(bool ok, string label, ref List<string> checks) => checks.Add((ok ? "PASS " : "FAIL ") + label);
    private static void Check(bool ok, string label, List<string> report) { report.Add((ok ? "PASS " : "FAIL ") + label); if (!ok) throw new InvalidOperationException(label); }
    /// <summary>
    /// Reads the whole file into memory and returns the SHA-256 digest as 64 uppercase hex
    /// characters. ShortHash returns the same full-length value.
    /// </summary>
    internal static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    internal static string ShortHash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    private static void ReleaseCheck(bool ok, string name, ref List<string> report) => report.Add((ok ? "PASS " : "FAIL ") + name);
    /// <summary>
    /// Builds a 200 response whose UTF-8 JSON body uses web defaults, such as camelCase property
    /// names.
    /// </summary>
    internal static HttpResponseMessage ApiResponse(object value) => new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value, JsonSerializerOptions.Web), System.Text.Encoding.UTF8, "application/json") };
    private async Task WaitForFeedbackCallback(Func<bool> condition)
    {
        // Polls up to 200 times with 25 ms delays, about five seconds plus layout time, then
        // throws TimeoutException. A condition that already holds returns without any delay.
        for (int i = 0; i < 200; i++) { root.UpdateLayout(); if (condition()) return; await Task.Delay(25); }
        throw new TimeoutException("Online feedback callback did not complete");
    }
    internal static void PressFeedback(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Returns null when no open dialog has this exact string title.
    /// </summary>
    private ContentDialog? Dialog(string title) => VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(p => Descendants(p.Child).Prepend(p.Child)).OfType<ContentDialog>().FirstOrDefault(d => d.Title as string == title);
    private async Task InvokeWhen(string title)
    {
        await WaitForFeedbackCallback(() => Dialog(title) is { } d && d.IsLoaded);
        // Presses the dialog's CloseButton, then waits until both checkingUpdate and messageOpen
        // are false.
        PressFeedback(Descendants(Dialog(title)!).OfType<Button>().Single(b => b.Name == "CloseButton")); await WaitForFeedbackCallback(() => !checkingUpdate && !messageOpen);
    }
    internal static IEnumerable<DependencyObject> FeedbackScope(DependencyObject node) { yield return node; foreach (var child in Descendants(node)) yield return child; }
    internal static void PressFeedbackClose(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Requires exactly one button named CloseButton in the dialog or its subtree.
    /// </summary>
    internal static void Invoke(ContentDialog dialog) => PressFeedbackClose(FeedbackScope(dialog).OfType<Button>().Single(b => b.Name == "CloseButton"));
    /// <summary>
    /// Unlike FeedbackScope, this scope leaves out the node itself.
    /// </summary>
    internal static IEnumerable<DependencyObject> FeedbackActionScope(DependencyObject node) => Descendants(node);
}
