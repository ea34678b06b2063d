namespace Obsabex.Garnotia.Desktop.App;

internal static class OrganizerOrder
{
    /// <summary>
    /// Converts a row gap in the pre-move list into an index for the list that
    /// remains after the moving row has been removed. This keeps the drag zone
    /// stable and prevents an N-position drag from landing one row too high.
    /// </summary>
    internal static int Destination(int source, int insertion, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        if (source < 0 || source >= count) throw new ArgumentOutOfRangeException(nameof(source));
        if (insertion < 0 || insertion > count) throw new ArgumentOutOfRangeException(nameof(insertion));
        // Dropping row 2 into gap 5 of a 6-row list gives 4, because removing row 2 shifts the
        // later rows up by one.
        return insertion > source ? insertion - 1 : insertion;
    }
}
