/*
 * Checks how the default-PDF-app helper is staged and registered, using throwaway opener files in
 * a temporary root that the finally block removes. PrepareHelper runs repeatedly against the same
 * source, showing that its output folder follows the file contents. Registration and
 * ClassifyDefault are then checked against the returned helper path.
 */
using Obsabex.Garnotia.Desktop.App;

namespace Garnotia.Desktop.Tests;

/// <summary>Default-PDF-app registration (PdfAssociation): the opener it registers and the command Windows runs.</summary>
public sealed class PdfDefaultRegistrationTests
{
    [Fact]
    public void Opener_is_copied_to_a_folder_named_by_its_hashes_and_registered_quoted()
    {
        string root = Path.Combine(Path.GetTempPath(), "garnotia-association-" + Guid.NewGuid().ToString("N")), source = Path.Combine(root, "pdf-opener"), install = Path.Combine(root, "install");
        Directory.CreateDirectory(source); Directory.CreateDirectory(install);
        try
        {
            // Each opener file holds its own extension as text, so reading the helper shows which
            // file was copied.
            foreach (var name in new[] { "exe", "dll", "deps.json", "runtimeconfig.json" }) File.WriteAllText(Path.Combine(source, "ObsabexGARNOTIA.PdfOpener." + name), name);
            var helper = PdfAssociation.PrepareHelper(install, source);
            // Preparing twice from unchanged files returns the same path.
            Assert.Equal(helper, PdfAssociation.PrepareHelper(install, source));
            Assert.Equal(Path.Combine(install, "pdf-open"), Path.GetDirectoryName(Path.GetDirectoryName(helper)));
            Assert.Equal("exe", File.ReadAllText(helper));
            File.WriteAllText(Path.Combine(source, "ObsabexGARNOTIA.PdfOpener.dll"), "changed");
            // Changing only the dll moves the helper into a different folder.
            Assert.NotEqual(Path.GetDirectoryName(helper), Path.GetDirectoryName(PdfAssociation.PrepareHelper(install, source)));
            File.WriteAllText(Path.Combine(source, "ObsabexGARNOTIA.PdfOpener.dll"), "");
            // An empty opener file is refused.
            Assert.Throws<InvalidDataException>(() => PdfAssociation.PrepareHelper(install, source));

            var values = PdfAssociation.Registration(helper);
            // The open command quotes both the helper path and the %1 argument.
            Assert.Contains(values, v => v.Key == @"Software\Classes\ObsabexGARNOTIA.Pdf\shell\open\command" && (string)v.Data == $"\"{helper}\" \"%1\"");
            Assert.Contains(values, v => v.Key == @"Software\RegisteredApplications" && (string)v.Data == PdfAssociation.Capabilities);
            // A relative path is refused, and so is a path containing a quote.
            Assert.Throws<ArgumentException>(() => PdfAssociation.Registration("opener.exe"));
            Assert.Throws<ArgumentException>(() => PdfAssociation.Registration(helper + "\""));
            Assert.Equal(PdfAssociation.DefaultStatus.Garnotia, PdfAssociation.ClassifyDefault(PdfAssociation.ProgId));
            Assert.Equal(PdfAssociation.DefaultStatus.Other, PdfAssociation.ClassifyDefault("Other.Pdf"));
        }
        finally { Directory.Delete(root, true); }
    }
}
