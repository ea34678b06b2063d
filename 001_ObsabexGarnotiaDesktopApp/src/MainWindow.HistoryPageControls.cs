/*
 * Builds the home page's category cards of tools and runs the history page's visibility, row
 * highlighting, preview closing and two-column layout for the main window. BuildCategory turns one
 * group of ToolCard entries into a bordered list of tool buttons, each with either a favorite
 * toggle that persists through SaveLibrary or an inactive label. The history helpers share window
 * fields: the counters historyNavigationGeneration and historyReaderRequest, the one-shot
 * disposeHistoryReader callback, historySelectedPath and the historyShell and historyPreviewFrame
 * elements. CloseHistoryPreview collapses the preview frame before invoking resizeHistory and
 * UpdateHistorySelection, so any layout pass it triggers already sees the preview hidden.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private Border BuildCategory(string group, ToolCard[] tools)
    {
        // The group name must match exactly, and case matters; any group not listed, including a
        // misspelled one, gets the teal fallback accent.
        var accent = group switch { "Organize PDF" => Brush(106, 55, 210), "Optimize PDF" => Brush(20, 125, 63), "Convert to PDF" => Brush(0, 94, 215), "Convert from PDF" => Brush(181, 29, 68), "Edit PDF" => Brush(162, 93, 0), "PDF Security" => Brush(185, 26, 67), _ => Brush(0, 117, 131) };
        var stack = new StackPanel { Spacing = 4 };
        // The header shows the tool count, so a group of five tools reads "Name (5)".
        stack.Children.Add(new Border { Padding = new Thickness(16), Background = Brush(242, 245, 251), Child = new TextBlock { Text = $"{CategoryName(group)} ({tools.Length})", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = accent, TextWrapping = TextWrapping.WrapWholeWords } });
        foreach (var tool in tools)
        {
            // The star column holds the tool button and the auto column holds the favorite toggle
            // or the inactive label, so that part only takes as much width as it needs.
            var row = new Grid { ColumnSpacing = 4, Margin = new Thickness(6, 0, 6, 0) }; row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var content = new Grid { ColumnSpacing = 10 };
            content.ColumnDefinitions.Add(new() { Width = new GridLength(28) }); content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            // The merge and organize tools get icons drawn by MergeBiblo and OrganizerBiblo at 28
            // pixels to fit the fixed first column. Every other tool uses its font glyph, which
            // turns grey when the tool is unavailable.
            content.Children.Add(tool.Id == "merge" ? MergeBiblo(28) : tool.Id == "organize" ? OrganizerBiblo(28) : new FontIcon { Glyph = tool.Glyph, FontSize = 22, FontFamily = new FontFamily("Segoe Fluent Icons"), Foreground = tool.Available ? accent : Brush(103, 116, 135) });
            var label = new TextBlock { Text = CatalogName(tool), FontSize = 14, TextWrapping = TextWrapping.WrapWholeWords, VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(label, 1); content.Children.Add(label);
            var toolButton = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 46, Padding = new Thickness(8), Background = tool.Available ? Brush(255, 255, 255) : Brush(243, 245, 248), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Foreground = tool.Available ? Brush(16, 35, 65) : Brush(94, 107, 128) };
            // The accessible name adds an availability suffix, so screen readers announce the
            // status that sighted users get from the colours and label.
            AutomationProperties.SetName(toolButton, CatalogName(tool) + (tool.Available ? ", aktif fungsi dasar" : ", belum aktif; lihat penjelasan"));
            // Unavailable tools keep their click handler too, so OpenHomeTool is reached for every
            // tool. The foreach variable is captured fresh on each iteration, so each button opens
            // its own tool.
            ToolTipService.SetToolTip(toolButton, tool.Description); toolButton.Click += (_, _) => OpenHomeTool(tool);
            row.Children.Add(toolButton);
            FrameworkElement action;
            if (tool.Available)
            {
                var favorite = new ToggleButton { Content = favorites.Contains(tool.Id) ? "★" : "☆", IsChecked = favorites.Contains(tool.Id), Background = Brush(255, 255, 255), BorderThickness = new Thickness(0), MinWidth = 32, VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(favorite, "Favorit " + CatalogName(tool));
                // IsChecked has already flipped when Click fires, so it is read to decide between
                // adding and removing. The whole library is saved on every toggle before the star
                // glyph is refreshed.
                favorite.Click += (_, _) => { if (favorite.IsChecked == true) favorites.Add(tool.Id); else favorites.Remove(tool.Id); SaveLibrary(); favorite.Content = favorite.IsChecked == true ? "★" : "☆"; };
                action = favorite;
            }
            else action = new TextBlock { Text = "◷ Belum aktif", FontSize = 11, Foreground = Brush(94, 107, 128), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 8, 0) };
            // Both branches end here so the right-hand column always gets exactly one element.
            Grid.SetColumn(action, 1); row.Children.Add(action);
            stack.Children.Add(row);
        }
        return new Border { Child = stack, Padding = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(12), Background = Brush(255, 255, 255), BorderBrush = Brush(222, 228, 238), BorderThickness = new Thickness(1) };
    }

    private void SetHistoryPageVisible(bool visible)
    {
        if (!visible)
        {
            // On leaving the page the counter is bumped, so its value no longer matches any
            // generation captured earlier.
            pdfReader?.Deactivate();
            historyNavigationGeneration++;
            disposeHistoryReader?.Invoke();
            // The callback is cleared after one call so a later hide or CloseHistoryPreview does
            // not run it again.
            disposeHistoryReader = null;
        }
        historyPage.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The history entry is found by its automation name, so renaming that button's accessible
        // name would stop the highlight from moving.
        if (visible) foreach (var b in navigation)
            {
                b.Background = AutomationProperties.GetName(b) == "Riwayat" ? Brush(23, 104, 212) : Brush(7, 29, 61);
            }
        // These elements are null-checked because they may not have been built yet.
        if (standardPageScroll is not null) standardPageScroll.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        if (standardPageHeader is not null) standardPageHeader.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private static TextBlock HistoryText(string text, double size = 13, bool strong = false, bool muted = false) => new() { Text = text, FontSize = size, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal, Foreground = muted ? Brush(82, 100, 123) : Brush(23, 43, 70), TextWrapping = TextWrapping.WrapWholeWords, VerticalAlignment = VerticalAlignment.Center };
    private static Image HistoryIcon(string name, double size = 18) => new() { Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "History", name + ".svg"))), Width = size, Height = size, IsHitTestVisible = false };
    private static Button HistoryButton(string icon, string label, bool text = false, bool primary = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(HistoryIcon(primary && icon == "plus" ? "plus-white" : icon));
        if (text) content.Children.Add(new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Padding = new Thickness(text ? 12 : 8, 8, text ? 12 : 8, 8), MinWidth = 36, MinHeight = 36, Background = primary ? Brush(8, 102, 232) : Brush(255, 255, 255), Foreground = primary ? Brush(255, 255, 255) : Brush(23, 43, 70), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, label); ToolTipService.SetToolTip(button, label); return button;
    }
    private static Grid HistoryColumns()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(70), new GridLength(85), new GridLength(130), new GridLength(36) }) grid.ColumnDefinitions.Add(new() { Width = width });
        return grid;
    }
    /// <summary>
    /// A file of 1048576 bytes or more shows in MB, anything smaller in KB, and the id-ID culture
    /// uses a comma as the decimal mark. For example, 1572864 bytes gives "1,5 MB" and 512 bytes
    /// gives "0,5 KB".
    /// </summary>
    private static string HistoryFileSize(long length) => length >= 1048576 ? (length / 1048576.0).ToString("0.#", CultureInfo.GetCultureInfo("id-ID")) + " MB" : (length / 1024d).ToString("0.#", CultureInfo.GetCultureInfo("id-ID")) + " KB";

    private void SetHistoryNotice(string text)
    {
        if (historyNotice is null) return;
        historyNotice.Text = text;
        // An empty or null text hides the notice instead of leaving a blank bar.
        historyNotice.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CloseHistoryPreview()
    {
        // The request counter is bumped first, so its value differs from any captured before this
        // close.
        historyReaderRequest++;
        disposeHistoryReader?.Invoke();
        disposeHistoryReader = null;
        historyPreview?.Children.Clear();
        if (historyPreviewFrame is not null) historyPreviewFrame.Visibility = Visibility.Collapsed;
        historyExpanded = false;
        // Clearing the selected path makes UpdateHistorySelection below unhighlight every row.
        historySelectedPath = null;
        resizeHistory?.Invoke();
        UpdateHistorySelection();
    }

    private void UpdateHistorySelection()
    {
        foreach (var row in historyRows)
        {
            // The path comparison ignores case, in line with Windows file paths.
            var selected = string.Equals(row.Path, historySelectedPath, StringComparison.OrdinalIgnoreCase);
            row.Frame.Background = selected ? Brush(232, 242, 255) : Brush(255, 255, 255);
            row.Frame.BorderBrush = selected ? Brush(8, 102, 232) : Brush(235, 239, 245);
            // A selected row gets a 3-pixel left accent bar. In details view the other rows get
            // only a bottom divider, and in tile view a full 1-pixel border.
            row.Frame.BorderThickness = selected ? new(3, 0, 0, 0) : historyDetails ? new(0, 0, 0, 1) : new(1);
        }
    }

    private void ResizeHistoryPanels()
    {
        // This does nothing until the shell, library and preview frame all exist.
        if (historyShell is null || historyLibrary is null || historyPreviewFrame is null) return;
        var preview = historyPreviewFrame.Visibility == Visibility.Visible;
        // The library is hidden only while a preview shows and either the user asked for the
        // expanded view or the shell is under 650 pixels wide.
        var expanded = preview && (historyExpanded || historyShell.ActualWidth < 650);
        historyLibrary.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        // With a preview showing, the library takes 36% of the width, clamped to 300–460. For
        // example, 1000 gives 360, 700 gives 252 raised to 300, and 1500 gives 540 lowered to 460.
        historyShell.ColumnDefinitions[0].Width = expanded ? new GridLength(0) : preview ? new GridLength(Math.Clamp(historyShell.ActualWidth * .36, 300, 460)) : new GridLength(1, GridUnitType.Star);
        historyShell.ColumnDefinitions[1].Width = preview ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }
}
