/*
 * Snapshots a page list and the id of the dragged page. Each Preview rebuilds the order from that
 * unchanged snapshot, so repeated previews never compound.
 */
namespace Obsabex.Garnotia.Desktop.App;

internal sealed class OrganizerDragOrder
{
    internal OrganizerDragOrder(IEnumerable<OrganizerPage> pages, long movingId)
    {
        Original = pages.ToArray();
        MovingId = movingId;
        Target = Array.FindIndex(pages.ToArray(), p => p.Id == movingId);
    }
    internal OrganizerPage[] Original { get; }
    internal long MovingId { get; }
    internal int Target { get; private set; }
    internal OrganizerPage[] Preview(int target)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(target);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(target, Original.Length);
        // Single throws if the moving id is absent from the snapshot or appears more than once.
        var moving = Original.Single(p => p.Id == MovingId);
        Target = target;
        var preview = Original.Where(p => p.Id != MovingId).ToList();
        // The target indexes the list without the moving page. For example, with A,B,C and A
        // moving, Preview(2) gives B,C,A.
        preview.Insert(target, moving);
        return preview.ToArray();
    }
}
