/*
 * Drives the main window through a scripted close-document audit and writes one PASS or FAIL line
 * per check to audit.txt in a document-close-audit folder beside the executable. It writes one PDF
 * fixture, opens tool sessions and presses close-dialog buttons through local helpers. It then
 * checks which drafts, inputs and credentials survive cancel, discard, save, failed save and
 * cancelled export. Later steps cover the reader, the live editor, the organizer and native
 * toolbar buttons. The run ends by comparing SHA-256 hashes to show that neither the source nor
 * the saved output changed, and any failed check or exception sets Environment.ExitCode to 1.
 */
using Microsoft.UI.Xaml;
using System.IO.Compression; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Automation.Peers; using Microsoft.UI.Xaml.Automation.Provider; using Microsoft.UI.Xaml.Automation.Text; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Controls.Primitives; using Microsoft.UI.Xaml.Media; using Microsoft.UI.Windowing; using Microsoft.Web.WebView2.Core; using System.Diagnostics;using System.Globalization;using Windows.ApplicationModel.DataTransfer;using Windows.Graphics;using Windows.Storage;using Windows.Storage.Pickers;using WinRT.Interop;
namespace Obsabex.Garnotia.Desktop.App;internal sealed partial class MainWindow:Window
{
    /// <summary>
    /// Steps share window state (files, watermark, outputName, password, active), so each check
    /// depends on what earlier steps left open, and reordering them changes which sessions are
    /// pending.
    /// </summary>
    private async Task RunDocumentCloseAuditAsync()
    {
        // The folder also receives the fixture copies, the screenshots and the outputs saved from
        // the close dialog.
        var report = new List<string>(); var directory = Path.Combine(AppContext.BaseDirectory, "document-close-audit"); Directory.CreateDirectory(directory);
        // A failure only records the line and sets the exit code, so the run continues and one bad
        // check does not hide later ones.
        void Check(bool ok, string label) { report.Add((ok ? "PASS " : "FAIL ") + label); if (!ok) Environment.ExitCode = 1; }
        // openingEmptyInput is raised only while ShowTool runs and is reset in finally, so a
        // throwing ShowTool cannot leave it set for later steps.
        async Task FreshAsync(string id) { openingEmptyInput = true; try { ShowTool(ToolCatalog.All.First(t => t.Id == id)); } finally { openingEmptyInput = false; } await SettleAsync(); }
        ContentDialog GetCloseDialog() => FindOpenDialog();
        Task AuditOpenDialogAsync(FrameworkElement background, string name) => CaptureElementAsync(background, directory, name);
        // CloseDocumentsAsync waits on the dialog, so it is started unawaited. The layout settles
        // so the dialog exists, the named button is pressed, and only then is the close task
        // awaited.
        async Task CloseWithAsync(string button) { var closing = CloseDocumentsAsync(); await SettleAsync(); InvokeDialogButton(GetCloseDialog(), button); await closing; await SettleAsync(); }
        try
        {
            // The hash is taken before any close flow so the final check can show the source bytes
            // never changed; 595 by 842 is the page size passed to the fixture writer.
            var source = Path.Combine(directory, "source.pdf"); WriteHistoryAuditFixture(source, 595, 842); var sourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)));
            // The saved*.pdf lookup further down expects save output in this same directory.
            folder=directory;
            // The options are edited right after opening, so the first close meets a real source
            // plus a changed watermark and output name.
            openingEmptyInput=true; try{ShowTool(ToolCatalog.All.First(t=>t.Id=="watermark"));}finally{openingEmptyInput=false;} files.Add(source); watermark.Text="UNSAVED"; outputName.Text="custom.pdf";
            await SettleAsync();
            Check(RestartHasSession,"real source/options guarded before close");
            // This close stays pending while the dialog is inspected at two widths, and is then
            // cancelled.
            var close=CloseDocumentsAsync(); await SettleAsync(); var dialog=GetCloseDialog();
            // With Close as the default, pressing Enter takes the retain choice rather than saving
            // or discarding.
            Check(dialog.DefaultButton==ContentDialogButton.Close,"close defaults to retain");
            // Restoring first lets the explicit sizes below take effect if the window is
            // maximized.
            var presenter=(AppWindow.Presenter as OverlappedPresenter); presenter?.Restore();
            // At 1440 and 640 wide (760 high for both), the dialog's BackgroundElement must fit
            // inside root's actual size and both button labels must match, and a screenshot named
            // close-1440 or close-640 is captured.
            foreach(var width in new[]{1440,640}){AppWindow.Resize(new SizeInt32(width,760));await SettleAsync();report.Add("VIEW root DIP "+root.ActualWidth.ToString(CultureInfo.InvariantCulture)+"x"+root.ActualHeight.ToString(CultureInfo.InvariantCulture));var background=Descendants(dialog).OfType<FrameworkElement>().First(e=>e.Name=="BackgroundElement");Check(background.ActualWidth<=root.ActualWidth && background.ActualHeight<=root.ActualHeight,"native close dialog fits viewport "+width);Check(dialog.PrimaryButtonText=="Proses dan simpan" && dialog.SecondaryButtonText=="Tutup tanpa menyimpan","visible explicit save/discard labels "+width);await AuditOpenDialogAsync(background,"close-"+width);}
            // CloseButton is the cancel path, and awaiting close shows the pending close finished
            // without discarding anything.
            InvokeDialogButton(dialog,"CloseButton"); await close;
            Check(files.SequenceEqual(new[]{source}) && watermark.Text=="UNSAVED" && RestartHasSession,"cancel preserves exact draft");
            // SecondaryButton is the discard choice.
            close=CloseDocumentsAsync(); await SettleAsync(); InvokeDialogButton(GetCloseDialog(),"SecondaryButton"); await close; await SettleAsync();
            // Records pending work as name:tool pairs, which should be empty after a full discard,
            // to help diagnose the next check.
            report.Add("STATE after-close "+string.Join(",",RestartPendingWork().Select(w=>w.Name+":"+w.Tool)));
            Check(!RestartHasSession,"explicit close plus discard removes pending work on empty screen");
            ShowSettings(); await SettleAsync(); Check(!RestartHasSession,"closed work stays absent after settings navigation");
            // Going back a step must not bring back the discarded session or its inputs.
            Travel(-1); await SettleAsync(); Check(!RestartHasSession && files.Count==0,"history cannot resurrect closed work");
            // Adding a source to a fresh tool with no other edits must not count as a session.
            await FreshAsync("watermark"); files.Add(source); await SettleAsync(); Check(!RestartHasSession && watermark.Text.Length==0,"fresh source after close has no inherited watermark/options");
            // PrimaryButton saves, and on success both the session and the inputs must be cleared.
            watermark.Text="SAVE"; outputName.Text="saved.pdf"; await CloseWithAsync("PrimaryButton");
            // Single throws if zero or several saved*.pdf files exist, which drops into the catch
            // and fails the run.
            var savedOutput=Directory.GetFiles(directory,"saved*.pdf").Single(); Check(File.Exists(savedOutput) && !RestartHasSession && files.Count==0,"save from close dialog succeeds before release");
            var savedHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(savedOutput))); await FreshAsync("watermark");
            // The missing input makes the save fail, so the draft, the password and the guard must
            // all remain.
            files.Add(Path.Combine(directory,"missing.pdf")); watermark.Text="FAILED"; password.Password="synthetic-only-secret"; await CloseWithAsync("PrimaryButton");
            Check(files.Count==1 && RestartHasSession && password.Password.Length>0,"failed save from close dialog retains draft/secret and guard");
            // Discarding clears the failed draft before the next scenario.
            await CloseWithAsync("SecondaryButton"); await FreshAsync("watermark");
            files.Add(source); watermark.Text="CANCEL"; outputName.Text="cancel.pdf"; password.Password="synthetic-only-secret";
            // active holds the running operation's CancellationTokenSource, and cancelling it
            // straight after starting means no saved checkpoint for watermark may be recorded.
            var cancelledExport=ExecuteAsync(); active?.Cancel(); await cancelledExport;
            Check(RestartHasSession && !restartSavedTools.ContainsKey("watermark") && password.Password.Length>0,"cancelled actual export retains secret and never establishes saved checkpoint");
            // Switching to the empty compress tool and then to settings must leave exactly the
            // watermark draft and no compress draft.
            await CloseWithAsync("SecondaryButton"); await FreshAsync("watermark"); files.Add(source); watermark.Text="KEEP OTHER"; ShowEmptyTool(ToolCatalog.All.First(t=>t.Id=="compress")); ShowSettings(); Check(RestartPendingWork().Count==1 && !toolDrafts.ContainsKey("compress"),"empty tool cannot capture detached options from another tool");
            // Review reopens the watermark draft as the current tool for the busy-close step.
            RestartPendingWork()[0].Review(); await SettleAsync();
            // Setting active by hand makes the window look busy. The close is then refused with
            // CloseButton, and active is reset afterwards so later steps do not see a busy state.
            using(var cancelBusy=new CancellationTokenSource()){active=cancelBusy;var closeWhileBusy=CloseDocumentsAsync();await SettleAsync();InvokeDialogButton(GetCloseDialog(),"CloseButton");await closeWhileBusy;active=null;Check(files.Count==1 && watermark.Text=="KEEP OTHER" && RestartHasSession,"busy close refusal preserves active tool work");}
            // Rotate with index 1 is a second real session on the same file, and both entries
            // carry the name source.pdf.
            await FreshAsync("rotate"); files.Add(source); rotation.SelectedIndex=1; Check(RestartPendingWork().Count==2 && RestartPendingWork().All(w=>w.Name=="source.pdf"),"two actual tool sessions identified independently by filename");
            var restartWork=RestartPendingWork();
            // The no-op callback means picking a row does nothing here, because the dialog is only
            // shown, inspected, captured and hidden.
            var restartRows=BuildRestartWorkDialog(restartWork,_=>{});
            var restartPending=restartRows.ShowAsync(); await SettleAsync();
            Check(Descendants(restartRows).OfType<TextBlock>().Any(t=>t.Text.Contains("Diproses")), "restart rows explain valid pending reason");
            await AuditOpenDialogAsync(Descendants(restartRows).OfType<FrameworkElement>().First(e=>e.Name=="BackgroundElement"),"pending-tools"); restartRows.Hide();
            // Hide ends ShowAsync, so awaiting it afterwards completes.
            await restartPending;
            // Discards the active rotate session, and the watermark one must remain.
            await CloseWithAsync("SecondaryButton");
            Check(RestartPendingWork().Count==1 && RestartPendingWork()[0].Tool=="Watermark", "closing one tool preserves other tool draft");
            ShowSettings(); RestartPendingWork()[0].Review(); await SettleAsync(); Check(watermark.Text=="KEEP OTHER", "pending dialog review restores other tool exactly"); await CloseWithAsync("SecondaryButton");
            // second is a byte copy of source so merge has two inputs; setting an angle lets the
            // later close show that angles are cleared.
            await FreshAsync("merge"); files.Add(source); var second=Path.Combine(directory,"second.pdf"); File.Copy(source,second,true); files.Add(second); await SettleAsync(); mergeAngles[source]=90;
            // A merge composition stays guarded as inputs are removed, even after the last one,
            // because a sourceless composition still counts as work.
            RemoveToolInput(source); Check(RestartHasSession && files.Count==1,"remove one input retains composition guard");
            RemoveToolInput(second); Check(RestartHasSession && files.Count==0,"remove last input retains valid sourceless composition");
            ShowSettings(); Check(RestartHasSession,"sourceless composition remains guarded offscreen");
            RestartPendingWork()[0].Review(); await SettleAsync(); Check(files.Count==0 && toolWorkspace.IsLoaded,"sourceless pending review opens editable session");
            // Discard, move to settings and go back through history; the composition and its
            // angles must stay gone.
            await CloseWithAsync("SecondaryButton"); ShowSettings(); Travel(-1); await SettleAsync(); Check(!RestartHasSession && mergeAngles.Count==0,"closed empty composition clears angles and stays closed through history");
            // The organizer opens with both files, and excluding source 0 must push undo state.
            await OpenOrganizerFilesAsync(new[]{source,second}); await SettleAsync(); ExcludeOrganizerSource(0); Check(RestartLayoutChanged() && layoutUndo.Count>0,"organizer remove retains undo and pending composition");
            // RestoreLayout(false) undoes the exclusion before discard clears the organizer state.
            ExcludeOrganizerSource(1); Check(pageLayout.Count==0 && RestartHasSession,"empty organizer still guarded until explicit close"); RestoreLayout(false); Check(pageLayout.Count>0,"organizer remove undo restores pages"); await CloseWithAsync("SecondaryButton"); ShowSettings(); Travel(-1); await SettleAsync();
            Check(!RestartHasSession && layoutUndo.Count==0 && organizerSources.Count==0,"organizer explicit close clears only its provenance/undo/checkpoint");
            // The reader opens source alongside a watermark draft on second, and closing the
            // reader must drop only ReaderSource.
            await FreshAsync("watermark"); files.Add(second); watermark.Text="READER DOES NOT DISCARD"; ShowPdfReader(false); await pdfReader.OpenAsync(source); await SettleAsync(); pdfReader.CloseReaderDocument(); Check(pdfReader.ReaderSource is null && RestartPendingWork().Count==1,"reader close preserves tool draft and releases only reader");
            ShowSettings(); ShowPdfReader(); await SettleAsync(); Check(pdfReader.ReaderSource is null,"reader history/auto-open cannot resurrect explicitly closed read session");
            // The close runs before the open finishes, and the finished open must not reattach the
            // source.
            var pendingReaderOpen=pdfReader.OpenAsync(source); pdfReader.CloseReaderDocument(); await pendingReaderOpen;
            Check(pdfReader.ReaderSource is null,"async reader open completed after close cannot reattach source");
            RestartPendingWork()[0].Review(); await SettleAsync(); await CloseWithAsync("SecondaryButton");
            await FreshAsync("watermark"); files.Add(second); watermark.Text="EDITOR OTHER TOOL"; ShowLiveEditor(true); await liveEditor.OpenAsync(source); await SettleAsync();
            // The editor runs its own close checks with this window's check, settle, dialog lookup
            // and button helpers, so its results land in this report.
            await liveEditor.AuditDocumentCloseEditorAsync(directory,Check,SettleAsync,GetCloseDialog,InvokeDialogButton);
            Check(RestartPendingWork().Count==1 && RestartPendingWork()[0].Tool=="Watermark","closed editor preserves other document/tool draft and removes only editor work");
            RestartPendingWork()[0].Review(); await SettleAsync(); await CloseWithAsync("SecondaryButton");
            Check(!RestartHasSession,"closing remaining tool releases final pending work");
            await FreshAsync("watermark"); files.Add(source); await SettleAsync();
            // Toolbar buttons are found by automation name and invoked through their automation
            // peer, as a click would.
            var nativeCloseButton=Descendants(body).OfType<Button>().First(b=>AutomationProperties.GetName(b)=="Tutup dokumen");
            ((IInvokeProvider)new ButtonAutomationPeer(nativeCloseButton).GetPattern(PatternInterface.Invoke)).Invoke(); await SettleAsync(); Check(files.Count==0 && !RestartHasSession,"native toolbar close button follows session contract for pristine document");
            await FreshAsync("watermark"); files.Add(source); await SettleAsync();
            var nativeSourceRemove=Descendants(body).OfType<Button>().First(b=>AutomationProperties.GetName(b)=="Keluarkan dari daftar");
            ((IInvokeProvider)new ButtonAutomationPeer(nativeSourceRemove).GetPattern(PatternInterface.Invoke)).Invoke(); await SettleAsync(); Check(files.Count==0 && RestartHasSession,"native source-list remove action retains sourceless draft"); await CloseWithAsync("SecondaryButton");
            await FreshAsync("pdf-jpg"); files.Add(source); await SettleAsync();
            var nativeInputRemove=Descendants(body).OfType<Button>().First(b=>AutomationProperties.GetName(b)=="Keluarkan PDF dari daftar, bukan hapus file");
            ((IInvokeProvider)new ButtonAutomationPeer(nativeInputRemove).GetPattern(PatternInterface.Invoke)).Invoke(); await SettleAsync(); Check(files.Count==0 && RestartHasSession,"native JPG input remove action retains draft"); await CloseWithAsync("SecondaryButton");
            // Unlock gets only a password. Switching to rotate and discarding it must leave the
            // unlock draft and its credential in toolSessionSecrets.
            await FreshAsync("unlock"); files.Add(source); password.Password="synthetic-only-secret"; await FreshAsync("rotate"); files.Add(second); rotation.SelectedIndex=1; await CloseWithAsync("SecondaryButton");
            Check(RestartPendingWork().Count==1 && toolSessionSecrets.ContainsKey("unlock"),"password-only tool draft stays guarded across tools and other session close");
            RestartPendingWork()[0].Review(); await SettleAsync();
            // The credential must still be in the box but absent from the text RestartToolState
            // produces.
            Check(password.Password.Length>0 && !RestartToolState("unlock",CurrentToolDraft()).Contains(password.Password,StringComparison.Ordinal),"review retains session credential without serializing it");
            await CloseWithAsync("SecondaryButton");
            Check(!RestartHasSession && toolSessionSecrets.Count==0,"discard releases only ended session credential");
            // Compares against the hash taken right after the close-dialog save, across every
            // later scenario.
            Check(savedHash==Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(savedOutput))),"saved output preserved byte-for-byte");
            var sourceHashAfter=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)));Check(sourceHash==sourceHashAfter,"original source hash unchanged");
        }
        catch(Exception ex){report.Add("ERROR "+ex.GetType().Name+": "+ex.Message+" | "+new StackTrace(ex,true)); Environment.ExitCode=1;}
        // Written after the catch, so the report is saved even when a step threw; in that case the
        // exception and its stack trace are already logged.
        File.WriteAllLines(Path.Combine(directory,"audit.txt"),report);
    }
}
