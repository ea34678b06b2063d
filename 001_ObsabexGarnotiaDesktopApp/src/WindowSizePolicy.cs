using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Smallest window size, in physical pixels like AppWindow.Size.
/// </summary>
internal readonly record struct WindowMinimum(int Width, int Height);

/// <summary>
/// Keeps the main window at or above the compact size its layout is built for (1180 × 650
/// effective pixels, scaled to the display the content is on) and tells whether a width or height
/// in effective pixels reaches it.
/// </summary>
internal sealed class WindowSizePolicy
{
    private const double CompactWidth = 1180, CompactHeight = 650;
    private readonly double scale;

    internal WindowSizePolicy(MainWindow window, FrameworkElement? content)
    {
        scale = content?.XamlRoot?.RasterizationScale ?? 1d;
        Minimum = new((int)Math.Ceiling(CompactWidth * scale), (int)Math.Ceiling(CompactHeight * scale));
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = Minimum.Width;
            presenter.PreferredMinimumHeight = Minimum.Height;
        }
    }

    internal WindowMinimum Minimum { get; }

    internal bool EffectiveWidth(double width) => width * scale >= Minimum.Width;

    internal bool EffectiveHeight(double height) => height * scale >= Minimum.Height;
}
