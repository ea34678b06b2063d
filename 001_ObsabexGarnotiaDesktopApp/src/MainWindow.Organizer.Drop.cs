/*
 * Sets up the PDF organizer tool inside the main window by recording the output controls' current
 * layout values and wiring the favorite toggle, file drag-and-drop and page-height fitting. It
 * returns four actions to its caller. Dropped files and files chosen in the picker both go through
 * AcceptOrganizerFilesAsync. DragOver offers a copy only while the window is idle. Restore writes
 * back exactly the values captured at the start of PrepareOrganizerTool and then calls the
 * supplied restoreSaveStyle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    // The organizer borrows the output controls; the returned actions put them back and drive the tool.
    (Action Restore, Action Pick, Action Collapse, Action Expand) PrepareOrganizerTool(ToggleButton favorite, FrameworkElement dropArea, Action restoreSaveStyle)
    {
        // These values are captured before any caller changes the controls, and Restore puts
        // exactly these back.
        object oldHeader = outputName.Header;
        double oldNameHeight = outputName.MinHeight;
        double oldSpacing = toolOptions.Spacing;
        double oldRunHeight = run.MinHeight;
        HorizontalAlignment oldRunAlignment = run.HorizontalAlignment;

        favorite.Click += (_, _) =>
        {
            // The favorites set is keyed by "organize" and is persisted at once through
            // SaveLibrary on every toggle.
            if (favorite.IsChecked == true) favorites.Add("organize");
            else favorites.Remove("organize");
            SaveLibrary();
        };

        dropArea.AllowDrop = true;
        dropArea.DragOver += (_, e) =>
        {
            // A copy is offered only when nothing is active, no import runs, organizerHeld is null
            // and the data carries storage items; otherwise the drop is refused.
            e.AcceptedOperation = active == null && !importing && organizerHeld == null && e.DataView.Contains(StandardDataFormats.StorageItems)
                ? DataPackageOperation.Copy
                : DataPackageOperation.None;
            e.Handled = true;
        };
        dropArea.Drop += async (_, e) =>
        {
            // Drops already handled elsewhere, or carrying no storage items, are skipped so the
            // same files are not added twice.
            if (e.Handled || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.Handled = true;
            // The deferral keeps the drag data usable across the awaits. The finally block
            // completes it even when reading or adding fails, and a failure only sets the status
            // text.
            var deferral = e.GetDeferral();
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                await AcceptOrganizerFilesAsync(items);
            }
            catch (Exception) { status.Text = "File tidak dapat ditambahkan."; }
            finally { deferral.Complete(); }
        };

        void FitPage()
        {
            // This leaves 350 units for the surrounding UI and assumes 800 when the scroll viewer
            // is absent. For example, a height of 900 gives 550; 500 gives 150, which the clamp
            // raises to 280; 1200 gives 850, which is capped at 650.
            double available = (standardPageScroll?.ActualHeight ?? 800d) - 350d;
            pageGrid.MaxHeight = Math.Clamp(available, 280d, 650d);
        }

        void ResizePage(object sender, SizeChangedEventArgs e) => FitPage();

        dropArea.Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a single subscription if Loaded fires
            // more than once.
            root.SizeChanged -= ResizePage;
            root.SizeChanged += ResizePage;
            FitPage();
        };
        dropArea.Unloaded += (_, _) => root.SizeChanged -= ResizePage;

        // The tuple order is Restore, Pick, Collapse, Expand, and Collapse and Expand call
        // RestoreLayout with false and true.
        return (
            () =>
            {
                outputName.Header = oldHeader;
                outputName.MinHeight = oldNameHeight;
                toolOptions.Spacing = oldSpacing;
                run.MinHeight = oldRunHeight;
                run.HorizontalAlignment = oldRunAlignment;
                restoreSaveStyle();
            },
            async () => await PickOrganizerAsync(),
            () => RestoreLayout(false),
            () => RestoreLayout(true));
    }

    /// <summary>
    /// Picks PDFs and adds them to the organizer through the same path as a drop.
    /// </summary>
    private async Task PickOrganizerAsync()
    {
        // The method returns quietly while an operation is active or an import is running.
        if (active != null || importing) return;
        try
        {
            FileOpenPicker picker = new();
            // A desktop WinUI picker needs the window handle before it is shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".pdf");
            var picked = await picker.PickMultipleFilesAsync();
            // Cancelling the picker yields an empty list, so nothing is added.
            if (picked.Count > 0) await AcceptOrganizerFilesAsync(picked);
        }
        catch (Exception) { status.Text = "Pemilih file tidak dapat dibuka."; }
    }
}
