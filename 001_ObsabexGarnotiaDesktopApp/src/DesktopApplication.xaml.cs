/*
 * Decides at launch which single mode the WinUI app runs in, reading command-line switches and a
 * few environment variables. Self-tests run without showing the main window and then exit. Audit
 * switches first prepare storage through static MainWindow calls, before the main window is built.
 * After the window is activated, one branch drives the window and usually exits. With no such
 * switch, a normal launch may open a PDF reader, a split file or the organizer. At each stage the
 * branches are checked in a fixed order, and the first matching branch returns, so the order
 * decides what wins when switches are combined.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace Obsabex.Garnotia.Desktop.App;

public sealed partial class DesktopApplication : Application
{
    /// <summary>
    /// Holds the activated main window for every path that gets past the self-tests; the self-test
    /// branches build their own MainWindow instances and never assign this field.
    /// </summary>
    private Window? window;

    /// <summary>
    /// The handler is attached before anything else and only records the exception; it never sets
    /// Handled, so the framework's default handling still follows.
    /// </summary>
    internal DesktopApplication() {
        UnhandledException += (_, e) => LocalDiagnostics.Record("xaml-unhandled", e.Exception);
        // Application.RequestedTheme can only be set while the application is starting, so the
        // light theme is fixed here in the constructor.
        RequestedTheme = ApplicationTheme.Light;
        InitializeComponent();
        // Layout-cycle tracing is only turned on when explicitly requested.
        if (Environment.GetCommandLineArgs().Contains("--trace-layout"))
            DebugSettings.LayoutCycleTracingLevel = LayoutCycleTracingLevel.High;
    }

    /// <summary>
    /// Dispatch runs in stages: self-tests, then storage preparation, then creating the window,
    /// then the restart handshake, then audits, and finally normal file opening; each stage depends
    /// on what the earlier stages have set up.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args) {
        // These self-test windows are constructed but never activated, and Exit follows each test,
        // so no visible shell appears for them.
        if (Environment.GetCommandLineArgs().Contains("--self-test-flow")) {
            new MainWindow().TestWorkspaceFlow();
            Exit();
            return;
        }
        if (Environment.GetCommandLineArgs().Contains("--self-test-library")) {
            new MainWindow().TestLibraryStorage();
            Exit();
            return;
        }
        if (Environment.GetCommandLineArgs().Contains("--self-test-split")) {
            // The split self-test is the only one here that needs no MainWindow instance at all.
            await SplitSelfTest.RunAsync();
            Exit();
            return;
        }
        if (Environment.GetCommandLineArgs().Contains("--self-test-jpg")) {
            await new MainWindow().RunJpgSelfTestAsync();
            Exit();
            return;
        }
        // None of these preparation blocks returns, so several can apply in one launch, and all of
        // them run before MainWindow is constructed. The calls without a comparer use the default
        // string equality, which is ordinal as well, so every switch is matched case-sensitively
        // as a whole token.
        if (Environment.GetCommandLineArgs().Contains("--audit-release-notes", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-about", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-update-completion", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-restart-parent", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-startup-window", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-online-update", StringComparer.Ordinal)
            || Environment.GetEnvironmentVariable("GARNOTIA_STARTUP_WINDOW_AUDIT") == "1"
            || Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE") == "1")
            MainWindow.PrepareRestartAuditStorage();
        // Word audit preparation is independent of the restart preparation above and can be
        // combined with it.
        if (Environment.GetCommandLineArgs().Contains("--audit-word", StringComparer.Ordinal))
            MainWindow.PrepareWordAuditStorage();
        // Contains matches whole tokens only, so "--audit-responsive" and
        // "--audit-responsive-preview" are distinct here and both appear in the list.
        if (Environment.GetCommandLineArgs().Contains("--audit-window-size", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-print", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-result-actions", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-ui-regression", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-responsive-preview", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-responsive", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-zoom-smoothness", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-zoom", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-reader-ui", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-font-compatibility", StringComparer.Ordinal)
            || Environment.GetCommandLineArgs().Contains("--audit-live-editor", StringComparer.Ordinal))
            MainWindow.PrepareOriginalFontAuditStorage();
        // Array.IndexOf returns the first occurrence of a switch or -1, and the "index + 1 <
        // Length" test makes sure a value token follows. For example, [exe,
        // "--audit-centered-home", "out"] gives index 1, and 2 < 3 holds, so "out" is passed on;
        // without the trailing value the switch is ignored.
        var homeAuditArgs = Environment.GetCommandLineArgs();
        var homeAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-centered-home");
        var catalogWidthAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-catalog-content-width");
        var appExitAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-app-exit");
        var organizerTransferAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-organizer-transfer");
        var organizerDesignAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-organizer-design");
        // PrepareCenteredAudit is shared by several audits, and the call order decides which
        // value is applied last when more than one of these switches is given.
        if (organizerDesignAuditIndex >= 0 && organizerDesignAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[organizerDesignAuditIndex + 1]);
        if (organizerTransferAuditIndex >= 0 && organizerTransferAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[organizerTransferAuditIndex + 1]);
        if (catalogWidthAuditIndex >= 0 && catalogWidthAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[catalogWidthAuditIndex + 1]);
        if (appExitAuditIndex >= 0 && appExitAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[appExitAuditIndex + 1]);
        // Preparation order differs from the later dispatch order. If "--audit-organizer-design A"
        // and "--audit-centered-home B" are both given, B is prepared last, and the home audit
        // branch is reached first and returns, so the organizer design audit never runs.
        var mergePanelAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-merge-panel");
        var savedResultAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-saved-result-fit");
        var mergeEmptyAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-merge-empty");
        var mergeCloseAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-merge-close-flow");
        if (mergeCloseAuditIndex >= 0 && mergeCloseAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[mergeCloseAuditIndex + 1]);
        if (mergeEmptyAuditIndex >= 0 && mergeEmptyAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[mergeEmptyAuditIndex + 1]);
        if (savedResultAuditIndex >= 0 && savedResultAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[savedResultAuditIndex + 1]);
        if (mergePanelAuditIndex >= 0 && mergePanelAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[mergePanelAuditIndex + 1]);
        if (homeAuditIndex >= 0 && homeAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[homeAuditIndex + 1]);
        // No later branch acts on this switch, so after this preparation the launch continues down
        // the ordinary startup path.
        var crashAuditIndex = Array.IndexOf(homeAuditArgs, "--audit-crash-stability");
        if (crashAuditIndex >= 0 && crashAuditIndex + 1 < homeAuditArgs.Length)
            MainWindow.PrepareCenteredAudit(homeAuditArgs[crashAuditIndex + 1]);
        // The window is created only after all preparation calls, and PrepareStartupWindow runs
        // before Activate so the first frame already shows the prepared state.
        window = new MainWindow();
        ((MainWindow)window).PrepareStartupWindow();
        window.Activate();
        var arguments = Environment.GetCommandLineArgs();
        // The restart handshake needs two value tokens after the switch, and this branch returns
        // in every case, so no audit or file-opening branch runs on a restart launch.
        var restartIndex = Array.IndexOf(arguments, "--restart-ready");
        if (restartIndex >= 0) {
            // Input to the window is blocked and the shell is frozen for the whole time the
            // protocol is being accepted; restoreShell is the delegate that undoes the freeze.
            var restoreShell = ((MainWindow)window).FreezeRestartStartup();
            window.Content.IsHitTestVisible = false;
            // When fewer than two values follow, short-circuit evaluation skips AcceptAsync and
            // the result is false. For example, [exe, "--restart-ready", "x"] gives index 1, and 3
            // < 3 fails, so the app exits.
            var accepted = restartIndex + 2 < arguments.Length && await RestartProtocol.AcceptAsync(arguments[restartIndex + 1], arguments[restartIndex + 2], MainWindow.RestartRunningVersion());
            // The shell is restored before the accept/reject decision, so the window is
            // interactive again on both paths.
            window.Content.IsHitTestVisible = true;
            restoreShell();
            // A rejected handshake ends this instance; only an accepted restart schedules the
            // release notes.
            if (!accepted)
                Exit();
            else ((MainWindow)window).ScheduleReleaseNotesStartup();
            // In the native fixture run, a presenter in any other state sets exit code 1, and the
            // marker file is written only on success.
            if (accepted && Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE") == "1") {
                // The restarted instance must be maximized with the title bar and resizing enabled before the fixture reports success.
                if (window.AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Maximized, HasTitleBar: true, IsResizable: true }) {
                    Environment.ExitCode = 1;
                    Exit();
                    return;
                }
                // The marker file goes into the application base directory and is written only
                // after the presenter check has passed.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "native-restart-committed.txt"), "Startup acknowledged, exact old process exited, new native instance committed; maximized with native title bar and resizing enabled.");
                Exit();
            }
            return;
        }
        // Each audit below drives the activated window; most of them end the process once their
        // await completes.
        if (homeAuditIndex >= 0 && homeAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).AuditCenteredHomeAsync(homeAuditArgs[homeAuditIndex + 1]);
            Exit();
            return;
        }
        if (catalogWidthAuditIndex >= 0 && catalogWidthAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).RunCatalogContentWidthAuditAsync(homeAuditArgs[catalogWidthAuditIndex + 1]);
            Exit();
            return;
        }
        if (appExitAuditIndex >= 0 && appExitAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).AuditAppExitLifecycle(homeAuditArgs[appExitAuditIndex + 1]);
            Exit();
            return;
        }
        // In interactive mode the window stays open after a successful design audit; a failure is
        // recorded and sets exit code 1.
        if (organizerDesignAuditIndex >= 0 && organizerDesignAuditIndex + 1 < homeAuditArgs.Length) {
            var interactive = homeAuditArgs.Contains("--interactive-organizer", StringComparer.Ordinal);
            try {
                await ((MainWindow)window).AuditOrganizerDesignAsync(homeAuditArgs[organizerDesignAuditIndex + 1], interactive);
            }
            catch (Exception error) {
                LocalDiagnostics.Record("organizer-design-audit", error);
                Environment.ExitCode = 1;
            }
            finally {
                // This reads the process-wide exit code, so any nonzero value set earlier in the
                // process also forces exit here, even in interactive mode.
                if (!interactive || Environment.ExitCode != 0)
                    Exit();
            }
            return;
        }
        // Unlike the design audit, the transfer audit always exits, whether it succeeds or fails,
        // because Exit sits in finally.
        if (organizerTransferAuditIndex >= 0 && organizerTransferAuditIndex + 1 < homeAuditArgs.Length) {
            try {
                await ((MainWindow)window).AuditOrganizerTransferAsync(homeAuditArgs[organizerTransferAuditIndex + 1]);
            }
            catch (Exception error) {
                LocalDiagnostics.Record("organizer-transfer-audit", error);
                Environment.ExitCode = 1;
            }
            finally {
                Exit();
            }
            return;
        }
        if (mergeCloseAuditIndex >= 0 && mergeCloseAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).RunMergeCloseAuditAsync(homeAuditArgs[mergeCloseAuditIndex + 1]);
            Exit();
            return;
        }
        if (savedResultAuditIndex >= 0 && savedResultAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).FinalDisplayResultAuditAsync(homeAuditArgs[savedResultAuditIndex + 1]);
            Exit();
            return;
        }
        if (mergeEmptyAuditIndex >= 0 && mergeEmptyAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).RunMergeEmptyAuditAsync(homeAuditArgs[mergeEmptyAuditIndex + 1]);
            Exit();
            return;
        }
        // With --interactive-merge the app keeps running after the merge panel audit instead of
        // exiting.
        if (mergePanelAuditIndex >= 0 && mergePanelAuditIndex + 1 < homeAuditArgs.Length) {
            await ((MainWindow)window).MergeCancelAuditAsync(homeAuditArgs[mergePanelAuditIndex + 1]);
            if (!homeAuditArgs.Contains("--interactive-merge", StringComparer.Ordinal)) Exit();
            return;
        }
        // From here on, switches are flags without values, read from the arguments array, which
        // holds the same content as homeAuditArgs.
        if (arguments.Contains("--audit-window-size", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditWindowSizeAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-print", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditPrintAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-result-actions", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditResultActionsAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-startup-window", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditStartupWindowAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-update-completion", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditUpdateCompletionAsync();
            Exit();
            return;
        }
        // This audit needs two value tokens and never calls Exit, so the app keeps running after
        // it returns.
        var restartAuditIndex = Array.IndexOf(arguments, "--audit-restart-parent");
        if (restartAuditIndex >= 0 && restartAuditIndex + 2 < arguments.Length) {
            await ((MainWindow)window).AuditNativeRestartAsync(arguments[restartAuditIndex + 1], arguments[restartAuditIndex + 2]);
            return;
        }
        var wordAuditIndex = Array.IndexOf(arguments, "--audit-word");
        if (wordAuditIndex >= 0 && wordAuditIndex + 1 < arguments.Length) {
            await ((MainWindow)window).RunWordPdfAuditAsync(arguments[wordAuditIndex + 1]);
            Exit();
            return;
        }
        if (arguments.Contains("--audit-release-notes", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditReleaseNotesAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-about", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditAboutDrawerAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-read-previews", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditReadPreviewsAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-zoom-smoothness", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditZoomSmoothnessAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-quality", StringComparer.Ordinal)) {
            await ((MainWindow)window).RunQualitySelfTestAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-online-update", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditOnlineUpdateAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-reader-ui", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditReaderUiAsync();
            Exit();
            return;
        }
        // The generic --interactive flag is shared by the ui-regression, responsive and zoom
        // audits and keeps the window open after each of them.
        if (arguments.Contains("--audit-ui-regression", StringComparer.Ordinal)) {
            var interactive = arguments.Contains("--interactive", StringComparer.Ordinal);
            await ((MainWindow)window).AuditUiRegressionAsync(interactive);
            if (!interactive)
                Exit();
            return;
        }
        // The responsive preview audit never exits, so the window stays up once it finishes.
        if (arguments.Contains("--audit-responsive-preview", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditResponsivePreviewAsync();
            return;
        }
        if (arguments.Contains("--audit-responsive-dialogs", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditResponsiveDialogsAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--audit-responsive", StringComparer.Ordinal)) {
            var interactive = arguments.Contains("--interactive", StringComparer.Ordinal);
            await ((MainWindow)window).AuditResponsiveAsync(interactive);
            if (!interactive)
                Exit();
            return;
        }
        if (arguments.Contains("--audit-zoom", StringComparer.Ordinal)) {
            var interactive = arguments.Contains("--interactive", StringComparer.Ordinal);
            await ((MainWindow)window).AuditZoomAsync(interactive);
            if (!interactive)
                Exit();
            return;
        }
        // The live editor index is computed here but checked only after the scroll and font
        // audits, so if several of these switches are given, scroll wins, then font.
        var liveAuditIndex = Array.IndexOf(arguments, "--audit-live-editor");
        var scrollAuditIndex = Array.IndexOf(arguments, "--audit-editor-scroll");
        if (scrollAuditIndex >= 0 && scrollAuditIndex + 1 < arguments.Length) {
            await ((MainWindow)window).AuditEditorScrollAsync(arguments[scrollAuditIndex + 1]);
            Exit();
            return;
        }
        var fontAuditIndex = Array.IndexOf(arguments, "--audit-font-compatibility");
        if (fontAuditIndex >= 0 && fontAuditIndex + 1 < arguments.Length) {
            await ((MainWindow)window).AuditOriginalFontCompatibilityAsync(arguments[fontAuditIndex + 1]);
            Exit();
            return;
        }
        if (liveAuditIndex >= 0 && liveAuditIndex + 1 < arguments.Length) {
            await ((MainWindow)window).AuditLiveEditorAsync(arguments[liveAuditIndex + 1]);
            Exit();
            return;
        }
        // Opening the editor screen returns before the release notes are scheduled, so those notes
        // are not scheduled on this path.
        if (arguments.Contains("--open-editor", StringComparer.Ordinal)) {
            ((MainWindow)window).OpenEditorScreen();
            return;
        }
        if (arguments.Contains("--audit-editor-ui", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditEditorDesignAsync();
            Exit();
            return;
        }
        if (arguments.Contains("--preview-editor-ui", StringComparer.Ordinal)) {
            ((MainWindow)window).ShowPdfEditorDesignPreview();
            return;
        }
        if (arguments.Contains("--audit-favorites-ui", StringComparer.Ordinal)) {
            await ((MainWindow)window).AuditFavoritesUiAsync();
            Exit();
            return;
        }
        // The history UI audit and the organizer self-test both take the token after their switch
        // as their single value.
        var historyAuditIndex = Array.IndexOf(arguments, "--audit-history-ui");
        if (historyAuditIndex >= 0 && historyAuditIndex + 1 < arguments.Length) {
            await ((MainWindow)window).AuditHistoryUiAsync(arguments[historyAuditIndex + 1]);
            Exit();
            return;
        }
        var organizerTestIndex = Array.IndexOf(arguments, "--self-test-organizer");
        if (organizerTestIndex >= 0 && organizerTestIndex + 1 < arguments.Length) {
            await ((MainWindow)window).TestOrganizerRevisionAsync(arguments[organizerTestIndex + 1], null);
            Exit();
            return;
        }
        ((MainWindow)window).ScheduleReleaseNotesStartup();
        // Release notes are scheduled only for launches that get this far, and the reader switch
        // takes the next token as the path to open.
        var readerIndex = Array.IndexOf(arguments, "--open-reader");
        if (readerIndex >= 0 && readerIndex + 1 < arguments.Length) {
            await ((MainWindow)window).OpenPdfReaderAsync(arguments[readerIndex + 1], false);
            // Setting the startup window audit variable audits the window after the reader has
            // opened the file, then exits.
            if (Environment.GetEnvironmentVariable("GARNOTIA_STARTUP_WINDOW_AUDIT") == "1") {
                await ((MainWindow)window).AuditStartupWindowAsync();
                Exit();
            }
            return;
        }
        // A lone argument opens directly in the reader only when it is a fully qualified path with
        // a .pdf extension in any letter case. For example, [exe, "C:\docs\a.PDF"] opens the file,
        // while [exe, "a.pdf"] falls through to the code below.
        if (arguments.Length == 2 && Path.IsPathFullyQualified(arguments[1]) && Path.GetExtension(arguments[1]).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) {
            await ((MainWindow)window).OpenPdfReaderAsync(arguments[1], false);
            if (Environment.GetEnvironmentVariable("GARNOTIA_STARTUP_WINDOW_AUDIT") == "1") {
                await ((MainWindow)window).AuditStartupWindowAsync();
                Exit();
            }
            return;
        }
        // The split file opens only if the path exists, and this block does not return, so an
        // organizer switch can also act in the same launch.
        var splitIndex = Array.IndexOf(arguments, "--open-split");
        if (splitIndex >= 0 && splitIndex + 1 < arguments.Length && File.Exists(arguments[splitIndex + 1]))
            await ((MainWindow)window).OpenSplitFileAsync(arguments[splitIndex + 1]);
        // Every token after the organizer switch is passed on as a file, and the list may be empty
        // when the switch is the last argument.
        var organizerIndex = Array.IndexOf(arguments, "--open-organizer");
        if (organizerIndex >= 0)
            await ((MainWindow)window).OpenOrganizerFilesAsync(arguments.Skip(organizerIndex + 1));
    }
}
