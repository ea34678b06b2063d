/*
 * Turns a stream of PDF content operators into normalized page boxes for single text strings, so
 * search hits can be drawn over a rendered page. Operator is fed each content operator in order
 * and keeps a simplified graphics state: the current matrix as scale plus translation only, text
 * state, a rectangular clip, and a text position. Glyph is then called for each shown string to
 * measure it, advance the position and return a box in top-left-origin fractions of the visible
 * page. Adjust and UnknownAdvance apply TJ offsets and invalidate the position between glyphs.
 * Once rotation, skew, unknown resources or non-rectangular clips appear, the state is marked
 * unsafe and no box is returned.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace Obsabex.Garnotia.LocalPdf;

sealed class ReaderSearchGeometry(PdfPage page)
{
    PdfPage page = page;
    /// <summary>
    /// Records are immutable and changed only through `with`, so q can push the current instance
    /// and Q can restore it without copying.
    /// </summary>
    State state = new();
    readonly Stack<State> stack = new();
    /// <summary>
    /// Text and line matrix reduced to their diagonal (a, d) and origin; off-diagonal terms only
    /// clear matrixSafe.
    /// </summary>
    double x, y, lineX, lineY, a = 1, d = 1;
    /// <summary>
    /// positioned is false whenever x/y no longer follow the stream reliably, and it is restored
    /// only by BT, Tm, Td, TD, T*, ' or ".
    /// </summary>
    bool positioned = true, matrixSafe = true;
    /// <summary>
    /// Page-space rectangle of the current path, kept only while that path is a single valid re.
    /// </summary>
    Clip? rectangle;
    bool pathPresent, pendingClip;

    internal void Operator(COperator op)
    {
        CSequence args = op.Operands;
        // Missing or non-numeric operands read as NaN, so comparisons such as n(1) == 0 fail and
        // the state becomes unsafe.
        double n(int i) => i < args.Count ? args[i] switch { CInteger v => v.Value, CReal v => v.Value, _ => double.NaN } : double.NaN;
        // Mirrors Td 0 -TL: with d = 1 and Leading 14, lineY drops by 14 and x returns to the line
        // start.
        void nl() { lineY -= d * state.Leading; x = lineX; y = lineY; positioned = matrixSafe; }
        switch (op.Name)
        {
            case "q": stack.Push(state); break;
            // A Q without a matching q yields a fresh state marked unsafe.
            case "Q": state = stack.Count > 0 ? stack.Pop() : new(Safe: false); break;
            // Translation is scaled by the old matrix before the scales are multiplied: ScaleX 2,
            // TranslateX 10, then cm 3 0 0 3 5 7 gives ScaleX 6 and TranslateX 20.
            case "cm": state = state with
            {
                ScaleX = state.ScaleX * n(0), ScaleY = state.ScaleY * n(3), TranslateX = state.TranslateX + state.ScaleX * n(4), TranslateY = state.TranslateY + state.ScaleY * n(5),
                Safe = state.Safe && n(1) == 0 && n(2) == 0
            }; break;
            case "BT": lineX = lineY = x = y = 0; a = d = 1; matrixSafe = positioned = true; break;
            case "Tf": state = state with { Font = (args[0] as CName)?.Name ?? "", Size = n(1) }; break;
            case "Tc": state = state with { Spacing = n(0) }; break;
            case "Tw": state = state with { Word = n(0) }; break;
            case "Tz": state = state with { Scale = n(0) / 100 }; break;
            case "Ts": state = state with { Rise = n(0) }; break;
            case "TL": state = state with { Leading = n(0) }; break;
            // Only a, d and the origin are kept; any nonzero b or c makes later glyphs
            // unplaceable.
            case "Tm": a = n(0); d = n(3); lineX = x = n(4); lineY = y = n(5); matrixSafe = n(1) == 0 && n(2) == 0; positioned = matrixSafe; break;
            case "Td":
            case "TD":
                if (op.Name == "TD") state = state with { Leading = -n(1) };
                // With a = 2, Td 10 -12 moves lineX by 20 and lineY by -12 when d = 1.
                lineX += a * n(0); lineY += d * n(1);
                x = lineX; y = lineY; positioned = matrixSafe;
                break;
            case "T*": case "'": nl(); break;
            case "\"": state = state with { Word = n(0), Spacing = n(1) }; nl(); break;
            case "gs": state = state with { Safe = state.Safe && GraphicsState(op).Safe }; break;
            case "re":
                // The rectangle counts only as the first segment of a path, under an unskewed
                // positive-scale matrix with finite operands and positive width and height.
                rectangle = !pathPresent && state.Safe && state.ScaleX > 0 && state.ScaleY > 0 && args.Count == 4 &&
                    new[] { n(0), n(1), n(2), n(3) }.All(double.IsFinite) && n(2) > 0 && n(3) > 0
                    ? new(state.TranslateX + state.ScaleX * n(0), state.TranslateY + state.ScaleY * n(1), state.TranslateX + state.ScaleX * (n(0) + n(2)), state.TranslateY + state.ScaleY * (n(1) + n(3)))
                    : null;
                pathPresent = true;
                break;
            // Any other path segment makes the path non-rectangular, so a clip built from it
            // cannot be tracked.
            case "m": case "l": case "c": case "v": case "y": case "h": rectangle = null; pathPresent = true; break;
            case "W": case "W*": pendingClip = true; break;
            case "n": case "S": case "s": case "f": case "F": case "f*": case "B": case "B*": case "b": case "b*":
                // The clip takes effect at the painting operator; clips are intersected, so a
                // later rectangle can only narrow Bounds.
                if (pendingClip)
                    if (rectangle == null) state = state with { Safe = false };
                    else state = state with { Bounds = state.Bounds is { } bounds ? new(Math.Max(bounds.Left, rectangle.Left), Math.Max(bounds.Bottom, rectangle.Bottom), Math.Min(bounds.Right, rectangle.Right), Math.Min(bounds.Top, rectangle.Top)) : rectangle };
                rectangle = null; pendingClip = pathPresent = false;
                break;
            // Any text rendering mode other than 0 marks the state unsafe.
            case "Tr": if (n(0) != 0) state = state with { Safe = false }; break;
        }
    }

    // External graphics state objects are part of the draw stream, so missing,
    // non-identical and otherwise unsupported records make the decoded matrix unsafe.
    internal (bool Safe, bool Font) GraphicsState(COperator op)
    {
        try
        {
            // A wrong operand, or a name not found under the page's /ExtGState resources, counts
            // as unsafe and reports a possible font change.
            if (op.Operands.Count != 1 || op.Operands[0] is not CName name ||
                page.Resources.Elements.GetDictionary("/ExtGState")?.Elements.GetDictionary(name.Name) is not { } item)
                return (false, true);
            if (item.Stream != null) return (false, true);
            // A safe state has only its mandatory marker plus small visual-state values.
            if (item.Elements.Count > 4) return (false, item.Elements.ContainsKey("/Font"));
            bool safe = true;
            foreach (string key in item.Elements.Keys)
            {
                PdfItem value = item.Elements[key];
                if (value is PdfReference reference) value = reference.Value;
                // Every key must match: /Type must be /ExtGState, /BM /Normal, /CA and /ca exactly
                // 1, and any other key, /Font included, makes the record unsafe.
                safe &= key switch
                {
                    "/Type" => value is PdfName { Value: "/ExtGState" },
                    "/BM" => value is PdfName { Value: "/Normal" },
                    "/CA" or "/ca" => value switch { PdfInteger v => v.Value == 1, PdfReal v => v.Value == 1, _ => false },
                    _ => false
                };
            }
            return (safe, item.Elements.ContainsKey("/Font"));
        }
        catch (Exception) { return (false, true); }
    }

    // Advances the X position reported by PDF 1.7 TJ after a text string has
    // been drawn, without changing the physical box of that string.
    internal void Adjust(double value) => x -= a * value / 1000 * state.Size * state.Scale;

    // A content stream may modify the active text matrix or line matrix outside
    // the PDF 1.7 Tm/Td/TD movement operands recognized here. The document
    // boundary is therefore omitted instead of fabricated.
    internal void UnknownAdvance() => positioned = false;

    /// <summary>
    /// Returns null when the box cannot be trusted, but still advances x whenever the width is
    /// known, so later glyphs stay aligned.
    /// </summary>
    internal PdfSearchBox? Glyph(string raw)
    {
        double w;
        if (page.Resources.Elements.GetDictionary("/Font")?.Elements.GetDictionary(state.Font) is not { } font ||
            Width(font, raw) is not { } width)
        { positioned = false; return null; }
        double em = width / 1000 * state.Size, ascent, descent;
        var descriptor = font.Elements.GetDictionary("/FontDescriptor");
        string basefont = font.Elements.GetName("/BaseFont");
        // Descriptor metrics are used when present; otherwise fixed ascent and descent values are
        // chosen by the base font name prefix.
        ascent = descriptor?.Elements.ContainsKey("/Ascent") == true ? descriptor.Elements.GetReal("/Ascent") / 1000 : basefont.StartsWith("/Helvetica", StringComparison.Ordinal) ? .718 : basefont.StartsWith("/Times", StringComparison.Ordinal) ? .683 : .85;
        descent = descriptor?.Elements.ContainsKey("/Descent") == true ? descriptor.Elements.GetReal("/Descent") / 1000 : basefont.StartsWith("/Helvetica", StringComparison.Ordinal) ? -.207 : basefont.StartsWith("/Times", StringComparison.Ordinal) ? -.217 : -.22;
        double left = state.TranslateX + state.ScaleX * x;
        double bottom = state.TranslateY + state.ScaleY * (y + d * (state.Rise + state.Size * descent));
        // w holds the right edge, horizontal scaling included.
        w = left + state.ScaleX * a * em * state.Scale;
        double top = state.TranslateY + state.ScaleY * (y + d * (state.Rise + state.Size * ascent));
        // Word spacing is added only when the string is exactly one space.
        x += a * (em + state.Spacing + (raw == " " ? state.Word : 0)) * state.Scale;
        if (!positioned || !state.Safe || pendingClip || state.Size <= 0 || state.Scale <= 0 || a <= 0 || d <= 0 || state.ScaleX <= 0 || state.ScaleY <= 0 ||
            state.Bounds is { } bounds && (left < bounds.Left || w > bounds.Right || bottom < bounds.Bottom || top > bounds.Top)) return null;
        // CropBox is used when it has a positive size, otherwise MediaBox.
        var p = page.CropBox.Width <= 0 || page.CropBox.Height <= 0 ? page.MediaBox : page.CropBox;
        double pageWidth = p.Width, height = p.Height;
        if (pageWidth <= 0 || height <= 0) return null;
        left -= p.X1; w -= p.X1; bottom -= p.Y1; top -= p.Y1;
        // PDF 1.7 ISO 32000-1:2008, section 7.7.3.3, defines page rotation as a
        // clockwise presentation rotation; CropBox remains its visual coordinate origin.
        int r = ((page.Rotate % 360) + 360) % 360;
        // Each corner is mapped to fractions with a top-left origin; on an unrotated 600x800 page,
        // a corner at (60, 710) becomes (0.1, 0.1125). Rotations other than multiples of 90
        // produce NaN and are rejected below.
        var points = new[] { (left, bottom), (left, top), (w, bottom), (w, top) }.Select(p => r switch
        {
            0 => (p.Item1 / pageWidth, 1 - p.Item2 / height),
            90 => (p.Item2 / height, p.Item1 / pageWidth),
            180 => (1 - p.Item1 / pageWidth, p.Item2 / height),
            270 => (1 - p.Item2 / height, 1 - p.Item1 / pageWidth),
            _ => (double.NaN, double.NaN)
        }).ToArray();
        double minX = points.Min(p => p.Item1), maxX = points.Max(p => p.Item1), minY = points.Min(p => p.Item2), maxY = points.Max(p => p.Item2);
        // Boxes outside the page or with no area are dropped.
        if (new[] { minX, maxX, minY, maxY }.Any(v => !double.IsFinite(v) || v < 0 || v > 1) || maxX <= minX || maxY <= minY) return null;
        return new PdfSearchBox(minX, minY, maxX - minX, maxY - minY);
    }

    static double? Width(PdfDictionary font, string raw)
    {
        int key = raw.Aggregate(0, (value, c) => value * 256 + c);
        if (font.Elements.GetName("/Subtype") == "/Type0")
        {
            // PDF 1.7 ISO 32000-1:2008, sections 9.7.4 and 9.7.5, specifies
            // the W and DW metrics for a descendant CIDFont.
            if (font.Elements.GetName("/Encoding") != "/Identity-H") return null;
            var descendant = font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0);
            if (descendant == null) return null;
            var widths = descendant.Elements.GetArray("/W");
            if (widths != null)
                for (int i = 0; i < widths.Elements.Count;)
                {
                    int from = widths.Elements.GetInteger(i++);
                    if (i >= widths.Elements.Count) return null;
                    if (widths.Elements[i] is PdfArray array) { i++; if (key >= from && key - from < array.Elements.Count) return Valid(array.Elements.GetReal(key - from)); }
                    else { int to = widths.Elements.GetInteger(i++); if (i >= widths.Elements.Count) return null; double value = widths.Elements.GetReal(i++); if (key >= from && key <= to) return Valid(value); }
                }
            // Codes not listed in W fall back to DW, or 1000 when DW is absent.
            return Valid(descendant.Elements.ContainsKey("/DW") ? descendant.Elements.GetReal("/DW") : 1000);
        }
        var simpleWidths = font.Elements.GetArray("/Widths");
        int code = key - font.Elements.GetInteger("/FirstChar");
        // Simple fonts index Widths by code minus FirstChar. A font with a descriptor but no
        // Widths is rejected; otherwise the width is looked up by base font name.
        return simpleWidths != null ? code < 0 || code >= simpleWidths.Elements.Count ? null : Valid(simpleWidths.Elements.GetReal(code)) : font.Elements.ContainsKey("/FontDescriptor") ? null : PdfOperations.SearchStandardWidth(font.Elements.GetName("/BaseFont").TrimStart('/'), key);
    }

    /// <summary>
    /// Accepts widths in (0, 4000]; others are treated as unknown.
    /// </summary>
    static double? Valid(double value) => double.IsFinite(value) && value > 0 && value <= 4000 ? value : null;
    /// <summary>
    /// Graphics state in which the matrix is kept only as scales and translations, and Bounds is
    /// the clip in page space, null meaning unclipped.
    /// </summary>
    private sealed record State(double ScaleX = 1, double ScaleY = 1, double TranslateX = 0, double TranslateY = 0, string Font = "", double Size = 0,
        double Spacing = 0, double Word = 0, double Scale = 1, double Rise = 0, double Leading = 0, bool Safe = true, Clip? Bounds = null);
    private sealed record Clip(double Left, double Bottom, double Right, double Top);
}
