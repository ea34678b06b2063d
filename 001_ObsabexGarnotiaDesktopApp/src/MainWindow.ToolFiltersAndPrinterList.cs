/*
 * Small predicate and source objects, plus the print dialog's shared state. ToolIdFilter matches
 * tool cards by id, and ToolButtonFilter matches buttons by automation name. PrinterListSource
 * returns printer names from the window's auditPrintPrinters delegate when one is set, otherwise
 * from PrintDevice.Names(). PrintDialogState holds every dialog control and its send state. Its
 * UpdateLayoutForSize recomputes sizes and switches between a two-column layout and a stacked,
 * narrow one whenever the XAML root, the content or the dialog changes size.
 */
using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window
{
sealed class ToolIdFilter
{
public string id;
internal bool Matches(ToolCard t)
{
    return t.Id == id;
}
}

sealed class ToolButtonFilter
{
public ToolCard tool;
internal bool Matches(Button b)
{
    // A button matches when its automation name equals the first item of the tuple CenteredCopy
    // returns for the tool.
    return AutomationProperties.GetName(b) ==
           CenteredCopy(tool).Item1;
}
}
sealed class PrinterListSource
{
public MainWindow owner;
public int current;
public Func<string[]> names;
internal string[] ListPrinters()
{
    // When the delegate is set, it replaces the device query entirely.
    return owner.auditPrintPrinters != null
               ? owner.auditPrintPrinters()
               : PrintDevice.Names();
}
}

sealed partial class PrintDialogState
{
public ContentDialog dialog;
public Button submit;
public StackPanel settings;
public Grid content;
public TextBlock summary;
public TextBlock jobNotice;
public Grid columns;
public Grid preview;
public Expander compactPreview;
public Grid footerGrid;
public StackPanel footerButtons;
public StackPanel footer;
public Windows.Data.Pdf.PdfDocument pdf;
public bool refreshing;
public bool sending;
public int version;
public TextBlock notice;
public int[] pages;
public ComboBox selection;
public TextBox custom;
public PrintDevice device;
public ComboBox papers;
public NumberBox copies;
public ComboBox orientation;
public CheckBox color;
public ComboBox duplex;
public int cursor;
public ComboBox scaling;
public Canvas sheet;
public Image image;
public Microsoft.UI.Xaml.Shapes.Rectangle boundary;
public TextBlock counter;
public Button prev;
public Button next;
public TextBlock printerStatus;
public int printerGeneration;
public ComboBox printers;
public CancellationTokenSource cancellation;
public Button preferences;
public Button cancelButton;
public string snapshot;
public MainWindow.PrinterListSource printerSource;
public SelectionChangedEventHandler selectionChanged;
public Func<PrintDevice.Paper, bool> paperFilter;
internal void
SetSubmitEnabled(bool enabled)
{
    // Sets both the dialog's primary-button flag and the submit button, so the two never disagree.
    dialog.IsPrimaryButtonEnabled = enabled;
    submit.IsEnabled = enabled;
}

internal ComboBox
AddChoice(string header, params string[] values)
{
    var combo = new ComboBox
    { Header = header,
      HorizontalAlignment = HorizontalAlignment.Stretch };
    foreach (string value in values)
        combo.Items.Add(value);
    // With no values the combo keeps SelectedIndex -1.
    if (values.Length > 0)
        combo.SelectedIndex = 0;
    // Appends to the end of settings, so call order decides on-screen order.
    settings.Children.Add(combo);
    return combo;
}

internal void
UpdateLayoutForSize()
{
    // Needs printerSource, its owner and the owner's root to be set, and root to have a XamlRoot.
    var size = printerSource.owner.root.XamlRoot.Size;
    // Width is the window width minus 100, clamped to 260..940; for example, 1200 gives 940 and
    // 500 gives 400.
    content.Width = Math.Max(260, Math.Min(940, size.Width - 100));
    double title = dialog.Title is FrameworkElement f ? f.ActualHeight : 36;
    // Reserves the larger of 170 or the title height plus 120; for example, height 800 with the
    // default 36 title reserves 170, which gives 630, under the 680 cap.
    content.Height = Math.Max(100, Math.Min(680,
                               size.Height - Math.Max(170, title + 120)));
    // The summary hides only when the job notice is showing in a window shorter than 650.
    summary.Visibility =
        jobNotice.Visibility == Visibility.Visible
            && size.Height < 650
        ? Visibility.Collapsed
        : Visibility.Visible;
    dialog.Resources["ContentDialogMaxHeight"] =
        Math.Max(200, size.Height - 32);
    dialog.Resources["ContentDialogMaxWidth"] =
        Math.Max(280, size.Width - 48);
    // Below 650 the columns stack; below 450 the preview also leaves columns for the compact
    // expander at a fixed 280 height, and moving it back restores auto height through NaN.
    bool stacked = content.Width < 650;
    if (content.Width < 450 && columns.Children.Contains(preview))
    {
        columns.Children.Remove(preview);
        compactPreview.Content = preview;
        settings.Children.Add(compactPreview);
        preview.Height = 280;
    }
    else if (content.Width >= 450
             && settings.Children.Contains(compactPreview))
    {
        settings.Children.Remove(compactPreview);
        compactPreview.Content = null;
        columns.Children.Add(preview);
        preview.Height = double.NaN;
    }
    // Wide layout uses a 300 px first column and a star second column; stacked uses a star first
    // column and a 150 px second column, or 0 once the preview has moved out.
    columns.ColumnDefinitions[0].Width =
        stacked ? new GridLength(1, GridUnitType.Star)
                     : new GridLength(300);
    columns.ColumnDefinitions[1].Width =
        new GridLength(stacked
                           ? content.Width < 450 ? 0 : 150
                           : 1, stacked
                                    ? GridUnitType.Pixel
                                    : GridUnitType.Star);
    // Footer rows are created only on the first call; later calls only reposition.
    if (footerGrid.RowDefinitions.Count == 0)
    {
        footerGrid.RowDefinitions.Add(new RowDefinition
        { Height = GridLength.Auto });
        footerGrid.RowDefinitions.Add(new RowDefinition
        { Height = GridLength.Auto });
    }
    // When stacked, the buttons go to their own row 1 spanning both columns; otherwise they go to
    // row 0, column 1.
    Grid.SetRow(footerButtons, stacked ? 1 : 0);
    Grid.SetColumn(footerButtons, stacked ? 0 : 1);
    Grid.SetColumnSpan(footerButtons, stacked ? 2 : 1);
    Grid.SetColumnSpan(footer, stacked ? 2 : 1);
    footerButtons.HorizontalAlignment = HorizontalAlignment.Right;
}

internal void
OnXamlRootChanged(object sender, XamlRootChangedEventArgs args)
{
    // Each of the three handlers recomputes the full layout and ignores its arguments.
    UpdateLayoutForSize();
}

internal void
OnContentSizeChanged(object sender, SizeChangedEventArgs args)
{
    UpdateLayoutForSize();
}

internal void
OnDialogSizeChanged(object sender, SizeChangedEventArgs args)
{
    UpdateLayoutForSize();
}
}
}
