/*
 * Implements in-document text search for the PDF reader: the search box, the results list, the
 * previous/next and cancel buttons, the highlight markers drawn over each page image, and a
 * self-test that drives this UI end to end. Selecting a result, whether by Enter, a button or a
 * list click, changes searchResults.SelectedIndex. Its SelectionChanged handler starts
 * NavigateSearchAsync and stores the task in searchNavigation, so callers can await it. Markers
 * are cached per (searchHits, pageSlots) array pair, so a change of selection only restyles
 * existing borders. CancelSearch and ClearSearch bump generation counters so that stale searches
 * and navigations drop their results.
 */
using System.Windows.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obsabex.Garnotia.LocalPdf;
using Windows.Data.Pdf;
using Windows.UI.Core;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1812", Justification = "Instantiated by the WinUI MainWindow view builder.")]
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Opens a generated fixture, plus an optional private PDF, at two window widths and three
        /// zoom levels, and checks search hits, marker styling, keyboard and button navigation,
        /// overlay reuse and marker placement through the supplied check callback. Screenshots are
        /// captured only for the fixture. The file's SHA-256 must be unchanged afterwards, so
        /// viewing and searching must never write to the source.
        /// </summary>
        private async Task AuditOpaqueSearchAsync(string output,Action<bool,string> check,Func<Task> settle,Func<string,Task> capture)
        {
            var fixture=Path.Combine(output,"search-opaque-state.pdf");
            // Two runs of the same word on one page, each drawn under a different graphics state,
            // so both must be found with exactly one box each.
            WriteSearchPositionFixture(fixture,false,"/GS5 gs BT /F2 18 Tf 1 0 0 1 124 680 Tm (Alamat) Tj ET "
                +"/GS8 gs BT /F2 20 Tf 1 0 0 1 118 360 Tm (Alamat) Tj ET",null,true);
            var privateInput=Environment.GetEnvironmentVariable("GARNOTIA_SEARCH_PRIVATE_PDF");
            // The private file is added only when both the environment variable and
            // libraryTestPath are set; otherwise only the fixture is tested.
            var inputs=privateInput is not null&&libraryTestPath is not null?new[]{privateInput,fixture}:new[]{fixture};
            foreach(var input in inputs)
            {
                var privateSource=input!=fixture;
                var originalHash=System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(input));
                try
                {
                    foreach(var width in new[]{1586,720})
                    {
                        foreach(var zoom in new[]{.5f,1f,2f})
                        {
                            owner.AppWindow.Resize(new Windows.Graphics.SizeInt32(width,1000));
                            await OpenAsync(input,"");
                            await settle();
                            fit=false;
                            viewport.ChangeView(null,0,zoom,true);
                            await settle();
                            searchInput.Text="alamat";
                            await SearchAsync();
                            await settle();
                            check(searchHits.Length==2&&searchHits.All(h=>h.Boxes?.Length==1),
                                "opaque-state native search has two positioned labels");
                            // Captured once after the first search; the later checks rely on
                            // DrawSearchOverlay keeping these same Border instances while only
                            // their styling changes.
                            var markers=pageSlots[0].SearchOverlay.Children.OfType<Border>().ToArray();
                            check(markers.Length==2&&markers[0].BorderThickness.Left==1&&markers[1].BorderThickness.Left==0,
                                "opaque-state first active orange and other yellow marker");
                            if(!privateSource)await capture(FormattableString.Invariant($"opaque-{width}-{zoom*100:0}-first"));
                            await SearchEnterAsync(false);
                            await settle();
                            check(searchResults.SelectedIndex==1&&markers[1].BorderThickness.Left==1&&markers[0].BorderThickness.Left==0,
                                "opaque-state Enter switches active occurrence");
                            if(!privateSource)await capture(FormattableString.Invariant($"opaque-{width}-{zoom*100:0}-second"));
                            await SearchEnterAsync(true);
                            await settle();
                            check(searchResults.SelectedIndex==0,"opaque-state Shift Enter returns first occurrence");
                            ((IInvokeProvider)new ButtonAutomationPeer(searchNext).GetPattern(PatternInterface.Invoke)).Invoke();
                            await searchNavigation!;
                            await settle();
                            check(searchResults.SelectedIndex==1,"opaque-state next button selects second occurrence");
                            ((IInvokeProvider)new ButtonAutomationPeer(searchPrevious).GetPattern(PatternInterface.Invoke)).Invoke();
                            await searchNavigation!;
                            await settle();
                            check(searchResults.SelectedIndex==0,"opaque-state previous button selects first occurrence");
                            // Setting the index directly stands in for a list click; the same
                            // borders must remain and the zoom must stay within 0.005 of the
                            // requested value.
                            searchResults.SelectedIndex=1;
                            await searchNavigation!;
                            await settle();
                            check(markers[1].BorderThickness.Left==1&&markers.SequenceEqual(pageSlots[0].SearchOverlay.Children.OfType<Border>())
                                &&Math.Abs(viewport.ZoomFactor-zoom)<0.005,
                                "opaque-state click retains overlay cache and zoom");
                            // Marker positions divided by the image size must equal the hit's
                            // normalized box within 1e-6, whatever the window width or zoom.
                            foreach(var pair in markers.Zip(searchHits.Select(h=>h.Boxes![0])))
                            {
                                var (marker,box)=pair;
                                check(Math.Abs(Microsoft.UI.Xaml.Controls.Canvas.GetLeft(marker)/pageSlots[0].Image.Width-box.X)<1e-6
                                    &&Math.Abs(Microsoft.UI.Xaml.Controls.Canvas.GetTop(marker)/pageSlots[0].Image.Height-box.Y)<1e-6,
                                    "opaque-state normalized marker stays at label across size and zoom");
                            }
                        }
                    }
                    ClearSearch();
                    var finalHash=System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(input));
                    check(finalHash.SequenceEqual(originalHash),privateSource
                        ?"private original native search preserves source bytes":"opaque-state fixture preserves source bytes");
                }
                finally
                {
                    // Opening the private file records it in the saved library, so its jobs are
                    // removed and the library saved, even when a check or await throws.
                    if(privateSource){owner.savedJobs.RemoveAll(job=>job.Paths.Contains(input,StringComparer.OrdinalIgnoreCase));owner.SaveLibrary();}
                }
            }
        }

     /// <summary>
     /// Builds the input row returned to the caller and adds the status, commands and results list
     /// to searchPanel in grid row 3 of View; the handlers wired here are the only entry points to
     /// search from the UI.
     /// </summary>
     private Grid BuildSearchControls()
     {
      var row=new Grid(){ColumnSpacing=6,VerticalAlignment=VerticalAlignment.Center};
      row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
      row.Children.Add(searchInput);Grid.SetColumn(searchButton,1);row.Children.Add(searchButton);
      AutomationProperties.SetName(searchInput,"Cari teks dalam PDF");
      ToolTipService.SetToolTip(searchInput,"Cari teks yang dapat dibaca; gambar scan memerlukan OCR. Tekan Enter untuk mencari.");
      // Escape clears results and hands focus back to the viewport. Enter steps forward, or
      // backward when Shift is held, through existing hits, or starts a new search when the text
      // has changed.
      searchInput.KeyDown+=async(_,e)=>{
       if(e.Key==Windows.System.VirtualKey.Escape){e.Handled=true;ClearSearch();viewport.Focus(FocusState.Programmatic);}
       if(e.Key==Windows.System.VirtualKey.Enter){e.Handled=true;var shift=InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);await SearchEnterAsync(shift);}
      };
      // Editing the query invalidates hits for the old text; retyping the searched text exactly
      // leaves them in place.
      searchInput.TextChanged+=(_,_)=>{if(searchedText!=searchInput.Text)ClearSearch();};
      searchButton.Click+=async(_,_)=>{await SearchAsync();};
      searchCancel.Click+=(_,_)=>CancelSearch();
      var status=new Grid(){ColumnSpacing=8};status.ColumnDefinitions.Add(new());status.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
      searchStatus.TextWrapping=TextWrapping.Wrap;status.Children.Add(searchStatus);
      // A polite live region lets screen readers announce status changes without interrupting.
      AutomationProperties.SetLiveSetting(searchStatus,AutomationLiveSetting.Polite);
      var commands=new ResponsiveWrapPanel(){Spacing=4};
      var close=MainWindow.HistoryButton("x","Tutup hasil pencarian",false,false);
      close.Click+=(_,_)=>ClearSearch();
      foreach(var button in new[]{searchPrevious,searchNext,searchCancel,close})commands.Children.Add(button);
      searchPrevious.Click+=(_,_)=>SelectSearchResult(-1);searchNext.Click+=(_,_)=>SelectSearchResult(1);
      Grid.SetColumn(commands,1);status.Children.Add(commands);
      ResponsiveLayout.Header(status,searchStatus,commands,600);searchPanel.Children.Add(status);
      AutomationProperties.SetName(searchResults,"Hasil pencarian PDF; pilih untuk membuka halaman");
      searchResults.SelectionChanged+=(_,_)=>{
       var index=searchResults.SelectedIndex;
       // Navigation is skipped while busy or hidden, or for an out-of-range index such as -1 after
       // Items.Clear().
       if(index>=0&&index<searchHits.Length&&Visible&&!busy){searchResults.ScrollIntoView(searchResults.SelectedItem);searchNavigation=NavigateSearchAsync(index);}
      };
      searchPanel.Children.Add(searchResults);Grid.SetRow(searchPanel,3);View.Children.Add(searchPanel);
      return row;
     }
     internal void FocusSearch(){searchInput.Focus(FocusState.Programmatic);searchInput.SelectAll();}
     private async Task SearchEnterAsync(bool shift)
     {
      // Relies on the SelectionChanged handler having stored a fresh searchNavigation task. If
      // that handler skipped navigation, this awaits the previous task.
      if(searchedText==searchInput.Text&&searchHits.Length!=0){SelectSearchResult(shift?-1:1);await searchNavigation!;}
      else await SearchAsync();
     }
     /// <summary>
     /// Box coordinates are fractions of the page, scaled by the page image size: X=0.2 on a
     /// 600-wide image puts the marker at left 120.
     /// </summary>
     private void DrawSearchOverlay()
     {
      // The same hits and the same slots mean the markers already exist; only the old and new
      // active entries are restyled.
      if(ReferenceEquals(overlayHits,searchHits)&&ReferenceEquals(overlayPages,pageSlots))
      {
       SetMarkerActive(activeMarker,false);activeMarker=searchResults.SelectedIndex;SetMarkerActive(activeMarker,true);return;
      }
      foreach(var slot in pageSlots)slot.SearchOverlay.Children.Clear();
      overlayHits=searchHits;overlayPages=pageSlots;activeMarker=searchResults.SelectedIndex;
      // One list per hit, indexed like searchHits, so SetMarkerActive can restyle every box of a
      // hit that spans several boxes.
      searchMarkers=[.. Enumerable.Range(0,searchHits.Length).Select(_=>new List<Border>())];
      for(var index=0;index<searchHits.Length;index++)
      {
       var hit=searchHits[index];
       // Hits with an out-of-range page or no boxes get no markers, and their list stays empty.
       if(hit.Page<0||hit.Page>=pageSlots.Length||hit.Boxes is null)continue;
       var slot=pageSlots[hit.Page];
       var active=index==searchResults.SelectedIndex;
       foreach(var box in hit.Boxes)
       {
        // Translucent orange with a 1px border marks the active hit; translucent yellow without a
        // border marks the others. IsHitTestVisible=false lets clicks reach the page underneath.
        var marker=new Border(){Width=box.Width*slot.Image.Width,Height=box.Height*slot.Image.Height,
         Background=new SolidColorBrush(Windows.UI.Color.FromArgb(70,255,active?(byte)140:(byte)230,0)),
         BorderBrush=active?Brush(163,77,0):null,BorderThickness=new(active?1:0),IsHitTestVisible=false};
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(marker,box.X*slot.Image.Width);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(marker,box.Y*slot.Image.Height);
        slot.SearchOverlay.Children.Add(marker);searchMarkers[index].Add(marker);
       }
      }
     }
     private void SetMarkerActive(int index,bool active)
     {
      // An index of -1 means no selection and is ignored. searchMarkers is set whenever this path
      // is reached, because the cache check requires an earlier build.
      if(index<0||index>=searchMarkers!.Length)return;
      foreach(var marker in searchMarkers[index])
      {
       marker.Background=new SolidColorBrush(Windows.UI.Color.FromArgb(70,255,active?(byte)140:(byte)230,0));
       marker.BorderBrush=active?Brush(163,77,0):null;marker.BorderThickness=new(active?1:0);
      }
     }
     private async Task NavigateSearchAsync(int index)
     {
      // Each call claims a new generation. A later navigation or a CancelSearch raises the
      // counter, and this call then returns before navigating.
      var generation=++searchNavigationGeneration;
      DrawSearchOverlay();
      // Waits for rendering only when the viewport image has been laid out, so the page jump uses
      // settled layout.
      if(Descendants(viewport).OfType<Image>().FirstOrDefault(image=>image.Name=="PdfViewportImage") is {ActualWidth:>0})
       await WaitForRenderingSettledAsync();
      if(generation!=searchNavigationGeneration)return;
      await NavigateAsync(searchHits[index].Page);
     }
     private void SelectSearchResult(int direction)
     {
      if(searchHits.Length==0)return;
      // Wraps around both ends: with 2 hits, index 0 and direction -1 gives (0-1+2)%2=1. From no
      // selection (-1), direction 1 gives 0.
      searchResults.SelectedIndex=(searchResults.SelectedIndex+direction+searchHits.Length)%searchHits.Length;
      searchResults.ScrollIntoView(searchResults.SelectedItem);
     }
     private void UpdateSearchControls()
     {
      searchInput.IsEnabled=document!=null&&!busy;
      searchButton.IsEnabled=document!=null&&!busy&&searchCancellation==null&&!string.IsNullOrWhiteSpace(searchInput.Text);
      searchCancel.Visibility=searchCancellation==null?Visibility.Collapsed:Visibility.Visible;
      searchPrevious.IsEnabled=searchNext.IsEnabled=!busy&&searchHits.Length!=0;
     }
     private void CancelSearch()
     {
      // Invalidates any in-flight search and pending navigation before anything else is reset.
      searchGeneration++;searchNavigationGeneration++;
      // Releases viewport control only if the search currently holds it, restoring normal zoom and
      // scroll handling.
      if(searchViewportGeneration==generation)
      {
       searchViewportGeneration=-1;settingZoom=false;RefreshScroll(false);
      }
      // Drops bitmaps for pages outside the rendered range and counts each one actually released;
      // RenderWidth=0 forces a re-render later.
      for(var index=0;index<pageSlots.Length;index++)
       if(index<renderedRange.Item1||index>renderedRange.Item2)
       {
        if(pageSlots[index].Image.Source is not null)bitmapEvictions++;
        pageSlots[index].Image.Source=null;
        pageSlots[index].RenderWidth=0;
       }
      // Only an in-flight search is reported as cancelled. Completed results survive a plain
      // cancel, for example from the cancel button.
      if(searchCancellation is not null)
      {
       searchCancellation.Cancel();searchCancellation=null;searchHits=[];searchResults.Items.Clear();
       DrawSearchOverlay();
       searchStatus.Text="Pencarian dibatalkan. Dokumen tetap tersedia.";
      }
      UpdateSearchControls();
     }
     /// <summary>
     /// Full reset: cancels, then forgets the query, hits, list, status and coverage, and hides the
     /// panel.
     /// </summary>
     private void ClearSearch()
     {
      CancelSearch();searchedText=null;searchCompleted=false;searchHits=[];searchResults.Items.Clear();searchStatus.Text="";searchCoverage="";
      // Redraws against the now-empty hits so the old markers are removed from every page overlay.
      DrawSearchOverlay();
      searchPanel.Visibility=Visibility.Collapsed;UpdateSearchControls();
     }
   }
}
