/*
 * Nested helper classes of MainWindow: one adapts the result page to its width and sizes the
 * result card to fill the scroll viewport, two drive a screenshot-and-assert visual self-check,
 * one records print dialog and navigation callbacks, one builds bordered settings rows, and one
 * handles rotate and remove on an image input card. Each class keeps its collaborators in public
 * fields, and those fields must be assigned before any of its handlers run. The audit report
 * writes a PASS or FAIL line to audit.txt for every check and throws on the first failure, which
 * ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    // ------------------------------------------------------------------
    // Responsive result page: preview, header, notice and bounded card.
    // ------------------------------------------------------------------
    private sealed class ResultPageLayout
    {
        public Grid preview;
        public StackPanel details;
        public Border detailCard;
        public TextBlock summary;
        public TextBlock pathLabel;
        public Grid header;
        public Grid titleGroup;
        public ResponsiveWrapPanel secondary;
        public TextBlock notice;
        public Border card;
        public ScrollViewer scroll;
        public MainWindow owner;
        public TextBlock footer;
        /// <summary>
        /// Token returned when a callback was registered on the notice's Text property;
        /// OnCardUnloaded passes it back to remove that callback.
        /// </summary>
        public long noticeToken;

        internal void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 650 DIP the details tighten: spacing goes to 6, padding to 10, font size to
            // 12, the summary to 2 lines, and the path label is collapsed; at 650 or more, the
            // wider values apply.
            var compact = preview.ActualWidth < 650;
            details.Spacing = compact ? 6 : 10;
            detailCard.Padding = new Thickness(compact ? 10 : 16);
            summary.FontSize = compact ? 12 : 14;
            summary.MaxLines = compact ? 2 : 3;
            pathLabel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 850 DIP the title group spans both columns and the secondary panel drops to
            // row 1, also spanning both columns, so the two stack instead of sitting side by side.
            var compact = header.ActualWidth < 850;
            Grid.SetColumnSpan(titleGroup, compact ? 2 : 1);
            Grid.SetColumn(secondary, compact ? 0 : 1);
            Grid.SetRow(secondary, compact ? 1 : 0);
            Grid.SetColumnSpan(secondary, compact ? 2 : 1);
        }

        /// <summary>
        /// A null or empty notice is collapsed, so it takes no space in the header.
        /// </summary>
        internal void UpdateNoticeVisibility() =>
            notice.Visibility = string.IsNullOrEmpty(notice.Text) ? Visibility.Collapsed : Visibility.Visible;

        internal void OnNoticeTextChanged(DependencyObject sender, DependencyProperty property)
        {
            UpdateNoticeVisibility();
            ToolTipService.SetToolTip(notice, notice.Text);
        }

        internal void FitCardHeight()
        {
            if (!card.IsLoaded || scroll.ActualHeight <= 0) return;
            // Worked example: a viewport of 800, body padding of 24 and 24, spacing of 12 and a
            // 20-tall footer leave 800-24-24-12-20 = 720. At least 16 is reserved for the footer
            // even when it measures smaller, such as 0 before its first layout.
            var available = scroll.ActualHeight - owner.body.Padding.Top - owner.body.Padding.Bottom - owner.body.Spacing - Math.Max(16, footer.ActualHeight);
            // Clamped so a very short viewport gives height 0 rather than a negative value.
            card.Height = Math.Max(0, available);
        }

        internal void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e) => FitCardHeight();

        internal void OnCardLoaded(object sender, RoutedEventArgs e)
        {
            FitCardHeight();
            // Jumps to vertical offset 0 with animation disabled, so a newly loaded card starts at
            // the top.
            scroll.ChangeView(null, 0, null, true);
        }

        internal void OnCardUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching these handlers stops the scroll viewer, footer and body from calling into
            // this layout once the card has left the tree.
            scroll.SizeChanged -= OnLayoutSizeChanged;
            footer.SizeChanged -= OnLayoutSizeChanged;
            owner.body.SizeChanged -= OnLayoutSizeChanged;
            notice.UnregisterPropertyChangedCallback(TextBlock.TextProperty, noticeToken);
        }
    }

    // ------------------------------------------------------------------
    // Visual self-check: screenshots and bounded layout assertions.
    // ------------------------------------------------------------------
    private sealed class VisualAuditContext
    {
        public string output;
        public MainWindow owner;

        internal async Task SettleLayoutAsync()
        {
            // Layout is flushed, then given 350 ms for pending work to land, then flushed again,
            // so captures and measurements see a settled tree.
            owner.root.UpdateLayout();
            await Task.Delay(350);
            owner.root.UpdateLayout();
        }

        internal async Task CaptureAsync(string name)
        {
            await SettleLayoutAsync();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(owner.root);
            var folder = await StorageFolder.GetFolderFromPathAsync(output);
            // ReplaceExisting lets a rerun overwrite an earlier screenshot of the same name.
            var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // Pixels come back as premultiplied BGRA8, matching the format declared here, and are
            // written at 96 DPI.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, (await bitmap.GetPixelsAsync()).ToArray());
            await encoder.FlushAsync();
        }

        /// <summary>
        /// Single throws unless exactly one button in the result card carries this automation name.
        /// </summary>
        internal Button ResultButton(string label) =>
            Descendants(owner.latestResultCard).OfType<Button>().Single(b => AutomationProperties.GetName(b) == label);
    }

    private sealed class VisualAuditReport
    {
        public List<string> report;
        public VisualAuditContext context;

        internal void Check(bool ok, string label)
        {
            // The whole report is rewritten on each check, so audit.txt holds every result up to a
            // failure before the exception is thrown.
            report.Add((ok ? "PASS " : "FAIL ") + label);
            File.WriteAllLines(Path.Combine(context.output, "audit.txt"), report);
            if (!ok) throw new InvalidOperationException(label);
        }

        internal async Task WaitForSavedPreviewAsync()
        {
            // Polls at most 100 times, 100 ms apart, which is about 10 seconds plus layout time.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                context.owner.root.UpdateLayout();
                // The image named SavedMergeBiblo is excluded, and Single throws unless exactly
                // one other image exists in the card.
                if (Descendants(context.owner.latestResultCard).OfType<Image>().Single(i => i.Name != "SavedMergeBiblo").Source != null) return;
                await Task.Delay(100);
            }
            Check(false, "saved preview did not load within bounded wait");
        }

        internal void CheckResultLayout(string label)
        {
            var owner = context.owner;
            // A tolerance of 1 DIP absorbs rounding, so the page counts as non-scrolling.
            Check(owner.standardPageScroll.ScrollableHeight <= 1, label + " no page scrolling: " + owner.standardPageScroll.ScrollableHeight.ToString());
            Check(owner.latestResultCard.ActualHeight > 200, label + " usable bounded result card");
            foreach (var button in Descendants(owner.latestResultCard).OfType<Button>())
            {
                // Button bounds are mapped into root coordinates and must lie inside the root with
                // 1 DIP of slack on each edge.
                var bounds = button.TransformToVisual(owner.root).TransformBounds(new Rect(0, 0, button.ActualWidth, button.ActualHeight));
                Check(bounds.Left >= -1 && bounds.Right <= owner.root.ActualWidth + 1 && bounds.Top >= -1 && bounds.Bottom <= owner.root.ActualHeight + 1, label + " visible action " + AutomationProperties.GetName(button));
                Check(button.ActualHeight >= 44, label + " 44 DIP action " + AutomationProperties.GetName(button));
            }
        }
    }

    private sealed class PrintDialogProbe
    {
        public string longPath;
        public bool printOpened;
        public bool backCalled;
        public bool closeCalled;

        /// <summary>
        /// Matches only a selectable text block that shows the full path.
        /// </summary>
        internal bool IsSelectablePath(TextBlock t) => t.Text == longPath && t.IsTextSelectionEnabled;

        internal async Task InspectPrintDialogAsync(ContentDialog dialog)
        {
            // The 200 ms delay gives the dialog time to build its content before it is searched.
            await Task.Delay(200);
            // The dialog counts as opened if any text block shows just the file name part of the
            // path; the dialog is then hidden either way.
            printOpened = Descendants(dialog).OfType<TextBlock>().Any(t => t.Text == Path.GetFileName(longPath));
            dialog.Hide();
        }

        /// <summary>
        /// These flags only record that the callbacks fired, for checks made afterwards.
        /// </summary>
        internal void OnBack() => backCalled = true;

        internal void OnClose() => closeCalled = true;
    }

    // ------------------------------------------------------------------
    // Settings rows.
    // ------------------------------------------------------------------
    private sealed class SettingsRowsBuilder
    {
        public StackPanel content;
        public MainWindow owner;

        internal void AddRow(string glyph, string title, string detail, FrameworkElement action)
        {
            // Three columns (36 DIP icon, star-sized label, auto-sized action) and two auto rows;
            // the second row is used only in the compact arrangement.
            var row = new Grid { Padding = new Thickness(16), ColumnSpacing = 14, RowSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The icon has no explicit column or row, so it sits in column 0, row 0.
            row.Children.Add(new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 23, Foreground = Brush(23, 104, 212) });
            var label = new StackPanel { Spacing = 4 };
            label.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            label.Children.Add(Copy(detail, 12));
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 2);
            row.Children.Add(action);
            row.SizeChanged += (_, _) =>
            {
                // Below 620 DIP the label spans columns 1 and 2, and the action moves under it
                // into column 1, row 1, staying aligned with the text rather than the icon.
                var compact = row.ActualWidth < 620;
                Grid.SetColumnSpan(label, compact ? 2 : 1);
                Grid.SetColumn(action, compact ? 1 : 2);
                Grid.SetRow(action, compact ? 1 : 0);
            };
            content.Children.Add(new Border
            {
                Child = row,
                Background = Brush(255, 255, 255),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush(221, 229, 241),
            });
        }

        /// <summary>
        /// async void: the caller does not wait, and control returns at the first await.
        /// </summary>
        internal async void OnCheckUpdate()
        {
            await owner.CheckLocalUpdateAsync();
        }

        internal async void OnChooseDefaultFolder()
        {
            await owner.ChooseFolderAsync();
            // ShowSettings is called only after the folder prompt has finished.
            owner.ShowSettings();
        }
    }

    // ------------------------------------------------------------------
    // Image input card actions.
    // ------------------------------------------------------------------
    private sealed partial class JpgInputCard
    {
        public MainWindow owner;
        public string path;
        public StackPanel actions;
        public Border border;
        public Button rotate;
        public Button remove;
        public Button view;
        public Image picture;
        public TextBlock info;

        internal void OnRotate(object sender, RoutedEventArgs e)
        {
            // Rotation applies only while owner.active is null, and the angle steps through 0, 90,
            // 180 and 270; for example, 270 gives (270+90) % 360 = 0.
            if (owner.active == null)
            {
                owner.jpgAngle = (owner.jpgAngle + 90) % 360;
                owner.RefreshJpgCard();
            }
        }

        /// <summary>
        /// Removes the input by the path stored for this card.
        /// </summary>
        internal void OnRemove(object sender, RoutedEventArgs e) => owner.RemoveToolInput(path);
    }
}
