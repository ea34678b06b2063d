/*
 * Helpers for the main window's self-checks and its layout. Buttons are pressed through the UI
 * Automation invoke pattern rather than by raising Click directly, and several aliases do exactly
 * this. Checks either add a "PASS" line to a report list or throw, and async polls wait for UI
 * state to settle. Undo-style page stacks can be compared with saved snapshots and restored from
 * them. The file also builds styled buttons, banners and capability rows, and it toggles the
 * insert buttons in the organizer gaps.
 */
namespace Obsabex.Garnotia.Desktop.App;

using System.Collections;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Searches the buttons that Descendants yields from the dialog by their Name. Single throws
    /// unless exactly one button matches.
    /// </summary>
    internal static void InvokeDialogButton(ContentDialog dialog, string name)
        => ((IInvokeProvider)new ButtonAutomationPeer(Descendants(dialog).OfType<Button>()
            .Single(b => b.Name == name))
            .GetPattern(PatternInterface.Invoke))
            .Invoke();
    /// <summary>
    /// A false value aborts the run with the label as the exception message. A true value records
    /// "PASS label", so the report lists only the checks that passed, in call order.
    /// </summary>
    private static void RequireData(bool value, string label, ref List<string> report)
    {
        if (!value) throw new InvalidDataException(label);
        report.Add("PASS " + label);
    }
    private void OrganizerGapLoaded(object sender, RoutedEventArgs e) => RefreshOrganizerGapVisibility();
    /// <summary>
    /// The refresh is queued on the dispatcher instead of run inline, so it reads the hover and
    /// focus state after the current event handler has returned.
    /// </summary>
    private void OrganizerGapChanged(object sender, RoutedEventArgs e) => DispatcherQueue.TryEnqueue(RefreshOrganizerGapVisibility);
    /// <summary>
    /// An out-of-range index counts as "no actions". Gap 0 therefore checks only the card after it,
    /// because index - 1 is -1.
    /// </summary>
    private bool HasVisibleActions(int index)
        => index >= 0 && index < pageLayout.Count && organizerCards.TryGetValue(pageLayout[index].Id, out var card) && card.Actions.Opacity > 0;
    /// <summary>
    /// Gap i sits between cards i - 1 and i. Its insert button shows while the gap is hovered
    /// (Tag true) or focused, or while a card beside it shows its actions.
    /// </summary>
    private void RefreshOrganizerGapVisibility()
    {
        for (var index = 0; index < organizerGaps.Count; index++)
        {
            // Single requires each gap panel to hold exactly one Button child.
            var add = organizerGaps[index].Children.OfType<Button>().Single();
            var shown = organizerGaps[index].Tag is true || add.FocusState != FocusState.Unfocused || HasVisibleActions(index - 1) || HasVisibleActions(index);
            add.Opacity = shown ? 1 : 0;
            // Hit testing is switched off together with the opacity, so a hidden insert button
            // cannot be clicked.
            add.IsHitTestVisible = shown;
        }
    }
    internal static void InvokeButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Reads the whole file into memory and returns its SHA-256 as 64 uppercase hex characters.
    /// FileHash below does the same.
    /// </summary>
    internal static string HashFile(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    internal static void PressButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Stack enumeration starts at the top, so snapshot[0] is compared with the top entry. Arrays
    /// match element by element through OrganizerPage equality.
    /// </summary>
    internal static bool StackMatches(Stack<OrganizerPage[]> stack, OrganizerPage[][] snapshot)
        => stack.Count == snapshot.Length && stack.Zip(snapshot).All(pair => pair.First.AsSpan().SequenceEqual(pair.Second));
    internal static void RestoreStack(Stack<OrganizerPage[]> stack, OrganizerPage[][] snapshot)
    {
        stack.Clear();
        // Pushing in reverse leaves snapshot[0] on top. For [A, B, C] the pushes are C, B, A,
        // which is the order StackMatches expects.
        foreach (var pages in Enumerable.Reverse(snapshot)) stack.Push(pages);
    }
    internal static void ClickButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    internal static string FileHash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    internal static Button NamedButton(string name, string label)
    {
        var button = new Button { Name = name };
        button.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 16, FontWeight = FontWeights.SemiBold };
        button.MinHeight = 52; button.MinWidth = 44;
        button.Padding = new Thickness(16, 12, 16, 12); button.CornerRadius = new CornerRadius(8);
        button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.UseSystemFocusVisuals = true; button.IsTabStop = true;
        return button;
    }
    /// <summary>
    /// The status is refreshed whenever the window gains activation, so it reflects changes made
    /// while the window was in the background. It is skipped while a default setup is in progress
    /// or the text block is absent or not loaded.
    /// </summary>
    private void RefreshPdfDefaultStatus(object sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState != WindowActivationState.Deactivated &&
            !configuringPdfDefault && pdfDefaultStatus?.IsLoaded == true)
            pdfDefaultStatus.Text = PdfAssociation.Status();
    }
    private void AddEditorProperty(string label, params string[] values)
    {
        // The first value starts selected, and the label doubles as the automation name so the box
        // can be found by that name.
        var box = new ComboBox { Header = label, ItemsSource = values, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 44 };
        AutomationProperties.SetName(box, label); editorProperties.Children.Add(box);
    }
    /// <summary>
    /// These property buttons are added disabled.
    /// </summary>
    private void AddEditorPropertyButton(string label, string icon) { var button = HistoryButton(icon, label, true, false); button.MinHeight = 44; button.IsEnabled = false; editorProperties.Children.Add(button); }
    /// <summary>
    /// Same pass-or-throw pattern as RequireData, but it throws InvalidOperationException.
    /// RequireCondition below is identical.
    /// </summary>
    private static void RequireState(bool value, string name, ref List<string> report) { if (!value) throw new InvalidOperationException(name); report.Add("PASS " + name); }
    private static void RequireCondition(bool ok, string name, ref List<string> report) { if (!ok) throw new InvalidOperationException(name); report.Add("PASS " + name); }
    internal static void TapButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Checks up to 100 times with 100 ms between checks, about 10 seconds in total. Returns true
    /// at the first success, even on the first check, and false after the 100th failed check.
    /// </summary>
    internal static async Task<bool> WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            if (condition()) return true;
            await Task.Delay(100);
        }
        return false;
    }
    /// <summary>
    /// Converts device pixels to device-independent pixels at 96 per inch. For example, 300 pixels
    /// at 192 DPI gives 150.
    /// </summary>
    private static double ToDipX(double value, PrintDevice.Bounds bounds) => value * 96.0 / bounds.DpiX;
    private static double ToDipY(double value, PrintDevice.Bounds bounds) => value * 96.0 / bounds.DpiY;
    internal static void InvokeNamedButton(string name, DependencyObject parent)
    {
        // Matches on the automation name rather than on Name. First throws if no button matches
        // and picks the earliest one when several do.
        var button = Descendants(parent).OfType<Button>().First(b => AutomationProperties.GetName(b) == name);
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    }
    internal static void ActivateButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    private static void AddSection(string title, string[] items, Panel content)
    {
        // An empty list adds nothing, not even the heading.
        if (items.Length == 0) return;
        content.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var item in items) content.Children.Add(Copy("• " + item, 14));
    }
    internal static void InvokeMergeDialogButton(ContentDialog dialog, string name)
    {
        // When the custom merge-close buttons are present, the standard ContentDialog button names
        // are mapped to them. For example, "PrimaryButton" becomes "MergeCloseSave". Any other
        // name passes through unchanged.
        if (Descendants(dialog).OfType<Button>().Any(b => b.Name == "MergeCloseReturn"))
            name = name switch { "PrimaryButton" => "MergeCloseSave", "SecondaryButton" => "MergeCloseDiscard", "CloseButton" => "MergeCloseReturn", _ => name };
        var button = Descendants(dialog).OfType<Button>().Single(b => b.Name == name);
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    }
    /// <summary>
    /// Returns every button under root whose automation name equals label. The result may be empty.
    /// </summary>
    private Button[] ButtonsNamed(string label) => Descendants(root).OfType<Button>().Where(b => AutomationProperties.GetName(b) == label).ToArray();
    internal static void TriggerButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    private async Task ShowSyntheticSavedResult(string[] paths)
    {
        ShowUnifiedResult(paths, "Synthetic saved result", ShowHome, null, null, null);
        // Forcing layout and then waiting 800 ms gives the result view time to render before the
        // caller inspects it.
        root.UpdateLayout(); await Task.Delay(800);
    }
    internal static void PushButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Maps the element's own rectangle into the coordinate space of relative.
    /// </summary>
    internal static Rect BoundsIn(FrameworkElement element, UIElement relative)
        => element.TransformToVisual(relative).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
    private static void WriteZipEntry(string name, string value, ZipArchive zip)
    {
        // Disposing the writer flushes it and closes the entry stream, which must happen before
        // another entry is opened in the same archive.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(value);
    }
    internal Button ActionButton(string label, Action action, string? accessibleLabel = null, bool primary = false)
    {
        var b = new Button { Content = label, MinHeight = 44, Padding = new Thickness(18, 10, 18, 10), CornerRadius = new CornerRadius(7) };
        // The accessible name falls back to the visible label.
        AutomationProperties.SetName(b, accessibleLabel ?? label);
        // The ordinal comparison is case-sensitive. Only labels beginning exactly with "Cetak" get
        // the glyph-plus-text content.
        if (label.StartsWith("Cetak", StringComparison.Ordinal))
            b.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new FontIcon { Glyph = "\uE749", FontSize = 18 }, new TextBlock { Text = label } } };
        if (primary) { b.Background = Brush(23, 104, 212); b.Foreground = Brush(255, 255, 255); }
        b.Click += (_, _) => action();
        // Every action button is tracked in editable.
        editable.Add(b);
        return b;
    }
    internal static void FireButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    internal static void RunButton(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    internal static async Task<bool> WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            if (condition()) return true;
            await Task.Delay(100);
        }
        return false;
    }
    internal static bool IsShown(FrameworkElement node)
    {
        // Walks up from the node through its ancestors. A collapsed element anywhere on that path
        // hides the node.
        for (DependencyObject? current = node; current != null; current = VisualTreeHelper.GetParent(current))
            if (current is UIElement element && element.Visibility == Visibility.Collapsed) return false;
        // The node must also be loaded and have a non-zero size. An element with opacity 0 still
        // counts as shown.
        return node.IsLoaded && node.ActualWidth > 0 && node.ActualHeight > 0;
    }
    /// <summary>
    /// Builds an amber bordered banner with wrapping dark-amber text.
    /// </summary>
    internal static Border WarningBanner(string text) => new()
    {
        Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(8),
        Background = Brush(255, 247, 229), BorderBrush = Brush(245, 215, 153), BorderThickness = new Thickness(1),
        Child = new TextBlock { Text = text, FontSize = 13, Foreground = Brush(139, 82, 0), TextWrapping = TextWrapping.Wrap }
    };
    private static void AddCapabilityRow(string glyph, string title, string detail, FrameworkElement action, bool available, Panel rows)
    {
        // Uses three columns: a 40-pixel icon, a star-sized label and an auto-sized action.
        var row = new Grid { Padding = new Thickness(18, 16, 18, 16), ColumnSpacing = 16, RowSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The available flag picks blue tones for the icon, and grey tones when the capability is
        // unavailable.
        row.Children.Add(new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8), Background = available ? Brush(237, 244, 255) : Brush(242, 244, 247), VerticalAlignment = VerticalAlignment.Center, Child = new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 23, Foreground = available ? Brush(23, 104, 212) : Brush(112, 125, 146) } });
        var label = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        label.Children.Add(Copy(detail, 13)); Grid.SetColumn(label, 1); row.Children.Add(label);
        action.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(action, 2); row.Children.Add(action);
        // Below 620 pixels of width, the label spans columns 1 and 2 and the action drops to row 1
        // in column 1, aligned left. At 500 pixels the row is compact. At 700 pixels the action
        // stays right-aligned in column 2.
        row.SizeChanged += (_, _) => { var compact = row.ActualWidth < 620; Grid.SetColumnSpan(label, compact ? 2 : 1); Grid.SetColumn(action, compact ? 1 : 2); Grid.SetRow(action, compact ? 1 : 0); action.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right; };
        rows.Children.Add(row);
    }
}
