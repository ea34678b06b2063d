/*
 * Shows the window's modal dialogs: three confirmations (app exit, merge close, organizer
 * transfer), the component-license notice and a general-purpose dialog. The shared `messageOpen`
 * flag marks that a dialog is up while the license and general dialogs are shown, and lets other
 * code skip opening another. Confirmation results come from the object the matching builder
 * returns, read after its dialog closes.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Returns `confirmation.Result` rather than the value of `ShowAsync`, so the outcome is
    /// whatever the built confirmation records while its dialog runs.
    /// </summary>
    private async Task<ContentDialogResult> ShowAppExitConfirmation()
    {
        var confirmation = BuildAppExitConfirmation();
        await confirmation.Dialog.ShowAsync();
        return confirmation.Result;
    }
    private async Task<ContentDialogResult> ShowMergeCloseConfirmation(bool organizer)
    {
        var confirmation = BuildMergeCloseConfirmation(organizer);
        await confirmation.Dialog.ShowAsync();
        return confirmation.Result;
    }
    private async Task ShowLicenses()
    {
        // Does nothing if another dialog already holds `messageOpen`.
        if (messageOpen) return;
        string notices;
        try
        {
            notices = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "About-component-notices.txt"));
        }
        catch (Exception)
        {
            // An unreadable notices file is reported through `MenuMessageAsync` before
            // `messageOpen` is set, so this path never claims the flag.
            await MenuMessageAsync("Lisensi komponen", "Inventaris lisensi build ini tidak dapat dibaca. Periksa paket aplikasi lokal.");
            return;
        }
        messageOpen = true;
        try
        {
            var scroll = new ScrollViewer
            {
                Content = new TextBlock { Text = notices, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "Lisensi komponen",
                Content = scroll,
                CloseButtonText = "Tutup"
            };
            ResponsiveLayout.BoundDialog(dialog, scroll, root);
            await dialog.ShowAsync();
        }
        catch (Exception failure)
        {
            // Dialog failures are recorded locally instead of propagating to the caller.
            LocalDiagnostics.Record("about-licenses", failure);
        }
        finally
        {
            messageOpen = false;
        }
    }
    private async Task<ContentDialogResult> ShowOrganizerTransferConfirmation()
    {
        var confirmation = BuildOrganizerTransferConfirmation();
        await confirmation.Dialog.ShowAsync();
        return confirmation.Result;
    }
    private async Task<ContentDialogResult> ShowDialog(string title, StackPanel content, string close, string? primary = null, Action? displayed = null)
    {
        // Remembers the focused control so keyboard focus can return to it after the dialog
        // closes.
        var restoreFocusAfter = FocusManager.GetFocusedElement(root.XamlRoot) as Control;
        var dialog = new ContentDialog();
        var scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetName(scroll, title);
        dialog.XamlRoot = root.XamlRoot;
        dialog.Title = title;
        dialog.Content = scroll;
        dialog.CloseButtonText = close;
        // A null `primary` becomes an empty label, which leaves the dialog without a primary
        // button.
        dialog.PrimaryButtonText = primary ?? "";
        dialog.DefaultButton = ContentDialogButton.Close;
        ResponsiveLayout.BoundDialog(dialog, scroll, root);
        // The optional `displayed` callback runs once the dialog has actually opened.
        dialog.Opened += (sender, args) => displayed?.Invoke();
        messageOpen = true;
        try
        {
            var result = await dialog.ShowAsync();
            return result;
        }
        finally
        {
            // The `finally` clears `messageOpen` and restores focus even if `ShowAsync` throws.
            messageOpen = false;
            restoreFocusAfter?.Focus(FocusState.Programmatic);
        }
    }
}
