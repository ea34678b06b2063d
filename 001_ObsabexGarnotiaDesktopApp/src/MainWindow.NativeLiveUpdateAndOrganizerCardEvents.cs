/*
 * Drives a scripted run of the real online update dialogs and records the results, and handles the
 * online-update toggle and the organizer's page cards. RunNativeLiveUpdateAsync starts a manual
 * update check without awaiting it, waits for each dialog by title or content, and clicks its
 * buttons. Each step is recorded through the scope's Check, and evidence files are written. It
 * takes either the cancellation path or the install-and-restart path. Pointer and focus handlers
 * set a card's Hover state and call RevealOrganizerActions, which hides actions while
 * organizerHeld marks a drag. The key handler maps keys to ActOnOrganizerCard actions or to the
 * preview dialog, which the messageOpen flag guards.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
#pragma warning disable IL2026,IL3050

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the last dialog handled: the "Update dibatalkan" dialog on the cancel path,
    /// otherwise the update completion dialog.
    /// </summary>
    private async Task<ContentDialog> RunNativeLiveUpdateAsync(string document, string install, string data, string actual, string expectedB, string expectedHash, string runningA, byte[] oldPointer, LocalAppUpdate.Manifest manifest, bool cancel, Dictionary<string, byte[]> sentinels, Obsabex.Garnotia.Distribution.ReleaseInfo offered, LiveTransitionScope scope)
    {
        var statuses = scope.statuses; var evidence = scope.evidence;
        void Check(bool ok, string label) => scope.Check(ok, label);
        Task<ContentDialog> WaitForDialogAsync(Func<ContentDialog, bool> match, Task operation) => scope.WaitForDialogAsync(match, operation);
        void ClickDialogButton(ContentDialog dialog, string name) => InvokeDialogButton(dialog, name);
        // Statuses are cleared so the later progress checks see only this run's messages. The
        // update task keeps running while the dialogs below are awaited.
        statuses.Clear(); var updateTask = CheckManualOnlineUpdateAsync();
        var consent = await WaitForDialogAsync(d => (d.Title as string) == "Update tersedia", updateTask);
        var displayedAndPlan = consent.Content as string; Check(displayedAndPlan != null && displayedAndPlan.Contains(expectedB, StringComparison.Ordinal), "actual native consent shows accepted B before install action");
        ClickDialogButton(consent, "PrimaryButton");
        if (cancel)
        {
            // Cancellation is held back until a partial percentage has been reported, so it
            // interrupts an active download. For example, "42%" qualifies but "100%" does not.
            var progress = await WaitForDialogAsync(d => (d.Title as string) == "Mengunduh dan memasang update" && statuses.Any(s => s.Contains('%') && !s.Contains("100%", StringComparison.Ordinal)), updateTask);
            Check(true, "actual HTTPS native percentage observed before cancellation"); ClickDialogButton(progress, "CloseButton");
            var canceled = await WaitForDialogAsync(d => (d.Title as string) == "Update dibatalkan", updateTask); ClickDialogButton(canceled, "CloseButton");
            await updateTask;
            // The install pointer must match, byte for byte, the snapshot taken before the update.
            Check(oldPointer.SequenceEqual(File.ReadAllBytes(Path.Combine(install,"current.json"))), "actual native download cancellation preserves byte-exact A pointer");
            Check(sentinels.All(s => s.Value.SequenceEqual(File.ReadAllBytes(s.Key))), "actual native cancellation preserves synthetic document/settings/local source");
            return canceled;
        }
        var success = await WaitForDialogAsync(d => d == updateCompletion, updateTask);
        Check(LocalAppUpdate.VersionAt(install) == expectedB, "actual native HTTPS install activates exact B");
        // Only staged packages whose length equals the offered size go on to be hashed.
        var staged = Directory.GetFiles(Path.Combine(data,"update-downloads"),"package.zip",SearchOption.AllDirectories).Where(p=>new FileInfo(p).Length==offered.Size).ToArray();
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case.
        var hashMatches = staged.Where(p=>{using var f=File.OpenRead(p);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).Equals(expectedHash,StringComparison.OrdinalIgnoreCase);}).ToArray();
        // Exactly one staged file may carry the accepted hash, and the evidence record below names
        // the first match.
        Check(hashMatches.Length==1,"actual native success staging ZIP hash equals accepted publisher hash after second metadata fetch");
        File.WriteAllText(Path.Combine(evidence,"native-downloaded-package.json"),JsonSerializer.Serialize(new{latest=expectedB,sha256=expectedHash,size=offered.Size,file=Path.GetRelativePath(evidence,hashMatches[0])}));
        Check(statuses.Any(s => s.Contains('%')) && statuses.Contains("Memverifikasi isi paket…") && statuses.Contains("Memasang update…"), "actual native progress/validation/install states reported");
        Check(LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(install,"previous.json")).Version==runningA,"actual native install retains previous A pointer");
        // An unsaved watermark draft is seeded before accepting the restart, so the restart step
        // has unsaved work to protect.
        toolDrafts["watermark"] = new ToolDraft(new[] { document }, "", "UNSAVED-LIVE-SYNTHETIC", "hasil-watermark.pdf", 0, 20d, "medium");
        ClickDialogButton(success,"PrimaryButton");
        // The restart prompt is recognised by a TextBlock's text inside the dialog, not by its
        // title.
        var restart = await WaitForDialogAsync(d => Descendants(d).OfType<TextBlock>().Any(t => t.Text == "Simpan perubahan dahulu"), updateTask);
        Check(RestartHasSession && !allowClose, "actual live online completion protects unsaved synthetic work");
        // Closing the prompt turns down the restart, and only then is the update task awaited to
        // completion.
        ClickDialogButton(restart,"CloseButton"); await updateTask;
        Check(toolDrafts["watermark"].Text == "UNSAVED-LIVE-SYNTHETIC", "cancel native restart review retains exact unsaved draft");
        // The synthetic draft is cleared once checked so it does not stay in the tool state.
        toolDrafts.Clear();
        Check(sentinels.All(s => s.Value.SequenceEqual(File.ReadAllBytes(s.Key))), "actual live install preserves synthetic document/preferences/history/local source bytes");
        // Each manifest entry is verified against the file at its resolved path under the actual
        // payload directory.
        foreach (var item in manifest.Files) LocalAppUpdate.Verify(LocalAppUpdate.SafePath(actual,item.Path),item);
        // Recorded as passed once every Verify call in the loop above has returned.
        Check(true,"all real A payloads unchanged after actual B activation");
        File.WriteAllLines(Path.Combine(evidence,"native-live-progress.txt"),statuses);
        return success;
    }

    /// <summary>
    /// Async void wrappers let the Task-returning update operations be called from handlers that
    /// return nothing.
    /// </summary>
    private async void OpenOnlineDownloads() => await OpenOnlineDownloadsAsync();
    private async void CheckManualOnlineUpdate() => await CheckManualOnlineUpdateAsync();
    private async void CheckPreparedLocalUpdate() => await CheckForLocalAppUpdatesAsync();

    private async void OnOnlineUpdatesToggled(ToggleSwitch enabled, bool supported)
    {
        onlineUpdatesEnabled = enabled.IsOn;
        // Turning notifications off closes any open banner, but manual checks stay available.
        if (!enabled.IsOn) { onlineUpdateBanner.IsOpen = false; SetOnlineUpdateStatus("Notifikasi otomatis nonaktif. Periksa update tetap dapat digunakan."); }
        SaveOnlinePreference();
        // A check runs only when the switch is on and updates are supported, and the preference
        // has already been saved by then.
        if (enabled.IsOn & supported) await CheckOnlineUpdateAsync(true);
    }

    /// <summary>
    /// A card shows its actions while it is hovered or holds focus, never while a card is being
    /// dragged. The insert buttons in the gaps beside it follow.
    /// </summary>
    private void RevealOrganizerActions(OrganizerCard card)
    {
        // Focus counts only when the card is attached to a XamlRoot and the focused element lies
        // within the card's root.
        bool focused = card.Root.XamlRoot is not null && FocusManager.GetFocusedElement(card.Root.XamlRoot) is DependencyObject focus && ZoomController.IsWithin(focus, card.Root);
        bool shown = organizerHeld is null && (card.Hover || focused);
        card.Actions.Opacity = shown ? 1 : 0;
        card.Actions.IsHitTestVisible = shown;
        RefreshOrganizerGapVisibility();
    }

    /// <summary>
    /// Shows the card's source page, turned as the card is. A blank inserted page has no source to
    /// show.
    /// </summary>
    private async Task PreviewOrganizerCardAsync(OrganizerCard card)
    {
        // Nothing opens while another message or operation is active, or for a card whose source
        // index is negative, as a blank page's is. Page is zero-based, so page 0 is titled 1.
        if (messageOpen || active != null || card.Page.Source < 0) return;
        // The flag is set before awaiting, so a repeated Enter cannot stack a second dialog.
        messageOpen = true;
        try { await new ContentDialog { XamlRoot = root.XamlRoot, Title = "Pratinjau halaman " + (card.Page.Page + 1), Content = PreviewPanel(organizerSources[card.Page.Source], (uint)card.Page.Page, card.Page.Rotation, password.Password), CloseButtonText = "Tutup" }.ShowAsync(); }
        catch (Exception) { status.Text = "Pratinjau tidak dapat dibuka."; }
        finally { messageOpen = false; }
    }

    private void OnOrganizerCardPointerEnter(OrganizerCard card) { card.Hover = true; RevealOrganizerActions(card); }
    private void OnOrganizerCardPointerLeave(OrganizerCard card) { card.Hover = false; RevealOrganizerActions(card); }
    private void OnOrganizerCardFocusEnter(OrganizerCard card) => RevealOrganizerActions(card);
    /// <summary>
    /// Deferred through the dispatcher queue, so the focus check runs after the current event
    /// instead of during it.
    /// </summary>
    private void OnOrganizerCardFocusLeave(OrganizerCard card) => DispatcherQueue.TryEnqueue(() => RevealOrganizerActions(card));

    private async void OnOrganizerCardKeyDown(OrganizerCard card, KeyRoutedEventArgs e)
    {
        // While a card is being dragged, Escape cancels the drag and every other key is ignored.
        if (organizerHeld != null)
        {
            if (e.Key == VirtualKey.Escape) { CancelOrganizerDrag(); e.Handled = true; }
            return;
        }
        bool ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        if (e.Key == VirtualKey.Delete) { ActOnOrganizerCard(card.Page.Id, "remove"); e.Handled = true; }
        else if (ctrl && e.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.D)
        {
            // For example, Ctrl+D duplicates the card, and Ctrl+Left or Ctrl+Right moves it.
            ActOnOrganizerCard(card.Page.Id, e.Key == VirtualKey.D ? "duplicate" : e.Key == VirtualKey.Left ? "left" : "right");
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Enter && FocusManager.GetFocusedElement(root.XamlRoot) == (object)card.Root)
        {
            // Reached only when the card root itself has focus, so Enter on a child button does
            // not open a preview.
            await PreviewOrganizerCardAsync(card);
            e.Handled = true;
        }
    }
}
