// Older copy of PasteSourceAsync; PasteFiles (MainWindow.SourcePasteAndPick.cs) is the one built.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async Task PasteSourceAsync()
    {
        var content = Clipboard.GetContent();
        // Without storage items on the clipboard, an error is shown and nothing is added.
        if (!content.Contains(StandardDataFormats.StorageItems))
        {
            ShowError("Clipboard tidak berisi file. Salin file di File Explorer, lalu klik Tempel file atau tekan Ctrl+V.");
            return;
        }
        // Only files whose extension is .pdf, ignoring case, are added, one at a time; folders and
        // other files are skipped without a message.
        foreach (var item in await content.GetStorageItemsAsync())
            if (item is StorageFile file && file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) AddSelectedFile(file.Path);
    }
}
