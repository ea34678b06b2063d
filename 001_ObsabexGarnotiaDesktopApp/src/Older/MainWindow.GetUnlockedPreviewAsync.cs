// Older copy of GetUnlockedPreviewAsync; LoadPagePreviewAsync (MainWindow.ImportFiles.cs) is the one built.
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Obsabex.Garnotia.LocalPdf;
using Windows.Devices.Geolocation;
            using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var page = document.GetPage(pageIndexes[i]);
                using var rendered = new InMemoryRandomAccessStream();
                using var prepared = new InMemoryRandomAccessStream();
            using var pdfPage = document.GetPage((uint)page);
            using var rendered = new InMemoryRandomAccessStream();

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Renders page `page` of sourceQueue[source] as a bitmap 320 pixels wide; any exception gives
    /// null despite the non-null return type.
    /// </summary>
    async Task<ImageSource> GetUnlockedPreviewAsync(int source, int page)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(sourceQueue[source]);
            var properties = await file.GetBasicPropertiesAsync();
            PdfDocument document;
            // The open document is reused only when path, modified time and size all match, so a
            // rewritten file is loaded again.
            if (previewCache is not null && previewCache.Value.File == file.Path && previewCache.Value.Modified == properties.DateModified && previewCache.Value.Size == properties.Size)
                document = previewCache.Value.Document;
            else
            {
                // A stored password for this source index is turned into a string; with none, null
                // is passed.
                document = await PdfDocument.LoadFromFileAsync(file, passwords.TryGetValue(source, out char[]? secret) ? new string(secret) : null);
                // The previously cached document is disposed before it is replaced; the
                // ReferenceEquals check keeps the new document from being disposed.
                if (previewCache is not null && !ReferenceEquals(previewCache.Value.Document, document)) previewCache.Value.Document.Dispose();
                previewCache = (file.Path, properties.DateModified, properties.Size, document);
            }
            // PdfDocument.GetPage takes a zero-based index.
            using var pdfPage = document.GetPage((uint)page);
            using var rendered = new InMemoryRandomAccessStream();
            // Only the width is set, so the height follows the page's aspect ratio. The opaque
            // white background fills transparent page areas.
            await pdfPage.RenderToStreamAsync(rendered, new PdfPageRenderOptions
            {
                DestinationWidth = 320,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            }).AsTask();
            // Rendering leaves the stream at its end, so it is rewound before the bitmap reads it.
            rendered.Seek(0);
            var bitmap = new BitmapImage(); await bitmap.SetSourceAsync(rendered); return bitmap;
        }
        catch (Exception) { return null!; }
    }
}
