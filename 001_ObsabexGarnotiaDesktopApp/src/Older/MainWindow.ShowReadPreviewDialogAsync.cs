// Older copy of ShowReadPreviewDialogAsync; ShowReadPreviewAsync (MainWindow.ReadPreviewAndJpgSelfTestMode.cs) is the one built.
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Storage.Pickers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using Obsabex.Garnotia.LocalPdf;
using WinRT.Interop;
using Windows.System;
using Windows.UI.Core;
using Windows.Storage;
using Windows.Data.Pdf;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Not marked async: it returns the ShowAsync task, so a caller that awaits it resumes only
    /// when the dialog closes.
    /// </summary>
    Task ShowReadPreviewDialogAsync(string input,PdfDocument? loaded=null,int page=0,string? explanation=null)
    {
        // Authorize receives the absolute form of input with output:false, while the title below
        // uses just the file name of input as given.
        var dialogInput=FilePathAccess.Authorize(Path.GetFullPath(input),output:false);
        // When an audit callback is set, the reader is built with hideInitialFlash and the
        // callback later receives this same view.
        var view=FreshReader(dialogInput,loaded,page,hideInitialFlash:auditReadDialog!=null);
        ContentDialog dialog=new(){XamlRoot=Content.XamlRoot,Title=Path.GetFileName(input),CloseButtonText="Tutup",DefaultButton=ContentDialogButton.Close,MaxWidth=1240,MinWidth=560};
        dialog.Opened+=async(_,_)=>{if(auditReadDialog!=null)await auditReadDialog(view);};
        // In audit mode Loaded does nothing. Otherwise it shows the explanation, hooks
        // ResizeInitialPreview to XamlRoot.Changed, and calls it once right away with null args so
        // the first size applies without waiting for a change.
        dialog.Loaded+=(_,_)=>{if(auditReadDialog!=null)return;if(explanation!=null)MainWindow.Info(root,explanation);Content.XamlRoot.Changed+=ResizeInitialPreview;ResizeInitialPreview(Content.XamlRoot,null!);};
        // Removes the handler that Loaded added and ends this reader, so the reader lives exactly
        // as long as the dialog.
        dialog.Unloaded+=(_,_)=>{Content.XamlRoot.Changed-=ResizeInitialPreview;EndDocumentReader(view);};
        BeginContentDialog(dialog,view.DocumentEphemeral); return dialog.ShowAsync().AsTask();
    }
}
