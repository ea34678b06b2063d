/*
 * Feeds files into the organizer the way a drop on the tray would. Each path is resolved to a
 * StorageFile one at a time in the given order. The files are packed into a DataPackage, and the
 * storage items read back from its view go to AcceptOrganizerFilesAsync. The method then waits for
 * the UI to settle.
 */
#nullable enable
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Data.Json;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Input;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async Task DropPagesOnTrayAsync(string[] paths)
    {
        var items = new List<IStorageItem>();
        foreach (string path in paths) items.Add(await StorageFile.GetFileFromPathAsync(path));
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetStorageItems(items);
        await AcceptOrganizerFilesAsync(await package.GetView().GetStorageItemsAsync());
        await SettleAsync();
    }
};
