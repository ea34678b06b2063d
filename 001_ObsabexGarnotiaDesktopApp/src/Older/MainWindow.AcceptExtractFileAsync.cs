// Older copy of AcceptExtractFileAsync; AcceptExtractFileAsync (MainWindow.EmptyToolAndExtractWorkspace.cs) is the one built.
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
    private async Task AcceptExtractFileAsync(IEnumerable<IStorageItem> items)
    {
        var candidates = new List<StorageFile>();
        // Any item that is not already a StorageFile is opened again by its path.
        foreach (var item in items) candidates.Add(item as StorageFile ?? await StorageFile.GetFileFromPathAsync(item.Path));
        // Math.Max(1, 1 - files.Count) is 1 for any count (0 files gives Max(1, 1), 2 files gives
        // Max(1, -1)), so at most one PDF is accepted.
        var accepted = candidates.Where(IsPdf).Take(Math.Max(1, 1 - files.Count)).Select(file => file.Path).ToList();
        if (accepted.Count == 0) { ShowError("Pilih atau tarik file PDF."); return; }
        // A null choice cancels. false keeps only the first file and advances splitTicket. true
        // puts the new file ahead of the existing files and drops paths that are duplicates
        // ignoring case.
        var choice = await AskConversionInputAsync(accepted.Count);
        if (choice is null) return;
        if (choice is false) { accepted = accepted.Take(1).ToList(); splitTicket++; }
        if (choice is true) accepted = accepted.Concat(files).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The password box is cleared before the new input is added.
        password.Password = "";
        AddFiles(accepted, choice is true, false);
        // The workspace panel is found by walking up from body: a ScrollViewer, then a Border
        // whose Child is a StackPanel; any other tree throws InvalidCastException.
        BuildExtractWorkspace((StackPanel)((Border)((ScrollViewer)body.Parent).Parent).Child);
        // The ticket is captured before the await, so the lookup afterwards uses the value in
        // force when loading began.
        var loadTicket = splitTicket;
        await LoadExtractSummaryAsync();
        if (choices.TryGetValue(loadTicket, out var loaded)) { pages.Text = $"{extractSource}|{loaded}"; LoadCustomPages(); }
    }
}
