// Older copy of AcceptEmptyInputsAsync; AcceptEmptyInputsAsync (MainWindow.DroppedItemsAcceptance.cs) is the one built.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private async Task AcceptEmptyInputsAsync(IEnumerable<IStorageItem> items)
    {
        // With no tool selected, the dropped items are ignored.
        if (selected is null) return;
        var imageInputs = items.OfType<StorageFile>().Where(file => IsImage(file.Name)).ToList();
        // An image batch needs the "images" tool and every item to be a file with an image name;
        // for example, three PNGs plus one PDF give 3 against 4, so the items go to
        // AcceptInputsAsync instead.
        bool imageBatch = selected.Id == "images" && imageInputs.Count == items.Count();
        // Navigation comes before either branch adds inputs.
        NavigateToTool(selected, false);
        if (imageBatch) AddFiles(imageInputs.Select(file => file.Path), true, true);
        else await AcceptInputsAsync(items, true);
    }
}
