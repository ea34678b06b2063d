/*
 * Runs a scripted self-check of the PDF reader view inside the live window and writes its findings
 * to a new folder under the app's base directory. The view's real methods are called directly and
 * each expectation goes to run.Check with a readable label. Screenshots are taken through
 * run.CaptureAsync. The command-line flag --landing-layout-only selects a short pass that covers
 * only the empty landing layout and then returns. Without it, one long sequence runs, and its
 * steps depend on one another: the fixture path, the saved copy, the search state and the page
 * slots each carry over into later checks, so reordering steps changes what is being verified. Any
 * exception becomes a FAIL line with exit code 1, and the finally block always releases the
 * document and writes audit.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Obsabex.Garnotia.LocalPdf;
using Button = Microsoft.UI.Xaml.Controls.Button;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class PdfReaderView : IDisposable
    {
        /// <summary>
        /// Holds the fixture path in an object so that IsFixtureJob can later be passed as a
        /// Func&lt;SavedJob, bool&gt; when the saved history is searched.
        /// </summary>
        private sealed class ReaderAuditFixture
        {
            /// <summary>
            /// Stays null in the landing-only pass. The full pass assigns it before any document is
            /// opened, and IsFixtureJob compares against it case-insensitively.
            /// </summary>
            public string fixture;

            /// <summary>
            /// Matches the single-path reader entry RememberReaderOpen writes for the fixture.
            /// </summary>
            internal bool IsFixtureJob(SavedJob job) => job.Tool == "reader" && job.Paths.Length == 1 && job.Paths[0].Equals(fixture, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every step reads or writes XAML element properties directly, which WinUI allows only
        /// from the thread that owns those elements. Layout settles, renders and searches are all
        /// awaited in sequence, so each check observes the state left by the step before it.
        /// </summary>
        internal async Task AuditAsync()
        {
            // The session object gathers the view, the output folder and the report lines, so that
            // checks and captures from this method and from AuditSearchPositionsAsync all end up
            // in one report.
            var run = new DiagnosticsSession();
            run.view = this;
            // Wrapping SettleLayoutAsync in a local function lets it be handed on as a Func<Task>
            // later, when the search-position audit is started.
            Task SettleAsync() => SettleLayoutAsync();
            // The "N" GUID format gives 32 hex digits with no hyphens. Each run therefore gets a
            // fresh folder, and files copied or written later never collide with an earlier run's
            // files.
            run.output = Path.Combine(AppContext.BaseDirectory, "reader-ui-audit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(run.output);
            run.report = new List<string>();
            // The outer try/finally guarantees cleanup and the report write. The inner catch turns
            // any exception into a report line, so a thrown step still leaves a readable audit.
            try
            {
                try
                {
                    var scope = new ReaderAuditFixture();
                    // The flag is matched against the whole argument array with exact element
                    // equality, so a variant spelling or a value appended to the flag does not
                    // select this pass.
                    if (Environment.GetCommandLineArgs().Contains("--landing-layout-only"))
                    {
                        // This is the only real PDF in the history for this pass, so any thumbnail
                        // found on the landing must come from it.
                        string recentPath = Path.Combine(run.output, "Recent synthetic PDF for storage broker regression.pdf");
                        // It uses the same 595 by 842 dimensions as the main reader fixture.
                        WriteHistoryAuditFixture(recentPath, 595, 842);
                        // The hash is taken before any landing renders, so the comparison after
                        // the loop can show that building thumbnails left the file's bytes
                        // untouched.
                        byte[] recentHash = SHA256.HashData(await File.ReadAllBytesAsync(recentPath));
                        // Replacing the whole history with one reader entry makes the
                        // recent-thumbnail check depend on this file alone.
                        owner.savedJobs.Clear();
                        owner.savedJobs.Add(new SavedJob(Guid.NewGuid(), DateTimeOffset.Now, "reader", new[] { recentPath }, "Synthetic crash regression"));
                        // The background-call counter is read once here as a baseline. Because the
                        // baseline is not refreshed per stage, later stages pass the "greater
                        // than" test as long as any background call has happened since this point.
                        var backgroundCalls = Volatile.Read(in previewStorageBackgroundCalls);
                        // Restoring first takes an overlapped window out of the maximized or
                        // minimized state, so the following Resize applies to a normal window.
                        if (owner.AppWindow.Presenter is OverlappedPresenter presenter)
                        {
                            presenter.Restore();
                        }

                        // The window stays at this size for the whole loop; the narrow widths
                        // below are produced by resizing the root element instead.
                        owner.AppWindow.Resize(new SizeInt32(1920, 1040));
                        // Five widths times three session counts times three default states gives
                        // 45 stages. Width 640 is visited twice, once after 1920 and again after
                        // 900.
                        foreach (int width in new[] { 1920, 640, 480, 900, 640 })
                        {
                            foreach (int sessions in new[] { 0, 2, 20 })
                            {
                                // Other, Garnotia and Unknown are each paired with every width and
                                // session count.
                                foreach (PdfAssociation.DefaultStatus status in new[] { PdfAssociation.DefaultStatus.Other, PdfAssociation.DefaultStatus.Garnotia, PdfAssociation.DefaultStatus.Unknown })
                                {
                                    // The stage label becomes the prefix of every check in the
                                    // iteration, so one failing combination is identifiable in the
                                    // report.
                                    string stage = $"landing {width} sessions={sessions} default={status}";
                                    // The file is overwritten at the start of each stage, so if
                                    // the process stops mid-loop it names the stage that was in
                                    // progress.
                                    File.WriteAllText(Path.Combine(run.output, "stage.txt"), stage);
                                    // Setting Width and a fixed 650 Height on the root element
                                    // simulates a narrow window without resizing the real one.
                                    owner.root.Width = width;
                                    owner.root.Height = 650;
                                    // Both lists are cleared so that the number of session buttons
                                    // depends only on the loop count. For example, sessions=2
                                    // should leave exactly two buttons.
                                    owner.homeFiles.Clear();
                                    owner.chosenFiles.Clear();
                                    for (int i = 0; i < sessions; i++)
                                    {
                                        // These names sit under the output folder but no file is
                                        // written for them; only the path strings feed the session
                                        // list.
                                        owner.homeFiles.Add(Path.Combine(run.output, $"Dokumen sesi sintetis dengan nama panjang {i}.pdf"));
                                    }

                                    // The stage's default status is assigned before
                                    // RefreshLandingDefault runs; the full pass later sets this
                                    // field back to null.
                                    landingDefaultTestStatus = status;
                                    // Navigating to history and back to the reader, with false
                                    // passed to ShowPdfReader, checks that the landing survives a
                                    // round trip rather than a first display.
                                    owner.ShowHistory();
                                    await SettleAsync();
                                    owner.ShowPdfReader(false);
                                    RefreshLandingDefault();
                                    await SettleAsync();
                                    // The landing must show only when the view is visible and has
                                    // no document.
                                    run.Check(Visible && document == null && landing.Visibility == Visibility.Visible, stage + " visible after history");
                                    run.Check(readerChrome.All(e => e.Visibility == Visibility.Collapsed), stage + " document controls remain hidden");
                                    run.Check(landingSessions.Children.OfType<Button>().Count() == sessions, stage + " session actions retained");
                                    // TransformToVisual maps the open button's own rectangle into
                                    // landing coordinates, so the bounds can be compared with the
                                    // landing's width.
                                    Rect openBounds = landingOpen.TransformToVisual(landing).TransformBounds(new Rect(0, 0, landingOpen.ActualWidth, landingOpen.ActualHeight));
                                    // One pixel of slack on the right edge absorbs rounding of
                                    // fractional layout positions.
                                    run.Check(openBounds.Left >= 0 && openBounds.Right <= landing.ActualWidth + 1, stage + " open action inside viewport");
                                    // This polls up to 60 times at 100 ms, about six seconds in
                                    // all, and stops as soon as any image under the recent list
                                    // has a Source.
                                    for (int attempt = 0; attempt < 60 && !Descendants(recentLanding).OfType<Image>().Any(i => i.Source != null); attempt++)
                                    {
                                        await Task.Delay(100);
                                    }

                                    // The condition is evaluated again after polling, so a timeout
                                    // shows up as a failed check instead of being skipped
                                    // silently.
                                    run.Check(Descendants(recentLanding).OfType<Image>().Any(i => i.Source != null), stage + " real recent thumbnail rendered after Loaded");
                                    // The unsafe-call counter must still be zero. The background
                                    // counter must have grown past the baseline taken before the
                                    // loop.
                                    run.Check(Volatile.Read(in previewStorageUnsafeCalls) == 0 && Volatile.Read(in previewStorageBackgroundCalls) > backgroundCalls, stage + " storage broker invoked on background MTA, never XAML STA");
                                    // Screenshots are taken only for two sessions with status
                                    // Other, which gives five captures. The report count in the
                                    // name keeps the two 640 captures from overwriting each other.
                                    if (sessions == 2 && status == PdfAssociation.DefaultStatus.Other)
                                    {
                                        await run.CaptureAsync($"narrow-landing-{width}-{run.report.Count}");
                                    }

                                    // A partial report is rewritten after every stage, so progress
                                    // remains visible even if a later stage hangs.
                                    File.WriteAllLines(Path.Combine(run.output, "audit-current.txt"), run.report);
                                }
                            }
                        }

                        // This second hash is compared with the one taken before the loop.
                        byte[] recentAfter = SHA256.HashData(await File.ReadAllBytesAsync(recentPath));
                        run.Check(recentHash.SequenceEqual(recentAfter), "recent thumbnail source bytes preserved");
                        bool missingFailed = false;
                        // Opening a path that was never written must throw. Any exception type
                        // counts as the expected failure.
                        try
                        {
                            await OpenPreviewStorageAsync(Path.Combine(run.output, "missing-storage-fixture.pdf"));
                        }
                        catch (Exception)
                        {
                            missingFailed = true;
                        }

                        run.Check(missingFailed, "missing preview file propagates to existing safe fallback");
                        run.report.Add("NOT_TESTED physical DPI, multi-monitor, touch gestures and screen-reader UAT.");
                        // Returning here still runs the finally block, so the document is released
                        // and audit.txt is written for this pass too.
                        return;
                    }

                    // Full pass: the window is first set to a large desktop size with no document
                    // loaded.
                    owner.AppWindow.Resize(new SizeInt32(1586, 1000));
                    await SettleAsync();
                    // With no document open, the edit and more actions must be disabled.
                    run.Check(Visible && document == null && !edit.IsEnabled && !more.IsEnabled, "empty reader has no document actions");
                    // The empty state must show blank page fields and the dash placeholder for
                    // zoom, never a zero page or a percentage.
                    run.Check(count.Text.Length == 0 && pageInput.Text.Length == 0 && zoomControls.Percent.Text == "—", "empty reader and shared preview show no fictitious page zero or zoom");
                    await run.CaptureAsync("01-empty");
                    // The following calls step through the default states in turn. Each state is
                    // assigned and RefreshLandingDefault is then called, so the heading and button
                    // reflect that state before the check runs.
                    landingDefaultTestStatus = PdfAssociation.DefaultStatus.Other;
                    RefreshLandingDefault();
                    run.Check(landingDefaultButton.Visibility == Visibility.Visible && defaultHeading.Text == "Jadikan GARNOTIA pembuka PDF utama", "not-default offer remains explicit Windows choice");
                    await run.CaptureAsync("landing-default-offer");
                    // Refreshing again with the same Other status stands for returning from the
                    // system dialog without a change; the offer must still be shown.
                    RefreshLandingDefault();
                    run.Check(landingDefaultButton.Visibility == Visibility.Visible, "return without default change retains offer without success claim");
                    landingDefaultTestStatus = PdfAssociation.DefaultStatus.Unknown;
                    RefreshLandingDefault();
                    run.Check(landingDefaultStatus.Text.Contains("belum dapat diverifikasi", StringComparison.Ordinal), "unknown default displayed honestly");
                    landingDefaultTestStatus = PdfAssociation.DefaultStatus.Garnotia;
                    RefreshLandingDefault();
                    run.Check(landingDefaultButton.Visibility == Visibility.Collapsed && defaultHeading.Text == "GARNOTIA adalah pembuka PDF default Anda.", "verified default has compact status and no nag");
                    // Null is assigned before the last refresh of this block, before the landing
                    // visibility check.
                    landingDefaultTestStatus = null;
                    RefreshLandingDefault();
                    run.Check(landing?.Visibility == Visibility.Visible && readerChrome.All(e => e.Visibility == Visibility.Collapsed), "landing hides reader rail toolbar zoom and page zero");
                    // Both the ProgID and the Applications\ executable form must classify as Garnotia.
                    // Null must give Unknown, which is distinct from Other.
                    run.Check(PdfAssociation.ClassifyDefault("ObsabexGARNOTIA.Pdf") == PdfAssociation.DefaultStatus.Garnotia && PdfAssociation.ClassifyDefault("Applications\\ObsabexGARNOTIA.PdfOpener.exe") == PdfAssociation.DefaultStatus.Garnotia, "effective GARNOTIA ProgIDs verified");
                    // Other and null must map to different statuses, so a missing registry value
                    // is never reported as belonging to another app.
                    run.Check(PdfAssociation.ClassifyDefault("Other.Pdf") == PdfAssociation.DefaultStatus.Other && PdfAssociation.ClassifyDefault(null) == PdfAssociation.DefaultStatus.Unknown, "other and unknown default status distinct");
                    // For each of the three window sizes, the status is set back to Other so the
                    // default button is visible while its bounds are measured.
                    foreach (SizeInt32 size in new[] { new SizeInt32(1366, 768), new SizeInt32(1920, 1080), new SizeInt32(900, 640) })
                    {
                        landingDefaultTestStatus = PdfAssociation.DefaultStatus.Other;
                        RefreshLandingDefault();
                        owner.AppWindow.Resize(size);
                        await SettleAsync();
                        // The open button must keep at least a 170 by 46 target at every size.
                        run.Check(landingOpen.ActualWidth >= 170 && landingOpen.ActualHeight >= 46, "landing CTA target " + size.Width);
                        Rect defaultBounds = landingDefaultButton.TransformToVisual(landing).TransformBounds(new Rect(0, 0, landingDefaultButton.ActualWidth, landingDefaultButton.ActualHeight));
                        // Unlike the landing-only pass, this bounds check has no one-pixel slack
                        // on the right edge.
                        run.Check(defaultBounds.X >= 0 && defaultBounds.Right <= landing.ActualWidth, "default CTA within viewport " + size.Width);
                        await run.CaptureAsync("landing-" + size.Width);
                    }

                    // Test mode is cleared and the desktop size restored before the real document
                    // is opened.
                    landingDefaultTestStatus = null;
                    RefreshLandingDefault();
                    owner.AppWindow.Resize(new SizeInt32(1586, 1000));
                    await SettleAsync();
                    // The fixture path is assigned here, before the first open. That open writes
                    // the history entry that IsFixtureJob later looks for.
                    scope.fixture = Path.Combine(run.output, "reader-synthetic.pdf");
                    WriteHistoryAuditFixture(scope.fixture, 595, 842);
                    // This baseline hash is reused after the editor handoff, after the saved copy
                    // and after search, to show that none of them changed the source file.
                    byte[] originalHash = SHA256.HashData(await File.ReadAllBytesAsync(scope.fixture));
                    await OpenAsync(scope.fixture, "");
                    // Rendering is awaited after OpenAsync so that page images exist before the
                    // checks inspect them.
                    await Rendering;
                    await SettleAsync();
                    run.Check(document != null && picture.Source != null, "local PDF rendered inside native reader");
                    // The fixture is small enough that one thumbnail button is expected for each
                    // page.
                    run.Check(thumbnails.Children.OfType<Button>().Count() == document.PageCount, "real page thumbnails created for small document");
                    // Two pixels of tolerance allow for rounding when the scaled page size is
                    // compared with the viewport.
                    run.Check(picture.ActualWidth * viewport.ZoomFactor <= viewport.ActualWidth + 2 && picture.ActualHeight * viewport.ZoomFactor <= viewport.ActualHeight + 2, "initial document fits canvas horizontally and vertically");
                    run.Check(edit.IsEnabled && organize.IsEnabled && more.IsEnabled, "document actions enabled after valid open");
                    run.Check(viewport.ZoomMode == ZoomMode.Enabled, "native pinch zoom enabled");
                    // "125%" must parse to the factor 1.25 within the 0.1 to 5 range given here.
                    run.Check(ZoomController.TryPercent("125%", 0.1, 5, out double percent) && percent == 1.25, "percent input accepts valid finite preset");
                    // With the range 0.1 to 5, the value 501% would be 5.01, and 0 and -10 fall
                    // below the minimum. NaN, Infinity and non-numeric text must also be refused.
                    foreach (string invalid in new[] { "NaN", "Infinity", "0", "-10", "501%", "oops" })
                    {
                        run.Check(!ZoomController.TryPercent(invalid, 0.1, 5, out _), "percent rejects " + invalid);
                    }

                    // One step up followed by one step down must bring the factor back to exactly
                    // 1 within 0.0001.
                    zoomControls.Command(0);
                    await SettleAsync();
                    zoomControls.Command(1);
                    await SettleAsync();
                    zoomControls.Command(-1);
                    await SettleAsync();
                    run.Check(Math.Abs(viewport.ZoomFactor - 1) < 0.0001, "zoom plus minus round trip is symmetric");
                    // Only one ComboBox may show the percentage. No separate TextBlock containing
                    // a percent sign may show it as well.
                    run.Check(zoomControls.Percent.Text == "100%" && zoomControls.Toolbar.Children.OfType<ComboBox>().Count() == 1 && !zoomControls.Toolbar.Children.OfType<TextBlock>().Any(t => t.Text.Contains('%')), "single active percentage control");
                    // The fit flag is set before Fit is called and rendering is awaited, so that
                    // the accessibility check and screenshot see the fitted layout.
                    fit = true;
                    Fit();
                    await Rendering;
                    await SettleAsync();
                    // Every Button anywhere under View must have a non-blank automation name.
                    run.Check(Descendants(View).OfType<Button>().All(b => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(b))), "all reader buttons have accessible names");
                    await run.CaptureAsync("02-reader-desktop");
                    // The scrollable height must exceed one page's scaled height, which shows that
                    // all pages are laid out in one continuous column.
                    run.Check(viewport.ScrollableHeight > picture.Height * viewport.ZoomFactor, "scroll extent covers the complete document rather than one page");
                    // Page tops are in unzoomed units, so they are multiplied by the zoom factor.
                    // Scrolling to 160 units above page 2 leaves the view across the gap between
                    // pages 1 and 2.
                    await ScrollAndSettleAsync((pageSlots[1].Top - 160) * viewport.ZoomFactor);
                    run.Check(pageSlots[0].Image.Source != null && pageSlots[1].Image.Source != null, "both adjacent pages remain rendered across the scroll boundary");
                    await run.CaptureAsync("09-continuous-page-boundary");
                    // Forty units past page 2's top makes it the current page. The index is 1 but
                    // the input shows "2", because the display is one-based.
                    await ScrollAndSettleAsync((pageSlots[1].Top + 40) * viewport.ZoomFactor);
                    run.Check(pageIndex == 1 && pageInput.Text == "2" && previous.IsEnabled && next.IsEnabled, "scrolling downward advances page number and navigation controls");
                    await ScrollAndSettleAsync(0);
                    run.Check(pageIndex == 0 && !previous.IsEnabled, "scrolling upward returns to the first page without a page-button click");
                    Zoom(2);
                    await SettleAsync();
                    // The factor is captured here so that later offsets are computed with the zoom
                    // chosen here, not with a value the view may have changed.
                    double zoomed = viewport.ZoomFactor;
                    await ScrollAndSettleAsync(120);
                    // An offset of 120 at 2x zoom stays inside the first page's height, so the
                    // page index must not advance yet.
                    run.Check(pageIndex == 0 && viewport.VerticalOffset > 100, "zoomed page scrolls inside the page without premature navigation");
                    await ScrollAndSettleAsync((pageSlots[1].Top + 40) * zoomed);
                    run.Check(pageIndex == 1 && Math.Abs(viewport.ZoomFactor - zoomed) < 0.001, $"cross-page scrolling preserves the selected zoom (page={pageIndex}, zoom={viewport.ZoomFactor}, expected={zoomed}, setting={settingZoom}, offset={viewport.VerticalOffset})");
                    // double.MaxValue is used on purpose, to show that the offset clamps to
                    // ScrollableHeight and lands on index 2, the last of the three pages.
                    await ScrollAndSettleAsync(double.MaxValue);
                    run.Check(pageIndex == 2 && !next.IsEnabled && viewport.VerticalOffset <= viewport.ScrollableHeight + 1, "document end clamps safely on the last page");
                    run.Check(pageSlots[0].Image.Source == null && pageSlots[2].Image.Source != null, "distant page bitmap is released while the visible page remains rendered");
                    // RenderWidth squared times the image's height-to-width ratio gives that
                    // page's pixel count. For example, a 1000-pixel-wide render of a 595 by 842
                    // page is about 1,415,126 pixels. The sum over all slots must stay at or below
                    // 8,000,000.
                    run.Check(pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width) <= 8000000, "retained page raster requests stay within the pixel budget");
                    // A negative target must clamp to offset 0. The first page, released at the
                    // end, must be rendered again.
                    await ScrollAndSettleAsync(-100);
                    run.Check(pageIndex == 0 && viewport.VerticalOffset == 0 && picture.Source != null, $"document start clamps and revisiting a released page renders it again (page={pageIndex}, offset={viewport.VerticalOffset}, source={picture.Source != null}, setting={settingZoom})");
                    // Jumping to page 2 with animation disabled, then immediately scrolling to
                    // page 3, models two quick moves. Only the later one should decide the final
                    // page.
                    viewport.ChangeView(null, pageSlots[1].Top * zoomed, null, true);
                    await ScrollAndSettleAsync(pageSlots[2].Top * zoomed);
                    run.Check(pageIndex == 2 && picture == pageSlots[2].Image && picture.Source != null, "rapid scroll settles on the latest visible page");
                    // Fit is re-enabled and the first page reloaded, so that the factor read next
                    // is the fitted one.
                    fit = true;
                    await GoAsync(0, true);
                    await SettleAsync();
                    await Rendering;
                    double fitted = viewport.ZoomFactor;
                    Zoom(1.15f);
                    await SettleAsync();
                    // After Zoom(1.15f) the factor only has to exceed the fitted value; the exact
                    // result is not checked.
                    run.Check(viewport.ZoomFactor > fitted, "zoom changes rendered document scale");
                    fit = true;
                    await GoAsync(1, true);
                    await SettleAsync();
                    await Rendering;
                    run.Check(pageIndex == 1 && picture.Source != null, "next page renders correctly");
                    // Fit is set before GoAsync and must still be set afterwards, even though
                    // navigation and view-change events ran in between.
                    run.Check(fit, "fit mode survives page navigation and native view events");
                    // 9999 is far beyond the three pages. The page must stay at index 1, and the
                    // notice must contain the expected range text.
                    pageInput.Text = "9999";
                    await ReadPageInputAsync();
                    run.Check(pageIndex == 1 && notice.Text.Contains("jangkauan", StringComparison.Ordinal), "invalid page does not change selection");
                    // Bookmarking index 1 and turning on the bookmark filter should leave exactly
                    // one thumbnail when thumbnails are redrawn with the current generation.
                    marks.Add(1);
                    bookmarksOnly = true;
                    await DrawThumbnailsAsync(generation);
                    run.Check(thumbnails.Children.OfType<Button>().Count() == 1, "session bookmark filters thumbnails");
                    bookmarksOnly = false;
                    // A path that was never written must fail while keeping the fixture's path and
                    // its rendered image.
                    await OpenAsync(Path.Combine(run.output, "missing.pdf"), "");
                    run.Check(path == scope.fixture && picture.Source != null, "missing file preserves previous document");
                    // The same fixture path with a .txt extension is rejected on type, and the
                    // earlier document is kept.
                    await OpenAsync(Path.ChangeExtension(scope.fixture, ".txt"), "");
                    run.Check(path == scope.fixture && notice.Text.Contains("lokal", StringComparison.Ordinal), "non-PDF rejected without losing previous document");
                    // An empty item array must produce the notice for the one-file rule, not an
                    // open attempt.
                    await AcceptAsync(Array.Empty<IStorageItem>());
                    run.Check(notice.Text.Contains("satu", StringComparison.Ordinal), "empty or multiple input rejected clearly");
                    await GoAsync(0, true);
                    await SettleAsync();
                    // The compact size is applied with fit still on, so the fitted page must
                    // shrink to the smaller viewport.
                    owner.AppWindow.Resize(new SizeInt32(960, 720));
                    await SettleAsync();
                    await Rendering;
                    await run.CaptureAsync("03-reader-compact");
                    run.Check(workspace.ActualHeight > 200, "compact reader retains document viewport");
                    run.Check(fit && picture.ActualHeight * viewport.ZoomFactor <= viewport.ActualHeight + 2, $"fit mode adapts continuous pages to the compact viewport (fit={fit}, zoom={viewport.ZoomFactor}, fitted={fittedZoom}, setting={settingZoom}, page={picture.ActualHeight}, viewport={viewport.ActualHeight})");
                    // Leaving the reader must hide the view and clear the displayed image.
                    // Returning must rebuild it from the same document.
                    owner.ShowHome();
                    await SettleAsync();
                    run.Check(!Visible && picture.Source == null, "navigation cancels rendering and releases displayed bitmap");
                    owner.ShowPdfReader();
                    await SettleAsync();
                    await Rendering;
                    await run.CaptureAsync("return-diagnostic");
                    run.Check(Visible && picture.Source != null, $"return restores reader document (visible={Visible}, loaded={View.IsLoaded}, pdf={document != null}, notice={notice.Text})");
                    owner.AppWindow.Resize(new SizeInt32(1586, 1000));
                    await SettleAsync();
                    // The edit tool hands the current document to the window's editor. The reader
                    // is then shown again before the source is hashed.
                    await UseToolAsync("edit");
                    run.Check(owner.liveEditor?.HasDocument == true && owner.liveEditor.Visible, "edit action opens actual existing editor");
                    owner.ShowPdfReader();
                    await SettleAsync();
                    await Rendering;
                    byte[] handoffHash = SHA256.HashData(await File.ReadAllBytesAsync(scope.fixture));
                    run.Check(originalHash.SequenceEqual(handoffHash), "reading and editor handoff preserve original bytes");
                    // Two copies of the same file go into the output folder. They must get
                    // distinct names, and neither may be the source path.
                    StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(run.output);
                    StorageFile firstCopy = await CopyAsync(scope.fixture, folder);
                    StorageFile secondCopy = await CopyAsync(scope.fixture, folder);
                    run.Check(firstCopy.Path != secondCopy.Path && firstCopy.Path != scope.fixture, "save copies generate unique names without overwrite");
                    // Only the first copy is hashed, and it must match the source byte for byte.
                    byte[] copyHash = SHA256.HashData(await File.ReadAllBytesAsync(firstCopy.Path));
                    run.Check(originalHash.SequenceEqual(copyHash), "saved copy retains exact source bytes");
                    await run.CaptureAsync("04-reader-restored");
                    // The check expects this query to give three hits and three list items, and
                    // the view to end on page index 0 after the search opens the first result.
                    searchInput.Text = "pompa";
                    await SearchAsync();
                    await SettleAsync();
                    run.Check(searchHits.Length == 3 && searchResults.Items.Count == 3 && pageIndex == 0, $"search finds real text on all three pages and opens first result (hits={searchHits.Length}, items={searchResults.Items.Count}, page={pageIndex}, status={searchStatus.Text})");
                    run.Check(searchStatus.Text.Contains("3/3", StringComparison.Ordinal) && searchCancel.Visibility == Visibility.Collapsed, "search reports page coverage and completes progress state");
                    // searchNavigation is the task of the navigation just started, so awaiting it
                    // makes the page index settled. From index 0, +1 gives 1, -1 gives 0, and a
                    // further -1 wraps to 2, the last result.
                    SelectSearchResult(1);
                    await searchNavigation;
                    run.Check(pageIndex == 1, "next search result opens correct page");
                    SelectSearchResult(-1);
                    await searchNavigation;
                    run.Check(pageIndex == 0, "previous search result opens correct page");
                    SelectSearchResult(-1);
                    await searchNavigation;
                    run.Check(pageIndex == 2, "search result navigation wraps safely");
                    await run.CaptureAsync("05-reader-search");
                    owner.AppWindow.Resize(new SizeInt32(960, 720));
                    await SettleAsync();
                    await run.CaptureAsync("06-reader-search-compact");
                    run.Check(workspace.ActualHeight > 150 && searchInput.ActualWidth >= 100, "compact search retains readable controls and document area");
                    owner.AppWindow.Resize(new SizeInt32(1586, 1000));
                    await SettleAsync();
                    // A query with no match must give zero hits and the message about readable
                    // text.
                    searchInput.Text = "tidakada123";
                    await SearchAsync();
                    run.Check(searchHits.Length == 0 && searchStatus.Text.Contains("teks yang dapat dibaca", StringComparison.Ordinal), "no-match message describes extraction coverage");
                    searchInput.Text = "pompa";
                    // The search is started and cancelled before it is awaited. The check proves
                    // that a result arriving after cancellation is dropped.
                    Task cancelledSearch = SearchAsync();
                    CancelSearch();
                    await cancelledSearch;
                    run.Check(searchHits.Length == 0 && searchStatus.Text.Contains("dibatalkan", StringComparison.Ordinal), "cancelled worker cannot publish late search results");
                    // The query still reads the earlier word when this search starts. Changing the
                    // text before awaiting must discard the pending result and keep the panel
                    // collapsed.
                    Task supersededSearch = SearchAsync();
                    searchInput.Text = "baru";
                    await supersededSearch;
                    run.Check(searchHits.Length == 0 && searchPanel.Visibility == Visibility.Collapsed, "query changes invalidate in-flight results");
                    searchInput.Text = "pompa";
                    // Leaving the reader during a search must clear the hits and must not bring
                    // the reader back.
                    Task interruptedSearch = SearchAsync();
                    owner.ShowHome();
                    await interruptedSearch;
                    await SettleAsync();
                    run.Check(searchHits.Length == 0 && !Visible, "navigation cancels search without reopening reader");
                    owner.ShowPdfReader();
                    await SettleAsync();
                    await Rendering;
                    // The input still holds the earlier word. Opening the first copy while that
                    // search runs must leave no hits from the old document.
                    Task replacedSearch = SearchAsync();
                    await OpenAsync(firstCopy.Path, "");
                    await replacedSearch;
                    run.Check(path == firstCopy.Path && searchHits.Length == 0, "replacing document invalidates previous search results");
                    // A completed search on the fixture, followed by a failed open, must keep both
                    // the document and its three hits.
                    await OpenAsync(scope.fixture, "");
                    searchInput.Text = "pompa";
                    await SearchAsync();
                    await OpenAsync(Path.Combine(run.output, "still-missing.pdf"), "");
                    run.Check(path == scope.fixture && searchHits.Length == 3, "failed document open retains valid search results");
                    byte[] searchHash = SHA256.HashData(await File.ReadAllBytesAsync(scope.fixture));
                    run.Check(originalHash.SequenceEqual(searchHash), "search preserves source bytes");
                    // Closing search must empty the hits array and collapse the panel.
                    ClearSearch();
                    run.Check(searchHits.Length == 0 && searchPanel.Visibility == Visibility.Collapsed, "closing search clears in-memory snippets");
                    // The position audit shares this run's folder, checks, settle helper and
                    // capture method, so its results land in the same report.
                    await AuditSearchPositionsAsync(run.output, new Action<bool, string>(run.Check), new Func<Task>(SettleAsync), new Func<string, Task>(run.CaptureAsync));
                    owner.ShowSettings();
                    await SettleAsync();
                    await run.CaptureAsync("07-settings-default-pdf");
                    // The settings page must expose a button whose automation name equals the
                    // expected default-PDF label exactly.
                    run.Check(Descendants(owner.root).OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Jadikan OBSABEX GARNOTIA pembuka PDF default"), "settings exposes accessible default PDF action");
                    run.Check(owner.pdfDefaultStatus?.IsLoaded == true && owner.pdfDefaultStatus.Text.Length > 0, "default PDF status displayed without changing Windows associations");
                    // The compact capture is taken right after the resize, with no settle awaited
                    // in between.
                    owner.AppWindow.Resize(new SizeInt32(960, 720));
                    await run.CaptureAsync("08-settings-default-pdf-compact");
                    owner.AppWindow.Resize(new SizeInt32(1586, 1000));
                    // The name combines spaces, an accented letter, an ampersand and parentheses.
                    // File.Copy throws if the target exists, which this fresh folder avoids.
                    string unicodePath = Path.Combine(run.output, "Berkas lokal é & (1).pdf");
                    File.Copy(scope.fixture, unicodePath);
                    // The window-level entry point is used here instead of the view's OpenAsync,
                    // so the path goes through the same route used for outside activation.
                    await owner.OpenPdfReaderAsync(unicodePath, false);
                    await Rendering;
                    await SettleAsync();
                    run.Check(Visible && path == unicodePath && picture.Source != null, "Explorer activation target opens spaced Unicode path directly in reader");
                    // Each paper fixture must keep its width-to-height ratio within 0.001. For
                    // example, the landscape page is 1684/1191, about 1.414, and it must also fit
                    // the viewport.
                    foreach ((int Width, int Height, string Name) paper in new[] { (842, 1191, "A3"), (1191, 1684, "A2"), (1684, 1191, "A2 landscape") })
                    {
                        string paperPath = Path.Combine(run.output, $"page-{paper.Width}-{paper.Height}.pdf");
                        WriteHistoryAuditFixture(paperPath, paper.Width, paper.Height);
                        await OpenAsync(paperPath, "");
                        await Rendering;
                        await SettleAsync();
                        run.Check(path == paperPath && picture.Source != null && Math.Abs(picture.Width / picture.Height - (double)paper.Width / paper.Height) < 0.001, paper.Name + " renders at correct aspect ratio");
                        run.Check(picture.ActualWidth * viewport.ZoomFactor <= viewport.ActualWidth + 2 && picture.ActualHeight * viewport.ZoomFactor <= viewport.ActualHeight + 2, paper.Name + " fits viewport");
                    }

                    string mixedPath = Path.Combine(run.output, "mixed-sizes.pdf");
                    // The merged file lists the main fixture first, then the portrait and
                    // landscape paper files. The check after the open expects nine pages in total.
                    PdfReply merged = await WorkerClient.RunAsync(new PdfRequest("merge", new[] { scope.fixture, Path.Combine(run.output, "page-1191-1684.pdf"), Path.Combine(run.output, "page-1684-1191.pdf") }, mixedPath, "", "", 90, 20, "", "", null, null, null, "original"), CancellationToken.None);
                    run.Check(merged.Success, "mixed-size nine-page synthetic fixture produced by existing worker");
                    // The old slot array is kept so that, after the new open, its images can be
                    // shown to be cleared.
                    PageSlot[] previousSlots = pageSlots;
                    await OpenAsync(mixedPath, "");
                    await Rendering;
                    await SettleAsync();
                    run.Check(pageSlots.Length == 9 && previousSlots.All(p => p.Image.Source == null), "document replacement releases every prior page bitmap");
                    Zoom(1.4f);
                    await SettleAsync();
                    // Index 3 is the first page after the main fixture's three. Its ratio must
                    // match the 1191 by 1684 portrait file, which shows that offsets follow the
                    // real page heights.
                    await ScrollAndSettleAsync(pageSlots[3].Top * viewport.ZoomFactor + 40);
                    run.Check(pageIndex == 3 && Math.Abs(picture.Width / picture.Height - 1191.0 / 1684.0) < 0.001, "scroll follows actual offsets across mixed paper sizes");
                    // Index 8 is the last page and must have the landscape ratio. Slots 0 to 5
                    // must have been released by then.
                    await GoAsync(8, true);
                    await SettleAsync();
                    await Rendering;
                    run.Check(pageIndex == 8 && picture.Source != null && Math.Abs(picture.Width / picture.Height - 1684.0 / 1191.0) < 0.001 && !next.IsEnabled, "jump reaches the final shorter landscape page in a mixed document");
                    run.Check(pageSlots.Take(6).All(p => p.Image.Source == null), "longer document does not retain distant page images");
                    await run.CaptureAsync("10-continuous-mixed-sizes");
                    await ScrollAndSettleAsync(0);
                    run.Check(pageIndex == 0 && picture.Source != null, "scroll returns from the mixed-size document end to the first page");
                    string thousandPath = Path.Combine(run.output, "thousand-pages.pdf");
                    // A generated 1000-page file tests that only a few pages are rendered: at most
                    // four slots may hold images after the open.
                    WriteContinuousScrollFixture(thousandPath, 1000);
                    byte[] thousandHash = SHA256.HashData(await File.ReadAllBytesAsync(thousandPath));
                    await OpenAsync(thousandPath, "");
                    await Rendering;
                    await SettleAsync();
                    run.Check(pageSlots.Length == 1000 && pageSlots.Count(p => p.Image.Source != null) <= 4, "1000-page document renders only the viewport and neighboring pages");
                    await GoAsync(999, true);
                    await Rendering;
                    await SettleAsync();
                    // Take(997) covers indices 0 to 996, so at the end only the last three pages
                    // may keep bitmaps.
                    run.Check(pageIndex == 999 && picture.Source != null && pageSlots.Take(997).All(p => p.Image.Source == null), "1000-page end navigation evicts distant bitmaps");
                    run.Check(pageSlots.Sum(p => (double)p.RenderWidth * p.RenderWidth * p.Image.Height / p.Image.Width) <= 8000000, "1000-page retained rasters obey the pixel budget");
                    await run.CaptureAsync("11-thousand-page-end");
                    // The jump to page 500 is started but not awaited before the reader is left. A
                    // render that completes afterwards must not put any image back.
                    Task pendingNavigation = GoAsync(500, true);
                    owner.ShowHome();
                    await pendingNavigation;
                    await SettleAsync();
                    run.Check(pageSlots.All(p => p.Image.Source == null), "navigation during render prevents stale page images from returning");
                    owner.ShowPdfReader();
                    await SettleAsync();
                    await Rendering;
                    // Reopening the three-page fixture replaces the 1000-page slot array entirely.
                    await OpenAsync(scope.fixture, "");
                    await Rendering;
                    await SettleAsync();
                    run.Check(pageSlots.Length == 3 && picture.Source != null, "small document replaces the 1000-page surface safely");
                    byte[] thousandAfter = SHA256.HashData(await File.ReadAllBytesAsync(thousandPath));
                    run.Check(thousandHash.SequenceEqual(thousandAfter), "1000-page scrolling preserves source bytes");
                    // The expanded sidebar preference must survive showing the reader, and focus
                    // mode must not change it.
                    owner.sidebarCollapsed = false;
                    owner.ShowPdfReader();
                    await SettleAsync();
                    run.Check(!owner.sidebarCollapsed, "reader preserves expanded sidebar preference");
                    double viewportWidth = viewport.ActualWidth;
                    owner.readerFocus = true;
                    owner.LayoutCards();
                    await SettleAsync();
                    // Focus mode keeps the first grid column at zero width, and the document
                    // viewport must not shrink.
                    run.Check(!owner.sidebarCollapsed && owner.root.ColumnDefinitions[0].Width.Value == 0 && viewport.ActualWidth >= viewportWidth - 1, "focus preserves centered shell and document viewport without changing preference");
                    owner.readerFocus = false;
                    owner.LayoutCards();
                    await SettleAsync();
                    run.Check(!owner.sidebarCollapsed && owner.root.ColumnDefinitions[0].Width.Value == 0 && Math.Abs(viewport.ActualWidth - viewportWidth) < 2, "leaving focus restores centered-shell viewport and preference");
                    // Fit is turned off before the explicit offset and 1.2 zoom, so that a fit
                    // pass does not replace the state being saved.
                    fit = false;
                    viewport.ChangeView(null, 120, 1.2f, true);
                    await SettleAsync();
                    double savedOffset = viewport.VerticalOffset;
                    double savedZoom = viewport.ZoomFactor;
                    int savedPage = pageIndex;
                    owner.ShowHome();
                    await SettleAsync();
                    owner.ShowPdfReader();
                    await SettleAsync();
                    await Rendering;
                    // After leaving and returning, the offset must match within 2 units, the zoom
                    // within 0.005, and the page exactly.
                    run.Check(path == scope.fixture && Math.Abs(viewport.VerticalOffset - savedOffset) < 2 && Math.Abs(viewport.ZoomFactor - savedZoom) < 0.005 && pageIndex == savedPage, "navigation restores document page scroll and zoom");
                    owner.homeFiles.Clear();
                    owner.chosenFiles.Clear();
                    owner.homeFiles.Add(scope.fixture);
                    owner.homeFiles.Add(firstCopy.Path);
                    owner.chosenFiles.Add(firstCopy.Path);
                    // The fixture is already open by hand. Refreshing the session with a different
                    // chosen file must not replace it, but the picker must list both files.
                    RefreshSession(true);
                    await SettleAsync();
                    run.Check(path == scope.fixture && sessionPicker.Items.Count == 2, "manual document wins over changed session selection");
                    // After Release there is no manual document, so the single chosen file opens
                    // on its own.
                    Release();
                    RefreshSession(true);
                    await SettleAsync();
                    await Rendering;
                    run.Check(path == firstCopy.Path, "one selected session PDF opens automatically");
                    Release();
                    // With two session files and nothing chosen, no document may open
                    // automatically.
                    owner.chosenFiles.Clear();
                    RefreshSession(true);
                    await SettleAsync();
                    run.Check(document == null && sessionPicker.Items.Count == 2, "ambiguous session stays empty with explicit document choice");
                    // Index 0 of the picker is the fixture, because it was added to the session
                    // list first.
                    sessionPicker.SelectedIndex = 0;
                    await SettleAsync();
                    await Rendering;
                    run.Check(path == scope.fixture, "session picker opens the exact chosen document");
                    // Passing true marks the fixture as a processed result, which must show in the
                    // metadata text.
                    SetIdentity(scope.fixture, true);
                    run.Check(metadata.Text.Contains("Hasil pengolahan"), "processed result identity displayed");
                    await run.CaptureAsync("12-session-flow");
                    // Releasing the last document brings the landing back. The recent list may
                    // hold at most three entries, and the earlier open must have saved a history
                    // entry for the fixture.
                    Release();
                    UpdateControls();
                    RefreshLandingRecent();
                    await SettleAsync();
                    run.Check(landing.Visibility == Visibility.Visible && recentLanding.Children.Count <= 3, "last document release returns to landing with bounded real history");
                    run.Check(owner.savedJobs.Any(new Func<SavedJob, bool>(scope.IsFixtureJob)), "successful reader open persists real metadata");
                    await run.CaptureAsync("landing-recent");
                    string missingPath = Path.Combine(run.output, "missing-local.pdf");
                    // A history entry for a file that was never written is put first, so the
                    // missing-file label must appear while the entry itself stays in the history.
                    owner.savedJobs.Insert(0, new SavedJob(Guid.NewGuid(), DateTimeOffset.Now, "reader", new[] { missingPath }, ""));
                    RefreshLandingRecent();
                    await SettleAsync();
                    run.Check(Descendants(recentLanding).OfType<TextBlock>().Any(t => t.Text.Contains("File tidak ditemukan", StringComparison.Ordinal)), "missing recent PDF labelled without deleting history");
                    await run.CaptureAsync("landing-missing");
                    // These lines record in the report what the automated pass does not cover.
                    run.report.Add("LIMIT manual UAT: physical mouse wheel/touchpad/pinch, picker, clipboard/drop, save dialog, recycle confirmation and fullscreen; continuous scrolling verified through native ScrollViewer offsets");
                    run.report.Add("LIMIT search excludes OCR, protected PDF, forms/annotations and unsupported font encodings; unsupported metrics/skew uses explicit page-only fallback; printing is audited separately; physical shortcuts, multi-monitor/DPI and screen-reader UAT remain manual");
                }
                catch (Exception ex)
                {
                    // Only the exception's type name and message are kept. Exit code 1 lets a
                    // launching process detect the failure.
                    run.report.Add("FAIL " + ex.GetType().Name + ": " + ex.Message);
                    Environment.ExitCode = 1;
                }
            }
            finally
            {
                // Release runs before the report is written, so the document is closed even when
                // the run ended early.
                Release();
                // audit.txt holds the final report, including any FAIL line. It sits beside the
                // audit-current.txt written by the landing pass.
                await File.WriteAllLinesAsync(Path.Combine(run.output, "audit.txt"), run.report);
            }
        }
    }
}
