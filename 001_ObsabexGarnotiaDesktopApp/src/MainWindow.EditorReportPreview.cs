/*
 * Nested helpers of MainWindow drive a three-page report preview, bind per-button values to click
 * events, toggle home tool favorites, and render the window root to PNG files. ReportPreview keeps
 * the preview's controls and current page; the small handler classes hold a captured label or page
 * number plus a reference back to it, so their fields must be assigned before any click is wired.
 * HomeToolCardScope reads and writes the owner's favorites and filter state, then persists the
 * library. ScreenCheck and CaptureSession both lay out the root, wait, render it with
 * RenderTargetBitmap and encode the pixels as PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow
{
    /// <summary>
    /// Holds the preview's controls, assigned by its creator; the null! initializers mean nothing
    /// checks that they were set before an event fires.
    /// </summary>
    sealed class ReportPreview
    {
        public MainWindow owner = null!;
        public TextBlock
            pageLabel = null!,
            pageStatus = null!,
            zoomStatus = null!;
        /// <summary>
        /// One-based page number, kept within 1 to 3 by ShowPage; it stays 0 until the first
        /// ShowPage call.
        /// </summary>
        public int
            currentPage;
        public Button
            previousPage = null!,
            nextPage = null!,
            showProperties = null!;
        public StackPanel
            thumbnails = null!;
        public ScrollViewer
            viewport = null!,
            thumbScroll = null!,
            propertiesScroll = null!;
        public Grid
            shell = null!,
            workspace = null!;
        public Flyout
            propertyFlyout = null!;

        internal void
            ShowPage(int number)
        {
            // Clamping lets the Previous and Next handlers pass currentPage ± 1 without their own
            // bounds checks, for example 0 becomes 1 and 4 becomes 3.
            this.currentPage = Math.Clamp(number, 1, 3);
            this.pageLabel.Text = $"LAPORAN INSPEKSI · {this.currentPage}";
            this.pageStatus.Text = $"{this.currentPage} / 3";
            this.previousPage.IsEnabled = this.currentPage > 1;
            this.nextPage.IsEnabled = this.currentPage < 3;
            {
                int
                    pageIndex;
                // Starts at 1, so child 0 is never styled, and child index n is treated as the
                // thumbnail for page n; children that are not buttons are skipped.
                for (pageIndex = 1; pageIndex < this.thumbnails.Children.Count; pageIndex++)
                    if (this.thumbnails.Children[pageIndex] is Button thumb)
                {
                    thumb.BorderThickness = new Thickness((pageIndex == this.currentPage) ? 2 : 1);
                    thumb.BorderBrush = (pageIndex == this.currentPage) ? MainWindow.Brush(8, 102, 232) : MainWindow.Brush(218, 226, 237);
                    // Inactive thumbnails get an empty status, which clears the one set while they
                    // were active.
                    AutomationProperties.SetItemStatus(thumb, (pageIndex == this.currentPage) ? "Halaman aktif" : "");
                }
            }
        }

        internal void
            PreviousPage_Click(object a, RoutedEventArgs b)
            => this.ShowPage(this.currentPage - 1);

        internal void
            NextPage_Click(object a, RoutedEventArgs b)
            => this.ShowPage(this.currentPage + 1);

        internal void
            ZoomOut_Click(object a, RoutedEventArgs b)
            => this.viewport.ChangeView(default, default, new Nullable<float>(Math.Max(0.4f, this.viewport.ZoomFactor - .1f)));

        internal void
            ZoomIn_Click(object a, RoutedEventArgs b)
            => this.viewport.ChangeView(default, default, new Nullable<float>(Math.Min(3f, this.viewport.ZoomFactor + .1f)));

        internal void
            FitWidth_Click(object a, RoutedEventArgs b)
            => this.viewport.ChangeView(0d, 0d, new Nullable<float>((float)Math.Clamp((this.viewport.ActualWidth - 40d) / 500d, 0.4d, 1.0d)));

        internal void
            Viewport_ViewChanged(object a, ScrollViewerViewChangedEventArgs b)
            => this.zoomStatus.Text = this.viewport.ZoomFactor.ToString("P0", CultureInfo.CurrentCulture);

        internal void
            Shell_SizeChanged(object a, SizeChangedEventArgs b)
        {
            // Below 1050 pixels of shell width, the thumbnail column collapses to zero width and
            // its scroller is hidden.
            var contextIsCompact = this.shell.ActualWidth < 1050;

            this.workspace.ColumnDefinitions[0].Width = new GridLength(contextIsCompact ? 0 : 132);
            this.thumbScroll.Visibility = contextIsCompact ? Visibility.Collapsed : Visibility.Visible;
            var isCompact = this.shell.ActualWidth < 1050;
            // In compact mode the properties column collapses as well, and the showProperties
            // button appears to open them in the flyout.
            this.workspace.ColumnDefinitions[2].Width = new GridLength(isCompact ? 0 : 280);
            this.showProperties.Visibility = isCompact ? Visibility.Visible : Visibility.Collapsed;
            {
                // The Parent checks make each move happen only once per crossing of the threshold,
                // so repeated SizeChanged events never remove or add the panel twice.
                if (isCompact
                    && this.propertiesScroll.Parent == this.workspace)
                {
                    this.workspace.Children.Remove(this.propertiesScroll);
                    // In the flyout no grid column sizes the panel, so it gets a fixed width and a
                    // height cap.
                    this.propertiesScroll.Width = 280;
                    this.propertiesScroll.MaxHeight = 480;
                    this.propertyFlyout.Content = this.propertiesScroll;
                }
                else
                    if (!isCompact
                    && this.propertiesScroll.Parent != this.workspace)
                {
                    // The flyout is hidden and emptied before the panel goes back into the grid,
                    // because an element can have only one parent.
                    this.propertyFlyout.Hide();
                    this.propertyFlyout.Content = null;
                    // NaN width and infinite MaxHeight undo the flyout sizing, so the grid column
                    // sizes the panel again.
                    this.propertiesScroll.Width = double.NaN;
                    this.propertiesScroll.MaxHeight = double.PositiveInfinity;
                    this.workspace.Children.Add(this.propertiesScroll);
                }
            }
        }
    }

    /// <summary>
    /// Carries a design-mode label for a button's click and forwards it to the owner window through
    /// the preview.
    /// </summary>
    sealed class DesignModeHandler
    {
        public string label = null!;
        public ReportPreview preview = null!;

        public DesignModeHandler()
        {
        }

        internal void
            DesignMode_Click(object a, RoutedEventArgs b)
            => this.preview.owner.SetEditorDesignMode(this.label);
    }

    /// <summary>
    /// Changes only the label text; currentPage, the navigation buttons and the thumbnail highlight
    /// stay as they were.
    /// </summary>
    sealed class PageLabelHandler
    {
        public int number;
        public ReportPreview preview = null!;

        public PageLabelHandler()
        {
        }

        internal void
            ShowPageLabel(object a, RoutedEventArgs b)
            => this.preview.pageLabel.Text = $"LAPORAN INSPEKSI · {this.number}";
    }

    /// <summary>
    /// Goes through ShowPage, so the captured number is clamped and the thumbnails are restyled.
    /// </summary>
    sealed class PageSelectHandler
    {
        public int number;
        public ReportPreview preview = null!;

        public PageSelectHandler()
        {
        }

        internal void
            SelectPage(object a, RoutedEventArgs b)
            => this.preview.ShowPage(this.number);
    }

    sealed partial class HomeToolCardScope
    {
        public MainWindow owner = null!;
        public ToolCard tool = null!;
        public ToggleButton favorite = null!;
        /// <summary>
        /// Label is used in the status message shown after favoriting.
        /// </summary>
        public (string Label, string Description) copy;
        public Grid
            tile = null!;
        public FrameworkElement icon = null!;

        public HomeToolCardScope()
        {
        }

        internal void
            OpenTool_Click(object a, RoutedEventArgs b)
            => this.owner.OpenHomeTool(this.tool);

        /// <summary>
        /// The ToggleButton has already flipped IsChecked by the time Click runs, so the new state
        /// decides whether the tool id is added or removed before the library is saved and the star
        /// glyph and color are updated.
        /// </summary>
        internal void
            Favorite_Click(object sender, RoutedEventArgs args)
        {
            // A null IsChecked counts as unchecked.
            if (this.favorite.IsChecked.GetValueOrDefault())
                this.owner.favorites.Add(this.tool.Id);
            else
                this.owner.favorites.Remove(this.tool.Id);
            this.owner.SaveLibrary();
            this.favorite.Content = this.favorite.IsChecked.GetValueOrDefault() ? "★" : "☆";
            this.favorite.Foreground = this.favorite.IsChecked.GetValueOrDefault() ? MainWindow.Brush(169, 102, 0) : MainWindow.Brush(88, 106, 128);
            // When the favorites filter is active, the cards are refreshed and focus is set on
            // that filter's button; otherwise only the filter's count and the status text change.
            if (this.owner.centeredCategory == "favorites")
            {
                this.owner.RefreshCenteredCards();
                this.owner.centeredFilters["favorites"].Focus(FocusState.Programmatic);
            }
            else
            {
                this.owner.centeredFilters["favorites"].Content = $"☆ Favorit ({this.owner.favorites.Count})";
                // A non-empty library notice takes precedence; otherwise the status reads, for
                // example, "X ditambahkan ke favorit" for a tool labelled X.
                this.owner.centeredCount.Text = this.owner.libraryNotice.Length > 0 ? this.owner.libraryNotice : $"{this.copy.Label}{(this.favorite.IsChecked.GetValueOrDefault() ? " ditambahkan ke favorit" : " dihapus dari favorit")}";
            }
        }
    }

    sealed partial class ScreenCheck
    {
        /// <summary>
        /// Waits 200 ms after layout before rendering, then writes into directory; FailIfExists
        /// makes an existing file name throw instead of overwriting it.
        /// </summary>
        internal async Task
            SaveSnapshotAsync(string name)
        {
            this.owner.root.UpdateLayout();
            await Task.Delay(200);
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(this.owner.root);
            var pixels = await bitmap.GetPixelsAsync();
            var file = await (await StorageFolder.GetFolderFromPathAsync(this.directory)).CreateFileAsync(name + ".png", CreationCollisionOption.FailIfExists);
            using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                // Bgra8 with premultiplied alpha matches the pixel buffer that RenderTargetBitmap
                // returns; 96 DPI is written for both axes.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
                await encoder.FlushAsync();
            }
        }
    }

    /// <summary>
    /// Runs visual checks and captures, logging each passed check and each capture in report.
    /// </summary>
    sealed class CaptureSession
    {
        public List<string> report = null!;
        public MainWindow owner = null!;
        public string output = null!;

        public CaptureSession()
        {
        }

        internal void
            Check(bool pass, string label)
        {
            // A failing check throws with its label as the message, so the first failure ends the
            // run and only passes reach the report.
            if (!pass)
                throw new InvalidOperationException(label);
            this.report.Add("PASS " + label);
        }

        internal async Task
            SettleLayoutAsync()
        {
            // Layout runs before and after a 350 ms wait, so changes made during the wait are
            // measured before anything is rendered.
            this.owner.root.UpdateLayout();
            await Task.Delay(350);
            this.owner.root.UpdateLayout();
        }

        internal async Task
            CaptureAsync(string name)
        {
            await this.SettleLayoutAsync();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(this.owner.root);
            var pixels = await bitmap.GetPixelsAsync();
            var folder = await StorageFolder.GetFolderFromPathAsync(this.output);
            // Unlike SaveSnapshotAsync, this overwrites an existing file with the same name.
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
                await encoder.FlushAsync();
                // Records the pixel size, for example "CAPTURE home 1280x800".
                this.report.Add("CAPTURE " + name + " " + bitmap.PixelWidth + "x" + bitmap.PixelHeight);
            }
        }
    }
}
