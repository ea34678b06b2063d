/*
 * Create draws ids from an atomic process-wide counter starting at 1, so Duplicate copies Source,
 * Page and Rotation under a fresh Id.
 */
namespace Obsabex.Garnotia.Desktop.App;

internal sealed record OrganizerPage(long Id, int Source, int Page, int Rotation = 0)
{
    private static long nextId;
    internal static OrganizerPage Create(int source, int page, int rotation = 0) =>
        new(Interlocked.Increment(ref nextId), source, page, rotation);
    internal OrganizerPage Duplicate() => Create(Source, Page, Rotation);
}
