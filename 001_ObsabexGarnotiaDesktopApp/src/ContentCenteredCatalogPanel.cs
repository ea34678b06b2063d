/*
 * Panel that wraps its children into rows left to right, centres each row horizontally, and puts
 * Spacing between items and between rows. MeasureOverride and ArrangeOverride both call Rows, so
 * the packing they compute is the same. Rows packs visible children greedily, using widths snapped
 * to device pixels and capped at the available width. Collapsed children take no space and are
 * arranged into an empty rect.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed class ContentCenteredCatalogPanel : Panel
{
    public double Spacing { get; set; } = 12d;

    /// <summary>
    /// Rounds to whole physical pixels, so at scale 1.5 a width of 100.2 becomes 150.3 → 150 →
    /// 100.0.
    /// </summary>
    private double Snap(double value)
    {
        var scale = XamlRoot?.RasterizationScale ?? 1d;
        return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
    }

    private double CardWidth(UIElement child, double limit) => Math.Min(limit, Snap(child.DesiredSize.Width));

    protected override Size MeasureOverride(Size available)
    {
        // With infinite width nothing exceeds the limit, so every visible child ends up in a
        // single row.
        var limit = double.IsFinite(available.Width) ? Math.Max(0d, available.Width) : double.PositiveInfinity;
        foreach (var child in Children)
        {
            // The first, unconstrained measure gives the natural width; only children wider than
            // the limit are measured again at the limit.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (child.Visibility != Visibility.Collapsed && child.DesiredSize.Width > limit) child.Measure(new Size(limit, double.PositiveInfinity));
        }
        var rows = Rows(limit);
        return new Size(
            rows.Count == 0 ? 0d : rows.Max(row => row.Width),
            rows.Sum(row => row.Height) + Math.Max(0, rows.Count - 1) * Spacing);
    }

    protected override Size ArrangeOverride(Size final)
    {
        foreach (var child in Children.Where(child => child.Visibility == Visibility.Collapsed)) child.Arrange(new Rect(0, 0, 0, 0));
        var top = 0d;
        foreach (var row in Rows(Math.Max(0d, final.Width)))
        {
            // For example, with a final width of 500 and a row width of 380, the row starts at 60.
            var left = Snap(Math.Max(0d, (final.Width - row.Width) / 2d));
            foreach (var item in row.Items)
            {
                // Uses the same width calculation as Rows, so the items add up to the row width
                // that was centred.
                var width = CardWidth(item, Math.Max(0d, final.Width));
                // Every item in a row gets the row's full height.
                item.Arrange(new Rect(left, top, width, row.Height));
                left += width + Spacing;
            }
            top += row.Height + Spacing;
        }
        return final;
    }

    private List<CatalogRow> Rows(double limit)
    {
        var rows = new List<CatalogRow>();
        CatalogRow? current = null;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            var width = CardWidth(child, limit);
            // An empty row accepts any item, so an item at the full limit still gets a row of its
            // own. With limit 300 and Spacing 12, widths 140 and 140 give 292 and fit; adding a
            // width of 20 gives 304, which starts a new row.
            if (current == null || current.Items.Count > 0 && current.Width + Spacing + width > limit)
            {
                current = new CatalogRow();
                rows.Add(current);
            }
            current.Width += (current.Items.Count > 0 ? Spacing : 0d) + width;
            current.Height = Math.Max(current.Height, child.DesiredSize.Height);
            current.Items.Add(child);
        }
        return rows;
    }

    /// <summary>
    /// Width sums the item widths plus the spacing between them; Height is the tallest item's
    /// desired height.
    /// </summary>
    private sealed class CatalogRow
    {
        internal double Width { get; set; }
        internal double Height { get; set; }
        internal List<UIElement> Items { get; } = [];
    }
}
