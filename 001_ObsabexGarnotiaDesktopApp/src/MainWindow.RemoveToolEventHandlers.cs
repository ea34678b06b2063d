/*
 * Connects keyboard and button events of the remove tool to its async work: pasting a file,
 * reloading the page preview and running the removal.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Security.Credentials;
using Windows.Graphics;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.UI.Core;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async void ExecuteOperation(object _, KeyboardAcceleratorInvokedEventArgs e)
    {
        // The accelerator is left unhandled unless the remove tool is selected, its preview host
        // is loaded and nothing is running. It is also left unhandled when focus is in a text or
        // password box.
        bool focusedInput = selected?.Id != "remove" || sourcePreviewHost?.IsLoaded != true || active != null;
        if (!focusedInput)
        {
            object focused = FocusManager.GetFocusedElement(root.XamlRoot);
            focusedInput = focused is TextBox or PasswordBox;
        }
        if (focusedInput) return;
        e.Handled = true;
        await PasteRemoveFileAsync();
    }

    private async void RefreshRemoveSelection(object _, RoutedEventArgs __) => await LoadRemovePreviewAsync();

    private async void ExecuteRemove(object _, RoutedEventArgs __) => await ExecuteRemoveAsync();
}
