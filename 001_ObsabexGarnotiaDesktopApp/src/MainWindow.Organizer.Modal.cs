/*
 * Finds and acts on parts of the organizer UI through the visual tree and automation names.
 * OrganizerCloseModalAsync polls the root's open popups for a ContentDialog and lets layout settle
 * before returning it. ClickOrganizerCloseModalButton builds on that to invoke a button by its
 * element name. The predicates read a card's automation name to tell blank pages and copies apart,
 * and LatestResultButton finds a result button by its automation name.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.Desktop.App;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    async Task<ContentDialog> OrganizerCloseModalAsync()
    {
        // The lookup runs at most 100 times, 30 ms apart, so it waits roughly 3 seconds plus
        // lookup time before throwing.
        int polls = 0;
        while (polls++ < 100)
        {
            // Each popup's child and all of its descendants are searched, because the dialog need
            // not be the popup's direct child.
            ContentDialog dialog = Microsoft.UI.Xaml.Media.VisualTreeHelper
                .GetOpenPopupsForXamlRoot(root.XamlRoot)
                .SelectMany(p => Descendants(p.Child).Prepend(p.Child))
                .OfType<ContentDialog>()
                .FirstOrDefault();
            if (dialog != null)
            {
                await OrganizerCloseModalLoadedAsync();
                return dialog;
            }
            await Task.Delay(30);
        }
        throw new InvalidOperationException("Organizer close modal missing");

        // Two layout passes around a 250 ms pause give the dialog's content time to load before
        // callers search it for buttons.
        async Task OrganizerCloseModalLoadedAsync()
        {
            root.UpdateLayout();
            await Task.Delay(250);
            root.UpdateLayout();
        }
    }

    async Task ClickOrganizerCloseModalButton(string name)
    {
        // Single throws unless exactly one button in the dialog has that name.
        Button button = Descendants(await OrganizerCloseModalAsync())
            .OfType<Button>()
            .Single(b => b.Name == name);
        InvokeButton(button);
    }

    bool OrganizerBlankModalActionExists(OrganizerPage p)
    {
        // A card counts only if its automation name contains "Halaman kosong A4" and does not
        // contain "Salinan halaman".
        return Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(organizerCards[p.Id].Root).Contains("Halaman kosong A4", StringComparison.Ordinal) && !Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(organizerCards[p.Id].Root).Contains("Salinan halaman", StringComparison.Ordinal);
    }

    bool OrganizerFileDuplicateExists(OrganizerPage p)
    {
        return !Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(organizerCards[p.Id].Root).Contains("Salinan halaman", StringComparison.Ordinal);
    }

    bool OrganizerBlankDuplicateExists(OrganizerPage p)
    {
        // This needs the full phrase including the trailing period, so a name holding only
        // "Salinan halaman" does not match.
        return Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(organizerCards[p.Id].Root).Contains("Salinan halaman; instance terpisah.", StringComparison.Ordinal);
    }

    Button LatestResultButton(string label)
    {
        // Single throws unless exactly one button in the card carries this automation name.
        return Descendants(latestResultCard).OfType<Button>().Single(x => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(x) == label);
    }
}
