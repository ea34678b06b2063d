using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obsabex.Garnotia.Desktop.App;

internal static class ResponsiveLayout
{
    internal static Action Header(Grid grid, FrameworkElement title, FrameworkElement actions,
        double breakpoint=720, Func<bool>? allowNarrow=null)
    {
        while (grid.RowDefinitions.Count<2) grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        int originalColumn=Grid.GetColumn(title), originalSpan=Grid.GetColumnSpan(title);
        bool? current=null;
        void Apply()
        {
            // Only a ResponsiveWrapPanel is measured; any other actions element counts as zero
            // width.
            double buttonsWidth=actions is ResponsiveWrapPanel p?p.Children.Where(static c=>c.Visibility==Visibility.Visible).Sum(static c=>c.DesiredSize.Width)+Math.Max(0,p.Children.Count(static c=>c.Visibility==Visibility.Visible)-1)*p.Spacing:0;
            double titleWidth=grid.ActualWidth-grid.Padding.Left-grid.Padding.Right-Math.Max(0,grid.ColumnDefinitions.Count-1)*grid.ColumnSpacing-buttonsWidth;
            // A narrow layout needs the window under the breakpoint or, when visible buttons
            // exist, less than 200 left for the title; allowNarrow returning false vetoes it, and
            // a null delegate allows it.
            bool narrow=grid.ActualWidth<breakpoint||(buttonsWidth>0&&titleWidth<200)? allowNarrow?.Invoke()!=false : false;
            // Relayout only when the mode flips, since Apply runs on every size change of the grid
            // and of the actions.
            if (narrow==current) return;
            current=narrow;
            Grid.SetColumn(title, narrow?0:originalColumn);
            Grid.SetColumnSpan(title, narrow?grid.ColumnDefinitions.Count:originalSpan);
            Grid.SetColumn(actions, narrow?0:grid.ColumnDefinitions.Count-1);
            Grid.SetColumnSpan(actions, narrow?grid.ColumnDefinitions.Count:1);
            Grid.SetRow(actions, narrow?1:0);
            actions.Margin=new Thickness(0,narrow?8:0,0,0);
        }
        grid.SizeChanged+=(_,_)=>Apply();
        actions.SizeChanged+=(_,_)=>Apply();
        grid.Loaded+=(_,_)=>Apply();
        return Apply;
    }

    /// <summary>
    /// The narrowest width a reading pane is laid out at.
    /// </summary>
    internal const double MinReadablePaneWidth=320;

    /// <summary>
    /// Page padding for a page of the given width, as the main body uses it: 18 up to 800 wide,
    /// 28 above.
    /// </summary>
    internal static Thickness PagePadding(double width)=>new(width<=800?18:28);

    /// <summary>
    /// The left and right parts of a thickness together, e.g. the horizontal margin of a page.
    /// </summary>
    internal static double Horizontal(Thickness thickness)=>thickness.Left+thickness.Right;

    /// <summary>
    /// The lower bound for a pane's content width: the minimum, or the pane's whole viewport when
    /// that is narrower.
    /// </summary>
    internal static double PaneLeading(ScrollViewer pane, double minimum)=>Math.Min(minimum,pane.ViewportWidth);

    internal static void BoundDialog(ContentDialog dialog, FrameworkElement content, FrameworkElement viewport)
    {
        void Apply()
        {
            // On a 500-wide viewport the width is 428, so content caps at 428 and the dialog at
            // 476.
            double width=Math.Max(80,viewport.ActualWidth-72);
            content.MaxWidth=Math.Min(760,width);
            content.MaxHeight=Math.Max(60,viewport.ActualHeight-180);
            dialog.Resources["ContentDialogMinWidth"]=Math.Min(280,width);
            dialog.Resources["ContentDialogMaxWidth"]=Math.Min(808,width+48);
        }
        void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)=>Apply();
        // Subscribe only while open and unsubscribe on close, so a closed dialog is not resized
        // and handlers never stack across openings.
        dialog.Opened+=(_,_)=>{Apply();viewport.SizeChanged+=OnViewportSizeChanged;};
        dialog.Closed+=(_,_)=>viewport.SizeChanged-=OnViewportSizeChanged;
    }
}
