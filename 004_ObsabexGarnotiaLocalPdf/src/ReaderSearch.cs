/*
 * Searches one local PDF for a text term and reports each match with a snippet, its page and,
 * where possible, highlight boxes. Execute validates the request and file, then calls ExtractPage
 * for every page in order. ExtractPage rebuilds the page text from its content stream operators
 * and keeps one position entry per character from ReaderSearchGeometry. ReadFont and ReadCMap turn
 * font codes into Unicode, with a null map meaning "unreadable". Execute then scans that text
 * case-insensitively, and MatchBoxes condenses the glyph boxes of each hit.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Obsabex.Garnotia.LocalPdf;

internal static class ReaderSearch {
    /// <summary>
    /// MaxPageCharacters caps the extracted text of a single page; MaxHits caps the hits for the
    /// whole document.
    /// </summary>
    private const int MaxPageCharacters = 250_000, MaxHits = 100;
    /// <summary>
    /// Pages are extracted and scanned one at a time, so hits come out in page order and then in
    /// text order within a page.
    /// </summary>
    internal static PdfReply Execute(PdfRequest request) {
        // The term's whitespace is collapsed the same way Append collapses extracted text, so
        // multi-word terms line up with it. A term can never contain '\0', so no match can span
        // the '\0' markers that stand for unreadable content.
        string term = Normalize(request.Text ?? "").Trim(); if (term.Length is < 1 or > 200 || term.Contains('\0')) throw new InputException("Isi pencarian 1–200 karakter.");
        if (request.Inputs.Length != 1) throw new InputException("Pencarian memerlukan satu PDF lokal.");
        // This rejects paths starting with \\, non-.pdf extensions, and files that are empty or
        // larger than 104,857,600 bytes (100 × 1024 × 1024).
        string path = Path.GetFullPath(request.Inputs[0]); if (path.StartsWith(@"\\", StringComparison.Ordinal) || !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length is <= 0 or > 104_857_600L) throw new InputException("Pilih satu PDF lokal maksimal 100 MB.");
        using PdfDocument source = PdfReader.Open(path, ""); if (source.SecuritySettings.IsEncrypted) throw new InputException("Pencarian PDF terlindungi belum didukung. Mode baca tetap tersedia.");
        if (source.PageCount is < 1 or > 1000) throw new InputException("Batas pencarian: 1–1000 halaman.");
        List<PdfSearchHit> hits = []; int pagesWithText = 0, partialPages = 0, spans = 0; bool truncated = false;
        for (int index = 0; index < source.PageCount; index++) {
            var (text, partial, positions) = ExtractPage(source.Pages[index]);
            // A page counts as having text if it holds at least one character that is neither a
            // '\0' marker nor whitespace.
            if (text.Any(c => c != '\0' && !char.IsWhiteSpace(c))) pagesWithText++;
            if (partial) partialPages++;
            // The search resumes after the end of each match, so matches never overlap: "aa" in
            // "aaa" yields one hit.
            for (int at = 0; at <= text.Length - term.Length; ) {
                int match = text.IndexOf(term, at, StringComparison.OrdinalIgnoreCase); if (match < 0) break;
                // The check happens before adding, so a 101st match sets truncated. Later pages
                // set it again on their first match.
                if (hits.Count == MaxHits) { truncated = true; break; }
                // The snippet keeps up to 30 characters on each side and shows at most 80
                // characters of the term. For example, a match at 50 with length 5 in 200
                // characters gives left 20 and right 85.
                int left = Math.Max(0, match - 30), right = Math.Min(text.Length, match + Math.Min(term.Length, 80) + 30);
                // Whitespace is skipped because it carries no glyph box. positions is aligned
                // index-for-index with text.
                var hitBoxes = MatchBoxes(Enumerable.Range(match, term.Length).Where(i => !char.IsWhiteSpace(text[i])).Select(i => positions[i]).ToArray());
                // There is a shared budget of 256 boxes across all hits. A hit that would exceed
                // it is still recorded, but without boxes.
                if (spans + (hitBoxes?.Length ?? 0) > 256) hitBoxes = null;
                spans += hitBoxes?.Length ?? 0;
                // In the example above, the highlight offset is 50 − 20 + 1 = 31, where the +1
                // accounts for the leading "…". For terms over 80 characters, the highlight length
                // is clipped at the snippet's end.
                hits.Add(new(index, (left > 0 ? "…" : "") + text[left..right].Replace('\0', ' ') + (right < text.Length ? "…" : ""), hits.Count, match - left + (left > 0 ? 1 : 0), Math.Min(term.Length, right - match), hitBoxes)); at = match + term.Length;
            }
        }
        return new(true, "Pencarian selesai.", source.PageCount, 0, null, null, null, new(hits.ToArray(), pagesWithText, partialPages, truncated));
    }
    /// <summary>
    /// When a font has no /Encoding entry, these base font names are read with the standard
    /// encoding.
    /// </summary>
    private static readonly HashSet<string> StandardFonts = new(StringComparer.Ordinal) { "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique", "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic", "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique" };
    /// <summary>
    /// Returns null if any glyph lacks a box. A null box comes from a character added without one,
    /// such as a marker.
    /// </summary>
    private static PdfSearchBox[]? MatchBoxes(PdfSearchBox[] glyphs) {
        if (glyphs.Any(g => g is null)) return null; List<PdfSearchBox> merged = [];
        foreach (var box in glyphs.Select(g => g)!.Distinct()) {
            // A box is merged only into the last merged box, in two cases. The first is the same Y
            // and height with edges touching horizontally: (X 10, W 5) and (X 15, W 5) become (X
            // 10, W 10). The second is the same X and width with edges touching vertically.
            if (merged.Count > 0) { var previous = merged[^1]; if (Math.Abs(previous.Y - box.Y) < 0.00001 && Math.Abs(previous.Height - box.Height) < 0.00001 && (Math.Abs(previous.X + previous.Width - box.X) < 0.005 || Math.Abs(box.X + box.Width - previous.X) < 0.005)) { double left = Math.Min(previous.X, box.X); merged[^1] = previous with { X = left, Width = Math.Max(previous.X + previous.Width, box.X + box.Width) - left }; continue; } if (Math.Abs(previous.X - box.X) < 0.00001 && Math.Abs(previous.Width - box.Width) < 0.00001 && (Math.Abs(previous.Y + previous.Height - box.Y) < 0.005 || Math.Abs(box.Y + box.Height - previous.Y) < 0.005)) { double bottom = Math.Min(previous.Y, box.Y); merged[^1] = previous with { Y = bottom, Height = Math.Max(previous.Y + previous.Height, box.Y + box.Height) - bottom }; continue; } }
            merged.Add(box);
        }
        // An empty result, or more than 16 separate boxes, yields no highlight.
        return merged.Count is > 0 and <= 16 ? [.. merged] : null;
    }
    private static (string Text, bool Partial, List<PdfSearchBox> Positions) ExtractPage(PdfPage page) {
        // Append turns any whitespace into one space and drops repeats, adding one position per
        // appended character.
        StringBuilder text = new(); bool partial = false; List<PdfSearchBox> positions = []; void Append(string value, PdfSearchBox? box = null) { foreach (char character in value) { if (char.IsWhiteSpace(character) && text.Length > 0 && text[^1] == ' ') continue; text.Append(char.IsWhiteSpace(character) ? ' ' : character); positions.Add(box!); } }
        void Space() { if (text.Length > 0 && text[^1] != ' ') Append(" "); }
        // Unknown marks the page partial and inserts a '\0' marker so that words on either side of
        // unreadable content do not join.
        void Unknown() { partial = true; Append("\0"); }
        var geometry = new ReaderSearchGeometry(page);
        try {
            var singleContent = (PdfDictionary)page.Contents.CreateSingleContent(); var rawContent = singleContent.Stream;
            // Oversized streams (over 4 MiB filtered or 8 MiB unfiltered) return no text, marked
            // partial.
            if (rawContent.Value.Length > 4_194_304 || rawContent.UnfilteredValue.Length > 8_388_608) return ("", true, []);
            var resources = page.Resources; var fonts = resources.Elements.GetDictionary("/Font"); Dictionary<string, FontMap?> maps = [];
            var content = ContentReader.ReadContent(page); if (content.Count > 100_000) return ("", true, []);
            string font = "";
            Stack<string> state = []; bool inside = false;
            // This loop never reads annotation text, so a page with annotations is reported as
            // partial.
            var annotations = page.Elements.GetArray("/Annots"); if (annotations?.Elements is { Count: > 0 }) partial = true;
            foreach (var item in content) {
                if (text.Length >= MaxPageCharacters) { partial = true; break; }
                if (item is not COperator op) { Unknown(); continue; }
                // Every operator goes to the geometry tracker first, including ones the switch
                // ignores, so its state follows the whole stream.
                var operands = op.Operands; geometry.Operator(op);
                switch (op.Name) {
                // q saves only the current font name. Past 256 nested saves, the text gathered so
                // far is returned as partial.
                case "q": if (state.Count >= 256) return (text.ToString(), true, positions); state.Push(font); break;
                case "Q": font = state.Count > 0 ? state.Pop() : ""; break;
                case "BT": inside = true; Space(); break;
                case "ET": inside = false; Space(); break;
                case "Tf": if (operands is [CName name, _]) font = name.Name; else Unknown(); break;
                case "Tm" or "Td" or "TD" or "T*": Space(); break;
                case "Tj": if (operands is [CString value]) Show(value); else Unknown(); break;
                case "TJ":
                    if (operands is not [CArray array]) { Unknown(); break; }
                    // TJ numbers are in thousandths of text space units. An adjustment of -120 or
                    // less moves the next glyph far enough right to count as a word gap.
                    foreach (var element in array) if (element is CString part) Show(part); else if (element is CInteger or CReal) {
                        double number = element is CInteger integer ? integer.Value : ((CReal)element).Value;
                        geometry.Adjust(number);
                        if (number <= -120) Space();
                    }
                    break;
                case "'" or "\"": Space(); if (operands.Count > 0 && operands[^1] is CString quoted) Show(quoted); else Unknown(); break;
                case "gs":
                    // A '\0' marker separates text across the state change without marking the
                    // page partial; the page becomes partial only when geometry rejects the state.
                    var (valid, reset) = geometry.GraphicsState(op); Append("\0");
                    if (!valid) partial = true;
                    if (reset) font = "";
                    break;
                // XObjects, inline images and marked content are not read, so they become markers.
                case "Do" or "BI" or "ID" or "EI" or "BDC": Unknown(); break;
                }
            }
            void Show(CString value) {
                if (!inside) { Unknown(); return; }
                // Font maps are cached by resource name, including null results, so each font is
                // parsed at most once per page.
                if (!maps.TryGetValue(font, out FontMap? map)) maps[font] = map = font.StartsWith('/') && fonts?.Elements.GetDictionary(font) is PdfDictionary target ? ReadFont(target) : null;
                // A string whose length is not a multiple of the code width cannot be split into
                // codes. Geometry is told the advance is unknown.
                if (map is null || value.Value.Length % map.Width != 0) { geometry.UnknownAdvance(); Unknown(); return; }
                for (int offset = 0; offset < value.Value.Length; offset += map.Width) {
                    if (text.Length >= MaxPageCharacters) { Unknown(); return; }
                    // Each code is a width-character slice, matching the single-character keys of
                    // ReadFont and the Latin1 keys of ReadCMap.
                    string code = value.Value.Substring(offset, map.Width);
                    var glyph = geometry.Glyph(code);
                    if (map.Codes.TryGetValue(code, out string? character)) Append(character, glyph); else Unknown();
                }
            }
        } catch (Exception) { partial = true; }
        return (text.ToString(), partial, positions);
    }
    /// <summary>
    /// Runs of whitespace collapse to one space, mirroring Append.
    /// </summary>
    private static string Normalize(string text) { StringBuilder result = new(text.Length); bool space = false; foreach (char c in text) { if (char.IsWhiteSpace(c)) { if (!space) result.Append(' '); space = true; } else { result.Append(c); space = false; } } return result.ToString(); }
    /// <summary>
    /// Width is the number of characters per code (1 or 2), and Codes maps each code to its Unicode
    /// text.
    /// </summary>
    private sealed record FontMap(int Width, Dictionary<string, string> Codes);
    private static FontMap? ReadFont(PdfDictionary font) {
        // A /ToUnicode map takes precedence over any encoding.
        if (font.Elements.ContainsKey("/ToUnicode")) return ReadCMap(font.Elements.GetDictionary("/ToUnicode"));
        string subtype = font.Elements.GetName("/Subtype"), baseName = font.Elements.GetName("/BaseFont").TrimStart('/');
        // Only Type1 and TrueType fonts with a named encoding are handled; an encoding given as a
        // dictionary or reference yields no map.
        if (subtype is not ("/Type1" or "/TrueType") || font.Elements["/Encoding"] is PdfDictionary or PdfReference) return null;
        string encoding = font.Elements.GetName("/Encoding"); bool standard = encoding == "/StandardEncoding" || (string.IsNullOrEmpty(encoding) && StandardFonts.Contains(baseName));
        if (encoding != "/WinAnsiEncoding" && !standard) return null;
        Dictionary<string, string> codes = [];
        // Printable ASCII from 0x20 to 0x7E maps to itself under both encodings.
        for (int value = 0x20; value <= 0x7E; value++) codes[((char)value).ToString()] = ((char)value).ToString();
        if (standard) { codes["'"] = "’"; codes["`"] = "‘"; }
        else {
            for (int value = 0xA0; value <= 0xFF; value++) codes[((char)value).ToString()] = ((char)value).ToString();
            const string W = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";
            // Table position i maps code 0x80 + i. Entries of '\0' leave that code unmapped.
            for (int i = 0; i < W.Length; i++) if (W[i] != 0) codes[((char)(0x80 + i)).ToString()] = W[i].ToString();
        }
        return new(1, codes);
    }
    private static FontMap? ReadCMap(PdfDictionary? unicode) {
        if (unicode?.Stream is null) return null;
        // Streams over 1 MiB are refused.
        var data = unicode.Stream.UnfilteredValue; if (data.Length > 1_048_576) return null;
        // A CMap that builds on another CMap cannot be resolved here, so it is refused.
        string content = Encoding.ASCII.GetString(data); if (content.Contains("usecmap", StringComparison.Ordinal)) return null;
        Dictionary<string, string> codes = []; int width = 0; bool invalid = false;
        var strictUnicode = new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true);
        void Map(string source, string target) {
            // Sources must be 1 or 2 bytes. Targets must be whole UTF-16 units, at most 32 bytes.
            if (source.Length is not (2 or 4) || target.Length is 0 or > 64 || target.Length % 4 != 0) { invalid = true; return; }
            // All codes in one map must share one width; a mix invalidates the whole map.
            if (width != 0 && width != source.Length / 2) { invalid = true; return; } width = source.Length / 2;
            string key = Encoding.Latin1.GetString(Convert.FromHexString(source));
            codes[key] = strictUnicode.GetString(Convert.FromHexString(target));
        }
        foreach (Match block in FindMatches(content, "beginbfchar(.*?)endbfchar")) foreach (Match pair in FindMatches(block.Groups[1].Value, @"<([0-9a-fA-F]+)>\s*<([0-9a-fA-F]+)>")) Map(pair.Groups[1].Value, pair.Groups[2].Value);
        foreach (Match block in FindMatches(content, "beginbfrange(.*?)endbfrange")) foreach (Match range in FindMatches(block.Groups[1].Value, @"<([0-9a-fA-F]+)>\s*<([0-9a-fA-F]+)>\s*(<([0-9a-fA-F]+)>|\[([^\]]*)\])")) {
            string start = range.Groups[1].Value, end = range.Groups[2].Value; if (start.Length is not (2 or 4) || start.Length != end.Length) { invalid = true; continue; }
            int a = int.Parse(start, NumberStyles.HexNumber, CultureInfo.InvariantCulture), b = int.Parse(end, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (b < a || b - a > 4096) { invalid = true; continue; }
            // Each following code's target is the previous one plus one, carried across bytes:
            // <0041> <0043> <0061> maps to 0061, 0062 and 0063, and 00FF would be followed by
            // 0100.
            if (range.Groups[4].Success) { var first = Convert.FromHexString(range.Groups[4].Value); if (first.Length is 0 or > 32 || first.Length % 2 != 0) { invalid = true; continue; } for (int n = a; n <= b; n++) { Map(n.ToString(start.Length == 2 ? "X2" : "X4", CultureInfo.InvariantCulture), Convert.ToHexString(first)); for (int i = first.Length - 1; i >= 0 && ++first[i] == 0; i--) {} } continue; }
            // The array form needs exactly one destination per code in the range.
            var values = FindMatches(range.Groups[5].Value, @"<([0-9a-fA-F]+)>"); if (values.Count != b - a + 1) { invalid = true; continue; }
            for (int n = a, value = 0; value < values.Count; n++, value++) Map(n.ToString(start.Length == 2 ? "X2" : "X4", CultureInfo.InvariantCulture), values[value].Groups[1].Value);
        }
        // One invalid entry discards the whole map, and the font's text then becomes markers.
        return invalid || width is 0 || codes.Count == 0 ? null : new(width, codes);
    }
    /// <summary>
    /// Singleline lets begin/end blocks span lines. A match running past 250 ms throws a timeout.
    /// </summary>
    internal static MatchCollection FindMatches(string input, string pattern) => System.Text.RegularExpressions.Regex.Matches(input, pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
}
