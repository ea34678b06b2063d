/*
 * Validates single-file drops for the "remove" and "word-pdf" tools and imports files chosen on
 * the home screen into the organizer. Both drop handlers accept exactly one local file under 100
 * MiB, put its path as the only entry in the shared files list, and report problems through
 * status. Each handler checks active and selected again after its await, because the user may
 * start a job or switch tools while the file properties load. The import walks the chosen paths
 * and hands the ones it can open to AcceptOrganizerFilesAsync.
 */
using System.IO.Pipes;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using System.Collections;
using System.IO.Compression;
using System;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Globalization.NumberFormatting;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Pickers.Provider;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Input.Inking;
using Windows.UI.Input.Inking.Analysis;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Text.Core;
using Windows.UI.ViewManagement;
using Windows.UI.WebUI;
using Windows.Web.Http;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Taking two items is enough to tell one drop from many. The "\\" prefix check rejects UNC
    /// network paths, and 104857600 bytes is 100 × 1024 × 1024. A new drop clears any password
    /// typed for the previous PDF.
    /// </summary>
    private async Task AcceptRemoveDropAsync(IEnumerable<IStorageItem> items){if(active!=null||selected?.Id!="remove")return;var picked=items.Take(2).ToArray();StorageFile? file=picked.Length==1?picked[0] as StorageFile:null;if(file==null||!file.FileType.Equals(".pdf",StringComparison.OrdinalIgnoreCase)||string.IsNullOrEmpty(file.Path)||file.Path.StartsWith("\\\\",StringComparison.Ordinal)){status.Text="Pilih satu file PDF lokal.";return;}var info=await file.GetBasicPropertiesAsync();if(info.Size>104857600){status.Text="PDF dibatasi 100 MB.";return;}if(active!=null||selected?.Id!="remove")return;password.Password="";files.Clear();files.Add(file.Path);}
    /// <summary>
    /// The size is read only after WordPdfClient.IsLocalPlainPath accepts the path. Both checks
    /// lead to the same status message. On success, RefreshWordSource updates the view from the new
    /// files entry.
    /// </summary>
    private async Task AcceptWordDropAsync(IEnumerable<IStorageItem> items){if(active!=null||selected?.Id!="word-pdf")return;var picked=items.Take(2).ToArray();StorageFile? file=picked.Length==1?picked[0] as StorageFile:null;if(file==null||!file.FileType.Equals(".docx",StringComparison.OrdinalIgnoreCase)||string.IsNullOrEmpty(file.Path)){status.Text="Pilih tepat satu DOCX lokal. DOC/DOCM belum didukung.";return;}bool rejected=!WordPdfClient.IsLocalPlainPath(file.Path);if(!rejected){var info=await file.GetBasicPropertiesAsync();if(active!=null||selected?.Id!="word-pdf")return;rejected=info.Size>104857600;}if(rejected){status.Text="Gunakan DOCX lokal maksimal 100 MB tanpa tautan file atau folder jaringan.";return;}files.Clear();files.Add(file.Path);RefreshWordSource();status.Text="DOCX dipilih. Struktur aman diperiksa sebelum Word dibuka.";}
    /// <summary>
    /// Paths keep homeFiles order, and those already in organizerSources are skipped, ignoring
    /// case. A path that fails to open sets status and the loop continues, so the remaining files
    /// are still imported.
    /// </summary>
    private async Task ImportChosenFilesAsync(){if(importing||active!=null)return;var n=new List<IStorageItem>();var src=homeFiles.Where(chosenFiles.Contains).ToArray();for(int i=0;i<src.Length;i++){var path=src[i];if(organizerSources.Contains(path,StringComparer.OrdinalIgnoreCase))continue;try{n.Add(await StorageFile.GetFileFromPathAsync(path));}catch(Exception){status.Text="Sebagian sumber tidak tersedia.";}}if(n.Count>0)await AcceptOrganizerFilesAsync(n);}
}
