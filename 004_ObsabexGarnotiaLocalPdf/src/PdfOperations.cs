/*
 * Runs the local PDF tools through one dispatcher: Execute validates the request and routes it by
 * tool name to merging, image conversion, page selection, arrangement, splitting, per-page
 * modification or the editor. Each writing path ends either in SaveValidated or in Split's own
 * per-page check, and both reopen the written result to confirm its page count. The text editor
 * has two halves. ReadOriginalText scans a page's content operators, tracks a simplified graphics
 * and text state, and reports text runs whose encoding, widths and position it can reproduce.
 * ReplaceOriginalText later re-reads the same page, matches runs by id and original text, and
 * rewrites their show operators, while AddEditorMarks applies those rewrites before drawing new
 * marks with XGraphics.
 */
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
namespace Obsabex.Garnotia.LocalPdf;

internal static partial class PdfOperations
{
    /// <summary>
    /// Input size limit in bytes (100 × 1024 × 1024), used per file by the editor checks and for
    /// the summed size of all inputs in Execute.
    /// </summary>
    private const long MaxBytes = 104857600;
    /// <summary>
    /// Page limit shared by Open, ParsePages, Merge and Arrange, both for source documents and for
    /// the pages a result may hold.
    /// </summary>
    private const int MaxPages = 1000;
    /// <summary>
    /// Answers the "edit-check" tool without writing anything: it opens the single input, applies
    /// the editor's document rules and returns each page's width and height in points so the editor
    /// can lay out its canvas.
    /// </summary>
    private static PdfReply InspectEditorDocument(PdfRequest request)
    {
        // Only one PDF is accepted here, and its own size is checked because Execute returns to
        // this method before it checks the summed input size.
        if (request.Inputs.Length != 1 || new FileInfo(request.Inputs[0]).Length > MaxBytes) throw new InputException("Pilih satu PDF, maksimal 100 MB.");
        using var document = Open(request.Inputs[0], "", PdfDocumentOpenMode.Modify);
        ValidateEditorDocument(document);
        return new PdfReply(true, "Dokumen siap diedit.", document.PageCount, 0, [.. document.Pages.Cast<PdfPage>().Select(p => new EditorPageSize(p.Width.Point, p.Height.Point))]);
    }

    /// <summary>
    /// Throws when the document or any page uses a feature the editor cannot reproduce; both
    /// inspection and saving call it, so a document that passes inspection is checked the same way
    /// again before marks are written.
    /// </summary>
    private static void ValidateEditorDocument(PdfDocument document)
    {
        // A form dictionary, a permissions dictionary (used for signature-based permissions) or
        // encryption rejects the whole document before any page is examined.
        if (document.Internals.Catalog.Elements.ContainsKey("/AcroForm") || document.SecuritySettings.IsEncrypted || document.Internals.Catalog.Elements.ContainsKey("/Perms")) throw new InputException("Editor belum mendukung PDF formulir, bertanda tangan digital, atau terenkripsi.");
        foreach (var page in document.Pages)
        {
            // Editor coordinates assume an unrotated page whose media box starts at the origin,
            // with any crop box equal to the media box and a user unit of 1, so that one editor
            // unit equals one PDF point on the visible page.
            if (page.Rotate != 0 || page.MediaBox.X1 != 0 || page.MediaBox.Y1 != 0 ||
                (page.Elements.ContainsKey("/CropBox") && !page.CropBox.Equals(page.MediaBox)) ||
                (page.Elements.ContainsKey("/UserUnit") && page.Elements.GetReal("/UserUnit") != 1)) throw new InputException("Editor belum mendukung PDF dengan rotasi atau area potong khusus.");
            // Pages narrower or shorter than 40 pt, or larger than 2250 pt in either direction,
            // are refused.
            if (page.Width.Point is < 40 or > 2250 || page.Height.Point is < 40 or > 2250) throw new InputException("Ukuran halaman belum didukung editor.");
        }
    }

    /// <summary>
    /// Saves the "edit" tool's result: text replacements are applied first, then every other mark
    /// is validated and drawn onto its page, and the document is written through SaveValidated,
    /// whose page count is returned.
    /// </summary>
    private static int AddEditorMarks(PdfRequest request)
    {
        // A password is refused up front because the editor document is always treated as
        // unencrypted.
        if (!string.IsNullOrEmpty(request.Password)) throw new InputException("Editor belum mendukung PDF terenkripsi.");
        var marks = request.Marks;
        // Between 1 and 100 marks are required; a null array also fails this pattern.
        if (marks is not { Length: > 0 and <= 100 }) throw new InputException("Tambahkan 1–100 objek sebelum menyimpan.");
        using var document = Open(request.Inputs[0], request.Password, PdfDocumentOpenMode.Modify);
        ValidateEditorDocument(document);
        // Original-text rewriting runs before any mark is drawn, so the content it re-reads and
        // matches against source ids has not yet gained the marks' drawing operators.
        ReplaceOriginalText(document, [.. marks.Where(m => m.Kind == "replace-text")]);
        foreach (var mark in marks)
        {
            // Replace-text marks were already handled above and are only skipped here.
            if (mark.Kind == "replace-text") continue;
            // Mark coordinates are in points from the page's top-left corner, the default
            // XGraphics origin, and must be finite, non-negative and have a positive box; Size
            // (font size or stroke width) must lie in 1–72.
            if (mark is null || mark.Page is < 0 || mark.Page >= document.PageCount || !new[] { mark.X, mark.Y, mark.Width, mark.Height, mark.Size }.All(double.IsFinite) ||
                mark.X < 0 || mark.Y < 0 || mark.Width <= 0 || mark.Height <= 0 || mark.Size is < 1 or > 72) throw new InputException("Posisi atau ukuran objek tidak valid.");
            var page = document.Pages[mark.Page];
            // The page geometry is checked again for each mark, because the drawing coordinates
            // only line up with the visible page under these conditions.
            if (page.Rotate != 0 || page.MediaBox.X1 != 0 || page.MediaBox.Y1 != 0 ||
                (page.Elements.ContainsKey("/CropBox") && !page.CropBox.Equals(page.MediaBox))) throw new InputException("Editor awal belum mendukung halaman diputar atau dipotong. Tidak ada hasil diterbitkan.");
            // The whole box must fit on the page. For example, X = 500 and Width = 120 on a 595 pt
            // wide page gives 620 > 595, so the mark is rejected.
            if (mark.X + mark.Width > page.Width.Point || mark.Y + mark.Height > page.Height.Point) throw new InputException("Objek melewati tepi halaman. Perkecil atau pindahkan objek.");
            // Colour must be exactly "#" plus six hex digits. For example, "#1E90FF" parses to
            // 0x1E90FF.
            if (mark.Color is not { Length: 7 } || mark.Color[0] != '#' || !uint.TryParse(mark.Color.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var rgb)) throw new InputException("Warna objek tidak valid.");
            // The parsed value is split into red, green and blue bytes; for 0x1E90FF that gives
            // 30, 144 and 255, always fully opaque.
            var xcolor = XColor.FromArgb((int)((rgb >> 16) & 0xff), (int)((rgb >> 8) & 0xff), (int)(rgb & 0xff));
            // A fresh XGraphics is created for each mark and disposed at the end of the loop
            // iteration, which appends that mark's drawing to the page content.
            using var graphics = XGraphics.FromPdfPage(page);
            var pen = new XPen(xcolor, mark.Size);
            switch (mark.Kind)
            {
                case "text":
                    // Added text is limited to one line of printable ASCII, space through tilde,
                    // at most 200 characters.
                    if (string.IsNullOrWhiteSpace(mark.Text) || mark.Text.Length > 200 || mark.Text.Any(c => c is < ' ' or > '~')) throw new InputException("Teks tambahan saat ini mendukung satu baris huruf Latin dasar, maksimal 200 karakter.");
                    var font = new XFont("Arial", mark.Size);
                    var measured = graphics.MeasureString(mark.Text, font);
                    // The text is measured with the chosen font and must fit inside the box in
                    // both directions; it is never wrapped or scaled down.
                    if (measured.Width > mark.Width || measured.Height > mark.Height) throw new InputException("Teks melebihi kotaknya. Perbesar kotak atau kecilkan ukuran font.");
                    graphics.DrawString(mark.Text, font, new XSolidBrush(xcolor), new XRect(mark.X, mark.Y, mark.Width, mark.Height), XStringFormats.TopLeft);
                    break;
                case "rectangle" or "ellipse":
                    // The stroke must be thinner than the box's smaller side, otherwise the inset
                    // shape below would have zero or negative size.
                    if (mark.Size >= Math.Min(mark.Width, mark.Height)) throw new InputException("Ketebalan garis melebihi ukuran bentuk.");
                    // The outline is inset by half the stroke so the stroke's outer edge stays on
                    // the box. For example, X = 10, Width = 100 and Size = 4 draw from 12 with
                    // width 96, and the stroke spans 10 to 110.
                    var offset = mark.Size / 2;
                    if (mark.Kind == "rectangle") graphics.DrawRectangle(pen, mark.X + offset, mark.Y + offset, mark.Width - mark.Size, mark.Height - mark.Size);
                    else graphics.DrawEllipse(pen, mark.X + offset, mark.Y + offset, mark.Width - mark.Size, mark.Height - mark.Size);
                    break;
                case "image":
                    // ImageIndex points at another entry of Inputs; index 0 is the PDF being
                    // edited, so valid values start at 1.
                    if (mark.ImageIndex < 1 || mark.ImageIndex >= request.Inputs.Length) throw new InputException("Gambar tambahan tidak ditemukan.");
                    var imagePath = request.Inputs[mark.ImageIndex];
                    // Each image file may be at most 10 MB (10 × 1024 × 1024 bytes) and must have
                    // a PNG or JPEG extension, compared case-insensitively.
                    if (new FileInfo(imagePath).Length > 10485760 || Path.GetExtension(imagePath).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg")) throw new InputException("Gunakan gambar JPG/PNG maksimal 10 MB.");
                    // Pixel area is checked as a long so large dimensions cannot overflow; the
                    // image is stretched to the mark's box without keeping its aspect ratio.
                    using (var img = XImage.FromFile(imagePath)) { if ((long)img.PixelWidth * img.PixelHeight > 20000000) throw new InputException("Gambar dibatasi 20 megapiksel."); graphics.DrawImage(img, mark.X, mark.Y, mark.Width, mark.Height); }
                    break;
                case "line":
                    // Without points, the line runs from the box's top-left corner to its
                    // bottom-right corner.
                    if (mark.Points is null) graphics.DrawLine(pen, mark.X, mark.Y, mark.X + mark.Width, mark.Y + mark.Height);
                    else
                    {
                        // With points, exactly two endpoints are required, each relative to the
                        // box's top-left corner and lying within the box.
                        if (mark.Points is not { Length: 2 } ends || ends.Any(p => p is null || !double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < 0 || p.Y < 0 || p.X > mark.Width || p.Y > mark.Height)) throw new InputException("Titik garis tidak valid.");
                        graphics.DrawLine(pen, mark.X + ends[0].X, mark.Y + ends[0].Y, mark.X + ends[1].X, mark.Y + ends[1].Y);
                    }
                    break;
                case "pen":
                    // A freehand stroke needs 2–300 points, all relative to the box and inside it.
                    if (mark.Points is not { Length: >= 2 and <= 300 } points || points.Any(p => p is null || !double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < 0 || p.Y < 0 || p.X > mark.Width || p.Y > mark.Height)) throw new InputException("Goresan tidak valid atau terlalu panjang.");
                    // Points are shifted by the box origin and drawn as one connected polyline.
                    graphics.DrawLines(pen, [.. points.Select(p => new XPoint(mark.X + p.X, mark.Y + p.Y))]);
                    break;
                default: throw new InputException("Jenis objek belum didukung. Teks asli tidak diubah.");
            }
        }
        // A rejected mark throws before saving, so no output file is created for a partly valid
        // mark list.
        return SaveValidated(document, request.Output);
    }

    /// <summary>
    /// Builds the content operators that replace one original show operator when a local font is
    /// chosen. It draws the new text with XGraphics so PDFsharp adds the font resource and emits
    /// matching Tf and Tj operators, copies those two operators, and wraps them so the original
    /// font and character spacing are restored afterwards.
    /// </summary>
    private static CSequence BuildLocalReplacement(PdfPage page, TextCandidate candidate, EditorMark edit)
    {
        // The local font must be in the available list, compared ordinally, and the text must be
        // printable ASCII of at most 200 characters.
        if (!LocalEditorFonts.Available().Contains(edit.LocalFont, StringComparer.Ordinal) || edit.Text is not { Length: <= 200 } || edit.Text.Any(c => c is < ' ' or > '~')) throw new InputException("Font lokal tidak tersedia/izin embedding tidak sesuai, atau karakter di luar Latin dasar. Tidak ada font diganti otomatis.");
        // Empty replacement text becomes a single empty string show, which removes the run without
        // changing font or spacing state.
        if (edit.Text.Length == 0) return ContentReader.ReadContent("() Tj\n"u8.ToArray());
        // The measured width is converted to the run's space. Scale × 1000 / State.Size equals the
        // run's combined horizontal scale, so at size 10 with scale 0.01, a measured 50 pt stays
        // 50. With FitText, the size shrinks in proportion, for example from 10 to 8 when the
        // width is 50 and the run is 40, but it fails if the resulting size would fall below 6 pt.
        // The final width may exceed the run by at most 0.1. The draw position does not matter
        // because only the Tf and Tj operators are kept.
        using (var graphics = XGraphics.FromPdfPage(page)) { var font = new XFont("GARNOTIA-LOCAL:" + edit.LocalFont, candidate.State.Size, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode)); var width = graphics.MeasureString(edit.Text, font).Width * candidate.Scale * 1000 / candidate.State.Size; if (edit.FitText && width > candidate.Run.Width) { var fitted = candidate.State.Size * candidate.Run.Width / width; if (fitted * candidate.Run.Size / candidate.State.Size < 6) throw new InputException("Teks terlalu panjang: ukuran hasil akan kurang dari 6 pt. Pendekkan teks agar tetap terbaca."); font = new XFont("GARNOTIA-LOCAL:" + edit.LocalFont, fitted, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode)); width = graphics.MeasureString(edit.Text, font).Width * candidate.Scale * 1000 / candidate.State.Size; } if (width > candidate.Run.Width + .1) throw new InputException("Teks pengganti lebih lebar dari area asli. Pendekkan teks; perluasan kotak/baris untuk teks asli belum tersedia."); graphics.DrawString(edit.Text, font, XBrushes.Black, 0, 100); }
        // The page content is read after the XGraphics above has been disposed, so the last Tf and
        // the last Tj or TJ are the ones produced for the string just drawn.
        var operators = ContentReader.ReadContent(page).OfType<COperator>().ToArray();
        var setFont = operators.Last(o => o.Name == "Tf");
        var setText = operators.Last(o => o.Name is "Tj" or "TJ");
        // Character spacing is set to 0 because the width check above did not include the original
        // run's Tc.
        var replacement = ContentReader.ReadContent("0 Tc\n"u8.ToArray());
        replacement.Add(setFont); replacement.Add(setText);
        // Afterwards, the original font name, size and character spacing are restored, formatted
        // with "R" in invariant culture so the values round-trip exactly and later operators see
        // unchanged text state.
        replacement.Add(ContentReader.ReadContent(System.Text.Encoding.ASCII.GetBytes(string.Join(' ', candidate.State.Font, candidate.State.Size.ToString("R", System.Globalization.CultureInfo.InvariantCulture), "Tf") + "\n" + candidate.State.Spacing.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + " Tc\n")));
        return replacement;
    }

    /// <summary>
    /// Parses a font's ToUnicode CMap text into a map from character code to one UTF-16 character,
    /// reading only single-character targets within the supported ranges. It returns an empty map
    /// when the stream is missing, larger than 1 MiB, uses another CMap, or maps one code to two
    /// different characters.
    /// </summary>
    private static Dictionary<int, char> ReadUnicodeMap(PdfDictionary font, int codeBytes)
    {
        var result = new Dictionary<int, char>(); var ambiguous = false;
        // A font without a ToUnicode stream yields an empty map.
        var map = font.Elements.GetDictionary("/ToUnicode"); if (map?.Stream is null) return result;
        var bytes = map.Stream.UnfilteredValue; if (bytes.Length > 1048576) return result;
        // CMaps that build on another CMap through usecmap are not followed and give an empty map.
        var text = System.Text.Encoding.ASCII.GetString(bytes); if (text.Contains("usecmap", StringComparison.Ordinal)) return result;
        void Add(string source, string target)
        {
            // Only codes with exactly codeBytes bytes (2 or 4 hex digits) and targets of one
            // 4-digit UTF-16 unit are accepted; multi-character targets such as ligatures are
            // dropped.
            if (source.Length != codeBytes * 2 || target.Length != 4) return;
            var code = int.Parse(source, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture); var value = int.Parse(target, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            if (!IsSupportedSourceCharacter(value)) return;
            // A conflicting second mapping for the same code is recorded as ambiguous; the whole
            // map is discarded at the end instead of choosing one.
            if (result.TryGetValue(code, out char old) && old != (char)value) ambiguous = true;
            result[code] = (char)value;
        }
        // Each bfchar section contributes "<code> <target>" pairs.
        foreach (Match section in FindMatches(text, "beginbfchar(.*?)endbfchar")) foreach (Match pair in FindMatches(section.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>")) Add(pair.Groups[1].Value, pair.Groups[2].Value);
        // Each bfrange entry has either a starting target, "<start> <end> <first>", or an explicit
        // array, "<start> <end> [<t1> <t2> ...]".
        foreach (Match section in FindMatches(text, "beginbfrange(.*?)endbfrange")) foreach (Match range in FindMatches(section.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<([0-9A-Fa-f]+)>|\[([^\]]*)\])"))
        {
            // The start and end codes must have the font's code width. For example, a 2-byte font
            // needs 4 hex digits on both.
            if (range.Groups[1].Length != codeBytes * 2 || range.Groups[2].Length != codeBytes * 2) continue;
            var start = int.Parse(range.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            var end = int.Parse(range.Groups[2].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            // Reversed ranges and ranges covering more than 4097 codes are skipped.
            if (end < start || end - start > 4096) continue;
            // With a starting target, codes map consecutively. For example, <20> <22> <0041> in a
            // 1-byte font gives 0x20→A, 0x21→B and 0x22→C. Codes whose computed target falls
            // outside the supported ranges are left out.
            if (range.Groups[4].Success && range.Groups[4].Length == 4)
            { var first = int.Parse(range.Groups[4].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture); for (var code = start; code <= end; code++) if (IsSupportedSourceCharacter(first + code - start)) Add(code.ToString(codeBytes == 2 ? "X4" : "X2", System.Globalization.CultureInfo.InvariantCulture), (first + code - start).ToString("X4", System.Globalization.CultureInfo.InvariantCulture)); }
            else if (range.Groups[5].Success)
            { var values = FindMatches(range.Groups[5].Value, @"<([0-9A-Fa-f]+)>"); if (values.Count != end - start + 1) continue; for (var i = 0; i < values.Count; i++, start++) Add(start.ToString(codeBytes == 2 ? "X4" : "X2", System.Globalization.CultureInfo.InvariantCulture), values[i].Groups[1].Value); }
        }
        // An ambiguous map becomes empty, so ReadSourceFont finds no decodable codes for that
        // font.
        return ambiguous ? [] : result;
    }

    /// <summary>
    /// Accepted Unicode values: printable ASCII (32–126), U+00A0 through U+024F (Latin-1 Supplement
    /// to Latin Extended-B), and the General Punctuation block U+2000–U+206F.
    /// </summary>
    private static bool IsSupportedSourceCharacter(int scalar) => scalar is >= 32 and <= 126 or >= 160 and <= 591 or >= 0x2000 and <= 0x206F;

    /// <summary>
    /// Builds the decode and encode tables and per-character widths for a page font, limited to the
    /// codes that actually appear in its shown strings. It returns null when the font type,
    /// encoding or descendant font is outside what the editor can re-encode, or when two codes
    /// would decode to the same character.
    /// </summary>
    private static SourceFont? ReadSourceFont(PdfDictionary font, HashSet<string> shown)
    {
        // An Encoding given as a dictionary, for example with a Differences array, is rejected;
        // only an absent Encoding or a name passes.
        if (font.Elements["/Encoding"] is not null and not PdfName) return null;
        var subtype = font.Elements.GetName("/Subtype"); var type0 = subtype == "/Type0";
        // Type1 fonts use the built-in standard-font path and never reach the checks below.
        if (subtype == "/Type1") return ReadStandardSourceFont(font); var encoding = font.Elements.GetName("/Encoding");
        // A TrueType font with no Encoding entry is still accepted when it carries both a
        // ToUnicode map and an embedded FontFile2 program.
        var toUnicodeEncoding = !font.Elements.ContainsKey("/Encoding") && font.Elements.GetDictionary("/ToUnicode")?.Stream is not null && font.Elements.GetDictionary("/FontDescriptor")?.Elements.GetDictionary("/FontFile2")?.Stream is not null;
        // Type0 fonts must use Identity-H. Other fonts must be TrueType with WinAnsiEncoding or
        // qualify through the ToUnicode rule above.
        if (type0 ? encoding != "/Identity-H" : subtype != "/TrueType" || (encoding != "/WinAnsiEncoding" && !toUnicodeEncoding)) return null;
        var codeBytes = type0 ? 2 : 1;
        // The ToUnicode map is used whenever present. Without it, a Type0 font gets no codes, and
        // a TrueType font is treated as identity over the 95 codes from 32 to 126.
        var map = font.Elements.ContainsKey("/ToUnicode") ? ReadUnicodeMap(font, codeBytes) : type0 ? [] : Enumerable.Range(32, 95).ToDictionary(i => i, i => (char)i);
        var descendant = type0 ? font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0) : null;
        // For Type0 fonts, only a first descendant of subtype CIDFontType2 is accepted, and its /W
        // array supplies the widths.
        if (type0 && descendant?.Elements.GetName("/Subtype") != "/CIDFontType2") return null;
        var decode = new Dictionary<string, char>(); var encode = new Dictionary<char, string>();
        var widths = new Dictionary<char, double>(); var raw = new HashSet<string>();
        // Shown strings are split into code units. Strings whose length is not a multiple of the
        // code width are ignored.
        foreach (var value in shown) if (value.Length % codeBytes == 0) for (var i = 0; i < value.Length; i += codeBytes) raw.Add(value.Substring(i, codeBytes));
        var widthArray = type0 ? null : font.Elements.GetArray("/Widths"); var firstChar = type0 ? 0 : font.Elements.GetInteger("/FirstChar");
        foreach (var (code, ch) in map)
        {
            // Rebuilds the code as the same per-byte characters the shown strings hold. For
            // example, code 0x0102 in a 2-byte font becomes the two characters 0x01 and 0x02.
            var codeText = codeBytes == 2 ? new string([(char)(code >> 8), (char)(code & 255)]) : ((char)code).ToString();
            if (!raw.Contains(codeText)) continue;
            // A simple font's width comes from the Widths array at code − FirstChar, or is 0 when
            // out of range. A Type0 font's width comes from CidWidth.
            var index = code - firstChar; var width = type0 ? CidWidth(code) : widthArray is not null && index >= 0 && index < widthArray.Elements.Count ? widthArray.Elements.GetReal(index) : 0;
            // Codes with a missing, zero, negative or over-2000 width are left out, so their
            // characters cannot be decoded or re-encoded.
            if (!double.IsFinite(width) || width is <= 0 or > 2000) continue;
            decode[codeText] = ch;
            // Two different codes mapping to the same character would make re-encoding ambiguous,
            // so the font is rejected.
            if (encode.TryGetValue(ch, out var existingEncoded) && existingEncoded != codeText) return null;
            encode[ch] = codeText; widths[ch] = width;
        }
        return new SourceFont(font.Elements.GetName("/BaseFont").TrimStart('/'), decode, encode, widths, codeBytes);
        // Looks up a CID's width in the descendant's /W array, which alternates "c [w1 w2 ...]"
        // and "cfirst clast w". For example, [10 [500 600] 20 30 400] gives CID 11 → 600 and CID
        // 25 → 400; otherwise /DW, or 1000 when /DW is absent.
        double CidWidth(int cid)
        {
            var array = descendant!.Elements.GetArray("/W");
            if (array is not null)
            {
                var i = 0;
                while (i < array.Elements.Count)
                {
                    var start = array.Elements.GetInteger(i++);
                    if (i >= array.Elements.Count)
                    {
                        break;
                    }

                    // Array form: widths apply to consecutive CIDs starting at start.
                    if (array.Elements[i] is PdfArray widthsArray)
                    {
                        i++;
                        if (cid >= start && cid - start < widthsArray.Elements.Count)
                            return widthsArray.Elements.GetReal(cid - start);
                    }
                    else
                    {
                        // Range form: one width applies to every CID from start to end inclusive.
                        var end = array.Elements.GetInteger(i++);
                        if (i >= array.Elements.Count)
                        {
                            break;
                        }

                        var value = array.Elements.GetReal(i++);
                        if (cid >= start && cid <= end)
                            return value;
                    }
                }
            }
            // CIDs not covered by /W fall back to the default width.
            return descendant.Elements.ContainsKey("/DW") ? descendant.Elements.GetReal("/DW") : 1000;
        }
    }

    /// <summary>
    /// Every regex here runs single-line, so "." also matches newlines in CMap sections,
    /// culture-invariant, and with a one-second timeout that throws if a pattern runs too long.
    /// </summary>
    internal static MatchCollection FindMatches(string value, string pattern) =>
        Regex.Matches(value, pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Any of these keys means a Type1 font carries its own metrics or mapping, so the built-in
    /// standard widths would no longer be reliable.
    /// </summary>
    private static readonly string[] StandardFontOverrides = ["/FontDescriptor", "/Widths", "/ToUnicode", "/FirstChar", "/LastChar"];
    /// <summary>
    /// Produces identity decode and encode tables for codes 32–126 of an unembedded standard Type1
    /// font with WinAnsiEncoding, using the built-in width tables; any other Type1 font returns
    /// null.
    /// </summary>
    private static SourceFont? ReadStandardSourceFont(PdfDictionary font)
    {
        var name = font.Elements.GetName("/BaseFont").TrimStart('/');
        // The width lookup for code 32 acts as a check that the base font name has a known width
        // table.
        if (font.Elements.GetName("/Encoding") != "/WinAnsiEncoding" || StandardFontOverrides.Any(font.Elements.ContainsKey) || SearchStandardWidth(name, 32) is null) return null;
        var codes = Enumerable.Range(32, 95).Select(i => (char)i).ToArray();
        return new SourceFont(name, codes.ToDictionary(c => c.ToString()), codes.ToDictionary(c => c, c => c.ToString()), codes.ToDictionary(c => c, c => SearchStandardWidth(name, c)!.Value), 1);
    }
    /// <summary>
    /// Returns the standard width, in thousandths of the font size, for printable ASCII codes of a
    /// known standard font, or null for an unknown name or a code outside 32–126.
    /// </summary>
    internal static double? SearchStandardWidth(string name, int code)
    {
        // The oblique variants share their upright counterparts' width tables.
        name = name switch { "Helvetica-Oblique" => "Helvetica", "Helvetica-BoldOblique" => "Helvetica-Bold", _ => name };
        if (code is < 32 or > 126) return null;
        // The four monospaced names need no table: every code is 600 wide.
        if (name is "Courier" or "Courier-Bold" or "Courier-Oblique" or "Courier-BoldOblique") return 600;
        return StandardAsciiWidths.TryGetValue(name, out var widths) ? widths[code - 32] : null;
    }
    /// <summary>
    /// Width tables per standard font name, each indexed by code minus 32 for codes 32–126.
    /// </summary>
    private static readonly Dictionary<string, int[]> StandardAsciiWidths = new(StringComparer.Ordinal)
    {
        ["Helvetica"] = [278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584],
        ["Helvetica-Bold"] = [278,333,474,556,556,889,722,238,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,333,333,584,584,584,611,975,722,722,722,722,667,611,778,722,278,556,722,611,833,722,778,667,778,722,667,611,722,667,944,667,667,611,333,278,333,584,556,333,556,611,556,611,556,333,611,611,278,278,556,278,889,611,611,611,611,389,556,333,611,556,778,556,556,500,389,280,389,584],
        ["Times-Roman"] = [250,333,408,500,500,833,778,180,333,333,500,564,250,333,250,278,500,500,500,500,500,500,500,500,500,500,278,278,564,564,564,444,921,722,667,667,722,611,556,722,722,333,389,722,611,889,722,722,556,722,667,556,611,722,722,944,722,722,611,333,278,333,469,500,333,444,500,444,500,444,333,500,500,278,278,500,278,778,500,500,500,500,333,389,278,500,500,722,500,500,444,480,200,480,541],
        ["Times-Bold"] = [250,333,555,500,500,1000,833,278,333,333,500,570,250,333,250,278,500,500,500,500,500,500,500,500,500,500,333,333,570,570,570,500,930,722,667,722,722,667,611,778,778,389,500,778,667,944,722,778,611,778,722,556,667,722,722,1000,722,722,667,333,278,333,581,500,333,500,556,444,556,444,333,500,556,278,333,556,278,833,556,500,556,556,444,389,333,556,500,722,500,500,444,394,220,394,520],
        ["Times-Italic"] = [250,333,420,500,500,833,778,214,333,333,500,675,250,333,250,278,500,500,500,500,500,500,500,500,500,500,333,333,675,675,675,500,920,611,611,667,722,611,611,722,722,333,444,667,556,833,667,722,611,722,611,500,556,722,611,833,611,556,556,389,278,389,422,500,333,500,500,444,500,444,278,500,500,278,278,444,278,722,500,500,500,500,389,389,278,500,444,667,444,444,389,400,275,400,541],
        ["Times-BoldItalic"] = [250,389,555,500,500,833,778,278,333,333,500,570,250,333,250,278,500,500,500,500,500,500,500,500,500,500,333,333,570,570,570,500,832,667,667,667,722,667,667,722,778,389,500,667,611,889,722,722,611,722,667,556,611,722,667,889,667,611,611,333,278,333,570,500,333,500,500,444,500,444,333,500,556,278,278,500,278,778,556,500,500,500,389,389,278,556,444,667,500,444,389,348,220,348,570]
    };

    /// <summary>
    /// Entry point for every tool. It validates request-wide limits, lets the three read-only tools
    /// return before any output checks, then validates the output path and routes to the tool's
    /// implementation, returning its page or file count together with the output size.
    /// </summary>
    internal static PdfReply Execute(PdfRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Local editor fonts are initialised before any tool runs, so the inspection replies and
        // local-font replacements can use them.
        LocalEditorFonts.Initialize();
        // Only the "original" quality preset is handled here; any other value throws before any
        // file is touched.
        if (request.Quality != "original") throw new InputException("Preset kualitas harus diproses oleh pipeline gambar desktop; operasi PDF mempertahankan kualitas asli.");
        if (request.Inputs is not { Length: >= 1 and <= 50 }) throw new InputException("Pilih 1–50 file, total maksimal 100 MB.");
        // The inspection tools and reader search return here, so they are not subject to the
        // output path, total size or text length checks below.
        if (request.Tool == "edit-check") return InspectEditorDocument(request);
        if (request.Tool == "edit-text-check") return InspectOriginalText(request);
        if (request.Tool == "reader-search") return ReaderSearch.Execute(request);
        // Output collisions are checked on full paths. Input paths are compared without regard to
        // case, so the output cannot overwrite a source even when the letter case differs.
        var output = Path.GetFullPath(request.Output);
        // Output must not already exist as a file or directory; SaveValidated and Split also open
        // it with CreateNew.
        if (File.Exists(output) || Directory.Exists(output) || request.Inputs.Any(p => string.Equals(Path.GetFullPath(p), output, StringComparison.OrdinalIgnoreCase))) throw new InputException("Hasil harus memakai nama baru; sumber dan file existing tidak boleh ditimpa.");
        if (request.Inputs.Sum(p => new FileInfo(p).Length) > MaxBytes) throw new InputException("Total input versi pengembangan dibatasi 100 MB.");
        // Request strings are bounded: text up to 200 characters, old and new passwords up to 127.
        if (request.Text.Length > 200 || request.Password.Length > 127 || request.NewPassword.Length > 127) throw new InputException("Teks terlalu panjang (maksimal 200 karakter; kata sandi 127).");
        // Only merge, images, organize and edit accept more than one input; every other tool needs
        // exactly one.
        if (request.Tool is not ("merge" or "images" or "organize" or "edit") && request.Inputs.Length != 1) throw new InputException("Alat ini memerlukan tepat satu PDF.");
        if (request.Tool == "merge" && request.Inputs.Length < 2) throw new InputException("Merge memerlukan minimal dua PDF.");
        // Lets PDFsharp resolve font names from the Windows fonts folder when running on Windows,
        // which the text drawing in Modify and AddEditorMarks relies on.
        PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        // "organize" goes to Arrange when a layout is given and to Select otherwise, so the case
        // order matters here.
        var count = request.Tool switch
        {
            "merge" => Merge(request),
            "images" => Images(request),
            "edit" => AddEditorMarks(request),
            "organize" when request.Layout is not null => Arrange(request),
            "organize" or "extract" or "remove" => Select(request),
            "split" => Split(request),
            "rotate" or "crop" or "numbers" or "watermark" or "compress" or "protect" or "unlock" => Modify(request),
            _ => throw new InputException("Mesin alat ini belum tersedia; tidak ada hasil simulasi.")
        };
        // The reported size is read from the finished output file.
        return new PdfReply(true, request.Tool == "compress" ? "Selesai. Kompresi lossless; ukuran tidak selalu lebih kecil." : "Proses selesai; hasil berhasil dibaca ulang.", count, new FileInfo(output).Length);
    }

    /// <summary>
    /// Turns a 1-based page specification such as "1,3-5" into zero-based indexes, here [0, 2, 3,
    /// 4], in the order written. An empty or blank specification selects every page.
    /// </summary>
    internal static int[] ParsePages(string specification, int count, bool allowDuplicates = false)
    {
        if (count is < 1 or > MaxPages) throw new InputException("PDF harus berisi 1–1000 halaman.");
        // A blank specification returns all pages without running the duplicate check.
        if (string.IsNullOrWhiteSpace(specification)) return Enumerable.Range(0, count).ToArray();
        var result = new List<int>();
        foreach (var part in specification.Split(',', StringSplitOptions.TrimEntries))
        {
            var range = part.Split('-', StringSplitOptions.TrimEntries);
            // NumberStyles.None rejects signs, decimals and inner spaces, so "-1", "2.0", "1-2-3"
            // and an empty part such as in "1,,2" all fail; the start page must lie within the
            // document.
            if (range.Length is < 1 or > 2 || !int.TryParse(range[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int start) || start < 1 || start > count) throw new InputException("Format halaman: 1,3-5,2. Nomor harus ada dalam dokumen.");
            var end = start;
            // An end page must be at least the start page and at most the page count; for example,
            // "5-3" is rejected.
            if (range.Length == 2 && (!int.TryParse(range[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out end) || end < start || end > count)) throw new InputException("Rentang halaman tidak valid. Contoh: 1,3-5.");
            for (var page = start; page <= end; page++)
            {
                // Duplicates are rejected unless allowed. With allowDuplicates, "2,2" gives [1,
                // 1].
                if (!allowDuplicates && result.Contains(page - 1)) throw new InputException("Nomor halaman berulang. Duplikasi hanya tersedia pada Organize.");
                result.Add(page - 1);
                // The result is capped at 1000 entries, which only matters when duplicates are
                // allowed.
                if (result.Count > MaxPages) throw new InputException("Hasil dibatasi 1000 halaman.");
            }
        }
        return [.. result];
    }
    /// <summary>
    /// Opens a PDF and enforces the 1–1000 page limit, disposing the document before throwing so a
    /// rejected file is not left open.
    /// </summary>
    private static PdfDocument Open(string path, string password, PdfDocumentOpenMode mode)
    {
        // For import, the file is first opened and immediately disposed in Modify mode, so any
        // failure of that open stops the operation before the import copy is used.
        if (mode == PdfDocumentOpenMode.Import)
        {
            using var strict = PdfReader.Open(path, password, PdfDocumentOpenMode.Modify, null);
        }
        var document = PdfReader.Open(path, password, mode);
        if (document.PageCount is < 1 or > MaxPages)
        {
            document.Dispose();
            throw new InputException("PDF harus berisi 1–1000 halaman.");
        }
        return document;
    }

    /// <summary>
    /// Appends every page of each input in order, adding that file's optional rotation to each
    /// page's own rotation.
    /// </summary>
    private static int Merge(PdfRequest request)
    {
        // FileRotations, when given, needs one entry per input, each 0, 90, 180 or 270.
        if (request.FileRotations is not null && (request.FileRotations.Length != request.Inputs.Length || request.FileRotations.Any(a => a is not 0 and not 90 and not 180 and not 270))) throw new InputException("Rotasi file tidak valid.");
        using var result = new PdfDocument();
        for (var i = 0; i < request.Inputs.Length; i++)
        {
            var path = request.Inputs[i];
            using var source = Open(path, request.Password, PdfDocumentOpenMode.Import);
            // The page limit is checked before copying each file, so a merge that would exceed
            // 1000 pages fails without being saved.
            if (result.PageCount + source.PageCount > MaxPages) throw new InputException("Hasil dibatasi 1000 halaman.");
            foreach (var sourcePage in source.Pages)
            {
                var page = result.AddPage(sourcePage);
                // Rotation wraps at 360. For example, a page already at 270 with 180 added ends at
                // 90.
                page.Rotate = (page.Rotate + (request.FileRotations?[i] ?? 0)) % 360;
            }
        }
        return SaveValidated(result, request.Output);
    }
    /// <summary>
    /// Handles organize (without a layout), extract and remove on one PDF by building a new
    /// document from the selected page indexes.
    /// </summary>
    private static int Select(PdfRequest request)
    {
        if (request.Inputs.Length != 1) throw new InputException("Gunakan susunan halaman untuk beberapa PDF.");
        using var source = Open(request.Inputs[0], request.Password, PdfDocumentOpenMode.Import);
        if (string.IsNullOrWhiteSpace(request.Pages) && request.Tool == "remove") throw new InputException("Isi halaman yang akan dihapus.");
        // Only organize may repeat pages, so "1,1" duplicates the first page there and fails for
        // extract or remove.
        var selected = ParsePages(request.Pages, source.PageCount, request.Tool == "organize");
        // For remove, the selection is inverted. For example, "2-3" on a 5-page file keeps indexes
        // [0, 3, 4].
        if (request.Tool == "remove") selected = Enumerable.Range(0, source.PageCount).Except(selected).ToArray();
        // Removing every page leaves an empty selection and is rejected.
        if (selected.Length == 0) throw new InputException("Minimal satu halaman harus tersisa.");
        using var destination = new PdfDocument();
        foreach (var index in selected) destination.AddPage(source.Pages[index]);
        return SaveValidated(destination, request.Output);
    }

    /// <summary>
    /// Builds a document from a layout whose items pick a page from any input, add a rotation, or
    /// insert a blank page; every opened source is disposed in the finally block even when
    /// validation fails midway.
    /// </summary>
    private static int Arrange(PdfRequest request)
    {
        var layout = request.Layout!;
        if (layout.Length is < 1 or > MaxPages) throw new InputException("Susunan harus berisi 1–1000 halaman.");
        var sources = new List<PdfDocument>();
        try
        {
            foreach (var path in request.Inputs) sources.Add(Open(path, request.Password, PdfDocumentOpenMode.Import));
            if (sources.Sum(document => document.PageCount) > MaxPages) throw new InputException("Total sumber dibatasi 1000 halaman.");
            using var result = new PdfDocument();
            foreach (var item in layout)
            {
                // An item with Source and Page both −1 inserts a blank A4 page with the given
                // rotation. If its rotation is not one of the four allowed values, it falls
                // through to the check below and is rejected.
                if (item is { Source: -1, Page: -1, Rotation: 0 or 90 or 180 or 270 })
                {
                    var insertedPage = result.AddPage();
                    insertedPage.Size = PdfSharp.PageSize.A4;
                    insertedPage.Rotate = item.Rotation;
                    continue;
                }
                // Every other item must reference an existing source and page and use a rotation
                // of 0, 90, 180 or 270.
                if (item is null || item.Source < 0 || item.Source >= sources.Count || item.Page < 0 || item.Page >= sources[item.Source].PageCount || item.Rotation is not 0 and not 90 and not 180 and not 270) throw new InputException("Susunan halaman tidak valid.");
                var page = result.AddPage(sources[item.Source].Pages[item.Page]);
                page.Rotate = (page.Rotate + item.Rotation) % 360;
            }
            return SaveValidated(result, request.Output);
        }
        finally { foreach (var document in sources) document.Dispose(); }
    }

    /// <summary>
    /// Writes each selected page as its own one-page PDF inside a ZIP archive at the output path,
    /// checking each page by reopening it from memory before adding it; the page count is returned.
    /// </summary>
    private static int Split(PdfRequest request)
    {
        using var source = Open(request.Inputs[0], request.Password, PdfDocumentOpenMode.Import);
        var pages = ParsePages(request.Pages, source.PageCount);
        // CreateNew makes the archive write fail if the output appeared after Execute's existence
        // check.
        using var stream = new FileStream(request.Output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var pageIndex in pages)
        {
            using var output = new PdfDocument();
            output.AddPage(source.Pages[pageIndex]);
            using var memory = new MemoryStream();
            output.Save(memory, false);
            memory.Position = 0;
            // Each single-page PDF is reopened from memory and must have exactly one page; the
            // stream is rewound before both the check and the copy.
            using (var check = PdfReader.Open(memory, PdfDocumentOpenMode.Import)) { if (check.PageCount != 1) throw new InputException("Validasi hasil gagal."); }
            memory.Position = 0;
            // Entry names use the 1-based page number padded to four digits, so index 0 becomes
            // halaman-0001.pdf.
            var entry = archive.CreateEntry($"halaman-{pageIndex + 1:D4}.pdf");
            using var entryStream = entry.Open();
            memory.CopyTo(entryStream);
        }
        return pages.Length;
    }
    /// <summary>
    /// Places each JPG or PNG on its own A4 portrait page, scaled to fit within a 20 pt margin and
    /// centred.
    /// </summary>
    private static int Images(PdfRequest request)
    {
        using var document = new PdfDocument();
        foreach (var path in request.Inputs)
        {
            if (!new[] { ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) throw new InputException("Pilih gambar JPG atau PNG.");
            using var image = XImage.FromFile(path);
            if ((long)image.PixelWidth * image.PixelHeight > 40000000) throw new InputException("Gambar dibatasi 40 megapiksel.");
            var page = document.AddPage();
            // 595.28 × 841.89 pt is A4 portrait.
            page.Width = new XUnit(595.28, XGraphicsUnit.Point); page.Height = new XUnit(841.89, XGraphicsUnit.Point);
            using var graphics = XGraphics.FromPdfPage(page);
            // The scale fits the image into the area inside the margins and may enlarge small
            // images. For example, a 1000 × 500 pt image scales by 0.55528 to 555.28 × 277.64 and
            // is drawn at (20, 282.125).
            var scale = Math.Min(555.28 / image.PointWidth, 801.89 / image.PointHeight);
            var width = image.PointWidth * scale;
            var height = image.PointHeight * scale;
            graphics.DrawImage(image, (595.28d - width) / 2, (841.89d - height) / 2, width, height);
        }
        return SaveValidated(document, request.Output);
    }

    /// <summary>
    /// Applies one per-page operation (rotate, crop, numbers, watermark, compress) to the selected
    /// pages, or changes encryption for protect and unlock, then saves with content stream
    /// compression enabled.
    /// </summary>
    private static int Modify(PdfRequest request)
    {
        using var document = Open(request.Inputs[0], request.Password, PdfDocumentOpenMode.Modify);
        var selected = ParsePages(request.Pages, document.PageCount);
        if (request.Tool == "rotate" && request.Rotation is not 90 and not 180 and not 270) throw new InputException("Rotasi harus 90, 180, atau 270 derajat.");
        if (request.Tool == "watermark" && string.IsNullOrWhiteSpace(request.Text)) throw new InputException("Isi teks watermark terlebih dahulu.");
        if (request.Tool == "crop" && (!double.IsFinite(request.Margin) || request.Margin <= 0)) throw new InputException("Margin potong harus lebih besar dari 0 pt.");
        foreach (var index in selected)
        {
            var page = document.Pages[index];
            switch (request.Tool)
            {
                case "rotate":
                    page.Rotate = (page.Rotate + request.Rotation) % 360;
                    break;
                case "crop":
                    // Cropping starts from the page's effective crop box, so repeated crops shrink
                    // the visible area further.
                    var box = page.EffectiveCropBoxReadOnly;
                    // The margin is removed from all four sides, so twice the margin must be less
                    // than the box's smaller side. For example, a margin of 300 fails on a 595 pt
                    // wide page.
                    if (request.Margin * 2 >= Math.Min(box.Width, box.Height)) throw new InputException("Margin potong terlalu besar untuk halaman.");
                    page.CropBox = new PdfRectangle(new XPoint(box.X1 + request.Margin, box.Y1 + request.Margin), new XPoint(box.X2 - request.Margin, box.Y2 - request.Margin));
                    break;
                case "numbers" or "watermark":
                    using (var graphics = XGraphics.FromPdfPage(page))
                    {
                        var numbered = request.Tool == "numbers";
                        // Page numbers use the page's position in the whole document, not in the
                        // selection, and are drawn centred in a 40 pt high band near the bottom.
                        // Watermarks are drawn in a band around the vertical middle.
                        var value = numbered ? $"{index + 1} / {document.PageCount}" : request.Text;
                        var font = new XFont("Arial", numbered ? 10 : 32);
                        graphics.DrawString(value, font,
                            numbered ? XBrushes.Black : XBrushes.LightGray,
                            new XRect(20, numbered ? page.Height.Point - 30 : page.Height.Point / 2 - 30, page.Width.Point - 40, 40), XStringFormats.Center);
                    }
                    break;
                case "compress":
                    // PDFsharp compresses only the content streams it has read in as a page's contents.
                    _ = page.Contents;
                    break;
            }
        }
        // Compression is enabled for every tool, not only compress, so saving may re-encode
        // content streams.
        document.Options.CompressContentStreams = true;
        if (request.Tool == "protect")
        {
            if (request.NewPassword.Length < 8) throw new InputException("Gunakan kata sandi baru minimal 8 karakter.");
            document.SecuritySettings.UserPassword = request.NewPassword;
            document.SecuritySettings.OwnerPassword = request.NewPassword;
            document.SecurityHandler.SetEncryptionToV5(true);
        }
        if (request.Tool == "unlock")
        {
            document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
        }
        // The reopen check needs the password the result will actually have: the new one after
        // protect, none after unlock, otherwise the original password.
        return SaveValidated(document, request.Output, request.Tool == "protect" ? request.NewPassword : request.Tool == "unlock" ? "" : request.Password);
    }
    /// <summary>
    /// Writes the document to a new file and reopens it with the given password, throwing if the
    /// page count differs. The returned count is what Execute reports.
    /// </summary>
    private static int SaveValidated(PdfDocument document, string path, string password = "")
    {
        var expected = document.PageCount;
        // CreateNew makes saving fail rather than overwrite a file that appeared after the checks
        // in Execute.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            document.Save(stream, false);
        }
        using var check = PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        if (check.PageCount != expected) throw new InputException("Validasi jumlah halaman hasil gagal.");
        return expected;
    }

    /// <summary>
    /// One editable text run: the reported run, the show operator to rewrite, the source font's
    /// widths and encoding, the width scale (font size × horizontal scales / 1000) and the text
    /// state in force at that operator.
    /// </summary>
    private sealed record TextCandidate(EditorTextRun Run, COperator Operator, Dictionary<char, double> Widths, Dictionary<char, string> Encoding, double Scale, TextState State);
    /// <summary>
    /// Decode maps one code unit (codeBytes characters, one per byte) to a Unicode character,
    /// Encode maps back, and Widths are in thousandths of the font size.
    /// </summary>
    private sealed record SourceFont(string Name, Dictionary<string, char> Decode, Dictionary<char, string> Encode, Dictionary<char, double> Widths, int CodeBytes)
    {
        /// <summary>
        /// Decodes a raw shown string unit by unit; it returns null when the length is not a
        /// multiple of the code width or when any code is unknown.
        /// </summary>
        internal string? Read(string raw) { if (raw.Length % CodeBytes != 0) return null; var chars = new List<char>(); for (var i = 0; i < raw.Length; i += CodeBytes) { if (!Decode.TryGetValue(raw.Substring(i, CodeBytes), out char ch)) return null; chars.Add(ch); } return new string(chars.ToArray()); }
    }

    /// <summary>
    /// Simplified state: A and D are the horizontal and vertical scales, and E and F the
    /// translation, of an axis-aligned transformation. The other fields are text state values, and
    /// Safe becomes false when a transform, graphics state or unmatched restore makes positions
    /// unreliable.
    /// </summary>
    private sealed record TextState(double A = 1, double D = 1, double E = 0, double F = 0, string Font = "", double Size = 0, double Spacing = 0, double WordSpacing = 0, double Horizontal = 100, double Rise = 0, int Render = 0, bool Safe = true);
    /// <summary>
    /// Answers the "edit-text-check" tool: it reports the editable text runs of one page together
    /// with a warning about skipped text and the available local fonts.
    /// </summary>
    private static PdfReply InspectOriginalText(PdfRequest request)
    {
        if (request.Inputs.Length != 1 || new FileInfo(request.Inputs[0]).Length > MaxBytes) throw new InputException("Pilih satu PDF maksimal 100 MB.");
        using var document = Open(request.Inputs[0], "", PdfDocumentOpenMode.Modify);
        ValidateEditorDocument(document);
        // The page to inspect is passed in the request's Rotation field and used as a zero-based
        // index.
        if (request.Rotation is < 0 or >= MaxPages || request.Rotation >= document.PageCount) throw new InputException("Halaman tidak valid.");
        var (_, candidates, warning) = ReadOriginalText(document.Pages[request.Rotation]);
        var runs = candidates.Select(c => c.Run).ToArray();
        return new PdfReply(true, runs.Length > 0 ? "Pilih teks berbingkai pada halaman atau dari daftar. Font dan posisi asli dipertahankan." + warning : warning, 0, 0, null, runs, LocalEditorFonts.Available());
    }

    /// <summary>
    /// Scans one page's content and returns the parsed sequence, the editable text runs and a
    /// message. Runs are only reported when the font can decode and re-encode them, the state is
    /// axis-aligned and simple, and the run is positioned on its own so a width change cannot shift
    /// later text.
    /// </summary>
    private static (CSequence Original, List<TextCandidate> Candidates, string Warning) ReadOriginalText(PdfPage page)
    {
        // Pages whose combined content stream exceeds 4 MiB are refused before parsing.
        if (page.Contents.CreateSingleContent().Stream.Value.Length > 4194304) throw new InputException("Isi halaman terlalu kompleks untuk edit teks langsung.");
        var original = ContentReader.ReadContent(page);
        var operations = original.Cast<CObject>().OfType<COperator>().ToArray();
        // If the sequence holds anything other than top-level operators, or uses inline images or
        // marked content, no run is offered, because rewriting could break those structures.
        if (operations.Length != original.Count || operations.Any(o => o.Name is "BI" or "ID" or "EI" or "BDC" or "BMC" or "EMC")) return (original, [], "Edit teks dibatasi: halaman berisi tagged content atau gambar inline yang belum aman ditulis ulang.");
        var fonts = page.Resources.Elements.GetDictionary("/Font"); if (fonts is null) return (original, [], "Tidak ditemukan font teks langsung pada halaman. Teks mungkin berupa gambar, outline, atau objek terpisah; OCR hanya diperlukan untuk gambar.");
        // First pass: collects, per font resource name, the strings shown with it, so
        // ReadSourceFont only builds tables for codes that are used.
        var shown = new Dictionary<string, HashSet<string>>(); var currentFont = ""; var fontStack = new Stack<string>();
        foreach (var o in operations)
        {
            // The current font is saved on q and restored on Q so strings after a restore are
            // attributed to the right font.
            if (o.Name == "q") fontStack.Push(currentFont);
            if (o.Name == "Q") currentFont = fontStack.Count > 0 ? fontStack.Pop() : "";
            if (o.Name == "Tf" && o.Operands.Count == 2 && o.Operands[0] is CName sourceFont) currentFont = sourceFont.Name;
            if (!shown.TryGetValue(currentFont, out var values)) shown[currentFont] = values = [];
            if (o.Name == "Tj" && o.Operands.Count == 1 && o.Operands[0] is CString one) values.Add(one.Value);
            if (o.Name == "TJ" && o.Operands.Count == 1 && o.Operands[0] is CArray many) foreach (var text in many.OfType<CString>()) values.Add(text.Value);
        }
        // Only fonts that showed at least one string and exist in the page's font resources are
        // read; the value may be null when the font cannot be used.
        var fontsByName = shown.Where(kv => kv.Value.Count > 0 && kv.Key.StartsWith('/') && fonts.Elements.GetDictionary(kv.Key) is not null).ToDictionary(kv => kv.Key, kv => ReadSourceFont(fonts.Elements.GetDictionary(kv.Key)!, kv.Value));
        // Second pass: follows the state operators in order and checks each show operator.
        var candidates = new List<TextCandidate>(); TextState state = new(); var saves = new Stack<TextState>();
        var unsupportedText = 0; var unavailableBoxes = 0; var textObjectStarted = false; var emittedAtPosition = false;
        // Text matrix kept as [a, b, c, d, e, f] with only a, d, e and f used. areaSafe turns
        // false after a rotated or skewed Tm or after a line-advance operator.
        var tm = new double[] { 1, 0, 0, 1, 0, 0 }; var areaSafe = true;
        for (var index = 0; index < operations.Length; index++)
        {
            var instruction = operations[index]; var args = instruction.Operands;
            string Name() => args.Count == 1 && args[0] is CName c ? c.Name : "";
            double Number(int n) { var value = args[n] is CInteger i ? i.Value : args[n] is CReal r ? r.Value : double.NaN; return value; }
            switch (instruction.Name)
            {
                case "q": saves.Push(state); break;
                // A Q without a matching q resets the state and marks it unsafe.
                case "Q": state = saves.Count > 0 ? saves.Pop() : new() { Safe = false }; break;
                // Transforms are composed assuming no rotation or skew: new A = A·a, new E = A·e +
                // E. Any nonzero b or c marks the state unsafe.
                case "cm": if (args.Count == 6) { state = state with { A = state.A * Number(0), D = state.D * Number(3), E = state.A * Number(4) + state.E, F = state.D * Number(5) + state.F, Safe = state.Safe && Number(1) == 0 && Number(2) == 0 }; } break;
                // A missing ExtGState, or one that sets a font, makes the state unsafe because the
                // font tracked here could no longer be trusted.
                case "gs": var graphics = Name(); var sourceGs = page.Resources.Elements.GetDictionary("/ExtGState")?.Elements.GetDictionary(graphics); if (sourceGs is null || sourceGs.Elements.ContainsKey("/Font")) state = state with { Safe = false }; break;
                // Each text object starts from the identity text matrix, and text needs an
                // explicit position before it can be offered.
                case "BT": textObjectStarted = true; emittedAtPosition = false; areaSafe = true; tm[4] = tm[5] = 0; tm[0] = tm[3] = 1; break;
                case "ET": textObjectStarted = false; break;
                case "Tf": if (args.Count == 2 && args[0] is CName font) state = state with { Font = font.Name, Size = Number(1) }; break;
                case "Tc": state = state with { Spacing = Number(0) }; break;
                case "Tw": state = state with { WordSpacing = Number(0) }; break;
                case "Tz": state = state with { Horizontal = Number(0) }; break;
                case "Ts": state = state with { Rise = Number(0) }; break;
                case "Tr": state = state with { Render = (int)Number(0) }; break;
                // Tm replaces the scale and offset. Only a matrix with zero b and c counts as a
                // safe position.
                case "Tm": if (args.Count == 6) { tm[0] = Number(0); tm[3] = Number(3); tm[4] = Number(4); tm[5] = Number(5); areaSafe = Number(1) == 0 && Number(2) == 0; emittedAtPosition = areaSafe; } break;
                // Td and TD move by the offsets scaled by the text matrix. This is relative to the
                // line start, not to where the previous string ended.
                case "Td" or "TD": if (args.Count == 2) { tm[4] += tm[0] * Number(0); tm[5] += tm[3] * Number(1); emittedAtPosition = areaSafe; } break;
                // These operators move to the next line using leading that is not tracked, so
                // positions after them cannot be computed.
                case "T*" or "'" or "\"": emittedAtPosition = false; areaSafe = false; break;
                case "TJ":
                case "Tj":
                    var start = candidates.Count;
                    CObject[] items = args.Count == 1 ? args[0] is CString s ? [s] : args[0] is CArray a ? a.ToArray() : [] : [];
                    var chunks = items.OfType<CString>().ToArray(); var raw = string.Concat(chunks.Select(s => s.Value));
                    var explicitAmount = items.Sum(p => p is CInteger i ? i.Value : p is CReal r ? r.Value : 0);
                    // A run is offered only for the first show after a safe Tm or Td, in normal
                    // fill mode, with character spacing of at most 1 and no word spacing,
                    // horizontal scaling or rise.
                    var independentPosition = textObjectStarted && emittedAtPosition && state.Safe && state.Render == 0 && double.IsFinite(state.Spacing) && Math.Abs(state.Spacing) <= 1 && state.WordSpacing == 0 && state.Horizontal == 100 && state.Rise == 0;
                    if (independentPosition)
                    {
                        // The size must be 1–72 with positive scales. The operator may hold only
                        // strings and numbers, at most 400 raw code characters, and must be
                        // followed by its own repositioning or ET.
                        var size = state.Size; independentPosition = size >= 1 && size <= 72 && state.A * tm[0] > 0 && state.D * tm[3] > 0 && chunks.Length != 0 && items.All(p => p is CString or CInteger or CReal) && chunks.All(s => s.CStringType is CStringType.String or CStringType.HexString) && raw.Length is > 0 and <= 400 && HasIndependentFollowingPosition(operations, index);
                    }
                    if (independentPosition &&
                        fontsByName.TryGetValue(state.Font, out var source) && source is not null && source.Read(raw) is { Length: > 0 and <= 200 } unicode)
                    {
                        if (unicode.All(source.Widths.ContainsKey))
                        {
                            // Converts to top-left page coordinates. For example, size 12 with
                            // unit scales at Tm offset (72, 700) on a 792 pt page gives height 12,
                            // x 72 and y = 792 − 700 − 12 = 80.
                            double height = state.Size * state.D * tm[3], x = state.A * tm[4] + state.E, y = page.Height.Point - (state.D * tm[5] + state.F) - height;
                            // Width is the summed glyph widths minus the TJ adjustments, times the
                            // scale, plus Tc per character. For example, five glyphs of width 500
                            // at size 12 give 2500 × 0.012 = 30 pt.
                            var scale = state.Size * state.A * tm[0] / 1000; var width = (unicode.Sum(c => source.Widths[c]) - explicitAmount) * scale + unicode.Length * state.Spacing * state.A * tm[0];
                            // The reported box height is 1.3 times the font height, which the
                            // on-page bounds check below also uses.
                            var advance = height * 1.3;
                            // The box must be finite and inside the page, and at most 100 runs are
                            // collected.
                            if (new[] { x, y, width, advance, height }.All(double.IsFinite) && x >= 0 && y >= 0 && width > 0 && x + width <= page.Width.Point && y + advance <= page.Height.Point && candidates.Count < 100)
                                candidates.Add(new(new(index, unicode, source.Name, x, y, width, advance, height, new string([.. source.Widths.Keys.Order()]), LocalEditorFonts.Match(source.Name)), instruction, source.Widths, source.Encode, scale, state));
                        }
                    }
                    // Shows that produced no run are counted: undecodable text as unsupported,
                    // decodable text in an unsafe position as an unavailable box; the counts feed
                    // the message.
                    if (candidates.Count == start)
                    {
                        if (!fontsByName.TryGetValue(state.Font, out var mappedFont) || mappedFont is null || mappedFont.Read(raw) is null) unsupportedText++; else unavailableBoxes++;
                    }
                    // Any further show before the next repositioning is not independently placed,
                    // so it is never offered.
                    emittedAtPosition = false; break;
            }
        }
        // Builds the skipped-text summary; empty parts are dropped, so it is empty when nothing
        // was skipped.
        var skipped = new[] { unsupportedText > 0 ? $"{unsupportedText} bagian: encoding/pemetaan atau metrik font belum didukung" : "", unavailableBoxes > 0 ? $"{unavailableBoxes} bagian: posisi, transformasi, atau batas teks belum aman" : "" }.Where(v => v.Length > 0).ToArray();
        var skippedText = skipped.Length > 0 ? string.Join("; ", skipped) + "." : "";
        return (original, candidates, candidates.Count > 0 ? (skipped.Length > 0 ? " Dilewati: " + skippedText : "") : (skippedText.Length > 0 ? "Tidak ada teks yang dapat diedit. " + skippedText : "Tidak ditemukan operator teks langsung. Halaman mungkin berupa gambar, outline, atau objek terpisah."));
    }
    /// <summary>
    /// Returns true when the next text after a show is positioned independently of that string's
    /// width, so changing its width cannot move later text.
    /// </summary>
    private static bool HasIndependentFollowingPosition(COperator[] ops, int index)
    {
        for (var o = index + 1; o < ops.Length; o++)
        {
            // A T* directly followed by ET is harmless because nothing is shown on the new line.
            if (ops[o].Name == "T*" && o + 1 < ops.Length && ops[o + 1].Name == "ET") return true;
            // Td, TD and Tm position from the line start, and ET ends the object, so the replaced
            // string's width has no effect after them.
            if (ops[o].Name is "Td" or "TD" or "Tm" or "ET") return true;
            // Another show or line advance first would start where this string ended, so the run
            // is refused.
            if (ops[o].Name is "Tj" or "TJ" or "'" or "\"" or "T*") return false;
        }
        return false;
    }
    /// <summary>
    /// Applies the editor's replace-text marks page by page. Each page is re-read with
    /// ReadOriginalText, every edit is matched to a run, and either the run's show operator is
    /// re-encoded in place or a local-font operator sequence is queued. The page content is then
    /// rebuilt from the parsed sequence and written back.
    /// </summary>
    private static void ReplaceOriginalText(PdfDocument document, EditorMark[] edits)
    {
        // Two edits for the same run are rejected before any page is changed.
        if (edits.GroupBy(m => (m.Page, m.SourceId)).Any(g => g.Count() != 1)) throw new InputException("Perubahan teks berulang.");
        foreach (var pageGroup in edits.GroupBy(m => m.Page))
        {
            if (pageGroup.Key < 0 || pageGroup.Key >= document.PageCount) throw new InputException("Halaman teks tidak valid.");
            var page = document.Pages[pageGroup.Key];
            // Runs are re-read here rather than taken from the inspection, so an edit only applies
            // when the page still yields the same run.
            var (original, candidates, _) = ReadOriginalText(page);
            Dictionary<COperator, CSequence> replacementsByOperator = [];
            foreach (var edit in pageGroup)
            {
                // The edit must find exactly one run with its source id and the same original
                // text; otherwise the page changed since inspection or is no longer supported.
                var candidate = candidates.SingleOrDefault(c => c.Run.Id == edit.SourceId);
                if (candidate is null || candidate.Run.Text != edit.OriginalText) throw new InputException("Teks sumber berubah atau formatnya belum didukung. Buka ulang dokumen.");
                // A chosen local font replaces the whole operator with the sequence from
                // BuildLocalReplacement; this is applied when the content is rebuilt.
                if (!string.IsNullOrEmpty(edit.LocalFont))
                {
                    replacementsByOperator[candidate.Operator] = BuildLocalReplacement(page, candidate, edit);
                    continue;
                }
                // Without a local font, every replacement character must exist in the source
                // font's decoded codes, so the original font is kept and can render it.
                if (edit.Text is not { Length: <= 200 } || edit.Text.Any(c => !candidate.Widths.ContainsKey(c))) throw new InputException("Karakter pengganti tidak tersedia pada font PDF ini. Font asli tidak diganti diam-diam.");
                // Same width rule as in ReadOriginalText, without TJ adjustments: Scale × 1000 /
                // Size equals the horizontal scale applied to Tc. The result may exceed the
                // original width by at most 0.1 pt.
                var width = edit.Text.Sum(c => candidate.Widths[c]) * candidate.Scale + edit.Text.Length * candidate.State.Spacing * candidate.Scale * 1000 / candidate.State.Size;
                if (width > candidate.Run.Width + .1) throw new InputException("Teks pengganti lebih lebar dari area asli. Gunakan teks lebih singkat agar tata letak tetap aman.");
                // Re-encodes each character with its source-font code and joins the codes into one
                // literal string.
                var encoded = new CString { Value = string.Concat(edit.Text.Select(c => candidate.Encoding[c])), CStringType = CStringType.String };
                candidate.Operator.Operands.Clear();
                // A TJ keeps its operator with a one-string array, so the original kerning
                // adjustments are dropped; its width was already checked without them.
                if (candidate.Operator.Name == "TJ") { var adjusted = new CArray(); adjusted.Add(encoded); candidate.Operator.Operands.Add(adjusted); }
                else candidate.Operator.Operands.Add(encoded);
            }
            // The rebuilt sequence keeps every original object in order; operators changed in
            // place above are the same objects, and queued operators are swapped for their
            // replacement sequences.
            var rewritten = new CSequence();
            foreach (var value in original) if (value is COperator op && replacementsByOperator.TryGetValue(op, out var replacement)) rewritten.Add(replacement); else rewritten.Add(value);
            // The rewritten sequence replaces the page's whole content, so content added while
            // building local replacements is not kept in it.
            page.Contents.ReplaceContent(rewritten);
        }
    }
}
