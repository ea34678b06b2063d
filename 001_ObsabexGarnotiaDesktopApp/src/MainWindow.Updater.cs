/*
 * These are the split-form handlers of the main window, plus two nested test helpers for checking
 * the window's layout. Each handler writes one split field (mode, combine flag, ranges, step or
 * selection text). When the set of inputs changes, it calls BuildSplitFields. When only a value
 * inside an existing input changes, it calls UpdateSplitPlan. ScreenCheck stops at the first
 * failed check and can save the window as a PNG. LayoutAudit instead counts failures, rewrites its
 * report file after every check, and measures visibility, centering, overlap and horizontal reach
 * in the live visual tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// This is an async void event handler, so the click returns to the UI thread at the first
    /// await inside ExecuteSplitAsync.
    /// </summary>
    private async void OnSplitExecuteClick(object _, RoutedEventArgs e)
    {
        await ExecuteSplitAsync();
    }

    private void SelectSplitKind(int index)
    {
        // Index 0 selects CustomRanges and any other index selects SelectedPages; the combine
        // option is cleared on every mode change.
        splitMode = index == 0 ? SplitMode.CustomRanges : SplitMode.SelectedPages;
        splitCombine = false;
        BuildSplitFields();
    }

    private void AddSplitRange()
    {
        var last = splitRanges.LastOrDefault();
        // The new range starts after the last one and is capped at splitCount. For example, with
        // 10 pages and a last range ending at 4 it adds 5..10; with no ranges it adds 1..10; if
        // the last range already ends at 10 it adds 10..10.
        var first = Math.Min(splitCount, last is null ? 1 : last.Last + 1);
        splitRanges.Add(new SplitRange(first, splitCount));
        BuildSplitFields();
    }

    private void OnSplitSelectionChanged()
    {
        splitSelection = splitSelectionBox.Text;
        UpdateSplitPlan();
    }

    private void SelectSplitMode(bool ranges, int index)
    {
        // ranges=true maps index 0 to CustomRanges and other indexes to FixedRanges; ranges=false
        // maps index 0 to SelectedPages and other indexes to EachPage.
        splitMode = ranges
            ? index == 0 ? SplitMode.CustomRanges : SplitMode.FixedRanges
            : index == 0 ? SplitMode.SelectedPages : SplitMode.EachPage;
        splitCombine = false;
        BuildSplitFields();
    }

    private void UpdateSplitRange(int index, NumberBox from, NumberBox to)
    {
        // The range at this index is replaced with a new SplitRange. Only the plan is refreshed
        // here; the field list is not rebuilt.
        splitRanges[index] = new SplitRange(SplitInteger(from.Value), SplitInteger(to.Value));
        UpdateSplitPlan();
    }

    private void RemoveSplitRange(int index)
    {
        // Removing a range changes the number of rows, so the fields are rebuilt rather than only
        // re-planned.
        splitRanges.RemoveAt(index);
        BuildSplitFields();
    }

    private void UpdateSplitStep(NumberBox step)
    {
        splitStep = SplitInteger(step.Value);
        UpdateSplitPlan();
    }

    private void UpdateSplitCombine(CheckBox combine)
    {
        // A null IsChecked (indeterminate state) counts as false.
        splitCombine = combine.IsChecked.GetValueOrDefault();
        UpdateSplitPlan();
    }

    private sealed partial class ScreenCheck
    {
        public List<string> report = new();
        public MainWindow owner = null!;
        public string directory = "";

        internal void Check(bool ok, string name)
        {
            // Throws on the first failure, so the run stops there; report still holds every line
            // recorded up to and including the failure.
            report.Add((ok ? "PASS " : "FAIL ") + name);
            if (!ok) throw new InvalidOperationException(name);
        }

        internal async Task Settle()
        {
            // Waits 250 ms and then forces a layout pass on root.
            await Task.Delay(250);
            owner.root.UpdateLayout();
        }

        internal async Task Capture(string name)
        {
            // Renders the window Content and writes it as a BGRA8 premultiplied PNG at 96 DPI to
            // directory/name.png, replacing any existing file. directory must already exist.
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(owner.Content);
            var pixels = await bitmap.GetPixelsAsync();
            var folder = await StorageFolder.GetFolderFromPathAsync(directory);
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels.ToArray());
                await encoder.FlushAsync();
            }
        }
    }

    private sealed partial class LayoutAudit
    {
        public List<string> report = new();
        public int failures;
        public string output = "";
        public MainWindow owner = null!;
        public HashSet<string> captured = new();

        internal void Check(bool ok, string label)
        {
            // Unlike ScreenCheck, a failure is counted rather than thrown, and audit-current.txt
            // is rewritten on each call so it shows progress so far.
            report.Add((ok ? "PASS " : "FAIL ") + label);
            if (!ok) failures++;
            File.WriteAllLines(Path.Combine(output, "audit-current.txt"), report);
        }

        internal async Task Settle(int delay = 180)
        {
            // Layout is forced both before and after the delay; the default delay is 180 ms.
            owner.root.UpdateLayout();
            await Task.Delay(delay);
            owner.root.UpdateLayout();
        }

        internal bool IsShown(FrameworkElement element)
        {
            // Walks from the element up to root and fails if the element or any ancestor is
            // Collapsed. Root's own visibility is not tested. A shown element must also have
            // non-zero actual width and height.
            for (DependencyObject node = element; node is not null && node != owner.root; node = VisualTreeHelper.GetParent(node))
            {
                if (node is UIElement { Visibility: Visibility.Collapsed }) return false;
            }
            return element.ActualWidth > 0d && element.ActualHeight > 0d;
        }

        internal void CheckCatalog(string label)
        {
            var cards = owner.centeredGrid.Children.OfType<FrameworkElement>().ToArray();
            // Passes only with exactly 16 card children, all shown.
            Check(owner.centeredGrid.IsLoaded && cards.Length == 16 && cards.All(IsShown), label + " actual 16-tool catalog attached");
            Check(cards.All(IsCardBounded), label + " content cards bounded with consistent height");
            foreach (var row in cards.GroupBy(RowOf))
            {
                var left = BoundsIn(row.First(), owner.centeredGrid).Left;
                var right = owner.centeredGrid.ActualWidth - BoundsIn(row.Last(), owner.centeredGrid).Right;
                // Left margin is measured from the first card in the row and right margin from the
                // last card, both in child order. The tolerance is one physical pixel plus 0.01.
                // For example, at a scale of 1.5 the allowed difference is about 0.677.
                Check(left >= 0d && Math.Abs(left - right) <= 1d / owner.root.XamlRoot.RasterizationScale + 0.01, label + " actual row centered " + row.Key.ToString());
            }
        }

        /// <summary>
        /// A card's width must not exceed the grid width plus 1, and its height must be 160 within
        /// 1.
        /// </summary>
        internal bool IsCardBounded(FrameworkElement card) =>
            card.ActualWidth > 0d && card.ActualWidth <= owner.centeredGrid.ActualWidth + 1d && Math.Abs(card.ActualHeight - 160d) < 1d;

        /// <summary>
        /// Rows are keyed by each card's top edge rounded to one decimal, so sub-pixel differences
        /// fall into the same row.
        /// </summary>
        internal double RowOf(FrameworkElement card) => Math.Round(BoundsIn(card, owner.centeredGrid).Top, 1);

        internal void CheckPanels(Grid grid, string label)
        {
            var panels = grid.Children.OfType<FrameworkElement>().ToArray();
            Check(panels.All(IsShown), label + " all required panels have dimensions");
            var overlap = false;
            for (var i = 0; i < panels.Length; i++)
            {
                for (var j = i + 1; j < panels.Length; j++)
                {
                    var first = BoundsIn(panels[i], grid);
                    var second = BoundsIn(panels[j], grid);
                    // Every pair is compared once. Two panels overlap only if they share more than
                    // 1 unit both horizontally and vertically, so touching edges pass.
                    if (Math.Min(first.Right, second.Right) - Math.Max(first.Left, second.Left) > 1d &&
                        Math.Min(first.Bottom, second.Bottom) - Math.Max(first.Top, second.Top) > 1d)
                        overlap = true;
                }
            }
            Check(!overlap, label + " sibling panels do not overlap or occlude");
            Check(panels.All(panel =>
            {
                var bounds = BoundsIn(panel, grid);
                return bounds.Left >= -1d && bounds.Right <= grid.ActualWidth + 1d;
            }), label + " panels fit container width");
        }

        internal void CheckReachable(string label)
        {
            var clipped = new List<string>();
            foreach (var element in Descendants(owner.root).OfType<FrameworkElement>()
                         .Where(n => n is ButtonBase or TextBox or PasswordBox or ComboBox or NumberBox)
                         .Where(IsShown))
            {
                var bounds = BoundsIn(element, owner.root);
                // Controls lying entirely above or below root are skipped; only horizontal
                // clipping counts.
                if (bounds.Bottom <= 0d || bounds.Top >= owner.root.ActualHeight) continue;
                if (bounds.Left < -1d || bounds.Right > owner.root.ActualWidth + 1d)
                    clipped.Add(element.GetType().Name + ":" + AutomationProperties.GetName(element));
            }
            // At most six clipped control names are appended to the label.
            Check(clipped.Count == 0, label + " visible actions horizontally reachable " + string.Join(";", clipped.Take(6)));
        }

        /// <summary>
        /// The button is matched by its exact automation name.
        /// </summary>
        internal bool IsCloseDocumentButton(Button button) =>
            IsShown(button) && AutomationProperties.GetName(button) == "Tutup dokumen";

        /// <summary>
        /// The combo box is matched by an ordinal suffix match on its automation name.
        /// </summary>
        internal bool IsZoomPercentBox(ComboBox box) =>
            IsShown(box) && AutomationProperties.GetName(box).EndsWith("dalam persen", StringComparison.Ordinal);

        /// <summary>
        /// Closes the reader by calling ShowPdfReader(false) on owner.
        /// </summary>
        internal void CloseReader() => owner.ShowPdfReader(false);
    }
}
