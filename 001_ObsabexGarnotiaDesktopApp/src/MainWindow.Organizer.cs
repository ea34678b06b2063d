/*
 * Handles the page organizer's pointer drag that reorders page cards, the run that sends the
 * arranged layout to the PDF worker, and an audit that replays keyboard sequences against the
 * close-documents dialog. The drag pieces share the organizerHeld, organizerDrag,
 * organizerPointer, ghost and placeholder fields. A press sets organizerHeld, the drag only starts
 * after the pointer moves, and FinishOrganizerDrag clears everything whether it commits or
 * cancels. ExecuteOrganizerAsync cancels any drag first, replaces the body with a progress panel
 * and puts the editor back in a finally block. The audit saves the password and undo/redo stacks
 * and restores them in its own finally.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Input;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Runs thirteen key cases against the live close dialog, which is opened through
    /// CloseDocumentsAsync for each case. Each case must keep the dialog open while a return key is
    /// held and end with exactly one close whose result is None. Outcomes go to check, and the
    /// trace is written to organizer-return-keys.txt under output.
    /// </summary>
    private async Task AuditOrganizerReturnKeysAsync(string output, Action<bool, string> check)
    {
        // The first trace line records that keys are injected by code, not by a physical keyboard.
        var trace = new List<string> { "CLASS native programmatic event-sequence integration; not physical hold/OS routing" }; var tracePath = Path.Combine(output, "organizer-return-keys.txt");
        // The trace log, the dispatcher drain and the PDF hashes live in the MergeClose* scopes
        // (MainWindow.MergeOrganizerAuditProbes.cs); each case gets its own MergeCloseDialogProbe.
        var log = new MergeCloseTrace { trace = trace, tracePath = tracePath, audit = new MergeCloseAudit { check = check, window = this, output = output } };
        // These snapshots let the finally block put back the user's password and history stacks
        // after the fixture and cases change them; each stack entry is copied into its own array.
        var originalSecret = password.Password;
        var originalUndo = layoutUndo.Select(entry => entry.ToArray()).ToArray();
        var originalRedo = layoutRedo.Select(entry => entry.ToArray()).ToArray();
        try
        {
            // With the synthetic password, these calls build the state the next check asserts:
            // undo and redo entries, a rotated page, a saved result and a checkpoint. They need at
            // least one page in pageLayout.
            ActOnOrganizerCard(pageLayout[0].Id, "rotate");
            RestoreLayout(false);
            password.Password = "oui07-synthetic-memory-only";
            check(layoutUndo.Count > 0 && layoutRedo.Count > 0 && pageLayout.Any(page => page.Rotation != 0) && resultPath is not null && File.Exists(resultPath) && restartSavedLayout is not null,
                "OUI07 fixture has undo redo rotation saved PDF and checkpoint");
            // Cases with a "-one"/"-two" or "-other"/"-same" suffix share one switch branch and
            // differ only in which keys they send.
            string[] cases = { "K01", "K02", "K03", "K04", "K05-one", "K05-two", "K06-one", "K06-two", "K07-other", "K07-same", "K08", "K09", "K10" };
            foreach (var id in cases)
            {
                // The probe records everything the case must leave unchanged: layout, sources,
                // undo and redo copies, password, tool, name, folder, result, checkpoint and PDF
                // hashes. Its opened task continues asynchronously so TrySetResult inside the open
                // hook does not resume this audit inline within the dialog's opening code.
                var probe = new MergeCloseDialogProbe
                {
                    prefix = "OUI07-" + id, layout = pageLayout.ToArray(), sources = organizerSources.ToArray(),
                    undo = layoutUndo.Select(entry => entry.ToArray()).ToArray(), redo = layoutRedo.Select(entry => entry.ToArray()).ToArray(),
                    secret = password.Password, tool = selected, name = outputName.Text, destination = folder, result = resultPath,
                    checkpoint = restartSavedLayout, pdfs = log.audit.HashPdfs(), log = log,
                    opened = new TaskCompletionSource<MergeCloseDialogView>(TaskCreationOptions.RunContinuationsAsynchronously)
                };
                // The open hook must be installed before CloseDocumentsAsync starts, so the probe
                // sees the dialog it opens. The unfinished close task stays in log.liveClose until
                // the dialog closes.
                var prefix = probe.prefix;
                auditOrganizerCloseOpened = probe.OnOpened;
                log.liveClose = CloseDocumentsAsync();
                // WaitAsync throws a TimeoutException if the dialog does not open within 5
                // seconds, which ends the loop and runs the finally block.
                MergeCloseDialogView current = probe.current = await probe.opened.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // Dispatcher drains, two layout passes and a 250 ms delay let the popup and focus
                // settle before the state is recorded and asserted.
                await log.audit.WaitForDispatcherAsync();
                probe.WriteState("opened barrier");
                root.UpdateLayout();
                await Task.Delay(250);
                root.UpdateLayout();
                await log.audit.WaitForDispatcherAsync();
                probe.WriteState("settled");
                // No default button and focus on Return mean a stray Enter cannot pick Save or
                // Discard.
                check(probe.openedCount == 1 && probe.DialogPopupOpen() && !log.liveClose.IsCompleted && messageOpen
                    && current.Dialog.DefaultButton == ContentDialogButton.None
                    && FocusManager.GetFocusedElement(root.XamlRoot) == current.Return,
                    prefix + " actual lifecycle ShowAsync opened once with safe focus");

                switch (id)
                {
                    // Four repeated downs of one key, followed by one release. The dialog must
                    // stay open through the repeats, and the close is asserted after the switch.
                    case "K01": case "K02":
                        var key = id == "K01" ? VirtualKey.Enter : VirtualKey.Escape;
                        probe.SendKey(true, key, true); probe.SendKey(true, key, true); probe.SendKey(true, key, true); probe.SendKey(true, key, true);
                        await probe.CheckDialogHeldAsync("repeated down");
                        probe.SendKey(false, key, true);
                        break;
                    // Enter and Escape are both held, then released in either order. The first
                    // release must not close while the other key is still down.
                    case "K03": case "K04":
                        probe.SendKey(true, VirtualKey.Enter, true); probe.SendKey(true, VirtualKey.Escape, true);
                        var first = id == "K03" ? VirtualKey.Enter : VirtualKey.Escape;
                        var last = id == "K03" ? VirtualKey.Escape : VirtualKey.Enter;
                        probe.SendKey(false, first, true);
                        await probe.CheckDialogHeldAsync("first release");
                        probe.SendKey(false, last, true);
                        break;
                    // Save (K05) or Discard (K06) is invoked while Enter is held, and for "-two"
                    // Escape too. The dialog must stay held until every key is up. The check after
                    // the switch still expects a None result.
                    case "K05-one": case "K05-two": case "K06-one": case "K06-two":
                        probe.SendKey(true, VirtualKey.Enter, true);
                        if (id.EndsWith("two", StringComparison.Ordinal)) probe.SendKey(true, VirtualKey.Escape, true);
                        InvokeButton(id.StartsWith("K05", StringComparison.Ordinal) ? current.Save : current.Discard);
                        log.Write(prefix + " invoke actual " + (id.StartsWith("K05", StringComparison.Ordinal) ? "Save" : "Discard"));
                        await probe.CheckDialogHeldAsync("button while held");
                        probe.SendKey(false, VirtualKey.Enter, true);
                        if (id.EndsWith("two", StringComparison.Ordinal))
                        {
                            await probe.CheckDialogHeldAsync("button first release");
                            probe.SendKey(false, VirtualKey.Escape, true);
                        }
                        break;
                    // A full Enter press and release, then a new down of Escape (other) or Enter
                    // (same). That new down must hold back the close until its own release.
                    case "K07-other": case "K07-same":
                        probe.SendKey(true, VirtualKey.Enter, true); probe.SendKey(false, VirtualKey.Enter, true);
                        var again = id == "K07-other" ? VirtualKey.Escape : VirtualKey.Enter;
                        probe.SendKey(true, again, true); await probe.CheckDialogHeldAsync("queued close suppressed by new down"); probe.SendKey(false, again, true);
                        break;
                    // A non-return key, and Enter/Escape releases with no matching downs, must not
                    // close the dialog. Return is then invoked so the case can finish.
                    case "K08":
                        probe.SendKey(true, VirtualKey.A, false); probe.SendKey(false, VirtualKey.A, false);
                        probe.SendKey(false, VirtualKey.Enter, true); probe.SendKey(false, VirtualKey.Escape, true);
                        await probe.CheckDialogHeldAsync("unknown and fresh up without down"); InvokeButton(current.Return); break;
                    case "K09":
                        // One Enter down followed by three releases. closedCount == 1 in the later
                        // check means the extra releases must not cause a second close.
                        probe.SendKey(true, VirtualKey.Enter, true); await probe.CheckDialogHeldAsync("before duplicate release"); probe.SendKey(false, VirtualKey.Enter, true); probe.SendKey(false, VirtualKey.Enter, true); probe.SendKey(false, VirtualKey.Escape, true); break;
                    // Releases on a freshly opened dialog must not act on a press left over from
                    // an earlier case. Return closes it.
                    case "K10":
                        probe.SendKey(false, VirtualKey.Enter, true);
                        probe.SendKey(false, VirtualKey.Escape, true);
                        await probe.CheckDialogHeldAsync("fresh dialog has no previous return request");
                        InvokeButton(current.Return);
                        break;
                }
                // The close task is awaited between dispatcher drains, and fails after 5 seconds
                // if the dialog stayed open.
                await log.audit.WaitForDispatcherAsync();
                await log.liveClose.WaitAsync(TimeSpan.FromSeconds(5));
                await log.audit.WaitForDispatcherAsync();
                // Both key callbacks must be null after the close, so the dialog view keeps no
                // reference to the organizer's handlers.
                check(current.Result == ContentDialogResult.None && probe.closedCount == 1 && !probe.DialogPopupOpen()
                    && !messageOpen && current.OrganizerKeyDown is null && current.OrganizerKeyUp is null,
                    prefix + " exactly one None close completes lifecycle and clears callback references");
                probe.WriteState("after close");
                log.Write(prefix + " complete downCalls=" + probe.downCalls + " upCalls=" + probe.upCalls + " result=" + current.Result);
                // Clearing these per case makes the next case's probe and close task start fresh,
                // and stops the finally block from hiding a dialog that already closed.
                auditOrganizerCloseOpened = null;
                log.liveView = null;
                log.liveClose = null;
            }
        }
        finally
        {
            // If a case threw while its dialog was still open, the dialog is hidden and its close
            // awaited, so the restore below does not run under an open dialog.
            auditOrganizerCloseOpened = null;
            if (log.liveView is not null && log.liveClose is not null && !log.liveClose.IsCompleted)
            {
                log.liveView.Dialog.Hide();
                await log.liveClose.WaitAsync(TimeSpan.FromSeconds(5));
            }
            password.Password = originalSecret;
            RestoreStack(layoutUndo, originalUndo); RestoreStack(layoutRedo, originalRedo);
            RefreshPageGrid();
            // The trace is written even when a case failed, so the log shows how far the audit
            // got.
            File.WriteAllLines(tracePath, trace);
        }
    }

    /// <summary>
    /// Wires press, move, release, cancel and capture-lost handlers that turn a card press into a
    /// drag only after movement.
    /// </summary>
    private void AttachOrganizerDrag(OrganizerCard card)
    {
        card.Root.PointerPressed += (_, e) =>
        {
            // Presses are ignored during a run or import, while another card is held, and for
            // anything but the left button.
            if (active is not null || importing || organizerHeld is not null || !e.GetCurrentPoint(card.Root).Properties.IsLeftButtonPressed) return;
            DependencyObject? source = e.OriginalSource as DependencyObject;
            // Walks up from the hit element to the card root. A press on any button inside the
            // card is left to that button.
            while (source is not null && source != card.Root) { if (source is ButtonBase) return; source = VisualTreeHelper.GetParent(source); }
            card.Root.Focus(FocusState.Pointer);
            // The press point is in root coordinates and the grab offset is in card coordinates,
            // so the ghost can keep the pointer at the same spot on the card.
            organizerPress = e.GetCurrentPoint(root).Position; organizerPointerPosition = organizerPress;
            organizerGrabOffset = e.GetCurrentPoint(card.Root).Position;
            // Without capture nothing is held, so later move and release events for this card
            // return early.
            if (!card.Root.CapturePointer(e.Pointer)) return;
            organizerHeld = card; organizerPointer = e.Pointer; e.Handled = true;
        };
        card.Root.PointerMoved += (_, e) =>
        {
            if (organizerHeld != card) return;
            var position = e.GetCurrentPoint(root).Position;
            // The drag starts once the Manhattan distance reaches 8. A move of 3 right and 4 down
            // (7) is still a press, while 5 and 4 (9) begins the drag.
            if (organizerDrag is null && Math.Abs(position.X - organizerPress.X)
                + Math.Abs(position.Y - organizerPress.Y) < 8) return;
            if (organizerDrag is null) BeginOrganizerDrag(card);
            PreviewOrganizerDrag(position); e.Handled = true;
        };
        card.Root.PointerReleased += (_, e) =>
        {
            if (organizerHeld != card) return;
            // A final preview at the release point updates organizerValidDrop for where the
            // pointer actually let go. A press with no drag finishes with nothing to commit.
            if (organizerDrag is not null) PreviewOrganizerDrag(e.GetCurrentPoint(root).Position);
            FinishOrganizerDrag(organizerValidDrop);
            e.Handled = true;
        };
        // A cancel on any card ends any drag in progress. Capture loss only counts for the held
        // card.
        card.Root.PointerCanceled += (_, _) => CancelOrganizerDrag();
        card.Root.PointerCaptureLost += (_, _) => { if (organizerHeld == card) CancelOrganizerDrag(); };
    }

    /// <summary>
    /// Snapshots the current order for the held page and builds a semi-transparent ghost of the
    /// card that follows the pointer.
    /// </summary>
    private void BeginOrganizerDrag(OrganizerCard card)
    {
        organizerDrag = new OrganizerDragOrder(pageLayout, card.Page.Id);
        var preview = new Image
        {
            Source = card.Picture.Source,
            Width = (OrganizerCardWidth - 30) * previewScale,
            Height = (OrganizerCardHeight - 56) * previewScale,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = card.Page.Rotation }
        };
        Grid previewContent = new() { Children = { preview } };
        // Pages with a negative Source are not drawn from any source file, so a white bordered
        // sheet with the page's rotation is layered over the image.
        if (card.Page.Source < 0) previewContent.Children.Add(new Border
        {
            Width = 130, Height = 184,
            BorderBrush = Brush(205, 213, 225), BorderThickness = new Thickness(1),
            Background = Brush(255, 255, 255), RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = card.Page.Rotation }
        });
        // IsHitTestVisible is false, so the ghost never takes pointer input from the held card or
        // the board.
        organizerGhost = new Border
        {
            Width = OrganizerCardWidth * previewScale, Height = OrganizerCardHeight * previewScale, Padding = new Thickness(12), Child = previewContent,
            Opacity = .65, Background = Brush(255, 255, 255), BorderBrush = card.Frame.BorderBrush,
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), IsHitTestVisible = false
        };
        // Z-index 100 keeps the ghost above the cards. The held card becomes invisible but stays
        // in place and keeps the capture.
        Canvas.SetZIndex(organizerGhost, 100); organizerBoard.Children.Add(organizerGhost);
        card.Root.Opacity = 0; organizerPlaceholder.Visibility = Visibility.Visible;
        foreach (var other in organizerCards.Values) RevealOrganizerActions(other);
        ArrangeOrganizerCards(pageLayout, animate: false);
        // The run button is disabled during the drag, and the scroll timer runs until
        // FinishOrganizerDrag stops it.
        run.IsEnabled = false;
        organizerScrollTimer.Start();
    }

    /// <summary>
    /// Moves the ghost under the pointer, decides whether the drop is valid, and previews the order
    /// for the slot under the pointer.
    /// </summary>
    private void PreviewOrganizerDrag(Point rootPoint)
    {
        if (organizerDrag is null || organizerGhost is null) return;
        organizerPointerPosition = rootPoint;
        var boardPoint = root.TransformToVisual(organizerBoard).TransformPoint(rootPoint);
        Canvas.SetLeft(organizerGhost, boardPoint.X - organizerGrabOffset.X);
        Canvas.SetTop(organizerGhost, boardPoint.Y - organizerGrabOffset.Y);
        var view = root.TransformToVisual(pageGrid).TransformPoint(rootPoint);
        // A drop is valid only while the pointer is inside the page grid's bounds.
        organizerValidDrop = view.X >= 0 && view.X <= pageGrid.ActualWidth && view.Y >= 0 && view.Y <= pageGrid.ActualHeight;
        if (!organizerValidDrop) layoutStatus.Text = "Di luar area halaman · Lepaskan atau Escape untuk membatalkan";
        else
        {
            // Slot index is row * columns + column, clamped to the last page. For example, with 4
            // columns, x = 14 + 2.5 pitches gives column 2 and y = 1.2 pitches gives row 1, so
            // target 6 is shown as position 7.
            var column = Math.Clamp((int)Math.Floor((boardPoint.X - 14) / OrganizerPitchX), 0, organizerColumns - 1);
            var row = Math.Max(0, (int)Math.Floor(boardPoint.Y / OrganizerPitchY));
            var target = Math.Clamp(row * organizerColumns + column, 0, pageLayout.Count - 1);
            // Cards are re-arranged only when the target changes, so small moves inside one slot
            // do not restart the animation.
            if (target != organizerDrag.Target) ArrangeOrganizerCards(organizerDrag.Preview(target), true);
            var slot = OrganizerSlot(target);
            Canvas.SetLeft(organizerPlaceholder, slot.X); Canvas.SetTop(organizerPlaceholder, slot.Y);
            layoutStatus.Text = $"Pindah ke urutan {target + 1} · Lepaskan untuk menetapkan · Escape untuk batal";
        }
    }

    /// <summary>
    /// Ends a drag or a plain press, and commits the previewed order only when commit is true and a
    /// drag had begun.
    /// </summary>
    private void FinishOrganizerDrag(bool commit)
    {
        var heldCard = organizerHeld;
        var held = organizerDrag;
        var capture = organizerPointer;
        // Fields are cleared before capture is released, so the capture-lost event it raises finds
        // organizerHeld null and does not re-enter.
        organizerHeld = null;
        organizerDrag = null;
        organizerPointer = null;
        organizerValidDrop = false;
        organizerScrollTimer.Stop();
        if (capture is not null) heldCard?.Root.ReleasePointerCapture(capture);
        if (organizerGhost is not null) { organizerBoard.Children.Remove(organizerGhost); organizerGhost = null; }
        organizerPlaceholder.Visibility = Visibility.Collapsed;
        if (held is not null && commit)
        {
            var next = held.Preview(held.Target);
            // SaveLayout runs only if the page id order really changed, so dropping a card back on
            // its own slot records nothing. The copy overwrites pageLayout in place, index by
            // index.
            if (!next.Select(page => page.Id).SequenceEqual(pageLayout.Select(page => page.Id)))
            {
                SaveLayout();
                for (var i = 0; i < next.Length; i++) pageLayout[i] = next[i];
            }
            // X is set to NaN, then the card is moved to its target slot without animation, so it
            // appears where the ghost was dropped.
            if (heldCard is not null) { heldCard.X = double.NaN; MoveOrganizerVisual(heldCard, OrganizerSlot(held.Target), false); }
        }
        // Opacity and actions are restored on both commit and cancel. Re-arranging only happens if
        // a drag had started.
        if (heldCard is not null) { heldCard.Root.Opacity = 1; RevealOrganizerActions(heldCard); }
        if (held is not null) { ArrangeOrganizerCards(pageLayout, animate: true); UpdateOrganizerSummary(); }
    }

    /// <summary>
    /// Can be called when no card is held; it does nothing then.
    /// </summary>
    private void CancelOrganizerDrag()
    {
        if (organizerHeld is not null || organizerDrag is not null) FinishOrganizerDrag(false);
    }
    /// <summary>
    /// Checks the inputs, sends the current layout to the worker for the organize tool, and shows
    /// the progress panel while it runs.
    /// </summary>
    private async Task ExecuteOrganizerAsync()
    {
        if (active is not null || selected?.Id != "organize" || importing) return;
        if (pageLayout.Count == 0 || organizerSources.Count == 0) { status.Text = "Tambahkan PDF dan minimal satu halaman hasil."; return; }
        if (folder is null) { status.Text = "Pilih folder hasil terlebih dahulu."; return; }
        UpdateAutomaticOutputName();
        var name = outputName.Text.Trim();
        // The name must be a bare file name ending in .pdf with no invalid characters. "sub\a.pdf"
        // fails because GetFileName returns only "a.pdf".
        if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { status.Text = "Masukkan nama file hasil dengan akhiran .pdf."; return; }
        var target = AvailableOutputPath(folder, name);
        // Any drag is ended without committing, so the layout sent below cannot change during the
        // run.
        CancelOrganizerDrag();
        // Inputs are the distinct sources in order of first use. If every page has a negative
        // source, source 0 is still sent so the request has an input.
        var usedSources = pageLayout.Where(page => page.Source >= 0).Select(page => page.Source).Distinct().ToArray();
        if (usedSources.Length == 0) usedSources = new[] { 0 };
        // The scope maps each page's source to its position in the request inputs and keeps the
        // editor's children so they can be put back after the run.
        var scope = new OrganizerEditorScope { window = this, usedSources = usedSources, editor = body.Children.ToArray() };
        var request = new PdfRequest("organize", usedSources.Select(index => organizerSources[index]).ToArray(), target, "", "", 90, 20,
            password.Password, "", pageLayout.Select(scope.ToPlacement).ToArray(), null, null, "original");
        var cancellation = new CancellationTokenSource();
        try
        {
            // Setting active blocks new card presses and a second run until the finally block
            // clears it.
            active = cancellation;
            foreach (var item in navigation) item.IsEnabled = false;
            globalSearch.IsEnabled = false;
            organizerVisible = false;
            body.Children.Clear();
            var processing = new StackPanel { Spacing = 20, Padding = new Thickness(24) };
            processing.Children.Add(OrganizerBiblo(96));
            processing.Children.Add(Copy("Menyimpan susunan halaman…", 26));
            // During the close-and-save flow the panel also shows the target file name and folder.
            if (organizerCloseSaveInProgress) processing.Children.Add(Copy(Path.GetFileName(target) + " · "
                + Path.GetDirectoryName(target), 13));
            processing.Children.Add(Copy("Memproses dan memvalidasi PDF secara lokal.", 14));
            processing.Children.Add(new ProgressBar { IsIndeterminate = true });
            var stop = new Button { Content = "BATALKAN" };
            stop.Click += (_, _) => cancellation.Cancel();
            processing.Children.Add(stop);
            body.Children.Add(processing);
            PdfReply? reply = null;
            // Any exception becomes a generic failure status. The finally block re-enables
            // navigation and restores the editor before the reply is checked.
            try { reply = await WorkerClient.RunAsync(request, cancellation.Token); }
            catch (Exception) { status.Text = "Proses gagal. File asli tidak diubah."; }
            finally
            {
                active = null;
                foreach (var item in navigation) item.IsEnabled = true;
                globalSearch.IsEnabled = true;
                scope.RestoreAndRefresh();
            }
            // On failure, the reply's message is shown if a reply exists. Either way the method
            // returns with the password kept.
            if (reply is not { Success: true })
            {
                if (reply is not null) status.Text = reply.Message; return;
            }
            // Success clears the password and the tool's session secret, then records the output
            // name, checkpoint and result path used by later close checks.
            password.Password = "";
            toolSessionSecrets.Remove("organize");
            organizerOutput = outputName.Text; restartSavedLayout = RestartLayoutState(); resultPath = target; status.Text = "PDF hasil tersimpan."; history.Insert(0, "Atur halaman — " + name + " — selesai lokal");
            completedActivities.Insert(0, (selected, name));
            // The close-and-save flow returns here with the editor restored and no result screen.
            if (organizerCloseSaveInProgress) return;
            organizerVisible = false; body.Children.Clear();
            // Size is shown in KB with one decimal; 51200 bytes reads as 50.0 KB.
            // Going back puts the organizer editor back as it was before the save.
            ShowUnifiedResult([target], $"{reply.Pages} halaman · {reply.Bytes / 1024.0:N1} KB", scope.RestoreAndRefresh);
        }
        finally { cancellation.Dispose(); }
    }
}
