/*
 * Runs a scripted end-to-end audit of the page organizer inside the live window. It writes two
 * synthetic PDFs, imports them, then drives drag, duplicate, blank insert, rotate, undo/redo,
 * resizing, saving, closing, printing and the reader, recording each assertion in a shared report
 * list. Later checks compare the layout against snapshots taken earlier (beforeRefresh, rotated,
 * arranged), so the steps must run in this order. Any exception adds a FAIL line, sets the process
 * exit code to 1 and attempts a failure screenshot. The outer finally clears the print and reader
 * hooks and writes the report to audit.txt in the output folder.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
namespace Obsabex.Garnotia.Desktop.App;
internal sealed partial class MainWindow:Microsoft.UI.Xaml.Window{
    /// <summary>
    /// The output folder is created if absent, and is passed to every capture and used for
    /// audit.txt. When interactive is true, the run leaves the saved arrangement on screen instead
    /// of ending in the last tested state.
    /// </summary>
    internal async Task AuditOrganizerDesignAsync(string output,bool interactive){
        Directory.CreateDirectory(output);
        var report=new List<string>();
        // Eighty repeated 'x' characters make the first source name long enough to be trimmed,
        // which the ellipsis-and-tooltip check below relies on.
        string a=Path.Combine(output,"Dokumen_A_"+new string('x',80)+".pdf");
        string b=Path.Combine(output,"Dokumen_B.pdf");
        // These local wrappers keep later steps short: check forwards each result to Check
        // together with the shared report list, and capture always targets the output folder.
        void check(bool passed,string name)=>Check(passed,name,ref report);
        Task settle()=>SettleAsync();
        Task capture(string name,UIElement? element)=>CapturePngAsync(output,name,element);
        try{
            try{
                // The two fixtures get different size arguments, so the dimension check after
                // saving can tell which source each composed page came from.
                WriteHistoryAuditFixture(a,595,842);
                WriteHistoryAuditFixture(b,420,595);
                // Hashes are taken before any organizer work so the closing check can show that
                // neither input file was rewritten.
                string[] hashes={FileHash(a),FileHash(b)};
                // Restoring first puts the window in a non-maximized state before the fixed
                // 1400x1000 size is applied.
                if(AppWindow.Presenter is OverlappedPresenter restorePresenter)restorePresenter.Restore();
                AppWindow.Resize(new SizeInt32(1400,1000));
                await AuditOrganizerFeedbackAsync(output,a,b,check,settle,capture);
                await OpenOrganizerFilesAsync([a,b]);
                check(organizerSourceLabels[0].TextTrimming==TextTrimming.CharacterEllipsis&&ToolTipService.GetToolTip(organizerSourceLabels[0]) is string tip&&tip.Contains(Path.GetFileName(a),StringComparison.Ordinal),"long source filename retains full tooltip");
                check(pageLayout.Count==6&&organizerSources.Count==2,"two local synthetic PDFs imported through actual adapter");
                check(!Descendants(body).OfType<Button>().Any(x=>AutomationProperties.GetName(x)=="Tempel PDF"),"loaded toolbar has no paste button");
                check(CenteredIcon("organize") is Image icon&&icon.Source is BitmapImage iconBitmap&&iconBitmap.UriSource.LocalPath.EndsWith("031-atur-ulang-halaman-pdf.png",StringComparison.Ordinal),"home icon uses exact organizer031 asset");
                check(IsTextPasteTarget(outputName)&&IsTextPasteTarget(password),"native text inputs recognized as paste owners; no clipboard mutation");
                // Snapshot of the freshly imported six-page layout; it is reused later as the
                // pattern for padding to 100 pages.
                OrganizerPage[] initial=pageLayout.ToArray();
                // The label check below expects index 4 to be page 2 of source B.
                OrganizerPage moved=initial[4];
                organizerHeld=organizerCards[moved.Id];
                BeginOrganizerDrag(organizerHeld);
                // Previewing slot 1 and then committing should move the held card to index 1 while
                // its origin label stays "B · Hal. 2".
                organizerDrag.Preview(1);
                FinishOrganizerDrag(true);
                check(pageLayout[1].Id==moved.Id&&organizerCards[moved.Id].Origin.Text=="B · Hal. 2"&&organizerCards[moved.Id].Number.Text=="Urutan 2","drag commit changes result order while B2 origin and instance stay stable");
                // The duplicate is expected right after the moved page, at index 2, with a new Id
                // but the same Source and Page.
                ActOnOrganizerCard(moved.Id,"duplicate");
                check(pageLayout[2].Id!=moved.Id&&pageLayout[2].Source==moved.Source&&pageLayout[2].Page==moved.Page,"duplicate gets separate identity and same provenance");
                // A blank inserted at index 3 carries Source -1; every later blank filter uses
                // Source < 0.
                InsertOrganizerBlank(3);
                check(pageLayout[3].Source==-1&&organizerCards[pageLayout[3].Id].Origin.Text=="Kosong · A4","blank explicitly has no source origin");
                // This snapshot is the target for the second undo below.
                OrganizerPage[] beforeSecondBlank=pageLayout.ToArray();
                InsertOrganizerBlank(4);
                OrganizerPage[] blanks=pageLayout.Where(p=>p.Source<0).ToArray();
                check(blanks.Length==2&&blanks.Select(p=>p.Id).Distinct().Count()==2,"QA-01 independent blank inserts retain separate instance IDs");
                check(blanks.All(OrganizerBlankModalActionExists),"QA-01 independent blanks never infer duplicate provenance from sentinel values");
                OrganizerPage[] beforeRefresh=pageLayout.ToArray();
                // Relabelling every card from its current index touches only the view, so the
                // layout sequence must stay equal to beforeRefresh.
                foreach(var (page,index) in pageLayout.Select((p,i)=>(p,i)))UpdateOrganizerNumber(organizerCards[page.Id],index);
                check(pageLayout.SequenceEqual(beforeRefresh),"QA-01 label refresh preserves IDs source page order and rotation");
                // Duplicating a blank brings the blank count to three, each with a distinct Id.
                ActOnOrganizerCard(blanks[0].Id,"duplicate");
                OrganizerPage[] blankCopies=pageLayout.Where(p=>p.Source<0).ToArray();
                check(blankCopies.Length==3&&blankCopies.Select(p=>p.Id).Distinct().Count()==3&&blankCopies.All(OrganizerFileDuplicateExists),"QA-01 blank duplication keeps unique identity without claiming source-page provenance");
                // SameSourcePage selects the moved B page and its earlier duplicate, so exactly
                // two matches are expected.
                OrganizerPage[] sourceCopies=pageLayout.Where(SameSourcePage(organizerCards[moved.Id])).ToArray();
                check(sourceCopies.Length==2&&sourceCopies.All(OrganizerBlankDuplicateExists),"QA-01 actual PDF source duplicates retain accessible duplicate description");
                // Two undos run in order: the first removes the blank duplicate (back to
                // beforeRefresh), and the second removes the second blank (back to
                // beforeSecondBlank).
                RestoreLayout(false);
                check(pageLayout.SequenceEqual(beforeRefresh),"QA-01 undo blank duplicate restores exact prior layout");
                RestoreLayout(false);
                check(pageLayout.SequenceEqual(beforeSecondBlank),"QA-01 undo second blank preserves original save fixture");
                // The check expects Rotation to go from 0 to 90 and the undo button to become
                // enabled.
                ActOnOrganizerCard(pageLayout[0].Id,"rotate");
                check(pageLayout[0].Rotation==90&&organizerUndoButton.IsEnabled,"rotation updates undo readiness");
                // Undo followed by redo must reproduce this snapshot exactly; it is also the
                // baseline for every cancelled close in the resize loop.
                OrganizerPage[] rotated=pageLayout.ToArray();
                RestoreLayout(false);
                RestoreLayout(true);
                check(pageLayout.SequenceEqual(rotated),"undo redo restores exact unique instances and angles");
                OrganizerCard focused=organizerCards[moved.Id];
                focused.Root.Focus(FocusState.Keyboard);
                await settle();
                check(focused.Actions.Opacity==1&&focused.Actions.IsHitTestVisible,"keyboard focus reveals preview rotate remove controls");
                // At least two insertion gaps must have a hit-testable button while a page holds
                // keyboard focus.
                check(organizerGaps.Count(gap=>gap.Children.OfType<Button>().Single().IsHitTestVisible)>=2,"adjacent insertion controls visible for focused page");
                check(focused.Actions.Children.OfType<Button>().All(x=>ToolTipService.GetToolTip(x)!=null&&AutomationProperties.GetName(x).Length>0),"all card actions have tooltip and accessible name");
                check(focused.Root.ContextFlyout is MenuFlyout menu&&menu.Items.Count==3,"duplicate and move context commands retained");
                await capture("loaded-focus-1400",null);
                // For each size, the loop checks the layout, scrolls to the bottom to check the
                // save button, captures, then opens and cancels the close dialog.
                foreach(var (width,height) in new[]{(660,810),(1000,850),(1400,1000)}){
                    AppWindow.Resize(new SizeInt32(width,height));
                    await settle();
                    check(pageGrid.ActualWidth>180&&pageGrid.ActualHeight>=OrganizerCardHeight,width+": useful independently scrolling grid");
                    check(toolWorkspace.ActualWidth<=root.ActualWidth&&toolOptions.ActualWidth>=OrganizerCardHeight,width+": panels within supported width");
                    // Scrolling to ScrollableHeight puts the page at its bottom, so the run
                    // button's bounds are measured where a user would reach it.
                    standardPageScroll.ChangeView(null,standardPageScroll.ScrollableHeight,null,true);
                    await settle();
                    // The run button's bounds are converted to root coordinates; the check allows
                    // a one-pixel tolerance on the right and bottom edges.
                    Rect runBounds=run.TransformToVisual(root).TransformBounds(new Rect(0,0,run.ActualWidth,run.ActualHeight));
                    check(runBounds.Left>=0&&runBounds.Right<=root.ActualWidth+1&&runBounds.Bottom<=root.ActualHeight+1,width+": save action reachable at page bottom");
                    await capture("loaded-bottom-"+width,null);
                    standardPageScroll.ChangeView(null,0,null,true);
                    // The close task is started but not awaited yet, because it waits for the
                    // modal answer; the audit clicks Return and only then awaits it.
                    Task closing=CloseDocumentsAsync();
                    ContentDialog dialog=await OrganizerCloseModalAsync();
                    check(Descendants(dialog).OfType<TextBlock>().Any(x=>x.Text=="Susunan halaman belum disimpan."),width+": organizer copy in reused close dialog");
                    check(Descendants(dialog).OfType<Image>().Any(x=>x.Source is BitmapImage bitmap&&bitmap.UriSource.LocalPath.EndsWith("031-atur-ulang-halaman-pdf.png",StringComparison.Ordinal)),width+": organizer031 in reused modal");
                    // The initially focused element must be the MergeCloseReturn button, not a
                    // save or discard action.
                    check(FocusManager.GetFocusedElement(root.XamlRoot) is Button focusedButton&&focusedButton.Name=="MergeCloseReturn",width+": safe default focus");
                    await capture("close-"+width,Descendants(dialog).OfType<FrameworkElement>().First(x=>x.Name=="BackgroundElement"));
                    await ClickOrganizerCloseModalButton("MergeCloseReturn");
                    await closing;
                    check(pageLayout.SequenceEqual(rotated),width+": cancelled close retains exact arrangement");
                }
                // Maximizing happens after the loop so the maximized capture is not followed by
                // fixed-size checks.
                if(AppWindow.Presenter is OverlappedPresenter maximizePresenter)maximizePresenter.Maximize();
                await settle();
                await capture("loaded-maximized",null);
                // At this point the layout holds eight pages: six imported pages, one duplicate
                // and one blank.
                OrganizerPage[] arranged=pageLayout.ToArray();
                while(pageLayout.Count<100)pageLayout.Add(initial[pageLayout.Count%initial.Length].Duplicate());
                RefreshPageGrid();
                await settle();
                pageGrid.ChangeView(null,pageGrid.ScrollableHeight,null,true);
                await settle();
                // All 100 Ids must be distinct, which shows that Duplicate gives each padded copy
                // its own identity.
                check(pageGrid.ScrollableHeight>100&&pageLayout.Select(p=>p.Id).Distinct().Count()==100,"100 page fixture scrolls with unique instances");
                await capture("many-pages",null);
                // The eight-page arrangement is put back before the thumbnail checks and the save.
                pageLayout.Clear();
                pageLayout.AddRange(arranged);
                RefreshPageGrid();
                // At each preview scale, every thumbnail must be no wider than its card; the scale
                // is reset to 1 afterwards.
                foreach(double scale in new[]{0.5,1d,2d}){
                    previewScale=scale;
                    ArrangeOrganizerCards(pageLayout,false);
                    await settle();
                    check(organizerCards.Values.All(c=>c.Picture.ActualWidth<=c.Root.ActualWidth),"thumbnail fit at scale "+scale);
                }
                previewScale=1;
                ArrangeOrganizerCards(pageLayout,false);
                pageGrid.ChangeView(null,0,null,true);
                await ExecuteOrganizerAsync();
                await settle();
                // resultPath is read after ExecuteOrganizerAsync completes; this path is the one
                // that is reopened, hashed and later compared by the reader.
                string saved=resultPath;
                check(File.Exists(saved)&&!RestartLayoutChanged(),"actual worker validates new saved result and checkpoint");
                PdfDocument result=await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(saved));
                check(result.PageCount==arranged.Length,"saved result reopens with exact composed page count");
                PdfDocument first=await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(a));
                PdfDocument second=await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(b));
                // Blank pages only need portrait proportions. Other pages are matched to source A
                // when Source is 0 and to B otherwise, using Page as a zero-based index.
                for(int index=0;index<arranged.Length;index++){
                    using PdfPage composed=result.GetPage((uint)index);
                    if(arranged[index].Source<0){check(composed.Size.Height>composed.Size.Width,index+": blank output portrait A4");continue;}
                    using PdfPage original=(arranged[index].Source!=0?second:first).GetPage((uint)arranged[index].Page);
                    // Rotations of 90 or 270 swap the expected width and height. For example,
                    // Rotation 90 gives 90 % 180 = 90, so the composed width is compared with the
                    // original height, within one unit.
                    bool turned=arranged[index].Rotation%180!=0;
                    check(Math.Abs(composed.Size.Width-(turned?original.Size.Height:original.Size.Width))<1&&Math.Abs(composed.Size.Height-(turned?original.Size.Width:original.Size.Height))<1,index+": output origin order and rotation dimensions");
                }
                // The saved file's hash is kept so the final check can show that the later flows
                // never rewrite it.
                string savedHash=FileHash(saved);
                check(Descendants(latestResultCard).OfType<Image>().Any(x=>x.Name=="SavedOrganizerBiblo"),"existing fitted saved-result uses organizer031");
                check(LatestResultButton("Tampilkan di folder").IsEnabled,"exact-file reveal uses existing shared result action");
                await capture("saved-result",null);
                if(AppWindow.Presenter is OverlappedPresenter resultPresenter)resultPresenter.Restore();
                foreach(int width in new[]{660,1400}){
                    AppWindow.Resize(new SizeInt32(width,width==660?810:1000));
                    await settle();
                    check(standardPageScroll.ScrollableHeight<=1,width+": organizer saved result fits without page scroll");
                    foreach(Button action in Descendants(latestResultCard).OfType<Button>()){
                        Rect bounds=action.TransformToVisual(root).TransformBounds(new Rect(0,0,action.ActualWidth,action.ActualHeight));
                        check(bounds.Left>=0&&bounds.Right<=root.ActualWidth+1&&bounds.Bottom<=root.ActualHeight+1&&action.Focus(FocusState.Keyboard),width+": result action visible and keyboard reachable "+AutomationProperties.GetName(action));
                    }
                    await capture("saved-result-"+width,null);
                }
                bool printOpened=false;
                // The print hooks supply an empty printer list and a dialog reviewer, so the real
                // print preview opens but has nothing to submit to.
                auditPrintPrinters=()=>Array.Empty<string>();
                auditPrintDialog=async dialog=>printOpened=await ReviewAuditPrintDialogAsync(dialog,saved);
                InvokeButton(LatestResultButton("Cetak hasil"));
                // Polls every 100 ms, up to 80 times (about 8 seconds), until the dialog has been
                // reviewed and no message is open.
                for(int wait=0;wait<80&&(!printOpened||messageOpen);wait++)await Task.Delay(100);
                check(printOpened,"existing print preview receives exact result; no printers or submission");
                auditPrintPrinters=null;
                auditPrintDialog=null;
                InvokeButton(LatestResultButton("Buka hasil"));
                // Waits up to about 8 seconds for the reader to become visible, then checks that
                // it shows the saved path.
                for(int wait=0;wait<80&&pdfReader?.Visible!=true;wait++)await Task.Delay(100);
                check(pdfReader?.ReaderSource==saved,"existing internal reader opens exact organizer output");
                // Returning to the organizer and saving again produces a fresh result screen, so
                // its Back button can be tested.
                ShowOrganizer();
                await settle();
                await ExecuteOrganizerAsync();
                await settle();
                InvokeButton(LatestResultButton("←  Kembali edit"));
                await settle();
                check(organizerVisible&&breadcrumb.Text=="Ruang kerja  /  Atur halaman PDF","result Back restores organizer breadcrumb and editor");
                // GetFileFromPathAsync needs the file to exist already in the output folder; it is
                // then submitted and should produce a rejection notice.
                StorageFile invalid=await StorageFile.GetFileFromPathAsync(Path.Combine(output,"invalid.txt"));
                await AcceptOrganizerFilesAsync([invalid]);
                await settle();
                // Single throws unless exactly one notice with this name exists, so reaching the
                // check already means it was found.
                InfoBar rejection=Descendants(organizerCanvas).OfType<InfoBar>().Single(n=>n.Name=="OrganizerInputNotice");
                check(rejection!=null&&rejection.IsOpen&&rejection.Visibility==Visibility.Visible&&rejection.ActualHeight>0&&rejection.Message.StartsWith("1 file ditolak",StringComparison.Ordinal),"QA-02 rejection remains visible after result Back reattaches editor");
                await capture("rejection-after-result-back",null);
                // MaxHeight is recorded at full width; shrinking the window must lower it, which
                // shows the resize handler was reattached.
                double gridHeight=pageGrid.MaxHeight;
                AppWindow.Resize(new SizeInt32(660,810));
                await settle();
                check(pageGrid.MaxHeight<gridHeight,"restored editor reattaches responsive resize handler");
                AppWindow.Resize(new SizeInt32(1400,1000));
                await settle();
                // This rotation changes the layout again before the return-key audit and the
                // close-save cases.
                ActOnOrganizerCard(pageLayout[0].Id,"rotate");
                await AuditOrganizerReturnKeysAsync(output,check);
                password.Password="synthetic";
                OrganizerPage[] draft=pageLayout.ToArray();
                // Pointing folder at a non-existent subfolder makes the close-save fail; the real
                // folder is restored right after the check.
                string savedFolder=folder;
                folder=Path.Combine(output,"missing-folder");
                Task failedSave=CloseDocumentsAsync();
                await ClickOrganizerCloseModalButton("MergeCloseSave");
                await failedSave;
                check(pageLayout.SequenceEqual(draft)&&password.Password=="synthetic"&&organizerVisible&&!organizerCloseSaveInProgress,"failed close-save retains arrangement password and guards");
                folder=savedFolder;
                outputName.Text="Cancelled.pdf";
                Task cancelledSave=CloseDocumentsAsync();
                await ClickOrganizerCloseModalButton("MergeCloseSave");
                // Polls for up to 100 short delays until the save exposes its active operation or
                // finishes, so the cancel below has something to cancel.
                for(int wait=0;wait<100&&active==null&&!cancelledSave.IsCompleted;wait++)await Task.Delay(1);
                check(active!=null,"actual close-save exposes cancellation");
                active.Cancel();
                await cancelledSave;
                check(pageLayout.SequenceEqual(draft)&&password.Password=="synthetic"&&!File.Exists(Path.Combine(output,"Cancelled.pdf")),"cancelled save retains draft and does not publish result");
                // Clearing the password and choosing a new name lets the final close-save succeed
                // and end the organizer session.
                password.Password="";
                outputName.Text="Closed-saved.pdf";
                Task closedSave=CloseDocumentsAsync();
                await ClickOrganizerCloseModalButton("MergeCloseSave");
                await closedSave;
                await settle();
                // After a successful close-save, the pages and sources must be empty, the organize
                // tool's empty landing must be active, and no restart layout change may remain.
                check(pageLayout.Count==0&&organizerSources.Count==0&&emptyTool?.Id=="organize"&&PdfEmptyActive&&!RestartLayoutChanged(),"successful close-save clears only organizer session and opens reused landing");
                // The landing notice is located by its Tag type; Single throws unless exactly one
                // such Border exists.
                MergeClosedNoticeState notice=(MergeClosedNoticeState)body.Children.OfType<Border>().Single(x=>x.Tag is MergeClosedNoticeState).Tag;
                check(File.Exists(notice.SavedPath)&&Path.GetFileName(notice.SavedPath)=="Closed-saved.pdf","saved landing notice captures exact new output");
                bool opened=false;
                // The reader hook passes only if the reader loads exactly the notice's saved path.
                auditReadDialog=async reader=>opened=await ReviewAuditReaderAsync(reader,notice.SavedPath);
                await notice.OpenAsync();
                auditReadDialog=null;
                check(opened,"landing Buka hasil targets immutable saved path");
                AppWindow.Resize(new SizeInt32(660,810));
                await settle();
                await capture("closed-saved-landing-minimum",null);
                // At minimum width, the landing must still show exactly two buttons.
                check(PdfEmptyActive&&Descendants(emptyPanel).OfType<Button>().Count()==2,"minimum organizer landing retains both native Merge input actions");
                AppWindow.Resize(new SizeInt32(1400,1000));
                await settle();
                await capture("closed-saved-landing",null);
                await OpenOrganizerFilesAsync([a,b]);
                // Discarding goes through the same close dialog but must leave no saved notice
                // behind.
                Task discarding=CloseDocumentsAsync();
                await ClickOrganizerCloseModalButton("MergeCloseDiscard");
                await discarding;
                await settle();
                check(PdfEmptyActive&&pageLayout.Count==0&&!body.Children.OfType<Border>().Any(x=>x.Tag is MergeClosedNoticeState),"discard returns to landing without success claim");
                await OpenOrganizerFilesAsync([a,b]);
                // Excluding source 0 must leave only source 1 pages, still labelled "B ·"; the
                // undo below must bring source 0 back.
                ExcludeOrganizerSource(0);
                await settle();
                check(pageLayout.All(p=>p.Source==1)&&organizerCards.Values.All(c=>c.Origin.Text.StartsWith("B ·",StringComparison.Ordinal)),"excluding A never renumbers B");
                RestoreLayout(false);
                check(pageLayout.Any(p=>p.Source==0),"Undo restores excluded source with stable code");
                // Compares against the hashes taken at the start and after the first save.
                check(new[]{FileHash(a),FileHash(b)}.SequenceEqual(hashes)&&FileHash(saved)==savedHash,"all original and saved source hashes unchanged");
                openingEmptyInput=true;
                // openingEmptyInput is reset in finally, so a throwing ShowTool cannot leave the
                // flag set.
                try{ShowTool(ToolCatalog.All.First(t=>t.Id=="merge"));}finally{openingEmptyInput=false;}
                await settle();
                // Spacing 16 and the "Nama file hasil" header show that Merge uses its own
                // presentation rather than the organizer's.
                check(toolOptions.Spacing==16&&outputName.Header is string header&&header=="Nama file hasil","organizer compact presentation does not leak into Merge");
                check(!run.Resources.ThemeDictionaries.ContainsKey("Default")||!((ResourceDictionary)run.Resources.ThemeDictionaries["Default"]).ContainsKey("AccentButtonBackground"),"Organizer blue button resources do not leak into Merge");
                ShowOrganizer();
                await settle();
                await TestOrganizerRevisionAsync(a,output);
                // The exit code is set to 1 only by the catch in this method or by code it calls,
                // so 0 here means the revision test did not mark a failure.
                check(Environment.ExitCode==0,"existing organizer identity drag scroll regression passes");
                // Interactive mode retitles the window and restores the saved eight-page
                // arrangement at full size for manual inspection.
                if(interactive){
                    AppWindow.Title="GARNOTIA · Organizer isolated developer audit";
                    pageLayout.Clear();
                    pageLayout.AddRange(arranged);
                    RefreshPageGrid();
                    AppWindow.Resize(new SizeInt32(1400,1000));
                    report.Add("INTERACTIVE synthetic isolated candidate retained for native UI inspection.");
                }
                // States in the report the conditions this run does not cover.
                report.Add("LIMIT current monitor only. No physical clipboard mutation, print jobs, live high contrast/DPI/multimonitor or network-disabled human UAT. Reveal handler reviewed; Explorer selection not asserted here.");
            }catch(Exception ex){
                report.Add("FAIL "+ex);
                Environment.ExitCode=1;
                // The screenshot attempt is wrapped so that a failing capture cannot hide the
                // original exception already in the report.
                try{await capture("failure",null);}catch(Exception){}
            }
        }finally{
            // The hooks are cleared on every path so later real print and reader calls are not
            // intercepted.
            auditPrintPrinters=null;
            auditPrintDialog=null;
            auditReadDialog=null;
            File.WriteAllLines(Path.Combine(output,"audit.txt"),report);
        }
    }
    /// <summary>
    /// The dialog must name the exact file and, with no printers listed, keep "Cetak dokumen"
    /// disabled so nothing is submitted. The dialog is closed afterwards.
    /// </summary>
    private static Task<bool> ReviewAuditPrintDialogAsync(ContentDialog dialog,string path){
        bool exact=Descendants(dialog).OfType<TextBlock>().Any(t=>t.Text==Path.GetFileName(path));
        // All returns true when no button has this name, so a dialog without that button still
        // counts as idle.
        bool idle=Descendants(dialog).OfType<Button>().Where(b=>AutomationProperties.GetName(b)=="Cetak dokumen").All(b=>!b.IsEnabled);
        // The dialog is hidden before the result is returned, so the print flow that opened it can
        // continue.
        dialog.Hide();
        return Task.FromResult(exact&&idle);
    }
    /// <summary>
    /// Waits for the reader to finish loading, then requires its source to equal the given path as
    /// an exact string match.
    /// </summary>
    private static async Task<bool> ReviewAuditReaderAsync(PdfReaderView reader,string path){
        await reader.WaitLoadedAsync();
        return reader.ReaderSource==path;
    }
}
