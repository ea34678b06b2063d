/*
 * Nested helper classes give the main window per-item state and event handlers for source cards,
 * picked-file filtering, saved results, split-page thumbnails and tool page buttons. Each one
 * holds a reference back to the owning window and works through its shared fields. The messageOpen
 * field keeps a second dialog from opening, active holds a running operation that can be
 * cancelled, and splitGeneration lets outdated thumbnails drop their results. Failures are caught
 * and shown in the window's status text, because exceptions escaping async void handlers are not
 * caught by any caller.
 */
using System;
using System.IO;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class SourceCard
    {
        /// <summary>
        /// These fields are assigned after construction, hence the null! initializers, and the
        /// handlers assume they are all set before any event fires.
        /// </summary>
        public MainWindow owner = null!;
        public string path = null!;
        public Border border = null!;
        public StackPanel actions = null!;
        public Button rotate = null!, remove = null!, view = null!;
        public Image picture = null!;
        public TextBlock info = null!;

        internal void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            actions.Opacity = 1d;
            border.BorderBrush = Brush(23, 104, 212);
        }

        internal void OnPointerExited(object sender, PointerRoutedEventArgs e)
        {
            // The actions stay visible while any of the three buttons has focus, so keyboard focus
            // is not lost from view when the pointer leaves. The border resets either way.
            if (rotate.FocusState == FocusState.Unfocused && remove.FocusState == FocusState.Unfocused && view.FocusState == FocusState.Unfocused)
                actions.Opacity = 0d;
            border.BorderBrush = Brush(221, 229, 241);
        }

        internal void OnGotFocus(object sender, RoutedEventArgs e) => actions.Opacity = 1d;

        /// <summary>
        /// Tapping reveals the actions too, because touch input raises no hover events.
        /// </summary>
        internal void OnTapped(object sender, TappedRoutedEventArgs e) => actions.Opacity = 1d;

        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // This renders page index 0 at width 420 with the window's current password. The
            // returned page count feeds the tooltip below.
            uint pages = await RenderPreviewAsync(path, 0u, picture, info, 420u, owner.password.Password, null);
            try
            {
                // Only the file properties are used. Size 2048 bytes gives "2.0 KB" with N1
                // formatting. Any failure leaves the card without a tooltip.
                var properties = (await OpenPreviewStorageAsync(path)).Item2;
                ToolTipService.SetToolTip(border, $"{properties.Size / 1024d:N1} KB · {pages} halaman");
            }
            catch (Exception) { }
        }

        internal async void OnViewClicked(object sender, RoutedEventArgs e)
        {
            // The view is refused while a dialog is open or an operation is running. The flag is
            // set before the await, so a second click during the dialog returns here, and finally
            // always clears it.
            if (owner.messageOpen || owner.active != null) return;
            owner.messageOpen = true;
            try
            {
                try
                {
                    await new ContentDialog
                    {
                        XamlRoot = owner.root.XamlRoot,
                        Title = "Pratinjau sumber",
                        Content = owner.PreviewPanel(path, 0u, owner.jpgAngle, owner.password.Password),
                        CloseButtonText = "Tutup"
                    }.ShowAsync();
                }
                catch (Exception)
                {
                    owner.status.Text = "Pratinjau tidak dapat dibuka.";
                }
            }
            finally
            {
                owner.messageOpen = false;
            }
        }
    }

    private sealed class PickedFileFilter
    {
        public bool images;

        internal bool Accepts(StorageFile f)
        {
            // Empty paths and UNC paths starting with two backslashes are rejected in both modes.
            if (string.IsNullOrEmpty(f.Path) || f.Path.StartsWith("\\\\", StringComparison.Ordinal)) return false;
            if (!images) return f.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            // In image mode the extension is lowercased first, so ".JPG" becomes ".jpg" and is
            // accepted.
            return ((ReadOnlySpan<string>)[".jpg", ".jpeg", ".png"]).Contains(f.FileType.ToLowerInvariant());
        }
    }

    private sealed class SavedResult
    {
        public string path;
        public MainWindow owner;

        internal async void OnOpenFolderClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the directory cannot be resolved or opened, the catch reports it instead of
                // throwing.
                var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
                await Windows.System.Launcher.LaunchFolderAsync(folder);
            }
            catch (Exception)
            {
                owner.status.Text = "Folder tidak dapat dibuka. Gunakan lokasi simpan yang Anda pilih.";
            }
        }

        internal async void OnPreviewClicked(object sender, RoutedEventArgs e)
        {
            // Unlike the card's view handler, only messageOpen is checked here, not a running
            // operation.
            if (owner.messageOpen) return;
            owner.messageOpen = true;
            try
            {
                try
                {
                    var panel = new StackPanel { Spacing = 8d };
                    var resultPassword = new PasswordBox { Header = "Kata sandi hasil (jika terenkripsi)", MaxLength = 127 };
                    var preview = new StackPanel();
                    // The first preview uses no password. The button rebuilds it with the typed
                    // password and then clears the box.
                    preview.Children.Add(owner.PreviewPanel(path, 0u, 0, ""));
                    var open = new Button { Content = "Buka pratinjau dengan kata sandi" };
                    open.Click += (_, _) =>
                    {
                        preview.Children.Clear();
                        preview.Children.Add(owner.PreviewPanel(path, 0u, 0, resultPassword.Password));
                        resultPassword.Password = "";
                    };
                    panel.Children.Add(resultPassword);
                    panel.Children.Add(open);
                    panel.Children.Add(preview);
                    var dialog = new ContentDialog
                    {
                        XamlRoot = owner.root.XamlRoot,
                        Title = "Hasil tersimpan",
                        CloseButtonText = "Tutup",
                        Content = new ScrollViewer { Content = panel, MaxHeight = 600d }
                    };
                    await dialog.ShowAsync();
                }
                catch (Exception)
                {
                    owner.status.Text = "Pratinjau hasil tidak dapat dibuka. File tetap tersimpan di folder hasil.";
                }
            }
            finally
            {
                owner.messageOpen = false;
            }
        }
    }

    private sealed class SplitThumbnail
    {
        public bool loaded;
        public int generation;
        public MainWindow owner;
        public string source;
        public int page;
        public Image image;
        public string secret;
        public StackPanel content;

        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The loaded flag stops a repeat render when the element loads again. A generation
            // mismatch means the split plan changed after this thumbnail was created.
            if (loaded || generation != owner.splitGeneration) return;
            loaded = true;
            var note = Copy("", 12d);
            // The page number is 1-based and is converted to a 0-based index, so page 3 renders
            // index 2. The unattached note receives any message text.
            await RenderPreviewAsync(source, (uint)(page - 1), image, note, 400u, secret, null);
            // The bitmap is cached under the 1-based page only if the generation is still current
            // after the await.
            if (generation == owner.splitGeneration && image.Source != null)
                owner.splitPreviewBitmaps[page] = image.Source;
            if (image.Source == null)
                ToolTipService.SetToolTip(content, note.Text);
        }
    }

    private sealed partial class ToolPageActions
    {
        public MainWindow owner;
        public ScrollViewer optionsScroll;

        internal async void OnPickFilesClicked(object sender, RoutedEventArgs e)
        {
            await owner.PickFilesAsync();
        }

        /// <summary>
        /// The task is discarded, so nothing here observes its exceptions.
        /// </summary>
        internal void OnSourceOptionChanged(object sender, RoutedEventArgs e) => _ = owner.RefreshSplitSourceAsync();

        internal async void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            await owner.RefreshSplitSourceAsync();
        }

        /// <summary>
        /// Below a workspace width of 780 the height is unlimited. Otherwise it is the root height
        /// minus 510, clamped to 320–420: a root of 900 gives 390, 700 gives 320 and 1000 gives
        /// 420.
        /// </summary>
        internal void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs e) =>
            optionsScroll.MaxHeight = owner.toolWorkspace.ActualWidth < 780d
                ? double.PositiveInfinity
                : Math.Clamp(owner.root.ActualHeight - 510d, 320d, 420d);

        internal async void OnPickFolderClicked(object sender, RoutedEventArgs e)
        {
            await owner.PickFolderAsync();
            // The plan is refreshed after the picker returns, whether or not a folder was chosen.
            owner.UpdateSplitPlan();
        }

        internal void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // This does nothing when no operation is running.
            owner.active?.Cancel();
        }
    }
}
