// Older copy of PreviewZoomControls; the PreviewZoomControls in MainWindow.PreviewZoomAndPrintResultLayout.cs (over its closure ZoomViewport, MainWindow.PreviewZoomAndTileHover.cs) is the one built.
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Builds the card-size zoom toolbar over the given viewport and returns both in one panel.
    /// Handlers share the closure state below. Ctrl+wheel steps the zoom by ±0.15, and a horizontal
    /// wheel or a wheel without Ctrl is left to the viewport.
    /// </summary>
    StackPanel PreviewZoomControls(ScrollViewer viewport,Action reflow)
    {
        // resetting marks a reset in progress, manipulating marks a touch or touchpad gesture, and
        // resetRetries limits how often a reset repeats itself.
        var host=new StackPanel{Spacing=8};var resetting=false;var manipulating=false;var resetRetries=0;
        // During a gesture each ViewChanged restarts this timer, so settling runs 180 ms after the
        // last change.
        var settleTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(180)};
        // The item under the pointer and its measurement before the zoom, used once at settle
        // time.
        var gestureAnchor=(Item:(FrameworkElement?)null,Before:0d);
        ZoomController?controller=null;
        // Settles the workspace, consumes the anchor so it is applied only once, then shifts the
        // scroll by the item's ActualHeight times the controller's Scale minus the stored Before,
        // never below 0. A raster refresh follows at low priority.
        void CompleteSettle()
        {
            OrganizerWorkspace.Settle(reflow);
            var anchor=gestureAnchor;gestureAnchor=(null,0);
            if(anchor.Item?.XamlRoot is not null)
                viewport.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                    ()=>viewport.ChangeView(null,Math.Max(0,viewport.VerticalOffset+
                        (anchor.Item.ActualHeight*controller!.Scale-anchor.Before)),null,true));
            base.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,()=>_=RefreshVisiblePreviewRastersAsync(viewport));
        }
        // The card scale runs from 0.5 to 2 and starts from OrganizerWorkspace.Scale; the callback
        // keeps the item under the pointer in place while the scale changes.
        controller=new ZoomController(viewport,"Ukuran kartu",.5,2,()=>OrganizerWorkspace.Scale,scale=>{
            var beforeItem=PointerOn(viewport.Content as FrameworkElement);
            // The item's distance from the top of the visible area before the resize.
            var before=beforeItem.Top-viewport.VerticalOffset;
            var anchored=(beforeItem.Item,beforeItem.Top-before);
            // During a gesture the anchor is saved for CompleteSettle rather than applied now.
            if(manipulating)gestureAnchor=anchored;
            OrganizerWorkspace.Resize(scale);
            OnReaderScaleChanged();
            // Up to three layout-and-scroll passes run, because each scroll can move the layout
            // again; each pass puts the item back at its earlier distance from the top.
            for(int pass=0;pass<3;pass++){viewport.UpdateLayout();if(beforeItem.Item?.XamlRoot is not null)viewport.ChangeView(null,Math.Max(0,beforeItem.Item.TransformToVisual(viewport).TransformPoint(new Point()).Y-before),null,true);}
            // Outside a gesture the rasters refresh at once; during a gesture, settling does it.
            if(!manipulating)viewport.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                ()=>_=RefreshVisiblePreviewRastersAsync(viewport));
        },null,()=>manipulating);
        // Scrolls to the origin at zoom min(1, MaxZoomFactor) without animation. For the first six
        // calls it also repeats the jump 34 ms later; from the seventh call on, only the immediate
        // jump runs.
        void ResetView()
        {
            resetting=true;
            viewport.ChangeView(0,0,Math.Min(1,viewport.MaxZoomFactor),true);
            if(resetRetries++>=6)return;
            var queue=viewport.DispatcherQueue;
            // The delay's continuation runs off the UI thread, so the repeat is queued back onto
            // the viewport's dispatcher.
            _=Task.Delay(TimeSpan.FromMilliseconds(34)).ContinueWith(_=>queue.TryEnqueue(()=>viewport.ChangeView(0,0,Math.Min(1,viewport.MaxZoomFactor),true)));
        }
        // Unloading stops the timer and clears manipulating, so no settle fires for a viewport
        // that is gone.
        viewport.Loaded+=(_,_)=>ResetView();viewport.Unloaded+=(_,_)=>{settleTimer.Stop();manipulating=false;};
        viewport.ZoomMode=ZoomMode.Enabled;
        reflow();
        settleTimer.Tick+=(_,_)=>
        {
            settleTimer.Stop();
            CompleteSettle();
        };
        // A new gesture ends any reset, cancels organizer and reader drags, captures the anchor
        // and restarts the retry budget.
        viewport.DirectManipulationStarted+=(_,_)=>{resetting=false;manipulating=true;OrganizerWorkspace.BeginInteraction();gestureAnchor=PointerOn(viewport.Content as FrameworkElement);CancelOrganizerDrag();CancelReaderDrag();settleTimer.Stop();resetRetries=0;};
        // The end of a gesture settles at once instead of waiting for the timer.
        viewport.DirectManipulationCompleted+=(_,_)=>{manipulating=false;settleTimer.Stop();CompleteSettle();};
        // During a gesture only the timer restarts; otherwise the workspace follows the viewport.
        // Final views re-queue a pending reset, or else copy the stored zoom into the controller
        // when the two differ by more than 0.001.
        viewport.ViewChanged+=(_,e)=>{if(manipulating){settleTimer.Stop();settleTimer.Start();}else OrganizerWorkspace.RefreshToViewport();if(e.IsIntermediate)return;if(resetting){base.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,ResetView);return;}var view=StoredView();if(Math.Abs(view.Zoom-controller.ContentZoom)>.001)controller.ContentZoom=view.Zoom;if(!manipulating)_=RefreshVisiblePreviewRastersAsync(viewport);};
        ((UIElement)viewport.Content).AddHandler(UIElement.PointerWheelChangedEvent,new PointerEventHandler((_,e)=>{var p=e.GetCurrentPoint(viewport);if(p.Properties.IsHorizontalMouseWheel||!p.Properties.IsControlPressed)return;controller.Step(p.Properties.MouseWheelDelta>0?.15:-.15);e.Handled=true;}),false);
        // The toolbar sits above the viewport.
        host.Children.Add(controller.Toolbar);host.Children.Add(viewport);return host;
    }
}
