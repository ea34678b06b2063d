/*
 * Drives the PDF reader's page rendering as the user scrolls and zooms, and builds the landing
 * page shown while no document is open. Every viewport change restarts a debounce timer, and a
 * finished zoom gesture is re-rendered only after the previous render task completes.
 * RefreshScroll works out which pages to render and starts RenderAsync with a new generation
 * number. UpdateLanding switches between the landing page and the reader chrome depending on
 * whether a document is loaded. RememberReaderOpen records each opened file in the owner's
 * saved-job list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using WinRT;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

sealed unsafe partial class MainWindow : Window
{
    sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Runs on every viewport change and restarts the settle timer. Removing ZoomRenderSettled
        /// before adding it keeps this path from attaching the handler twice.
        /// </summary>
        void OnReaderViewChanged(ScrollViewerViewChangedEventArgs e)
        {
            zoomControls.Sync(false);
            zoomRenderTimer.Stop(); zoomRenderTimer.Tick-=ZoomRenderSettled; zoomRenderTimer.Tick+=ZoomRenderSettled; zoomRenderTimer.Start();
            readerZoomIntermediate=e.IsIntermediate;
            // While zoom is being set in code, only the timer and intermediate flag are updated.
            if(settingZoom)return;
            // Fit mode ends once zoom drifts more than 0.5% from the fitted zoom, with a floor of
            // 0.0001; e.g. fittedZoom 1.2 gives tolerance 0.006, so zoom 1.21 clears fit.
            if(Math.Abs(viewport.ZoomFactor-fittedZoom)> Math.Max(0.0001,fittedZoom*0.005))fit=false;
            UpdatePageExtent(viewport.ZoomFactor);
            // During a pinch or drag whose zoom differs from the rendered zoom, rendering waits
            // for the timer instead of drawing pages at a passing zoom level.
            if(e.IsIntermediate && Math.Abs(renderedZoom-viewport.ZoomFactor)>0.000001)return;
            RefreshScroll();
        }
        /// <summary>
        /// Timer tick: keeps rescheduling while the gesture is still intermediate. Once zoom
        /// differs from the rendered zoom by at least 0.005, it forces a refresh, because the
        /// visible page range may be unchanged while bitmap resolution must change.
        /// </summary>
        void ZoomRenderSettled(object? sender,object e)
        {
            zoomRenderTimer.Stop();
            if(readerZoomIntermediate)zoomRenderTimer.Start();
            else if(Math.Abs(renderedZoom-viewport.ZoomFactor)>=0.005)
            {
                // A render still in flight is not overlapped; the check is retried on the next
                // tick.
                if(!Rendering.IsCompleted){zoomRenderTimer.Start();return;}
                renderedZoom=viewport.ZoomFactor;
                RefreshScroll(true);
            }
        }
        /// <summary>
        /// Chooses the pages to render from the scroll position and starts a render only when that
        /// choice changed or force is set.
        /// </summary>
        void RefreshScroll(bool force=false)
        {
            if(settingZoom || suspended || !Visible || document is null || pageSlots.Length==0)return;
            // Dividing by zoom turns the scaled offset into unscaled layout units for PageAt; e.g.
            // VerticalOffset 3000 at zoom 2 gives 1500.
            var top=viewport.VerticalOffset/viewport.ZoomFactor;
            var focus=PageAt(top); if(focus!=pageIndex) SelectPage(focus);
            // The range covers one extra page before the focused page and one after the page at
            // the viewport's bottom edge, clamped to valid slot indexes.
            var first=Math.Max(0,focus-1);
            var last=Math.Min(pageSlots.Length-1,PageAt(top+viewport.ActualHeight/viewport.ZoomFactor)+1);
            var range=(first,last,focus);
            // Tuple equality compares first, last and focus, so a scroll inside the same pages
            // starts no new render.
            if(!force && range==renderedRange)return;
            // Each request gets a freshly incremented generation number, and the task is kept in
            // Rendering so the settle timer can wait for it.
            renderedRange=range; Rendering=RenderAsync(first,last,++generation,false,()=>true);
        }
        /// <summary>
        /// Drops every page bitmap and cached overlay/search state.
        /// </summary>
        void ClearPageBitmaps()
        {
            // Setting renderedZoom to the current zoom keeps the settle timer from scheduling a
            // re-render of the discarded pages.
            zoomRenderTimer.Stop(); renderedZoom=viewport.ZoomFactor; readerZoomIntermediate=false;
            thumbnailDocument=null;thumbnailKey=null;overlayPages=null;overlayHits=null;searchMarkers=[];activeMarker=-1;
            foreach(var slot in pageSlots){slot.Image.Source=null;slot.RenderWidth=0;}
            // Setting renderedRange to (-1,-1,-1) matches no real range, so the next RefreshScroll
            // always renders.
            picture.Source=null;renderedRange=(-1,-1,-1);retainedRange=(-1,-1);
        }
        void BuildLanding(FrameworkElement header, FrameworkElement toolbar, FrameworkElement footer)
        {
            // In preview-only mode no landing is built, so landing stays null and UpdateLanding
            // returns at once.
            if(previewOnly)return;
            // These four elements are hidden by UpdateLanding while the landing page is shown.
            readerChrome=[header,toolbar,footer,workspace];

            var content=new StackPanel{Spacing=18,MaxWidth=1280,HorizontalAlignment=HorizontalAlignment.Stretch,Margin=ResponsiveLayout.PagePadding(990)};
            var title=new Grid();title.ColumnDefinitions.Add(new ColumnDefinition());title.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            var titles=new StackPanel{Spacing=6};
            titles.Children.Add(HistoryText("Pembaca PDF",30,true));
            titles.Children.Add(HistoryText("Buka dan baca dokumen PDF langsung di GARNOTIA.",16,muted:true));
            title.Children.Add(titles);
            var offline=new Border{Child=HistoryText("●  Offline",14),Padding=new Thickness(14,7,14,7),CornerRadius=new CornerRadius(18),
                BorderThickness=new Thickness(1),BorderBrush=Brush(73,168,108),Background=Brush(241,250,245),VerticalAlignment=VerticalAlignment.Top};
            Grid.SetColumn(offline,1);title.Children.Add(offline);
            ResponsiveLayout.Header(title,titles,offline,500);content.Children.Add(title);

            landingDefaultStatus.Visibility=Visibility.Collapsed;
            // Polite live setting makes screen readers announce status text changes without
            // interrupting.
            AutomationProperties.SetLiveSetting(landingDefaultStatus,AutomationLiveSetting.Polite);
            var defaultLayout=new Grid{ColumnSpacing=18};
            defaultLayout.ColumnDefinitions.Add(new ColumnDefinition());
            defaultLayout.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            var defaultText=new Grid{ColumnSpacing=14};
            defaultText.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            defaultText.ColumnDefinitions.Add(new ColumnDefinition());
            var defaultIcon=new Border{Child=HistoryIcon("file-text",34),Padding=new Thickness(14),CornerRadius=new CornerRadius(14),Background=Brush(231,241,255)};
            var defaultTitles=new StackPanel{Spacing=5};
            defaultTitles.Children.Add(defaultHeading);
            defaultTitles.Children.Add(defaultSubtitle);
            Grid.SetColumn(defaultTitles,1);defaultText.Children.Add(defaultIcon);defaultText.Children.Add(defaultTitles);
            var defaultAction=new StackPanel{Spacing=6};
            landingDefaultButton=HistoryButton("external-link","Atur sebagai default",true);
            landingDefaultButton.BorderBrush=Brush(8,102,232);landingDefaultButton.BorderThickness=new Thickness(1);
            landingDefaultButton.Foreground=Brush(8,102,232);landingDefaultButton.HorizontalAlignment=HorizontalAlignment.Right;
            landingDefaultButton.Click+=ConfigureDefaultPdfClick;
            defaultAction.Children.Add(landingDefaultButton);defaultAction.Children.Add(landingDefaultStatus);
            var defaultLayoutRef=defaultLayout;
            var defaultActionRef=defaultAction;
            // Starting at null guarantees the first SizeChanged applies one of the two layouts.
            bool? defaultCompact=null;
            // Switches the default-app card between wide (two columns) and compact (two rows) at
            // 720 px. The card is left alone until it sits inside its LandingCard Border, and it
            // is rebuilt only when the mode flips. It is collapsed while children and definitions
            // are rebuilt.
            defaultLayout.SizeChanged+=(_,e)=> {
                if(defaultLayoutRef.Parent is not Border)return;
                var compact=defaultLayoutRef.ActualWidth<720;
                if(defaultCompact==compact)return;
                defaultCompact=compact;
                defaultLayoutRef.Visibility=Visibility.Collapsed;
                defaultLayoutRef.ColumnDefinitions.Clear();defaultLayoutRef.RowDefinitions.Clear();
                // Detached before any rebuild so the wide branch can reattach it without stacking
                // handlers.
                defaultText.SizeChanged-=DefaultTextSized;
                defaultLayoutRef.Children.Remove(defaultText);
                defaultLayoutRef.Children.Remove(defaultActionRef);
                if(compact)
                {
                    defaultLayoutRef.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                    defaultLayoutRef.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                    Grid.SetRow(defaultText,0);Grid.SetColumn(defaultText,0);
                    Grid.SetRow(defaultActionRef,1);Grid.SetColumn(defaultActionRef,0);
                    // NaN restores automatic width, undoing the fixed widths DefaultTextSized set
                    // in wide mode.
                    defaultHeading.Width=double.NaN;defaultSubtitle.Width=double.NaN;
                }
                else
                {
                    defaultLayoutRef.ColumnDefinitions.Add(new ColumnDefinition());
                    defaultLayoutRef.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                    Grid.SetRow(defaultText,0);Grid.SetColumn(defaultText,0);
                    Grid.SetRow(defaultActionRef,0);Grid.SetColumn(defaultActionRef,1);
                    defaultText.SizeChanged+=DefaultTextSized;
                }
                defaultLayoutRef.Children.Add(defaultText);defaultLayoutRef.Children.Add(defaultActionRef);
                defaultLayoutRef.Visibility=Visibility.Visible;
            };
            // In wide mode, sizes the heading and subtitle from the space left beside the button.
            // E.g. layout 1000, action 200, spacing 18 gives width 782. With icon 62 and spacing
            // 14, the heading becomes max(200,706)=706 and the subtitle min(560,max(280,782))=560.
            void DefaultTextSized(object? s,SizeChangedEventArgs e)
            {
                if(defaultText.Parent is not Grid || defaultLayoutRef.ActualWidth<720)return;
                var width=Math.Max(0,defaultLayoutRef.ActualWidth-defaultAction.ActualWidth-defaultLayoutRef.ColumnSpacing);
                defaultHeading.Width=Math.Max(200,width-defaultIcon.ActualWidth-defaultText.ColumnSpacing);
                defaultSubtitle.Width=Math.Min(560,Math.Max(280,width));
            }
            content.Children.Add(LandingCard(defaultLayout,18));

            var open=new StackPanel{Spacing=12,HorizontalAlignment=HorizontalAlignment.Center};
            open.Children.Add(new Border{Child=HistoryIcon("file-text",48),Padding=new Thickness(16),CornerRadius=new CornerRadius(16),Background=Brush(231,241,255)});
            open.Children.Add(HistoryText("Buka PDF untuk mulai membaca",22,true));
            open.Children.Add(HistoryText("Seret file PDF ke sini atau pilih dari perangkat Anda.",14,muted:true));
            landingOpen=HistoryButton("folder","Buka PDF",true,true);
            landingOpen.MinWidth=170;landingOpen.MinHeight=46;
            landingOpen.Click+=PickClick;
            open.Children.Add(landingOpen);
            open.Children.Add(HistoryText("Ctrl + O   Buka file     |     Ctrl + V   Tempel file",13,muted:true));
            open.Children.Add(HistoryText("Dokumen tetap di perangkat Anda dan tidak diunggah.",12,muted:true));
            // Centers every element and its text in the open-file card.
            foreach(var child in open.Children.OfType<FrameworkElement>())
            {
                child.HorizontalAlignment=HorizontalAlignment.Center;
                if(child is TextBlock text)text.TextAlignment=TextAlignment.Center;
            }
            content.Children.Add(LandingCard(open,26));
            content.Children.Add(landingSessions);
            var recentHeader=new Grid();recentHeader.ColumnDefinitions.Add(new ColumnDefinition());recentHeader.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            recentHeader.Children.Add(HistoryText("Terakhir dibuka",22,true));
            // Hands navigation to the owner's history view.
            var all=HistoryButton("arrow-right","Lihat riwayat",true);all.Click+=(_,_)=>owner.ShowHistory();
            Grid.SetColumn(all,1);recentHeader.Children.Add(all);
            ResponsiveLayout.Header(recentHeader,(FrameworkElement)recentHeader.Children[0],all,500);
            content.Children.Add(recentHeader);
            content.Children.Add(LandingCard(recentLanding,0));

            landing=new ScrollViewer{Content=content,Background=Brush(244,248,253),HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            content.HorizontalAlignment=HorizontalAlignment.Center;
            // Caps content width to the viewport minus the horizontal margin, kept between 320 and
            // 1280, but never below ResponsiveLayout.PaneLeading's result; e.g. viewport 900 with
            // margins totalling 80 gives 820.
            landing.SizeChanged+=(_,_)=>content.MaxWidth=Math.Max(ResponsiveLayout.PaneLeading(landing,ResponsiveLayout.MinReadablePaneWidth),
                Math.Min(1280,Math.Max(320,landing.ViewportWidth-ResponsiveLayout.Horizontal(content.Margin))));
            Grid.SetRowSpan(landing,6);View.Children.Add(landing);
            // The recent list is reloaded each time the window is activated.
            owner.Activated+=(_,_)=>RefreshLandingRecent();
            // Queued at low priority so the default-app check runs after the landing has loaded.
            landing.Loaded+=(_,_)=>owner.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,RefreshLandingDefault);
        }
        static Border LandingCard(UIElement child,double padding)=>new()
        {
            Child=child,Padding=new Thickness(padding),CornerRadius=new CornerRadius(10),
            Background=Brush(255,255,255),BorderBrush=Brush(188,210,242),BorderThickness=new Thickness(1)
        };
        /// <summary>
        /// The landing is visible exactly when no document is open, and the reader chrome is shown
        /// only otherwise. The open button is disabled while busy.
        /// </summary>
        void UpdateLanding()
        {
            if(landing is null)return;
            var open=document is null;
            landing.Visibility=open?Visibility.Visible:Visibility.Collapsed;
            foreach(var child in readerChrome)child.Visibility=open?Visibility.Collapsed:Visibility.Visible;
            if(open){sessionPicker.Visibility=Visibility.Collapsed;RefreshLandingRecent();}
            landingOpen!.IsEnabled=!busy;
        }
        /// <summary>
        /// Each call increments defaultStatusGeneration and passes that value to the async check. A
        /// preset test status is applied synchronously instead.
        /// </summary>
        void RefreshLandingDefault()
        {
            var request=++defaultStatusGeneration;
            if(landingDefaultTestStatus is {} testStatus){ApplyLandingDefault(testStatus);return;}
            _=RefreshLandingDefaultAsync(request);
        }
        /// <summary>
        /// When the app is the default, the subtitle and button are hidden and the status is
        /// cleared. Otherwise the status shows the owner's action message if set, else a
        /// portable-mode, unverified or open-settings message in that order. The button stays
        /// disabled while the owner is configuring the default.
        /// </summary>
        void ApplyLandingDefault(PdfAssociation.DefaultStatus status)
        {
            var isDefault=status==PdfAssociation.DefaultStatus.Garnotia;
            defaultHeading.Text=isDefault?"GARNOTIA adalah pembuka PDF default Anda.":"Jadikan GARNOTIA pembuka PDF utama";
            defaultSubtitle.Visibility=isDefault?Visibility.Collapsed:Visibility.Visible;
            landingDefaultButton!.Visibility=isDefault?Visibility.Collapsed:Visibility.Visible;
            landingDefaultButton!.IsEnabled=!owner.configuringPdfDefault;
            landingDefaultStatus.Text=isDefault?"":(owner.pdfDefaultActionMessage??(PortableProfile.IsPortable?"Mode portable: pilih aplikasi terpasang melalui Pengaturan Windows.":status==PdfAssociation.DefaultStatus.Unknown?"Status default belum dapat diverifikasi. Membuka Pengaturan Windows.":"Membuka Pengaturan Windows"));
        }
        /// <summary>
        /// Reopening a file moves it to the front instead of adding a duplicate: earlier reader
        /// entries with that single path are removed, compared case-insensitively. The list is then
        /// trimmed to the 200 newest entries and saved.
        /// </summary>
        void RememberReaderOpen(string input,uint pages)
        {
            owner.savedJobs.RemoveAll(j=>j.Tool=="reader"&&j.Paths.Length==1&&j.Paths[0].Equals(input,StringComparison.OrdinalIgnoreCase));
            owner.savedJobs.Insert(0,new SavedJob(Guid.NewGuid(),DateTimeOffset.Now,"reader",new[]{input},$"{pages} halaman"));
            if(owner.savedJobs.Count>200)owner.savedJobs.RemoveRange(200,owner.savedJobs.Count-200);
            owner.SaveLibrary();
        }
    }
}
