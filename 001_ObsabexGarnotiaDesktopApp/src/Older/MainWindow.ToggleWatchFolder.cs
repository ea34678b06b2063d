// Older copy of ToggleWatchFolder, an uncalled handler of a watch-folder feature no other file has; nothing in the build takes its place.
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Exceptions leaving an async void handler would not come back to the event's raiser. So every
    /// failure of the core task is caught here, recorded under "watch-folder", answered with a
    /// toast about storage access and the Downloads folder, and followed by a RefreshSummary call.
    /// </summary>
    private async void ToggleWatchFolder(object _, RoutedEventArgs e) { try { await ToggleWatchFolderCoreAsync(); } catch (Exception error) { LocalDiagnostics.Record("watch-folder", error); Toast("Fitur belum tersedia. Pastikan akses penyimpanan diizinkan, folder Downloads tersedia, lalu coba lagi."); RefreshSummary(); } }
}
