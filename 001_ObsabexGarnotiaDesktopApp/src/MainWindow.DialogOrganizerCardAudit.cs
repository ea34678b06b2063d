/*
 * Runs a scripted audit of the page organizer board and writes each passing check to
 * organizer-card-interaction-results.txt. It waits for four cards, rotates one page and reverses
 * the layout, then reopens the dialog and checks board bounds, accessible labels, tab order and
 * the rotated thumbnail. Next it simulates one committed and one cancelled drag, a page removal
 * and a full cache reset. Each step relies on the state the step before it left, so the order
 * matters. The first failed check throws, so the results file is written only when every check
 * passes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private async Task AuditOrganizerCardsAsync(string output) {
        var log = new List<string>();
        // A failed check throws InvalidOperationException carrying its name; nothing is logged for
        // it.
        void Check(bool condition, string name) { if (!condition) throw new InvalidOperationException(name); log.Add("PASS " + name); }
        await Settle(this);
        // Precondition for the index-based steps below: the organizer must show exactly four
        // cards, each with a thumbnail.
        await WaitFor(() => organizerCards.Count == 4 && organizerThumbnails.Count == 4);

        OrganizerCard Card(OrganizerPage p) => organizerCards[p.Id];
        // Card at index i must have an automation name starting "Halaman {i+1},", so index 0
        // expects "Halaman 1,".
        bool Label(OrganizerPage p, int i) => AutomationProperties.GetName(organizerCards[p.Id].Root).StartsWith($"Halaman {i + 1},", StringComparison.Ordinal);
        // Tab stops are spaced five apart, so index 2 expects TabIndex 11.
        bool Tab(OrganizerPage p, int i) => organizerCards[p.Id].Root.TabIndex == i * 5 + 1;

        // Rotating the first page by 90 should add one thumbnail for the new angle, taking the
        // cache from four to five entries.
        await RotateOrganizerPagesAsync(new[] { pageLayout[0] }, 90, true);
        await WaitFor(() => organizerThumbnails.Count == 5);
        // Reversing moves the rotated page to the last slot, which the checks after the dialog is
        // reopened look at.
        pageLayout.Reverse();
        ArrangeOrganizerCards(pageLayout, false);
        await WaitFor(() => organizerThumbnails.Count == 5);
        // Clearing the thumbnail cache before reopening makes the dialog request the thumbnails
        // again.
        organizerThumbnails.Clear();
        ShowOrganizerDialog();
        await WaitFor(() => organizerCards.Count == 5 && organizerThumbnails.Count == 5);
        // Scrolls to vertical offset 420 without animation, so the bounds check below runs on a
        // scrolled board.
        organizerScroll.ChangeView(null, 420, null, true);
        CloseOrganizerDialog();
        await Settle(this);
        Rect boardBounds = pageGrid.TransformToVisual(organizerBoard).TransformBounds(new Rect(0, 0, pageGrid.ActualWidth, pageGrid.ActualHeight));
        // The page grid, mapped into board coordinates, must lie inside the board with half a
        // pixel of tolerance on each edge.
        Check(boardBounds.Left >= -.5 && boardBounds.Top >= -.5 && boardBounds.Right <= organizerBoard.Width + .5 && boardBounds.Bottom <= organizerBoard.Height + .5, "page board bounds");
        Check(Label(pageLayout[^1], pageLayout.Count - 1) && Tab(pageLayout[^1], pageLayout.Count - 1), "rotation card and order accessibility");
        // Single requires exactly one cached key starting with "<id>-90-", and its stored value
        // must be within 0.5 of 90.
        Check(Math.Abs(organizerThumbnails.Single(kv => kv.Key.StartsWith(pageLayout[^1].Id + "-90-", StringComparison.Ordinal)).Value - 90) < .5, "thumbnail matches rendered rotation");

        // Snapshot of each card's root, picture and image source, used to prove later that a drag
        // reuses the existing elements instead of rebuilding them.
        Dictionary<long, (ContentControl Root, Image Picture, ImageSource Source)> identities = organizerCards.ToDictionary(kv => kv.Key, kv => (kv.Value.Root, kv.Value.Picture, kv.Value.Picture.Source));
        int cached = organizerThumbnails.Count;
        double scroll = pageGrid.VerticalOffset;
        void CheckIdentity(string name) {
            // Cards removed since the snapshot are skipped, so the check still works after the
            // removal step further down.
            Check(identities.Where(p => organizerCards.ContainsKey(p.Key)).All(p => p.Value.Root == organizerCards[p.Key].Root && p.Value.Picture == organizerCards[p.Key].Picture && p.Value.Source == organizerCards[p.Key].Picture.Source), name);
            Check(organizerThumbnails.Count == cached, name + " no new thumbnail request");
        }
        // Simulates picking up the card at index from and hovering it over index to. The preview
        // must not touch pageLayout. Only commit adopts the preview order; cancel must restore the
        // captured order.
        void DragAndDrop(int from, int to, bool commit) {
            OrganizerPage[] before = pageLayout.ToArray();
            OrganizerCard card = organizerCards[before[from].Id];
            int undoBefore = layoutUndo.Count;
            // The held card is set before the drag begins, in the same way a pointer press would
            // set it.
            organizerHeld = card;
            BeginOrganizerDrag(card);
            OrganizerPage[] preview = organizerDrag!.Preview(to);
            ArrangeOrganizerCards(preview, true);
            Check(pageLayout.SequenceEqual(before), "preview leaves committed order unchanged");
            Check(organizerGhost != null && Math.Abs(organizerGhost.Opacity - .65) < .01 && organizerPlaceholder.Visibility == Visibility.Visible, "transparent ghost and placeholder active");
            // Every card except the dragged one must already sit at the X of the slot for its
            // index in the preview order.
            Check(preview.Where(p => p.Id != card.Page.Id).Select(p => organizerCards[p.Id]).All(c => c.X == OrganizerSlot(Array.FindIndex(preview, p => p.Id == c.Page.Id)).X), "affected cards receive preview positions");
            Check(organizerCards.Values.Any(c => c.Motion != null), "position animation scheduled");
            CheckIdentity("preview retains visual identity");

            if (commit) FinishOrganizerDrag(true); else CancelOrganizerDrag();
            Check(pageLayout.SequenceEqual(commit ? preview : before), commit ? "drop commits preview order" : "cancel restores original order");
            Check(pageLayout.Select((p, i) => AutomationProperties.GetName(organizerCards[p.Id].Root).StartsWith($"Halaman {i + 1},", StringComparison.Ordinal)).All(ok => ok), "accessible page numbers follow order");
            Check(pageLayout.Select((p, i) => organizerCards[p.Id].Root.TabIndex == i * 5 + 1).All(ok => ok), "keyboard tab sequence follows visual order");
            Check(organizerGhost == null && organizerPlaceholder.Visibility == Visibility.Collapsed && card.Root.Opacity == 1, "drag visuals cleaned up");
            // Undo grows by one only for a committed move to a different index, so DragAndDrop(1,
            // 1, false) expects no change.
            Check(layoutUndo.Count == undoBefore + (commit && from != to ? 1 : 0), "cancel does not create undo entry");
            CheckIdentity("drop/cancel retains visual identity");
            Check(Math.Abs(pageGrid.VerticalOffset - scroll) < 1, "drag retains scroll");
        }

        // Commits a move from index 1 to index 3, then picks up index 1 and cancels in place.
        DragAndDrop(1, 3, true);
        DragAndDrop(1, 1, false);
        long removeId = pageLayout[0].Id;
        // Removes the first page straight from the layout list, without a drag, then waits for its
        // card to disappear.
        pageLayout.RemoveAll(p => p.Id == removeId);
        ArrangeOrganizerCards(pageLayout, false);
        await WaitFor(() => !organizerCards.ContainsKey(removeId) && organizerCards.Count == 4);
        CheckIdentity("drag root/picture/source identity survives background add/remove cleanup");
        // Clearing every cache and bumping organizerRevision forces a full rebuild, which must
        // again produce four cards and four thumbnails.
        organizerThumbnails.Clear(); organizerPreviewCache.Clear(); organizerCards.Clear(); organizerRevision++;
        RefreshOrganizerGrid(false);
        await WaitFor(() => organizerCards.Count == 4 && organizerThumbnails.Count == 4);
        // The window is closed before the log is written.
        Close();
        File.WriteAllLines(Path.Combine(output, "organizer-card-interaction-results.txt"), log);
    }
};
