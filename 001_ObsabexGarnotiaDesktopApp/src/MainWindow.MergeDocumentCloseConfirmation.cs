/*
 * Builds the merge tool's document card header with a styled close button, checks that button's
 * layout and accessibility on demand, and builds the confirmation dialog shown before closing an
 * unsaved merge or page-organizer document. BuildMergeDocumentSection reshapes a generic section
 * so its title shares a row with the close button. StyleMergeDocumentCloseButton styles that
 * button, and the editable list gates it while busy. AuditMergeCloseButton reads the same button
 * back from the live visual tree and returns a list of check results. BuildMergeCloseConfirmation
 * assembles the dialog and hands its buttons and view to a MergeCloseDialogScope, whose handlers
 * record the choice; that shared state is reset each time the dialog opens.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.UI.ViewManagement;

namespace Obsabex.Garnotia.Desktop.App;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Square image of the given size in DIP, loaded from a PNG found relative to the app's base
    /// directory rather than the working directory. The dialog header uses it at 88.
    /// </summary>
    static Image MergeBiblo(double size) => new()
    {
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Biblo", "028-gabungkan-pdf.png"))),
    };

    /// <summary>
    /// Relies on Section returning a Border whose Child is a StackPanel with the title TextBlock
    /// first; the casts throw otherwise. The title is lifted out and put back at index 0 inside a
    /// header grid, so the card keeps its order while the close button sits beside the title.
    /// </summary>
    Border BuildMergeDocumentSection(StackPanel inputArea)
    {
        var section = Section("Dokumen", "Pilih salinan uji. File asli tidak ditimpa.", inputArea);
        var panel = (StackPanel)section.Child;
        var title = (TextBlock)panel.Children[0];
        panel.Children.RemoveAt(0);

        // The star column gives the title the remaining width, and the Auto column sizes to the
        // close button, which pushes the button to the right edge.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);

        var close = DocumentCloseButton("Tutup dokumen");
        close.Name = "MergeDocumentCloseButton";
        StyleMergeDocumentCloseButton(close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;
        close.HorizontalContentAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        // Adding the button to editable puts it under the same busy gate as the other editable
        // controls, which the audit checks through IsEnabled.
        editable.Add(close);
        panel.Children.Insert(0, header);
        return section;
    }

    static void StyleMergeDocumentCloseButton(Button close)
    {
        // The label wraps and centers so it still fits a narrow window, and the 44 DIP minimums
        // keep the hit target at least 44 by 44 whatever the text length.
        close.Content = new TextBlock { Text = "×  Tutup dokumen", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        close.MinHeight = 44;
        close.MinWidth = 44;
        close.Padding = new Thickness(14, 8, 14, 8);
        close.CornerRadius = new CornerRadius(8);
        close.IsTabStop = true;
        close.UseSystemFocusVisuals = true;
        AutomationProperties.SetName(close, "Tutup dokumen");
        // These are the Button control's lightweight-styling keys, and they are set only in the
        // Default theme dictionary. The empty HighContrast dictionary means none of these custom
        // colors apply in high contrast.
        var buttonThemeResources = new ResourceDictionary();
        buttonThemeResources["ButtonBackground"] = Brush(255, 241, 242);
        buttonThemeResources["ButtonBorderBrush"] = Brush(245, 182, 189);
        buttonThemeResources["ButtonForeground"] = Brush(180, 35, 53);
        buttonThemeResources["ButtonBackgroundPointerOver"] = Brush(255, 228, 231);
        buttonThemeResources["ButtonBorderBrushPointerOver"] = Brush(210, 93, 108);
        buttonThemeResources["ButtonForegroundPointerOver"] = Brush(150, 24, 42);
        buttonThemeResources["ButtonBackgroundPressed"] = Brush(254, 205, 211);
        buttonThemeResources["ButtonBorderBrushPressed"] = Brush(180, 35, 53);
        buttonThemeResources["ButtonForegroundPressed"] = Brush(127, 29, 45);
        buttonThemeResources["ButtonBackgroundDisabled"] = Brush(245, 245, 245);
        buttonThemeResources["ButtonBorderBrushDisabled"] = Brush(210, 210, 210);
        buttonThemeResources["ButtonForegroundDisabled"] = Brush(120, 120, 120);
        close.Resources.ThemeDictionaries["Default"] = buttonThemeResources;
        close.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
    }

    /// <summary>
    /// Returns one string per check produced by Verify. If no close button is found it stops after
    /// the first check, because the rest need the button. It throws unless Merge is selected with
    /// no result and no active operation.
    /// </summary>
    internal string[] AuditMergeCloseButton()
    {
        if (selected?.Id != "merge" || resultPath is not null || active is not null) throw new InvalidOperationException("Close-button audit requires loaded idle Merge before result.");
        // Forces a layout pass so ActualHeight reflects the current layout before the hit-target
        // check reads it.
        root.UpdateLayout();
        var checks = new List<string>();
        // Buttons are matched by automation name, so any other button under body with the same
        // name would break the count of one.
        var buttons = Descendants(body).OfType<Button>().Where(b => AutomationProperties.GetName(b) == "Tutup dokumen").ToArray();
        Verify(buttons.Length == 1, "exactly one loaded Merge close action; no footer duplicate", ref checks);
        var close = buttons.SingleOrDefault();
        if (close is null) return checks.ToArray();
        // The first Border child of the workspace is taken as the Dokumen card.
        var card = toolWorkspace.Children.OfType<Border>().FirstOrDefault();
        Verify(card is not null && Descendants(card).Contains(close), "close action belongs to Dokumen card", ref checks);
        var header = close.Parent as Grid;
        Verify(header is not null && Grid.GetColumn(close) == 1 && header.Children.OfType<TextBlock>().Any(t => t.Text == "Dokumen"), "close aligned right of document title", ref checks);
        var label = close.Content as TextBlock;
        Verify(label is not null && label.Text == "×  Tutup dokumen" && label.TextWrapping == TextWrapping.Wrap, "icon plus wrapped close label", ref checks);
        Verify(close.MinHeight >= 44 && close.ActualHeight >= 44 && close.MinWidth >= 44, "native minimum hit target 44 DIP", ref checks);
        Verify(close.CornerRadius.TopLeft == 8 && close.UseSystemFocusVisuals && close.IsTabStop, "rounded style and native keyboard focus visuals", ref checks);
        Verify(close.Resources.ThemeDictionaries.ContainsKey("HighContrast"), "high contrast native theme fallback available", ref checks);
        Verify(editable.Contains(close) && close.IsEnabled, "close uses existing editable busy gate", ref checks);
        // Runs last because a successful call moves keyboard focus to the button.
        Verify(close.Focus(FocusState.Keyboard), "close keyboard focus reachable", ref checks);
        return checks.ToArray();
    }

    /// <summary>
    /// Every choice closes the dialog through Hide(), which resolves ShowAsync with
    /// ContentDialogResult.None. The choice the user made is recorded on the view before Hide.
    /// </summary>
    Task<ContentDialogResult> ShowMergeCloseConfirmationAsync(bool organizer = false) =>
        BuildMergeCloseConfirmation(organizer).Dialog.ShowAsync().AsTask();

    /// <summary>
    /// Builds the dialog but does not show it. The returned view exposes the dialog and its three
    /// buttons, and its Result is reset to None on each opening.
    /// </summary>
    MergeCloseDialogView BuildMergeCloseConfirmation(bool organizer = false)
    {
        // In high contrast the palette comes from system colors: the save and discard accents use
        // the system foreground and the fills use the system background. The fixed RGB brushes
        // apply only outside high contrast.
        var highContrast = new AccessibilitySettings().HighContrast;
        var uiSettings = new UISettings();
        var foreground = highContrast ? new SolidColorBrush(uiSettings.GetColorValue(UIColorType.Foreground)) : Brush(15, 35, 72);
        var dialogBackground = highContrast ? new SolidColorBrush(uiSettings.GetColorValue(UIColorType.Background)) : Brush(255, 255, 255);
        var saveBackground = highContrast ? foreground : Brush(0, 89, 190);
        var discardBackground = highContrast ? foreground : Brush(133, 17, 34);
        // DefaultButton None means Enter triggers no built-in dialog button, since the choices
        // live in the content. The theme is pinned to Light to match the fixed light brushes.
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            RequestedTheme = ElementTheme.Light,
            DefaultButton = ContentDialogButton.None,
        };
        AutomationProperties.SetName(dialog, "Tutup dokumen?");
        dialog.Resources["ContentDialogBackground"] = dialogBackground;
        dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(14);
        var content = new StackPanel { Spacing = 16 };
        // The scope holds state shared by the click and key handlers. Its button, scroll and view
        // fields are filled in further down, because those objects are created after it.
        var scope = new MergeCloseDialogScope { owner = this, organizer = organizer, foreground = foreground, content = content, dialog = dialog };
        // Texts and the two choice cards come from the dialog's scope (MainWindow.PackageInstallAndMergeCloseScope.cs), in its foreground.
        TextBlock Text(string value, double size, bool emphasis = false) => scope.Text(value, size, emphasis);
        Button Choice(string name, string label, string detail, string glyph, SolidColorBrush color, SolidColorBrush fill) => scope.Card(name, label, detail, glyph, color, fill);
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var messages = new StackPanel { Spacing = 10 };
        messages.Children.Add(Text("Tutup dokumen?", 28, emphasis: true));
        messages.Children.Add(Text(organizer ? "Susunan halaman belum disimpan." : "Hasil gabungan belum disimpan.", 19, emphasis: true));
        messages.Children.Add(Text("Proses dan simpan hasil sebelum menutup, atau tutup tanpa menyimpan.", 15, emphasis: false));
        header.Children.Add(messages);
        // Organizer mode changes the second headline, the image and the save card's detail text
        // here, and also the key handling below.
        var dialogImage = organizer ? OrganizerBiblo(88) : MergeBiblo(88);
        dialogImage.VerticalAlignment = VerticalAlignment.Top;
        // The Raw accessibility view hides this decorative image from screen readers.
        AutomationProperties.SetAccessibilityView(dialogImage, AccessibilityView.Raw);
        Grid.SetColumn(dialogImage, 1);
        header.Children.Add(dialogImage);
        content.Children.Add(header);
        var save = Choice("MergeCloseSave", "Proses dan simpan", organizer ? "Simpan susunan sebagai PDF baru." : "Gabungkan PDF, lalu simpan hasilnya.", "\uE74E", saveBackground, highContrast ? dialogBackground : Brush(234, 244, 255));
        var discard = Choice("MergeCloseDiscard", "Tutup tanpa menyimpan", "Tutup dokumen tanpa menyimpan perubahan.", "\uE8BB", discardBackground, highContrast ? dialogBackground : Brush(255, 238, 241));
        // Two equal star columns split the width between save in column 0 and discard in column 1,
        // both in row 0.
        var optionsGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        optionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        optionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        optionsGrid.Children.Add(save);
        Grid.SetColumn(discard, 1);
        optionsGrid.Children.Add(discard);
        content.Children.Add(optionsGrid);
        content.Children.Add(new Border
        {
            Background = highContrast ? dialogBackground : Brush(234, 244, 255),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = Text("File asli dan hasil yang sudah disimpan tetap tersedia.", 14),
        });
        // The return button uses the save accent as its fill and the dialog background as its text
        // color, which in high contrast inverts the system colors.
        var back = new Button
        {
            Name = "MergeCloseReturn",
            MinHeight = 48,
            MinWidth = 44,
            Background = saveBackground,
            Foreground = dialogBackground,
            BorderBrush = saveBackground,
            CornerRadius = new CornerRadius(8),
            Content = new TextBlock { Text = "Kembali mengedit", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 16, FontWeight = FontWeights.SemiBold },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            TabIndex = 0,
        };
        AutomationProperties.SetName(back, "Kembali mengedit");
        // Tab order starts at the return button even though it comes last in the layout, then goes
        // to save, then to discard.
        save.TabIndex = 1;
        discard.TabIndex = 2;
        content.Children.Add(back);
        // Disabling horizontal scrolling keeps the content to the dialog width so the wrapped
        // texts reflow, while tall content scrolls vertically.
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.Content = scroll;
        var view = new MergeCloseDialogView { Dialog = dialog, Save = save, Discard = discard, Return = back };
        // Shared with the scope's key handlers, and cleared on every opening.
        var heldReturnKeys = new HashSet<Windows.System.VirtualKey>();
        scope.save = save; scope.discard = discard; scope.back = back; scope.scroll = scroll; scope.view = view; scope.heldReturnKeys = heldReturnKeys;
        // Each button records its result on the view, then hides the dialog.
        save.Click += scope.SaveClick;
        discard.Click += scope.CloseClick;
        back.Click += scope.CancelClick;
        // Merge mode only: Down is consumed when focus can step forward and then back, which
        // leaves focus where it started. If the forward step fails, the backward step is not
        // attempted and Down keeps its default handling.
        if (!organizer) dialog.PreviewKeyDown += (sender, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Down
                && sender is ContentDialog current
                && Microsoft.UI.Xaml.Input.FocusManager.TryMoveFocus(Microsoft.UI.Xaml.Input.FocusNavigationDirection.Next)
                && Microsoft.UI.Xaml.Input.FocusManager.TryMoveFocus(Microsoft.UI.Xaml.Input.FocusNavigationDirection.Previous))
                e.Handled = true;
        };
        else
        {
            // handledEventsToo lets the scope see key presses and releases even after a child
            // control has handled them, so the held-key tracking sees both halves.
            dialog.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(scope.HeldKeyDown), handledEventsToo: true);
            dialog.AddHandler(UIElement.PreviewKeyUpEvent, new KeyEventHandler(scope.HeldKeyUp), handledEventsToo: true);
            // Exposes the same handlers on the view so callers can forward key events to them.
            view.OrganizerKeyDown = scope.HoldReturn;
            view.OrganizerKeyUp = scope.ReleaseReturn;
        }
        dialog.Opened += scope.DialogOpened;
        dialog.Closed += scope.DialogClosed;
        // Resets the per-opening state so a dialog shown again starts with no result, no pending
        // close or return, no held keys and the base sizes.
        dialog.Opened += (_, _) =>
        {
            scope.closing = false;
            scope.returnRequested = false;
            view.Result = ContentDialogResult.None;
            heldReturnKeys.Clear();
            back.MinHeight = 48;
            back.Height = double.NaN;
            dialog.Resources["ContentDialogButtonHeight"] = 0.0;
            dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(14);
            // Half-open range check on the image's laid-out height. At 88 DIP, the size requested
            // above, the check fails and the base values stand. A height such as 180 raises the
            // dialog minimum to 360 and the return button to 72, and sets the button height to 40
            // and the corner radius to 8.
            if (dialogImage.ActualHeight >= 176 && dialogImage.ActualHeight < 192)
            {
                dialog.MinHeight = 360;
                back.MinHeight = 72;
                back.Height = double.NaN;
                dialog.Resources["ContentDialogButtonHeight"] = 40.0;
                dialog.Resources["ContentDialogCornerRadius"] = new CornerRadius(8);
            }
        };
        return view;
    }
}
