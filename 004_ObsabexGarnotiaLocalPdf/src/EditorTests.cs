/*
 * Builds throwaway two-page PDFs with PdfSharp in a temporary folder, runs editing and inspection
 * requests through PdfOperations, and checks each result with Assert, which stops the run at the
 * first failure and otherwise counts passes. LocalEditorFonts must be installed as PdfSharp's
 * fallback font resolver before any XFont is drawn. It maps family and style names to font files
 * in the system or per-user Windows font folders. It hands PdfSharp a file's bytes only after a
 * header and OS/2 table check passes. The generated files stay on disk, and the folder path is
 * printed at the end.
 */
namespace Obsabex.Garnotia.LocalPdf;
static class EditorTests
{
    internal static int Run()
    {
        LocalEditorFonts.Initialize();
        PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        int count = 0;
        // A GUID-named folder keeps parallel or repeated runs apart. Nothing deletes it, because
        // its path is reported as evidence.
        string root = Path.Combine(Path.GetTempPath(), "garnotia-editor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string source = Path.Combine(root, "source.pdf");
        using var doc = new PdfSharp.Pdf.PdfDocument();
        // Both pages are 595 by 842 points. Page 0 carries the edited heading and page 1 is a
        // control page whose text must survive every edit.
        for (int index = 0; index < 2; index++)
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
            // Each page's graphics object is disposed inside the loop, so its drawing is finished
            // before the next page is added.
            using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            graphics.DrawString(index == 0 ? "OBSABEX GARNOTIA - EDITOR TEST" : "CONTROL PAGE - UNCHANGED", new PdfSharp.Drawing.XFont("Arial", 20), PdfSharp.Drawing.XBrushes.Black, 40, 60);
            graphics.DrawString("Original source content stays here.", new PdfSharp.Drawing.XFont("Arial", 12), PdfSharp.Drawing.XBrushes.Black, 40, 95);
        }
        doc.Save(source);
        // This hash is compared again after the overwrite attempt and after the text edits, to
        // prove the source bytes never change.
        byte[] sourceHash = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source));
        // The inspection request names an output path only so the test can confirm that inspection
        // writes nothing there.
        var inspection = PdfOperations.Execute(new PdfRequest("edit-check", [source], Path.Combine(root, "not-created.pdf"), "", "", 90, 20, ""));
        Assert(inspection.PageSizes is not null && inspection.PageSizes.Length == 2 && inspection.PageSizes[0].Width == 595 && !File.Exists(Path.Combine(root, "not-created.pdf")), "inspection point dimensions without output mutation", ref count);

        EditorMark[] marks =
        [
            new(0, "text", 40, 140, 300, 35, "EDITOR NEW TEXT", 16, "#111827"),
            new(0, "rectangle", 40, 200, 180, 80, "", 3, "#1668D4"),
            new(0, "ellipse", 250, 200, 120, 80, "", 3, "#111827"),
            new(0, "line", 40, 340, 200, 40, "", 2, "#111827"),
            new(0, "pen", 40, 430, 160, 40, "", 3, "#111827", [new(0,30),new(40,0),new(80,35),new(160,10)])
        ];
        string output = Path.Combine(root, "edited.pdf");
        // A page count of 2 shows the edited file was written and could be reopened with both
        // pages intact.
        Assert(PdfOperations.Execute(new PdfRequest("edit", [source], output, "", "", 90, 20, "", Marks: marks)).Pages == 2, "text shapes stroke output reopens with two pages", ref count);
        // The three line marks carry explicit endpoints so direction is kept: horizontal,
        // vertical, and a rising diagonal from (0,100) to (180,0).
        EditorMark[] directedShapes =
        [
            new(0, "rectangle", 40, 140, 180, 100, "", 2, "#111827"),
            new(0, "ellipse", 280, 140, 100, 100, "", 2, "#111827"),
            new(0, "line", 40, 300, 180, 4, "", 2, "#111827", [new(0, 0), new(180, 0)]),
            new(0, "line", 280, 300, 4, 100, "", 2, "#111827", [new(0, 0), new(0, 100)]),
            new(0, "line", 40, 450, 180, 100, "", 2, "#111827", [new(0, 100), new(180, 0)])
        ];
        Assert(PdfOperations.Execute(new PdfRequest("edit", [source], Path.Combine(root, "drawn-shapes.pdf"), "", "", 90, 20, "", Marks: directedShapes)).Pages == 2, "dragged shapes and directional lines save/reopen", ref count);
        // Each point set must be refused: a single point, an endpoint at x 300 past the 180 this
        // line's valid points reach, and a NaN coordinate.
        foreach (var points in new[] { new[] { new EditorPoint(0, 0) }, new[] { new EditorPoint(0, 0), new EditorPoint(300, 0) }, new[] { new EditorPoint(double.NaN, 0), new EditorPoint(100, 0) } })
        {
            bool invalidShape = false;
            // The file name includes the running pass count, so each iteration checks a distinct
            // path that cannot exist from earlier runs.
            string invalidShapeOutput = Path.Combine(root, "invalid-line-" + count + ".pdf");
            try { PdfOperations.Execute(new PdfRequest("edit", [source], invalidShapeOutput, "", "", 90, 20, "", Marks: [directedShapes[2] with { Points = points }])); }
            catch (InputException) { invalidShape = true; }
            Assert(invalidShape && !File.Exists(invalidShapeOutput), "invalid directional line rejected without output", ref count);
        }

        // Each variant changes one field of a valid mark: negative X, an "Ω" character, a 2-unit
        // width, page 2 when only pages 0 and 1 exist, kind "original-text", NaN X, an image
        // index, an unparsable colour, and pen points reaching 200 in a 160-wide mark.
        EditorMark[] invalidMarks =
        [
            marks[0] with { X = -1 },
            marks[0] with { Text = "Ω" },
            marks[0] with { Width = 2 },
            marks[0] with { Page = 2 },
            marks[0] with { Kind = "original-text" },
            marks[0] with { X = double.NaN },
            marks[0] with { Kind = "image", ImageIndex = 1 },
            marks[0] with { Color = "bad" },
            marks[4] with { Points = [new(0, 0), new(200, 0)] }
        ];
        foreach (var mark in invalidMarks)
        {
            string invalidOutput = Path.Combine(root, "invalid-" + count + ".pdf");
            bool invalid = false;
            try { PdfOperations.Execute(new PdfRequest("edit", [source], invalidOutput, "", "", 90, 20, "", Marks: [mark])); }
            catch (InputException) { invalid = true; }
            // The missing output file shows that validation fails before anything is written, not
            // after a partial save.
            Assert(invalid && !File.Exists(invalidOutput), "invalid edit rejected before file publication", ref count);
        }

        // Each transformed copy is produced by the same operation pipeline and must then be
        // refused as an edit source.
        foreach (string transformed in new[] { "rotate", "crop", "protect" })
        {
            string candidate = Path.Combine(root, transformed + ".pdf");
            PdfOperations.Execute(new PdfRequest(transformed, [source], candidate, "", "", 90, 20, "", "test-only"));
            bool denied = false;
            // Only the protected copy gets the "test-only" string in this call; the rotated and
            // cropped copies pass an empty one.
            try { PdfOperations.Execute(new PdfRequest("edit", [candidate], Path.Combine(root, transformed + "-edit.pdf"), "", "", 90, 20, transformed == "protect" ? "test-only" : "", Marks: marks)); }
            catch (InputException) { denied = true; }
            Assert(denied, "unsupported " + transformed + " document rejected", ref count);
        }

        bool overwrite = false;
        // Here the output path is the source itself. The request must be refused, and the later
        // hash check shows the file was not touched.
        try { PdfOperations.Execute(new PdfRequest("edit", [source], source, "", "", 90, 20, "", Marks: marks)); }
        catch (InputException) { overwrite = true; }
        Assert(overwrite && sourceHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))), "source overwrite denied and hash unchanged", ref count);

        // The text check discovers existing text runs along with their ids, positions, sizes and
        // decoded text. Their coordinates are compared with the 40-point x used when drawing.
        var textRuns = PdfOperations.Execute(new PdfRequest("edit-text-check", [source], Path.Combine(root, "inspect-only.pdf"), "", "", 0, 20, "")).TextRuns;
        Assert(textRuns.Length == 2 && textRuns[0].Text == "OBSABEX GARNOTIA - EDITOR TEST" && textRuns[0].X == 40, "original text discovered with correct coordinates", ref count);
        var first = textRuns[0];
        // The replacement copies the discovered run's geometry, size, id and original text, so the
        // edit can be matched against the exact operand in the source.
        var replacement = new EditorMark(0, "replace-text", first.X, first.Y, first.Width, first.Height, "OBSABEX GARNOTIA", first.Size, "#111827", SourceId: first.Id, OriginalText: first.Text);
        string replacedSource = Path.Combine(root, "original-replaced.pdf");
        PdfOperations.Execute(new PdfRequest("edit", [source], replacedSource, "", "", 90, 20, "", Marks: [replacement]));
        var replacedRuns = PdfOperations.Execute(new PdfRequest("edit-text-check", [replacedSource], Path.Combine(root, "inspect-after.pdf"), "", "", 0, 20, "")).TextRuns;
        // The neighbouring run must keep its text and both coordinates, which shows only the
        // targeted operand changed.
        Assert(replacedRuns[0].Text == "OBSABEX GARNOTIA" && replacedRuns[1].Text == textRuns[1].Text && replacedRuns[1].X == textRuns[1].X && replacedRuns[1].Y == textRuns[1].Y, "original operand replaced while neighbor positioning retained", ref count);

        string deletedSource = Path.Combine(root, "original-removed.pdf");
        // An empty replacement text deletes the run, so one run remains afterwards instead of two.
        PdfOperations.Execute(new PdfRequest("edit", [source], deletedSource, "", "", 90, 20, "", Marks: [replacement with { Text = "" }]));
        Assert(PdfOperations.Execute(new PdfRequest("edit-text-check", [deletedSource], Path.Combine(root, "inspect-deleted.pdf"), "", "", 0, 20, "")).TextRuns.Length == 1, "original text deletion removes operand content", ref count);
        // Each variant must fail: a character the edit refuses, a 100-character string, an
        // original text that no longer matches, an unknown id 9999, and page 99.
        EditorMark[] invalidOriginal = [replacement with { Text = "Ω" }, replacement with { Text = new string('M', 100) }, replacement with { OriginalText = "stale" }, replacement with { SourceId = 9999 }, replacement with { Page = 99 }];
        foreach (var mark in invalidOriginal)
        {
            string candidate = Path.Combine(root, "invalid-original-" + count + ".pdf");
            bool rejected = false;
            try { PdfOperations.Execute(new PdfRequest("edit", [source], candidate, "", "", 90, 20, "", Marks: [mark])); } catch (InputException) { rejected = true; }
            Assert(rejected && !File.Exists(candidate), "unsafe original replacement rejected without output", ref count);
        }
        bool duplicateOriginal = false;
        // The same operand edited twice in one request must be refused, not applied in order.
        try { PdfOperations.Execute(new PdfRequest("edit", [source], Path.Combine(root, "duplicate-original.pdf"), "", "", 90, 20, "", Marks: [replacement, replacement])); } catch (InputException) { duplicateOriginal = true; }
        Assert(duplicateOriginal, "duplicate original operand edits rejected", ref count);
        Assert(sourceHash.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))), "original source hash unchanged after text edits", ref count);

        // The same layout is redrawn with Unicode font encoding, which gives composite fonts that
        // the later checks decode through their ToUnicode maps.
        string unicodeSource = Path.Combine(root, "unicode-source.pdf");
        using (var unicodeDoc = new PdfSharp.Pdf.PdfDocument())
        {
            for (int index = 0; index < 2; index++)
            {
                var page = unicodeDoc.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
                using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                var font = new PdfSharp.Drawing.XFont("Arial", 20, PdfSharp.Drawing.XFontStyleEx.Regular, new PdfSharp.Drawing.XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                graphics.DrawString(index == 0 ? "OBSABEX GARNOTIA - EDITOR TEST" : "CONTROL PAGE - UNCHANGED", font, PdfSharp.Drawing.XBrushes.Black, 40, 60);
                graphics.DrawString("Original source content stays here.", new PdfSharp.Drawing.XFont("Arial", 12, PdfSharp.Drawing.XFontStyleEx.Regular, new PdfSharp.Drawing.XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode)), PdfSharp.Drawing.XBrushes.Black, 40, 95);
            }
            unicodeDoc.Save(unicodeSource);
        }
        var unicodeRuns = PdfOperations.Execute(new PdfRequest("edit-text-check", [unicodeSource], Path.Combine(root, "cid-inspect.pdf"), "", "", 0, 20, "")).TextRuns;
        Assert(unicodeRuns.Length == 2 && unicodeRuns[0].Text == first.Text, "CID Identity-H text decoded through ToUnicode mapping", ref count);
        string cidReplaced = Path.Combine(root, "unicode-replaced.pdf");
        // The earlier replacement is reused with only its id moved to the Unicode run. Its stored
        // original text still matches, as the previous assertion showed.
        PdfOperations.Execute(new PdfRequest("edit", [unicodeSource], cidReplaced, "", "", 90, 20, "", Marks: [replacement with { SourceId = unicodeRuns[0].Id }]));
        var cidAfter = PdfOperations.Execute(new PdfRequest("edit-text-check", [cidReplaced], Path.Combine(root, "cid-verify.pdf"), "", "", 0, 20, "")).TextRuns;
        Assert(cidAfter[0].Text == "OBSABEX GARNOTIA" && cidAfter[1].Text == unicodeRuns[1].Text, "CID replacement retains glyph encoding and neighbor text", ref count);

        // Each variant changes the first page so that original-text detection must report no runs
        // at all.
        foreach (var variant in new[] { "hidden", "skew", "tagged", "missing-cmap" })
        {
            string candidate = Path.Combine(root, variant + ".pdf");
            using (var modified = PdfSharp.Pdf.IO.PdfReader.Open(variant == "missing-cmap" ? unicodeSource : source))
            {
                var page = modified.Pages[0];
                if (variant == "missing-cmap")
                {
                    // For "missing-cmap", every font on page 0 of the Unicode file loses its
                    // ToUnicode entry, leaving its glyph codes without a text mapping.
                    var fonts = page.Resources.Elements.GetDictionary("/Font");
                    foreach (var fontName in fonts.Elements.Keys)
                        fonts.Elements.GetDictionary(fontName).Elements.Remove("/ToUnicode");
                }
                else
                {
                    // "3 Tr" sets the invisible text render mode, the "cm" matrix adds a 0.2
                    // shear, and "/Span BMC" opens marked content that is closed by "EMC" after
                    // the old content.
                    string insertion = variant == "hidden" ? "3 Tr\n" : variant == "skew" ? "1 0.2 0 1 0 0 cm\n" : "/Span BMC\n";
                    // The page's content streams are merged into one and read unfiltered. The new
                    // operators are then prepended to the raw bytes, and the whole stream is
                    // parsed again.
                    byte[] oldContent = page.Contents.CreateSingleContent().Stream.UnfilteredValue;
                    page.Contents.ReplaceContent(PdfSharp.Pdf.Content.ContentReader.ReadContent(System.Text.Encoding.ASCII.GetBytes(insertion).Concat(oldContent).Concat(System.Text.Encoding.ASCII.GetBytes(variant == "tagged" ? "\nEMC\n" : "\n")).ToArray()));
                }
                modified.Save(candidate);
            }
            Assert(PdfOperations.Execute(new PdfRequest("edit-text-check", [candidate], Path.Combine(root, variant + "-inspect.pdf"), "", "", 0, 20, "")).TextRuns.Length == 0, "unsupported original layout rejected: " + variant, ref count);
        }
        // The two further suites return their own pass counts, which are added to this total.
        count += OriginalFontTests.Run(unicodeSource, root);
        count += OriginalFontBoundaryTests.Run(root);
        Console.WriteLine(count + " editor checks passed. Evidence: " + root);
        // A failure never gets this far, because Assert throws, so returning 0 means every check
        // passed.
        return 0;
    }

    /// <summary>
    /// Throws with the label on the first failure, so later checks never run against state that is
    /// already broken.
    /// </summary>
    static void Assert(bool success, string label, ref int count)
    {
        if (!success) throw new InvalidOperationException(label);
        Console.WriteLine("PASS " + label);
        count++;
    }
}
/// <summary>
/// Resolves fonts for PdfSharp from the local font folders. PdfSharp first resolves a face name,
/// then asks for that face's bytes.
/// </summary>
sealed class LocalEditorFonts : PdfSharp.Fonts.IFontResolver
{
    /// <summary>
    /// Keys combine family and style. Each maps to a file name and a PostScript name, and keys
    /// compare case-insensitively. Cambria has styled entries only, so plain "Cambria" does not
    /// resolve.
    /// </summary>
    static readonly Dictionary<string, (string Face, string PostScript)> Faces = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial"] = ("arial.ttf", "ArialMT"),
        ["Arial Bold"] = ("arialbd.ttf", "Arial-BoldMT"),
        ["Arial Italic"] = ("ariali.ttf", "Arial-ItalicMT"),
        ["Arial Bold Italic"] = ("arialbi.ttf", "Arial-BoldItalicMT"),
        ["Times New Roman"] = ("times.ttf", "TimesNewRomanPSMT"),
        ["Times New Roman Bold"] = ("timesbd.ttf", "TimesNewRomanPS-BoldMT"),
        ["Times New Roman Italic"] = ("timesi.ttf", "TimesNewRomanPS-ItalicMT"),
        ["Times New Roman Bold Italic"] = ("timesbi.ttf", "TimesNewRomanPS-BoldItalicMT"),
        ["Calibri"] = ("calibri.ttf", "Calibri"),
        ["Calibri Bold"] = ("calibrib.ttf", "Calibri-Bold"),
        ["Calibri Italic"] = ("calibrii.ttf", "Calibri-Italic"),
        ["Calibri Bold Italic"] = ("calibriz.ttf", "Calibri-BoldItalic"),
        ["Cambria Bold"] = ("cambriab.ttf", "Cambria-Bold"),
        ["Cambria Italic"] = ("cambriai.ttf", "Cambria-Italic"),
        ["Cambria Bold Italic"] = ("cambriaz.ttf", "Cambria-BoldItalic"),
        ["Verdana"] = ("verdana.ttf", "Verdana"),
        ["Verdana Bold"] = ("verdanab.ttf", "Verdana-Bold"),
        ["Verdana Italic"] = ("verdanai.ttf", "Verdana-Italic"),
        ["Verdana Bold Italic"] = ("verdanaz.ttf", "Verdana-BoldItalic"),
        ["Aptos"] = ("aptos.ttf", "Aptos"),
        ["Aptos Bold"] = ("aptos-bold.ttf", "Aptos-Bold"),
        ["Aptos Italic"] = ("aptos-italic.ttf", "Aptos-Italic"),
        ["Aptos Bold Italic"] = ("aptos-bold-italic.ttf", "Aptos-BoldItalic")
    };
    internal static void Initialize()
    {
        // An existing fallback resolver is kept, so repeated calls install this resolver at most
        // once.
        if (PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver is null)
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new LocalEditorFonts();
    }
    /// <summary>
    /// Lists only the faces whose font file is currently found and passes the checks in Read.
    /// </summary>
    internal static string[] Available() => Faces.Keys.Where(face => Read(face) is not null).ToArray();
    internal static string Match(string pdfName)
    {
        // The last '+' segment drops a subset tag, so "ABCDEF+ArialMT" is matched as "ArialMT".
        string[] parts = pdfName.Split('+');
        string name = parts[^1];
        // Both sides are normalized before comparing: "Arial,Bold" becomes "ArialBold" and matches
        // the key "Arial Bold". The first usable match wins, and an empty string means no local
        // face matched.
        return Faces.FirstOrDefault(pair => (NormalizeFamilyName(pair.Value.PostScript).Equals(NormalizeFamilyName(name), StringComparison.OrdinalIgnoreCase) || NormalizeFamilyName(pair.Key).Equals(NormalizeFamilyName(name), StringComparison.OrdinalIgnoreCase)) && Read(pair.Key) is not null).Key ?? "";
    }
    static byte[]? Read(string face)
    {
        if (!Faces.TryGetValue(face, out var entry)) return null;
        // The system font folder is tried first, then the per-user one. The first file that passes
        // every check is used.
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")];
        foreach (string root in roots)
        {
            string path = Path.Combine(root, entry.Face);
            try
            {
                if (!File.Exists(path)) continue;
                var info = new FileInfo(path);
                // The 12-byte minimum makes the header reads below stay inside the file. Files
                // over 20,000,000 bytes are skipped without being read.
                if (info.Length < 12 || info.Length > 20_000_000) continue;
                byte[] bytes = File.ReadAllBytes(path);
                // Only files starting with the sfnt version value 0x00010000 are accepted. Any
                // other header moves on to the next folder.
                if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes) != 0x00010000) continue;
                ushort tableCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4));
                // Table records are 16 bytes each after the 12-byte header, so 20 tables need at
                // least 332 bytes.
                if (12 + (tableCount * 16) > bytes.Length) continue;
                for (int index = 0; index < tableCount; index++)
                {
                    int record = 12 + (index * 16);
                    if (System.Text.Encoding.ASCII.GetString(bytes, record, 4) != "OS/2") continue;
                    uint offset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(record + 8));
                    // The field read next sits 8 bytes into the OS/2 table and is 2 bytes long, so
                    // the table must start at least 10 bytes before the end.
                    if (offset > bytes.Length - 10) break;
                    ushort selection = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan((int)offset + 8));
                    // The bytes are returned only when none of the 0x0306 bits are set. Otherwise
                    // the table loop ends and the next folder is tried.
                    if ((selection & 0x0306) == 0) return bytes;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }
    /// <summary>
    /// Strips spaces, commas and hyphens only. Case is left to the callers' ordinal-ignore-case
    /// comparisons.
    /// </summary>
    internal static string NormalizeFamilyName(string value) => value.Replace(" ", "", StringComparison.Ordinal).Replace(",", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
    /// <summary>
    /// Answers "GARNOTIA-LOCAL:" faces and plain family names ("Arial" with bold/italic) from the same table.
    /// </summary>
    public PdfSharp.Fonts.FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // "GARNOTIA-LOCAL:" is 15 characters. A prefixed name such as "GARNOTIA-LOCAL:Calibri
        // Bold" is used as-is and the bold and italic flags are ignored. Otherwise "Arial" with
        // both flags becomes "Arial Bold Italic".
        string face = familyName.StartsWith("GARNOTIA-LOCAL:", StringComparison.Ordinal) ? familyName[15..] : familyName + (bold ? " Bold" : "") + (italic ? " Italic" : "");
        return Read(face) is not null ? new PdfSharp.Fonts.FontResolverInfo(face) : null;
    }
    /// <summary>
    /// The font file is read and checked again on every call; no bytes are cached.
    /// </summary>
    public byte[]? GetFont(string faceName) => Read(faceName);
}
