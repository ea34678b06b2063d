/*
 * Builds the main window's event handlers and small layout pieces, and holds a nested helper for a
 * layout self-test. Each handler closes over its arguments, so paths, page numbers and controls
 * are fixed when the handler is made. Shared window state, such as the extract selection and the
 * favorites, is read only when the click happens. The self-test helper settles layout, presses
 * buttons through UI Automation, checks element bounds, and writes PNG captures and PASS lines
 * into one shared report list.
 */
namespace Obsabex.Garnotia.Desktop.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Being async void, callers cannot await this method; it only starts the folder pick.
    /// </summary>
    private async void PickHomeFolder()
    {
        await PickFolderAsync();
    }

    /// <summary>
    /// Page numbers are 1-based, while the renderer takes a 0-based index, so page 1 renders index
    /// 0 at size 240.
    /// </summary>
    private RoutedEventHandler PreviewPageHandler(string path, string previewPassword, int number, Image picture, TextBlock info)
        => async (_, e) => await RenderPreviewAsync(path, (uint)(number - 1), picture, info, 240u, previewPassword, null);

    private RoutedEventHandler ToggleExtractPageHandler(int number) => (a, b) =>
    {
        // Toggling is ignored while a job is active or extract pages are still loading.
        if (active != null || extractLoading) return;
        // Remove returns false when the page is absent, so this one line toggles: a selected page
        // is removed and an unselected one is added.
        if (!extractSelection.Remove(number)) extractSelection.Add(number);
        SyncExtractSelection();
    };

    /// <summary>
    /// The returned action puts the saved editor controls back into body and refreshes the summary,
    /// for the caller to run once extraction ends.
    /// </summary>
    private Action WireExtractEditor(UIElement[] editor, CancellationTokenSource cancellation, Button cancelButton)
    {
        void RestoreEditor()
        {
            body.Children.Clear();
            foreach (var c in editor) body.Children.Add(c);
        }
        cancelButton.Click += (a, b) => cancellation.Cancel();
        return () =>
        {
            RestoreEditor();
            UpdateExtractSummary();
        };
    }

    private void WireLibraryCard(ToolCard tool, Button open, ToggleButton favorite)
    {
        open.Click += (a, b) => OpenHomeTool(tool);
        favorite.Click += (a, b) => {
            // The favorites set follows the checked state after the toggle, and it is saved before
            // the star glyph is updated.
            if (favorite.IsChecked.GetValueOrDefault()) favorites.Add(tool.Id); else favorites.Remove(tool.Id);
            SaveLibrary();
            favorite.Content = favorite.IsChecked.GetValueOrDefault() ? "★" : "☆";
        };
    }

    private static RoutedEventHandler AsyncClick(Func<Task> action) => async (_, e) => await action();

    private static Grid ResponsiveRow()
    {
        // On resize, the label column shrinks to 110 when the row is narrower than 360, and is 165
        // otherwise; column 1 takes the remaining width.
        var row = new Grid(); row.SizeChanged += (_, s) => row.ColumnDefinitions[0].Width = new GridLength(row.ActualWidth < 360 ? 110 : 165);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return row;
    }

    private bool HasSavedJobs(ToolCard t) => savedJobs.Any(j => j.Tool == t.Id);

    private sealed class LayoutSelfTest(MainWindow window, List<string> report, string output)
    {
        public void Check(bool pass, string label)
        {
            // The first failing check throws with its label, so the report holds only the passes
            // before it.
            if (!pass) throw new InvalidOperationException(label);
            report.Add("PASS " + label);
        }

        public async Task SettleAsync()
        {
            window.root.UpdateLayout();
            // The delay lets queued UI work run between the two layout passes.
            await Task.Delay(350);
            window.root.UpdateLayout();
        }

        public async Task CaptureAsync(string name)
        {
            await SettleAsync();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(window.root);
            var pixels = await bitmap.GetPixelsAsync();
            var folder = await StorageFolder.GetFolderFromPathAsync(output);
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // The pixels are written as premultiplied BGRA8 at 96 DPI.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels.ToArray());
            await encoder.FlushAsync();
            report.Add("CAPTURE " + name + " " + bitmap.PixelWidth + "x" + bitmap.PixelHeight);
        }

        public async Task InvokeAsync(string name)
        {
            // First throws if no button in body has this automation name.
            var button = Descendants(window.body).OfType<Button>().First(b => AutomationProperties.GetName(b) == name);
            var peer = new ButtonAutomationPeer(button);
            ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
            await SettleAsync();
        }

        public Rect Bounds(Border c) => c.TransformToVisual(window.body).TransformBounds(new Rect(0, 0, c.ActualWidth, c.ActualHeight));

        /// <summary>
        /// Allows one pixel of overflow on the right: with body 800 wide, a right edge at 800.5
        /// still passes.
        /// </summary>
        public bool Inside(Rect r) => r.X >= 0 && r.Right <= window.body.ActualWidth + 1;
    }
}
