/*
 * Keeps the saved library of favorites and recent jobs on disk, builds zoomable preview panes,
 * sends print requests to the active view, lays out the print-result screen and switches to the
 * PDF reader. RememberResult puts a job at the head of savedJobs and calls SaveLibrary, which
 * writes a temporary file and moves it over LibraryPath. ZoomablePreview and OrganizerZoomHost put
 * a ScrollViewer under PreviewZoomControls, which connects a ZoomViewport to a ZoomController.
 * ArrangePrintResult puts a two-column result layout in place of a list and, on resize or load,
 * queues RefreshVisiblePreviewRastersAsync to re-render visible preview images within a shared
 * pixel budget.
 */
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
sealed partial class MainWindow:Window{
    void SaveLibrary()
    {
        // While libraryUnreadable is set, nothing is written, so the file at LibraryPath is left
        // as it is.
        if(libraryUnreadable)return;
        string? temp=null;
        try
        {
            // The temporary name gets a fresh GUID and sits next to the library file, so the later
            // move stays within one directory.
            Directory.CreateDirectory(Path.GetDirectoryName(LibraryPath)!);temp=LibraryPath+"."+Guid.NewGuid().ToString("N")+".tmp";
            // Only the first 200 saved jobs are written, under format number 1. The move
            // overwrites the library. Setting temp to null stops the finally block from deleting
            // the moved file, and a successful save clears any earlier notice.
            File.WriteAllText(temp,JsonSerializer.Serialize(new SavedLibrary(1,favorites.ToArray(),savedJobs.Take(200).ToArray())));File.Move(temp,LibraryPath,true);temp=null;libraryNotice="";
        }catch(Exception e){libraryNotice="Perubahan belum tersimpan di perangkat. Periksa ruang dan izin penyimpanan.";LocalDiagnostics.Record("library-save",e);}finally{if(temp!=null)try{File.Delete(temp);}catch(Exception){}}
    }
    void RememberResult(string[] paths,string detail)
    {
        // Newest jobs go first, and the list is cut back to 200 from the tail; at 203 entries the
        // last 3 are removed.
        savedJobs.Insert(0,new SavedJob(Guid.NewGuid(),DateTimeOffset.Now,selected?.Id??"",paths.ToArray(),detail));if(savedJobs.Count>200)savedJobs.RemoveRange(200,savedJobs.Count-200);
        SaveLibrary();
    }
    void BuildPersistentHistory()=>BuildHistoryGallery();
    static async Task RefreshVisiblePreviewRastersAsync(ScrollViewer viewport)
    {
        if(!viewport.IsLoaded||viewport.Content is not DependencyObject content)return;
        // The zoom factor is captured now so later renders can check it has not changed. Images
        // qualify only if they are loaded, have raster state, and their transformed bounds overlap
        // the viewport; at most 24 are taken.
        float scale=viewport.ZoomFactor;var images=Descendants(content).OfType<Image>().Where(i=>i.IsLoaded&&previewRasters.TryGetValue(i,out _))
            .Where(i=>{var p=i.TransformToVisual(viewport).TransformPoint(new Point());return p.Y+i.ActualHeight*viewport.ZoomFactor>=0&&p.Y<viewport.ActualHeight&&p.X+i.ActualWidth*viewport.ZoomFactor>=0&&p.X<viewport.ActualWidth;})
            .Take(24).ToArray();
        // A budget of 8,000,000 pixels is split evenly: 16 visible images get 500,000 each.
        const double pixels=8000000;double share=pixels/Math.Max(1,images.Length);
        foreach(var image in images){
            // Each await below can outlast the viewport or image, so both are checked again before
            // every render.
            if(!viewport.IsLoaded||!image.IsLoaded)return;var state=previewRasters.GetValue(image,_=>new PreviewRaster());
            // Height-to-width ratio comes from the bitmap's pixel size, or 1.414 when the source
            // is not a sized BitmapImage.
            var source=image.Source;double ratio=source is BitmapImage bitmap&&bitmap.PixelWidth>0?(double)bitmap.PixelHeight/bitmap.PixelWidth:1.414;
            // On-screen width times zoom times rasterization scale is clamped to 240–2400, then
            // capped so width×height stays within the share. With share 500,000 and ratio 1.414
            // the cap is about 594; a 300-wide image at zoom 1 and scale 1.5 gives 450, which is
            // kept.
            uint width=(uint)Math.Max(1,Math.Min(Math.Min(2400,Math.Max(240,image.ActualWidth*viewport.ZoomFactor*(image.XamlRoot?.RasterizationScale??1))),Math.Sqrt(share/Math.Max(.05,ratio))));
            // An image already rendering, or one whose raster is within 32 pixels of the target,
            // is skipped so small zoom steps cause no re-render.
            if(state.Refreshing||Math.Abs((double)state.Width-width)<32){continue;}state.Refreshing=true;
            // The callback lets the render see whether the viewport is still loaded and the zoom
            // still within .001 of the captured value; Refreshing is reset even if rendering
            // throws.
            try{await RenderPreviewAsync(state.Path,state.Page,image,Copy("",12),width,state.Password,()=>viewport.IsLoaded&&Math.Abs(scale-viewport.ZoomFactor)<.001);}finally{state.Refreshing=false;}
        }
    }
    event Action?PreviewScaleChanged;
    /// <summary>
    /// The sizes dictionary is shared with the PreviewSizer, which keeps per-element sizes between
    /// Apply calls.
    /// </summary>
    StackPanel ZoomablePreview(GridView grid){var sizes=new Dictionary<FrameworkElement,(double W,double H)>();var sizer=new PreviewSizer{sizes=sizes,owner=this,grid=grid};
        // The viewport takes the grid's height cap, or 650 when the grid has none; horizontal
        // scrolling is off so only vertical scrolling and zoom remain.
        var viewport=new ScrollViewer{Content=grid,MaxHeight=double.IsInfinity(grid.MaxHeight)?650:grid.MaxHeight,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalScrollMode=ScrollMode.Disabled};
        // The grid loses its height cap and its own vertical scrolling, leaving both to the outer
        // viewport.
        grid.MaxHeight=double.PositiveInfinity;ScrollViewer.SetVerticalScrollMode(grid,ScrollMode.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(grid,ScrollBarVisibility.Disabled);
        // After container changes, sizing is queued at low priority so it runs after the grid's
        // pending updates rather than once per container.
        grid.Loaded+=(_,_)=>sizer.Apply(grid);grid.ContainerContentChanging+=(_,_)=>base.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,()=>sizer.Apply(grid));
        return PreviewZoomControls(viewport,sizer.Refresh);
    }
    FrameworkElement OrganizerZoomHost()
    {
        // Built once and cached in organizerZoomHost. Its reflow cancels any drag in progress
        // before the cards are rearranged at the new scale.
        return organizerZoomHost??=PreviewZoomControls(pageGrid,()=>{CancelOrganizerDrag();ArrangeOrganizerCards(pageLayout,false);});
    }
    StackPanel PreviewZoomControls(ScrollViewer viewport,Action reflow)
    {
        // The pane's zoom state lives in a ZoomViewport: a pinch is folded into previewScale once
        // the view settles for 180 ms, and the toolbar, Ctrl+wheel and the percent box go through
        // SetScale. Card scale ranges from .5 to 2.
        var host=new StackPanel{Spacing=8};
        var zoom=new ZoomViewport{viewport=viewport,reflow=reflow,owner=this,settleTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(180)}};
        // The toolbar reads the scale through EffectiveScale, writes it through SetScale and is
        // enabled through CanZoom.
        var controller=new ZoomController(viewport,"Ukuran kartu",.5,2,zoom.EffectiveScale,zoom.SetScale,null,zoom.CanZoom);
        zoom.controller=controller;
        viewport.ZoomMode=ZoomMode.Enabled;
        viewport.Loaded+=zoom.OnLoaded;viewport.Unloaded+=zoom.OnUnloaded;
        zoom.settleTimer.Tick+=zoom.OnSettleTick;
        viewport.DirectManipulationStarted+=zoom.OnManipulationStarted;viewport.DirectManipulationCompleted+=zoom.OnManipulationCompleted;
        viewport.ViewChanged+=zoom.OnViewChanged;
        ((UIElement)viewport.Content).AddHandler(UIElement.PointerWheelChangedEvent,new PointerEventHandler(zoom.OnPointerWheelChanged),false);
        host.Children.Add(controller.Toolbar);host.Children.Add(viewport);return host;
    }
    async Task AuditEditorPrintRoutingAsync(string source,string directory,Action<bool,string> check)
    {
        ShowLiveEditor(true);await liveEditor!.AuditPrintRoutingAsync(source,directory,check);
    }
    /// <summary>
    /// Print notices go to auditPrintNotice when one is set, otherwise to the menu message dialog.
    /// </summary>
    Task PrintNoticeAsync(string title,string text)=>auditPrintNotice!=null?auditPrintNotice(title,text):MenuMessageAsync(title,text);
    async Task PrintActiveAsync()
    {
        // A visible live editor takes precedence and handles its own print export.
        if(liveEditor?.Visible==true){await liveEditor.PrintExportAsync();return;}
        // The reader prints only when visible, loaded, printable and backed by a path. Paths in
        // readerResults are labelled as saved process results, and the current reading page is
        // passed along.
        if(pdfReader?.Visible==true&&pdfReader.ReadingDocument!=null&&pdfReader.CanPrint&&pdfReader.ReaderSource is string path)await ShowPrintAsync(path,readerResults.Contains(path)?"Hasil proses tersimpan":"Dokumen pembaca",pdfReader.ReadingPage);
        else await MenuMessageAsync("Cetak","Buka PDF valid dan tunggu pemuatan selesai untuk mencetak.");
    }

    /// <summary>
    /// list must be a child of panel, because its index is reused for the insert; actions is
    /// required, and when fitViewport is set it must be a Panel, since its buttons are restyled.
    /// </summary>
    static Grid ArrangePrintResult(StackPanel panel,UIElement list,UIElement? actions,string path,string detail,bool fitViewport=false)
    {
        var index=panel.Children.IndexOf(list);panel.Children.Remove(list);panel.Children.Remove(actions!);
        var layout=new Grid{ColumnSpacing=24,RowSpacing=16};
        // The preview and info columns share the width 2:3.
        layout.ColumnDefinitions.Add(new(){Width=new(2,GridUnitType.Star)});
        layout.ColumnDefinitions.Add(new(){Width=new(3,GridUnitType.Star)});
        layout.RowDefinitions.Add(new(){Height=GridLength.Auto});
        layout.RowDefinitions.Add(new(){Height=GridLength.Auto});

        var bitmap=new Image{Stretch=Stretch.Uniform,MaxHeight=420,Margin=new(12),HorizontalAlignment=HorizontalAlignment.Center};
        var previewText=HistoryText("Halaman 1 · Memuat pratinjau…",12,false,true);previewText.HorizontalAlignment=HorizontalAlignment.Center;
        var preview=new StackPanel{Spacing=10,Padding=new(16),Children={HistoryText("Pratinjau hasil",14,true),bitmap,previewText}};
        UIElement viewportPreview=preview;
        // In fit mode the bitmap sits in a star row with no height cap, and the layout's first row
        // becomes star, so the preview fills the available height.
        if(fitViewport)
        {
            preview.Children.Clear();
            var viewportLayout=new Grid{Padding=new(12),RowSpacing=8};
            viewportLayout.RowDefinitions.Add(new(){Height=GridLength.Auto});
            viewportLayout.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
            viewportLayout.RowDefinitions.Add(new(){Height=GridLength.Auto});
            viewportLayout.Children.Add(HistoryText("Pratinjau hasil",13,true));
            bitmap.MaxHeight=double.PositiveInfinity;
            bitmap.Margin=new(4);Grid.SetRow(bitmap,1);viewportLayout.Children.Add(bitmap);
            Grid.SetRow(previewText,2);viewportLayout.Children.Add(previewText);
            viewportPreview=viewportLayout;
            layout.RowDefinitions[0].Height=new(1,GridUnitType.Star);
        }
        var well=new Border{Child=viewportPreview,Background=Brush(237,243,249),CornerRadius=new(8)};
        layout.Children.Add(well);
        var info=new StackPanel{Spacing=16};Grid.SetColumn(info,1);layout.Children.Add(info);
        info.Children.Add(HistoryText("FILE HASIL",12,false,true));
        var name=HistoryText(Path.GetFileName(path),20,true);name.TextWrapping=TextWrapping.Wrap;
        name.IsTextSelectionEnabled=true;info.Children.Add(name);
        var metadata=HistoryText(detail,14,false,true);
        info.Children.Add(metadata);
        info.Children.Add(new Border{Height=1,Background=Brush(220,229,241)});
        info.Children.Add(HistoryText("Lokasi penyimpanan",13,true));
        var folder=Path.GetDirectoryName(path)!;
        var place=HistoryText("▱  "+Path.GetFileName(folder),16);place.TextWrapping=TextWrapping.Wrap;ToolTipService.SetToolTip(place,folder);
        info.Children.Add(place);
        if(!fitViewport)info.Children.Add(HistoryText(detail,13,false,true));
        info.Children.Add(actions!);
        if(!fitViewport)info.Children.Add(new Border{Background=Brush(240,246,253),Padding=new(12),CornerRadius=new(8),
            Child=HistoryText("Cetak hasil membuka pengaturan printer.\nDokumen yang dicetak adalah file hasil di atas.",13,false,true)});
        if(fitViewport)
        {
            info.Spacing=20;info.VerticalAlignment=VerticalAlignment.Top;
            // Fit mode empties info and rebuilds it from the same name, place and actions
            // elements; metadata is no longer shown but still drives the chips.
            info.Children.Clear();
            var heading=new Grid{ColumnSpacing=14};
            heading.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
            heading.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
            var tag=new Border{Background=Brush(207,44,54),CornerRadius=new(5),Padding=new(7,10,7,10),VerticalAlignment=VerticalAlignment.Top,
                Child=new TextBlock{Text="PDF",FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Brush(255,255,255)}};
            heading.Children.Add(tag);
            var headingText=new StackPanel{Spacing=12};headingText.Children.Add(name);
            var chips=new ResponsiveWrapPanel{Spacing=8};
            void AddChip(string label,string? glyph=null)
            {
                var content=string.IsNullOrWhiteSpace(glyph)?(UIElement)new TextBlock{Text=label,FontSize=13}:new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,
                    Children={new FontIcon{Glyph=glyph,FontSize=15,VerticalAlignment=VerticalAlignment.Center},new TextBlock{Text=label,FontSize=13}}};
                chips.Children.Add(new Border{Background=Brush(237,243,249),CornerRadius=new(18),Padding=glyph is null?new(11,6,11,6):new(10,7,12,7),Child=content});
            }
            void RebuildChips()
            {
                // Metadata is split on '·' into trimmed, non-empty parts. For "A · B · C · D · E"
                // the chips are C, B with an icon, then E; parts 0 and 3 never appear as chips,
                // and with fewer than five parts a "Hasil baru" chip is added.
                chips.Children.Clear();var parts=metadata.Text.Split('·',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
                AddChip(parts.Length>2?parts[2]:path.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)?"PDF":"Hasil",path.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)?"\uEA90":"\uE8B9");
                if(parts.Length>1)AddChip(parts[1],"\uE8A5");
                if(parts.Length>4)for(int i=4;i<parts.Length;i++)AddChip(parts[i]);
                else AddChip("Hasil baru");
            }RebuildChips();
            DependencyPropertyChangedCallback resultMetadataChanged=(_,_)=>RebuildChips();
            // The chips are rebuilt each time the metadata text changes, so later updates to the
            // detail text reach the chip row.
            metadata.RegisterPropertyChangedCallback(TextBlock.TextProperty,resultMetadataChanged);
            headingText.Children.Add(chips);
            heading.Children.Add(headingText);
            Grid.SetColumn(headingText,1);info.Children.Add(heading);
            var locationCard=new StackPanel{Spacing=6};
            locationCard.Children.Add(HistoryText("Lokasi penyimpanan",13,false,true));locationCard.Children.Add(place);
            info.Children.Add(new Border{Child=locationCard,Background=Brush(247,250,253),BorderBrush=Brush(220,229,241),BorderThickness=new(1),
                CornerRadius=new(10),Padding=new(16)});
            info.Children.Add(actions);
            var privacy=HistoryText("✓  Tersimpan aman di perangkat ini",13,false,true);
            info.Children.Add(privacy);
            well.CornerRadius=new(12);
            // Long names are cut to two lines, and the tooltip still shows the full file name.
            name.MaxLines=2;name.TextTrimming=TextTrimming.CharacterEllipsis;ToolTipService.SetToolTip(name,Path.GetFileName(path));
            metadata.MaxLines=2;metadata.TextTrimming=TextTrimming.CharacterEllipsis;
            place.MaxLines=1;place.TextTrimming=TextTrimming.CharacterEllipsis;
            // Buttons whose automation name starts with "Cetak" keep their content and get a
            // tooltip; every other button is relabelled with an icon and its automation name, and
            // "Buka hasil" gets its own glyph.
            foreach(var button in ((Panel)actions!).Children.OfType<Button>())
            {
                string role=AutomationProperties.GetName(button);
                if(role.StartsWith("Cetak",StringComparison.Ordinal))
                    ToolTipService.SetToolTip(button,"Membuka pengaturan printer untuk file hasil ini.");
                else button.Content=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={
                    new FontIcon{Glyph=role=="Buka hasil"?"\uE8A7":"\uE8B7",FontSize=18},new TextBlock{Text=role}}};
            }
        }
        panel.Children.Insert(index,layout);
        // The preview renders page 1 once loaded (a protected PDF loses its print actions), and the
        // columns follow the layout's width.
        var result=new ResultPreview{metadata=metadata,fitViewport=fitViewport,layout=layout,info=info,name=name,well=well,bitmap=bitmap,path=path,actions=actions!,previewText=previewText};
        layout.SizeChanged+=result.OnLayoutSizeChanged;bitmap.Loaded+=result.OnPreviewLoaded;
        // Walks up the visual tree to the nearest ScrollViewer, returning null when there is none.
        static ScrollViewer? HostViewport(DependencyObject? item){while(item!=null&&item is not ScrollViewer)item=VisualTreeHelper.GetParent(item);return item as ScrollViewer;}
        // Raster refresh is queued at low priority and not awaited, so resizing does not wait for
        // rendering.
        layout.SizeChanged+=(_,_)=>{if(HostViewport(layout) is ScrollViewer host)layout.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,()=>_=RefreshVisiblePreviewRastersAsync(host));};
        bitmap.Loaded+=(_,_)=>{if(HostViewport(bitmap) is ScrollViewer host)bitmap.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,()=>_=RefreshVisiblePreviewRastersAsync(host));};
        return layout;
    }
    internal async Task AuditReaderUiAsync(){ShowPdfReader();await pdfReader!.AuditAsync();}
    void ShowPdfReader()=>ShowPdfReader(true);
    void ShowPdfReader(bool autoOpen)
    {
        // The reader is not shown while a tool is active, an import is running, a message is open
        // or the live editor is working.
        if(active!=null||importing||messageOpen||(liveEditor?.Working??false))return;
        BeginScreen("Pembaca PDF","Baca dokumen lokal");SetHistoryPageVisible(true);
        selected=null;emptyTool=null;LayoutCards();
        historyPage.Children.Clear();historyPage.RowDefinitions.Clear();
        // One reader view is created and then reused for later visits, keeping its session.
        pdfReader??=new PdfReaderView(this,false);
        historyPage.Children.Add(pdfReader.View);
        pdfReader.RefreshSession(autoOpen);
        // Resume and a second card layout are queued until after the view has been added to the
        // page.
        base.DispatcherQueue.TryEnqueue(()=>{pdfReader.Resume();LayoutCards();});
        // The navigation button named "Pembaca PDF" gets the highlight colour, and all other
        // buttons get the base colour.
        foreach(var b in navigation)b.Background=Brush(AutomationProperties.GetName(b)=="Pembaca PDF"?23:7,AutomationProperties.GetName(b)=="Pembaca PDF"?104:29,AutomationProperties.GetName(b)=="Pembaca PDF"?212:61);
    }
    /// <summary>
    /// Auto-open is off so only the given path is opened. Yielding and updating the layout put the
    /// reader in the tree before waiting for it to load. The open call is skipped if the screen
    /// guard kept the reader hidden, but SetIdentity still runs when a reader exists.
    /// </summary>
    internal async Task OpenPdfReaderAsync(string path,bool processed=false){ShowPdfReader(false);await Task.Yield();root.UpdateLayout();if(pdfReader!=null)await pdfReader.WaitLoadedAsync();if(pdfReader?.Visible==true)await pdfReader.OpenAsync(path,"");pdfReader?.SetIdentity(path,processed);}
}
