/*
 * Keeps the remove tool's editor elements so they can be put back into the body, and cancels the
 * preview load through the shared token source.
 */
using Microsoft.UI.Xaml;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed class RemoveUi(MainWindow owner, UIElement[] editor, CancellationTokenSource cancellation)
    {
        public void RestoreEditor()
        {
            owner.body.Children.Clear();
            foreach (UIElement element in editor) owner.body.Children.Add(element);
        }
        public void CancelLoad(object _, RoutedEventArgs __) => cancellation.Cancel();
        public void UpdateSummary()
        {
            RestoreEditor();
            owner.UpdateRemoveSummary();
        }
    }
}
