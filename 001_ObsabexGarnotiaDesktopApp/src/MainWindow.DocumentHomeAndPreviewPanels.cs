/*
 * Builds the main window's document home, its file previews and the session-closing actions.
 * Picked files go into homeFiles and chosenFiles, and each change to that list first pushes a
 * snapshot onto homeUndo so that Ctrl+Z/Ctrl+Y or the Undo/Redo buttons can swap snapshots back.
 * The home screen is rebuilt from scratch after every change, and shows one preview panel for the
 * focused file. PDFs use a scrolling reader, while images and rotated pages use a single-page
 * viewer with zoom that RenderPreviewAsync fills. Most actions do nothing while a job is active or
 * files are importing, so the shared lists are not changed under a running operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Gives the dialog's built-in buttons wrapping, centered labels. The lookup runs in Opened
    /// because the named template buttons exist in the visual tree only once the dialog is shown.
    /// </summary>
    private static void ConfigureDocumentCloseDialog(ContentDialog dialog)
    {
        dialog.Opened += (_, _) =>
        {
            // Only the three standard dialog buttons are matched by their template names, so any
            // other button inside the dialog content keeps its own content.
            foreach (var button in Descendants(dialog).OfType<Button>().Where(
                f => f.Name is "PrimaryButton" or "SecondaryButton" or "CloseButton"))
            {
                var label = button.Name == "PrimaryButton" ? dialog.PrimaryButtonText :
                    button.Name == "SecondaryButton" ? dialog.SecondaryButtonText : dialog.CloseButtonText;
                // Replacing the plain string content with a wrapping TextBlock lets long labels
                // break over lines instead of being clipped. MinHeight keeps a two-line label tall
                // enough to read.
                button.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
                button.MinHeight = 44;
                // The content is now a TextBlock rather than a string, so the accessible name is
                // set explicitly from the same label.
                AutomationProperties.SetName(button, label);
            }
        };
    }

    /// <summary>
    /// The accessible name stays fixed to the default caption even when a caller passes different
    /// visible text, so screen readers always announce the same action.
    /// </summary>
    private Button DocumentCloseButton(string text = "Tutup dokumen")
    {
        var btn = new Button { Content = text };
        ToolTipService.SetToolTip(btn, "Akhiri sesi alat ini. File di komputer tidak dihapus.");
        AutomationProperties.SetName(btn, "Tutup dokumen");
        btn.Click += async (_, args) => await CloseDocumentsAsync();
        return btn;
    }

    /// <summary>
    /// Ends the document session while leaving the user's files on disk untouched. It returns at
    /// once while a job is active or an import is running. Otherwise it clears the home lists, both
    /// undo stacks and the removed-input record before showing home.
    /// </summary>
    private async Task CloseDocumentsAsync()
    {
        if (active is not null || importing) return;
        // Any organizer drag in progress is cancelled first, so a drop cannot land on a layout
        // that is about to be discarded.
        CancelOrganizerDrag();
        // A copy is taken before ShowHome runs, so the summary below lists the documents as they
        // were at the moment of closing.
        var old = new List<string>(files);
        homeUndo.Clear();
        homeRedo.Clear();
        homeFiles.Clear();
        chosenFiles.Clear();
        removedToolInputs.Clear();
        organizerVisible = false;
        ShowHome();

        status.Text = $"{old.Count} dokumen ditutup. File di komputer tidak dihapus.";
        var retained = new StackPanel { Spacing = 6 };
        retained.Children.Add(new TextBlock { Text = "Dokumen ditutup · File di komputer tidak dihapus", FontWeight = Microsoft.UI.Text.FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        // At most eight names are listed. With 11 documents, for example, eight names appear and
        // the extra line counts the remaining 11 - 8 = 3.
        foreach (var item in old.Take(8))
            retained.Children.Add(new TextBlock { Text = Path.GetFileName(item), TextWrapping = TextWrapping.Wrap });
        if (old.Count > 8)
            retained.Children.Add(new TextBlock { Text = $"dan {old.Count - 8} lainnya.", TextWrapping = TextWrapping.Wrap });
        // The notice is appended to sourceSummary after ShowHome has rebuilt the screen, so it
        // shows on the fresh home view.
        sourceSummary.Children.Add(new Border
        {
            Background = Brush(0xED, 0xF3, 0xFA), BorderBrush = Brush(0xB8, 0xD8, 0xCB), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Child = retained
        });
    }

    /// <summary>
    /// Drops one input from the current tool's file list. The guard makes it a no-op during a job
    /// or import, when no tool is selected, or when the path is not in the list.
    /// </summary>
    private void RemoveToolInput(string input)
    {
        if (active is not null || importing || selected is null || !files.Contains(input)) return;
        // The selected tool's id is recorded, which marks that this tool had an input removed by
        // the user.
        removedToolInputs.Add(selected.Id);
        files.Remove(input);
        // The status text differs when the last input is gone. In that case the draft stays in the
        // session until the user closes the documents.
        status.Text = files.Count == 0
            ? "Input terakhir dikeluarkan. Draf tetap dalam sesi; gunakan Tutup dokumen untuk mengakhirinya. File di komputer tidak dihapus."
            : "Input dikeluarkan dari daftar. Susunan belum disimpan; file di komputer tidak dihapus.";
    }

    /// <summary>
    /// Removes every page that came from one source document out of the organizer layout, and
    /// offers an Undo button for it.
    /// </summary>
    private void ExcludeOrganizerSource(int source)
    {
        if (active is not null || importing) return;
        CancelOrganizerDrag();
        // The layout is saved before pages are removed, because the Undo handler's
        // RestoreLayout(false) returns to that saved state.
        SaveLayout();
        pageLayout.RemoveAll(p => p.Source == source);
        RefreshPageGrid();
        Button undo = new() { Content = "Dokumen dikeluarkan — Urungkan" };
        // Undo restores the layout, removes its own button and reopens the organizer. Restoring
        // also brings the organizer back from the empty-tool screen shown below.
        undo.Click += (_, _) => { RestoreLayout(false); sourceSummary.Children.Remove(undo); ShowOrganizer(); };
        // When the last source is removed, no pages remain. The organizer is then replaced by the
        // empty "organize" tool screen, with Undo and a close button added to its body. Otherwise
        // the Undo button is added to the source summary next to the organizer.
        if (pageLayout.Count == 0)
        {
            organizerVisible = false;
            ShowEmptyTool(ToolCatalog.All.First(t => t.Id == "organize"));
            body.Children.Add(undo);
            body.Children.Add(DocumentCloseButton());
        }
        else sourceSummary.Children.Add(undo);
        status.Text = "Dokumen dikeluarkan dari daftar. Susunan dan Urungkan tetap dalam sesi; gunakan Tutup dokumen untuk mengakhirinya. File asli tetap aman.";
    }

    /// <summary>
    /// Adds the window-wide paste key handler and the Ctrl+Z / Ctrl+Y accelerators.
    /// </summary>
    private void AddWorkspaceShortcuts()
    {
        root.PreviewKeyDown += GlobalPasteKeyDown;
        // The loop captures each key, so every accelerator's handler knows whether it is undo (Z)
        // or redo (Y).
        foreach (var key in new[] { Windows.System.VirtualKey.Z, Windows.System.VirtualKey.Y })
        {
            KeyboardAccelerator accelerator = new() { Key = key, Modifiers = VirtualKeyModifiers.Control };
            accelerator.Invoked += async (_, e) =>
            {
                // The accelerator stands aside while a job or import runs, and while a TextBox or
                // PasswordBox has focus. That leaves Ctrl+Z inside text fields to the field's own
                // text undo.
                if (active is not null || importing || Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot) is TextBox or PasswordBox) return;
                if (key == Windows.System.VirtualKey.V)
                {
                    e.Handled = true;
                    await PasteDocument();
                    return;
                }
                // The accelerator only acts when the organizer is shown or the home entry panel is
                // in the visual tree. A null Parent means homeEntries is not on screen.
                if (!organizerVisible && homeEntries.Parent is null) return;
                e.Handled = true;
                if (key == Windows.System.VirtualKey.V)
                {
                    if (organizerVisible) await PasteOrganizerFiles(); else await PasteHomeAsync();
                }
                else if (organizerVisible) RestoreLayout(key == Windows.System.VirtualKey.Y);
                else RestoreHome(key == Windows.System.VirtualKey.Y);
            };
            // Hidden placement keeps accelerator hints from appearing in the root's tooltips.
            root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            root.KeyboardAccelerators.Add(accelerator);
        }
    }

    /// <summary>
    /// Parses the brand artwork from a XAML string at runtime. The string declares a Viewbox root,
    /// so the cast holds, and MaxWidth lets the mark shrink in narrow panes while keeping its
    /// proportions.
    /// </summary>
    private static Viewbox BuildBrand() => (Viewbox)XamlReader.Load(
        "<Viewbox xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" MaxWidth=\"192\" Margin=\"4,12,4,24\">\r\n" +
        "  <StackPanel Width=\"192\" HorizontalAlignment=\"Center\">\r\n" +
        "    <Canvas Width=\"112\" Height=\"78\" HorizontalAlignment=\"Center\">\r\n" +
        "      <Path Data=\"M8,4 L48,13 L56,23 L64,13 L104,4 L94,25 L64,25 L56,32 L48,25 L18,25 Z\" Fill=\"#ED2939\"/>\r\n" +
        "      <Ellipse Canvas.Left=\"16\" Canvas.Top=\"23\" Width=\"32\" Height=\"32\" Stroke=\"White\" StrokeThickness=\"8\"/>\r\n" +
        "      <Ellipse Canvas.Left=\"64\" Canvas.Top=\"23\" Width=\"32\" Height=\"32\" Stroke=\"White\" StrokeThickness=\"8\"/>\r\n" +
        "      <Path Data=\"M48,26 L64,26 L64,34 L60,34 L60,57 L52,57 L52,34 L48,34 Z\" Fill=\"White\"/>\r\n" +
        "      <Path Data=\"M47,55 L56,49 L65,55 L56,68 Z\" Fill=\"#00A6E8\"/>\r\n" +
        "      <Path Data=\"M14,51 L48,66 L56,71 L64,66 L98,51 L87,67 L56,78 L25,67 Z\" Fill=\"#64B32E\"/>\r\n" +
        "    </Canvas>\r\n" +
        "    <TextBlock Text=\"OBSABEX GARNOTIA\" FontSize=\"21\" FontWeight=\"Bold\" Foreground=\"White\" HorizontalAlignment=\"Center\" Margin=\"0,10,0,2\"/>\r\n" +
        "    <TextBlock Text=\"Office Tools Organizer\" FontSize=\"11\" Foreground=\"#BFCEE0\" HorizontalAlignment=\"Center\"/>\r\n" +
        "  </StackPanel>\r\n" +
        "</Viewbox>");

    /// <summary>
    /// Records the current home list as one undo step, and drops the redo branch because a new edit
    /// starts a new history.
    /// </summary>
    private void RememberHome()
    {
        // History is capped by clearing the whole undo stack once it holds 30 snapshots. The stack
        // therefore starts over rather than sliding.
        if (homeUndo.Count >= 30) homeUndo.Clear();
        homeUndo.Push(homeFiles.ToArray());
        homeRedo.Clear();
    }

    /// <summary>
    /// Undo and redo share one routine: source is the stack popped from, and target receives the
    /// current list. Undo moves a snapshot from homeUndo to homeRedo, and redo does the reverse.
    /// </summary>
    private void RestoreHome(bool redo)
    {
        var source = redo ? homeRedo : homeUndo;
        var target = redo ? homeUndo : homeRedo;
        // An empty source stack leaves everything as it is, including the opposite stack.
        if (source.Count == 0) return;
        // The current list is pushed onto the opposite stack before it is replaced, so the step
        // can be reversed again.
        target.Push(homeFiles.ToArray());
        homeFiles.Clear();
        homeFiles.AddRange(source.Pop());
        // After undo or redo every restored file is chosen, so earlier unchecked boxes are not
        // kept.
        chosenFiles.Clear();
        chosenFiles.UnionWith(homeFiles);
        BuildDesignedHome();
    }

    // Set by the preview's "Perluas preview" action before the home is rebuilt.
    private bool homeExpanded, highContrast;

    /// <summary>
    /// Picked documents join the home list (one undo step), skipping paths already listed, and are
    /// chosen for the next tool.
    /// </summary>
    private Task AddDocumentsAsync(string[] paths)
    {
        // One RememberHome call before the loop makes a whole batch of added files a single undo
        // step.
        RememberHome();
        // Duplicates are compared ignoring case, so a path that differs only in letter case from a
        // listed one is not added twice.
        foreach (var path in paths) if (!homeFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) homeFiles.Add(path);
        chosenFiles.UnionWith(paths);
        BuildDesignedHome();
        // All the work is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a multi-select file picker for the supported PDF and image types and adds the picked
    /// files to the home list.
    /// </summary>
    private async Task ChooseHomeAsync()
    {
        if (importing) return;
        FileOpenPicker picker = new();
        // A desktop WinUI window must give the picker its window handle before the picker can
        // show.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var type in new[] { ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".webp" }) picker.FileTypeFilter.Add(type);
        var picked = await picker.PickMultipleFilesAsync();
        // The importing flag is set only after the picker returns with files, so cancelling the
        // picker never blocks other actions.
        if (picked is null || picked.Count == 0) return;
        importing = true;
        try
        {
            await AddDocumentsAsync(picked.Select(f => f.Path).ToArray());
        }
        finally { importing = false; }
    }

    /// <summary>
    /// Rebuilds the home screen: the action bar, a status line, one entry per file with check,
    /// preview, move and remove controls, the focused file's preview, and the tool launcher with
    /// search.
    /// </summary>
    private void BuildDocumentHome()
    {
        BeginScreen("Dokumen Anda siap", "Lihat preview, pilih dokumen, lalu tentukan pekerjaan. File asli tidak diubah.");
        ResponsiveWrapPanel actions = new() { Spacing = 8 };
        actions.Children.Add(HomeButton("Tambah file", "\uE710", async () => await ChooseHomeAsync(), true));
        actions.Children.Add(HomeButton("Tempel lagi", "\uE77F", async () => await PasteHomeAsync()));
        // Undo and Redo are enabled from the stack counts at build time. Each home change rebuilds
        // the screen, so the buttons stay in step with the stacks.
        Button undo = HomeButton("Undo", "\uE7A7", () => RestoreHome(false)); undo.IsEnabled = homeUndo.Count > 0;
        Button redo = HomeButton("Redo", "\uE7A6", () => RestoreHome(true)); redo.IsEnabled = homeRedo.Count > 0;
        actions.Children.Add(undo); actions.Children.Add(redo);
        body.Children.Add(actions);
        homeFileStatus = Copy($"{homeFiles.Count} file · {chosenFiles.Count} dipilih · Preview lokal, tanpa upload", 14);
        body.Children.Add(homeFileStatus);

        homeEntries.Children.Clear();
        StackPanel organize = new() { Spacing = 12 };
        StackPanel list = new() { Spacing = 12 };
        foreach (var path in homeFiles)
        {
            StackPanel entry = new() { Spacing = 8 };
            var row = new CheckBox { Content = Path.GetFileName(path), IsChecked = chosenFiles.Contains(path) };
            // Checking or unchecking a box only updates chosenFiles and the notice, without a
            // rebuild, so the check state shown stays live.
            row.Checked += (_, _) => { chosenFiles.Add(path); HomeNotice($"{chosenFiles.Count} file dipilih. Rekomendasi memakai file yang dicentang."); };
            row.Unchecked += (_, _) => { chosenFiles.Remove(path); HomeNotice($"{chosenFiles.Count} file dipilih. Rekomendasi memakai file yang dicentang."); };
            entry.Children.Add(row);
            // Previewing sets focusedFile and rebuilds the screen, so the preview panel below
            // follows the new focus without changing the selection.
            entry.Children.Add(HomeButton("Lihat preview", "\uE890", () => { focusedFile = path; BuildDocumentHome(); }));
            ResponsiveWrapPanel moves = new() { Spacing = 6 };
            foreach (var delta in new[] { -1, 1 })
            {
                Button move = new() { Content = delta < 0 ? "↑" : "↓" };
                ToolTipService.SetToolTip(move, delta < 0 ? "Pindahkan file ke atas" : "Pindahkan file ke bawah");
                // The file's position is looked up at click time rather than captured, because
                // earlier moves may have reordered the list. With three files, moving the last one
                // down gives to = 3, which is not below Count = 3, so nothing happens.
                move.Click += (_, _) =>
                {
                    int from = homeFiles.IndexOf(path);
                    int to = from + delta;
                    if (to < 0 || to >= homeFiles.Count) return;
                    // The snapshot is taken only after the bounds check, so a blocked move leaves
                    // no empty undo step.
                    RememberHome();
                    homeFiles.RemoveAt(from);
                    homeFiles.Insert(to, path);
                    BuildDocumentHome();
                };
                moves.Children.Add(move);
            }
            Button remove = new() { Content = "Keluarkan" };
            // Removing a file also unchecks it, then rebuilds through BuildDesignedHome rather
            // than this method.
            remove.Click += (_, _) => { RememberHome(); homeFiles.Remove(path); chosenFiles.Remove(path); BuildDesignedHome(); };
            moves.Children.Add(remove);
            entry.Children.Add(moves);
            // The section title numbers files from 1 by their current position. For example, index
            // 0 is shown as "File 1".
            list.Children.Add(Section($"File {homeFiles.IndexOf(path) + 1}", path == focusedFile ? "Sedang dipreview" : "File sumber", entry));
        }
        // The scrolling file list appears only when there is more than one file. A single file is
        // shown by its preview alone.
        if (homeFiles.Count > 1)
            homeEntries.Children.Add(new ScrollViewer { Content = list, MaxHeight = 640 });

        // When nothing is focused yet, or the focused file was removed, the first listed file is
        // previewed.
        if (focusedFile is null || !homeFiles.Contains(focusedFile)) focusedFile = homeFiles[0];
        homeEntries.Children.Add(PreviewPanel(focusedFile));
        organize.Children.Add(Copy("Rekomendasi memakai file yang dicentang. Membuka preview tidak mengubah pilihan.", 12));
        // Six fixed tools are offered, and the organize tool gets the emphasized button style.
        foreach (var id in new[] { "organize", "merge", "compress", "split", "rotate", "images" })
        {
            var tool = ToolCatalog.All.First(t => t.Id == id);
            organize.Children.Add(HomeButton(DisplayTool(tool), tool.Glyph, () => OpenHomeTool(tool), id == "organize"));
        }
        TextBox search = new() { PlaceholderText = "Cari: satukan, kecilkan, putar…" };
        organize.Children.Add(search);
        StackPanel results = new() { Spacing = 6 };
        organize.Children.Add(results);
        // Each keystroke replaces the results with at most five matches from FindTools, or a
        // not-found line when there are none.
        search.TextChanged += (_, _) =>
        {
            results.Children.Clear();
            foreach (var tool in FindTools(search.Text).Take(5)) results.Children.Add(HomeButton(DisplayTool(tool), tool.Glyph, () => OpenHomeTool(tool)));
            if (results.Children.Count == 0) results.Children.Add(Copy("Tidak ditemukan. Coba kata lain.", 14));
        };
        organize.Children.Add(Copy("Assistant · Model belum terhubung. Tidak ada dokumen dikirim ke AI.", 12));
        // Clearing the list is recorded as one undo step, so Undo can bring back every file.
        organize.Children.Add(HomeButton("Kosongkan daftar", "\uE711", () => { RememberHome(); homeFiles.Clear(); chosenFiles.Clear(); BuildDesignedHome(); }));
        homeEntries.Children.Add(Section("Mau diapakan?", "Cari alat tanpa memasukkan ulang dokumen", organize));
        body.Children.Add(homeEntries);
        LayoutCards();
    }

    /// <summary>
    /// PDFs shown without rotation get the scrolling reader. Any other file, or any rotated page,
    /// goes to the single-page image viewer.
    /// </summary>
    private Border PreviewPanel(string path, uint firstPage = 0, int angle = 0, string previewPassword = "")
    {
        bool pdf = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        if (!pdf || angle != 0) return SinglePagePreviewPanel(path, firstPage, angle, previewPassword);
        var reader = new PdfReaderView(this, true);
        reader.View.Height = 500;
        // The reader opens the file only when its view is loaded, and only while no job is
        // running.
        reader.View.Loaded += async (_, _) =>
        {
            // Loads only while no job is running.
            if (active is null) await reader.OpenAsync(path, previewPassword);
        };
        StackPanel stack = new() { Spacing = 8 };
        stack.Children.Add(reader.View);
        // Expanding sets homeExpanded and rebuilds the home with highContrast forced off. The old
        // highContrast value is put back right after the rebuild, so only that one build sees it
        // off.
        stack.Children.Add(HomeButton("Perluas preview", "\uE740", () => { homeExpanded = true; var old = highContrast; highContrast = false; BuildDesignedHome(); highContrast = old; }));
        return Section(Path.GetFileName(path), "Mode baca · Gulir antarhalaman · Cubit untuk zoom", stack);
    }

    /// <summary>
    /// Shows one rendered page or image at a time inside a zoomable viewport, with previous/next
    /// buttons and a zoom toolbar. The page index and the total page count live in locals shared by
    /// the button handlers.
    /// </summary>
    private static Border SinglePagePreviewPanel(string path, uint firstPage = 0, int angle = 0, string previewPassword = "")
    {
        StackPanel stack = new() { Spacing = 10 };
        Image picture = new()
        {
            Height = 400,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            RenderTransformOrigin = new Windows.Foundation.Point(.5, .5),
            RenderTransform = new RotateTransform { Angle = angle }
        };
        // In fit mode the image sits inside a fixed 400x400 grid, so Uniform stretch scales it to
        // fit that square.
        Grid imageBounds = new() { Width = 400, Height = 400, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        picture.HorizontalAlignment = HorizontalAlignment.Center;
        picture.VerticalAlignment = VerticalAlignment.Center;
        imageBounds.Children.Add(picture);
        ScrollViewer viewport = new()
        {
            Content = imageBounds,
            Height = 450,
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = .1f,
            MaxZoomFactor = 5,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        TextBlock info = Copy("Memuat preview lokal…", 12);
        stack.Children.Add(viewport);
        stack.Children.Add(info);
        // Total starts at 1 until the first render reports the real page count, so Next stays
        // inactive until then.
        uint index = firstPage, total = 1;
        ResponsiveWrapPanel controls = new() { Spacing = 8 };
        Button previous = new() { Content = "‹" }, next = new() { Content = "›" };
        AutomationProperties.SetName(previous, "Halaman sebelumnya");
        AutomationProperties.SetName(next, "Halaman berikutnya");
        // The handlers above capture zoom before it is assigned. This works because clicks can
        // only happen after the panel is built and zoom has been set.
        ZoomController zoom = null!;
        ToolTipService.SetToolTip(previous, "Halaman sebelumnya");
        ToolTipService.SetToolTip(next, "Halaman berikutnya");
        // Each page turn re-renders at 1200 pixels wide and updates total from the result, then
        // sends Command(0) to the zoom controller.
        previous.Click += async (_, _) => { if (index > 0) total = await RenderPreviewAsync(path, --index, picture, info, 1200, previewPassword: previewPassword); zoom.Command(0); };
        next.Click += async (_, _) => { if (index + 1 < total) total = await RenderPreviewAsync(path, ++index, picture, info, 1200, previewPassword: previewPassword); zoom.Command(0); };
        controls.Children.Add(previous); controls.Children.Add(next);
        // The controller gets the current displayed width, a callback that sets an explicit width,
        // a callback that switches between fit and actual size, and a test for whether fit mode is
        // active.
        zoom = new ZoomController(viewport, "Zoom", .1, 5, () => picture.ActualWidth, value =>
        {
            viewport.UpdateLayout();
            // The viewport centre is kept as a fraction of the content. For example, offset 100
            // plus half of a 400-wide viewport over an extent of 1200 gives 0.25. After a zoom to
            // an extent of 2400, the new offset is 0.25 * 2400 - 200 = 400, so the same spot stays
            // centred.
            double midpointX = (viewport.HorizontalOffset + viewport.ViewportWidth / 2) / viewport.ExtentWidth;
            double midpointY = (viewport.VerticalOffset + viewport.ViewportHeight / 2) / viewport.ExtentHeight;
            // Explicit zoom moves the image out of the fixed 400x400 grid so its width can grow
            // past that square, and aligns it top-left for scrolling.
            viewport.Content = picture;
            picture.Stretch = Microsoft.UI.Xaml.Media.Stretch.None;
            picture.HorizontalAlignment = HorizontalAlignment.Left;
            picture.VerticalAlignment = VerticalAlignment.Top;
            picture.Width = Math.Max(1, value);
            // The height keeps the bitmap's aspect ratio. A 1000x1500 bitmap shown 800 wide gets a
            // height of 800 * 1500 / 1000 = 1200. Without pixel data it falls back to a square,
            // and both sizes stay at least 1.
            picture.Height = Math.Max(1, picture.Source is Microsoft.UI.Xaml.Media.Imaging.BitmapImage b && b.PixelWidth > 0
                ? picture.Width * b.PixelHeight / b.PixelWidth : picture.Width);
            // Layout is updated before ChangeView so the new extent is known. The offsets are
            // clamped at 0 so a small image does not get negative scroll.
            viewport.UpdateLayout();
            viewport.ChangeView(
                Math.Max(0, midpointX * viewport.ExtentWidth - viewport.ViewportWidth / 2),
                Math.Max(0, midpointY * viewport.ExtentHeight - viewport.ViewportHeight / 2),
                null,
                true);
        }, fit =>
        {
            viewport.UpdateLayout();
            double midpointX = (viewport.HorizontalOffset + viewport.ViewportWidth / 2) / viewport.ExtentWidth;
            double midpointY = (viewport.VerticalOffset + viewport.ViewportHeight / 2) / viewport.ExtentHeight;
            picture.Stretch = fit ? Microsoft.UI.Xaml.Media.Stretch.Uniform : Microsoft.UI.Xaml.Media.Stretch.None;
            // Fit puts the image back in the fixed grid with Uniform stretch. Actual size places
            // the bare image at its natural size, both centred.
            viewport.Content = fit ? imageBounds : picture;
            imageBounds.HorizontalAlignment = picture.HorizontalAlignment = HorizontalAlignment.Center;
            imageBounds.VerticalAlignment = picture.VerticalAlignment = VerticalAlignment.Center;
            viewport.UpdateLayout();
            viewport.ChangeView(
                Math.Max(0, midpointX * viewport.ExtentWidth - viewport.ViewportWidth / 2),
                Math.Max(0, midpointY * viewport.ExtentHeight - viewport.ViewportHeight / 2),
                null,
                true);
        }, () => picture.Stretch == Microsoft.UI.Xaml.Media.Stretch.Uniform);
        controls.Children.Add(zoom.Toolbar);
        stack.Children.Add(controls);
        // The first page renders when the image loads, and that result sets the page total used by
        // the navigation buttons.
        picture.Loaded += async (_, _) => total = await RenderPreviewAsync(path, index, picture, info, 1200, previewPassword: previewPassword);
        return Section(Path.GetFileName(path), "Preview dokumen", stack);
    }

    /// <summary>
    /// Renders one page into the image and returns the document's page count: 1 for images, the
    /// real count for PDFs, and 0 when stillCurrent reports the request is stale. A stale result
    /// leaves the image and text unchanged.
    /// </summary>
    private static async Task<uint> RenderPreviewAsync(string path, uint index, Image picture, TextBlock info, uint width, string previewPassword = "", Func<bool>? stillCurrent = null)
    {
        try
        {
            var load = await OpenPreviewStorageAsync(path);
            Windows.Storage.StorageFile file = load.File;
            bool isPdf = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            if (!isPdf)
            {
                // Images have only one page. An index of 1 or more returns 1 without rendering,
                // which also keeps Next disabled.
                if (index >= 1) return 1;
                using var imageStream = await file.OpenReadAsync();
                // stillCurrent is checked after each await, so a preview that has been replaced
                // meanwhile does not overwrite the newer one.
                if (stillCurrent?.Invoke() == false) return 0;
                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await bitmap.SetSourceAsync(imageStream);
                if (stillCurrent?.Invoke() == false) return 0;
                picture.Source = bitmap;
                info.Text = "Preview gambar · Mode lokal";
                return 1;
            }
            Windows.Data.Pdf.PdfDocument pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file, isPdf ? previewPassword : null);
            if (stillCurrent?.Invoke() == false) return 0;
            // An index at or past the end returns the page count without rendering, so the caller
            // still learns the limit.
            if (index >= pdf.PageCount) return pdf.PageCount;
            using var page = pdf.GetPage(index);
            Windows.Data.Pdf.PdfPageRenderOptions options = new() { DestinationWidth = width };
            // The page is rendered as a bitmap into a memory stream 1200 pixels wide. The stream
            // is rewound to 0 because rendering leaves its position at the end.
            await using MemoryStream stream = new();
            using var input = stream.AsRandomAccessStream();
            await page.RenderToStreamAsync(input, options);
            if (stillCurrent?.Invoke() == false) return 0;
            input.Seek(0);
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await image.SetSourceAsync(input);
            picture.Source = image;
            info.Text = $"Preview halaman {index + 1} dari {pdf.PageCount} · Pemaksaan dilewati · Mode lokal";
            return pdf.PageCount;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            info.Text = FriendlyOpenError(path, error.Message);
            return 1;
        }
    }

    /// <summary>
    /// The preview's status line when a file cannot be opened: which file, what to check, and the
    /// reason Windows gave.
    /// </summary>
    private static string FriendlyOpenError(string path, string message) =>
        $"Pratinjau {Path.GetFileName(path)} tidak tersedia. Periksa kata sandi atau apakah file masih ada. ({message})";

    /// <summary>
    /// Opens the file on a thread-pool thread through a PreviewStorageScope holding the path. Only
    /// the File part of the returned pair is read in this file.
    /// </summary>
    private static Task<(Windows.Storage.StorageFile File, Windows.Storage.FileProperties.BasicProperties Properties)> OpenPreviewStorageAsync(string path) =>
        Task.Run(new PreviewStorageScope { path = path }.LoadPreviewFileAsync);
}
