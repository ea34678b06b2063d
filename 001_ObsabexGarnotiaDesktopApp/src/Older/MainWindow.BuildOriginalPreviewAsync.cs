// Older copy of BuildOriginalPreviewAsync (the live editor's preview of original-text edits); Reload (MainWindow.LiveEditorScrollRenderAndReload.cs) is the one built.
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Obsabex.Garnotia.Licensing;
using Obsabex.Garnotia.Operations;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class LiveEditor
    {
        private async System.Threading.Tasks.Task<bool> BuildOriginalPreviewAsync(Obsabex.Garnotia.LocalPdf.EditorMark[] draft)
        {
            // The name holds a 32-digit GUID without hyphens, so previews never collide in the
            // temp folder.
            var preview = Path.Combine(LicensedAppPaths.Temp, "editor-preview-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                await owner.RunHeavyDocumentTask(() => Obsabex.Garnotia.LocalPdf.EditorEngine.Apply(path!, preview, draft, owner.OfferPlugin));
                // The old preview is deleted only after the new one is written, and the field then
                // owns the new file.
                DeletePreview(originalPreviewFile); originalPreviewFile = preview;
                return true;
            }
            catch (Exception e)
            {
                // On failure the partly written file is deleted and the previous preview is kept.
                // The notice prefers the inner exception's message over the wrapper's.
                DeletePreview(preview);
                notice.Text = e.InnerException?.Message ?? e.Message;
                return false;
            }
        }
    }
}
