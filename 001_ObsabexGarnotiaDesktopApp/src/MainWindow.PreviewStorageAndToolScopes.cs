/*
 * Nested helper scopes that hold references to MainWindow and its controls, and forward user
 * actions back to the window. PreviewStorageScope opens a file from a stored path and reads its
 * basic properties. It counts every call, and every call made off an MTA thread, in shared
 * MainWindow counters. EmptyToolScope switches between a notice and a drop label, focuses the pick
 * button on load and shrinks its layout when the viewport is short. ExtractToolScope sends pick,
 * paste, drop, keyboard paste, range edits, clear, refresh and execute to MainWindow's extract
 * methods, and it refuses drops and keyboard paste while an operation is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PreviewStorageScope
    {
        /// <summary>
        /// Must be set before LoadPreviewFileAsync runs, because GetFileFromPathAsync receives
        /// whatever value is here.
        /// </summary>
        public string path = null!;

        internal async Task<(StorageFile, BasicProperties)> LoadPreviewFileAsync()
        {
            Interlocked.Increment(ref MainWindow.previewStorageBackgroundCalls);
            // Calls on a non-MTA thread, such as an STA UI thread, are counted apart from the
            // total above. Interlocked keeps both counters correct when several loads run at once.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.MTA) Interlocked.Increment(ref MainWindow.previewStorageUnsafeCalls);
            var file = await StorageFile.GetFileFromPathAsync(path);
            // The two awaits run in sequence, and the tuple returns the file together with its
            // properties, such as size and modified date.
            var properties = await file.GetBasicPropertiesAsync();
            return (file, properties);
        }
    }

    private sealed class EmptyToolScope
    {
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.TextBlock notice;
        public Microsoft.UI.Xaml.Controls.TextBlock dropLabel;
        public Microsoft.UI.Xaml.Controls.Button pick;
        /// <summary>
        /// Token returned when the Text callback was registered. Unregistering it on unload needs
        /// this value.
        /// </summary>
        public long noticeCallback;
        public Microsoft.UI.Xaml.Controls.ScrollViewer viewport;
        public Microsoft.UI.Xaml.Controls.Image mascot;
        public Microsoft.UI.Xaml.Controls.StackPanel content;
        public Microsoft.UI.Xaml.Controls.TextBlock mergeTitle;
        public Microsoft.UI.Xaml.Controls.TextBlock subtitle;
        public Microsoft.UI.Xaml.Controls.Border resultPanel;
        public Microsoft.UI.Xaml.Controls.Button paste;

        internal async void OnPickRequested()
        {
            await owner.PickEmptyToolAsync();
        }

        internal async void OnPasteRequested()
        {
            await owner.PasteEmptyToolAsync();
        }

        internal void OnNoticeTextChanged(Microsoft.UI.Xaml.DependencyObject a, Microsoft.UI.Xaml.DependencyProperty b)
        {
            // An empty or null text hides the notice and shows the drop label, and any text does
            // the reverse, so exactly one of the two is visible.
            notice.Visibility = string.IsNullOrEmpty(notice.Text) ? Visibility.Collapsed : Visibility.Visible;
            dropLabel.Visibility = string.IsNullOrEmpty(notice.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnLoadedFocusPick(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            // Only in the empty PDF state does it scroll the page to the top without animation and
            // give keyboard focus to the pick button.
            if (owner.PdfEmptyActive)
            {
                owner.standardPageScroll?.ChangeView(null, 0, null, true);
                pick.Focus(FocusState.Programmatic);
            }
        }

        internal void OnUnloadedUnregisterNotice(object a, Microsoft.UI.Xaml.RoutedEventArgs b) => notice.UnregisterPropertyChangedCallback(Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, noticeCallback);

        internal void ApplyCompactLayout()
        {
            // Compact mode needs a viewport under 650 pixels high. At 600 the mascot is 96 pixels,
            // spacing is 12 and the buttons are 52 and 44 high. At 700, or with no viewport, these
            // are 120, 16 and 60 and 52. Title and subtitle sizes stay fixed either way.
            var compact = viewport != null && viewport.ActualHeight < 650; mascot.Width = mascot.Height = compact ? 96 : 120; content.Spacing = compact ? 12 : 16; mergeTitle.FontSize=32; subtitle.FontSize=18; resultPanel.Padding=compact?new Thickness(24,16,24,16):new Thickness(24); pick.MinHeight=compact?52:60; paste.MinHeight=compact?44:52;
        }

        internal void OnViewportSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => ApplyCompactLayout();
        internal void OnLoadedApplyLayout(object a, Microsoft.UI.Xaml.RoutedEventArgs b) => ApplyCompactLayout();
        /// <summary>
        /// Detaches the size handler so layout is not recomputed after unload.
        /// </summary>
        internal void OnUnloadedDetachViewport(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { if (viewport != null) viewport.SizeChanged -= OnViewportSizeChanged; }
    }

    private sealed partial class ExtractToolScope
    {
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.StackPanel inputArea;

        internal async void OnPickClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs a)
        {
            await owner.PickExtractFileAsync();
        }

        internal async void OnPasteClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs a)
        {
            await owner.PasteExtractFileAsync();
        }

        internal async void OnLoadedEnsureSource(object sender, Microsoft.UI.Xaml.RoutedEventArgs a)
        {
            // Skips reloading when pages are already counted and the extract source matches the
            // first file, compared ignoring case. Otherwise the preview reloads.
            if (owner.extractCount > 0 && string.Equals(owner.extractSource, owner.files.FirstOrDefault(), StringComparison.OrdinalIgnoreCase)) return;
            await owner.LoadExtractPreviewAsync();
        }

        /// <summary>
        /// Offers a copy only when no operation is running and the drag carries storage items.
        /// Otherwise the drop is refused.
        /// </summary>
        internal void OnDragOver(object a, Microsoft.UI.Xaml.DragEventArgs e) => e.AcceptedOperation = owner.active == null && e.DataView.Contains(StandardDataFormats.StorageItems) ? DataPackageOperation.Copy : DataPackageOperation.None;

        internal async void OnDrop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
        {
            e.Handled = true;
            // The deferral keeps the drag data usable across the awaits below, and finally
            // completes it even when reading fails.
            var deferral = e.GetDeferral();
            try
            {
                try
                {
                    if (e.DataView.Contains(StandardDataFormats.StorageItems))
                    {
                        IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
                        await owner.AcceptExtractFileAsync(items);
                    }
                }
                catch (Exception)
                {
                    // A failure while reading or accepting the items becomes a fixed status
                    // message instead of escaping this async void handler.
                    owner.status.Text = "File tidak dapat dibaca. Pilih satu PDF lokal.";
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        internal async void OnPasteAccelerator(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs e)
        {
            // Handled only when the extract tool is selected, its input area is loaded and nothing
            // is running.
            var skip = !(owner.selected?.Id == "extract" && inputArea.IsLoaded) || owner.active != null;
            if (!skip)
            {
                var focused = FocusManager.GetFocusedElement(owner.root.XamlRoot);
                // Leaves the keystroke to text and password boxes so their own paste still works.
                skip = focused is TextBox || focused is PasswordBox;
            }
            if (skip) return;
            e.Handled = true;
            await owner.PasteExtractFileAsync();
        }

        /// <summary>
        /// extractUpdating suppresses this while the owner writes the range text itself, which
        /// prevents a feedback loop.
        /// </summary>
        internal void OnRangeTextChanged(object a, Microsoft.UI.Xaml.Controls.TextChangedEventArgs b) { if (!owner.extractUpdating) owner.ApplyExtractText(); }
        /// <summary>
        /// Syncing after clearing lets the controls show the empty selection.
        /// </summary>
        internal void OnClearSelectionClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { owner.extractSelection.Clear(); owner.SyncExtractSelection(); }

        internal async void OnRefreshClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs a)
        {
            await owner.LoadExtractPreviewAsync();
        }

        internal async void OnExecuteClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs a)
        {
            await owner.ExecuteExtractAsync();
        }
    }
}
