using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Obsabex.Garnotia.LocalPdf;

/// <summary>
/// Checks a DOCX package before Word sees it, and writes the blank seed document Word is started
/// with.
/// </summary>
static class SafeDocx
{
    const string MainType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";

    /// <summary>
    /// The stream is left open for the caller, which rewinds it and copies the same bytes.
    /// </summary>
    internal static void Validate(Stream docx)
    {
        try
        {
            using var package = new ZipArchive(docx, ZipArchiveMode.Read, leaveOpen: true);
            var types = package.GetEntry("[Content_Types].xml") ?? throw new InvalidDataException();
            // The main part must carry the plain DOCX type; a renamed DOCM, DOTX or DOTM carries
            // another one.
            using (var stream = types.Open())
                if (!XDocument.Load(stream).Root!.Elements().Any(type => (string?)type.Attribute("ContentType") == MainType)) throw new InvalidDataException();
            foreach (var entry in package.Entries)
            {
                // A VBA project is refused even when no content type names it.
                if (entry.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)) throw new WordInputException("Konten dokumen belum didukung.");
                if (!entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)) continue;
                using var stream = entry.Open();
                // Word would fetch an external target (a remote template, linked picture or OLE
                // link) while opening; only hyperlinks, which it does not follow, may point outside.
                foreach (var relationship in XDocument.Load(stream).Root!.Elements())
                    if ((string?)relationship.Attribute("TargetMode") == "External" && !((string?)relationship.Attribute("Type") ?? "").EndsWith("/hyperlink", StringComparison.Ordinal))
                        throw new WordInputException("Konten dokumen belum didukung.");
            }
        }
        catch (Exception error) when (error is InvalidDataException or XmlException)
        {
            throw new WordInputException("DOCX rusak atau bukan dokumen Word yang didukung.");
        }
    }

    /// <summary>
    /// CreateNew, so an existing file is never overwritten.
    /// </summary>
    internal static void CreateSeed(string path)
    {
        using var package = new ZipArchive(new FileStream(path, FileMode.CreateNew, FileAccess.Write), ZipArchiveMode.Create);
        foreach (var (name, content) in new[] {
            ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"" + MainType + "\"/></Types>"),
            ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
            ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p/></w:body></w:document>") })
        {
            // Each entry writer is disposed before the next entry is created, as Create mode
            // allows only one open entry.
            using var writer = new StreamWriter(package.CreateEntry(name).Open());
            writer.Write(content);
        }
    }
}
