// Older copy of ConfirmNotesUpdateAsync; PromptAppUpdateAsync (MainWindow.CloseDocumentAndUpdatePrompts.cs) is the one built.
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
    /// Builds the dialog content, then returns the Confirm task, whose result is the user's choice
    /// between action and "Batal".
    /// </summary>
    Task<bool> ConfirmNotesUpdateAsync(string title,ApplicationVersion.Identity next,ReleaseNotes.Catalog? notes,string action,string explanation)
    {
        // The loop body returns on its first pass.
        while(true)
        {
            // The caller's explanation comes first, then a fixed notice, each made by Copy with
            // 14.
            var content=new StackPanel{Spacing=14};content.Children.Add(Copy(explanation,14));content.Children.Add(Copy("Pembaruan ini tidak mengirim dokumen, data pekerjaan, atau file pribadi. Jika pemasangan dibatalkan atau gagal, GARNOTIA tetap menggunakan versi saat ini.",14));
            // Notes appear only when the catalog exists and its ProductVersion equals the
            // target's; for example, a 2.1 target with 2.0 notes gets the fallback text. The
            // details button lists four categories from Releases[0] and opens that dialog without
            // awaiting it.
            if(notes==null || next.ProductVersion!=notes.ProductVersion)
                content.Children.Add(Copy("Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku.",14));
            else{content.Children.Add(NotesSummary(notes));Button details=new(){Content="Lihat detail perubahan"};AutomationProperties.SetName(details,"Lihat detail perubahan");details.Click+=delegate{InvokeButton(details);var nextContent=new StackPanel{Spacing=16};AddReleaseCategory("Fitur baru",notes.Releases[0].Features,nextContent);AddReleaseCategory("Peningkatan",notes.Releases[0].Improvements,nextContent);AddReleaseCategory("Perbaikan",notes.Releases[0].Fixes,nextContent);AddReleaseCategory("Batasan yang diketahui",notes.Releases[0].Limitations,nextContent);_=ShowNotesDialogAsync("Riwayat versi",nextContent,"Tutup");};content.Children.Add(details);content.Children.Add(Copy("Detail menampilkan catatan rilis terpilih dan batasan yang diketahui. Informasi bawaan lengkap tetap ada di aplikasi.",14));}
            // The message puts the running version and the target version on two lines.
            var task=Confirm(title,"Versi saat ini: "+SafeRunningVersion()+"\nVersi tujuan: "+next.Display,content,action,"Batal");
            return task;
        }
    }
}
