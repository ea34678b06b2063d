namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Keeps progressive PDF construction below the WebView2 bitmap ceiling. Passport
/// detail is expected from a higher capture scale or original uploaded file, never
/// from one unbounded 600 DPI bitmap.
/// </summary>
internal sealed record OutputQualityProfile(uint MaxEdge, double Scale, float JpegQuality)
{
    /// <summary>
    /// Preset keys are exact lowercase strings; any other value, including null, throws.
    /// </summary>
    internal static OutputQualityProfile For(string value) => value switch
    {
        "low" => new(1200, 1, .55f),
        "medium" => new(2400, 2, .80f),
        "high" => new(3600, 3, .95f),
        "original" => new(uint.MaxValue, 1, 1),
        _ => throw new ArgumentException("Preset kualitas tidak valid."),
    };
}
