/*
 * Builds the settings page's About drawer as a modal overlay and runs a scripted self-audit of it.
 * ShowAboutDrawer disables every enabled control beneath the overlay and records each one in
 * aboutDisabled. It also fills aboutButtons in Tab order and opens on the close button.
 * CloseAboutDrawer undoes all of this and returns focus to the opener, and each drawer action
 * calls it before doing its own work. HandleAboutKey and MoveAboutFocus form the keyboard route
 * that keeps Tab inside the drawer. AuditAboutDrawerAsync drives these methods at several window
 * sizes, writes PASS, FAIL and LIMIT lines to audit.txt, and sets the process exit code from them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every check adds one line to the report, and any FAIL line makes the exit code 1. An
    /// exception also adds a FAIL line and ends the remaining checks, but the report is still
    /// written.
    /// </summary>
    internal async Task AuditAboutDrawerAsync()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "about-audit");
        Directory.CreateDirectory(output);
        defaultFolder = "Folder hasil lokal (audit sintetis)";
        preferenceNotice = "";
        var report = new List<string>();
        var layout = new LayoutAudit { output = output, owner = this, report = report };
        try
        {
            // Shot resizes the window, returns to settings and opens the drawer, so each stage
            // starts from a fresh drawer.
            await Shot(1440, 1000);
            Check(aboutButtons.Count == 8, "all eight actions exist and have accessibility names");
            Check(aboutButtons.All(b => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(b)) && b.IsEnabled), "actions enabled");
            Check(aboutDisabled.All(c => !c.Item1.IsEnabled), "underlying controls and menu disabled");
            Check(FocusManager.GetFocusedElement(root.XamlRoot) == aboutButtons[0], "initial focus close");
            // MoveAboutFocus is called directly here, not through a physical Tab key. From the
            // close button at index 0, reverse gives (0 + 7) % 8 = 7, which is the copy button.
            MoveAboutFocus(true);
            Check(FocusManager.GetFocusedElement(root.XamlRoot) == aboutButtons[^1], "reverse focus wraps inside drawer");
            MoveAboutFocus(false);
            Check(FocusManager.GetFocusedElement(root.XamlRoot) == aboutButtons[0], "forward focus wraps inside drawer");
            // The loop steps forward once per button, a full cycle, and checks after each step
            // that focus is still on one of the drawer's buttons.
            foreach (var item in aboutButtons.ToArray())
            {
                MoveAboutFocus(false);
                Check(aboutButtons.Contains((Button)FocusManager.GetFocusedElement(root.XamlRoot)!), "focus remains within drawer");
            }
            Check(MainWindow.Descendants(aboutPanel!).OfType<TextBlock>().Any(t => t.Text == ApplicationVersion.Running().Display), "running embedded product/channel displayed");
            Check(!MainWindow.Descendants(aboutPanel!).OfType<TextBlock>().Any(t => t.Text == RunningBuildLabel()), "build ID reserved for technical details");
            Check(MainWindow.Descendants(aboutPanel!).OfType<Image>().Single().Source is BitmapImage, "existing official logo loaded");
            Check(File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "garnotia.png")), "official logo shipped");
            var notices = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "About-component-notices.txt"));
            Check(notices.Contains("PDFsharp/6.2.4") && notices.Contains("Microsoft.WindowsAppSDK/1.7.250909003") && notices.Contains("ISC License"), "real resolved component inventory and notices shipped");
            Check(!SafeApplicationInfo().Contains(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase) && !SafeApplicationInfo().Contains(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase) && !SafeApplicationInfo().Contains("MSIX identity"), "summary excludes user paths and fictitious MSIX identity");
            Check(SanitizeRunningVersion("C:\\private\\document.pdf") == "Build pengembangan" && SanitizeRunningVersion("secret\nvalue") == "Build pengembangan" && SanitizeRunningVersion("arbitrary-secret") == "Build pengembangan" && SanitizeRunningVersion("20261001-110000-abcdef12") == "20261001-110000-abcdef12" && SanitizeRunningVersion(new string('a', 81)) == "Build pengembangan", "invalid build metadata cannot leak paths/control text");
            var original = Clipboard.GetContent();
            // The copy action is only clicked when the clipboard holds no formats, and the
            // clipboard is cleared again afterwards. This way the audit never overwrites content
            // the user already had there.
            if (!original.AvailableFormats.Any())
            {
                // The copy button is always the last entry in aboutButtons, because
                // ShowAboutDrawer registers it last.
                MainWindow.ClickButton(aboutButtons[^1]);
                await layout.Settle();
                Check(await Clipboard.GetContent().GetTextAsync() == SafeApplicationInfo(), "clipboard contains safe build summary exactly");
                Clipboard.Clear();
            }
            else
            {
                report.Add("LIMIT clipboard write skipped to preserve existing user data; exact summary audited");
            }
            await layout.CaptureAsync("01-about-desktop");
            // The opener and the disabled list are copied before the drawer closes, because
            // CloseAboutDrawer clears both fields and they are needed to verify the restore.
            var opener = aboutOpener;
            var disabled = aboutDisabled.ToArray();
            ClickButton(aboutButtons[0]);
            await layout.Settle();
            Check(aboutOverlay == null && aboutPanel == null, "close button removes drawer");
            Check(disabled.All(s => s.Item1.IsEnabled == s.Item2), "enabled states restored exactly");
            Check(FocusManager.GetFocusedElement(root.XamlRoot) == opener, "focus returns to settings opener");
            await Shot(820, 650);
            await layout.CaptureAsync("02-about-compact");
            // The first ScrollViewer inside the panel is the drawer's own scroll area. At 820×650
            // its content must be taller than the viewport.
            var narrow = MainWindow.Descendants(aboutPanel!).OfType<ScrollViewer>().First();
            Check(narrow.ScrollableHeight > 0, "small height scrolls content");
            var last = aboutButtons[^1];
            // The copy button's top-left corner is converted to root coordinates, so the check can
            // confirm the whole button lies within the window's height.
            var point = last.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
            Check(point.Y >= 0 && point.Y + last.ActualHeight <= root.ActualHeight, "copy footer visible at small height");
            // Escape is routed through HandleAboutKey, the same method the overlay's
            // PreviewKeyDown handler calls.
            Check(HandleAboutKey(VirtualKey.Escape, false), "Escape is handled by drawer key route");
            await layout.Settle();
            Check(aboutOverlay == null && FocusManager.GetFocusedElement(root.XamlRoot) == aboutSettingsButton, "Escape closes and restores opener focus");
            await Shot(620, 600);
            await layout.CaptureAsync("03-about-narrow");
            narrow = MainWindow.Descendants(aboutPanel!).OfType<ScrollViewer>().First();
            // Scrolling to ScrollableHeight moves the view to the bottom of the content, where the
            // link buttons sit, before the capture is taken.
            narrow.ChangeView(null, narrow.ScrollableHeight, null);
            await layout.CaptureAsync("04-about-narrow-links");
            Check(narrow.VerticalOffset > 0 && aboutButtons.Single(b => AutomationProperties.GetName(b) == "Detail teknis").IsLoaded, "narrow drawer scroll reaches links");
            CloseAboutDrawer();
            await Shot(1440, 1000);
            // Reuse existing flows through rendered buttons, never bypassing handlers.
            MainWindow.ClickButton(aboutButtons.Single(b => AutomationProperties.GetName(b) == "Panduan penggunaan"));
            await layout.Settle();
            Check(aboutOverlay == null && MainWindow.Descendants(root).OfType<TextBlock>().Any(t => t.Text.Contains("Bantuan")), "guide reuses existing help flow");
            await Shot(1440, 1000);
            MainWindow.ClickButton(aboutButtons.Single(b => AutomationProperties.GetName(b) == "Laporkan masalah"));
            await layout.Settle();
            Check(aboutOverlay == null && MainWindow.Descendants(root).OfType<TextBox>().Any(t => t.Header as string == "Judul masalah"), "report reuses local flow without external send");
            await Shot(1440, 1000);
            MainWindow.ClickButton(aboutButtons.Single(b => AutomationProperties.GetName(b) == "Detail teknis"));
            await layout.Settle();
            Check(aboutOverlay == null && messageOpen, "technical dialog opens after drawer closes");
            // The dialog is searched for in the window content first and then in the open popups
            // of this XamlRoot, since it may be hosted in either place.
            var technicalDialog = MainWindow.Descendants(Content).OfType<ContentDialog>().FirstOrDefault() ?? VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(popup => MainWindow.Descendants(popup.Child)).OfType<ContentDialog>().FirstOrDefault();
            Check(technicalDialog != null, "technical dialog native popup found");
            technicalDialog!.Hide();
            await layout.Settle();
            await Shot(1440, 1000);
            MainWindow.ClickButton(aboutButtons.Single(b => AutomationProperties.GetName(b) == "Lisensi komponen"));
            await layout.Settle();
            Check(aboutOverlay == null && messageOpen, "license dialog opens without stacked drawer");
            var licenseDialog = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(popup => MainWindow.Descendants(popup.Child)).OfType<ContentDialog>().First();
            licenseDialog.Hide();
            await layout.Settle();
            await Shot(1440, 1000);
            var runningText = SafeRunningVersion();
            MainWindow.ClickButton(aboutButtons.Single(b => AutomationProperties.GetName(b) == "Periksa update"));
            // The loop polls every 100 ms, up to 30 times (about 3 seconds), for a message to
            // open. After the wait, the check expects that no message and no ContentDialog is
            // open.
            for (var attempts = 0; attempts < 30 && !messageOpen; attempts++)
            {
                await Task.Delay(100);
            }
            await layout.Settle();
            Check(aboutOverlay == null && !messageOpen, "audit updater guard preserves native session after drawer closes");
            Check(SafeRunningVersion() == runningText, "checking update leaves running version unchanged");
            Check(!VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(popup => MainWindow.Descendants(popup.Child)).OfType<ContentDialog>().Any(), "audit updater does not open network dialog");
            report.Add("LIMIT Physical Esc/backdrop and screen-reader UAT remain manual; native handlers and focus cycle audited.");
        }
        catch (Exception ex)
        {
            report.Add($"FAIL {ex.GetType().Name}: {ex.Message}");
        }
        // The report is written whether or not an exception occurred.
        File.WriteAllLines(Path.Combine(output, "audit.txt"), report);
        Environment.ExitCode = report.Any(line => line.StartsWith("FAIL", StringComparison.Ordinal)) ? 1 : 0;
        // The function is local, so it appends to this run's report list.
        void Check(bool ok, string positive) => report.Add($"{(ok ? "PASS" : "FAIL")} {positive}");
        // Each size starts from the settings page and opens the drawer through its own opener, as
        // a user would.
        async Task Shot(int width, int height)
        {
            AppWindow.Resize(new SizeInt32(width, height));
            ShowSettings();
            await layout.Settle();
            aboutSettingsButton.Focus(FocusState.Programmatic);
            ShowAboutDrawer(aboutSettingsButton);
            await layout.Settle();
        }
    }

    /// <summary>
    /// Opens the About drawer over the window. Every enabled control underneath is disabled, and
    /// its state is kept so CloseAboutDrawer restores it exactly; focus starts on the close button.
    /// </summary>
    private void ShowAboutDrawer(Control opener)
    {
        // A second call while the drawer is open does nothing. Without this guard, the opener and
        // the saved control states would be overwritten while the first overlay was still in
        // place.
        if (aboutOverlay is not null) return;
        aboutOpener = opener;
        aboutButtons.Clear();
        aboutDisabled.Clear();
        // ToArray takes a snapshot of the controls before any IsEnabled value changes.
        // ScrollViewers are left enabled. Because of the filter, each recorded state is true.
        foreach (var control in Descendants(root).OfType<Control>().Where(c => c.IsEnabled && c is not ScrollViewer).ToArray())
        {
            aboutDisabled.Add((control, control.IsEnabled));
            control.IsEnabled = false;
        }
        // The order of calls to this helper sets the order of aboutButtons, which is the Tab
        // cycle. The close button comes first (index 0) and the copy button last.
        Button AboutAction(string name, string label, Action action)
        {
            var button = ActionButton(label, action, name);
            aboutButtons.Add(button);
            return button;
        }
        // Every action closes the drawer first, so no dialog or screen opens underneath it.
        Action Closing(Action action) => () => { CloseAboutDrawer(); action(); };
        // The close button calls CloseAboutDrawer directly, without Closing, because it has no
        // further action to run.
        var close = AboutAction("Tutup Tentang aplikasi", "Tutup", CloseAboutDrawer);
        var header = new Grid { ColumnSpacing = 12, Padding = new Thickness(24, 16, 16, 12) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = "Tentang aplikasi", FontSize = 22, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(close, 1); header.Children.Add(close);
        var content = new StackPanel { Spacing = 12, Padding = new Thickness(24, 0, 24, 24) };
        content.Children.Add(new Image { Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "garnotia.png"))), Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Left });
        content.Children.Add(new TextBlock { Text = "OBSABEX GARNOTIA", FontSize = 20 });
        content.Children.Add(new TextBlock { Text = SafeRunningVersion(), FontSize = 14 });
        content.Children.Add(Copy("Office Tools Organizer · " + AboutPlatform(), 13));
        var links = new StackPanel { Spacing = 8 };
        // The returned task is discarded, so the drawer is already gone while the update check
        // runs.
        links.Children.Add(AboutAction("Periksa update", "Periksa update", Closing(() => _ = CheckOnlineUpdateAsync(true))));
        links.Children.Add(AboutAction("Riwayat versi", "Riwayat versi", Closing(() => _ = ShowReleaseHistoryAsync())));
        links.Children.Add(AboutAction("Panduan penggunaan", "Panduan penggunaan", Closing(ShowHelp)));
        links.Children.Add(AboutAction("Laporkan masalah", "Laporkan masalah", Closing(ShowIssueReport)));
        links.Children.Add(AboutAction("Lisensi komponen", "Lisensi komponen", Closing(() => _ = ShowLicenses())));
        // The text shown here is the same SafeApplicationInfo summary that the copy action puts on
        // the clipboard.
        links.Children.Add(AboutAction("Detail teknis", "Detail teknis", Closing(() => _ = ShowDialog("Detail teknis", new StackPanel { Children = { Copy(SafeApplicationInfo(), 13) } }, "Tutup"))));
        content.Children.Add(links);
        // The copy action sits in a footer outside the scroll area, so it stays reachable at small
        // heights.
        aboutCopyStatus = Copy("", 12);
        // This action does not close the drawer. It only updates the status line below the button.
        var copy = AboutAction("Salin info aplikasi", "Salin info aplikasi", () =>
        {
            // The clipboard receives a DataPackage holding only the SafeApplicationInfo text.
            var package = new DataPackage();
            package.SetText(SafeApplicationInfo());
            Clipboard.SetContent(package);
            aboutCopyStatus.Text = "Info aplikasi disalin.";
        });
        var footer = new StackPanel { Spacing = 4, Padding = new Thickness(24, 12, 24, 16), Children = { copy, aboutCopyStatus } };
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star-sized middle row takes the height left over after the header and footer rows,
        // and the ScrollViewer placed there scrolls whatever does not fit.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1); Grid.SetRow(footer, 2);
        layout.Children.Add(header); layout.Children.Add(scroll); layout.Children.Add(footer);
        // The drawer is at most 550 wide and takes the full width of a narrower window.
        aboutPanel = new Border { Child = layout, Background = Brush(255, 255, 255), HorizontalAlignment = HorizontalAlignment.Right, Width = Math.Min(550, root.ActualWidth) };
        // The overlay's brush has alpha 96 of 255, so the page underneath shows through. The
        // overlay spans every row and column of root so that it covers the whole page.
        aboutOverlay = new Grid { Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(96, 7, 29, 61)), Children = { aboutPanel } };
        // Math.Max keeps the span at least 1 when root defines no rows or columns.
        Grid.SetColumnSpan(aboutOverlay, Math.Max(1, root.ColumnDefinitions.Count));
        Grid.SetRowSpan(aboutOverlay, Math.Max(1, root.RowDefinitions.Count));
        // The panel is captured in a local because the aboutPanel field is set to null on close,
        // while the SizeChanged handler still needs the panel. For example, an overlay 400 wide
        // gives a panel 400 wide, and one 900 wide gives 550.
        var panel = aboutPanel;
        aboutOverlay.SizeChanged += (_, e) => panel.Width = Math.Min(550, e.NewSize.Width);
        // PreviewKeyDown fires before the focused button handles the key, so Tab and Escape are
        // intercepted inside the drawer. The Shift state is read at the moment the key is pressed.
        aboutOverlay.PreviewKeyDown += (_, e) => e.Handled = HandleAboutKey(e.Key, InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down));
        // Focus waits for Loaded because the button cannot take focus until it is in the live
        // visual tree.
        panel.Loaded += (_, _) => close.Focus(FocusState.Programmatic);
        root.Children.Add(aboutOverlay);
    }

    /// <summary>
    /// Removes the drawer, restores every control it disabled and returns focus to its opener.
    /// </summary>
    private void CloseAboutDrawer()
    {
        // Returning early makes repeated calls harmless. This matters because the close button,
        // Escape and every Closing wrapper all reach this method.
        if (aboutOverlay is null) return;
        root.Children.Remove(aboutOverlay);
        aboutOverlay = null;
        aboutPanel = null;
        // Controls are re-enabled before focus moves, because the opener is one of the disabled
        // controls and could not take focus while disabled.
        foreach (var (control, enabled) in aboutDisabled) control.IsEnabled = enabled;
        aboutDisabled.Clear();
        aboutButtons.Clear();
        // The opener is read into a local before the field is cleared.
        var opener = aboutOpener;
        aboutOpener = null;
        opener?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Tab and Shift+Tab cycle through the drawer's actions, wrapping at either end.
    /// </summary>
    private void MoveAboutFocus(bool reverse)
    {
        if (aboutButtons.Count == 0) return;
        // IndexOf returns -1 when focus is outside the drawer or on a non-Button element. In that
        // case, reverse goes to the last button and forward goes to the first.
        var index = aboutButtons.IndexOf(FocusManager.GetFocusedElement(root.XamlRoot) as Button);
        // Adding Count − 1 and taking the modulus steps back one place without going negative. For
        // example, with 8 buttons and index 0, reverse gives 7, and forward from 7 gives 8 % 8 =
        // 0.
        var next = index < 0 ? (reverse ? aboutButtons.Count - 1 : 0) : (index + (reverse ? aboutButtons.Count - 1 : 1)) % aboutButtons.Count;
        aboutButtons[next].Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// The drawer's key route: Escape closes it and Tab keeps focus inside. Returns whether the key
    /// was handled.
    /// </summary>
    private bool HandleAboutKey(VirtualKey key, bool shift)
    {
        // When no drawer is open, the method returns false so the key passes through to normal
        // handling.
        if (aboutOverlay is null) return false;
        if (key == VirtualKey.Escape) { CloseAboutDrawer(); return true; }
        // Tab is always reported as handled, so focus never leaves the drawer by the default tab
        // order.
        if (key == VirtualKey.Tab) { MoveAboutFocus(shift); return true; }
        return false;
    }
}
