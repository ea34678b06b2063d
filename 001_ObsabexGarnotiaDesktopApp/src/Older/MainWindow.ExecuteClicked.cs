// Older copy of ExecuteClicked (the run button handler of the constructor in MainWindow.ConstructorAndSessionFields.cs); ExecuteClicked (MainWindow.ZoomController.cs) is the one built.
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
    /// Each run click goes through ReportControlFailureAsync under the label "jalankan tindakan".
    /// </summary>
    private void SubscribeRun()
    {
        run.Click += async (_, _) => await ReportControlFailureAsync("jalankan tindakan", async () =>
        {
            if (selected == null) return;
            // Splitting wins when there is more than one split group or the tool is split-csv.
            // splitCancel stays enabled for the whole split, and the finally block disables it
            // again unless the window has closed.
            if (splitGroups.Length > 1 || selected.Id == "split-csv")
            {
                splitCancel.IsEnabled = true; ClearPreviousResult("Menyimpan hasil…");
                try { await Split(); } finally { if (!closed) splitCancel.IsEnabled = false; }
                return;
            }
            // The first matching case wins, in this order: remaining batch, removal, compression
            // batch over a copy of files, extraction, compression level, then a plain Run. For
            // example, a non-empty removeSelection with compressionLevel set leads to Remove.
            if (remainingFiles != null) await RunBatch(selected, remainingFiles);
            else if (removeSelection.Count > 0) await Remove();
            else if (compressionBatch != null) await RunBatch(selected, [.. files]);
            else if (extractSelection.Count > 0) await ExtractSelectedPages();
            else if (compressionLevel != null) await CompressSelected();
            else await Run(selected);
        });
    }
}
