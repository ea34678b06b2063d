/*
 * Runs a scripted UI audit of the Merge tool's empty state inside the main window, using a
 * UiAuditScope to wait for layout, record labelled checks and save screenshots into an output
 * folder. The method resizes the window through three widths and checks the drop surface, focus,
 * button layout, tooltips, drag feedback and detaching on navigation. It then checks the maximized
 * layout, feeds synthetic files through the intake path and tests the picker reentry guard. An
 * optional interactive mode waits for a marker file, and the finally block always detaches the
 * drop handlers.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Drives the window through its real navigation methods, so each step depends on the state
    /// left by the one before it.
    /// </summary>
    internal async Task RunMergeEmptyAuditAsync(string output)
    {
        var audit = new UiAuditScope();
        audit.output = output;
        audit.owner = this;
        // The output folder must exist before screenshots, fixture files and the report are
        // written into it.
        Directory.CreateDirectory(audit.output);
        audit.report = new List<string>();
        try
        {
            // Single throws if the catalog has no tool with this Id or has more than one; the
            // catch block then logs the exception as ERROR.
            var mergeTool = ToolCatalog.All.Single(t => t.Id == "merge");

            // Width 660 gets a height of 810; widths 1200 and 800 get 900.
            foreach (var width in new[] { 1200, 800, 660 })
            {
                var presenter = AppWindow.Presenter as OverlappedPresenter;
                // The window is restored first so the resize applies to a window in its normal
                // state.
                if (presenter is not null) presenter.Restore();
                AppWindow.Resize(new SizeInt32(width, width == 660 ? 810 : 900));
                ShowEmptyTool(mergeTool);
                await audit.SettleLayoutAsync();
                // The cast to object compares references: the drop surface must be the page scroll
                // viewer itself, so drops anywhere in the viewport are handled, not just on the
                // card.
                audit.Check(MergeEmptyActive && (object)mergeEmptyDropSurface == (object)standardPageScroll && standardPageScroll.AllowDrop,
                    $"{width}: work viewport accepts drop outside card");
                var emptyContent = emptyPanel.Child as StackPanel;
                audit.Check(emptyContent is not null && emptyContent.Children.OfType<Image>().Count() == 1,
                    $"{width}: single packaged Biblo image");
                // Focus must not sit on a text paste target, so Ctrl+V reaches the window-level
                // paste without a click.
                audit.Check(!IsTextPasteTarget(FocusManager.GetFocusedElement(root.XamlRoot) as DependencyObject),
                    $"{width}: paste ready without click");
                // The one-pixel allowance absorbs rounding in ScrollableHeight.
                audit.Check(standardPageScroll.ScrollableHeight <= 1, $"{width}: empty page fits viewport");

                // This hard cast throws if Child is not a StackPanel, which ends the run in the
                // catch block even though the check above only records it.
                var content = (StackPanel)emptyPanel.Child;
                // The buttons sit inside nested StackPanels, so the search flattens one level.
                var buttons = content.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<Button>()).ToArray();
                // Buttons are found by automation name; a missing or repeated name makes Single
                // throw.
                var pasteButton = buttons.Single(b => AutomationProperties.GetName(b) == "Tempel file");
                var pickButton = buttons.Single(b => AutomationProperties.GetName(b) == "Pilih PDF");
                // Exactly two children are allowed: the icon and a single TextBlock label.
                audit.Check(((StackPanel)pasteButton.Content).Children.Count == 2
                    && ((StackPanel)pasteButton.Content).Children.OfType<TextBlock>().Single().Text == "Tempel file",
                    $"{width}: paste contains icon and label only, no permanent shortcut");
                // Casting to ToolTip requires the tooltip to be set as a ToolTip object; a plain
                // string tooltip would throw here.
                var pasteToolTip = (ToolTip)ToolTipService.GetToolTip(pasteButton);
                audit.Check((string)pasteToolTip.Content == "Ctrl+V", $"{width}: native paste tooltip is exact Ctrl+V");
                var pickToolTip = (ToolTip)ToolTipService.GetToolTip(pickButton);
                audit.Check((string)pickToolTip.Content == "Ctrl+O", $"{width}: native picker tooltip is exact Ctrl+O");
                audit.Check(pickButton.KeyboardAccelerators.Count == 0 && pasteButton.KeyboardAccelerators.Count == 0,
                    $"{width}: buttons do not duplicate global shortcuts");
                audit.Check(Math.Abs(pickButton.ActualWidth - pasteButton.ActualWidth) < 1 && pickButton.ActualHeight >= 44 && pasteButton.ActualHeight >= 44,
                    $"{width}: equal-width accessible controls");
                // Single throws if two text blocks start with this prefix, so a repeated
                // requirement line fails the run.
                audit.Check(content.Children.OfType<TextBlock>().Single(t => t.Text.StartsWith("Pilih minimal", StringComparison.Ordinal)).Text == "Pilih minimal 2 PDF untuk digabungkan.",
                    $"{width}: minimum requirement once under heading");
                audit.Check(emptyNotice.Text.Length == 0 && emptyNotice.Visibility == Visibility.Collapsed,
                    $"{width}: no duplicate idle notice");
                audit.Check(mergeEmptyDropHint.Text == "atau seret PDF ke area ini", $"{width}: single drop instruction");

                // The height before highlighting is the baseline for the no-layout-shift check.
                var panelHeight = emptyPanel.ActualHeight;
                SetMergeEmptyDragHighlight(true);
                await audit.SettleLayoutAsync();
                audit.Check(mergeEmptyDropHint.Text == "Lepaskan untuk menambahkan PDF" && Math.Abs(emptyPanel.ActualHeight - panelHeight) < 1,
                    $"{width}: drag feedback without layout shift");
                // The drag-highlighted state is captured first, then the highlight is cleared and
                // the idle state is captured.
                await audit.CaptureAsync($"merge-empty-drag-{width}");
                SetMergeEmptyDragHighlight(false);
                await audit.CaptureAsync($"merge-empty-{width}");

                // Tooltip screenshots are only taken at the widest size.
                if (width == 1200)
                {
                    // Tooltips are opened one at a time so each screenshot shows only one.
                    pickToolTip.IsOpen = true;
                    await audit.SettleLayoutAsync();
                    audit.Check(pickToolTip.IsOpen, "native picker tooltip opens programmatically");
                    await audit.CaptureAsync("merge-empty-pick-tooltip");
                    pickToolTip.IsOpen = false;
                    pasteToolTip.IsOpen = true;
                    await audit.SettleLayoutAsync();
                    audit.Check(pasteToolTip.IsOpen, "native tooltip opens programmatically");
                    await audit.CaptureAsync("merge-empty-paste-tooltip");
                    pasteToolTip.IsOpen = false;
                }

                ShowHome();
                await audit.SettleLayoutAsync();
                // Leaving for the home page must clear the drop surface and the active flag.
                audit.Check(mergeEmptyDropSurface is null && !MergeEmptyActive, $"{width}: navigation detaches drop handlers");
            }

            // After the loop, Merge is reopened in a maximized window to check that the page still
            // fits.
            ShowEmptyTool(mergeTool);
            var maximizePresenter = AppWindow.Presenter as OverlappedPresenter;
            if (maximizePresenter is not null) maximizePresenter.Maximize();
            await audit.SettleLayoutAsync();
            await audit.CaptureAsync("merge-empty-maximized");
            audit.Check(standardPageScroll.ScrollableHeight <= 1, "maximized: page fits viewport");

            var firstPath = Path.Combine(audit.output, "synthetic-first.pdf");
            var secondPath = Path.Combine(audit.output, "synthetic-second.pdf");
            // The two fixtures get different page sizes.
            WriteHistoryAuditFixture(firstPath, 595, 842);
            WriteHistoryAuditFixture(secondPath, 420, 595);
            var firstFile = await StorageFile.GetFileFromPathAsync(firstPath);
            var secondFile = await StorageFile.GetFileFromPathAsync(secondPath);
            var unsupportedPath = Path.Combine(audit.output, "unsupported.txt");
            File.WriteAllText(unsupportedPath, "synthetic");
            ShowEmptyTool(mergeTool);
            await audit.SettleLayoutAsync();
            var unsupportedFile = await StorageFile.GetFileFromPathAsync(unsupportedPath);
            // A text file alone must leave the empty Merge page open and show the
            // unsupported-format notice.
            await AcceptEmptyInputsAsync([unsupportedFile]);
            audit.Check(MergeEmptyActive && emptyNotice.Text == "Belum ada file dengan format yang sesuai.",
                "unsupported intake stays on empty Merge");
            // The first file is passed twice; the check expects two entries, distinct ignoring
            // case, and the Merge tool selected.
            await AcceptEmptyInputsAsync([firstFile, firstFile, secondFile]);
            await audit.SettleLayoutAsync();
            audit.Check(files.Count == 2 && files.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 2 && selected?.Id == "merge",
                "multi-file intake removes duplicates and opens Merge");
            audit.Check(mergeEmptyDropSurface is null, "intake navigation detaches viewport handlers");

            ShowEmptyTool(mergeTool);
            await audit.SettleLayoutAsync();
            // Setting the flag before the call makes the picker look already open, so
            // PickEmptyToolAsync should return without a dialog and leave the flag set.
            pickingMergeEmptyInput = true;
            try
            {
                await PickEmptyToolAsync();
                audit.Check(MergeEmptyActive && pickingMergeEmptyInput, "Merge picker reentry returns without another dialog");
            }
            finally
            {
                // The flag is reset even if the call throws, so later steps do not see a stale
                // open picker.
                pickingMergeEmptyInput = false;
            }

            audit.report.Add("SKIP clipboard mutation: preserve all user clipboard formats; physical paste remains to be tested.");
            // Both intake flags must be cleared once intake has finished.
            audit.Check(!acceptingEmptyInput && !pastingDocument, "intake guards released");

            if (Environment.GetCommandLineArgs().Contains("--interactive-merge-empty", StringComparer.Ordinal))
            {
                audit.report.Add("INTERACTIVE candidate ready; no clipboard mutation. Close by writing interactive.done in evidence directory.");
                File.WriteAllLines(Path.Combine(audit.output, "audit.txt"), audit.report);
                // Polls once a second for up to 240 tries, about four minutes, stopping early once
                // interactive.done appears.
                for (var second = 0; second < 240 && !File.Exists(Path.Combine(audit.output, "interactive.done")); second++)
                {
                    await Task.Delay(1000);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception text goes into the report, which is written out, and a nonzero exit
            // code marks the run as failed.
            audit.report.Add("ERROR " + ex);
            File.WriteAllLines(Path.Combine(audit.output, "audit.txt"), audit.report);
            Environment.ExitCode = 1;
        }
        finally
        {
            // Runs on success, failure and interactive exit alike, so drop handlers never stay
            // attached after the audit.
            DetachMergeEmptyDrop();
        }
    }
}
