/*
 * Checks the Word conversion path in two ways. First, it runs the WordWorker assembly through
 * "dotnet exec" with one JSON request on stdin, where no approved local Word is present. It
 * expects exit code 2, a refusal message, and no output file or ".word" folder left behind.
 * Second, it calls SafeDocx.Validate directly on small docx packages built in memory by Docx. The
 * plain package must pass, and each altered package must throw WordInputException. CreateSeed is
 * checked by validating the file it writes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Obsabex.Garnotia.LocalPdf;

public class WordWorkerTests
{
    const string Types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>";
    const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>";
    const string Document = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Dokumen uji</w:t></w:r></w:p></w:body></w:document>";
    const string Links = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId9\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{0}\" Target=\"https://example.invalid/x\" TargetMode=\"External\"/></Relationships>";

    /// <summary>
    /// Builds a zip with one entry per (name, content) pair. leaveOpen is true, so disposing the
    /// archive writes the zip directory but keeps the MemoryStream usable.
    /// </summary>
    static MemoryStream Docx(params (string Name, string Content)[] parts)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, content) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(content);
        // The stream is rewound so readers start at the first byte rather than at the end of the
        // written data.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The minimal accepted package has four parts: content types, package relationships, the main
    /// document, and document relationships holding one external hyperlink. Since Validate passes
    /// on it, an external hyperlink by itself is not a reason to refuse.
    /// </summary>
    static (string, string)[] Plain => [("[Content_Types].xml", Types), ("_rels/.rels", Rels), ("word/document.xml", Document), ("word/_rels/document.xml.rels", string.Format(Links, "hyperlink"))];

    [Fact]
    public void WorkerRefusesWithoutApprovedWord()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(folder, "sumber.docx");
        // The output name is a random dotted name in the same folder. The test later checks that
        // neither this path nor the same path with ".word" appended exists.
        var output = Path.Combine(folder, ".garnotia-word-" + Guid.NewGuid().ToString("N") + ".pdf");
        using (var docx = Docx(Plain)) File.WriteAllBytes(input, docx.ToArray());
        var worker = typeof(WordWorkerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WordWorker").Value!;
        using var process = Process.Start(new ProcessStartInfo("dotnet") {
            ArgumentList = { "exec", worker }, UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.StandardInput.WriteLine(JsonSerializer.Serialize(new { Tool = "word-pdf", Inputs = new[] { input }, Output = output, Quality = "original" }));
        // Closing stdin marks the end of the single request line.
        process.StandardInput.Close();
        var reply = JsonDocument.Parse(process.StandardOutput.ReadToEnd()).RootElement;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
        Assert.False(reply.GetProperty("Success").GetBoolean());
        Assert.StartsWith("Word lokal yang disetujui tidak ditemukan", reply.GetProperty("Message").GetString());
        // A refusal must leave both the output file and the ".word" side folder absent.
        Assert.False(File.Exists(output) || Directory.Exists(output + ".word"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ValidateAcceptsPlainDocxAndRejectsWhatWordMustNotOpen()
    {
        using (var plain = Docx(Plain))
        {
            SafeDocx.Validate(plain);
            // Validate leaves the stream it is given undisposed, so the caller still owns it.
            Assert.True(plain.CanRead);
        }
        // Five packages are refused. In order they are: bytes that are not a zip, a package
        // without [Content_Types].xml, a main part typed as macro-enabled, a package carrying
        // word/vbaProject.bin, and settings relationships pointing to an external
        // attachedTemplate.
        var rejected = new[] {
            new MemoryStream("broken synthetic"u8.ToArray()),
            Docx(("_rels/.rels", Rels), ("word/document.xml", Document)),
            Docx(("[Content_Types].xml", Types.Replace("officedocument.wordprocessingml.document.main", "ms-word.document.macroEnabled.main")), ("_rels/.rels", Rels), ("word/document.xml", Document)),
            Docx([.. Plain, ("word/vbaProject.bin", "vba")]),
            Docx(("[Content_Types].xml", Types), ("_rels/.rels", Rels), ("word/document.xml", Document), ("word/_rels/settings.xml.rels", string.Format(Links, "attachedTemplate"))),
        };
        foreach (var docx in rejected)
            Assert.Throws<WordInputException>(() => SafeDocx.Validate(docx));
    }

    [Fact]
    public void CreateSeedWritesDocxThatValidatePasses()
    {
        var seed = Path.Combine(Directory.CreateTempSubdirectory().FullName, "seed.docx");
        SafeDocx.CreateSeed(seed);
        // This round-trip ties CreateSeed to the same rules that Validate applies to user input.
        using (var stream = File.OpenRead(seed)) SafeDocx.Validate(stream);
        Directory.Delete(Path.GetDirectoryName(seed)!, true);
    }
}
