/*
 * Lays out children left to right and wraps to a new row when the next child would pass the
 * available width, with Spacing between items and between rows. Collapsed children take no space.
 */
using Microsoft.UI.Xaml.Controls;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed class ResponsiveWrapPanel : Panel
{
    public double Spacing { get; set; } = 8;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        double width = double.IsFinite(available.Width) ? Math.Max(0, available.Width) : double.PositiveInfinity;
        double line = 0, height = 0, rowHeight = 0, desired = 0;
        foreach (var child in Children)
        {
            // Every child is measured, collapsed ones included, at the panel width with unlimited
            // height.
            child.Measure(new(width, double.PositiveInfinity));
            if (child.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed) continue;
            var size = child.DesiredSize;
            if (line > 0 && line + size.Width > width)
            {
                desired = Math.Max(desired, line - Spacing);
                height += rowHeight + Spacing;
                line = rowHeight = 0;
            }
            line += size.Width + Spacing;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return new(Math.Min(width, Math.Max(desired, Math.Max(0, line - Spacing))), height + rowHeight);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            if (child.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed)
            {
                child.Arrange(new(0, 0, 0, 0));
                continue;
            }
            var size = child.DesiredSize;
            // A child wider than the panel is clamped to the panel width and placed on its own
            // row.
            double childWidth = Math.Min(final.Width, size.Width);
            if (x > 0 && x + childWidth > final.Width)
            {
                y += rowHeight + Spacing;
                x = rowHeight = 0;
            }
            child.Arrange(new(x, y, Math.Max(0, childWidth), size.Height));
            x += childWidth + Spacing;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return final;
    }
}
