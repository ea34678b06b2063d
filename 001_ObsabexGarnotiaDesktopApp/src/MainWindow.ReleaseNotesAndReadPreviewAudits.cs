/*
 * Runs two self-check audits against the live window and supplies the release-notes dialogs they
 * exercise. The read-preview audit points the library at an isolated file and builds synthetic
 * PDFs. It then drives real buttons and preview panels through a hook that inspects each read
 * dialog, and compares SHA-256 hashes to confirm the sources are unchanged. The release-notes
 * audit drives update confirmation, version history, startup notes and the About drawer at three
 * window widths, checking text, default buttons and focus. Each audit writes its PASS/FAIL lines
 * to its own audit.txt under the application base directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Storage.Pickers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using Obsabex.Garnotia.LocalPdf;
using WinRT.Interop;
using Windows.System;
using Windows.UI.Core;
using Windows.Storage;
using Windows.Data.Pdf;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Drives every read-preview entry point in a fixed order and counts the dialogs the hook
    /// inspects. The expected totals are 1 after the home preview, still 1 after opening the
    /// reader, 2 after the explicit result preview, and 5 after the editor drafts. Reordering steps
    /// or adding a dialog-opening step shifts these counts.
    /// </summary>
    internal async Task AuditReadPreviewsAsync()
    {
        // Redirecting libraryTestPath and clearing favorites and saved jobs keeps the audit from
        // reading or writing the user's real library. The finally block resets the path to null.
        string output=Path.Combine(AppContext.BaseDirectory,"read-preview-audit"); Directory.CreateDirectory(output);
        libraryTestPath=Path.Combine(output,"isolated-library.json"); libraryUnreadable=false; favorites.Clear(); savedJobs.Clear();
        // Check records a labelled PASS or FAIL line and continues. Only a thrown exception stops
        // the run early.
        List<string> report=new(); void Check(bool condition,string label)=>report.Add((condition?"PASS ":"FAIL ")+label);
        try
        {
            // A fixed window size keeps the captured previews and layout comparable between runs.
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1586,1000));
            string source=Path.Combine(output,"synthetic-source.pdf"); WriteHistoryAuditFixture(source,595,842);
            // This hash, taken before any preview opens, is compared at the end to show that no
            // preview path writes to the source file.
            byte[] originalHash=System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source));
            // A fresh GUID in the name keeps each run's editable fixture from colliding with a
            // file left by an earlier run.
            string editable=Path.Combine(output,"synthetic-editable-"+Guid.NewGuid().ToString("N")+".pdf");
            // Asks the worker for an "edit" of the source with one text mark on page 0, producing
            // a PDF that carries original text. The editor draft checks later open this file.
            PdfReply editableReply=await WorkerClient.RunAsync(new PdfRequest("edit",[source],editable,"","",90,20,"","",null,null,[new EditorMark(0,"text",40,120,300,35,"EDITABLE ORIGINAL",16,"#111827",null,0,-1,"","",false)],"original"),CancellationToken.None);
            Check(editableReply.Success,"editable original-text fixture produced by admitted worker");
            byte[] editableHash=System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(editable));
            // The hook scope holds the shared report, output folder and window, so dialog checks
            // and captures append to the same audit.txt as the rest of the audit.
            var previews=new ReadPreviewHookScope{audit=new ReadPreviewAuditScope{report=report,output=output,owner=this}};
            // While auditReadDialog is set, each read dialog is handed to the hook for inspection.
            // It is cleared in finally so normal use never runs the check.
            auditReadDialog=previews.CheckReadDialogAsync;
            // The 1500 ms delay gives the home screen time to build and render its preview before
            // the button is invoked by name.
            homeFiles.Add(source); chosenFiles.Add(source); BuildDocumentHome(); root.UpdateLayout(); await Task.Delay(1500);
            InvokeNamedButton("Perluas preview",root);
            // Polls every 100 ms for up to 150 rounds, about 15 seconds, and stops early once the
            // hook reports success or a failure.
            for(int i=0;i<150 && !previews.dialogChecked && previews.dialogFailure==null;i++) await Task.Delay(100);
            Check(previews.dialogChecked && previews.dialogFailure==null,"home enlarged preview exercises shared scroll: "+previews.dialogFailure);
            // Waits up to about 3 seconds for the dialog to close, so the next screen is not built
            // underneath an open modal.
            for(int i=0;i<30 && messageOpen;i++) await Task.Delay(100);
            Check(!messageOpen && chosenFiles.Contains(source),"home preview closes without changing document selection");
            ShowUnifiedResult([source],"Synthetic saved result",ShowHome); root.UpdateLayout(); await Task.Delay(300);
            InvokeNamedButton("Buka hasil",root);
            // The reader stores a full path, so the comparison uses Path.GetFullPath. A relative
            // source would otherwise never match.
            for(int i=0;i<150 && pdfReader?.ReaderSource!=Path.GetFullPath(source);i++) await Task.Delay(100);
            // checkedDialogs must still be 1 here: opening the result goes straight to the full
            // reader and must not open a read dialog.
            Check(pdfReader?.ReaderSource==Path.GetFullPath(source) && pdfReader.Visible && previews.checkedDialogs==1,"actual saved-result button opens exact result in full GARNOTIA reader");
            ShowUnifiedResult([source,editable],"Synthetic saved results",ShowHome); root.UpdateLayout(); await Task.Delay(300);
            InvokeNamedButton("Preview hasil",root);
            for(int i=0;i<150 && previews.checkedDialogs<2 && previews.dialogFailure==null;i++) await Task.Delay(100);
            Check(previews.checkedDialogs==2 && previews.dialogFailure==null,$"explicit result preview exercises shared native preview (count={previews.checkedDialogs}, failure={previews.dialogFailure})");
            for(int i=0;i<30 && messageOpen;i++) await Task.Delay(100);
            BeginScreen("Preview audit","Synthetic fixture"); SetHistoryPageVisible(false);
            var sourcePanel=PreviewPanel(source,0,0,""); body.Children.Add(sourcePanel); root.UpdateLayout(); await Task.Delay(1200);
            // Selects the zoomable ScrollViewer the shared reader creates. First throws if the
            // panel does not use that surface, and the catch records it as a FAIL line.
            ScrollViewer scroll=Descendants(sourcePanel).OfType<ScrollViewer>().First(v=>v.ZoomMode==ZoomMode.Enabled);
            Check(scroll.Content is Canvas && scroll.ScrollableHeight>0,"tool source PreviewPanel uses continuous document surface");
            await previews.audit.CaptureAsync("tool-source-preview");
            body.Children.Clear(); await Task.Delay(200);
            // The Canvas reference is kept after the panel is removed. An empty child list shows
            // that unloading the panel drops its rendered page frames.
            Check(((Canvas)scroll.Content).Children.Count==0,"removing source preview releases document frames");
            var resultPanel=PreviewPanel(source,0,0,""); body.Children.Add(resultPanel); root.UpdateLayout(); await Task.Delay(1200);
            Check(Descendants(resultPanel).OfType<ScrollViewer>().Any(v=>v.ZoomMode==ZoomMode.Enabled && v.Content is Canvas),"saved result factory reuses shared reader");
            body.Children.Clear();
            await OpenEditorDocumentAsync(editable); await Task.Delay(300);
            // The editor reports its draft checks through the same Check delegate, so they appear
            // inline in this report. Its three read dialogs bring the hook count from 2 to 5.
            await liveEditor.AuditReadPreviewDraftAsync(Check);
            Check(previews.checkedDialogs==5 && previews.dialogFailure==null,"editor source dialogs pass embedded scroll checks for object, inline and original-text drafts");
            Check(new System.Security.Cryptography.SHA256Managed().ComputeHash(File.ReadAllBytes(source)).SequenceEqual(originalHash),"preview entry points leave source SHA256 unchanged");
            Check(new System.Security.Cryptography.SHA256Managed().ComputeHash(File.ReadAllBytes(editable)).SequenceEqual(editableHash),"original-text draft preview leaves editable source SHA256 unchanged");
            // Records what this automation cannot verify, so the report is not read as full
            // coverage.
            report.Add("MANUAL_REQUIRED physical mouse/touchpad/pinch, screen reader UAT; editor source read excludes unsaved draft appearance");
        }
        catch(Exception error){report.Add("FAIL "+error.Message);Environment.ExitCode=1;}
        finally{auditReadDialog=null;libraryTestPath=null;await File.WriteAllLinesAsync(Path.Combine(output,"audit.txt"),report);}
    }
    /// <summary>
    /// The dialog itself is ShowReadPreviewAsync (MainWindow.ReadPreviewAndJpgSelfTestMode.cs); this keeps the name and defaults
    /// its callers use.
    /// </summary>
    Task ShowReadPreviewDialogAsync(string input,PdfDocument? loaded=null,int page=0,string? explanation=null)=>ShowReadPreviewAsync(input,loaded,page,explanation);
    /// <summary>
    /// Exercises the release-notes flows with real dialogs and records each result. The exit code
    /// is 1 when any line starts with FAIL and 0 otherwise.
    /// </summary>
    internal async Task AuditReleaseNotesAsync()
    {
        string output=Path.Combine(AppContext.BaseDirectory,"release-notes-audit"); Directory.CreateDirectory(output);
        List<string> report=[]; void Check(bool condition,string label)=>report.Add((condition?"PASS ":"FAIL ")+label);
        try{
            // The notes come from files under the application base directory for the running
            // product version, so no network is involved.
            var notes=ReleaseNotes.Read(AppContext.BaseDirectory,ApplicationVersion.Running().ProductVersion); Check(notes!=null,"offline bundled notes read without network");
            ShowHome(); await SettleAsync();
            // Each startup-safety check sets one blocking condition, reads the property, then
            // clears the condition before the next check.
            run.Focus(FocusState.Programmatic); messageOpen=true; Check(!ReleaseNotesStartupSafe,"safety or recovery modal defers startup"); messageOpen=false;
            importing=true; Check(!ReleaseNotesStartupSafe,"processing defers startup"); importing=false; ShowSettings(); await SettleAsync(); Check(!ReleaseNotesStartupSafe,"active settings interaction defers startup");
            var opener=Descendants(root).OfType<Button>().Single(b=>AutomationProperties.GetName(b)=="Tentang OBSABEX GARNOTIA");
            // Only BuildId differs from the running identity. The dialog must show the display
            // version and keep this build string hidden.
            var next=ApplicationVersion.Running() with{BuildId="20261004-140000-bbbbbbbb"};
            foreach(int width in new[]{1440,820,620}){
                // Widths 1440, 820 and 620 are tested. The widest uses height 1000 and the others
                // 650. Focus goes to the About opener first, so focus restoration can be checked
                // against it.
                AppWindow.Resize(new Windows.Graphics.SizeInt32(width,width==1440?1000:650)); await SettleAsync(); opener.Focus(FocusState.Programmatic);
                // The confirmation task is started but not awaited yet. The audit interacts with
                // the open dialog and only awaits the result after dismissing it.
                var confirmation=ConfirmNotesUpdateAsync("Update lokal tersedia",next,notes,"Pasang update","Dokumen tetap lokal. Versi lama dipertahankan.");
                await SettleAsync(); var dialog=await FindOpenDialogAsync(); var texts=Descendants(dialog).OfType<TextBlock>().Select(t=>t.Text).ToArray();
                Check(texts.Any(t=>t=="Versi saat ini: "+SafeRunningVersion())&&texts.Any(t=>t=="Versi tujuan: "+next.Display),"running and chosen identity "+width); Check(notes.Releases[0].Summary.All(t=>texts.Contains("• "+t)),"exact summary "+width); Check(!texts.Any(t=>t.Contains(next.BuildId,StringComparison.Ordinal)),"technical build hidden "+width); Check(dialog.DefaultButton==ContentDialogButton.Close,"safe cancel default "+width);
                var details=Descendants(dialog).OfType<Button>().Single(b=>AutomationProperties.GetName(b)=="Lihat detail perubahan"); Check(details.IsEnabled&&details.MinHeight>=0,"accessible detail action "+width);
                await CapturePanelAsync(report,output,dialog,"before-update-"+width); InvokeButton(details); await SettleAsync(); dialog=await FindOpenDialogAsync(); texts=Descendants(dialog).OfType<TextBlock>().Select(t=>t.Text).ToArray();
                // For each category, the expected heading count is the number of releases with a
                // non-empty list. For example, if two releases list fixes, "Perbaikan" must appear
                // exactly twice, and a category with no entries must not appear.
                var categories=new[]{("Fitur baru",notes.Releases.Count(r=>r.Features.Length>0)),("Peningkatan",notes.Releases.Count(r=>r.Improvements.Length>0)),("Perbaikan",notes.Releases.Count(r=>r.Fixes.Length>0)),("Batasan yang diketahui",notes.Releases.Count(r=>r.Limitations.Length>0))};
                Check(dialog.Title as string=="Riwayat versi" && categories.All(category=>texts.Count(t=>t==category.Item1)==category.Item2),"details shows populated categories and hides empty categories "+width);
                var scroll=(ScrollViewer)dialog.Content!; Check(scroll.HorizontalScrollBarVisibility==ScrollBarVisibility.Disabled,"wrapped history "+width);
                // Scrolling to ScrollableHeight before the second capture records the end of the
                // history, not only its top.
                await CapturePanelAsync(report,output,dialog,"history-top-"+width); scroll.ChangeView(null,scroll.ScrollableHeight,null);
                // Hiding the history dialog returns to the confirmation. That second dialog is
                // found again and hidden, so the awaited result is false, which counts as a
                // cancel.
                await CapturePanelAsync(report,output,dialog,"history-bottom-"+width); dialog.Hide(); await SettleAsync(); dialog=await FindOpenDialogAsync(); dialog.Hide(); bool accepted=await confirmation;
                Check(!accepted,"detail returns to exact confirmation then cancel "+width); Check(!messageOpen&&FocusManager.GetFocusedElement(root.XamlRoot)==opener,"focus restored "+width);
            }
            // Neither the confirmation nor the history may mark a version as seen. Only the
            // startup panel records it.
            var viewedBefore=ReleaseNotes.ReadViewed(ReleaseViewedPath); Check(viewedBefore.Versions.Length==0,"confirmation/history do not acknowledge startup panel");
            opener.Focus(FocusState.Programmatic); var startup=ShowStartupNotesAsync(notes); await SettleAsync(); var panelDialog=await FindOpenDialogAsync();
            Check(panelDialog.Title as string=="Yang baru di GARNOTIA "+notes.ProductVersion,"actual running product startup heading"); Check(panelDialog.CloseButtonText=="Mulai menggunakan" && panelDialog.PrimaryButtonText=="Lihat detail perubahan","startup actions");
            // The seen version must already be saved while the panel is still open, which is what
            // the "successful display" label checks.
            Check(ReleaseNotes.ReadViewed(ReleaseViewedPath).Versions.Contains(notes.ProductVersion),"successful display persists seen version"); await CapturePanelAsync(report,output,panelDialog,"after-startup-620"); panelDialog.Hide(); await startup;
            Check(!messageOpen&&FocusManager.GetFocusedElement(root.XamlRoot)==opener,"startup dismiss restores focus");
            ShowAboutDrawer(opener); await SettleAsync(); Check(aboutButtons.Any(b=>AutomationProperties.GetName(b)=="Riwayat versi"),"About history available after acknowledgment");
            InvokeButton(aboutButtons.Single(b=>AutomationProperties.GetName(b)=="Riwayat versi")); await SettleAsync(); var history=await FindOpenDialogAsync(); Check(aboutOverlay==null && history.Title as string=="Riwayat versi","About closes before history"); history.Hide();
            // Passing null notes with a bare build identity checks that the fallback text appears
            // in both the confirmation and its details. No current-release category such as
            // "Perbaikan" may appear there.
            await SettleAsync(); var fallback=ConfirmNotesUpdateAsync("Update lokal tersedia",new ApplicationVersion.Identity(null,null,"20261004-150000-cccccccc"),null,"Pasang update","Paket lama."); await SettleAsync(); var missing=await FindOpenDialogAsync(); Check(Descendants(missing).OfType<TextBlock>().Any(t=>t.Text.Contains("Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku.",StringComparison.Ordinal)),"honest unavailable selected notes"); InvokeButton(Descendants(missing).OfType<Button>().Single(b=>AutomationProperties.GetName(b)=="Lihat detail perubahan")); await SettleAsync(); missing=await FindOpenDialogAsync(); Check(Descendants(missing).OfType<TextBlock>().Any(t=>t.Text=="Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku.") && !Descendants(missing).OfType<TextBlock>().Any(t=>t.Text=="Perbaikan"),"legacy selected details never uses current notes"); missing.Hide(); await SettleAsync(); (await FindOpenDialogAsync()).Hide(); await fallback;
            report.Add("LIMIT Physical keyboard/pointer/DPI/multimonitor/screen-reader UAT not performed; native automation and real rendered controls only.");
        }catch(Exception error){report.Add("FAIL "+error.GetType().Name+": "+error.Message);}
        // Written after the try/catch, so the report file is produced whether or not an exception
        // occurred.
        File.WriteAllLines(Path.Combine(output,"audit.txt"),report); Environment.ExitCode=report.Any(l=>l.StartsWith("FAIL",StringComparison.Ordinal))?1:0;
    }
    /// <summary>
    /// The seen-versions file lives in the same folder as the preference file.
    /// </summary>
    static string ReleaseViewedPath => Path.Combine(Path.GetDirectoryName(PreferenceFile)!,"release-notes-viewed.json");
    /// <summary>
    /// The startup panel may open only when the window is loaded and no modal, restart or pending
    /// work is active. The reader must be hidden, the editor must hold no document, typing focus
    /// must not be in a text box, and the current screen must be home or the result screen. The
    /// screenIndex&gt;=0 test comes before the screens lookup.
    /// </summary>
    bool ReleaseNotesStartupSafe { get { return root.IsLoaded&&!messageOpen&&!RestartBusy&&RestartPendingWork().Count==0&&pdfReader?.Visible!=true&&liveEditor?.HasDocument!=true&&FocusManager.GetFocusedElement(root.XamlRoot) is not TextBox and not RichEditBox&&screenIndex>=0&&(screens[screenIndex].Title=="Mau mengerjakan apa hari ini?" || screens[screenIndex].Title=="Dokumen Anda siap"); } }
    /// <summary>
    /// Builds bullets from the first release entry's summary. When notes is null, the fallback line
    /// is the only bullet.
    /// </summary>
    static StackPanel NotesSummary(ReleaseNotes.Catalog notes){var panel=new StackPanel{Spacing=10};foreach(string text in notes?.Releases[0].Summary??["Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku."])panel.Children.Add(Copy("• "+text,14));return panel;}
    /// <summary>
    /// Lists every bundled release with its dated heading and categorised sections, or a single
    /// fallback line when no notes are available.
    /// </summary>
    async Task ShowReleaseHistoryAsync(ReleaseNotes.Catalog? notes=null)
    {
        // Returns without showing anything while another message is open, so the history never
        // stacks on top of a modal. When no notes are passed, they are read from the bundled
        // files.
        if(messageOpen)return; notes??=ReleaseNotes.Read(AppContext.BaseDirectory,ApplicationVersion.Running().ProductVersion);StackPanel content=new(){Spacing=16};
        // Dates must be in yyyy-MM-dd form, because ParseExact throws on any other format. They
        // are shown as day, Indonesian month name and year using the id-ID culture.
        if(notes==null||notes.Releases.Length==0)content.Children.Add(Copy("Catatan perubahan untuk paket ini belum tersedia. Versi dan pemeriksaan integritas tetap berlaku.",14));
        else foreach(var release in notes.Releases){content.Children.Add(new TextBlock{Text="GARNOTIA "+release.ProductVersion+" · "+DateOnly.ParseExact(release.Date,"yyyy-MM-dd").ToString("d MMMM yyyy",CultureInfo.GetCultureInfo("id-ID")),FontSize=21,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});AddSection("Fitur baru",release.Features,content);AddSection("Peningkatan",release.Improvements,content);AddSection("Perbaikan",release.Fixes,content);AddSection("Batasan yang diketahui",release.Limitations,content);}
        // The shared notes dialog sets messageOpen and restores the earlier focus, so callers get
        // the same modal handling as the startup panel.
        await ShowNotesDialogAsync("Riwayat versi",content,"Tutup");
    }
    /// <summary>
    /// Close is the default button. Disabling horizontal scrolling makes long notes wrap. Like
    /// PromptAppUpdateAsync, messageOpen is held while the dialog is up and the earlier focus is
    /// restored when it closes.
    /// </summary>
    async Task<ContentDialogResult> ShowNotesDialogAsync(string title,StackPanel content,string close,string? primary=null,Action? displayed=null){var item=new ContentDialog{XamlRoot=Content.XamlRoot,Title=title,CloseButtonText=close,PrimaryButtonText=primary??"",DefaultButton=ContentDialogButton.Close,MaxWidth=720,MinWidth=560,MaxHeight=760,Content=new ScrollViewer{HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(0,0,12,0),Content=content}};AutomationProperties.SetName(item,title);if(displayed!=null)item.Opened+=(_,_)=>displayed();var previousFocus=FocusManager.GetFocusedElement(root.XamlRoot) as Control;messageOpen=true;try{return await item.ShowAsync();}finally{messageOpen=false;previousFocus?.Focus(FocusState.Programmatic);}}
    /// <summary>
    /// The prompt itself is PromptAppUpdateAsync (MainWindow.CloseDocumentAndUpdatePrompts.cs); this keeps the name its callers use.
    /// </summary>
    Task<bool> ConfirmNotesUpdateAsync(string title,ApplicationVersion.Identity next,ReleaseNotes.Catalog? notes,string action,string explanation)=>PromptAppUpdateAsync(title,next,notes,action,explanation);
}
