/*
 * Adds a zoom controller to the main window that ties a ScrollViewer to a toolbar with minus and
 * plus buttons, an editable percent box, and a reset button or fit menu, all driving
 * caller-supplied read and apply delegates. Buttons, typed percentages, Ctrl key shortcuts and
 * routed commands all end in Command or Submit, which apply a scale clamped to the range, resync
 * the toolbar, and restart a debounce timer. When that timer fires and scrolling and zooming have
 * settled, the visible preview rasters are re-rendered. A static weak table maps each viewport and
 * toolbar to its controller, and a weak reference to the last activated controller lets Route find
 * a target when focus is outside every registered one.
 */
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial record FolderPreference;
    private sealed class ZoomController
    {
        /// <summary>
        /// Set by Activate. Being a weak reference, it does not keep a discarded controller alive,
        /// and Route uses it only while its viewport is loaded and visible.
        /// </summary>
        private static WeakReference<ZoomController>? last;
        /// <summary>
        /// Both the viewport and the toolbar are keys here, so Route can walk up from any focused
        /// descendant. ConditionalWeakTable.Add throws on a duplicate key, so each viewport or
        /// toolbar can belong to one controller only.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, ZoomController> targets = new();
        private static readonly string[] presets = { "25%", "50%", "75%", "100%", "125%", "150%", "200%", "300%", "400%", "500%" };
        private readonly ScrollViewer viewport;
        private readonly Func<double> read; private readonly Action<double> apply; private readonly Func<bool> ready;
        /// <summary>
        /// While syncing is true, SelectionChanged ignores the selection changes that Sync makes
        /// itself. The two native flags record an active pan or pinch so that raster refresh is put
        /// off until it ends.
        /// </summary>
        private readonly double minimum, maximum; private bool syncing, nativeIntermediate, nativeManipulating;
        internal StackPanel Toolbar { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        internal ComboBox Percent { get; } = new() { IsEditable = true, Width = 94, MinHeight = 36 };
        private readonly Button minus = HistoryButton("minus", "Perkecil tampilan"), plus = HistoryButton("plus", "Perbesar tampilan");
        /// <summary>
        /// rasterTimer debounces preview re-rendering after zoom or scroll changes. percentTimer
        /// forces one more text sync shortly after an edit is submitted or cancelled.
        /// </summary>
        private readonly DispatcherTimer rasterTimer = new() { Interval = TimeSpan.FromMilliseconds(180) }, percentTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        internal ZoomController(ScrollViewer viewport, string caption, double minimum, double maximum, Func<double> read, Action<double> apply, Action<bool>? fit = null, Func<bool>? ready = null)
        {
            // When no ready delegate is given, the controller is always treated as available.
            this.viewport = viewport; this.minimum = minimum; this.maximum = maximum; this.read = read; this.apply = apply; this.ready = ready ?? (() => true);
            minus.MinWidth = plus.MinWidth = minus.MinHeight = plus.MinHeight = 36;
            Toolbar.Children.Add(HistoryText(caption, 12)); Toolbar.Children.Add(minus);
            AutomationProperties.SetName(minus, caption == "Zoom" ? "Perkecil PDF" : "Perkecil kartu"); AutomationProperties.SetName(plus, caption == "Zoom" ? "Perbesar PDF" : "Perbesar kartu");
            // Only presets inside the range are offered; for example, a range of 0.5 to 2 leaves
            // 50% through 200%.
            Percent.ItemsSource = presets.Where(s => TryPercent(s, minimum, maximum, out _)).ToArray(); AutomationProperties.SetName(Percent, caption + " dalam persen");
            ToolTipService.SetToolTip(Percent, $"{minimum * 100:0}–{maximum * 100:0}% · Enter untuk terapkan · Escape untuk batalkan");
            Toolbar.Children.Add(Percent); Toolbar.Children.Add(plus);
            minus.Click += (_, _) => Command(-1); plus.Click += (_, _) => Command(1);
            // The sync is queued on the dispatcher so it runs after the ComboBox has finished its
            // own selection update, then rewrites the text in the normalized format.
            Percent.SelectionChanged += (_, _) => { if (!syncing && Percent.SelectedItem is string selected) { Submit(selected); Percent.DispatcherQueue.TryEnqueue(() => Sync(true)); } };
            // Marks the event handled so the ComboBox's default handling of the typed text does
            // not run.
            Percent.TextSubmitted += (_, e) => { e.Handled = true; Submit(e.Text); RestorePercent(); };
            // The handler is registered for handled events too, so Escape still restores the text
            // even if the ComboBox has already consumed the key.
            Percent.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) => { if (e.Key == VirtualKey.Escape) { e.Handled = true; RestorePercent(); } }), true);
            Percent.LostFocus += (_, _) => Sync(true); Percent.Loaded += (_, _) => RestorePercent(); percentTimer.Tick += (_, _) => { percentTimer.Stop(); Sync(true); }; Percent.Unloaded += (_, _) => percentTimer.Stop();
            if (fit is null)
            {
                var reset = new Button { Content = "Reset", MinHeight = 36 }; AutomationProperties.SetName(reset, "Reset ukuran kartu ke 100 persen"); reset.Click += (_, _) => Command(0); Toolbar.Children.Add(reset);
            }
            else
            {
                var fitting = new Button { Content = "Sesuaikan", MinHeight = 36 };
                AutomationProperties.SetName(fitting, "Pilihan sesuaikan halaman atau lebar");
                var menu = new MenuFlyout();
                foreach (var width in new[] { false, true })
                {
                    var item = new MenuFlyoutItem { Text = width ? "Sesuaikan lebar" : "Sesuaikan halaman" };
                    // The false entry fits the page and the true entry fits the width. The
                    // button's tooltip then shows the last option chosen.
                    item.Click += (_, _) => { if (!this.ready()) return; Activate(); fit(width); ToolTipService.SetToolTip(fitting, item.Text); };
                    menu.Items.Add(item);
                }
                fitting.Flyout = menu; Toolbar.Children.Add(fitting);
            }
            targets.Add(this.viewport, this); targets.Add(Toolbar, this);
            this.viewport.PointerPressed += (_, _) => Activate(); this.viewport.GotFocus += (_, _) => Activate(); Toolbar.GotFocus += (_, _) => Activate(); Toolbar.PointerPressed += (_, _) => Activate();
            // The text sync here is forced, so the displayed percentage follows pinch and scroll
            // zoom even while the percent box has focus.
            this.viewport.ViewChanged += (_, _) => Sync(true);
            rasterTimer.Tick += async (_, _) =>
            {
                // The scale is read before rendering. During a pan or an intermediate view change
                // the tick reschedules itself instead of rendering.
                rasterTimer.Stop(); double value = read(); if (nativeIntermediate || nativeManipulating) { rasterTimer.Start(); return; }
                try { await MainWindow.RefreshVisiblePreviewRastersAsync(this.viewport); } catch (Exception exception) { LocalDiagnostics.Record("preview-zoom-render", exception); }
                // If the scale changed while rendering was awaited, another pass is scheduled.
                if (this.viewport.IsLoaded && Math.Abs(value - read()) > .001) rasterTimer.Start();
            };
            this.viewport.DirectManipulationStarted += (_, _) => { nativeManipulating = true; rasterTimer.Stop(); };
            this.viewport.DirectManipulationCompleted += (_, _) => { nativeManipulating = false; rasterTimer.Start(); };
            // Each view change restarts the debounce, so rendering waits until 180 ms after the
            // last change.
            this.viewport.ViewChanged += (_, e) => { nativeIntermediate = e.IsIntermediate; rasterTimer.Stop(); rasterTimer.Start(); };
            this.viewport.Unloaded += (_, _) => { rasterTimer.Stop(); nativeIntermediate = nativeManipulating = false; };
            this.viewport.Loaded += (_, _) => { Activate(); Sync(true); };
            Toolbar.Loaded += (_, _) => Sync(true); this.viewport.KeyDown += KeyDown; Toolbar.KeyDown += KeyDown; Sync(true);
        }
        internal static bool TryPercent(string? text, double min, double max, out double scale)
        {
            // For example, " 150 % " becomes "150".
            scale = 0; string? raw = text?.Trim().TrimEnd('%').Trim();
            // Parsing falls back to the invariant culture when the current culture does not accept
            // the text.
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value) && !double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
            // "150" gives a scale of 1.5, which succeeds only if it lies within the range. Zero,
            // negative, infinite and NaN values are rejected.
            scale = value / 100; return double.IsFinite(scale) && scale > 0 && scale >= min && scale <= max;
        }
        /// <summary>
        /// Invalid input or an unavailable controller only sets an automation status with the
        /// accepted range. The text is resynced and the debounce restarted in every case.
        /// </summary>
        private void Submit(string text) { if (TryPercent(text, minimum, maximum, out var scale) && ready()) { Activate(); apply(scale); } else AutomationProperties.SetItemStatus(Percent, $"Masukkan {minimum * 100:0}–{maximum * 100:0} persen"); Sync(true); rasterTimer.Stop(); rasterTimer.Start(); }
        internal void Activate() => last = new(this);
        private void RestorePercent() { Percent.DispatcherQueue.TryEnqueue(() => Sync(true)); percentTimer.Stop(); percentTimer.Start(); }
        internal void Command(int direction)
        {
            if (!ready()) return; Activate();
            // Each step multiplies or divides by 1.15: from 1.0, plus gives 1.15, then 1.3225;
            // minus gives about 0.8696. A direction of 0 resets to 1, clamped into the range.
            apply(Math.Clamp(direction == 0 ? 1 : read() * (direction > 0 ? 1.15 : 1 / 1.15), minimum, maximum)); Sync(true);
            rasterTimer.Stop(); rasterTimer.Start();
        }
        internal void Sync(bool force = false)
        {
            double value = read(); bool available = ready();
            // Enables or disables every Control in the toolbar and in any StackPanel nested one
            // level down.
            foreach (var control in Toolbar.Children.OfType<Control>().Concat(Toolbar.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<Control>()))) control.IsEnabled = available;
            // The small tolerance keeps a button enabled only while the scale is measurably inside
            // the limit. An unforced sync leaves the text alone while focus is inside the percent
            // box, so typing is not overwritten. A scale of 1.3225 is shown as "132.25%".
            minus.IsEnabled = available && value > minimum + .0001; plus.IsEnabled = available && value < maximum - .0001; if (!force && Percent.XamlRoot is not null && FocusManager.GetFocusedElement(Percent.XamlRoot) is DependencyObject focus && IsWithin(focus, Percent)) return; string text = available ? $"{value * 100:0.##}%" : "—";
            // SelectedItem becomes the preset that matches exactly, or null when none does.
            syncing = true; Percent.SelectedItem = Percent.Items.Cast<string>().FirstOrDefault(item => item == text); Percent.Text = text; syncing = false;
        }
        internal static bool IsWithin(DependencyObject node, DependencyObject ancestor)
        {
            // The node itself counts as within the ancestor.
            for (DependencyObject? current = node; current is not null; current = VisualTreeHelper.GetParent(current)) if (current == ancestor) return true;
            return false;
        }
        private static bool Visible(DependencyObject node)
        {
            // One non-visible element anywhere up the visual tree makes the node count as hidden.
            for (DependencyObject? current = node; current is not null; current = VisualTreeHelper.GetParent(current)) if (current is UIElement element && element.Visibility != Visibility.Visible) return false;
            return true;
        }
        private void KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Shortcuts act only when the event is not yet handled, the source is not a text paste
            // target, and Ctrl is held down.
            if (e.Handled || IsTextPasteTarget(e.OriginalSource as DependencyObject) || (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == 0) return;
            // 2 is a sentinel meaning the key is not a zoom key.
            int direction = e.Key is VirtualKey.Add or (VirtualKey)187 ? 1 : e.Key is VirtualKey.Subtract or (VirtualKey)189 ? -1 : e.Key is VirtualKey.Number0 or VirtualKey.NumberPad0 ? 0 : 2;
            if (direction == 2) return; e.Handled = true; Command(direction);
        }
        internal static bool Route(DependencyObject? focus, int direction)
        {
            // When focus is in a text paste target, the command is reported as consumed and no
            // zoom happens.
            if (IsTextPasteTarget(focus)) return true;
            for (DependencyObject? current = focus; current is not null; current = VisualTreeHelper.GetParent(current))
                if (targets.TryGetValue(current, out var controller)) { controller.Command(direction); return true; }
            // Falls back to the last active controller when no controller is an ancestor of the
            // focused element.
            if (last?.TryGetTarget(out var value) == true && value.viewport.IsLoaded && Visible(value.viewport)) { value.Command(direction); return true; }
            return false;
        }
    }

    private async void ExecuteClicked(object _, RoutedEventArgs e) => await ExecuteAsync();

    private async void OpenResult(object _, RoutedEventArgs e)
    {
        // Without a result path there is nothing to open.
        if (resultPath is null) return;
        // A failure in either the file lookup or the launch is caught, and only the status text is
        // updated.
        try { var file = await StorageFile.GetFileFromPathAsync(resultPath); await Launcher.LaunchFileAsync(file); }
        catch { status.Text = "Tidak dapat membuka viewer. File hasil tetap tersimpan di folder pilihan Anda."; }
    }
}
