/*
 * Exercises the desktop app's rules directly: page-selection parsing and split plans, organizer
 * drag order, print page lists and placement, quality presets, version and release-notes handling,
 * distribution release validation and baseline-update admission. Each test passes literal inputs
 * to the app's static helpers and asserts either the exact result or the exception type. A change
 * in any rule therefore fails one specific assertion. Only the version and baseline tests touch
 * disk, each in a temporary folder it deletes at the end.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obsabex.Garnotia.Desktop.App;
using Obsabex.Garnotia.Distribution;

namespace Garnotia.Desktop.Tests;

/// <summary>The rules the desktop app's jobs rest on, run from the app's own files.</summary>
public sealed class AppLogicTests
{
    [Fact]
    public void Split_plan_groups_pages_per_mode()
    {
        // Custom mode keeps each range as its own output even when ranges overlap, so page 2
        // appears in both groups.
        Assert.Equal([[1, 2], [2, 3]], SplitPlan.Create(5, SplitMode.Custom, [new(1, 2), new(2, 3)], 0, "", false));
        // With CustomRanges and the last flag true, the ranges are joined into one output in the
        // given order with repeats kept: 1–2 then 2–3 gives 1, 2, 2, 3.
        Assert.Equal([[1, 2, 2, 3]], SplitPlan.Create(5, SplitMode.CustomRanges, [new(1, 2), new(2, 3)], 0, "", true));
        // Step 2 over 5 pages cuts every two pages and leaves the remainder as a short last group:
        // [1,2], [3,4], [5].
        Assert.Equal([[1, 2], [3, 4], [5]], SplitPlan.Create(5, SplitMode.Step, [], 2, "", true));
        Assert.Equal([[1], [2], [3]], SplitPlan.Create(3, SplitMode.EachPage, [], 0, "", true));
        // The selection uses an en dash and a repeat; the result is sorted and deduplicated, so 5,
        // 1–3, 2 becomes 1, 2, 3, 5.
        Assert.Equal([[1, 2, 3, 5]], SplitPlan.Create(6, SplitMode.SelectedPages, [], 0, "5, 1–3, 2", true));
        // Describe folds consecutive runs back into a range, turning the list above into its text
        // form.
        Assert.Equal("1–3, 5", SplitPlan.Describe([1, 2, 3, 5]));
        Assert.Throws<ArgumentException>(() => SplitPlan.Create(5, SplitMode.Fixed, [], 6, "", false));
        // A range that ends past the last page (4–6 of 5) is refused, not clipped.
        Assert.Throws<ArgumentException>(() => SplitPlan.Create(5, SplitMode.Custom, [new(4, 6)], 0, "", false));
        Assert.Throws<ArgumentException>(() => SplitPlan.ParseSelection("-3", 5));
        // A 1001-page document is refused even in AllPages mode, which takes no other input.
        Assert.Throws<ArgumentException>(() => SplitPlan.Create(1001, SplitMode.AllPages, [], 0, "", false));
    }

    [Fact]
    public void Extract_keeps_input_order_and_refuses_repeats_while_remove_merges_overlaps()
    {
        // Extract keeps the order typed, so the pages come out as 3, 1, 2 rather than sorted.
        Assert.True(ExtractPageSelection.TryParse("3, 1-2", 5, out var extract));
        Assert.Equal([3, 1, 2], extract);
        // Page 2 already lies in 1-3, and extract fails on that repeat; after a failure the out
        // list is empty, not partial.
        Assert.False(ExtractPageSelection.TryParse("1-3,2", 5, out extract));
        Assert.Empty(extract);
        // Remove merges the overlap and sorts instead, so 1-3, 2 and 5 collapse to 1, 2, 3, 5.
        Assert.True(RemovePageSelection.TryParse("1-3,2, 5", 5, out var remove));
        Assert.Equal([1, 2, 3, 5], remove);
        // A reversed range and a page past the end both fail.
        Assert.False(RemovePageSelection.TryParse("3-1", 5, out _));
        Assert.False(RemovePageSelection.TryParse("6", 5, out _));
    }

    [Fact]
    public void Organizer_drop_lands_in_the_gap_it_was_dropped_on()
    {
        OrganizerPage[] pages = [OrganizerPage.Create(0, 0), OrganizerPage.Create(0, 1), OrganizerPage.Create(0, 2)];
        var drag = new OrganizerDragOrder(pages, pages[0].Id);
        // Gap 2 puts the dragged first page after the other two, and Target reports that same gap.
        Assert.Equal([pages[1], pages[2], pages[0]], drag.Preview(2));
        Assert.Equal(2, drag.Target);
        // A duplicate gets a fresh Id, so the drag order can tell the copy from its source.
        Assert.NotEqual(pages[0].Id, pages[0].Duplicate().Id);
    }

    [Fact]
    public void Print_pages_raster_and_placement()
    {
        // Range text is 1-based and may repeat or be out of order; the result is sorted,
        // deduplicated and 0-based: 3, 1-2, 2 gives 0, 1, 2.
        Assert.Equal([0, 1, 2], PrintPlan.Pages("Rentang", "3, 1-2, 2", 5, 0));
        // Current-page mode ignores the range text; a current index of 9 on a 5-page document
        // comes back as 4, the last page.
        Assert.Equal([4], PrintPlan.Pages("Halaman saat ini", "", 5, 9));
        Assert.Equal(5, PrintPlan.Pages("Semua halaman", "", 5, 0).Length);
        Assert.Throws<InvalidOperationException>(() => PrintPlan.Pages("Rentang", "2-1", 5, 0));
        // A 612 × 792 page gives 3165 × 4096, which keeps the page's shape: 612 × 4096 / 792 ≈
        // 3165.1.
        Assert.Equal((3165u, 4096u), PrintPlan.RasterSize(612, 792));
        Assert.Throws<InvalidOperationException>(() => PrintPlan.RasterSize(double.MaxValue, double.MaxValue));
        var bounds = new PrintDevice.Bounds(5100, 6600, 100, 100, 4900, 6400, 600, 600);
        var fit = PrintPlan.Placement(612, 792, bounds, false);
        // In fit mode the width equals the fifth Bounds value, 4900. At the same scale the height
        // is 792 × 4900 / 612 ≈ 6341, which is below the sixth value, 6400, so the width is the
        // limit.
        Assert.Equal(4900, fit.W, 3);
        Assert.Equal(100, fit.X, 3);
        var actual = PrintPlan.Placement(612, 792, bounds, true);
        // With the last flag true the width is 3825, smaller than the 4900 fit width.
        Assert.Equal(3825, actual.W, 3);
    }

    [Fact]
    public void Quality_presets_are_exact_keys()
    {
        Assert.Equal(new OutputQualityProfile(2400, 2, .80f), OutputQualityProfile.For("medium"));
        Assert.Equal(uint.MaxValue, OutputQualityProfile.For("original").MaxEdge);
        // Keys are matched exactly, so the capitalised High is refused.
        Assert.Throws<ArgumentException>(() => OutputQualityProfile.For("High"));
    }

    [Fact]
    public void Application_version_reads_build_info_and_drops_a_mismatched_build()
    {
        // Product versions are dotted numbers; a part with a leading zero, such as 01, is invalid.
        Assert.True(ApplicationVersion.ValidProduct("1.20.3"));
        Assert.False(ApplicationVersion.ValidProduct("01.2.3"));
        var directory = Directory.CreateTempSubdirectory("garnotia-version-").FullName;
        File.WriteAllText(Path.Combine(directory, "build-info.json"), """{"Version":"20260928-110000-aaaaaaaa","ManifestSha256":"","ProductVersion":"1.2.0","Channel":"Stabil"}""");
        var identity = ApplicationVersion.ReadDirectory(directory);
        Assert.Equal("1.2.0 · Stabil", identity.Display);
        // When the expected build id differs from the one in the file, the identity is reported as
        // not known.
        Assert.False(ApplicationVersion.ReadDirectory(directory, "20260928-110000-bbbbbbbb").Known);
        Assert.StartsWith("Pembaruan build untuk versi produk yang sama", ApplicationVersion.UpdateDescription(identity, identity));
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Builds a schema-1 release-notes document for product with one release per listed version,
    /// each with three summary lines and empty feature, improvement, fix and limitation lists.
    /// </summary>
    static string Notes(string product, params string[] versions) => JsonSerializer.Serialize(new
    {
        Schema = 1, ProductVersion = product,
        Releases = versions.Select(v => new { ProductVersion = v, Date = "2026-10-01", Summary = new[] { "Lebih cepat", "Lebih stabil", "Perbaikan" }, Features = Array.Empty<string>(), Improvements = Array.Empty<string>(), Fixes = Array.Empty<string>(), Limitations = Array.Empty<string>() })
    });

    [Fact]
    public void Release_notes_parse_rules_and_when_they_show()
    {
        // Parsing succeeds when the running product version is among the releases, here 1.2.0 plus
        // an older 1.1.0.
        var catalog = ReleaseNotes.Parse(Notes("1.2.0", "1.2.0", "1.1.0"), "1.2.0");
        Assert.NotNull(catalog);
        // Rejected when the running version has no entry.
        Assert.Null(ReleaseNotes.Parse(Notes("1.2.0", "1.1.0"), "1.2.0"));
        // Rejected when a release newer than the running version is listed.
        Assert.Null(ReleaseNotes.Parse(Notes("1.2.0", "1.2.0", "1.3.0"), "1.2.0"));
        // An unknown top-level property makes the whole document rejected rather than ignored.
        Assert.Null(ReleaseNotes.Parse(Notes("1.2.0", "1.2.0").Replace("\"Schema\"", "\"Extra\":1,\"Schema\""), "1.2.0"));
        // Versions compare part by part as numbers, so 10 beats 9 where a string compare would
        // not.
        Assert.True(ReleaseNotes.Compare("2.10.0", "2.9.5") > 0);
        var running = new ApplicationVersion.Identity("1.2.0", "Stabil", "20260928-110000-aaaaaaaa");
        var previous = new ApplicationVersion.Identity("1.1.0", "Stabil", "20260901-110000-bbbbbbbb");
        var none = new ReleaseNotes.Viewed(1, []);
        // Shown after a move from 1.1.0 while 1.2.0 is not yet in the viewed list.
        Assert.True(ReleaseNotes.ShouldShow(running, running.BuildId!, previous, none, catalog));
        // Not shown when the previous identity has no values.
        Assert.False(ReleaseNotes.ShouldShow(running, running.BuildId!, new(null, null, null), none, catalog));
        // Not shown once 1.2.0 is in the viewed list.
        Assert.False(ReleaseNotes.ShouldShow(running, running.BuildId!, previous, new(1, ["1.2.0"]), catalog));
    }

    [Fact]
    public void Distribution_release_checks_its_artifacts_and_notes_hash()
    {
        const string version = "20260928-110000-aaaaaaaa";
        // 64 hex characters, the length of a SHA-256 in hex, used for every artifact hash.
        string hash = new('a', 64);
        string notes = Notes("1.2.0", "1.2.0");
        // The notes hash is the SHA-256 of the exact UTF-8 notes text; it is passed in lowercase
        // below.
        string notesHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(notes)));
        var release = new DistributionRelease(2, "OBSABEX GARNOTIA", "1.2.0", version, new DateTimeOffset(2026, 9, 28, 11, 0, 0, TimeSpan.Zero), "development", "x64", true, 2, 1, hash, 1000,
            ["Perbaikan"], new("OBSABEX-GARNOTIA-OnlineSetup-x64-" + version + ".exe", 10, hash), new("OBSABEX-GARNOTIA-Setup-x64-" + version + ".exe", 900, hash),
            new("OBSABEX-GARNOTIA-Windows-x64-" + version + ".zip", 800, hash), notes, notesHash.ToLowerInvariant());
        release.Validate();
        Assert.True(release.ToReleaseInfo().IsNewerThan("20260901-110000-bbbbbbbb"));
        // The online installer takes the update payload's size of 800 while keeping its own name
        // and the same hash, so it differs from the valid release only in size, and Validate
        // refuses it.
        Assert.Throws<InvalidDataException>(() => (release with { OnlineInstaller = release.UpdatePayload with { FileName = release.OnlineInstaller.FileName } }).Validate());
        // A notes hash that does not match the notes text is refused, and so is a missing one
        // below.
        Assert.Throws<InvalidDataException>(() => (release with { ReleaseNotesSha256 = hash }).Validate());
        Assert.Throws<InvalidDataException>(() => (release with { ReleaseNotesSha256 = null }).Validate());
    }

    [Fact]
    public void Baseline_update_needs_a_bundled_launcher()
    {
        var app = Directory.CreateTempSubdirectory("garnotia-baseline-").FullName;
        // A manifest with an empty file list and both trailing values null is refused, with a
        // message that names the launcher.
        var error = Assert.Throws<InvalidDataException>(() => BaselineUpdateAdmission.Validate(app, new LocalAppUpdate.Manifest("20260928-110000-aaaaaaaa", [], null, null)));
        Assert.Contains("launcher", error.Message);
        Directory.Delete(app, true);
    }
}
