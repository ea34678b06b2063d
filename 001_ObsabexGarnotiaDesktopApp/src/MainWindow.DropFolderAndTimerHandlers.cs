/*
 * Wires the window's drag-and-drop targets, folder buttons and timers to async helpers in the rest
 * of MainWindow, reporting failures through the status text or emptyNotice. Each drop handler
 * reads the dropped storage items and hands them to one accept routine. The window-activation
 * handler starts online update checks at most once: a network-change hook, a repeating timer and a
 * first check after ten seconds. A separate timer waits until startup is safe to show release
 * notes.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private async void Preferences(object sender, RoutedEventArgs e)
    {
        await ChooseFolderAsync();
        status.Text = preferenceNotice;
    }

    private async void OpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null folder and a launch that returns false both lead to the same prompt.
            // Exceptions, such as a path that no longer resolves, get the other message.
            var missing = folder == null;
            if (!missing)
            {
                var target = await StorageFolder.GetFolderFromPathAsync(folder);
                missing = !await Launcher.LaunchFolderAsync(target);
            }
            if (missing) status.Text = "Folder belum tersedia. Pilih folder hasil.";
        }
        catch (Exception)
        {
            status.Text = "Folder tidak dapat dibuka. Periksa lokasi penyimpanan.";
        }
    }

    private async void Content_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            await AcceptWordDropAsync(items);
        }
        catch (Exception)
        {
            status.Text = "File drop tidak dapat dibaca.";
        }
    }

    private async void Organizer_Drop(object sender, DragEventArgs e)
    {
        // The deferral holds the drop open across the awaits. Completing it in finally releases it
        // on the early return and on failure too.
        e.Handled = true;
        var deferral = e.GetDeferral();
        try
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            await AcceptOrganizerFilesAsync(items);
        }
        catch (Exception)
        {
            status.Text = "File tidak dapat ditambahkan.";
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async void CloseDocuments(object sender, RoutedEventArgs e) => await CloseDocumentsAsync();

    private async void StartOnlineUpdates(object sender, WindowActivatedEventArgs args)
    {
        if (onlineUpdatesStarted) return;
        // The flag is set before the capability check, so later activations return at once even
        // when online checks are disabled.
        onlineUpdatesStarted = true;
        if (!CanCheckOnlineNotifications) return;
        NetworkInformation.NetworkStatusChanged += OnlineNetworkChanged;
        onlineUpdateTimer.Tick += async (_, _) => await CheckOnlineUpdateAsync(false);
        onlineUpdateTimer.Start();
        try
        {
            // The first check runs ten seconds after activation unless onlineUpdateLifetime is
            // cancelled first. That cancellation is swallowed below.
            await Task.Delay(TimeSpan.FromSeconds(10), onlineUpdateLifetime.Token);
            await CheckOnlineUpdateAsync(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void ReleaseNotesTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer timer, object args)
    {
        // The timer keeps ticking until startup is safe. It is stopped before the await so it
        // cannot start the notes a second time.
        if (!ReleaseNotesStartupSafe) return;
        releaseNotesTimer.Stop();
        await ShowStartupNotesAsync(startupNotes);
    }

    /// <summary>
    /// Yields a pre-order walk: the node first, then each child's subtree depth-first in
    /// child-index order.
    /// </summary>
    private static IEnumerable<Microsoft.UI.Xaml.DependencyObject> EnumerateVisual(Microsoft.UI.Xaml.DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in EnumerateVisual(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i)))
                yield return child;
    }

    private async void EmptyInputs_Drop(object sender, DragEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            await AcceptEmptyInputsAsync(items);
        }
        catch (Exception)
        {
            // emptyNotice may be null, so the message is set only when it exists.
            if (emptyNotice != null) emptyNotice.Text = "File tidak dapat dibaca.";
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async void HandleDrop(object sender, DragEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            await AcceptEmptyInputsAsync(items);
        }
        catch (Exception)
        {
            if (emptyNotice != null) emptyNotice.Text = "File tidak dapat dibaca.";
        }
        finally
        {
            deferral.Complete();
        }
    }
}
