/*
 * Keeps the page-extraction tool's ordered selection of 1-based page numbers in step across the
 * text field, the thumbnail tiles, the summary and the run button, and runs the extraction through
 * the worker while a cancellable progress view temporarily replaces the editor. It also drives a
 * scripted layout and accessibility audit of the favorites screen that writes its results to a
 * report file. Ctrl+V is routed to document pasting unless a focused text control should receive
 * it. Catalog group names and tool ids are mapped to Indonesian display names.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the selection from the typed text. The list is cleared before parsing, so an
    /// invalid entry leaves no page selected instead of keeping the previous pages. The text is
    /// also copied into pages.Text so both fields show the same value.
    /// </summary>
    void ApplyExtractText()
    {
        if (extractLoading) return;
        extractSelection.Clear();
        string input = extractPages!.Text;
        pages.Text = input;
        // On a parse failure the tiles are repainted as unselected and the run button is disabled.
        // The summary shows the error text instead of going through UpdateExtractSummary.
        if (!ExtractPageSelection.TryParse(input, extractCount, out int[] requested))
        {
            PaintExtractSelection();
            extractRun!.IsEnabled = false;
            extractSummary!.Text = "Nomor halaman tidak valid. Gunakan nomor/rentang dalam dokumen, misalnya 3,1,4-6. Nomor tidak boleh berulang.";
            return;
        }
        extractSelection.AddRange(requested);
        PaintExtractSelection();
        UpdateExtractSummary();
    }

    /// <summary>
    /// Does the reverse of ApplyExtractText: it writes the selection list back into the text
    /// fields, comma-joined in selection order. The extractUpdating flag is raised only while those
    /// writes happen, and finally clears it even if a write throws.
    /// </summary>
    void SyncExtractSelection()
    {
        extractUpdating = true;
        try { extractPages!.Text = string.Join(",", extractSelection); pages.Text = extractPages.Text; }
        finally { extractUpdating = false; }
        PaintExtractSelection();
        UpdateExtractSummary();
    }

    void PaintExtractSelection()
    {
        // Tile index is 0-based and page numbers are 1-based. With a selection of {2}, tiles[1] is
        // checked, fully opaque, shows its number and gets the blue border. Every other tile drops
        // to 0.65 opacity with a grey border.
        for (int index = 0; index < extractTiles.Count; index++)
        {
            bool selected = extractSelection.Contains(index + 1);
            var tile = extractTiles[index];
            tile.button.IsChecked = selected;
            tile.thumbnail.Opacity = selected ? 1 : .65;
            tile.number.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            tile.button.BorderBrush = selected ? Brush(23, 104, 212) : Brush(223, 229, 238);
            // The automation name is rewritten on every repaint, so screen readers hear the tile's
            // current state rather than the state it had when it was created.
            AutomationProperties.SetName(tile.button,
                $"Halaman {index + 1}, {(selected ? "akan diambil; klik untuk batal" : "tidak dipilih; klik untuk ambil")}");
        }
    }

    void UpdateExtractSummary()
    {
        // Only the first 20 pages of the order are listed. With 25 selected pages, the first 20
        // appear followed by "…", while the count still reads 25.
        extractSummary!.Text = $"Sumber: {extractCount} halaman\nHasil: {extractSelection.Count} halaman\nUrutan: {string.Join(", ", extractSelection.Take(20))}{(extractSelection.Count > 20 ? "…" : "")}";
        if (extractSelection.Count == 0) extractSummary.Text += "\nPilih halaman yang akan diambil.";
        // This is the single place that enables the run button. The button is enabled only when no
        // job is active, thumbnails are not loading, at least one page is chosen and the source
        // has pages.
        extractRun!.IsEnabled = active == null && !extractLoading && extractSelection.Count > 0 && extractCount > 0;
    }

    async Task ExecuteExtractAsync()
    {
        if (active is not null || selected?.Id != "extract" || extractLoading) return;
        // Re-parses the text field first, so a typed value that was never applied is still used.
        // An invalid value disables the run button, and the next check then stops the run.
        ApplyExtractText();
        if (!extractRun!.IsEnabled || files.Count != 1) return;
        if (folder is null) { status.Text = "Pilih folder hasil terlebih dahulu."; return; }
        UpdateAutomaticOutputName();
        string name = outputName.Text.Trim();
        // The name must be non-empty and have no folder part. It must also contain no characters
        // that are invalid in file names and end in .pdf, in any letter case.
        if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        { status.Text = "Masukkan nama file hasil dengan akhiran .pdf."; return; }
        string target = AvailableOutputPath(folder, name);
        // Pages are passed as a comma-joined list in selection order, so the output follows the
        // order the user chose, not page order.
        var request = new PdfRequest("extract", files.ToArray(), target,
            string.Join(",", extractSelection), "", 90, 20, password.Password, "", null, null, null, "original");
        // The editor's controls are captured before the body is cleared, so the same instances can
        // be put back after the job.
        var editor = body.Children.OfType<UIElement>().ToArray();
        var cancellation = new CancellationTokenSource();
        try
        {
            // Setting active marks a job as running. The guard at the top of this method and the
            // run-button rule both read it, which blocks a second start.
            active = cancellation; foreach (var item in navigation) item.IsEnabled = false;
            globalSearch.IsEnabled = false;
            body.Children.Clear();
            var processing = new StackPanel { Spacing = 20, Padding = new Thickness(24) };
            processing.Children.Add(Copy("Mengambil halaman…", 26));
            processing.Children.Add(Copy("Memproses dan memvalidasi PDF secara lokal.", 14));
            processing.Children.Add(new ProgressBar { IsIndeterminate = true });
            var stop = new Button { Content = "BATALKAN" };
            stop.Click += (_, _) => cancellation.Cancel();
            processing.Children.Add(stop);
            body.Children.Add(processing);
            PdfReply? reply = null;
            // If the call throws, including after cancellation, reply stays null and the status
            // says the original file was not changed.
            try { reply = await WorkerClient.RunAsync(request, cancellation.Token); }
            catch (Exception) { status.Text = "Proses gagal. File asli tidak diubah."; }
            finally
            {
                // The cleanup runs on success, failure and cancellation alike. It clears active
                // and the password, re-enables navigation and search, restores the editor and
                // recomputes the run button.
                active = null; password.Password = "";
                foreach (var item in navigation) item.IsEnabled = true;
                globalSearch.IsEnabled = true;
                body.Children.Clear(); foreach (var child in editor) body.Children.Add(child);
                UpdateExtractSummary();
            }
            if (reply is not { Success: true })
            {
                // A null reply keeps the status set by the catch. A reply that returns with
                // failure shows the worker's own message instead.
                if (reply is not null) status.Text = reply.Message;
                return;
            }
            MarkRestartToolSaved("extract");
            resultPath = target; status.Text = "PDF hasil tersimpan.";
            history.Insert(0, "Ambil halaman — " + name + " — selesai lokal");
            completedActivities.Insert(0, (selected!, name));
            body.Children.Clear();
            // Bytes are divided by 1024 and shown with one decimal, so 153600 bytes reads "150.0
            // KB".
            ShowUnifiedResult([target], $"{reply.Pages} halaman · {reply.Bytes / 1024d:N1} KB", ShowActivity, null, null, null);
        }
        finally
        {
            // Disposed only after everything else. By then the cancel button has already been
            // removed from the body by the inner finally.
            cancellation.Dispose();
        }
    }

    internal async Task AuditFavoritesUiAsync()
    {
        var report = new List<string>();
        string output = Path.Combine(AppContext.BaseDirectory, "favorites-ui-audit");
        Directory.CreateDirectory(output);
        // Points library storage at a file inside the audit folder, so the favorite edits made
        // here are written there.
        libraryTestPath = Path.Combine(output, "isolated-library.json");
        libraryUnreadable = false;
        var test = new LayoutSelfTest(this, report, output);
        Task WaitForLayoutAsync() => test.SettleAsync();
        Task CaptureAsync(string directory, string name) => test.CaptureAsync(name);
        Task InvokeNamedAsync(string name) => test.InvokeAsync(name);
        void Assert(List<string> lines, bool ok, string label) => test.Check(ok, label);
        try
        {
            favorites.Clear();
            // Seeds exactly three favorites. The later search, card-count and remove checks depend
            // on this set.
            favorites.UnionWith(["organize", "images", "pdf-jpg"]);
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1480, 960));
            ShowFavorites();
            await WaitForLayoutAsync();
            Assert(report, Descendants(body).OfType<Button>().All(b => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(b))), "accessible names for all buttons");
            Assert(report, Descendants(body).OfType<Button>().Where(b => b.Content is StackPanel).All(b => b.ActualHeight >= 44), "all application action targets >=44 DIP");
            await CaptureAsync(output, "01-desktop");

            TextBox search = Descendants(body).OfType<TextBox>().First();
            Assert(report, search.Focus(FocusState.Keyboard), "keyboard focus on search");
            search.Text = "Gambar";
            await WaitForLayoutAsync();
            // A search for "Gambar" is expected to leave one of the three seeded tools.
            Assert(report, Descendants(body).OfType<TextBlock>().Any(t => t.Text == "1 dari 3 alat"), "search filters cards");
            search.Text = "xyz-nomatch";
            await CaptureAsync(output, "02-no-results");
            Assert(report, Descendants(body).OfType<TextBlock>().Any(t => t.Text.StartsWith("Tidak ada alat", StringComparison.Ordinal) && t.Visibility == Visibility.Visible), "no results explanation");
            search.Text = "";

            AppWindow.Resize(new Windows.Graphics.SizeInt32(640, 800));
            await CaptureAsync(output, "03-narrow");
            var cards = Descendants(body).OfType<Border>().Where(b => b.Tag is string).ToArray();
            // At 640 pixels wide, all three cards must still be wider than 240 and at least 252
            // tall.
            Assert(report, cards.Length == 3 && cards.All(c => c.ActualWidth > 240 && c.ActualHeight >= 252), "narrow cards not clipped");
            // Card positions are taken relative to the body, so the rectangles can be compared
            // with one another and with the body's origin.
            var bounds = cards.Select(c => new Windows.Foundation.Rect(
                c.TransformToVisual(body).TransformPoint(new Windows.Foundation.Point()).X,
                c.TransformToVisual(body).TransformPoint(new Windows.Foundation.Point()).Y,
                c.ActualWidth,
                c.ActualHeight)).ToArray();
            // Each pair of cards is compared once, because Skip(i + 1) only looks at later cards.
            // Two rectangles overlap only when their ranges overlap on both axes, and the strict
            // comparisons let cards whose edges touch pass.
            Assert(report, bounds.All(r => r.X >= 0 && r.Y >= 0) &&
                !bounds.Where((r, i) => bounds.Skip(i + 1).Any(other => r.X < other.Right && r.Right > other.X && r.Y < other.Bottom && r.Bottom > other.Y)).Any(),
                "adaptive narrow favorites stay within viewport without overlap");

            // Removal and undo are driven through accessible names, which also checks that those
            // names exist on the buttons.
            await InvokeNamedAsync("Hapus Gambar ke PDF dari favorit");
            Assert(report, !favorites.Contains("images"), "remove favorite");
            await InvokeNamedAsync("Urungkan penghapusan Gambar ke PDF");
            Assert(report, favorites.Contains("images"), "undo removal");
            Assert(report, File.Exists(libraryTestPath), "favorites persisted to isolated storage");
            await InvokeNamedAsync("Buka Atur halaman PDF");
            Assert(report, selected?.Id == "organize", "open favorite tool (upload state without documents)");
            ShowFavorites(); await WaitForLayoutAsync();
            await InvokeNamedAsync("Tambah favorit");
            // The grid must hold one child for each tool in the catalog marked Available.
            Assert(report, centeredGrid.IsLoaded && centeredGrid.Children.Count == ToolCatalog.All.Count(t => t.Available), "add favorite opens current centered tool catalog");
            favorites.Clear();
            ShowFavorites();
            await CaptureAsync(output, "04-empty");
            Assert(report, Descendants(body).OfType<TextBlock>().Any(t => t.Text.StartsWith("Belum ada favorit", StringComparison.Ordinal)), "empty state");
            report.Add("PASS audit complete");
        }
        catch (Exception exception)
        {
            // Any thrown exception, including a failed check, ends the audit, records the
            // exception in the report and sets a non-zero exit code. The finally still writes
            // audit.txt.
            report.Add("FAIL " + exception);
            Environment.ExitCode = 1;
        }
        finally { File.WriteAllLines(Path.Combine(output, "audit.txt"), report); }
    }

    /// <summary>
    /// Walks up the visual tree from the focused element. It returns true if that element or any
    /// ancestor is a text-entry control, and false for null.
    /// </summary>
    static bool IsTextPasteTarget(Microsoft.UI.Xaml.DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is TextBox or RichEditBox or PasswordBox or NumberBox) return true;
            element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    async void GlobalPasteKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool controlPressed = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
            Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Reacts only to Ctrl+V that no other handler has already marked handled.
        if (e.Handled || e.Key != Windows.System.VirtualKey.V || !controlPressed) return;
        try
        {
            if (messageOpen) return;
            // In the organizer view, a focused text control keeps the paste whatever the clipboard
            // holds.
            if (organizerVisible && IsTextPasteTarget(Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot) as Microsoft.UI.Xaml.DependencyObject)) return;
            Windows.ApplicationModel.DataTransfer.DataPackageView content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            bool containsFiles = content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems);
            // Elsewhere, files on the clipboard override a focused text control. A clipboard
            // without files is left for the text control.
            if (!containsFiles && IsTextPasteTarget(Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot) as Microsoft.UI.Xaml.DependencyObject))
                return;
            // The key is marked handled before the await, because the event is settled by the time
            // the awaited paste finishes.
            e.Handled = true;
            await PasteDocument();
        }
        catch (Exception exception)
        {
            // Clipboard failures are handled here because the method is async void. An exception
            // that escaped it could not be caught by the caller.
            e.Handled = true;
            LocalDiagnostics.Record("global-paste-key", exception);
            await MenuMessageAsync("Clipboard belum tersedia", "Coba salin file kembali dari File Explorer, atau gunakan Buka / pilih dokumen.");
        }
    }

    /// <summary>
    /// Group names not listed are returned unchanged.
    /// </summary>
    static string CategoryName(string group) => group switch
    {
        "Organize PDF" => "Atur halaman",
        "Optimize PDF" => "Optimalkan",
        "Convert to PDF" => "Ubah ke PDF",
        "Convert from PDF" => "Ubah dari PDF",
        "PDF Security" => "Keamanan PDF",
        "PDF Intelligence" => "Asisten dokumen",
        _ => group,
    };

    /// <summary>
    /// Ids not listed fall back to DisplayTool for their name.
    /// </summary>
    static string CatalogName(ToolCard tool) => tool.Id switch
    {
        "remove" => "Hapus halaman",
        "extract" => "Ambil halaman",
        "scan" => "Scan ke PDF",
        "repair" => "Perbaiki PDF",
        "word-pdf" => "Word ke PDF",
        "ppt-pdf" => "PowerPoint ke PDF",
        "excel-pdf" => "Excel ke PDF",
        "html-pdf" => "HTML ke PDF",
        "pdf-jpg" => "PDF ke JPG",
        "pdf-word" => "PDF ke Word",
        "pdf-ppt" => "PDF ke PowerPoint",
        "pdf-excel" => "PDF ke Excel",
        "pdfa" => "PDF ke PDF/A",
        "numbers" => "Nomor halaman",
        "crop" => "Potong halaman",
        "edit" => "Edit isi PDF",
        "forms" => "Formulir PDF",
        "unlock" => "Buka kunci PDF",
        "protect" => "Kunci PDF",
        "sign" => "Tanda tangan",
        "redact" => "Redaksi permanen",
        "compare" => "Bandingkan PDF",
        "summary" => "Ringkas PDF",
        "translate" => "Terjemahkan PDF",
        "markdown" => "PDF ke Markdown",
        _ => DisplayTool(tool),
    };
}
