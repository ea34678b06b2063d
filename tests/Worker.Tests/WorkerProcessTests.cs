/*
 * Runs the PDF worker assembly through dotnet once per request and reads the reply from the first
 * line of its output. Exit codes are 0 for success, 2 for a refusal and 3 for unreadable input or
 * an empty request. Inputs are either PdfSharp documents whose page widths identify each page, or
 * hand-built text PDFs. Results are checked by reopening the files with PdfSharp and by extracting
 * their text with pdftotext.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Garnotia.Worker.Tests;

/// <summary>The PDF worker run as the desktop app runs it: one JSON request line on stdin, one reply line on stdout.</summary>
public sealed class WorkerProcessTests : IDisposable
{
    /// <summary>
    /// The worker assembly is expected next to the test assembly in the test output folder.
    /// </summary>
    static readonly string Worker = Path.Combine(AppContext.BaseDirectory, "Obsabex.Garnotia.LocalPdf.Worker.dll");
    readonly string root = Directory.CreateTempSubdirectory("garnotia-worker-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Stdin is always closed, even when input is null, so the worker sees end of input. Stderr is
    /// read asynchronously so neither pipe can block, and it is appended after stdout in the
    /// returned text.
    /// </summary>
    static (int Exit, string Output) Start(string arguments, string? input)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Worker}\" {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        if (input is not null) process.StandardInput.WriteLine(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    static (int Exit, JsonElement Reply) Run(object request)
    {
        var (exit, output) = Start("", JsonSerializer.Serialize(request));
        // The text is trimmed and split on newlines, and only the first line is parsed as the JSON
        // reply.
        return (exit, JsonDocument.Parse(output.Trim().Split('\n')[0]).RootElement);
    }

    string Done(object request)
    {
        var (exit, reply) = Run(request);
        Assert.True(exit == 0, reply.ToString());
        Assert.True(reply.GetProperty("Success").GetBoolean());
        // The output path is read back by reflection from the anonymous request object, so every
        // request passed here needs an Output property.
        return (string)request.GetType().GetProperty("Output")!.GetValue(request)!;
    }

    string P(string name) => Path.Combine(root, name);

    /// <summary>Pages are told apart by their width: page i (1-based) of a file made with first=w is w+10(i-1) points wide.</summary>
    string Pdf(string name, int pages, int first = 200)
    {
        using var document = new PdfDocument();
        // Each page is 400 points high. For example, Pdf("a.pdf", 3) gives pages 200, 210 and 220
        // points wide.
        for (int i = 0; i < pages; i++) { var page = document.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromPoint(first + 10 * i); page.Height = PdfSharp.Drawing.XUnit.FromPoint(400); }
        document.Save(P(name));
        return P(name);
    }

    /// <summary>One A4 page per text, each line of it shown in the standard Helvetica font, /WinAnsiEncoding, no embedded program, in an uncompressed content stream.</summary>
    string TextPdf(string name, params string[] texts)
    {
        // Object numbers are fixed: 1 is the catalog, 2 the page tree, 3 the font. Text i then
        // gets its page at 4+2i and its content stream at 5+2i, so two texts give Kids [4 0 R 6 0
        // R].
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", texts.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {texts.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
        foreach (var text in texts)
        {
            // Each line starts 28 points below the previous one, from y=700. Lines go into PDF
            // literal strings as they are, so callers pass text without parentheses or
            // backslashes.
            string content = string.Join("\n", text.Split('\n').Select((line, i) => $"BT /F1 24 Tf 72 {700 - 28 * i} Td ({line}) Tj ET"));
            // objects.Count is read before the page is added. For the first text it is 3, so
            // /Contents points to object 5, which is the stream added next.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
        // An offset is recorded before each object is appended. The object number is the 1-based
        // position, which is offsets.Count after the add.
        foreach (var item in objects) { offsets.Add(pdf.Length); pdf.Append($"{offsets.Count} 0 obj\n{item}\nendobj\n"); }
        int xref = pdf.Length;
        // The xref table holds one free entry for object 0 plus one in-use entry per object, and
        // each entry is 20 bytes long.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // Latin1 writes one byte per character, so the character offsets and /Length values above
        // match byte positions in the file.
        File.WriteAllText(P(name), pdf.ToString(), Encoding.Latin1);
        return P(name);
    }

    /// <summary>
    /// The empty default password opens unencrypted files, and Import mode gives read access to the
    /// pages.
    /// </summary>
    static double[] Widths(string path, string password = "")
    {
        using var document = PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        return [.. document.Pages.Cast<PdfPage>().Select(p => p.Width.Point)];
    }

    static string Text(string path)
    {
        // The "-" argument makes pdftotext write to stdout. This relies on the pdftotext command
        // being on PATH.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd(); process.WaitForExit();
        return text;
    }

    [Theory]
    [InlineData("--self-test")]
    [InlineData("--self-test-editor")]
    [InlineData("--self-test-search")]
    public void Worker_self_test_modes_pass(string mode)
    {
        var (exit, output) = Start(mode, null);
        Assert.True(exit == 0, output);
        Assert.DoesNotContain("FAIL", output);
    }

    [Fact]
    public void Merge_joins_files_in_order_and_applies_file_rotations()
    {
        // FileRotations applies per input, so file b's single page gets 90 while both pages of a
        // keep 0. Widths 200 and 210 come from a and 300 from b.
        var output = Done(new { Tool = "merge", Inputs = new[] { Pdf("a.pdf", 2, 200), Pdf("b.pdf", 1, 300) }, Output = P("out.pdf"), FileRotations = new[] { 0, 90 } });
        Assert.Equal([200, 210, 300], Widths(output));
        using var document = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal([0, 0, 90], document.Pages.Cast<PdfPage>().Select(p => p.Rotate));
    }

    [Fact]
    public void Split_writes_one_single_page_pdf_per_selected_page_into_a_zip()
    {
        var output = Done(new { Tool = "split", Inputs = new[] { Pdf("a.pdf", 3) }, Output = P("out.zip"), Pages = "1,3" });
        using var zip = ZipFile.OpenRead(output);
        // Entry names carry the 1-based source page number padded to four digits. Pages 1 and 3 of
        // a three-page file are 200 and 220 points wide.
        Assert.Equal(["halaman-0001.pdf", "halaman-0003.pdf"], zip.Entries.Select(e => e.Name));
        foreach (var (entry, width) in zip.Entries.Zip(new[] { 200.0, 220.0 }))
        {
            entry.ExtractToFile(P(entry.Name));
            Assert.Equal([width], Widths(P(entry.Name)));
        }
    }

    [Fact]
    public void Extract_remove_and_organize_select_pages()
    {
        var source = Pdf("a.pdf", 3);
        // Traced on widths 200, 210 and 220: extract 2-3 keeps 210 and 220, remove 2 keeps 200 and
        // 220, and organize 3,1,1 gives 220, 200, 200. Repeating a page is allowed.
        Assert.Equal([210, 220], Widths(Done(new { Tool = "extract", Inputs = new[] { source }, Output = P("extract.pdf"), Pages = "2-3" })));
        Assert.Equal([200, 220], Widths(Done(new { Tool = "remove", Inputs = new[] { source }, Output = P("remove.pdf"), Pages = "2" })));
        Assert.Equal([220, 200, 200], Widths(Done(new { Tool = "organize", Inputs = new[] { source }, Output = P("organize.pdf"), Pages = "3,1,1" })));
    }

    [Fact]
    public void Organize_with_layout_arranges_pages_from_several_files_with_blanks_and_rotation()
    {
        // Source indexes Inputs and Page is 0-based. Source -1 with Page -1 inserts a blank page.
        // The expected result is b's page (300 wide, rotated 90), then a blank 595-point A4 page,
        // then a's second page (210 wide).
        var layout = new[] { new { Source = 1, Page = 0, Rotation = 90 }, new { Source = -1, Page = -1, Rotation = 0 }, new { Source = 0, Page = 1, Rotation = 0 } };
        var output = Done(new { Tool = "organize", Inputs = new[] { Pdf("a.pdf", 2, 200), Pdf("b.pdf", 1, 300) }, Output = P("out.pdf"), Layout = layout });
        using var document = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(3, document.PageCount);
        Assert.Equal((300, 90), (document.Pages[0].Width.Point, document.Pages[0].Rotate));
        Assert.Equal(595, Math.Round(document.Pages[1].Width.Point));
        Assert.Equal(210, document.Pages[2].Width.Point);
    }

    [Fact]
    public void Rotate_and_crop_change_only_the_selected_pages()
    {
        var source = Pdf("a.pdf", 3);
        using (var rotated = PdfReader.Open(Done(new { Tool = "rotate", Inputs = new[] { source }, Output = P("rotate.pdf"), Pages = "2", Rotation = 180 }), PdfDocumentOpenMode.Import))
            Assert.Equal([0, 180, 0], rotated.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        using var cropped = PdfReader.Open(Done(new { Tool = "crop", Inputs = new[] { source }, Output = P("crop.pdf"), Margin = 20.0 }), PdfDocumentOpenMode.Import);
        var box = cropped.Pages[0].CropBox;
        // A 20-point margin on a 200 by 400 page gives the crop box (20, 20) to (180, 380).
        Assert.Equal((20.0, 20.0, 180.0, 380.0), (box.X1, box.Y1, box.X2, box.Y2));
    }

    [Fact]
    public void Numbers_and_watermark_draw_their_text_on_every_page()
    {
        var source = Pdf("a.pdf", 2);
        // Spaces are removed so "1/2" matches however the extracted text spaces the page number.
        var numbered = Text(Done(new { Tool = "numbers", Inputs = new[] { source }, Output = P("numbers.pdf") })).Replace(" ", "");
        Assert.Contains("1/2", numbered); Assert.Contains("2/2", numbered);
        var marked = Text(Done(new { Tool = "watermark", Inputs = new[] { source }, Output = P("watermark.pdf"), Text = "RAHASIA" }));
        // Splitting on the word yields occurrences plus one parts, so this asserts exactly one
        // watermark per page on a two-page file.
        Assert.Equal(2, marked.Split("RAHASIA").Length - 1);
    }

    [Fact]
    public void Compress_compresses_content_streams_and_keeps_every_page_and_its_text()
    {
        // The source has three pages of 25 lines each, with uncompressed content streams, so a
        // Flate-compressed output must be smaller.
        var source = TextPdf("plain.pdf", [.. Enumerable.Range(1, 3).Select(page => string.Join("\n", Enumerable.Range(1, 25).Select(line => $"Halaman {page} baris {line} garnotia")))]);
        var output = Done(new { Tool = "compress", Inputs = new[] { source }, Output = P("out.pdf") });
        Assert.True(new FileInfo(output).Length < new FileInfo(source).Length);
        using (var document = PdfReader.Open(output, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(3, document.PageCount);
            // Each page's /Contents must be a single stream dictionary whose /Filter is
            // /FlateDecode.
            Assert.All(document.Pages.Cast<PdfPage>(), page => Assert.Equal("/FlateDecode", page.Elements.GetDictionary("/Contents")!.Elements.GetName("/Filter")));
        }
        // The extracted text must be identical before and after compression.
        Assert.Equal(Text(source), Text(output));
    }

    [Fact]
    public void Protect_encrypts_with_the_new_password_and_unlock_removes_it()
    {
        var locked = Done(new { Tool = "protect", Inputs = new[] { Pdf("a.pdf", 2) }, Output = P("locked.pdf"), NewPassword = "rahasia123" });
        // Opening the file without the password must fail, while opening with the new password
        // returns the original widths.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(locked, PdfDocumentOpenMode.Import));
        Assert.Equal([200, 210], Widths(locked, "rahasia123"));
        var open = Done(new { Tool = "unlock", Inputs = new[] { locked }, Output = P("open.pdf"), Password = "rahasia123" });
        using var document = PdfReader.Open(open, PdfDocumentOpenMode.Import);
        Assert.False(document.SecuritySettings.IsEncrypted);
        Assert.Equal(2, document.PageCount);
    }

    [Fact]
    public void Images_puts_each_image_on_its_own_a4_page()
    {
        var png = P("red.png");
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg=="));
        var output = Done(new { Tool = "images", Inputs = new[] { png, png }, Output = P("out.pdf") });
        // Each image input becomes its own page about 595 points wide, the A4 width. The same path
        // may be given twice.
        Assert.Equal([595, 595], Widths(output).Select(w => Math.Round(w)));
        // The raw file is read as Latin1 so every byte maps to a character before searching for an
        // image object.
        Assert.Contains("/Image", File.ReadAllText(P("out.pdf"), Encoding.Latin1));
    }

    [Fact]
    public void Editor_checks_a_document_and_adds_text_marks()
    {
        var source = TextPdf("text.pdf", "Halo Dunia");
        // The check tools reply with data instead of writing a file, so Output is empty and only
        // the reply is read.
        var (_, check) = Run(new { Tool = "edit-check", Inputs = new[] { source }, Output = "" });
        Assert.Equal(1, check.GetProperty("Pages").GetInt32());
        Assert.Equal(595, Math.Round(check.GetProperty("PageSizes")[0].GetProperty("Width").GetDouble()));
        var (_, runs) = Run(new { Tool = "edit-text-check", Inputs = new[] { source }, Output = "", Rotation = 0 });
        Assert.Equal("Halo Dunia", runs.GetProperty("TextRuns")[0].GetProperty("Text").GetString());
        // A text mark is placed on the first page (Page 0) with its position and box in points, a
        // font size and a hex colour.
        var marks = new[] { new { Page = 0, Kind = "text", X = 72.0, Y = 200.0, Width = 300.0, Height = 40.0, Text = "Catatan baru", Size = 14.0, Color = "#111827" } };
        var edited = Done(new { Tool = "edit", Inputs = new[] { source }, Output = P("edited.pdf"), Marks = marks });
        var text = Text(edited);
        // The added text and the original text must both be extractable afterwards.
        Assert.Contains("Catatan baru", text); Assert.Contains("Halo Dunia", text);
    }

    [Fact]
    public void Reader_search_finds_the_page_of_each_hit()
    {
        // The query is upper case but the page text is lower case, so matching ignores case. The
        // hit's page is 0-based, and the snippet keeps the page's own casing.
        var (exit, reply) = Run(new { Tool = "reader-search", Inputs = new[] { TextPdf("text.pdf", "Laporan tahunan garnotia") }, Output = "", Text = "TAHUNAN" });
        Assert.Equal(0, exit);
        var hits = reply.GetProperty("Search").GetProperty("Hits");
        Assert.Equal(1, hits.GetArrayLength());
        Assert.Equal(0, hits[0].GetProperty("Page").GetInt32());
        Assert.Contains("tahunan", hits[0].GetProperty("Snippet").GetString());
    }

    [Fact]
    public void Refusals_exit_2_with_their_message_and_leave_no_output()
    {
        var source = Pdf("a.pdf", 2);
        File.WriteAllText(P("exists.pdf"), "x");
        // The refusals are: merge with one input, an output that already exists, page range 0-9 on
        // a two-page file, rotation 45, and a password shorter than 8 characters.
        var cases = new (object Request, string Message)[]
        {
            (new { Tool = "merge", Inputs = new[] { source }, Output = P("one.pdf") }, "minimal dua PDF"),
            (new { Tool = "extract", Inputs = new[] { source }, Output = P("exists.pdf"), Pages = "1" }, "nama baru"),
            (new { Tool = "extract", Inputs = new[] { source }, Output = P("bad.pdf"), Pages = "0-9" }, "Format halaman"),
            (new { Tool = "rotate", Inputs = new[] { source }, Output = P("bad.pdf"), Rotation = 45 }, "Rotasi harus"),
            (new { Tool = "protect", Inputs = new[] { source }, Output = P("bad.pdf"), NewPassword = "short" }, "minimal 8"),
        };
        foreach (var (request, message) in cases)
        {
            var (exit, reply) = Run(request);
            Assert.Equal(2, exit);
            Assert.Contains(message, reply.GetProperty("Message").GetString());
        }
        // No refused request may create its output file.
        Assert.False(File.Exists(P("one.pdf")));
        Assert.False(File.Exists(P("bad.pdf")));
    }

    [Fact]
    public void Unreadable_input_exits_3_and_an_empty_request_too()
    {
        File.WriteAllText(P("broken.pdf"), "not a pdf");
        var (exit, reply) = Run(new { Tool = "rotate", Inputs = new[] { P("broken.pdf") }, Output = P("out.pdf") });
        Assert.Equal(3, exit);
        Assert.False(reply.GetProperty("Success").GetBoolean());
        // With no input, stdin closes at once, and an empty request also exits with 3.
        Assert.Equal(3, Start("", null).Exit);
    }
}
