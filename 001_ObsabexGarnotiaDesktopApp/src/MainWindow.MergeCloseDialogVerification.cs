/*
 * Runs a self-check of the merge-close confirmation dialog, once for each of three
 * ContentDialogResult outcomes. Each pass builds a fresh dialog, shows it, waits for layout, then
 * records checks on footer text, the Merge button count, focus, the default result, hit-target
 * size, accessible names and whether the buttons and modal background fit within root. An optional
 * capture callback receives the shown dialog before one of its buttons is invoked through UI
 * Automation. The Result read afterwards is compared against the expected outcome, and the
 * returned list ends with a note on what this method cannot check.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using WinRT.Interop;
using WColor = Windows.UI.Color;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    internal async Task<IReadOnlyList<string>> VerifyMergeCloseDialogAsync(Func<ContentDialog, string, Task> capture)
    {
        List<string> checks;
        checks = new List<string>();
        // Each check adds a PASS or FAIL line through Verify (MainWindow.StaticTablesAndWindowHandlers.cs); nothing throws.
        void RecordCheck(bool ok, string label, ref List<string> lines) => Verify(ok, label, ref lines);
        ContentDialogResult[] outcomes = new ContentDialogResult[3]
        {
            ContentDialogResult.None,
            ContentDialogResult.Primary,
            ContentDialogResult.Secondary
        };
        foreach (ContentDialogResult expected in outcomes)
        {
            MergeCloseDialogView view = BuildMergeCloseConfirmation(organizer: false);
            IAsyncOperation<ContentDialogResult> showing = view.Dialog.ShowAsync();
            try
            {
                // The delay gives ShowAsync time to put the dialog into the visual tree, so sizes,
                // focus and the template's BackgroundElement can be measured; before layout,
                // ActualWidth and ActualHeight read zero.
                await Task.Delay(250);
                view.Dialog.UpdateLayout();
                RecordCheck(view.Dialog.PrimaryButtonText.Length == 0 && view.Dialog.SecondaryButtonText.Length == 0 && view.Dialog.CloseButtonText.Length == 0, "no duplicate footer actions", ref checks);
                RecordCheck(Descendants(view.Dialog).OfType<Button>().Count(b => b.Name.StartsWith("MergeClose", StringComparison.Ordinal)) == 3, "exactly three Merge actions", ref checks);
                RecordCheck(view.Return.FocusState != FocusState.Unfocused, "safe initial focus", ref checks);
                // This is read before any button is invoked, so a dialog closed without a choice
                // is expected to report None.
                RecordCheck(view.Result == ContentDialogResult.None, "dismiss defaults to retain", ref checks);
                foreach (Button button in new Button[3] { view.Save, view.Discard, view.Return })
                {
                    RecordCheck(button.ActualWidth >= 44.0 && button.ActualHeight >= 44.0, button.Name + " hit target", ref checks);
                    RecordCheck(AutomationProperties.GetName(button).Length > 0, button.Name + " accessible name", ref checks);
                    RecordCheck(button.ActualWidth <= root.ActualWidth && button.ActualHeight <= root.ActualHeight, button.Name + " bounded", ref checks);
                }
                // If no element named BackgroundElement is found, the check below records a
                // failure instead of throwing.
                FrameworkElement background = Descendants(view.Dialog).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == "BackgroundElement");
                RecordCheck(background != null && background.ActualWidth <= root.ActualWidth && background.ActualHeight <= root.ActualHeight, "modal fits current client", ref checks);
                if (capture != null)
                {
                    // The capture name includes the outcome, for example "merge-close-Primary".
                    await capture(view.Dialog, "merge-close-" + expected.ToString());
                }
                Button target = expected == ContentDialogResult.Primary ? view.Save : (expected == ContentDialogResult.Secondary ? view.Discard : view.Return);
                ((IInvokeProvider)new ButtonAutomationPeer(target).GetPattern(PatternInterface.Invoke)).Invoke();
                await showing;
                RecordCheck(view.Result == expected, "action mapping " + expected.ToString(), ref checks);
            }
            finally
            {
                // Hiding and awaiting again in finally closes the dialog even when a check or the
                // capture throws, so the next pass can show a new one.
                view.Dialog.Hide();
                await showing;
            }
        }
        // This note is always added last, after the lines from all three passes.
        checks.Add("LIMIT physical Enter/Escape, screen reader and live high-contrast switching require parent/native verification.");
        return checks;
    }
}
