/*
 * Builds small synthetic PDFs byte by byte, runs the "reader-search" operation on each, and
 * asserts on hits, highlight boxes and page-coverage counts, throwing at the first failed check.
 * Run writes every file into one fresh temporary folder through the local WriteSource helper,
 * which calls WritePdf, and searches through SearchPdf. The cases cover matching rules, glyph
 * geometry under transforms, crop and rotation, graphics state and clipping, font decoding, result
 * caps, query validation, and encrypted or corrupt input. Run returns 0 after all checks pass. The
 * counter shared with Expect also makes file names unique inside loops.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obsabex.Garnotia.LocalPdf;

internal static class ReaderSearchTests
{
    /// <summary>
    /// Returns 0 only when every expectation holds, because Expect throws on the first false one.
    /// The final line reports the pass count.
    /// </summary>
    internal static int Run()
    {
        // A GUID-named folder keeps repeated runs from reading each other's files.
        string output = Path.Combine(Path.GetTempPath(), "garnotia-reader-search-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(output);
        int count = 0;
        // The third, empty stream makes a blank page, so a TextPages value of 2 shows that blank
        // pages are not counted as text.
        string source = WriteSource("source", ["BT /F1 12 Tf 40 700 Td (Alpha Obsabex GARNOTIA) Tj ET", "BT /F1 12 Tf 40 700 Td (OBSABEX kedua obsabex) Tj ET", ""]);
        // The hash is compared at the end to prove that searching never rewrites the source file.
        byte[] sourceHash = SHA256.HashData(File.ReadAllBytes(source));
        // The mixed-case query "obsaBex" must match the different casings on both pages.
        PdfReply found = SearchPdf(source, "obsaBex");
        // The query's mixed case must match both "Obsabex" and "OBSABEX". Hits must come in page
        // order, and the repeated word on page 1 must give two hits.
        Expect(found.Search is not null && found.Search.Hits is { Length: 3 } && found.Search.TextPages == 2 && found.Search.PartialPages == 0 && found.Search.Hits.Select(h => h.Page).SequenceEqual([0, 1, 1]), "case insensitive ordered cross-page results and repeated hits");
        Expect(found.Search.Hits.All(h => h.Boxes is { Length: > 0 }) && found.Search.Hits.Select(h => h.Id).Distinct().Count() == 3, "each supported occurrence has geometry and stable identity");
        PdfSearchHit[] pageOne = found.Search.Hits.Where(h => h.Page == 1).ToArray();
        // Page 1 holds "OBSABEX kedua obsabex" on one line, so the first occurrence must lie left
        // of the second.
        Expect(pageOne[0].Boxes![0].X < pageOne[1].Boxes![0].X, "repeated words on one line have distinct glyph coordinates");
        // SnippetMatch is an offset into the hit's own snippet, not into the page text.
        Expect(pageOne.All(h => h.Snippet.Substring(h.SnippetMatch, h.MatchLength).Equals("obsabex", StringComparison.OrdinalIgnoreCase)), "snippet emphasis references its own occurrence");
        string limitTwo = WriteSource("limit-two", ["BT /F1 12 Tf 60 600 Td (Limitation PDG Reached) Tj 0 -80 Td (Service Life Limitation) Tj ET"]);
        PdfSearchHit[] limitHits = SearchPdf(limitTwo, "Limit").Search!.Hits;
        // The second line sits 80 points lower, at y 520. Its smaller Y on the first hit shows
        // that Y is measured from the top of the page.
        Expect(limitHits.Length == 2 && limitHits.All(h => h.Boxes is { Length: 1 }) && limitHits[0].Boxes![0].Y < limitHits[1].Boxes![0].Y, "two Limit substrings on same page retain different line positions");
        // The Helvetica advances for L, i, m, i and t are 556, 222, 833, 222 and 278. They sum to
        // 2111, and 2111 × 12 / 1000 = 25.332 points. X is 60 / 595 of the page width.
        Expect(Math.Abs(limitHits[0].Boxes![0].X * 595 - 60) < .001 && Math.Abs(limitHits[0].Boxes![0].Width * 595 - 25.332) < .001, "Limit highlight uses exact Helvetica advances rather than full line or string fraction");
        string scaled = WriteSource("scaled", ["q 2 0 0 2 10 20 cm BT /F1 18 Tf 30 250 Td (Limit) Tj ET Q"]);
        PdfSearchBox scaledBox = SearchPdf(scaled, "Limit").Search!.Hits[0].Boxes![0];
        // The matrix doubles and shifts by 10, so x = 2 × 30 + 10 = 70. The effective size is 18 ×
        // 2 = 36, so the width is 2111 × 36 / 1000 = 75.996.
        Expect(Math.Abs(scaledBox.X * 595 - 70) < .001 && Math.Abs(scaledBox.Width * 595 - 75.996) < .001, "graphics transform and mixed font size scale each glyph advance");
        foreach (int rotation in new[] { 0, 90, 180, 270 })
        {
            // The same crop box is tested under each rotation, so only the rotation changes the
            // expected X.
            string rotated = WriteSource("crop-rotate-" + rotation, ["BT /F1 12 Tf 60 600 Td (Limit) Tj ET"]);
            using (PdfDocument document = PdfReader.Open(rotated))
            {
                // The box spans x 20 to 575 and y 30 to 812, so it is 555 wide and 782 high.
                document.Pages[0].CropBox = new PdfRectangle(new XRect(20, 30, 555, 782));
                document.Pages[0].Rotate = rotation;
                document.Save(rotated);
            }
            PdfSearchBox rotatedBox = SearchPdf(rotated, "Limit").Search!.Hits[0].Boxes![0];
            // With the glyph box running from 2.484 below to 8.616 above the baseline at 600, and
            // x spanning 60 to 85.332, the expected values follow. At 0°, X = (60 − 20) / 555. At
            // 90°, X = (597.516 − 30) / 782. At 180°, X = (575 − 85.332) / 555. At 270°, X = (812
            // − 608.616) / 782.
            double expectedX = rotation switch { 0 => 40.0 / 555, 90 => 567.516 / 782, 180 => 489.668 / 555, _ => 203.384 / 782 };
            Expect(Math.Abs(rotatedBox.X - expectedX) < 1e-6, $"crop and rotation {rotation} follow page display transform");
        }
        // This TrueType font has no Widths array, so no glyph advances can be measured.
        string noMetrics = WriteSource("no-metrics", ["BT /F1 12 Tf 40 700 Td (Limit) Tj ET"], "<< /Type /Font /Subtype /TrueType /BaseFont /Synthetic /Encoding /WinAnsiEncoding /FontDescriptor << /Type /FontDescriptor >> >>");
        PdfSearchResult fallback = SearchPdf(noMetrics, "Limit").Search!;
        Expect(fallback.Hits is { Length: 1 } && fallback.Hits[0].Boxes is null, "missing metrics preserves text with honest no-position fallback");
        // The text matrix has a shear term of .2, which must yield a hit with no box.
        string skew = WriteSource("skew", ["BT /F1 12 Tf 1 .2 0 1 40 700 Tm (Limit) Tj ET"]);
        Expect(SearchPdf(skew, "Limit").Search!.Hits[0].Boxes is null, "unsupported skew does not fabricate highlight");
        // Runs the same benign ExtGState once inline and once as its own indirect object.
        foreach (bool indirect in new[] { false, true })
        {
            string opaque = WriteSource("opaque-" + indirect, ["/GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /Type /ExtGState /CA 1 /ca 1 /BM /Normal >>", indirect);
            PdfSearchResult opaqueResult = SearchPdf(opaque, "alamat").Search!;
            Expect(opaqueResult.Hits is { Length: 2 } && opaqueResult.PartialPages == 0 && opaqueResult.Hits.All(h => h.Boxes is { Length: 1 }),
                "opaque normal graphics state direct/indirect retains two exact positions " + indirect);
            Expect(opaqueResult.Hits[0].Boxes![0].Y < opaqueResult.Hits[1].Boxes![0].Y &&
                Math.Abs(opaqueResult.Hits[0].Boxes![0].X * 595 - 124) < .001,
                "opaque state preserves separate label geometry " + indirect);
        }
        // Each entry is either a transparency or blend setting, an unknown or mistyped key, or a
        // non-dictionary value. Every one must mark the page partial and drop all boxes while
        // keeping both text hits.
        foreach (string unsafeState in new[] { "<< /ca 0 >>", "<< /ca .5 >>", "<< /CA .5 >>", "<< /BM /Multiply >>", "<< /SMask /None >>",
            "<< /TR /Identity >>", "<< /Unknown 1 >>", "<< /ca (1) >>", "<< /Type /Invalid >>", "42", "<< /Type /ExtGState /CA 1 /ca 1 /BM /Normal /LW 1 >>" })
        {
            // Using count in the name gives each iteration its own file, since Expect raises count
            // after every check.
            string unsafePath = WriteSource("unsafe-" + count, ["/GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, unsafeState);
            PdfSearchResult unsafeResult = SearchPdf(unsafePath, "alamat").Search!;
            Expect(unsafeResult.Hits is { Length: 2 } && unsafeResult.PartialPages == 1 && unsafeResult.Hits.All(h => h.Boxes is null),
                "unsupported graphics state retains text with no fabricated box " + count);
        }
        // The page resources name GS, but the content asks for Missing, so the lookup fails.
        string missingState = WriteSource("missing-state", ["/Missing gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        PdfSearchResult missingResult = SearchPdf(missingState, "alamat").Search!;
        Expect(missingResult.Hits is { Length: 2 } && missingResult.PartialPages == 1 && missingResult.Hits.All(h => h.Boxes is null),
            "missing graphics state falls back even after Tf");
        // Ninety-five widths of 600 cover codes 32 to 126. The name carries a subset prefix.
        string explicitWidths = "<< /Type /Font /Subtype /TrueType /BaseFont /ABCDEF+SyntheticBold /Encoding /WinAnsiEncoding /FirstChar 32 /LastChar 126 /Widths [" +
            string.Join(' ', Enumerable.Repeat("600", 95)) +
            "] /FontDescriptor << /Type /FontDescriptor /Ascent 750 /Descent -250 >> >>";
        string explicitState = WriteSource("state-explicit-widths", ["/GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"], explicitWidths, null,
            "<< /CA 1 /ca 1 /BM /Normal >>");
        PdfSearchBox explicitBox = SearchPdf(explicitState, "alamat").Search!.Hits[0].Boxes![0];
        // The six glyphs of "Alamat" measure 6 × 600 × 18 / 1000 = 64.8 points. The height is (750
        // + 250) × 18 / 1000 = 18 points.
        Expect(Math.Abs(explicitBox.Width * 595 - 64.8) < .001 && Math.Abs(explicitBox.Height * 842 - 18) < .001,
            "subset TrueType explicit widths and descriptor metrics survive opaque state");
        // The ExtGState sets a font through an array, which is unsupported. The first "Limit" then
        // cannot be decoded. The second is decoded after a fresh Tf but still has no box, so only
        // one hit is expected.
        string unsafeFont = WriteSource("state-font", ["BT /F1 12 Tf 40 700 Td /GS gs (Limit) Tj ET BT /F1 12 Tf 40 600 Td (Limit) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /Font [3 0 R 24] >>");
        PdfSearchResult fontResult = SearchPdf(unsafeFont, "Limit").Search!;
        Expect(fontResult.Hits is { Length: 1 } && fontResult.PartialPages == 1 && fontResult.Hits[0].Boxes is null,
            "unsupported ExtGState font invalidates decoder until explicit font switch without repairing geometry");
        // The unsupported state is scoped between q and Q. Tm then sets a known position, so the
        // following "Limit" regains a box.
        string fontRestore = WriteSource("state-font-restore",
            ["BT /F1 12 Tf 40 700 Td q /GS gs (Hidden) Tj Q 1 0 0 1 40 600 Tm (Limit) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /Font [3 0 R 24] >>");
        PdfSearchResult restoredFont = SearchPdf(fontRestore, "Limit").Search!;
        Expect(restoredFont.Hits is { Length: 1 } && restoredFont.PartialPages == 1 && restoredFont.Hits[0].Boxes?.Length == 1,
            "Q restores both font decoder and geometry after unsupported ExtGState font");
        // Only the first "Limit" is drawn under ca .5. After both Q operators, the second one has
        // a box again.
        string nested = WriteSource("state-restore", ["BT /F1 12 Tf 40 700 Td q q /GS gs (Limit) Tj Q Q 0 -80 Td (Limit) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /ca .5 >>");
        PdfSearchResult nestedResult = SearchPdf(nested, "Limit").Search!;
        Expect(nestedResult.Hits is { Length: 2 } && nestedResult.PartialPages == 1 && nestedResult.Hits[0].Boxes is null &&
            nestedResult.Hits[1].Boxes is { Length: 1 }, "nested q Q restores safe inherited graphics state");
        // The sheared cm is applied outside q, so it still holds after Q and in the second text
        // block.
        string inheritedUnsafe = WriteSource("inherited-unsafe", ["1 .2 0 1 0 0 cm q /GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET Q BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /ca 1 >>");
        Expect(SearchPdf(inheritedUnsafe, "alamat").Search!.Hits.All(h => h.Boxes is null),
            "benign state and restore do not repair inherited unsafe transform");
        // The 10 by 10 clip does not enclose text at y 680 or 360, so no box may be reported.
        string clipState = WriteSource("clip-state", ["0 0 10 10 re W n /GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /ca 1 >>");
        Expect(SearchPdf(clipState, "alamat").Search!.Hits.All(h => h.Boxes is null),
            "benign state cannot override unproven clipping");
        // The three cases are a full-page rectangle clip, nested rectangle clips inside q and
        // undone by Q, and a small clip undone by Q. All of them leave the labels visibly
        // contained.
        foreach (string provenClip in new[] { "0 0 595 842 re W n", "q 0 0 595 842 re W* n 100 200 400 600 re W n Q", "q 0 0 10 10 re W n Q" })
        {
            string contained = WriteSource("rect-clip-" + count, [provenClip + " /GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /ca 1 >>");
            Expect(SearchPdf(contained, "alamat").Search!.Hits.All(h => h.Boxes is { Length: 1 }),
                "proven rectangle clipping and Q preserve contained labels " + count);
        }
        // The three cases are a clip from a line path, a path that continues after W, and two
        // rectangles under even-odd W*. None of them is treated as a proven rectangle.
        foreach (string unknownClip in new[] { "0 0 m 595 842 l W n", "0 0 595 842 re W 0 0 m n", "0 0 595 842 re 0 0 10 10 re W* n" })
        {
            string unknown = WriteSource("unknown-clip-" + count, [unknownClip + " /GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /ca 1 >>");
            Expect(SearchPdf(unknown, "alamat").Search!.Hits.All(h => h.Boxes is null),
                "complex or changed clip cannot fabricate box " + count);
        }
        // W only takes effect when the path ends at n. Here n runs after Q, so the 10 by 10 clip
        // stays in force.
        string delayedClip = WriteSource("delayed-clip", ["q 0 0 10 10 re W Q n /GS gs BT /F1 18 Tf 124 680 Td (Alamat) Tj 0 -320 Td (Alamat) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", null, "<< /ca 1 >>");
        Expect(SearchPdf(delayedClip, "alamat").Search!.Hits.All(h => h.Boxes is null),
            "path-end clipping after Q remains effective because path is not saved graphics state");
        PdfSearchResult none = SearchPdf(source, "missing").Search!;
        Expect(none.Hits is { Length: 0 } && none.TextPages == 2, "no match distinguishes text from blank pages");
        // The tab and space inside the query must collapse to match the single space in "Obsabex
        // GARNOTIA".
        Expect(SearchPdf(source, "Obsabex\t GARNOTIA").Search!.Hits is { Length: 1 }, "whitespace in phrase normalized");
        Expect(SearchPdf(source, "A.*").Search!.Hits is { Length: 0 }, "query is literal not regular expression");
        // The small kern of 20 joins "OBS" and "ABEX", while −250 counts as a word gap. T*, ' and
        // " then place "kedua" and "ketiga" on later lines.
        string operators = WriteSource("operators", ["BT /F1 12 Tf 40 700 Td [(OBS) 20 (ABEX) -250 (GARNOTIA)] TJ T* (kedua) ' 0 0 (ketiga) \" ET"]);
        Expect(SearchPdf(operators, "obsabex garnotia").Search!.Hits is { Length: 1 }, "TJ kerning joins glyphs and inserts word gap");
        Expect(SearchPdf(operators, "kedua ketiga").Search!.Hits is { Length: 1 }, "single and double quote text operators searched");
        // The strings are written as Latin-1 bytes, so é and \x80 each become one code for WinAnsi
        // decoding.
        string extended = WriteSource("winansi", ["BT /F1 12 Tf (Café \x80) Tj ET"], "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Expect(SearchPdf(extended, "café €").Search!.Hits is { Length: 1 }, "WinAnsi extended Latin and euro decoded");
        // The map covers single bfchar entries, a one-to-many entry, a surrogate-pair target, a
        // bfrange with a start value and a bfrange with an array. The query below strings all of
        // them together.
        const string map = "begincmap 1 begincodespacerange <0000> <FFFF> endcodespacerange 4 beginbfchar <0001> <0041> <0002> <00660069> <0003> <4E2D> <0004> <D83DDE00> endbfchar 1 beginbfrange <0005> <0007> <0042> endbfrange 1 beginbfrange <0008> <0009> [<0065> <0066>] endbfrange endcmap";
        string unicode = WriteSource("unicode", ["BT /F1 12 Tf 40 700 Td <000100020003000400050006000700080009> Tj ET"],
            "<< /Type /Font /Subtype /Type0 /BaseFont /Synthetic /Encoding /Identity-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType2 /BaseFont /Synthetic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> >>] /ToUnicode 4 0 R >>", map);
        PdfSearchResult unicodeResult = SearchPdf(unicode, "Afi中😀BCDef").Search!;
        Expect(unicodeResult.Hits is { Length: 1 } && unicodeResult.PartialPages == 0, "ToUnicode bfchar ranges arrays ligatures and surrogate pairs");
        PdfSearchHit ligature = SearchPdf(unicode, "fi").Search!.Hits[0];
        // The descendant font gives no widths, so one CID glyph at 12 points measures 12. The
        // two-letter mapping shares that single width.
        Expect(ligature.Boxes?.Length == 1 && Math.Abs(ligature.Boxes![0].Width * 595 - 12) < .001, "ToUnicode multi-character ligature maps to one source glyph width");
        const string badMap = map + "";
        // Code 00FF sits between the A and B codes and has no mapping, so "AB" may not match
        // across it.
        string unknownCode = WriteSource("unknown-code", ["BT /F1 12 Tf <000100FF0005> Tj ET"],
            "<< /Type /Font /Subtype /Type0 /BaseFont /Synthetic /Encoding /Identity-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType2 /BaseFont /Synthetic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> >>] /ToUnicode 4 0 R >>", badMap);
        PdfSearchResult blocked = SearchPdf(unknownCode, "AB").Search!;
        Expect(blocked.Hits is { Length: 0 } && blocked.PartialPages == 1, "unknown glyph blocks fabricated cross-gap match");
        // One-byte and two-byte source codes in the same map make the code length ambiguous.
        const string mixedMap = "begincmap 2 beginbfchar <01> <0041> <0001> <0042> endbfchar endcmap";
        string mixed = WriteSource("mixed-width", ["BT /F1 12 Tf <0001> Tj ET"],
            "<< /Type /Font /Subtype /Type0 /BaseFont /Synthetic /Encoding /Identity-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType2 /BaseFont /Synthetic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> >>] /ToUnicode 4 0 R >>", mixedMap);
        PdfSearchResult mixedResult = SearchPdf(mixed, "A").Search!;
        Expect(mixedResult.Hits is { Length: 0 } && mixedResult.PartialPages == 1, "variable code width reported unsupported");
        // The mapping target is a lone high surrogate, which is not valid Unicode.
        string invalidUnicode = WriteSource("invalid-unicode", ["BT /F1 12 Tf <0001> Tj ET"],
            "<< /Type /Font /Subtype /Type0 /BaseFont /Synthetic /Encoding /Identity-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType2 /BaseFont /Synthetic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> >>] /ToUnicode 4 0 R >>",
            "begincmap 1 beginbfchar <0001> <D800> endbfchar endcmap");
        PdfSearchResult invalidResult = SearchPdf(invalidUnicode, "x").Search!;
        Expect(invalidResult.Hits is { Length: 0 } && invalidResult.PartialPages == 1, "invalid Unicode page does not claim complete coverage");
        // Differences renames code 65 to /Z, so the decoder may not read these bytes as plain
        // ASCII.
        string custom = WriteSource("differences", ["BT /F1 12 Tf (ABC) Tj ET"],
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /BaseEncoding /WinAnsiEncoding /Differences [65 /Z] >> >>");
        PdfSearchResult customResult = SearchPdf(custom, "ABC").Search!;
        Expect(customResult.Hits is { Length: 0 } && customResult.PartialPages == 1, "custom font differences not guessed as ASCII");
        // The page resources define no XObject named Form. The text on either side stays
        // searchable on its own but is not joined across the Do.
        string form = WriteSource("form-gap", ["BT /F1 12 Tf (Alpha) Tj /Form Do (Beta) Tj ET"]);
        PdfSearchResult formResult = SearchPdf(form, "AlphaBeta").Search!;
        Expect(formResult.Hits is { Length: 0 } && formResult.PartialPages == 1 && SearchPdf(form, "Alpha").Search!.Hits.Length == 1,
            "unsupported XObject disclosed while preserving supported text");
        string imageOnly = WriteSource("scan-only", ["/Scan Do"]);
        PdfSearchResult imageResult = SearchPdf(imageOnly, "text").Search!;
        Expect(imageResult.Hits is { Length: 0 } && imageResult.TextPages == 0 && imageResult.PartialPages == 1,
            "image-only page reports no extracted text");
        // 110 occurrences go past the 100-hit cap. Exactly 100 occurrences, a few lines below,
        // must not set Truncated.
        string many = WriteSource("many", ["BT /F1 12 Tf (" + string.Join(' ', Enumerable.Repeat("hit", 110)) + ") Tj ET"]);
        PdfReply capped = SearchPdf(many, "hit");
        Expect(capped.Search is { Hits.Length: 100, Truncated: true }, "large result set capped with explicit truncation");
        Expect(JsonSerializer.Serialize(capped).Length < 131072, "reply remains below client pipe limit");
        string exactCap = WriteSource("exact-cap", ["BT /F1 12 Tf (" + string.Join(' ', Enumerable.Repeat("hit", 100)) + ") Tj ET"]);
        Expect(SearchPdf(exactCap, "hit").Search is { Hits.Length: 100, Truncated: false }, "exactly 100 hits is not incorrectly marked truncated");
        // 258 unmatched q operators push the graphics stack deeper than it allows, which marks the
        // page partial.
        string deep = WriteSource("deep-state", [string.Concat(Enumerable.Repeat("q ", 258)) + "BT /F1 12 Tf (text) Tj ET"]);
        Expect(SearchPdf(deep, "text").Search is { PartialPages: 1 }, "graphics stack bounded");
        // The invalid queries are empty, whitespace only, 201 characters long, and one containing
        // a NUL character. Each must throw InputException.
        foreach (string invalid in new[] { "", " \t", new string('x', 201), "bad\0query" })
        {
            bool rejected = false;
            try { SearchPdf(source, invalid); } catch (InputException) { rejected = true; }
            Expect(rejected, "invalid query rejected");
        }
        // The document is saved with user and owner passwords, and SearchPdf supplies none, so the
        // search must throw.
        string protectedPath = Path.Combine(output, "encrypted.pdf");
        using (PdfDocument document = new())
        {
            document.AddPage();
            document.SecuritySettings.OwnerPassword = "synthetic-owner";
            document.SecuritySettings.UserPassword = "synthetic-user";
            document.SecurityHandler.SetEncryptionToV5(true);
            document.Save(protectedPath);
        }
        bool failedClosed = false;
        try { SearchPdf(protectedPath, "anything"); } catch (Exception) { failedClosed = true; }
        Expect(failedClosed, "protected PDF cannot bypass credentials");
        string corrupt = Path.Combine(output, "invalid.pdf");
        File.WriteAllText(corrupt, "not a PDF");
        bool invalidRejected = false;
        try { SearchPdf(corrupt, "anything"); } catch (Exception) { invalidRejected = true; }
        Expect(invalidRejected, "corrupt PDF rejected");
        string destination = Path.Combine(output, "existing.txt");
        File.WriteAllText(destination, "keep");
        // The request names an existing file as destination. Its unchanged content shows that
        // search writes no output.
        _ = PdfOperations.Execute(new PdfRequest("reader-search", [source], destination, "", "alpha", 90, 20, "", "", null, null, null, "original"));
        Expect(File.ReadAllText(destination) == "keep" && sourceHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(source))), "read-only search preserves source bytes and existing output path");
        Console.WriteLine($"Search tests: {count} PASS");
        return 0;

        // Throws with the label on failure. Otherwise it counts the check and logs it.
        void Expect(bool value, string label) { if (!value) throw new InvalidOperationException(label); count++; Console.WriteLine("PASS " + label); }

        // Writes a deterministic synthetic PDF, Helvetica by default, for search assertions.
        string WriteSource(string name, string[] streams, string font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", string? cmap = null,
            string? graphics = null, bool indirect = false)
        {
            string path = Path.Combine(output, name + ".pdf");
            WritePdf(path, streams, font, cmap, graphics, indirect);
            return path;
        }
    }

    /// <summary>
    /// Objects are numbered from 1 in list order. Object 1 is the catalog, 2 is the page tree
    /// (filled in once the pages are known), 3 is the font /F1, and 4 is the CMap stream when one
    /// is given. An indirect ExtGState comes next, then a page and content pair for each stream.
    /// </summary>
    private static void WritePdf(string path, string[] streams, string font, string? cmap, string? graphics = null, bool indirect = false)
    {
        List<string> o = ["<< /Type /Catalog /Pages 2 0 R >>", "", font];
        // Length counts Latin-1 bytes, which is how the file is finally encoded.
        if (cmap is not null) o.Add($"<< /Length {Encoding.Latin1.GetByteCount(cmap)} >>\nstream\n{cmap}\nendstream");
        string state = "";
        if (graphics is not null)
        {
            // After the add, o.Count equals the new object's 1-based number. For example, with a
            // CMap present the ExtGState becomes object 5 and the page refers to "5 0 R".
            if (indirect) { o.Add(graphics); graphics = (o.Count).ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 R"; }
            state = " /ExtGState << /GS " + graphics + " >>";
        }
        List<int> pageObjs = [];
        foreach (string stream in streams)
        {
            // The page takes number o.Count + 1 and its content stream o.Count + 2. Both are
            // computed before the page entry is added.
            pageObjs.Add(o.Count + 1);
            o.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >>{state} >> /Contents {o.Count + 2} 0 R >>");
            o.Add($"<< /Length {Encoding.Latin1.GetByteCount(stream)} >>\nstream\n{stream}\nendstream");
        }
        // Only now are all page numbers known, so the placeholder in slot 1 is replaced.
        o[1] = $"<< /Type /Pages /Kids [{string.Join(' ', pageObjs.Select(p => p + " 0 R"))}] /Count {pageObjs.Count} >>";
        StringBuilder sb = new("%PDF-1.4\n"); List<int> offsets = [];
        // Each offset is the Latin-1 byte length written before the object's header, as the
        // cross-reference table needs.
        for (int i = 0; i < o.Count; i++) { offsets.Add(Encoding.Latin1.GetByteCount(sb.ToString())); sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{o[i]}\nendobj\n"); }
        int xref = Encoding.Latin1.GetByteCount(sb.ToString());
        sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"xref\n0 {o.Count + 1}\n0000000000 65535 f \n");
        // Every entry has a ten-digit offset and generation 00000, matching the fixed-width xref
        // format.
        foreach (int offset in offsets) sb.Append(offset.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
        sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"trailer\n<< /Size {o.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// An empty destination argument keeps the search read-only. Failures surface as exceptions to
    /// the caller.
    /// </summary>
    internal static PdfReply SearchPdf(string path, string query) => PdfOperations.Execute(new PdfRequest("reader-search", [path], "", "", query, 90, 20, "", "", null, null, null, "original"));
}
