/*
 * Backs one page tile of the remove tool. The tile renders its page preview once, toggles its page
 * number in the window's removal selection, and shows its mark on hover, focus or selection.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed class RemovePageTile(MainWindow owner, string path, string? previewPassword, int number, Image picture, TextBlock info, TextBlock mark, ToggleButton tile)
    {
        private bool rendered;

        public async void Render(object _, RoutedEventArgs __)
        {
            if (rendered) return;
            // Set before the await so a second event during rendering does not start another
            // render. The 1-based page number becomes a 0-based index.
            rendered = true;
            await RenderPreviewAsync(path, (uint)(number - 1), picture, info, 400, previewPassword, null);
        }

        public void ToggleSelection(object _, RoutedEventArgs __)
        {
            if (owner.active != null || owner.removeLoading) return;
            // Add returning false means the page was already selected, so it is removed instead,
            // which makes each click a toggle.
            if (!owner.removeSelection.Add(number)) owner.removeSelection.Remove(number);
            owner.SyncRemoveSelection();
        }

        public void ShowMark(bool show) => mark.Visibility = show || owner.removeSelection.Contains(number) ? Visibility.Visible : Visibility.Collapsed;

        public void OnPointerEntered(object _, PointerRoutedEventArgs __) => ShowMark(true);

        /// <summary>
        /// The mark stays shown after the pointer leaves while the tile still has focus.
        /// </summary>
        public void OnPointerExited(object _, PointerRoutedEventArgs __) => ShowMark(tile.FocusState != FocusState.Unfocused);

        public void OnGotFocus(object _, RoutedEventArgs __) => ShowMark(true);

        public void OnLostFocus(object _, RoutedEventArgs __) => ShowMark(false);
    }
}
