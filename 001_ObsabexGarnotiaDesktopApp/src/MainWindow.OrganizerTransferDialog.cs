/*
 * Builds and shows the organizer transfer dialog, a ContentDialog holding a picture, a summary and
 * buttons named Primary and Secondary. The caller gets the answer from view.Result. The dialog
 * intercepts Enter and Escape and waits until every such key is released before it hides. Its
 * layout changes with the window size while it is open. The audit method holds helpers that find
 * the open dialog among the XamlRoot popups and press its buttons by name.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private void AuditTransferDialog(string output)
    {
        List<string> report = new();
        // audit.txt is rewritten after every entry, so a failing label is on disk before the
        // exception is thrown.
        void Check(bool ok, string label) { report.Add((ok ? "PASS " : "FAIL ") + label); File.WriteAllLines(Path.Combine(output, "audit.txt"), report); if (!ok) throw new InvalidOperationException(label); }
        async Task Settle() { root.UpdateLayout(); await Task.Delay(200); root.UpdateLayout(); }
        // Polls up to 100 times at 25 ms intervals, checking each open popup child and its
        // descendants for a ContentDialog.
        async Task<ContentDialog> WaitDialog() {
            for (int i = 0; i < 100; i++) {
                ContentDialog? dialog = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(p => Descendants(p.Child).Prepend(p.Child)).OfType<ContentDialog>().FirstOrDefault();
                if (dialog != null) { await Settle(); return dialog; }
                await Task.Delay(25);
            }
            throw new InvalidOperationException("Transfer popup did not open");
        }
        // Single expects exactly one button with the given name, such as "Primary" or "Secondary"
        // as named in ShowOrganizerTransferDialogAsync.
        async Task Action(string name) { ContentDialog dialog = await WaitDialog(); InvokeButton(Descendants(dialog).OfType<Button>().Single(b => b.Name == name)); }

        File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
    }

    private async Task<ContentDialogResult> ShowOrganizerTransferDialogAsync(OrganizerTransferDialogView view)
    {
        // Text color follows the root theme: white when dark, otherwise a fixed opaque color.
        SolidColorBrush foreground = new(root.ActualTheme == ElementTheme.Dark ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(255, 11, 31, 63));
        // closing, heldReturnKeys and returnRequested are shared by TryClose and both key
        // handlers.
        bool closing = false;
        HashSet<VirtualKey> heldReturnKeys = new();
        bool returnRequested = false;
        TextBlock Text(string value, double size, bool bold = false) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = foreground, FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal };
        StackPanel content = new() { Spacing = 12 };
        ScrollViewer scroll = new() { Content = content };
        Image biblo = new() { Stretch = Stretch.Uniform };
        Button replace = new() { Name = "Primary", Content = view.ReplacementAction, HorizontalAlignment = HorizontalAlignment.Stretch };
        Button back = new() { Name = "Secondary", Content = view.BackText, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid actions = new() { ColumnSpacing = 8, RowSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.Children.Add(replace);
        actions.Children.Add(back);
        content.Children.Add(biblo);
        content.Children.Add(Text(view.Summary, 14));
        content.Children.Add(actions);
        ContentDialog dialog = new() {
            Title = view.Title,
            Content = scroll,
            RequestedTheme = root.ActualTheme,
            XamlRoot = root.XamlRoot,
        };
        // While Enter or Escape is held, a close only sets returnRequested, and the later key-up
        // closes with None. Otherwise the result is stored in view.Result before Hide, so the
        // awaited ShowAsync call returns and the method returns that stored value.
        void TryClose(ContentDialogResult result) {
            if (closing) return;
            if (heldReturnKeys.Count > 0) {
                returnRequested = true;
            } else {
                closing = true;
                view.Result = result;
                dialog.Hide();
            }
        }
        // Marking the key handled in the preview phase keeps the dialog's own Enter and Escape
        // handling from acting on it.
        void HandleReturnKeyDown(object sender, KeyRoutedEventArgs e) {
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Escape)) return;
            e.Handled = true;
            heldReturnKeys.Add(e.Key);
            returnRequested = true;
        }
        void HandleReturnKeyUp(object sender, KeyRoutedEventArgs e) {
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Escape)) return;
            e.Handled = true;
            heldReturnKeys.Remove(e.Key);
            // Closes only when the last held Enter or Escape is released and a request is pending.
            if (!returnRequested || heldReturnKeys.Count > 0) return;
            DispatcherQueue.TryEnqueue(() => {
                // Re-checks on the dispatcher in case another key went down before the queued work
                // ran.
                if (heldReturnKeys.Count == 0) TryClose(ContentDialogResult.None);
            });
        }
        void UpdateSize() {
            // Width is the root width minus 96, capped at 680 and at least 80. A root 800 wide
            // gives 680 and one 500 wide gives 404, so windows narrower than 656 use the narrow
            // layout.
            content.MaxWidth = Math.Max(80, Math.Min(680, root.ActualWidth - 96));
            scroll.MaxHeight = Math.Max(60, root.ActualHeight - 96);
            dialog.Resources["ContentDialogMinWidth"] = Math.Min(280, content.MaxWidth);
            dialog.Resources["ContentDialogMaxWidth"] = content.MaxWidth + 48;
            dialog.Resources["ContentDialogMaxHeight"] = Math.Max(100, root.ActualHeight - 32);
            bool narrow = content.MaxWidth < 560;
            // Narrow: an 80-pixel picture with the buttons stacked across both columns. Wide: a
            // 112-pixel picture with the buttons side by side.
            biblo.Width = biblo.Height = narrow ? 80 : 112;
            Grid.SetColumnSpan(replace, narrow ? 2 : 1);
            Grid.SetColumnSpan(back, narrow ? 2 : 1);
            Grid.SetColumn(back, narrow ? 0 : 1);
            Grid.SetRow(back, narrow ? 1 : 0);
        }
        void HandleRootSizeChanged(object sender, SizeChangedEventArgs e) => UpdateSize();
        replace.Click += (_, _) => TryClose(ContentDialogResult.Primary);
        back.Click += (_, _) => TryClose(ContentDialogResult.None);
        dialog.PreviewKeyDown += HandleReturnKeyDown;
        dialog.PreviewKeyUp += HandleReturnKeyUp;
        // Resizing is tracked only while the dialog is open, and focus starts on the back button.
        dialog.Opened += (_, _) => { root.SizeChanged += HandleRootSizeChanged; UpdateSize(); back.Focus(FocusState.Programmatic); };
        dialog.Closed += (_, _) => root.SizeChanged -= HandleRootSizeChanged;
        await dialog.ShowAsync();
        return view.Result;
    }
};
