/*
 * Holds the per-control state objects that MainWindow's UI wiring and audit runs use. Each object
 * keeps a back-reference to the window and exposes handlers that close over that state.
 * BuildOutputLocation builds a LocationCard that mirrors location.Text through a property-changed
 * callback and removes the callback when the card unloads. TileActions shows a tile's buttons
 * while the pointer is over the tile or focus is inside it. AuditRun and SnapshotAuditScope write
 * PASS/FAIL lines to audit.txt and save PNG renders of the root into an output folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.UI.ViewManagement;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Recognises the busy message by exact, case-sensitive equality, so any change to the wording
    /// here or where the message is set stops the match.
    /// </summary>
    private sealed class BusyStatusCheck
    {
        public bool closeSave;
        public MergeProcessingAuditScope scope;
        public System.Func<TextBlock, bool> match;
        public BusyStatusCheck()
        {
        }

        /// <summary>
        /// scope is only read when closeSave is false, and the count comes from scope.window.files
        /// at call time; with 3 files the expected text is "Memproses 3 PDF di perangkat Anda.
        /// Persentase proses belum tersedia.".
        /// </summary>
        internal bool IsBusyText(TextBlock t)=> t.Text == (closeSave ? "Memproses dan menyimpan hasil di perangkat ini." : $"Memproses {scope.window.files.Count} PDF di perangkat Anda. Persentase proses belum tersedia.");
    }
    private sealed class AuditRun
    {
        public System.Collections.Generic.List<string> report;
        public string output;
        public MainWindow window;
        public AuditRun()
        {
        }

        /// <summary>
        /// The whole report is rewritten on every check, so audit.txt already holds the FAIL line
        /// when the exception stops the caller's sequence.
        /// </summary>
        internal void Check(bool ok,string label)
        {
            report.Add((ok?"PASS ":"FAIL ")+label);
            File.WriteAllLines(Path.Combine(output,"audit.txt"),report);
            if(!ok)throw new InvalidOperationException(label);
        }

        /// <summary>
        /// Runs two layout passes 200 ms apart, which gives queued UI work time to finish before a
        /// render.
        /// </summary>
        internal async System.Threading.Tasks.Task SettleLayoutAsync()
        {
            window.root.UpdateLayout();
            await System.Threading.Tasks.Task.Delay(200);
            window.root.UpdateLayout();
        }
        /// <summary>
        /// Renders the window root into output/name.png and replaces any earlier file;
        /// GetFolderFromPathAsync requires the output folder to already exist.
        /// </summary>
        internal async System.Threading.Tasks.Task Snap(string name)
        {
            await SettleLayoutAsync();
            RenderTargetBitmap b=new();
            await b.RenderAsync(window.root);
            StorageFolder folder=await StorageFolder.GetFolderFromPathAsync(output);
            StorageFile file=await folder.CreateFileAsync(name+".png",CreationCollisionOption.ReplaceExisting);
            using IRandomAccessStream stream=await file.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder enc=await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId,stream);
            // Uses the render's pixel size, not its logical size, so the PNG matches the scaled
            // output; the BGRA8 premultiplied format matches what GetPixelsAsync returns.
            uint w=(uint)b.PixelWidth,h=(uint)b.PixelHeight;
            IBuffer px=await b.GetPixelsAsync();
            enc.SetPixelData(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,w,h,96,96,px.ToArray());
            await enc.FlushAsync();
        }
    }
    private sealed class TileActions
    {
        public StackPanel actions;
        public System.Func<bool> canAct;
        public System.Action rotate;
        public System.Action@remove;
        public System.Func<System.Threading.Tasks.Task> preview;
        public StackPanel tile;
        public bool pointerInside;
        public MainWindow window;
        public TileActions()
        {
        }

        /// <summary>
        /// Each button has at least a 44x44 target, and its name serves as both automation name and
        /// tooltip because the visible content is only a glyph.
        /// </summary>
        internal Button AddButton(string glyph,string name)
        {
            var button=new Button{Content=glyph,Width=44,Height=44,MinWidth=44,MinHeight=44};
            button.Padding=new(4);
            AutomationProperties.SetName(button,name);
            ToolTipService.SetToolTip(button,name);
            actions.Children.Add(button);
            return button;
        }

        /// <summary>
        /// canAct is checked at click time, so a button that is still visible cannot act once the
        /// tile's state forbids it.
        /// </summary>
        internal void OnRotateClick(object a,RoutedEventArgs b)
        {
            if(canAct())rotate();
        }
        internal void OnRemoveClick(object a,RoutedEventArgs b)
        {
            if(canAct())@remove();
        }

        internal async void OnPreviewClick(object@_,RoutedEventArgs a)
        {
            if(canAct())await preview();
        }
        /// <summary>
        /// Walks up from the focused element through visual parents, so focus on the tile or any of
        /// its descendants counts; a tile with no XamlRoot is not in a tree and never counts as
        /// focused.
        /// </summary>
        internal bool HasFocus()
        {
            if(tile.XamlRoot==null)return false;
            for(var p=FocusManager.GetFocusedElement(tile.XamlRoot) as DependencyObject;p!=null;p=VisualTreeHelper.GetParent(p))
                if(ReferenceEquals(p,tile))return true;
            return false;
        }

        /// <summary>
        /// Hides the buttons with opacity and hit testing instead of collapsing them, so the tile
        /// keeps its size when they appear.
        /// </summary>
        internal void UpdateVisibility()
        {
            bool visible=pointerInside||HasFocus();
            actions.Opacity=visible?1:0;
            actions.IsHitTestVisible=visible;
        }
        internal void OnPointerEntered(object a,PointerRoutedEventArgs b) { pointerInside=true; UpdateVisibility(); }
        internal void OnPointerExited(object a,PointerRoutedEventArgs b) { pointerInside=false; UpdateVisibility(); }
        internal void OnGotFocus(object a,RoutedEventArgs b)=> UpdateVisibility();
        /// <summary>
        /// Focus has not moved yet when LosingFocus fires, so the check is queued to run once the
        /// new element holds focus.
        /// </summary>
        internal void OnLosingFocus(object a,RoutedEventArgs b)=> window.DispatcherQueue.TryEnqueue(UpdateVisibility);
    }

    /// <summary>
    /// The output-folder card under a tool's options: the chosen folder's name and full path. It
    /// follows location.Text, which every folder change sets, and a click picks another folder,
    /// then runs picked (merge rechecks its readiness there).
    /// </summary>
    private Border BuildOutputLocation(Action? picked = null)
    {
        var state = new LocationCard { window = this, picked = picked, name = HistoryText("", 14, true), path = HistoryText("", 12, muted: true) };
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(state.name); text.Children.Add(state.path);
        var pick = new Button { Content = text, MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        pick.Click += (_, _) => state.PickFolder();
        state.card = new Border { Child = pick };
        // The token lets OnUnloaded remove this callback; if it stayed, location would keep
        // updating a card that is no longer shown.
        state.token = location.RegisterPropertyChangedCallback(TextBlock.TextProperty, state.OnTextChanged);
        state.card.Unloaded += state.OnUnloaded;
        // The callback only fires on later changes, so the card is filled once here.
        state.Update();
        return state.card;
    }

    private sealed class LocationCard
    {
        public TextBlock name;
        public MainWindow window;
        public TextBlock path;
        public Border card;
        public long token;
        public Action? picked;
        public LocationCard()
        {
        }

        internal void Update()
        {
            // Trimming the trailing separator makes "C:\Out\" show "Out"; a drive root such as
            // "C:\" has no file name, so the next line falls back to the full path.
            name.Text = window.folder is null ? "Folder belum dipilih" : Path.GetFileName(Path.TrimEndingDirectorySeparator(window.folder));
            if(string.IsNullOrEmpty(name.Text))name.Text=window.folder;
            // Tooltip and automation name reuse this text, so screen readers hear the full path or
            // the prompt.
            path.Text=window.folder ?? "Pilih lokasi file hasil.";
            ToolTipService.SetToolTip(card,path.Text);
            AutomationProperties.SetName(card,"Lokasi penyimpanan: "+path.Text);
        }

        internal void OnTextChanged(DependencyObject a,DependencyProperty b)=>Update();
        internal void OnUnloaded(object a,RoutedEventArgs b)=>window.location.UnregisterPropertyChangedCallback(TextBlock.TextProperty, token);
        /// <summary>
        /// picked runs after PickFolderAsync returns whatever the outcome, so the callback must
        /// recheck the current folder itself.
        /// </summary>
        internal async void PickFolder()
        {
            await window.PickFolderAsync();
            picked?.Invoke();
        }
    }

    private sealed class ActionButtonText
    {
        public TextBlock action;
        public Button button;
        public MainWindow window;
        public ActionButtonText()
        {
        }

        internal void UpdateForeground()
        {
            // In high contrast the system highlight-text colour is used; otherwise the text is
            // white when the button is enabled and grey (113,123,139) when it is disabled.
            bool high=new AccessibilitySettings().HighContrast;
            action.Foreground=high?new SolidColorBrush(new UISettings().UIElementColor(UIElementType.HighlightText)):button.IsEnabled?Brush(255, 255, 255):Brush(113, 123, 139);
        }

        /// <summary>
        /// Any property change registered with this handler re-evaluates the colour, so a change of
        /// IsEnabled updates the text.
        /// </summary>
        internal void OnPropertyChanged(DependencyObject a,DependencyProperty b)=>UpdateForeground();
        internal async void OnClick(object@_,RoutedEventArgs a)=>await window.ExecuteAsync();
    }
    private sealed class StatusHint
    {
        public TextBlock text;
        public MainWindow window;
        public long token;
        public StatusHint()
        {
        }

        /// <summary>
        /// The hint is hidden while status starts with any of the three ready or prompt prefixes,
        /// compared ordinally, and shown for every other text, including an empty one.
        /// </summary>
        internal void Update()=>text.Visibility=window.status.Text.StartsWith("Tambahkan satu PDF lagi",StringComparison.Ordinal) || window.status.Text.StartsWith("Siap digabungkan",StringComparison.Ordinal) || window.status.Text.StartsWith("Pilih lokasi hasil",StringComparison.Ordinal) ?Visibility.Collapsed:Visibility.Visible;
        internal void OnTextChanged(DependencyObject a,DependencyProperty b)=>Update();
        internal void OnUnloaded(object a,RoutedEventArgs b)=>window.status.UnregisterPropertyChangedCallback(TextBlock.TextProperty, token);
    }
    private sealed partial class SnapshotAuditScope
    {
        /// <summary>
        /// Does the same as AuditRun's Check and Snap, with the layout settling written inline.
        /// </summary>
        public System.Collections.Generic.List<string> report;
        public string output;
        public MainWindow window;
        public SnapshotAuditScope()
        {
        }

        internal void Check(bool ok,string label)
        {
            // Rewrites audit.txt before throwing, so the failing label is saved even when the run
            // aborts.
            report.Add((ok?"PASS ":"FAIL ")+label);File.WriteAllLines(Path.Combine(output,"audit.txt"),report);if(!ok)throw new InvalidOperationException(label);
        }
        internal async System.Threading.Tasks.Task Snap(string name)
        {
            // Two layout passes 200 ms apart let pending UI updates finish before the root is
            // rendered.
            window.root.UpdateLayout();await Task.Delay(200);window.root.UpdateLayout();
            RenderTargetBitmap b=new();await b.RenderAsync(window.root);
            StorageFolder folder=await StorageFolder.GetFolderFromPathAsync(output);
            StorageFile file=await folder.CreateFileAsync(name+".png",CreationCollisionOption.ReplaceExisting);
            using IRandomAccessStream s=await file.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder enc=await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId,s);
            // The pixel dimensions come from the render so the encoder's size matches the buffer
            // it gets.
            uint w=(uint)b.PixelWidth,h=(uint)b.PixelHeight;IBuffer px=await b.GetPixelsAsync();
            enc.SetPixelData(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,w,h,96,96,px.ToArray());await enc.FlushAsync();
        }
    }
}
