/*
 * Runs the live editor's tool switching and its property panel, plus helpers used by self-checks.
 * Each rebuild of the property panel carries a generation number, and every control handler checks
 * it, so events from discarded controls do nothing. Property edits go through ApplyToSelected,
 * which keeps the selected mark inside the sheet, rescales pen points and calls Snapshot before
 * storing the change. Check, CaptureAsync and the two Expect helpers record passes, save PNG
 * screenshots of the window and inspect print dialogs.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
sealed partial class LiveEditor
{
/// <summary>
/// Does nothing while Working or if a pending original-text edit fails to commit. "Gambar" inserts
/// an image without changing mode. For "Edit teks asli", busy stays set while runs load, and the
/// panel is rebuilt in finally even if loading throws.
/// </summary>
async void SelectTool(string label)
{
    if (Working) return;
    if (!await CommitOriginalInlineAsync()) return;
    EndInlineText();
    if (label == "Gambar") { await InsertImageAsync(null); return; }
    mode = label; chosen = -1; BuildProperties(); Refresh(false);
    if (label != "Edit teks asli") return;
    busy = true; Refresh(false);
    try { await LoadOriginalRunsAsync(); }
    finally { busy = false; BuildProperties(); Refresh(false); }
}

RoutedEventHandler PageHandler(int target) => async (_, _) => await RenderAsync(target, true, true);

/// <summary>
/// Marks of kind "replace-text" are left out of the page's object list.
/// </summary>
bool OnPageObject(int index) => marks[index].Page == page && marks[index].Kind != "replace-text";

string ObjectLabel(int index, int number) => $"{number + 1}. " + marks[index].Kind switch
{
    "text" => "Teks tambahan",
    "image" => "Gambar",
    "pen" => "Coretan",
    "rectangle" => "Kotak",
    "ellipse" => "Lingkaran",
    _ => "Garis"
};

void ApplyToSelected(int generation, Func<EditorMark, EditorMark> apply)
{
    // Controls from an earlier BuildProperties have an older generation, so their late events are
    // ignored. Edits are also ignored while updating or when no valid mark is chosen.
    if (generation != propertyGeneration || updating || Working || chosen < 0 || chosen >= marks.Count) return;
    var changed = apply(marks[chosen]);
    // Position is clamped first using the current size, then size is clamped to the remaining
    // space with a minimum of 1. For example, on a sheet 600 wide, X 580 with width 50 becomes X
    // 550.
    changed = changed with { X = Math.Clamp(changed.X, 0, sheet.Width - changed.Width), Y = Math.Clamp(changed.Y, 0, sheet.Height - changed.Height) };
    changed = changed with { Width = Math.Clamp(changed.Width, 1, sheet.Width - changed.X), Height = Math.Clamp(changed.Height, 1, sheet.Height - changed.Y) };
    var before = marks[chosen];
    // Points scale with the box. Changing width from 100 to 200 doubles each point's X.
    if (before.Points is not null && (changed.Width != before.Width || changed.Height != before.Height))
        changed = changed with { Points = before.Points.Select(p => new EditorPoint(p.X * changed.Width / before.Width, p.Y * changed.Height / before.Height)).ToArray() };
    // If the record is unchanged, no snapshot is taken.
    if (changed == marks[chosen]) return;
    Snapshot();
    marks[chosen] = changed;
    Refresh(false);
}

void AddNumber(int generation, string label, double value, double minimum, double maximum, Func<EditorMark, double, EditorMark> apply)
{
    var box = new NumberBox { Header = label, Value = value, Minimum = minimum, Maximum = maximum, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    // A non-finite value, such as the NaN of a cleared box, is not applied.
    box.ValueChanged += (_, e) => { if (double.IsFinite(e.NewValue)) ApplyToSelected(generation, m => apply(m, e.NewValue)); };
    properties.Children.Add(box);
}

SelectionChangedEventHandler ColorHandler(int generation, ComboBox colors) => (_, _) =>
{
    if (colors.SelectedIndex >= 0) ApplyToSelected(generation, m => m with { Color = PenColors[colors.SelectedIndex] });
};

SelectionChangedEventHandler ObjectHandler(int generation, int[] pageObjects, ComboBox objects) => (_, _) =>
{
    var index = objects.SelectedIndex;
    // pageObjects maps list positions to indices in marks.
    if (generation != propertyGeneration || updating || Working || index < 0 || index >= pageObjects.Length) return;
    var target = pageObjects[index];
    if (target == chosen) return;
    chosen = target; mode = "Pilih"; BuildProperties(); Refresh(false);
};

SelectionChangedEventHandler ShapeHandler(ComboBox types) => (_, _) =>
    shape = types.SelectedIndex == 1 ? "ellipse" : types.SelectedIndex == 2 ? "line" : "rectangle";

RoutedEventHandler EditTextHandler(int textIndex) => (_, _) => StartInlineText(textIndex, null);

TextChangedEventHandler TextHandler(int generation, TextBox text) => (_, _) => ApplyToSelected(generation, m => m with { Text = text.Text });

static RoutedEventHandler CancelHandler(CancellationTokenSource cancellation) => (_, _) => cancellation.Cancel();

void Check(List<string> report, bool ok, string label)
{
    // The failure message also carries the current notice text.
    if (!ok) throw new InvalidOperationException(label + " | " + notice.Text);
    report.Add("PASS " + label);
}

async Task CaptureAsync(string directory, string name)
{
    owner.root.UpdateLayout();
    // Waits briefly after the layout pass before rendering the root.
    await Task.Delay(200);
    var bitmap = new RenderTargetBitmap();
    await bitmap.RenderAsync(owner.root);
    var pixels = await bitmap.GetPixelsAsync();
    var folder = await StorageFolder.GetFolderFromPathAsync(directory);
    var file = await folder.CreateFileAsync(name + ".png");
    using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
    // Writes the rendered pixels as BGRA8 premultiplied at 96 DPI.
    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
    await encoder.FlushAsync();
}

static Task ExpectExportPrompt(Action<bool, string> check, string title, string text)
{
    check(title == "Simpan hasil edit dahulu", "dirty editor explicitly requests export before print");
    return Task.CompletedTask;
}

async Task ExpectPrintTarget(Action<bool, string> check, ContentDialog dialog)
{
    await Task.Delay(200);
    // Passes only if some text block in the dialog shows the file name of lastResult.
    check(Descendants(dialog).OfType<TextBlock>().Any(t => t.Text == Path.GetFileName(lastResult)), "editor print targets latest exported result rather than source");
    dialog.Hide();
}
}
}
