/*
 * Implements the PDF reader panel's local text search, closing and session switching, a self-check
 * for the embedded preview, a writer for a synthetic many-page PDF, the construction of the whole
 * reader layout, and the attach, fit, zoom and page-jump logic. A document arrives through
 * AttachAsync, which locks the file, installs measured page slots and hands off to GoAsync.
 * GoAsync scrolls the single continuous surface to a page and then awaits the shared Rendering
 * task. Search, navigation and session changes share the fields document, path, busy and Visible.
 * Search and navigation each use a counter ticket (searchGeneration, generation), so a result that
 * arrives late for a replaced request is dropped instead of shown.
 */
using System.IO.Compression;

namespace Obsabex.Garnotia.Desktop.App;

using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Obsabex.Garnotia.LocalPdf;

internal sealed partial class MainWindow
{
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Runs one search through the external worker and fills the results list with highlighted
        /// excerpts. If the same text is submitted again while that search is running or after it
        /// finished, no new worker is started; a finished search with hits only calls
        /// SelectSearchResult(1) and awaits searchNavigation.
        /// </summary>
        private async Task SearchAsync()
        {
            // Search needs an open document with a known path, an idle reader and a visible view;
            // otherwise the request is ignored.
            if (document is null || path is null || busy || !Visible) return;
            // Compares the raw box text, not the trimmed query, with what was last searched, so
            // adding a trailing space counts as a new search.
            if (searchedText == searchInput.Text && (searchCancellation is not null || searchCompleted))
            {
                if (searchCompleted && searchHits.Length > 0)
                {
                    SelectSearchResult(1); await searchNavigation;
                }
                return;
            }
            // Previous results are cleared before the query is validated, so submitting an empty
            // or whitespace-only box still removes old hits.
            ClearSearch();
            string query = searchInput.Text.Trim();
            if (query.Length == 0) return;
            // The untrimmed text is stored so that the repeat check above matches exactly what the
            // user typed.
            searchedText = searchInput.Text;
            // The document path is captured now so a result that arrives after the reader switched
            // documents can be recognised and dropped.
            string original = path;
            int ticket = searchGeneration;
            // This call owns the token source and disposes it in the outer finally.
            // searchCancellation only points to it so that other code can cancel it while the
            // search runs.
            CancellationTokenSource cancellation = new();
            try
            {
                searchCancellation = cancellation; searchPanel.Visibility = Visibility.Visible; searchStatus.Text = "Mencari teks lokal…"; UpdateSearchControls();
                try
                {
                    searchWorkerRuns++;
                    // Each run gets its own temp file name; the "N" format writes the GUID as 32
                    // hex digits with no hyphens.
                    string target = Path.Combine(Path.GetTempPath(), "garnotia-search-" + Guid.NewGuid().ToString("N") + ".pdf");
                    PdfReply reply = await WorkerClient.RunAsync(new PdfRequest("reader-search", [original], target, "", query,
                        90, 20d, "", "", null, null, null, "original"), cancellation.Token);
                    // Any of these changes during the await ends the search silently: a newer
                    // search ticket, cancellation, another open document, or a hidden view. The
                    // finally block still restores the controls.
                    if (ticket != searchGeneration || cancellation.IsCancellationRequested || path != original || !Visible) return;
                    // A worker failure, or a reply without a search payload, shows the worker's
                    // own message as the status.
                    if (!reply.Success || reply.Search is null) { searchStatus.Text = reply.Message; return; }
                    PdfSearchResult result = reply.Search;
                    searchHits = result.Hits; searchCompleted = true;
                    // Coverage example: 8 text pages in a 10-page file gives "8/10". Because 8 <
                    // 10, the OCR hint in noText is appended too.
                    string coverage = $"Teks terbaca di {result.TextPages}/{reply.Pages} halaman.";
                    string limited = result.PartialPages > 0
                        ? $" {result.PartialPages} halaman memiliki bagian yang belum didukung; hasil dapat belum lengkap." : "";
                    string noText = result.TextPages < reply.Pages
                        ? " Halaman tanpa teks terbaca mungkin berupa scan; perlu OCR. Pencarian ini tidak menjalankan OCR." : "";
                    // searchCoverage keeps the coverage text without the hit count. The status
                    // line adds the count and, when truncated, a "+" (for example "100+").
                    searchCoverage = (result.Truncated ? "Ditampilkan 100 pertama; hasil terpotong. " : "") + coverage + limited + noText;
                    searchStatus.Text = (searchHits.Length > 0 ? $"{searchHits.Length}{(result.Truncated ? "+" : "")} hasil{(result.Truncated ? "; ditampilkan 100 pertama" : "")}. Pilih hasil untuk membuka halaman. " : "Tidak ditemukan pada teks yang dapat dibaca. ") + coverage + limited + noText;
                    foreach (PdfSearchHit hit in searchHits)
                    {
                        // The plain label gives screen readers the 1-based page number (hit.Page
                        // is zero-based) and the snippet. The visible excerpt below is built
                        // separately with a highlighted match.
                        string label = $"Halaman {hit.Page + 1} · {hit.Snippet}";
                        TextBlock excerpt = new() { TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
                        excerpt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"Halaman {hit.Page + 1} · " });
                        // Example: snippet "alpha beta gamma" with SnippetMatch 6 and MatchLength
                        // 4 becomes "alpha ", bold "beta", then " gamma". Offsets that fall
                        // outside the snippet, or a zero length, show the snippet unhighlighted.
                        int at = hit.SnippetMatch; int length = hit.MatchLength;
                        if (length <= 0 || at < 0 || at + length > hit.Snippet.Length) excerpt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = hit.Snippet });
                        else
                        {
                            excerpt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = hit.Snippet[..at] });
                            excerpt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = hit.Snippet.Substring(at, length), FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Brush(8, 102, 232) });
                            excerpt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = hit.Snippet[(at + length)..] });
                        }
                        ListViewItem item = new() { Content = excerpt, HorizontalContentAlignment = HorizontalAlignment.Stretch };
                        AutomationProperties.SetName(item, label); searchResults.Items.Add(item);
                    }
                    // Selecting the first hit opens its page. The method then waits on whatever
                    // task searchNavigation holds, so the search completes only after that
                    // navigation.
                    if (searchHits.Length > 0) { searchResults.SelectedIndex = 0; await searchNavigation; }
                }
                catch (Exception error) { if (ticket == searchGeneration) { LocalDiagnostics.Record("reader-search", error); searchStatus.Text = "Pencarian gagal. Coba lagi; dokumen tidak diubah."; } }
                finally { if (searchCancellation == cancellation) searchCancellation = null; UpdateSearchControls(); }
            }
            finally { cancellation?.Dispose(); }
        }
        /// <summary>
        /// Path of the open document, or null when nothing is loaded.
        /// </summary>
        internal string? ReaderSource => path;
        /// <summary>
        /// Closes the current document and shows a close notice on the landing page.
        /// explicitlyClosed stops RefreshSession from reopening a session file on its own. Saved
        /// scroll offsets and zoom go back to 0, 0 and 1.
        /// </summary>
        internal void CloseReaderDocument()
        {
            explicitlyClosed = true; Release(); savedHorizontal = savedVertical = 0; savedZoom = 1; title.Text = "Pembaca PDF"; metadata.Text = "Dokumen ditutup · pilih PDF untuk membaca"; count.Text = "/ 0"; RefreshSession(false);
            // Pending restart work only chooses the notice wording. The review button asks again
            // when clicked, so it opens the first item that is still pending at that moment.
            List<RestartWork> pending = owner.RestartPendingWork();
            notice.Text = pending.Count == 0 ? "Dokumen ditutup. File di komputer tetap tersedia." : "Pembaca ditutup. Draf alat/editor terpisah masih belum disimpan; tinjau pekerjaan tersebut sebelum mulai ulang.";
            readerCloseNotice.Children.Clear(); readerCloseNotice.Children.Add(HistoryText(notice.Text, 14));
            if (pending.Count > 0) { Button review = HistoryButton("file-text", "Tinjau pekerjaan belum disimpan", text: true); review.Click += (_, _) => { List<RestartWork> now = owner.RestartPendingWork(); if (now.Count > 0) now[0].Review(); }; readerCloseNotice.Children.Add(review); }
            // The notice is inserted as the landing panel's second child, and only once, because
            // Contains prevents a repeat insert when the reader is closed again.
            if ((landing?.Content as StackPanel) is { } home && !home.Children.Contains(readerCloseNotice)) home.Children.Insert(1, readerCloseNotice);
        }
        /// <summary>
        /// Updates the metadata line when the open document is known to be a processed result
        /// rather than the source. Input is normalised to a full path and compared without case, so
        /// only the currently open file is affected.
        /// </summary>
        internal void SetIdentity(string input, bool processed)
        {
            if (path is null || !Path.GetFullPath(input).Equals(path, StringComparison.OrdinalIgnoreCase)) return;
            if (processed) owner.readerResults.Add(path);
            string state = owner.readerResults.Contains(path) ? "Hasil pengolahan" : "Sumber asli";
            // Relies on document being set whenever path is, as AttachAsync assigns both together.
            metadata.Text = $"{document!.PageCount} halaman · {state} · Offline";
            // Only the source-original warning is cleared here. Other notices stay, and the
            // warning is set again below while a live editor draft for this file is still
            // unprocessed.
            if (notice.Text.StartsWith("Pembaca menampilkan sumber asli.", StringComparison.Ordinal)) notice.Text = "";
            if (owner.liveEditor?.ReaderSource == path && !owner.readerResults.Contains(path))
                notice.Text = "Pembaca menampilkan sumber asli. Draft editor tetap tersimpan dalam sesi; simpan edit untuk membaca hasilnya.";
        }
        /// <summary>
        /// Rebuilds the session picker from the owner's home and chosen files. When autoOpen is set
        /// it may also queue opening a single obvious candidate.
        /// </summary>
        internal void RefreshSession(bool autoOpen = true)
        {
            if (previewOnly) return;
            // Keeps only .pdf paths and removes duplicates without regard to case; Distinct keeps
            // the first occurrence, so home files come before chosen ones.
            List<string> files = owner.homeFiles.Concat(owner.chosenFiles).Where(p => Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The open document is always listed, at the top, even if it is not in either list.
            if (path is not null && !files.Contains(path, StringComparer.OrdinalIgnoreCase)) files.Insert(0, path);
            // refreshingSession makes the SelectionChanged handler ignore the events raised while
            // items are cleared, added and selected.
            refreshingSession = true; sessionPicker.Items.Clear();
            // Files that share a name get their folder appended. For example, two "report.pdf"
            // entries show as "report.pdf · C:\A" and "report.pdf · C:\B". The full path is kept
            // in Tag for opening.
            foreach (string file in files) { bool duplicateName = files.Count(p => Path.GetFileName(p).Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)) > 1; ComboBoxItem item = new() { Content = duplicateName ? Path.GetFileName(file) + " · " + Path.GetDirectoryName(file) : Path.GetFileName(file), Tag = file }; ToolTipService.SetToolTip(item, file); sessionPicker.Items.Add(item); }
            sessionPicker.SelectedIndex = path is null ? -1 : files.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            // The picker stays hidden until a document is open and there is at least one file to
            // list.
            sessionPicker.Visibility = files.Count == 0 || document is null ? Visibility.Collapsed : Visibility.Visible;
            refreshingSession = false;
            // The handler is attached once, guarded by sessionWired. It ignores refresh-time
            // events, busy states and reselection of the current file. Otherwise it rebuilds the
            // picker without auto-open and starts OpenAsync, keeping the task in Rendering.
            if (!sessionWired) { sessionWired = true; sessionPicker.SelectionChanged += (_, _) => { if (refreshingSession || busy || sessionPicker.SelectedItem is not ComboBoxItem { Tag: string selected } || (path is not null && string.Equals(selected, path, StringComparison.OrdinalIgnoreCase))) return; RefreshSession(false); Rendering = OpenAsync(selected); }; }
            string[] chosen = owner.chosenFiles.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Example: one chosen file that exists wins. With no existing chosen files and exactly
            // one session PDF, that PDF is used. Two chosen files give no candidate.
            string? candidate = chosen.Length == 1 ? chosen[0] : chosen.Length == 0 && files.Count == 1 ? files[0] : null;
            // Opening is queued on the dispatcher so it runs after this refresh returns, and only
            // when nothing is open and the user has not closed the reader on purpose.
            if (autoOpen && !explicitlyClosed && path is null && candidate is not null) owner.DispatcherQueue.TryEnqueue(() => Rendering = OpenAsync(candidate!));
        }
        /// <summary>
        /// Runs a scripted check of the embedded preview, reporting each pass or fail and its
        /// description through check. It needs at least three pages, because it scrolls across the
        /// boundary of page 1 and jumps to page 2. It ends by cancelling a render and resuming.
        /// </summary>
        internal async Task AuditEmbeddingAsync(Action<bool, string> check, Func<Task>? captureBoundary = null)
        {
            check(previewOnly && Visible && document is not null, $"embedded shared reader loaded (visible={Visible}, loaded={View.IsLoaded}, pages={document?.PageCount}, notice={notice.Text})");
            check(viewport.ZoomMode == ZoomMode.Enabled && !View.AllowDrop, "read preview native pinch wiring and no document replacement drop");
            await GoAsync(0); float zoom = viewport.ZoomFactor;
            // Scrolls 20 units past page 1's top (scaled by the zoom captured after going to page
            // 0) and expects page 1 to become active.
            await ScrollAndSettleAsync((pageSlots[1].Top + 20) * zoom); check(pageIndex == 1 && pageInput.Text == "2", "embedded forward boundary updates active page number");
            check(pageSlots[0].Image.Source is not null && pageSlots[1].Image.Source is not null, "embedded neighboring page rasters rendered together");
            await ScrollAndSettleAsync((pageSlots[1].Top - 100) * zoom); check(pageIndex == 0 && pageInput.Text == "1", "embedded reverse boundary updates page number");
            if (captureBoundary is not null) await captureBoundary();
            check(Math.Abs(viewport.ZoomFactor - zoom) < 0.005, "embedded scrolling retains zoom");
            await GoAsync(2); check(pageIndex == 2 && pageInput.Text == "3" && picture.Source is not null, "embedded page jump uses same scroll surface");
            // Each slot's raster area is RenderWidth squared times the page's height-to-width
            // ratio. A 1000-wide A4 slot is about 1000 × 1000 × 842/595 ≈ 1.42 million pixels, and
            // all slots together must stay within 8,000,000.
            check(pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width) <= 8_000_000, "embedded retained raster request budget bounded");
            check(thumbnails.Children.OfType<Button>().Any(b => b.BorderThickness.Left == 2), "embedded active thumbnail follows viewport");
            // The navigation is started before Deactivate so that a render is in flight when the
            // reader deactivates. The next check then expects every raster cleared.
            Task pending = GoAsync(0); Deactivate();
            await pending; check(pageSlots.All(p => p.Image.Source is null), "embedded cancel rejects stale render and clears rasters");
            Resume(); await Rendering; check(picture.Source is not null, "embedded reader resumes after cancellation");
        }
        /// <summary>
        /// Writes a minimal PDF with count identical A4 pages. Objects 1 to 4 are the catalog, page
        /// tree, font and one shared content stream, and pages are objects 5 onward. CreateNew
        /// throws if the target already exists.
        /// </summary>
        private static void WriteContinuousScrollFixture(string target, int count)
        {
            using FileStream file = new(target, FileMode.CreateNew, FileAccess.Write);
            // Index 0 is a placeholder, so offsets.Count - 1 is always the number of the object
            // being added and offsets[i] holds object i's byte offset.
            List<long> offsets = [0];
            // Writes each char as one byte, which is only correct for the ASCII text used here. It
            // is also why content.Length below equals the stream's byte length.
            void Raw(string text) { byte[] bytes = [.. text.Select(c => (byte)c)]; file.Write(bytes); }
            void Add(string body) { offsets.Add(file.Position); Raw($"{offsets.Count - 1} 0 obj\n{body}\nendobj\n"); }
            Raw("%PDF-1.4\n");
            Add("<< /Type /Catalog /Pages 2 0 R >>");
            // Kids refer to objects i + 5 because the page objects follow the four fixed objects.
            Add($"<< /Type /Pages /Count {count} /Kids [{string.Join(" ", Enumerable.Range(0, count).Select(i => $"{i + 5} 0 R"))}] >>");
            Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            string content = "BT /F1 18 Tf 40 780 Td (Synthetic continuous scroll fixture) Tj ET\n";
            Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
            for (int i = 0; i < count; i++) Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents 4 0 R >>");
            // The cross-reference table starts here, and startxref points back to this offset.
            // Entry 0 is the standard free-list head with generation 65535.
            long trailer = file.Position; Raw($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
            // Each entry is a 10-digit zero-padded offset, a 5-digit generation and a type flag.
            // With the trailing space and newline that makes the 20-byte fixed entry width.
            foreach (long offset in offsets.Skip(1)) Raw(offset.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
            // Size counts object 0 as well, so it equals offsets.Count.
            Raw($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{trailer}\n%%EOF\n");
        }
        /// <summary>
        /// Builds the reader: header (title, metadata, document actions, close), toolbar (page
        /// navigation, zoom, search), session picker, search results, the workspace (thumbnail
        /// rail beside the continuous page surface) and a footer. The full reader also gets its
        /// landing page; a preview (previewOnly) is the same reader embedded in another screen.
        /// The handlers are those of ReaderHandlers (MainWindow.PdfReaderViewReaderHandlers.cs), ReaderScope and LayoutScope (MainWindow.PdfReaderViewHandlerScopes.cs).
        /// </summary>
        internal PdfReaderView(MainWindow owner, bool previewOnly)
        {
            // The three handler objects below share references to this reader and its owner.
            // Controls are wired to their methods, so each handler sees the same state.
            this.owner = owner; this.previewOnly = previewOnly;
            var handlers = new ReaderHandlers { view = this, owner = owner, previewOnly = previewOnly };
            var scope = new ReaderScope { owner = owner, reader = this, previewOnly = previewOnly };
            var layout = new LayoutScope { scope = scope };
            // Collections start empty so code that runs before a document opens can iterate them
            // safely.
            marks = []; pageSlots = []; searchHits = []; overlayHits = []; overlayPages = []; searchMarkers = []; picture = new Image();
            // Rendering starts completed, so awaiting it before any render, as GoAsync and the
            // audit do, returns at once.
            Rendering = Task.CompletedTask;
            title = HistoryText("Pembaca PDF", 18, true); title.TextTrimming = TextTrimming.CharacterEllipsis; title.TextWrapping = TextWrapping.NoWrap;
            metadata = HistoryText("", 12, muted: true);
            notice = HistoryText("", 13); AutomationProperties.SetLiveSetting(notice, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
            recentLanding = new StackPanel(); landingSessions = new StackPanel { Spacing = 8 };
            landingDefaultStatus = HistoryText("", 13, muted: true);
            defaultHeading = HistoryText("Buka PDF langsung di GARNOTIA", 20, true);
            defaultSubtitle = HistoryText("Jadikan GARNOTIA pembuka PDF default agar file .pdf dari File Explorer terbuka di pembaca ini.", 14, muted: true);
            readerCloseNotice = new StackPanel { Spacing = 8 };

            // Only the full reader accepts dropped files. The embedding audit checks that a
            // preview does not.
            View = new Grid { Background = Brush(244, 248, 253), AllowDrop = !previewOnly };
            // Rows: header, toolbar, session picker, search results, workspace, footer.
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                View.RowDefinitions.Add(new RowDefinition { Height = height });

            // Header: title and metadata, the document actions in a scrollable strip, and close.
            var header = layout.header = new Grid { ColumnSpacing = 12, Background = Brush(255, 255, 255) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(title); titles.Children.Add(metadata); header.Children.Add(titles);
            layout.focus = HistoryButton("scan", "Fokus baca", true); layout.focus.Click += layout.OnFocusClick;
            layout.open = HistoryButton("folder", "Buka", true); layout.open.Click += handlers.OnOpenClick;
            edit = HistoryButton("editor-text", "Edit", true); edit.Click += handlers.OnEditClick;
            layout.thumbnailsButton = HistoryButton("list", "Halaman", true); layout.thumbnailsButton.Click += layout.OnThumbnailsClick;
            print = HistoryButton("file-text", "Cetak"); print.Click += scope.OnPrintClick;
            organize = HistoryButton("layout-grid", "Atur halaman"); organize.Click += scope.OnOrganizeClick;
            bookmark = HistoryButton("favorite-star", "Tandai halaman"); bookmark.Click += handlers.OnBookmarkClick;
            more = HistoryButton("wrench", "Lainnya");
            var menu = new MenuFlyout();
            // Each Item call appends an entry, so the menu order is the order of the calls below.
            void Item(string text, RoutedEventHandler click) { var item = new MenuFlyoutItem { Text = text }; item.Click += click; menu.Items.Add(item); }
            Item("Simpan salinan PDF…", scope.OnSaveCopyClick);
            Item("Buka folder dokumen", scope.OnOpenFolderClick);
            Item("Pindahkan ke Recycle Bin", scope.OnRecycleClick);
            Item("Pilih alat untuk dokumen ini", handlers.OnAddToCatalogClick);
            Item("Semua halaman", handlers.OnAllPagesClick);
            Item("Halaman bertanda", handlers.OnBookmarkedPagesClick);
            Item("Layar penuh", handlers.OnFullScreenClick);
            Item("Tutup dokumen", handlers.OnCloseDocumentClick);
            more.Flyout = menu;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var button in new[] { layout.focus, layout.open, edit, layout.thumbnailsButton, print, organize, bookmark, more }) actions.Children.Add(button);
            // A preview is read inside another screen, so it has no focus mode, open or rail toggle.
            if (previewOnly) layout.focus.Visibility = layout.open.Visibility = Visibility.Collapsed;
            // The action strip scrolls only horizontally, so a narrow header never stacks the
            // buttons vertically.
            layout.controlsScroll = new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled };
            Grid.SetColumn(layout.controlsScroll, 1); header.Children.Add(layout.controlsScroll);
            var close = new CloseScope { close = HistoryButton("x", "Tutup pembaca"), layout = layout };
            close.close.Click += handlers.OnCloseClick; close.close.Visibility = previewOnly ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumn(close.close, 2); header.Children.Add(close.close);
            header.SizeChanged += close.OnHeaderSizeChanged;
            // Narrow views move the action strip to its own row under the title.
            layout.layoutHeader = () => Grid.SetRow(layout.controlsScroll, View.ActualWidth < 760 ? 1 : 0);
            View.Children.Add(header);

            // Toolbar: page navigation and zoom on the left, search on the right (below when narrow).
            var toolbar = layout.toolbar = new Grid { ColumnSpacing = 12, RowSpacing = 8, Padding = new Thickness(16, 8, 16, 8) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            previous = HistoryButton("chevron-left", "Halaman sebelumnya"); previous.Click += handlers.OnPreviousClick;
            next = HistoryButton("chevron-right", "Halaman berikutnya"); next.Click += handlers.OnNextClick;
            pageInput = new TextBox { Width = 64, TextAlignment = TextAlignment.Center }; AutomationProperties.SetName(pageInput, "Nomor halaman");
            pageInput.KeyDown += scope.OnPageInputKeyDown;
            count = HistoryText("", 13);
            // The 0.1 to 5 zoom range matches the clamps in FitFactor and Zoom and the range given
            // to ZoomController.
            viewport = new ScrollViewer { ZoomMode = ZoomMode.Enabled, MinZoomFactor = .1f, MaxZoomFactor = 5f, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Auto, IsTabStop = true };
            // The zoom controller receives FitPreview as its fit action, so its fit commands go
            // through the same fit path as the reader.
            zoomControls = new ZoomController(viewport, "Zoom", .1, 5, handlers.GetZoom, handlers.SetZoom, FitPreview, handlers.CanZoom);
            var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            foreach (var element in new FrameworkElement[] { previous, pageInput, count, next, zoomControls.Toolbar }) { element.VerticalAlignment = VerticalAlignment.Center; navigation.Children.Add(element); }
            toolbar.Children.Add(navigation);
            searchInput = new TextBox { PlaceholderText = "Cari teks dalam PDF", MinWidth = 100 };
            searchButton = HistoryButton("scan-eye", "Cari");
            searchCancel = HistoryButton("x", "Batalkan pencarian"); searchCancel.Visibility = Visibility.Collapsed;
            searchPrevious = HistoryButton("chevron-left", "Hasil sebelumnya"); searchNext = HistoryButton("chevron-right", "Hasil berikutnya");
            searchStatus = HistoryText("", 13);
            searchPanel = new StackPanel { Spacing = 6, Padding = new Thickness(16, 0, 16, 8), Visibility = Visibility.Collapsed };
            // The results list is capped at 160 units so that many hits do not push the page
            // workspace off screen.
            searchResults = new ListView { MaxHeight = 160, SelectionMode = ListViewSelectionMode.Single };
            sessionPicker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(16, 0, 16, 8), Visibility = Visibility.Collapsed };
            Grid.SetRow(sessionPicker, 2); View.Children.Add(sessionPicker);
            // BuildSearchControls also places the results panel in row 3.
            var search = layout.search = BuildSearchControls();
            Grid.SetColumn(search, 1); toolbar.Children.Add(search);
            toolbar.SizeChanged += layout.OnToolbarSizeChanged;
            Grid.SetRow(toolbar, 1); View.Children.Add(toolbar);

            // Workspace: the thumbnail rail and the page canvas with its empty state.
            workspace = new Grid();
            // The thumbnail rail has a fixed width of 180; the page canvas takes the rest.
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var rail = layout.rail = new Grid { Background = Brush(255, 255, 255), RowSpacing = 6, Padding = new Thickness(8) };
            rail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            layout.pagesTab = HistoryButton("list", "Semua", true); layout.pagesTab.Click += handlers.OnAllPagesClick;
            var bookmarkedTab = HistoryButton("favorite-star", "Bertanda", true); bookmarkedTab.Click += handlers.OnBookmarkedPagesClick;
            tabs.Children.Add(layout.pagesTab); tabs.Children.Add(bookmarkedTab); rail.Children.Add(tabs);
            thumbnails = new StackPanel { Spacing = 8 };
            var thumbnailScroll = new ScrollViewer { Content = thumbnails, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(thumbnailScroll, 1); rail.Children.Add(thumbnailScroll);
            workspace.Children.Add(rail);
            pageSurface = new Canvas();
            // All pages sit on one Canvas inside the zoomable viewport. GoAsync finds a page by
            // scrolling to its slot's Top scaled by the zoom.
            viewport.Content = pageSurface;
            viewport.ViewChanged += handlers.OnViewChanged;
            empty = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            empty.Children.Add(HistoryText("Belum ada PDF yang dibuka", 20, true));
            empty.Children.Add(HistoryText("Seret satu file PDF ke sini atau pilih dari perangkat Anda.", 14, muted: true));
            var pick = HistoryButton("folder", "Buka PDF", true, true); pick.Click += handlers.OnPickClick;
            // The preview keeps the empty-state text but gets no open button, matching its lack of
            // an Open action.
            if (!previewOnly) empty.Children.Add(pick);
            canvas = new Grid { Padding = new Thickness(24) };
            // The viewport and the empty state share one cell. UpdateControls shows the empty
            // state only while no document is loaded.
            canvas.Children.Add(viewport); canvas.Children.Add(empty);
            Grid.SetColumn(canvas, 1); workspace.Children.Add(canvas);
            Grid.SetRow(workspace, 4); View.Children.Add(workspace);

            // Footer: the reader's notice and the local-only hints, hidden on narrow views.
            var footer = new Grid { ColumnSpacing = 16, Padding = new Thickness(16, 6, 16, 6), Background = Brush(255, 255, 255) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.Children.Add(notice);
            layout.safe = HistoryText("File asli tidak diubah", 12, muted: true); Grid.SetColumn(layout.safe, 1); footer.Children.Add(layout.safe);
            layout.hint = HistoryText("PageUp / PageDown: halaman · Ctrl+F: cari · Esc: keluar", 12, muted: true); Grid.SetColumn(layout.hint, 2); footer.Children.Add(layout.hint);
            Grid.SetRow(footer, 5); View.Children.Add(footer);

            // resizeTimer delays resize work by 120 ms through its Tick handler. No Tick handler
            // is attached to zoomRenderTimer here.
            resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) }; resizeTimer.Tick += handlers.OnResizeTick;
            zoomRenderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            View.SizeChanged += handlers.OnViewSizeChanged; View.SizeChanged += layout.OnViewSizeChanged;
            View.Unloaded += scope.OnViewUnloaded;
            View.KeyDown += layout.OnViewKeyDown;
            // A drag is offered Copy only when it carries storage items. AcceptAsync then narrows
            // this to exactly one .pdf.
            View.DragOver += (_, e) => e.AcceptedOperation = e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems) ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
            View.Drop += scope.OnDrop;
            // The landing page is built last, once the header, toolbar and footer exist, and
            // UpdateControls then sets every control for the no-document state.
            BuildLanding(header, toolbar, footer);
            UpdateControls();
        }

        internal Grid View { get; }
        /// <summary>
        /// True only while the view is loaded and either is a preview or sits on the owner's
        /// visible history page. Search, attach and navigation do nothing while it is false.
        /// </summary>
        internal bool Visible => View.IsLoaded && (previewOnly || owner.historyPage.Visibility == Visibility.Visible);
        internal ScrollViewer ReadingViewport => viewport;
        internal Task NavigateAsync(int index) => GoAsync(index);
        internal PdfDocument? ReadingDocument => document;
        internal int ReadingPage => pageIndex;
        internal Task Rendering { get; private set; }
        /// <summary>
        /// Shows a parsed document in this reader; a hidden view or a file with 0 or more than 1000
        /// pages is ignored. Pages are measured before any state changes, so a measuring failure
        /// leaves the current document as it was.
        /// </summary>
        internal async Task AttachAsync(PdfDocument loaded, string input, long size, int initialPage = 0)
        {
            if (!Visible || loaded.PageCount is 0 or > 1000) return;
            PageSlot[] pages = MeasurePages(loaded);
            // The new read handle shares reading only, so other processes cannot write the file
            // while it is shown. It is opened before the old lock is disposed, so if opening fails
            // the previous lock stays in place.
            FileStream candidate = new(input, FileMode.Open, FileAccess.Read, FileShare.Read);
            sourceLock?.Dispose(); sourceLock = candidate;
            suspended = false; document = loaded; path = input; pageIndex = 0; marks.Clear(); fit = true;
            InstallPages(pages); ClearSearch();
            title.Text = Path.GetFileName(input);
            metadata.Text = $"{loaded.PageCount} halaman · {HistoryFileSize(size)} · Offline";
            count.Text = $"/ {loaded.PageCount}";
            UpdateControls();
            // The first page render is stored in Rendering, where other callers can await it, and
            // is also awaited here.
            Rendering = GoAsync(initialPage);
            await Rendering;
        }
        /// <summary>
        /// Waits up to 2 seconds for the view's Loaded event and returns either way; callers must
        /// check IsLoaded or Visible themselves.
        /// </summary>
        internal async Task WaitLoadedAsync()
        {
            if (View.IsLoaded) return;
            // Continuations run asynchronously so the awaiting code does not run inside the Loaded
            // event handler.
            TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnLoaded(object sender, RoutedEventArgs e) => completion.TrySetResult();
            View.Loaded += OnLoaded;
            try { await Task.WhenAny(completion.Task, Task.Delay(2000)); }
            finally { View.Loaded -= OnLoaded; }
        }
        /// <summary>
        /// Example: a viewport of 808 × 608 and a picture of 800 × 1000 give a width factor of
        /// 800/800 = 1.0 and a height factor of 600/1000 = 0.6. Fit to page picks 0.6 and fit to
        /// width picks 1.0. The 8-unit margin is subtracted and Max(1, …) keeps the divisor
        /// positive.
        /// </summary>
        private float FitFactor()
        {
            // The negated comparison also returns 1 when a size is NaN, not only when it is zero
            // or negative.
            if (!(picture.Width > 0) || !(picture.Height > 0)) return 1f;
            double widthFactor = Math.Max(1, viewport.ActualWidth - 8) / picture.Width;
            return Math.Clamp((float)(fitWidth ? widthFactor : Math.Min(widthFactor, Math.Max(1, viewport.ActualHeight - 8) / picture.Height)), 0.1f, 5f);
        }
        private void Fit()
        {
            if (document is null || viewport.ActualWidth <= 0) return;
            // Re-renders the current page at the new fit zoom and keeps any notice showing.
            Rendering = GoAsync(pageIndex, false);
        }
        internal void FitPreview(bool width)
        {
            // Switches between fit to width (true) and fit to page (false), and turns fit mode
            // back on.
            fitWidth = width; fit = true; Fit();
        }
        private void Zoom(float factor)
        {
            if (document is null) return;
            // Leaving fit mode makes GoAsync keep the viewport's zoom instead of recomputing a
            // fit.
            fit = false;
            // The factor is relative: 1.5 at zoom 4 asks for 6, which is clamped to 5.
            ApplyViewportZoom(viewport, Math.Clamp(viewport.ZoomFactor * factor, 0.1f, 5f));
        }
        private void Failure(string operation, Exception error)
        {
            LocalDiagnostics.Record(operation, error);
            notice.Text = "Dokumen belum dapat diproses. Periksa file dan izin akses. File asli tidak diubah.";
        }
        /// <summary>
        /// Syncs every control with whether a document is open and whether the reader is busy.
        /// </summary>
        private void UpdateControls()
        {
            bool ready = document is not null && !busy;
            if (document is null) { count.Text = ""; pageInput.Text = ""; }
            zoomControls?.Sync(false);
            sessionPicker.IsEnabled = !busy;
            print.IsEnabled = ready;
            ToolTipService.SetToolTip(print, ready ? "Cetak dokumen aktif · Ctrl+P" : "Buka PDF valid dan tunggu pemuatan selesai");
            edit.IsEnabled = organize.IsEnabled = bookmark.IsEnabled = more.IsEnabled = pageInput.IsEnabled = ready;
            previous.IsEnabled = ready && pageIndex > 0;
            // The null-forgiving access runs only when ready is true, because && stops at ready
            // when document is null.
            next.IsEnabled = ready && pageIndex + 1 < document!.PageCount;
            bookmark.Background = marks.Contains(pageIndex) ? Brush(222, 236, 255) : Brush(255, 255, 255);
            ToolTipService.SetToolTip(bookmark, marks.Contains(pageIndex) ? "Hapus penanda halaman (sesi ini)" : "Tandai halaman (sesi ini)");
            empty.Visibility = document is null ? Visibility.Visible : Visibility.Collapsed;
            UpdateLanding();
            UpdateSearchControls();
        }
        private async Task AcceptAsync(IReadOnlyList<IStorageItem> items)
        {
            if (previewOnly) return;
            // Exactly one dropped item is accepted, and it must be a StorageFile with a .pdf type
            // in any case.
            if (items.Count != 1 || items[0] is not StorageFile file || !file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                notice.Text = "Pilih satu file PDF untuk dibaca. Gunakan Gabung PDF untuk beberapa dokumen.";
                return;
            }
            await OpenAsync(file.Path, "");
        }
        private async Task ReadPageInputAsync()
        {
            // Input is 1-based. On a 10-page file, "5" goes to index 4. "0", "11" or non-numeric
            // text restores the current page number and shows a range notice.
            if (document is not null && int.TryParse(pageInput.Text, out int value) && value >= 1 && value <= document.PageCount) await GoAsync(value - 1);
            else
            {
                pageInput.Text = (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                notice.Text = "Nomor halaman di luar jangkauan.";
            }
        }
        /// <summary>
        /// Scrolls the continuous surface so page value is at the top, then refreshes the visible
        /// renders. Each call takes a new generation ticket, so only the latest call refreshes.
        /// </summary>
        private async Task GoAsync(int value, bool clearNotice = true)
        {
            if (document is null || !Visible) return;
            int ticket = ++generation;
            // settingZoom stays set during the programmatic view change. Only the call holding the
            // latest ticket clears it, so an older call that finishes late cannot clear it while a
            // newer one runs.
            settingZoom = true;
            // The index is clamped to the installed slots; asking for 7 with 5 slots selects index
            // 4.
            SelectPage(Math.Clamp(value, 0, pageSlots.Length - 1));
            if (clearNotice) notice.Text = "";
            float zoom = fit ? FitFactor() : viewport.ZoomFactor;
            if (fit) fittedZoom = zoom;
            try
            {
                // Page extents are updated and layout is forced before ChangeView so the new
                // offsets use the surface size at this zoom.
                UpdatePageExtent(zoom);
                viewport.UpdateLayout();
                TaskCompletionSource settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only a final, non-intermediate ViewChanged counts as settled.
                void OnViewChanged(object? sender, ScrollViewerViewChangedEventArgs e) { if (!e.IsIntermediate) settled.TrySetResult(); }
                viewport.ViewChanged += OnViewChanged;
                try
                {
                    // Centers a surface wider than the viewport. For example, a width of 600 at
                    // zoom 2 in an 800-wide viewport gives an offset of (1200 - 800) / 2 = 200; a
                    // narrower surface gives 0. The final true turns off the animation.
                    double horizontal = Math.Max(0, (pageSurface.Width * zoom - viewport.ActualWidth) / 2);
                    // The wait is capped at 250 ms and skipped when ChangeView refuses the change.
                    if (viewport.ChangeView(horizontal, pageSlots[pageIndex].Top * zoom, zoom, true)) await Task.WhenAny(settled.Task, Task.Delay(250));
                }
                finally { viewport.ViewChanged -= OnViewChanged; }
            }
            finally { if (ticket == generation) settingZoom = false; }
            // A newer navigation, or a view hidden during the wait, ends this call before it
            // refreshes anything.
            if (ticket != generation || !Visible) return;
            RefreshScroll(true);
            await Rendering;
        }
    }
}
