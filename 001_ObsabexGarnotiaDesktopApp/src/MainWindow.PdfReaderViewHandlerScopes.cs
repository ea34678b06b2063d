/*
 * Event-handler holders for the PDF reader view. Each scope object carries the fields its handlers
 * need (the owning window, the reader, layout controls), so the handlers can be attached as
 * instance methods. ReaderScope passes toolbar, drop, key and unload events on to reader
 * operations. LayoutScope recomputes the reader's responsive layout from the view's actual width
 * and height, and handles focus mode, the thumbnail rail and keyboard shortcuts. CloseScope and
 * CompletionScope cover one event each. The public fields are read without null checks, so they
 * must be assigned before any handler is attached.
 */
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        internal sealed partial class ReaderScope
        {
            public MainWindow owner;
            public PdfReaderView reader;
            /// <summary>
            /// When true, unloading tears the reader down instead of only deactivating it, and the
            /// thumbnails button stays hidden.
            /// </summary>
            public bool previewOnly;

            internal async void OnPageInputKeyDown(object _, KeyRoutedEventArgs e)
            {
                if (e.Key == VirtualKey.Enter)
                {
                    // Handled is set before the await, because once the handler yields, event
                    // routing has already moved on and a later assignment would come too late.
                    e.Handled = true;
                    await reader.ReadPageInputAsync();
                }
            }

            internal async void OnViewUnloaded(object _, RoutedEventArgs args)
            {
                // A full reader is never released on unload; it is only deactivated, and only when
                // it is no longer visible.
                if (!previewOnly)
                {
                    if (!reader.Visible) reader.Deactivate();
                    return;
                }
                // Bumps the reader's generation counter, then stops zoom and resize work and drops
                // page bitmaps and thumbnail elements before the possible release.
                reader.generation++;
                reader.settingZoom = false;
                reader.resizeTimer.Stop();
                reader.ClearPageBitmaps();
                reader.thumbnails.Children.Clear();
                // After a 50 ms pause the reader is released only if the view has not been loaded
                // again. A view that is unloaded and quickly reloaded therefore keeps its reader.
                await Task.Delay(50);
                if (!reader.View.IsLoaded) reader.Release();
            }

            internal async void OnSaveCopyClick(object _, RoutedEventArgs args)
            {
                await reader.SaveCopyAsync();
            }

            internal async void OnDrop(object _, DragEventArgs e)
            {
                e.Handled = true;
                try
                {
                    // Drops that carry no storage items are marked handled but otherwise ignored.
                    if (e.DataView.Contains(StandardDataFormats.StorageItems))
                    {
                        IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
                        await reader.AcceptAsync(items);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported under the "reader-drop" tag. No caller can observe an
                    // exception that escapes an async void handler.
                    reader.Failure("reader-drop", ex);
                }
            }

            internal async void OnOpenFolderClick(object _, RoutedEventArgs args)
            {
                await reader.OpenFolderAsync();
            }

            internal async void OnRecycleClick(object _, RoutedEventArgs args)
            {
                await reader.RecycleAsync();
            }

            internal async void OnPrintClick(object _, RoutedEventArgs args)
            {
                // Printing needs an open path and an idle reader. The label depends on whether the
                // path is in the owner's readerResults, and the current page index is passed
                // along.
                if (reader.path != null && !reader.busy)
                {
                    await owner.ShowPrintAsync(reader.path, owner.readerResults.Contains(reader.path) ? "Hasil proses tersimpan" : "Dokumen pembaca", reader.pageIndex);
                }
            }

            internal async void OnOrganizeClick(object _, RoutedEventArgs args)
            {
                await reader.UseToolAsync("organize");
            }
        }

        internal sealed class LayoutScope
        {
            public Button focus;
            public Grid toolbar;
            public Grid search;
            public Grid rail;
            public bool thumbnailOpen;
            public Button pagesTab;
            public Grid header;
            public Action layoutHeader;
            public ScrollViewer controlsScroll;
            public TextBlock safe;
            public TextBlock hint;
            public Button open;
            public Button thumbnailsButton;
            public ReaderScope scope;

            internal void OnFocusClick(object sender, RoutedEventArgs args)
            {
                // Toggles the window-wide focus flag. The button turns light blue when the flag is
                // on and white when it is off, and then the owner re-lays out its cards.
                scope.owner.readerFocus = !scope.owner.readerFocus;
                focus.Background = scope.owner.readerFocus ? MainWindow.Brush(222, 236, 255) : MainWindow.Brush(255, 255, 255);
                scope.owner.LayoutCards();
            }

            internal void OnToolbarSizeChanged(object sender, SizeChangedEventArgs args)
            {
                // Below 700 px the search grid moves to row 1 and spans both columns; otherwise it
                // sits in column 1 of row 0.
                bool narrow = toolbar.ActualWidth < 700d;
                Grid.SetColumn(search, narrow ? 0 : 1);
                Grid.SetColumnSpan(search, narrow ? 2 : 1);
                Grid.SetRow(search, narrow ? 1 : 0);
            }

            internal void LayoutRail()
            {
                // Below 760 px the rail column shrinks to 0 and the rail overlays the workspace
                // from the left. Its width is the view width minus 24, clamped to 80–180: a 150 px
                // view gives 126, 90 gives 80, and 300 gives 180.
                bool narrow = scope.reader.View.ActualWidth < 760d;
                scope.reader.workspace.ColumnDefinitions[0].Width = new GridLength(narrow ? 0 : 180);
                Grid.SetColumnSpan(rail, narrow ? 2 : 1);
                rail.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
                rail.Width = narrow ? Math.Min(180d, Math.Max(80d, scope.reader.View.ActualWidth - 24d)) : double.NaN;
                // A wide view always shows the rail; a narrow one shows it only while
                // thumbnailOpen is set.
                rail.Visibility = !narrow | thumbnailOpen ? Visibility.Visible : Visibility.Collapsed;
            }

            internal void OnThumbnailsClick(object sender, RoutedEventArgs args)
            {
                thumbnailOpen = !thumbnailOpen;
                LayoutRail();
                // Opening the overlay moves keyboard focus to the pages tab.
                if (thumbnailOpen) pagesTab.Focus(FocusState.Programmatic);
            }

            internal void OnViewSizeChanged(object sender, SizeChangedEventArgs args)
            {
                // The view counts as compact under 400 px high, which shrinks the padding from
                // 24/16 to 8/6 and the title from 18 to 16.
                bool compact = scope.reader.View.ActualHeight < 400d;
                header.Padding = new Thickness(compact ? 8 : 24, compact ? 6 : 16, compact ? 8 : 24, compact ? 6 : 16);
                scope.reader.title.FontSize = compact ? 16 : 18;
                scope.reader.metadata.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                // The tooltip joins title and metadata, so the metadata stays reachable when
                // compact mode hides it.
                ToolTipService.SetToolTip(scope.reader.title, scope.reader.title.Text + Environment.NewLine + scope.reader.metadata.Text);
                layoutHeader();
                controlsScroll.MaxHeight = scope.reader.View.ActualHeight < 450d ? 90 : 144;
                scope.reader.canvas.Padding = new Thickness(scope.reader.View.ActualWidth < 600d || scope.reader.View.ActualHeight < 450d ? 8 : 24);
                safe.Visibility = hint.Visibility = scope.reader.View.ActualWidth < 1080d ? Visibility.Collapsed : Visibility.Visible;
                bool narrow = scope.reader.View.ActualWidth < 760d;
                // Text labels inside these buttons hide below 600 px wide or when compact, leaving
                // only their other content.
                foreach (Button button in new Button[] { focus, open, scope.reader.edit, thumbnailsButton })
                {
                    if (button.Content is StackPanel panel)
                    {
                        foreach (TextBlock label in panel.Children.OfType<TextBlock>())
                            label.Visibility = scope.reader.View.ActualWidth < 600d | compact ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
                // The visible header is dropped when narrow, but the automation name is always set
                // so assistive tools keep the label.
                scope.reader.sessionPicker.Header = narrow ? null : "Dokumen sesi · pilih untuk membaca";
                AutomationProperties.SetName(scope.reader.sessionPicker, "Dokumen sesi · pilih untuk membaca");
                LayoutRail();
                thumbnailsButton.Visibility = narrow && !scope.previewOnly ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetColumn(controlsScroll, scope.reader.View.ActualWidth < 760d ? 0 : 1);
                Grid.SetColumnSpan(controlsScroll, scope.reader.View.ActualWidth < 760d ? 3 : 1);
                // Controls are capped at the view width minus 32, with a floor of 120.
                controlsScroll.MaxWidth = Math.Max(120d, scope.reader.View.ActualWidth - 32d);
            }

            internal async void OnViewKeyDown(object _, KeyRoutedEventArgs e)
            {
                // Escape is resolved in order: the thumbnail overlay closes first and focus
                // returns to its button, then the search panel closes, and only then is
                // full-screen left.
                if (e.Key == VirtualKey.Escape & thumbnailOpen)
                {
                    thumbnailOpen = false;
                    LayoutRail();
                    thumbnailsButton.Focus(FocusState.Programmatic);
                    e.Handled = true;
                    return;
                }
                if (e.Key == VirtualKey.Escape && scope.reader.searchPanel.Visibility == Visibility.Visible)
                {
                    e.Handled = true;
                    scope.reader.ClearSearch();
                    scope.reader.viewport.Focus(FocusState.Programmatic);
                    return;
                }
                // While focus is in a text input, the page keys and the full-screen exit are
                // skipped so typing is not taken over.
                if (MainWindow.IsTextPasteTarget(FocusManager.GetFocusedElement(scope.reader.View.XamlRoot) as DependencyObject)) return;
                if (e.Key is VirtualKey.PageUp or VirtualKey.PageDown && scope.reader.document != null)
                {
                    e.Handled = true;
                    // Page Down adds one and Page Up subtracts one from the current index; the
                    // bounds are left to GoAsync.
                    await scope.reader.GoAsync(scope.reader.pageIndex + (e.Key == VirtualKey.PageDown ? 1 : -1), true);
                }
                if (e.Key == VirtualKey.Escape && scope.owner.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen)
                {
                    e.Handled = true;
                    scope.owner.AppWindow.SetPresenter(AppWindowPresenterKind.Default);
                }
            }
        }

        internal sealed class CloseScope
        {
            public Button close;
            public LayoutScope layout;

            /// <summary>
            /// Although this is triggered by header resizes, it reads the view width and hides the
            /// close button below 720 px.
            /// </summary>
            internal void OnHeaderSizeChanged(object sender, SizeChangedEventArgs args) => close.Visibility = layout.scope.reader.View.ActualWidth < 720d ? Visibility.Collapsed : Visibility.Visible;
        }

        internal sealed class CompletionScope
        {
            /// <summary>
            /// Code awaiting this source's task resumes when the attached event first fires.
            /// </summary>
            public TaskCompletionSource completion;

            /// <summary>
            /// TrySetResult is used so that repeated events do not throw once the task has
            /// completed.
            /// </summary>
            internal void OnCompleted(object sender, RoutedEventArgs e) => completion.TrySetResult();
        }

        internal sealed partial class FileScope
        {
            public string full;
        }
    }
}
