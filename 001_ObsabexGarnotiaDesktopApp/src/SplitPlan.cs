/*
 * Turns the split screen's settings into page groups: arrays of 1-based page numbers, one array
 * per output PDF. Create picks the grouping by mode and enforces the same limits that
 * SplitExport.RunAsync checks. ParseSelection reads typed lists such as "1, 3, 5–7", and Describe
 * turns a sorted page array back into that form.
 */
using System.Globalization;

namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// Inclusive 1-based bounds; Create checks each range with ValidateRange.
/// </summary>
internal sealed record SplitRange(int First, int Last);

/// <summary>
/// How a PDF is split. The split screens still use older names for the same four modes: a page
/// range is a custom range, a fixed count or step is a fixed-size range, each page is all pages.
/// </summary>
internal enum SplitMode
{
    Custom,
    Fixed,
    AllPages,
    SelectedPages,
    /// <summary>
    /// Aliases share their target's value, so Create's comparisons with Custom, Fixed and AllPages
    /// also match them.
    /// </summary>
    CustomRanges = Custom,
    PageRange = Custom,
    FixedRanges = Fixed,
    FixedCount = Fixed,
    Step = Fixed,
    All = AllPages,
    EachPage = AllPages,
}

internal static class SplitPlan
{
    internal static int[] ParseSelection(string text, int count)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Pilih minimal satu halaman.");
        var selected = new SortedSet<int>();
        // The en dash is turned into a hyphen so that "5–7" and "5-7" parse alike. Empty parts
        // such as "1,,2" or "5-" fail to parse and raise the format error.
        foreach (var part in text.Replace('–', '-').Split(','))
        {
            var bounds = part.Trim().Split('-');
            if (bounds.Length is < 1 or > 2 ||
                !int.TryParse(bounds[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var first))
                throw new ArgumentException("Gunakan format seperti 1, 3, 5–7.");
            var last = first;
            if (bounds.Length == 2 &&
                !int.TryParse(bounds[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out last))
                throw new ArgumentException("Gunakan format seperti 1, 3, 5–7.");
            ValidateRange(first, last, count);
            for (var page = first; page <= last; page++) selected.Add(page);
        }
        // The SortedSet drops repeats and sorts, so "3, 1-2, 2" yields [1, 2, 3].
        return [.. selected];
    }

    private static void ValidateRange(int first, int last, int count)
    {
        if (count is < 1 or > 1000) throw new ArgumentException("PDF harus berisi 1–1000 halaman.");
        if (first < 1 || last > count) throw new ArgumentException($"Nomor halaman harus antara 1 dan {count}.");
        if (last < first) throw new ArgumentException("Halaman akhir harus sama atau lebih besar dari halaman awal.");
    }

    internal static int[][] Create(int count, SplitMode mode, IReadOnlyList<SplitRange> ranges,
        int step, string selection, bool combine)
    {
        // Checks only the page count, since 1..count is otherwise always in range.
        ValidateRange(1, count, count);
        var groups = new List<int[]>();
        if (mode == SplitMode.Custom)
        {
            if (ranges.Count == 0) throw new ArgumentException("Tambahkan minimal satu rentang.");
            foreach (var item in ranges)
            {
                ValidateRange(item.First, item.Last, count);
                // Custom ranges may overlap, so the same page can appear in several groups.
                groups.Add(Enumerable.Range(item.First, item.Last - item.First + 1).ToArray());
            }
        }
        else if (mode == SplitMode.Fixed)
        {
            if (step is < 1 or > 1000 || step > count)
                throw new ArgumentException($"Jumlah halaman per PDF harus antara 1 dan {count}.");
            for (var first = 1; first <= count; first += step)
                groups.Add(Enumerable.Range(first, Math.Min(step, count - first + 1)).ToArray());
        }
        else
        {
            // This branch handles AllPages and SelectedPages; each page becomes its own one-page
            // group.
            var selected = mode == SplitMode.AllPages
                ? Enumerable.Range(1, count).ToArray()
                : ParseSelection(selection, count);
            groups.AddRange(selected.Select(page => new[] { page }));
        }
        // Overlapping custom ranges can push the total past the 1000 pages that RunAsync accepts.
        if (groups.Sum(group => group.Length) > 1000)
            throw new ArgumentException("Total halaman hasil maksimal 1000. Kurangi rentang yang berulang.");
        // Combining applies only to Custom and SelectedPages. It joins all groups into one in
        // their original order, keeping any repeats.
        return combine && mode is SplitMode.Custom or SplitMode.SelectedPages
            ? [[.. groups.SelectMany(group => group)]]
            : [.. groups];
    }

    /// <summary>
    /// Groups consecutive numbers into runs, so [1, 2, 3, 5, 7, 8] gives "1–3, 5, 7–8". An empty
    /// array gives an empty string.
    /// </summary>
    internal static string Describe(int[] pages)
    {
        var runs = new List<string>();
        for (var index = 0; index < pages.Length; index++)
        {
            var first = pages[index];
            var last = first;
            while (index + 1 < pages.Length && pages[index + 1] == last + 1) last = pages[++index];
            runs.Add(first == last ? first.ToString(CultureInfo.InvariantCulture)
                : $"{first}–{last}");
        }
        return string.Join(", ", runs);
    }
}
