/*
 * Connects organizer card and gap controls to their actions and builds the main menu. For card
 * buttons, "preview" goes to PreviewOrganizerCardAsync, while every other operation name, like
 * every menu item, goes to ActOnOrganizerCard with the card's page id. ShowPrimaryMenu builds a
 * new MenuFlyout on each call and shows it at the sender. The flyout holds undo and redo entries
 * backed by Travel, plus home, history and document-home items.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.Desktop.App;
using Windows.System;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    void BindOrganizerCardActions(OrganizerCard card, IReadOnlyDictionary<string, Button> buttons, IReadOnlyDictionary<string, MenuFlyoutItem> menuItems)
    {
        // Each handler reads card.Page.Id when clicked, so it acts on whatever page the card holds
        // at that moment.
        foreach ((string operation, Button button) in buttons)
            button.Click += async (_, _) =>
            {
                if (operation == "preview")
                    await PreviewOrganizerCardAsync(card);
                else
                    ActOnOrganizerCard(card.Page.Id, operation);
            };

        foreach ((string operation, MenuFlyoutItem item) in menuItems)
            item.Click += (_, _) => ActOnOrganizerCard(card.Page.Id, operation);
    }

    /// <summary>
    /// This matches pages with the same source and page number as the card's page.
    /// </summary>
    static Func<OrganizerPage, bool> SameSourcePage(OrganizerCard card) =>
        p => p.Source == card.Page.Source && p.Page == card.Page.Page;

    void InsertGap(Grid gap, Button add)
    {
        // The gap's index is looked up at click time, so it stays right after gaps are inserted or
        // removed.
        add.Click += (_, _) => InsertOrganizerBlank(organizerGaps.IndexOf(gap));
        // Tag records whether the pointer is over this gap before the visibility refresh runs.
        gap.PointerEntered += (_, _) => { gap.Tag = true; RefreshOrganizerGapVisibility(); };
        gap.PointerExited += (_, _) => { gap.Tag = false; RefreshOrganizerGapVisibility(); };
    }

    void ShowPrimaryMenu(object sender, RoutedEventArgs _)
    {
        var flyout = new MenuFlyout();

        // Open wraps a synchronous action in a completed Task so it fits MenuCommand's
        // asynchronous delegate.
        void Open(string name, Action open) => flyout.Items.Add(MenuCommand(name, () =>
        {
            open();
            return Task.CompletedTask;
        }, VirtualKey.None, true, false));

        // Travel(-1) steps back and Travel(1) steps forward; the route entries below call the same
        // pair.
        Open("Undo - Ctrl+Z", () => Travel(-1));
        Open("Redo - Ctrl+Shift+Z", () => Travel(1));
        MenuFlyoutSeparator flyoutSeparator = new();
        flyout.Items.Add(flyoutSeparator);
        var home = new MenuFlyoutItem { Text = "Beranda" };
        home.Click += (_, _) => ShowHome();
        flyout.Items.Add(home);
        Open("Undo perubahan rute", () => Travel(-1));
        Open("Redo perubahan rute", () => Travel(1));
        var history = new MenuFlyoutItem { Text = "Riwayat file lokal" };
        // History opens only when nothing is active, importing or showing a message.
        history.Click += (_, _) => { if (active == null && !importing && !messageOpen) ShowHistory(); };
        flyout.Items.Add(history);
        Open("Beranda dokumen", () =>
        {
            // The workspace context is captured before the document home is built.
            CaptureWorkspaceContext();
            BuildDocumentHome();
        });
        flyout.ShowAt(sender as FrameworkElement);
    }
}
