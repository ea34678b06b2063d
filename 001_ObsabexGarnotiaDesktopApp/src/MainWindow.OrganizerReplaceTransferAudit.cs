/*
 * Audits the Merge-to-organizer transfer confirmation and writes PASS/FAIL lines to audit.txt in
 * the output folder. It writes three fixture PDFs and hashes them, then opens the merge tool with
 * two of them. For each audit width it resizes the window, shows the dialog, checks its actions,
 * focus, image and size, saves a PNG and leaves through Return. It then seeds a one-page organizer
 * with undo/redo entries and drives ReimportFromOrganizerHistoryAsync through cancel, both guards,
 * a failed load and a real replacement. After each step it checks layout, sources, history and
 * guard flags, and finally that no fixture's bytes changed.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Obsabex.Garnotia.Desktop.App;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow
{
    /// <summary>
    /// Results collect in report through Check and are written only at the end, so an exception
    /// before then leaves no audit.txt.
    /// </summary>
    internal async Task AuditOrganizerTransferAsync(string output)
    {
        Directory.CreateDirectory(output);
        var report = new List<string>();
        void Check(bool passed, string text) => report.Add($"{(passed ? "PASS" : "FAIL")} {text}");
        string first = Path.Combine(output, "synthetic-first.pdf"), second = Path.Combine(output, "synthetic-second.pdf"), saved = Path.Combine(output, "existing-saved.pdf");
        // The saved fixture stands for an already exported file whose arrangement must survive a
        // cancelled or failed transfer.
        WriteHistoryAuditFixture(first, 595, 842); WriteHistoryAuditFixture(second, 420, 595); WriteHistoryAuditFixture(saved, 595, 842);
        var sourcesBefore = new[] { FileHash(first), FileHash(second), FileHash(saved) };
        // The flag is reset in finally so that a throwing ShowTool cannot leave it set for the
        // rest of the audit.
        openingEmptyInput = true;
        try { ShowTool(ToolCatalog.All.Single(t => t.Id == "merge")); }
        finally { openingEmptyInput = false; }
        folder = output;
        var firstFile = await StorageFile.GetFileFromPathAsync(first);
        var secondFile = await StorageFile.GetFileFromPathAsync(second);
        await AcceptMergeFilesAsync([firstFile, secondFile]);
        // Rotating only the first input to 90 lets the replacement check tell which pages carry
        // over the merge rotation.
        outputName.Text = "retained-merge.pdf"; mergeAngles[first] = 90;
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Restore();
        foreach (int width in OrganizerTransferAuditWidths)
        {
            // The 660 width is paired with a height of 810, and every other width with 1000.
            AppWindow.Resize(new(width, width == 660 ? 810 : 1000)); await SettleAsync();
            // ShowAsync is not awaited here, so the checks can inspect the open dialog; wait is
            // awaited only after Return or Hide closes it.
            var dialog = BuildOrganizerTransferConfirmation(); var wait = dialog.Dialog.ShowAsync();
            try
            {
                await FindOpenDialogAsync();
                // Empty built-in button texts mean ContentDialog draws no stock footer buttons
                // next to the two custom ones.
                Check(dialog.Dialog.PrimaryButtonText.Length == 0 && dialog.Dialog.CloseButtonText.Length == 0 && dialog.Dialog.SecondaryButtonText.Length == 0, $"{width}: only two custom actions, no duplicate footer");
                Check(dialog.Return.FocusState != FocusState.Unfocused && dialog.Result == ContentDialogResult.None, $"{width}: safe focus and default intent");
                Check(Descendants(dialog.Dialog).OfType<Button>().Count(x => x.Name is "OrganizerTransferReplace" or "OrganizerTransferReturn") == 2, $"{width}: exactly two native actions");
                foreach (var button in new[] { dialog.Replace, dialog.Return })
                {
                    // A 44-pixel minimum in both directions, and no wider than the window root.
                    Check(button.ActualWidth >= 44 && button.ActualHeight >= 44 && button.ActualWidth <= root.ActualWidth, $"{width}: {button.Name} reachable hit target");
                    Check(AutomationProperties.GetName(button).Length > 0 && button.UseSystemFocusVisuals && button.IsTabStop, $"{width}: {button.Name} keyboard accessibility");
                }
                var bible = Descendants(dialog.Dialog).OfType<Image>().Single(i => i.Name == "OrganizerTransferBiblo");
                Check(((BitmapImage)bible.Source).PixelWidth > 0 && bible.ActualWidth > 0, $"{width}: existing Biblo 031 decoded");
                var background = Descendants(dialog.Dialog).OfType<FrameworkElement>().First(e => e.Name == "BackgroundElement");
                Check(background.ActualWidth <= root.ActualWidth && background.ActualHeight <= root.ActualHeight, $"{width}: modal fits viewport");
                RenderTargetBitmap bitmap = new(); await bitmap.RenderAsync(background);
                StorageFolder folderHandle = await StorageFolder.GetFolderFromPathAsync(output); var file = await folderHandle.CreateFileAsync($"transfer-{width}.png", CreationCollisionOption.ReplaceExisting);
                using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, (await bitmap.GetPixelsAsync()).ToArray());
                    await encoder.FlushAsync();
                    // Return must leave Result at None and keep the merge inputs in their original
                    // order.
                    InvokeButton(dialog.Return); await wait; Check(dialog.Result == ContentDialogResult.None && files.SequenceEqual(new[] { first, second }), $"{width}: return only returns intent, keeps inputs");
                }
            }
            finally { dialog.Dialog.Hide(); await wait; }
        }

        var oldPages = new List<OrganizerPage> { OrganizerPage.Create(0, 0, 180) };
        pageLayout.Clear(); pageLayout.Add(oldPages[0]); organizerSources.Clear(); organizerSources.Add(saved);
        // One entry on each stack makes any clearing of history visible as a count change.
        layoutUndo.Push([.. oldPages]); layoutRedo.Push([.. oldPages]);
        int undo0 = layoutUndo.Count, redo0 = layoutRedo.Count;
        // The call starts without being awaited, so the confirmation can be found and answered
        // before the task completes.
        var first1 = ReimportFromOrganizerHistoryAsync();
        InvokeDialogButton(await FindOpenDialogAsync(), "OrganizerTransferReturn");
        await first1;
        Check(pageLayout.SequenceEqual(oldPages) && organizerSources.SequenceEqual([saved]) && layoutUndo.Count == undo0 && layoutRedo.Count == redo0, "cancel preserves existing arrangement, sources and undo/redo");
        Check(files.SequenceEqual(new[] { first, second }) && outputName.Text == "retained-merge.pdf" && !messageOpen && !importing, "cancel retains Merge name/inputs and releases guards");

        importing = true;
        // Each guard flag is set by hand and then cleared, and the arrangement must stay unchanged
        // with no message opened.
        await ReimportFromOrganizerHistoryAsync(); importing = false; Check(pageLayout.SequenceEqual(oldPages) && !messageOpen, "busy guard does not replace arrangement");
        messageOpen = true;
        await ReimportFromOrganizerHistoryAsync(); messageOpen = false; Check(pageLayout.SequenceEqual(oldPages), "reentrant modal guard does not replace arrangement");

        // missing.pdf is never written, so loading fails after Replace is confirmed and the old
        // state must remain.
        files.Clear(); files.Add(first); files.Add(Path.Combine(output, "missing.pdf"));
        var failed = ReimportFromOrganizerHistoryAsync();
        InvokeDialogButton(await FindOpenDialogAsync(), "OrganizerTransferReplace");
        await failed;
        Check(pageLayout.SequenceEqual(oldPages) && organizerSources.SequenceEqual([saved]) && layoutUndo.Count == undo0 && layoutRedo.Count == redo0, "failed input loading retains old arrangement and history");
        Check(!messageOpen && !importing, "failed input loading releases modal/import guards");

        files.Clear(); files.Add(first); files.Add(second);
        var replacement = ReimportFromOrganizerHistoryAsync();
        InvokeDialogButton(await FindOpenDialogAsync(), "OrganizerTransferReplace");
        await replacement; await SettleAsync();
        // Six pages are expected, three from each fixture in order: source 0 carrying the
        // 90-degree merge rotation and source 1 at 0.
        Check(pageLayout.Count == 6 && pageLayout.Take(3).Select(p => p.Page).SequenceEqual(Enumerable.Range(0, 3)) && pageLayout.Take(3).All(p => p.Source == 0 && p.Rotation == 90) && pageLayout.Skip(3).Select(p => p.Page).SequenceEqual(Enumerable.Range(0, 3)) && pageLayout.Skip(3).All(p => p.Source == 1 && p.Rotation == 0), "explicit replacement transfers source order/pages/rotation");
        // Unlike cancel or failure, a committed replacement empties both undo and redo.
        Check(organizerSources.SequenceEqual([first, second]) && layoutUndo.Count == 0 && layoutRedo.Count == 0 && !messageOpen && !importing, "explicit replacement commits sources and releases guards");
        Check(FileHash(first) == sourcesBefore[0] && FileHash(second) == sourcesBefore[1] && FileHash(saved) == sourcesBefore[2], "source PDFs and already saved PDF remain byte-identical");

        // The LIMIT line records what this audit does not check, so a passing report is not read
        // as full coverage.
        report.Add("LIMIT physical key-up/overlap, alternate DPI, screen reader and live high contrast are not asserted by this native fixture.");
        File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
    }
}
