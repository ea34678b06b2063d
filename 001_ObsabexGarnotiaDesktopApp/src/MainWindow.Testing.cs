/*
 * Checks the layout of the centered tool catalog at several fixed window widths and records each
 * pass or fail through Check into a report. For each width it forces the "all" category with an
 * empty query, resizes the window, rebuilds the home view, waits with SettleAsync, and measures
 * card positions relative to centeredGrid, capturing a screenshot per width and one maximized. It
 * then checks an alias search and the security filter. The finally block puts back the saved
 * category and query fields and writes the report, so partial results are kept even after an
 * exception.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System.Threading;
using Windows.UI;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Screenshots and the report text file both go into this directory, created here if it does
    /// not exist.
    /// </summary>
    internal async Task RunCatalogContentWidthAuditAsync(string output)
    {
        Directory.CreateDirectory(output);
        var report = new List<string>();

        // These two fields are overwritten by the audit and restored in finally.
        var originalCategory = centeredCategory;
        var originalQuery = centeredQuery;
        try
        {
            // The window is returned to its normal, non-maximized state before the exact-width
            // resizes.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.Restore();
            }

            centeredCategory = "all";
            centeredQuery = string.Empty;
            // Expected titles in CatalogRevisionExpectedOrder, mapped through CenteredCopy, since
            // each card's Tag holds the title string compared below.
            var expectedCardOrder = CatalogRevisionExpectedOrder
                .Select(id => CenteredCopy(ToolCatalog.All.First(t => t.Id == id)).Title)
                .ToArray();
            // Each width is passed to Resize with the height fixed at 810.
            int[] exactWidths = [1920, 1480, 1024, 800, 660];
            for (var exactIndex = 0; exactIndex < exactWidths.Length; exactIndex++)
            {
                var exactWidth = exactWidths[exactIndex];
                AppWindow.Resize(new Windows.Graphics.SizeInt32(exactWidth, 810));
                ShowHome();
                await SettleAsync();
                var exactCards = centeredGrid.Children.OfType<Grid>().ToArray();
                // One physical pixel in device-independent units plus 0.01; at scale 1.25 this is
                // 0.8 + 0.01 = 0.81.
                var snapTolerance = 1d / root.XamlRoot.RasterizationScale + 0.01;
                Check(exactCards.Length == 16, $"16 cards at {exactWidth}", ref report);
                Check(
                    exactCards.Select(card => (string)card.Tag!).SequenceEqual(expectedCardOrder),
                    $"catalog order at {exactWidth}",
                    ref report);

                // Rows are grouped by each card's exact Y offset, so cards on one row must share
                // an identical top to land in one group.
                var rows = exactCards
                    .GroupBy(card => card.TransformToVisual(centeredGrid).TransformPoint(new()).Y)
                    .ToArray();
                foreach (var row in rows)
                {
                    var rowCards = row.ToArray();
                    // The left margin runs from the grid edge to the first card, and the right
                    // margin from the last card's right edge to the grid's right edge.
                    var left = (rowCards.First().TransformToVisual(centeredGrid)
                        .TransformPoint(new()).X);
                    var right = centeredGrid.ActualWidth -
                                rowCards.Last().TransformToVisual(centeredGrid).TransformPoint(new()).X -
                                rowCards.Last().ActualWidth;
                    Check(
                        Math.Abs(left - right) <= snapTolerance && left >= 0,
                        $"symmetric row {row.Key} at {exactWidth}: left={left:F3}, right={right:F3}, scale={root.XamlRoot.RasterizationScale:F2}",
                        ref report);
                    var rowCardsArray = rowCards.ToArray();
                    for (var index = 1; index < rowCardsArray.Length; index++)
                    {
                        // The gap is the next card's X minus the previous card's right edge. For
                        // example, X 0 with width 200 followed by X 212 gives 12, which passes.
                        var gap = rowCardsArray[index].TransformToVisual(centeredGrid).TransformPoint(new())
                            .X - rowCardsArray[index - 1].TransformToVisual(centeredGrid).TransformPoint(new()).X -
                                  rowCardsArray[index - 1].ActualWidth;
                        Check(
                            Math.Abs(gap - 12) < 1,
                            $"consistent gap {row.Key}/{index} at {exactWidth}",
                            ref report);
                    }
                }

                // At least two distinct rounded widths must appear, so cards are not all laid out
                // at one width.
                Check(
                    exactCards.Select(c => Math.Round(c.ActualWidth)).Distinct().Count() > 1,
                    $"variable widths at {exactWidth}",
                    ref report);
                foreach (var card in exactCards)
                {
                    // Child 0 is the button whose automation name is the title; child 1 is
                    // expected to be the favorite toggle.
                    var cardButton = (Button)card.Children[0];
                    var title = AutomationProperties.GetName(cardButton);
                    Check(Math.Abs(card.ActualHeight - 160) < 1, $"fixed height {title} at {exactWidth}", ref report);
                    Check(
                        card.ActualWidth <= centeredGrid.ActualWidth + 1,
                        $"viewport cap {title} at {exactWidth}",
                        ref report);
                    var texts = Descendants((StackPanel)cardButton.Content).OfType<TextBlock>().ToArray();
                    foreach (var text in texts)
                    {
                        // Text must start at least 34 from the card's left edge and end within 34
                        // of its right edge, with 1 of slack.
                        var textLeft = text.TransformToVisual(card).TransformPoint(new()).X;
                        Check(
                            textLeft >= 34 && textLeft + text.ActualWidth <= card.ActualWidth - 34 + 1,
                            $"text padding {title} at {exactWidth}",
                            ref report);
                        // A desired height no more than 1 above the actual height means the text
                        // is not cut short vertically.
                        Check(
                            text.DesiredSize.Height <= text.ActualHeight + 1,
                            $"text readable height {title} at {exactWidth}",
                            ref report);
                    }

                    // If child 1 is not a ToggleButton, overlay is null and the comparison with
                    // the bool is false, so the check fails.
                    var overlay = card.Children[1] as ToggleButton;
                    Check(
                        overlay?.IsChecked == favorites.Contains(
                            ToolCatalog.All.First(t => t.Title == title).Id),
                        $"favorite state {title} at {exactWidth}",
                        ref report);
                }

                await CapturePngAsync(output, $"catalog-{exactWidth}");
            }

            if (AppWindow.Presenter is OverlappedPresenter maximized)
            {
                maximized.Maximize();
            }

            ShowHome();
            await CapturePngAsync(output, "catalog-maximized");

            if (AppWindow.Presenter is OverlappedPresenter restored)
            {
                restored.Restore();
            }

            await SettleAsync();
            // An alias should leave exactly one card. It counts as centered when twice its left
            // offset plus its width equals the grid width.
            centeredSearch.Text = "satukan";
            await SettleAsync();
            Check(centeredGrid.Children.Count == 1, "alias search retains one centered card", ref report);
            var single = (FrameworkElement)centeredGrid.Children[0];
            var singleLeft = single.TransformToVisual(centeredGrid).TransformPoint(new()).X;
            Check(
                Math.Abs(singleLeft * 2 + single.ActualWidth - centeredGrid.ActualWidth) <=
                1d / root.XamlRoot.RasterizationScale + 0.01,
                "single search row centered within one unavoidable physical pixel",
                ref report);

            centeredSearch.Text = string.Empty;
            // The category field is changed directly, and RefreshCenteredCards then rebuilds the
            // grid before the count check.
            centeredCategory = "security";
            RefreshCenteredCards();
            await SettleAsync();
            Check(centeredGrid.Children.Count == 2, "security filter retained", ref report);
        }
        catch (Exception exception)
        {
            // Only the exception's type name is recorded, and the checks after the throwing step
            // are skipped.
            Check(false, $"audit exception {exception.GetType().Name}", ref report);
        }
        finally
        {
            centeredCategory = originalCategory;
            centeredQuery = originalQuery;
            await File.WriteAllLinesAsync(
                Path.Combine(output, "catalog-content-width-audit.txt"),
                report);
        }
    }
}
