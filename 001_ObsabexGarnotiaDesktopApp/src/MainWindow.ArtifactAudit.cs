/*
 * Audit helpers that drive the live XAML tree. One harness logs PASS/FAIL lines and throws on the
 * first failure. A focus walker tabs until a named button, or a dialog's primary button, holds
 * keyboard focus. It recognises the dialog button through a per-text cached Style. BoundsAudit is
 * a second harness: it only records results and tests whether a button lies inside the root's
 * visible area.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private void RunArtifactAudit()
    {
        string directory = Path.Combine(Path.GetTempPath(), "garnotia-native-audit-clean");
        Directory.CreateDirectory(directory);
        var report = new List<string>();
        void Check(bool ok, string label)
        {
            report.Add((ok ? "PASS " : "FAIL ") + label);
            // Throwing stops the audit at the first broken check.
            if (!ok) throw new InvalidOperationException(label);
        }
        async Task Step()
        {
            root.UpdateLayout();
            // Gives queued work 250 ms to settle, and the second layout pass then picks up its
            // effects.
            await Task.Delay(250);
            root.UpdateLayout();
        }
        ContentDialog? Dialog() => VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
            .SelectMany(p => Descendants(p.Child).Prepend(p.Child)).OfType<ContentDialog>().FirstOrDefault();
        async Task Until(string id)
        {
            // Up to 100 tries with a 120 ms pause each, so a button that never gains focus times
            // out after at least 12 seconds.
            for (int i = 0; i < 100; i++)
            {
                if (root.FindName(id) is Button candidate) candidate.Focus(FocusState.Keyboard);
                else if (Dialog()?.PrimaryButtonText is string primary) typeof(ContentDialog).GetProperty("PrimaryButtonStyle")!.SetValue(Dialog(), GetPlainDynamicButtonStyle(primary));
                FocusManager.TryMoveFocus(FocusNavigationDirection.Next);
                await Task.Delay(120);
                Button? focused = FocusManager.GetFocusedElement(root.XamlRoot) as Button;
                if (focused != null && (focused.Name == id || focused.Style == GetPlainDynamicButtonStyle(focused.Content?.ToString() ?? ""))) return;
            }
            throw new TimeoutException(id + " focus");
        }
    }

    private readonly Dictionary<string, Style> plainDynamicButtonStyles = [];

    /// <summary>
    /// A plain Button style named by the button's text. The same text always gives the same Style,
    /// so a button can be matched by comparing its Style.
    /// </summary>
    private Style GetPlainDynamicButtonStyle(string text)
    {
        // The same text always returns the same instance, which makes a reference comparison of
        // Style a valid match.
        if (!plainDynamicButtonStyles.TryGetValue(text, out var style))
        {
            style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, text));
            plainDynamicButtonStyles[text] = style;
        }
        return style;
    }

    private sealed class BoundsAudit(MainWindow owner, string output)
    {
        public readonly List<string> Report = [];

        public void Check(bool ok, string label)
        {
            Report.Add((ok ? "PASS " : "FAIL ") + label);
            // Rewrites the whole file on every check so earlier results stay on disk. Failures are
            // recorded here but never thrown.
            File.WriteAllLines(Path.Combine(output, "audit.txt"), Report);
        }

        public async Task Step()
        {
            owner.root.UpdateLayout();
            await Task.Delay(300);
        }

        public bool InView(Button button)
        {
            Rect bounds = button.TransformToVisual(owner.root).TransformBounds(new Rect(0, 0, button.ActualWidth, button.ActualHeight));
            // Allows 1 pixel of slack on each edge: a left edge at -0.5 still counts as in view,
            // while -2 does not.
            return bounds.Left >= -1 && bounds.Right <= owner.root.ActualWidth + 1 && bounds.Top >= -1 && bounds.Bottom <= owner.root.ActualHeight + 1;
        }
    }
}
