/*
 * Parses a page list such as "1-3, 5" into sorted, unique page numbers.
 */
namespace Obsabex.Garnotia.Desktop.App;

internal static class RemovePageSelection
{
    internal static bool TryParse(string? text, int total, out int[] pages)
    {
        pages = [];
        SortedSet<int> set = [];
        if (string.IsNullOrWhiteSpace(text)) return true;
        foreach (string part in text.Split(','))
        {
            string[] edge = part.Trim().Split('-');
            if (edge.Length is < 1 or > 2 || !int.TryParse(edge[0], out int start)) return false;
            int end = start;
            if (edge.Length == 2 && !int.TryParse(edge[1], out end)) return false;
            // A part outside 1..total, a reversed range, or a malformed part such as "5-" fails
            // the whole parse, while blank text succeeds with no pages. With total 10, "1-3,5,2"
            // yields 1, 2, 3, 5.
            if (start < 1 || end < start || end > total) return false;
            for (int page = start; page <= end; page++) set.Add(page);
        }
        pages = [.. set];
        return true;
    }
}
