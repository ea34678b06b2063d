using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Answers the window host's snapshot request. "nativeHostSnapshot" renders the window's root
/// element and returns its pixels as RGBA, 4 bytes each, with the window metadata; any other
/// method is refused with Success false.
/// </summary>
internal static class NativeCapture
{
    internal static async Task<NativeCaptureResult?> CapturePixelsAsync(Window window, JsonObject request)
    {
        if ((string?)request["method"] != "nativeHostSnapshot" || window.Content is not FrameworkElement root) return new NativeCaptureResult();
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(root);
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
        // RenderTargetBitmap yields BGRA, so bytes 0 and 2 of each pixel are swapped to give RGBA.
        for (var i = 0; i + 3 < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        return new NativeCaptureResult
        {
            Success = true, PixelWidth = bitmap.PixelWidth, PixelHeight = bitmap.PixelHeight, Pixels = pixels,
            Host = new NativeCaptureHost("WindowRoot", root.ActualWidth, root.ActualHeight),
            ClientWidth = window.AppWindow.ClientSize.Width, ClientHeight = window.AppWindow.ClientSize.Height,
            EffectiveScale = root.XamlRoot?.RasterizationScale ?? 0
        };
    }
}

internal sealed class NativeCaptureResult
{
    internal bool Success { get; init; }
    internal int PixelWidth { get; init; }
    internal int PixelHeight { get; init; }
    internal byte[] Pixels { get; init; } = [];
    internal NativeCaptureHost? Host { get; init; }
    internal int ClientWidth { get; init; }
    internal int ClientHeight { get; init; }
    internal double EffectiveScale { get; init; }
}

/// <summary>
/// The element the snapshot was taken of and its size in DIPs.
/// </summary>
internal sealed record NativeCaptureHost(string Type, double ContentWidth, double ContentHeight);
