/*
 * Parses page lists such as "1-3,5" into page numbers in the order written, returning false for
 * malformed parts, out-of-range pages or pages listed more than once. Blank text succeeds with an
 * empty array.
 */
using System.Globalization;

namespace Obsabex.Garnotia.Desktop.App;

internal static class ExtractPageSelection
{
    internal static bool TryParse(string text, int total, out int[] pages)
    {
        pages = Array.Empty<int>();
        var selected = new List<int>();
        if (string.IsNullOrWhiteSpace(text)) return true;
        foreach (var part in text.Split(','))
        {
            var bounds = part.Trim().Split('-');
            // With NumberStyles.None, "+2" fails, and "1-2-3" fails because it splits into three
            // parts.
            if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var first)) return false;
            var last = first;
            if (bounds.Length == 2 && !int.TryParse(bounds[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out last)) return false;
            if (first < 1 || last < first || last > total) return false;
            for (var page = first; page <= last; page++)
            {
                // An overlap such as "1-3,2" fails, and pages are kept in input order rather than
                // sorted.
                if (selected.Contains(page)) return false;
                selected.Add(page);
            }
        }
        pages = selected.ToArray();
        return true;
    }
}
