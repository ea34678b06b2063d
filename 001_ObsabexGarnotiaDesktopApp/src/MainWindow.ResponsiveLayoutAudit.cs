/*
 * Scripted layout audits for the main window that resize the root element or the native window,
 * switch between screens, tools, the reader, the editor, history and dialogs, and record the
 * outcome as text lines in an audit.txt under the app's base directory. Each audit first points
 * libraryTestPath at its own output folder and clears the saved jobs and chosen files, so it runs
 * against a synthetic PDF fixture instead of user data. Between steps it waits for layout to
 * settle before checking sizes, reachability and retained state. The process exit code is set from
 * the results, and some command-line flags narrow or extend a run.
 */
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Obsabex.Garnotia.Desktop.App;
using Windows.Storage.Pickers;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs the full responsive audit; when interactive is true, it leaves the reader open on the
    /// fixture and retitles the window once the checks finish.
    /// </summary>
    internal async Task AuditResponsiveAsync(bool interactive)
    {
        var output = Path.Combine(AppContext.BaseDirectory, "responsive-audit");
        Directory.CreateDirectory(output);
        // Pointing the library file into the audit folder, then clearing the saved jobs and file
        // lists, keeps later steps from reading or changing the user's library.
        libraryTestPath = Path.Combine(output, "library.json");
        savedJobs.Clear(); homeFiles.Clear(); chosenFiles.Clear();
        var report = new List<string>(); var failures = 0;
        // The local helpers below only forward to this LayoutAudit, so every check and screenshot
        // shares one output folder and one report list.
        var layout = new LayoutAudit { owner = this, output = output, report = report };
        // The checks of this audit are LayoutAudit's (Updater.cs, MainWindow.ExitDialogSessionAndHelperClasses.cs) over this report.
        Task Settle() => layout.Settle();
        void Expect(bool ok, string label) => layout.Check(ok, label);
        void Audit(string label) => layout.CheckReachable(label);
        Task Shot(string name) => layout.CaptureAsync(name);
        try
        {
            // A maximized or minimized window is restored first so that the sizes set later take
            // effect.
            var presenter = AppWindow.Presenter; if (presenter is OverlappedPresenter restore) restore.Restore();
            var source = Path.Combine(output, "Dokumen sintetis nama panjang untuk uji layout GARNOTIA 2026.pdf");
            // The hash is taken before any step runs and compared again near the end.
            WriteHistoryAuditFixture(source, 595, 842); var hash = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source));
            // Waits up to 50 × 100 ms, about five seconds, for the XAML root; if it is still null,
            // the next line throws and the catch records the failure.
            for(var wait=0;wait<50&&root.XamlRoot==null;wait++)await Task.Delay(100); await Settle();
            report.Add($"NATIVE_SCALE {(root.XamlRoot ?? throw new InvalidOperationException("XAML root not loaded")).RasterizationScale}; physical DPI unchanged; root fixed DIP cases are SIMULATED_CONTENT not hardware-DPI proof");
            // With --focused, the simulated size sweep and the empty-tool pass are skipped, while
            // every later step still runs.
            var focused=Environment.GetCommandLineArgs().Contains("--focused");
            var sizes=new (double W,double H)[] {(1093,500),(1600,820),(1280,650),(960,410),(1536,880),(1463,748),(1024,565),(1920,990),(720,1180),(3440,1360),(480,460),(640,340)};
            // The reader landing is started without awaiting its task; the Settle call after each
            // screen is the only wait before the check.
            var screens=new (string Name,Action Show)[] {("home-empty",ShowHome),("catalog",ShowCatalog),("favorites",ShowFavorites),("secured",ShowSecured),("assistant",ShowAssistant),("admin",ShowAdmin),("help",ShowHelp),("settings",ShowSettings),("reader-landing",()=>_=OpenPdfReaderAsync(string.Empty,false))};
            // The 12 sizes × 9 screens give 108 reachability checks. Screenshots are taken only at
            // widths 480 and 960, which here means (480,460) and (960,410), and only for five
            // screens, so 10 shots.
            foreach(var size in focused?Array.Empty<(double W,double H)>():sizes){root.Width=size.W;root.Height=size.H;responsiveSignature=null;foreach(var screen in screens){screen.Show();await Settle();Audit($"SIMULATED {size.W}x{size.H} {screen.Name}");if((size.W==480||size.W==960)&&screen.Name is "home-empty" or "settings" or "reader-landing" or "secured" or "assistant")await Shot($"simulated-{size.W}-{screen.Name}");}}
            // This adds the fixture, whose file name is long, to the home lists so that the
            // populated home layout is checked at 640×560.
            root.Width=640;root.Height=560;homeFiles.Add(source);chosenFiles.Add(source);ShowHome();await Settle();Audit("home populated long name");await Shot("home-populated");
            // stage.txt is overwritten before each tool, so after a crash it names the last tool
            // that was reached.
            foreach(var tool in focused?Array.Empty<ToolCard>():ToolCatalog.All){File.WriteAllText(Path.Combine(output,"stage.txt"),"empty "+tool.Id);ShowEmptyTool(tool);await Settle();Audit("empty-entry "+tool.Id);}
            // Setting Width and Height to NaN releases the fixed size, so the root follows the
            // native 720×720 window from here on.
            root.Width=root.Height=double.NaN;AppWindow.Resize(new SizeInt32(720,720));await Settle();
            // The finally block resets openingEmptyInput even if ShowTool throws. The fixture is
            // then added as input for every tool except word-pdf and images, and an extra 800 ms
            // pass lets the workspace react before the audit.
            foreach(var tool in ToolCatalog.All.Where(t=>t.Available&&t.Id!="edit")){File.WriteAllText(Path.Combine(output,"stage.txt"),"workspace "+tool.Id);openingEmptyInput=true;try{ShowTool(tool);}finally{openingEmptyInput=false;}File.WriteAllText(Path.Combine(output,"stage.txt"),"workspace-opened "+tool.Id);await Settle();files.Clear();if(tool.Id is not "word-pdf" and not "images")files.Add(source);await Task.Delay(800);await Settle();Audit("workspace "+tool.Id);}
            await OpenPdfReaderAsync(source,false);await Task.Delay(500);Expect(pdfReader.ReadingDocument!=null,"reader synthetic document loaded");
            // At each width the reader viewport must keep at least 40 DIP of height and get its
            // own screenshot.
            foreach(var width in new[]{480,640,960,1280}){root.Width=width;root.Height=540;responsiveSignature=null;await Settle();Audit($"reader loaded {width}");Expect(pdfReader.ReadingViewport.ActualHeight>=40,$"reader visible canvas {width}");await Shot($"reader-{width}");}
            var readerZoom=pdfReader.ReadingViewport.ZoomFactor; var readingPage=pdfReader.ReadingPage;
            // The width goes to 1200 and back to 640, then the height drops to 340, where at least
            // 30 DIP must remain. ReadingPage must still be the same object it was before these
            // resizes.
            root.Width=1200;await Settle();root.Width=640;await Settle();root.Height=340;await Settle();Expect(pdfReader.ReadingViewport.ActualHeight>=30,"reader short viewport remains usable");await Shot("reader-short");root.Height=540;Expect(pdfReader.ReadingPage==readingPage,"reader resize retains page identity");
            Expect(Descendants(root).OfType<Button>().Any(b=>AutomationProperties.GetName(b)=="Halaman"),"reader narrow thumbnails toggle available");
            await OpenEditorDocumentAsync(source);await Task.Delay(500);Expect(liveEditor.HasDocument,"editor synthetic document loaded");
            // ResponsiveDraft puts the editor into a draft state, and the state and selection are
            // kept to be compared after the resizes.
            liveEditor.ResponsiveDraft();var editorState=liveEditor.ResponsiveState;var chosen=liveEditor.ResponsiveSelection;
            foreach(var width in new[]{480,640,960,1280}){root.Width=width;root.Height=600;await Settle();Audit($"editor draft {width}");Expect(liveEditor.ResponsiveViewport.ActualHeight>=40,$"editor visible canvas {width}");await Shot($"editor-{width}");}
            root.Width=640;root.Height=340;await Settle();Audit("editor short viewport");Expect(liveEditor.ResponsiveViewport.ActualHeight>=30,"editor short viewport remains usable");await Shot("editor-short");
            // The draft must survive with the same state, the same selection and still be dirty;
            // Restore(false) is called only after that check.
            root.Height=600;await Settle();Expect(liveEditor.ResponsiveState==editorState&&liveEditor.ResponsiveSelection==chosen&&liveEditor.Dirty,"editor resize preserves draft and selection");liveEditor.Restore(false);
            SetHistoryPageVisible(false);ShowUnifiedResult([source],"Hasil sintetis dengan ringkasan panjang dan nama file panjang",ShowHome,null,null,null);root.Width=480;await Settle();Audit("result long name");await Shot("result-480");
            // Sixty jobs, each one minute older than the last, make the history list tall enough
            // to need scrolling.
            savedJobs.Clear();for(var i=0;i<60;i++)savedJobs.Add(new SavedJob(Guid.NewGuid(),DateTimeOffset.Now.AddMinutes(-i),"merge",[source],"Dokumen sintetis "+i));
            // At each width the gallery is rebuilt, then a preview is opened and its pending
            // render awaited if one exists. The back button must be found by its automation name
            // before the preview is closed.
            foreach(var width in new[]{480,640,960}){root.Width=width;root.Height=540;BuildHistoryGallery();await Settle();Audit("dense history "+width);Expect(historyViewport.ScrollableHeight>0,"dense history scroll reachable "+width);await OpenInternalPdfAsync(source);if(historyReaderRender!=null)await historyReaderRender;await Settle();Audit("history preview "+width);Expect(Descendants(root).OfType<Button>().Any(b=>AutomationProperties.GetName(b)=="Tutup preview"),"history preview back reachable "+width);CloseHistoryPreview();}
            // This logs the native pixel size against the root DIP size and the scale, so the two
            // can be compared.
            root.Width=root.Height=double.NaN;AppWindow.Resize(new SizeInt32(800,640));ShowCatalog();await Settle();report.Add($"NATIVE_WINDOW pixels={AppWindow.Size.Width}x{AppWindow.Size.Height}; rootDIP={root.ActualWidth:0.0}x{root.ActualHeight:0.0}; scale={(root.XamlRoot ?? throw new InvalidOperationException("XAML root not loaded")).RasterizationScale}");Audit("native restored catalog");await Shot("native-restored-catalog");
            // WaitAsync throws a TimeoutException after 20 s, and the catch records it as a
            // failure. The reader view may exceed the history page's height by at most 1 DIP.
            await OpenPdfReaderAsync(source,false).WaitAsync(TimeSpan.FromSeconds(20));await Settle();Expect(pdfReader.View.ActualHeight<=historyPage.ActualHeight+1&&pdfReader.ReadingViewport.ActualHeight>=30,"return from history keeps reader canvas inside host viewport");
            ShowLiveEditor(false);await Settle();Expect(liveEditor.View.ActualHeight<=historyPage.ActualHeight+1&&liveEditor.ResponsiveViewport.ActualHeight>=30,"return from history keeps editor canvas inside host viewport");
            // A hash that differs from the one taken at the start means some step wrote to the
            // source fixture.
            ShowCatalog();await Settle();Expect(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)).SequenceEqual(hash),"source PDF SHA256 unchanged");
            report.Add("NOT_TESTED physical DPI changes, monitor move, Windows text scale, physical touch and screen reader UAT");
            if(interactive){await OpenPdfReaderAsync(source,false);Title="OBSABEX GARNOTIA — RESPONSIVE SYNTHETIC AUDIT";}
        }
        catch(Exception error){failures++;report.Add("FAIL EXCEPTION "+error);}finally{File.WriteAllLines(Path.Combine(output,"audit.txt"),report);Environment.ExitCode=failures>0?1:0;}
    }
    /// <summary>
    /// This run has no try or finally, so audit.txt is rewritten after every cycle and a crash
    /// keeps the results written up to that point.
    /// </summary>
    internal async Task AuditResponsivePreviewAsync()
    {
        var output=Path.Combine(AppContext.BaseDirectory,"responsive-preview");Directory.CreateDirectory(output);libraryTestPath=Path.Combine(output,"library.json");savedJobs.Clear();homeFiles.Clear();chosenFiles.Clear();var source=Path.Combine(output,"source.pdf");WriteHistoryAuditFixture(source,595,842);
        for(var i=0;i<50&&root.XamlRoot==null;i++)await Task.Delay(100);var presenter=AppWindow.Presenter;if(presenter is OverlappedPresenter restore)restore.Restore();AppWindow.Resize(new SizeInt32(800,640));root.UpdateLayout();await Task.Delay(300);await OpenPdfReaderAsync(source,false).WaitAsync(TimeSpan.FromSeconds(20));
        Title="OBSABEX GARNOTIA — RESPONSIVE SYNTHETIC PREVIEW";
        // --preview-empty-history leaves the job list empty, and otherwise it gets 60 jobs.
        var flags=Environment.GetCommandLineArgs();savedJobs.Clear();for(var i=0;i<(flags.Contains("--preview-empty-history")?0:60);i++)savedJobs.Add(new SavedJob(Guid.NewGuid(),DateTimeOffset.Now.AddMinutes(-i),"merge",[source],"Dokumen sintetis "+i));
        // The native window is set to width+16 by 619 pixels, so 480 gives 496×619. With
        // --preview-history-only, the preview is neither opened nor closed.
        foreach(var width in new[]{480,640,960}){AppWindow.Resize(new SizeInt32(width+16,619));await Task.Delay(300);BuildHistoryGallery();root.UpdateLayout();await Task.Delay(300);if(!Environment.GetCommandLineArgs().Contains("--preview-history-only")){await OpenInternalPdfAsync(source).WaitAsync(TimeSpan.FromSeconds(20));if(historyReaderRender!=null)await historyReaderRender.WaitAsync(TimeSpan.FromSeconds(20));}if(!Environment.GetCommandLineArgs().Contains("--preview-history-only"))CloseHistoryPreview();await Task.Delay(300);}
        AppWindow.Resize(new SizeInt32(800,640));ShowCatalog();root.UpdateLayout();await Task.Delay(300);
        var report=new List<string>();
        // Four catalog-to-reader round trips check that an image with a source is present and that
        // the reader height stays within the history page.
        for(var cycle=0;cycle<4;cycle++)
        {
            ShowCatalog();await Task.Delay(300);await OpenPdfReaderAsync(source,false).WaitAsync(TimeSpan.FromSeconds(20));root.UpdateLayout();await Task.Delay(800);
            var rendered=Descendants(pdfReader.View).OfType<Image>().Any(i=>i.Source!=null);report.Add((rendered?"PASS ":"FAIL ")+"catalog to retained reader cycle "+cycle);
            var bounded=pdfReader.View.ActualHeight<=historyPage.ActualHeight+1&&pdfReader.ReadingViewport.ActualHeight>=30;report.Add((bounded?"PASS ":"FAIL ")+"reader canvas bounded after history cycle "+cycle);
            File.WriteAllLines(Path.Combine(output,"audit.txt"),report);
        }
        // Only with --preview-stability-exit does it idle 60 s, log a pass and exit the app;
        // without it, the window stays open.
        if(flags.Contains("--preview-stability-exit")){await Task.Delay(60000);report.Add("PASS native idle survives 60 seconds after navigation");File.WriteAllLines(Path.Combine(output,"audit.txt"),report);Microsoft.UI.Xaml.Application.Current.Exit();}
    }
    /// <summary>
    /// The exit code is 1 when any report line starts with "FAIL", whether it came from a check or
    /// from the catch.
    /// </summary>
    internal async Task AuditResponsiveDialogsAsync()
    {
        var output=Path.Combine(AppContext.BaseDirectory,"responsive-dialogs");Directory.CreateDirectory(output);libraryTestPath=Path.Combine(output,"library.json");savedJobs.Clear();homeFiles.Clear();chosenFiles.Clear();defaultFolder="Folder sintetis lokal";var report=new List<string>();
        var layout=new LayoutAudit{owner=this,output=output,report=report};
        Task Settle()=>layout.Settle(); void Expect(bool ok,string label)=>layout.Check(ok,label);
        try
        {
            for(var i=0;i<50&&root.XamlRoot==null;i++)await Task.Delay(100);var presenter=AppWindow.Presenter;if(presenter is OverlappedPresenter restore)restore.Restore();
            foreach(var size in new[]{(480,340),(640,500),(960,650)})
            {
                // The window size is scaled from DIP to physical pixels, so (480,340) at a scale
                // of 1.5 gives (496×1.5, 419×1.5), which the int cast truncates to 744×628.
                root.Width=root.Height=double.NaN;var scale=root.XamlRoot.RasterizationScale;AppWindow.Resize(new SizeInt32((int)((size.Item1+16)*scale),(int)((size.Item2+79)*scale)));await Settle();
                // The settings button is focused before the drawer opens, so the focus check at
                // close has a known target.
                ShowSettings();await Settle();aboutSettingsButton!.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);ShowAboutDrawer(aboutSettingsButton!);await Settle();
                Expect(aboutPanel!=null&&aboutPanel.ActualWidth<=root.ActualWidth+1&&aboutPanel.ActualHeight<=root.ActualHeight+1,$"about native bounds {size}");
                // Each expected name must appear exactly once and the counts must match, so a
                // missing, extra or duplicate action fails the check.
                var expectedActions=new[]{"Tutup Tentang aplikasi","Periksa update","Riwayat versi","Panduan penggunaan","Laporkan masalah","Lisensi komponen","Detail teknis","Salin info aplikasi"};var actualActions=aboutButtons.Select(AutomationProperties.GetName).ToArray();Expect(actualActions.Length==expectedActions.Length&&expectedActions.All(name=>actualActions.Count(actual=>actual==name)==1),$"about named actions {size}");
                // The last about button's bounds are mapped into root coordinates, and it must lie
                // fully inside the root, with 1 DIP of tolerance at the bottom and right.
                var footer=aboutButtons[^1];var bounds=footer.TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0,0,footer.ActualWidth,footer.ActualHeight));Expect(bounds.Top>=0&&bounds.Bottom<=root.ActualHeight+1&&bounds.Right<=root.ActualWidth+1,$"about copy footer reachable {size}");
                // At the 650-high size the check passes without scrolling; the smaller sizes must
                // have scrollable content.
                Expect(Descendants(aboutPanel!).OfType<ScrollViewer>().First().ScrollableHeight>0||size.Item2>=650,$"about content scrolls on short viewport {size}");
                CloseAboutDrawer();await Settle();Expect(!messageOpen&&Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot)==aboutSettingsButton,$"about closes and restores focus {size}");
                // The task from ShowLicenses is kept but awaited only after dialog.Hide(), because
                // awaiting it here would wait until the dialog is closed.
                var pending=ShowLicenses();await Settle();
                // Every open popup's child and all of its descendants are searched for the dialog;
                // First throws when none is found, and the catch logs that.
                var popups=Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot);var dialog=popups.SelectMany(e=>Descendants(e.Child).Prepend(e.Child)).OfType<ContentDialog>().First();
                var buttons=Descendants(dialog).OfType<Button>().Where(b=>b.Visibility==Visibility.Visible&&b.ActualHeight>0).ToArray();Expect(buttons.Length>0&&buttons.All(b=>b.ActualWidth<=root.ActualWidth+1&&b.ActualHeight<=root.ActualHeight+1),$"license dialog close action bounded {size}");
                // Unlike the other bounds checks, this one allows no 1 DIP tolerance.
                var content=(FrameworkElement)dialog.Content;Expect(content.ActualWidth<=root.ActualWidth&&content.ActualHeight<=root.ActualHeight,$"license scroll content bounded {size}");
                dialog.Hide();await pending;await Settle();Expect(!messageOpen,$"license dismissal releases modal state {size}");
                // The update check must leave no modal open, must finish and must not change the
                // running version.
                var version=SafeRunningVersion();await CheckLocalUpdateAsync();Expect(!messageOpen&&!checkingUpdate&&SafeRunningVersion()==version,$"audit guard prevents updater mutation {size}");
            }
            report.Add("NOT_TESTED physical DPI, screen reader and user updater installation");
        }
        catch(Exception error){report.Add("FAIL "+error);}finally{File.WriteAllLines(Path.Combine(output,"audit.txt"),report);Environment.ExitCode=report.Any(l=>l.StartsWith("FAIL",StringComparison.Ordinal))?1:0;}
    }
    /// <summary>
    /// Builds a draft from the current tool inputs; ToArray takes a snapshot of files, so later
    /// changes to the list do not affect the draft.
    /// </summary>
    private ToolDraft CurrentToolDraft()=>new(files.ToArray(),pages.Text,watermark.Text,outputName.Text,rotation.SelectedIndex,margin.Value,outputQuality);
}
