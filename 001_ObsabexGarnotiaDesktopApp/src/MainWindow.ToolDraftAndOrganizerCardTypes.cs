/*
 * Declares small types nested in MainWindow: immutable records for a screen entry and a tool's
 * draft settings, a card that creates and holds the controls and transforms for one organizer
 * page, a holder for the page-transfer confirmation dialog and its fixed texts, and a plain
 * mutable holder describing one preview raster.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial record MergeClosedNoticeState
    {
    }
    private sealed record Screen(string Title, Action Open, string Tool);
    /// <summary>
    /// Quality falls back to "medium" when omitted. Files is an array, so the record's generated
    /// equality compares array references: two drafts listing the same files in different arrays
    /// are not equal.
    /// </summary>
    private sealed record ToolDraft(string[] Files, string Pages, string Text, string Output, int Rotation, double Margin, string Quality = "medium");
    /// <summary>
    /// The constructor only creates the elements; it does not nest them in one another or assign
    /// Angle or Position to any element.
    /// </summary>
    private sealed class OrganizerCard
    {
        internal OrganizerPage Page;
        internal readonly ContentControl Root;
        internal readonly Border Frame;
        internal readonly Image Picture;
        internal readonly TextBlock Number;
        internal readonly TextBlock Origin;
        internal readonly StackPanel Actions;
        internal readonly Microsoft.UI.Xaml.Media.RotateTransform Angle;
        internal readonly Microsoft.UI.Xaml.Media.TranslateTransform Position;
        internal Microsoft.UI.Xaml.Media.Animation.Storyboard Motion;
        internal double X;
        internal double Y;
        internal bool Hover;
        public OrganizerCard(OrganizerPage page) { Page = page;
            Root = new ContentControl { Width = OrganizerCardWidth, Height = OrganizerCardHeight, IsTabStop = true,
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch};
            Frame = new Border { Background = Brush(255, 255, 255), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(12)};
            // The picture box is fixed at 154 by 194, and Uniform stretch keeps the page's aspect
            // ratio inside it; the centre render origin makes a render transform turn or scale
            // about the middle.
            Picture = new Image { Width = 154, Height = 194, Stretch = Stretch.Uniform, RenderTransformOrigin = new Windows.Foundation.Point(.5, .5)};
            Number = new TextBlock { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, FontSize = 12 };
            Origin = new TextBlock { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
            // Actions start hidden and ignore hit testing, so they neither show nor take pointer
            // input until both Opacity and IsHitTestVisible change.
            Actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 3, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Opacity = 0, IsHitTestVisible = false};
            // X and Y start as NaN to mark a position not yet set; any comparison against NaN is
            // false.
            Angle = new Microsoft.UI.Xaml.Media.RotateTransform(); Position = new Microsoft.UI.Xaml.Media.TranslateTransform(); X = double.NaN; Y = double.NaN; }
    }
    private sealed class OrganizerTransferDialogView
    {
        /// <summary>
        /// Dialog, Replace and Return must be set in the object initializer; Result is optional and
        /// starts as None.
        /// </summary>
        internal required ContentDialog Dialog;
        internal required Button Replace, Return;
        internal ContentDialogResult Result;
        // The texts ShowOrganizerTransferDialogAsync shows; BuildOrganizerTransferConfirmation uses the same ones.
        internal string Title = "Ganti susunan halaman?", Summary = "Dokumen Gabung PDF akan menggantikan susunan yang sedang terbuka di Atur halaman.";
        internal string ReplacementAction = "Gunakan dokumen ini", BackText = "Kembali ke Gabung PDF";
    }
    private sealed class PreviewRaster
    {
        internal uint Page;
        internal uint Width;
        internal int Generation;
        internal bool Refreshing;
        internal string Path = "";
        internal string Password = "";
    }
}
