// Older copy of OpenResult (the open-result button handler of the constructor in MainWindow.ConstructorAndSessionFields.cs); OpenResult (MainWindow.ZoomController.cs) is the one built.
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Each click goes through ReportControlFailureAsync under the label "membuka hasil".
    /// </summary>
    private void SubscribeOpenResult()
    {
        openResult.Click += async (_, _) => await ReportControlFailureAsync("membuka hasil", async () =>
        {
            // With no produced files, the click does nothing.
            if (produced.Count == 0) return;
            string path = produced[0];
            // A single result opens where it is. With more than one, the user picks a folder,
            // every result is copied there, the copies are remembered, and the first copy opens.
            if (produced.Count > 1)
            {
                // A desktop picker needs the window handle before it is shown.
                var picker = new FolderPicker(); InitializeWithWindow.Initialize(picker, Hwnd()); picker.FileTypeFilter.Add("*");
                // Guard runs after the picker's await; if the user cancels, folder is null and
                // nothing is copied.
                StorageFolder folder = await picker.PickSingleFolderAsync(); Guard(); if (folder == null) return;
                var original = Path.GetDirectoryName(path) ?? ""; List<string> openedFiles = [];
                foreach (string generated in produced)
                {
                    StorageFile source = await StorageFile.GetFileFromPathAsync(generated);
                    // A name collision gets a unique name, for example "a (2).pdf" when "a.pdf"
                    // exists.
                    StorageFile copy = await source.CopyAsync(folder, source.Name, NameCollisionOption.GenerateUniqueName);
                    openedFiles.Add(copy.Path);
                }
                Remember(openedFiles); path = openedFiles[0];
            }
            // UseShellExecute opens the file in the app associated with its type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        });
    }
}
