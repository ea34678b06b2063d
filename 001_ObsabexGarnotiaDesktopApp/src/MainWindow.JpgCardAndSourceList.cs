/*
 * Builds and refreshes the source-input area of the main window for the currently selected tool.
 * BuildSourceWorkspace hands several tool ids to their own builders and handles PDF-to-JPG here
 * through BuildSimpleJpg and RefreshJpgCard; every other tool gets a generic file list with a
 * source combo box and a preview. RefreshSourcePreview uses the same tool-id dispatch, so each
 * tool redraws its own view. The methods share the files list, sourcePreviewHost, previewSource,
 * jpgSource, jpgAngle and the updatingSources guard. AddSavedResultPreview appends a section for a
 * saved output.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds both the input area and the shared toolOptions panel for PDF-to-JPG. The shared
    /// controls (run, pages, outputName, password, cancel and so on) are reused across tools and a
    /// XAML element can have only one parent, so run's previous panel and toolOptions are emptied
    /// before those controls are added again.
    /// </summary>
    private void BuildSimpleJpg(StackPanel inputArea)
    {
        inputArea.Children.Clear();
        var change = ActionButton("Ganti PDF", async () => await PickFilesAsync());
        change.HorizontalAlignment = HorizontalAlignment.Right;
        inputArea.Children.Add(change);
        // Assigning sourcePreviewHost makes RefreshJpgCard draw into this panel, and the Loaded
        // handler redraws the card each time the panel enters the visual tree.
        var preview = sourcePreviewHost = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8 };
        inputArea.Children.Add(preview);
        preview.Loaded += (_, _) => RefreshJpgCard();
        if (run.Parent is Panel oldCommands) oldCommands.Children.Clear();
        toolOptions.Children.Clear();

        // The initial choice follows the existing pages text, and choosing all pages clears that
        // text, so an empty pages field means every page.
        var allPages = new RadioButton { Content = "Semua halaman", IsChecked = string.IsNullOrWhiteSpace(pages.Text), GroupName = "jpg-pages" };
        var selectedPages = new RadioButton { Content = "Halaman tertentu", IsChecked = !string.IsNullOrWhiteSpace(pages.Text), GroupName = "jpg-pages" };
        pages.Visibility = allPages.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        allPages.Checked += (_, _) => { pages.Text = ""; pages.Visibility = Visibility.Collapsed; };
        selectedPages.Checked += (_, _) => pages.Visibility = Visibility.Visible;
        toolOptions.Children.Add(BuildQualityOptions(false));
        toolOptions.Children.Add(allPages);
        toolOptions.Children.Add(selectedPages);
        toolOptions.Children.Add(pages);
        editable.Add(allPages);
        editable.Add(selectedPages);
        toolOptions.Children.Add(Copy("JPG langsung · Beberapa halaman disimpan dalam satu folder"));
        // Both fields start hidden; the extra-options button only reveals them and has no path
        // that hides them again.
        outputName.Visibility = Visibility.Collapsed;
        password.Visibility = Visibility.Collapsed;
        toolOptions.Children.Add(ActionButton("Opsi tambahan", () =>
        {
            outputName.Visibility = Visibility.Visible;
            password.Visibility = Visibility.Visible;
        }));
        toolOptions.Children.Add(outputName);
        toolOptions.Children.Add(password);
        toolOptions.Children.Add(BuildOutputLocation());
        run.Content = "Ubah ke JPG";
        run.HorizontalAlignment = HorizontalAlignment.Stretch;
        toolOptions.Children.Add(run);
        toolOptions.Children.Add(cancel);
        toolOptions.Children.Add(openResult);
        toolOptions.Children.Add(progress);
        toolOptions.Children.Add(status);
        RefreshJpgCard();
    }

    /// <summary>
    /// Shows a card for the first entry in files only. jpgSource records which file the card
    /// belongs to, so the rotation angle and the default output name reset only when that file
    /// changes.
    /// </summary>
    private void RefreshJpgCard()
    {
        if (sourcePreviewHost is null) return;
        sourcePreviewHost.Children.Clear();
        var path = files.FirstOrDefault();
        if (path is null)
        {
            jpgSource = null; jpgAngle = 0;
            sourcePreviewHost.Children.Add(Copy("Pilih PDF untuk memulai.", 14));
            return;
        }
        // Example: moving from a.pdf to b.pdf sets the angle to 0 and the name to b.jpg, while
        // rebuilding for the same file keeps the angle and any name the user typed.
        if (jpgSource != path) { jpgSource = path; jpgAngle = 0; outputName.Text = Path.GetFileNameWithoutExtension(path) + ".jpg"; }

        var stack = new StackPanel { Width = 210, Padding = new Thickness(12), Spacing = 10 };
        // The rotate button sits in this row, which stays invisible until the card is hovered,
        // focused or tapped.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6,
            Opacity = 0
        };
        var rotateRight = new Button { Content = "↻" };
        var remove = new Button { Content = "Keluarkan dari daftar" };
        AutomationProperties.SetName(rotateRight, "Putar semua halaman 90 derajat");
        AutomationProperties.SetName(remove, "Keluarkan PDF dari daftar, bukan hapus file");
        ToolTipService.SetToolTip(rotateRight, "Putar semua halaman 90°");
        ToolTipService.SetToolTip(remove, "Keluarkan dari daftar");
        // Each click adds 90 and wraps with modulo 360, so four clicks go 90, 180, 270, 0; the
        // whole card is rebuilt to apply the new angle.
        rotateRight.Click += (_, _) => { jpgAngle = (jpgAngle + 90) % 360; RefreshJpgCard(); };
        // Only removes the path from the list, not the file on disk; the rebuild then shows the
        // next file or the empty prompt.
        remove.Click += (_, _) => { jpgSource = null; jpgAngle = 0; files.Remove(path); RefreshJpgCard(); };
        actions.Children.Add(rotateRight);
        stack.Children.Add(actions);
        stack.Children.Add(remove);

        // Rotation is purely visual, a render transform about the image centre; the rendered
        // bitmap itself is not turned.
        var picture = new Image
        {
            Height = 195,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new RotateTransform { Angle = jpgAngle }
        };
        var view = new Button { Content = picture, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brush(255, 255, 255), BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(view, "Perbesar pratinjau " + Path.GetFileName(path));
        view.Click += async (_, _) => { try { await ShowReadPreviewDialogAsync(path); } catch (Exception exception) { status.Text = exception.Message; } };
        stack.Children.Add(view);
        var name = new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 };
        ToolTipService.SetToolTip(name, Path.GetFileName(path));
        stack.Children.Add(name);
        var info = Copy("Memuat…", 12);
        stack.Children.Add(info);
        var border = new Border
        {
            Child = stack, Background = Brush(255, 255, 255), BorderBrush = Brush(221, 229, 241),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10)
        };
        // Tapping toggles visibility so touch users, who get no hover, can reach the buttons.
        border.PointerEntered += (_, _) => actions.Opacity = 1;
        border.PointerExited += (_, _) => actions.Opacity = 0;
        border.GotFocus += (_, _) => actions.Opacity = 1;
        border.Tapped += (_, _) => actions.Opacity = actions.Opacity == 1 ? 0 : 1;
        picture.Loaded += async (_, _) =>
        {
            try
            {
                // The first page is rendered into the picture, which carries the current angle. It
                // is rendered again only when the card is rebuilt.
                await RenderPreviewAsync(path, 0, picture, info, 400, password.Password);
                // Size in megabytes with 1,048,576 bytes per MB, for example 3,145,728 bytes shows
                // as 3.0 MB in the current culture's format.
                var length = new FileInfo(path).Length;
                info.Text = (length / 1048576d).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
            }
            catch (Exception exception) { view.Content = "Pratinjau tidak tersedia: " + exception.Message; info.Text = "PDF"; }
        };
        sourcePreviewHost.Children.Add(border);
    }

    /// <summary>
    /// Tools with their own workspace return early; the rest get the generic add, paste, choose and
    /// preview layout below.
    /// </summary>
    private void BuildSourceWorkspace(StackPanel inputArea)
    {
        if (selected?.Id is "word-pdf") { BuildWordWorkspace(inputArea); return; }
        if (selected?.Id is "extract") { BuildExtractWorkspace(inputArea); return; }
        if (selected?.Id is "remove") { BuildRemoveWorkspace(inputArea); return; }
        if (selected?.Id is "split") { BuildSplitWorkspace(inputArea); return; }
        if (selected?.Id is "pdf-jpg") { BuildSimpleJpg(inputArea); return; }
        inputArea.Children.Clear();
        var commands = new ResponsiveWrapPanel { Spacing = 8 };
        commands.Children.Add(ActionButton("＋ Tambah file", async () => await PickFilesAsync()));
        commands.Children.Add(ActionButton("Tempel file", async () => await PasteFiles()));
        inputArea.Children.Add(commands);
        sourceChoice = new ComboBox { Header = "Dokumen sumber", HorizontalAlignment = HorizontalAlignment.Stretch };
        editable.Add(sourceChoice);
        inputArea.Children.Add(sourceChoice);
        sourceChoice.SelectionChanged += (_, _) =>
        {
            // Ignores changes made while RefreshSourcePreview rebuilds the items, and indexes
            // outside files such as -1 after the items are cleared.
            if (updatingSources || sourceChoice.SelectedIndex < 0 || sourceChoice.SelectedIndex >= files.Count) return;
            previewSource = files[sourceChoice.SelectedIndex]; RefreshSourcePreview();
        };
        var orderCommands = new ResponsiveWrapPanel { Spacing = 8 };
        if (selected?.Id == "images")
        {
            // Swaps the selected file one place earlier or later; from index 0 with delta -1,
            // other is -1, so nothing moves.
            foreach (var delta in new[] { -1, 1 })
                orderCommands.Children.Add(ActionButton(delta < 0 ? "← Sebelumnya" : "Berikutnya →", () =>
                {
                    var index = sourceChoice.SelectedIndex;
                    var other = index + delta;
                    if (index >= 0 && other >= 0 && other < files.Count) files.Move(index, other);
                }));
        }
        orderCommands.Children.Add(ActionButton("Keluarkan dari daftar", () =>
        {
            var index = sourceChoice.SelectedIndex;
            // Acts on the file at the combo box's index, which matches files because the items are
            // filled in the same order.
            if (index >= 0 && index < files.Count) RemoveToolInput(files[index]);
        }));
        orderCommands.Children.Add(ActionButton("Muat ulang preview", RefreshSourcePreview));
        inputArea.Children.Add(orderCommands);
        inputArea.Children.Add(Copy("Pratinjau sumber — belum menerapkan pengaturan. Periksa Hasil tersimpan setelah proses."));
        sourcePreviewHost = new StackPanel { Spacing = 10 };
        editable.Add(sourcePreviewHost);
        inputArea.Children.Add(sourcePreviewHost);
        sourcePreviewHost.Loaded += (_, _) => RefreshSourcePreview();
        RefreshSourcePreview();
    }

    /// <summary>
    /// Mirrors the tool dispatch in BuildSourceWorkspace, so a refresh never draws the generic
    /// preview into another tool's layout.
    /// </summary>
    private void RefreshSourcePreview()
    {
        if (selected?.Id == "word-pdf") { RefreshWordSource(); return; }
        if (selected?.Id == "extract") { _ = LoadExtractPreviewAsync(); return; }
        if (selected?.Id == "remove") { _ = LoadRemovePreviewAsync(); return; }
        if (selected?.Id == "split") { _ = RefreshSplitSourceAsync(); return; }
        if (selected?.Id == "pdf-jpg") { RefreshJpgCard(); return; }
        // Merge and organize build their own list and preview. The updatingSources flag also
        // stops a nested call while the items are being rebuilt.
        if (sourcePreviewHost is null || sourceChoice is null || selected?.Id is "merge" or "organize" || updatingSources) return;
        // Set before the items are cleared so the SelectionChanged handler returns early instead
        // of re-entering this method.
        updatingSources = true;
        try
        {
            sourcePreviewHost.Children.Clear();
            sourceChoice.Items.Clear();
            foreach (var file in files) sourceChoice.Items.Add(Path.GetFileName(file));
            // Keeps the previewed file if it is still listed, otherwise falls back to the first
            // file, or to null when the list is empty.
            if (previewSource is null || !files.Contains(previewSource)) previewSource = files.FirstOrDefault();
            sourceChoice.SelectedIndex = previewSource is null ? -1 : files.IndexOf(previewSource);
            if (previewSource is null)
            {
                sourcePreviewHost.Children.Add(Copy("Tambahkan dokumen untuk melihat pratinjau.", 14));
                return;
            }
            // The current password is passed so a protected document can be previewed after the
            // user fills it in and reloads.
            sourcePreviewHost.Children.Add(PreviewPanel(previewSource, 0, 0, password.Password));
            if (selected?.Id == "images") sourcePreviewHost.Children.Add(Copy("Pratinjau gambar asli. Hasil PDF memakai A4, satu gambar per halaman."));
            if (selected?.Id is "unlock" or "protect") sourcePreviewHost.Children.Add(Copy("Jika terkunci, isi kata sandi pemilik yang sah, lalu klik Muat ulang preview."));
        }
        finally { updatingSources = false; }
    }

    /// <summary>
    /// Adds a result section whose buttons act on the saved path.
    /// </summary>
    private void AddSavedResultPreview(string path)
    {
        var actions = new StackPanel { Spacing = 8 };
        var open = new Button { Content = "Buka folder hasil" };
        // Opens the containing folder through the shell; if GetDirectoryName yields null the path
        // itself is opened.
        open.Click += (_, _) => Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path) ?? path) { UseShellExecute = true });
        actions.Children.Add(open);
        // The extension check ignores case, so .PDF and .Jpg also get a viewer, and any other
        // extension gets the ZIP note instead.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase))
        {
            var viewer = new Button { Content = "Pratinjau hasil tersimpan" };
            viewer.Click += async (_, _) => { try { await ShowReadPreviewDialogAsync(path); } catch (Exception exception) { status.Text = exception.Message; } };
            actions.Children.Add(viewer);
        }
        else actions.Children.Add(Copy("Hasil berupa ZIP. Ekstrak untuk memeriksa setiap file hasil."));
        body.Children.Add(Section("Hasil tersimpan", Path.GetFileName(path), actions));
    }
}
