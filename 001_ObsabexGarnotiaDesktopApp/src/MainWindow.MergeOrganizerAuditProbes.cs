using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obsabex.Garnotia.LocalPdf;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class MergeCaptureScope
    {
        public MainWindow window;
        public string output;

        /// <summary>
        /// Waits for SettleAsync, renders the given element (or the window's root when none is
        /// passed), and writes the result as name + ".png" in the output folder, replacing any
        /// earlier file of that name.
        /// </summary>
        internal async Task SaveMergeCaptureAsync(string name, UIElement? element = null)
        {
            await window.SettleAsync();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(element ?? window.root);
            var outputFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(output);
            var file = await outputFolder.CreateFileAsync(name + ".png", Windows.Storage.CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
            // The pixels from RenderTargetBitmap are BGRA8 premultiplied, so the encoder is told
            // that format and sized from the bitmap's own pixel dimensions, at 96 DPI on both
            // axes.
            encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth,
                (uint)bitmap.PixelHeight,
                96,
                96,
                (await bitmap.GetPixelsAsync()).ToArray());
            // The encoded image is only committed to the stream on FlushAsync.
            await encoder.FlushAsync();
        }
    }

    private sealed class OrganizerCaptureAudit
    {
        public List<string> report;
        public string first;
        public string second;
        public MergeCaptureScope capture;

        /// <summary>
        /// Rewrites audit.txt with the whole report after every check, so the file on disk includes
        /// the failing line before the exception stops the run.
        /// </summary>
        internal void Check(bool ok, string label)
        {
            report.Add((ok ? "PASS " : "FAIL ") + label);
            File.WriteAllLines(Path.Combine(capture.output, "audit.txt"), report);
            if (!ok) throw new InvalidOperationException(label);
        }

        /// <summary>
        /// Opens both inputs, points the window's folder and output name at the capture output,
        /// then settles, awaits every thumbnail task and settles again, so later steps start only
        /// after all thumbnail tasks have finished.
        /// </summary>
        internal async Task OpenInputsAsync()
        {
            await capture.window.OpenOrganizerFilesAsync([first, second]);
            capture.window.folder = capture.output;
            capture.window.outputName.Text = "Susunan.pdf";
            await capture.window.SettleAsync();
            await Task.WhenAll(capture.window.organizerThumbnails.Values);
            await capture.window.SettleAsync();
        }
    }

    private sealed class MergeSaveNoticeProbe
    {
        /// <summary>
        /// Page whose Source and Page numbers IsMovedPage looks for.
        /// </summary>
        public OrganizerPage moved;
        public bool printOpened;
        public string saved;
        public bool opened;
        public MergeClosedNoticeState notice;

        /// <summary>
        /// Rotation is not compared, so the moved page still matches after it has been rotated.
        /// </summary>
        internal bool IsMovedPage(OrganizerPage p) => p.Source == moved.Source && p.Page == moved.Page;

        /// <summary>
        /// After 200 ms, records whether any TextBlock in the dialog shows the saved file's name
        /// without its folder, then hides the dialog.
        /// </summary>
        internal async Task InspectPrintDialogAsync(ContentDialog dialog)
        {
            await Task.Delay(200);
            printOpened = Descendants(dialog).OfType<TextBlock>().Any(x => x.Text == Path.GetFileName(saved));
            dialog.Hide();
        }

        internal Task InspectOpenedReaderAsync(PdfReaderView p)
        {
            // Plain string equality, so a path that differs only in case counts as not opened.
            opened = p.ReaderSource == notice.SavedPath;
            return Task.CompletedTask;
        }
    }

    private sealed class MergeCloseAudit
    {
        public Action<bool, string> check;
        public MainWindow window;
        public string output;

        /// <summary>
        /// Queues an empty item on the window's dispatcher and waits for it to run, letting items
        /// queued earlier be processed first; throws if the queue refuses the item, and WaitAsync
        /// throws a TimeoutException after 5 seconds.
        /// </summary>
        internal async Task WaitForDispatcherAsync()
        {
            // Keeps the awaiting code from running inline inside the dispatcher callback that
            // calls TrySetResult.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!window.DispatcherQueue.TryEnqueue(() => ready.TrySetResult(true))) throw new InvalidOperationException("OUI07 dispatcher unavailable");
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Maps every .pdf under output, subfolders included, to the uppercase hex SHA-256 of its
        /// bytes; keys compare case-insensitively.
        /// </summary>
        internal Dictionary<string, string> HashPdfs() =>
            Directory.EnumerateFiles(output, "*.pdf", SearchOption.AllDirectories)
                .ToDictionary(path => path, path => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))), StringComparer.OrdinalIgnoreCase);
    }

    private sealed class MergeCloseTrace
    {
        public List<string> trace;
        public string tracePath;
        public MergeCloseDialogView liveView;
        public Task liveClose;
        public MergeCloseAudit audit;

        /// <summary>
        /// Rewrites the full trace file on each entry, so it stays complete even if a later step
        /// throws.
        /// </summary>
        internal void Write(string value)
        {
            trace.Add(value);
            File.WriteAllLines(tracePath, trace);
        }

        /// <summary>
        /// The line reaches the trace before audit.check runs, so a FAIL entry is written even
        /// though the check may throw.
        /// </summary>
        internal void Check(bool ok, string label)
        {
            Write((ok ? "PASS " : "FAIL ") + label);
            audit.check(ok, label);
        }
    }

    private sealed class MergeCloseDialogProbe
    {
        public int openedCount;
        public int closedCount;
        public TaskCompletionSource<MergeCloseDialogView> opened;
        public MergeCloseDialogView current;
        /// <summary>
        /// Fields from layout to pdfs hold the expected values that CheckRetained compares the
        /// window against.
        /// </summary>
        public OrganizerPage[] layout;
        public string[] sources;
        public string prefix;
        public OrganizerPage[][] undo;
        public OrganizerPage[][] redo;
        public string secret;
        public ToolCard tool;
        public string name;
        public string destination;
        public string result;
        public string checkpoint;
        public Dictionary<string, string> pdfs;
        public int downCalls;
        public int upCalls;
        public MergeCloseTrace log;

        /// <summary>
        /// Counts the open, exposes the view through the trace's liveView, counts later Closed
        /// events, and completes opened; only the first view reaches awaiters, because TrySetResult
        /// ignores later calls, although every open is still counted.
        /// </summary>
        internal void OnOpened(MergeCloseDialogView view)
        {
            openedCount++;
            log.liveView = view;
            view.Dialog.Closed += (_, _) => closedCount++;
            opened.TrySetResult(view);
        }

        /// <summary>
        /// True when any open popup on the window's XamlRoot is the current dialog or holds it;
        /// Prepend makes the popup's child itself part of the search.
        /// </summary>
        internal bool DialogPopupOpen() =>
            VisualTreeHelper.GetOpenPopupsForXamlRoot(log.audit.window.root.XamlRoot)
                .Any(p => Descendants(p.Child).Prepend(p.Child).Any(child => child == current.Dialog));

        internal void CheckRetained(string stage)
        {
            MainWindow window = log.audit.window;
            log.Check(window.pageLayout.SequenceEqual(layout) && window.organizerSources.SequenceEqual(sources), prefix + " " + stage + " layout IDs sources pages order rotation retained");
            log.Check(StackMatches(window.layoutUndo, undo) && StackMatches(window.layoutRedo, redo), prefix + " " + stage + " both complete history stacks retained");
            log.Check(window.password.Password == secret && window.selected == tool && window.organizerVisible && window.outputName.Text == name && window.folder == destination && window.resultPath == result && window.restartSavedLayout == checkpoint, prefix + " " + stage + " secret tool output and saved checkpoint retained");
            Dictionary<string, string> now = log.audit.HashPdfs();
            // Passes only if the set of PDF paths is unchanged (equal count and every old path
            // present with the same hash) and no save is running: active is null and both save
            // flags are false.
            log.Check(now.Count == pdfs.Count && pdfs.All(pair => now.TryGetValue(pair.Key, out string? hash) && hash == pair.Value) && window.active == null && !window.organizerCloseSaveInProgress && !window.mergeCloseSaveInProgress, prefix + " " + stage + " PDF file set hashes retained and no save worker");
        }

        /// <summary>
        /// Drains the dispatcher, waits 250 ms and drains again before checking that the popup is
        /// shown, the close task is unfinished, no Closed event has fired and messageOpen is still
        /// set; it then checks retained state.
        /// </summary>
        internal async Task CheckDialogHeldAsync(string stage)
        {
            await log.audit.WaitForDispatcherAsync();
            await Task.Delay(250);
            await log.audit.WaitForDispatcherAsync();
            log.Check(DialogPopupOpen() && !log.liveClose.IsCompleted && closedCount == 0 && log.audit.window.messageOpen, prefix + " " + stage + " dialog remains open with lifecycle guard");
            CheckRetained(stage);
        }

        /// <summary>
        /// Calls the view's key callback directly rather than raising a key event, counts and logs
        /// the call, and checks that its handled result equals expected.
        /// </summary>
        internal void SendKey(bool down, Windows.System.VirtualKey key, bool expected = true)
        {
            Func<Windows.System.VirtualKey, bool> callback = down ? current.OrganizerKeyDown : current.OrganizerKeyUp;
            if (callback == null) throw new InvalidOperationException(prefix + " callback unavailable before event");
            bool handled = callback(key);
            if (down) downCalls++;
            else upCalls++;
            log.Write(prefix + " " + (down ? "down " : "up ") + key + " handled=" + handled);
            log.Check(handled == expected, prefix + " callback consumption " + (down ? "down " : "up ") + key);
        }

        internal void WriteState(string stage)
        {
            MainWindow window = log.audit.window;
            // returnFocus reports whether focus sits on the view's Return element.
            log.Write($"{prefix} {stage} opened={openedCount} popup={DialogPopupOpen()} completed={log.liveClose.IsCompleted} guard={window.messageOpen} default={current.Dialog.DefaultButton} returnFocus={FocusManager.GetFocusedElement(window.root.XamlRoot) == current.Return} focusName={(FocusManager.GetFocusedElement(window.root.XamlRoot) as FrameworkElement)?.Name}");
        }
    }

    private sealed class OrganizerEditorScope
    {
        public MainWindow window;
        public int[] usedSources;
        public UIElement[] editor;
        public CancellationTokenSource cancellation;

        internal string SourceAt(int i) => window.organizerSources[i];

        /// <summary>
        /// Negative sources pass through unchanged; any other source becomes its index in
        /// usedSources, e.g. with usedSources {2, 5} source 5 becomes 1, and a source not listed
        /// becomes -1.
        /// </summary>
        internal PagePlacement ToPlacement(OrganizerPage p) =>
            new PagePlacement(p.Source < 0 ? p.Source : Array.IndexOf(usedSources, p.Source), p.Page, p.Rotation);

        /// <summary>
        /// Clears the body and re-adds the stored editor elements in their stored order.
        /// </summary>
        internal void RestoreEditor()
        {
            window.organizerVisible = true;
            window.breadcrumb.Text = "Ruang kerja  /  Atur halaman PDF";
            window.body.Children.Clear();
            foreach (UIElement c in editor) window.body.Children.Add(c);
        }

        /// <summary>
        /// Matches the routed event handler signature so it can be attached to a Click-style event;
        /// it cancels the shared token source.
        /// </summary>
        internal void OnCancel(object sender, RoutedEventArgs e) => cancellation.Cancel();

        /// <summary>
        /// The editor elements are put back before the page grid is refreshed.
        /// </summary>
        internal void RestoreAndRefresh()
        {
            RestoreEditor();
            window.RefreshPageGrid();
        }
    }

    private sealed partial class OrganizerNoticeProbe
    {
        public MainWindow window;
        public Func<Task> settle;

        /// <summary>
        /// Single throws if the canvas holds no InfoBar named OrganizerInputNotice, or more than
        /// one.
        /// </summary>
        internal InfoBar InputNotice() =>
            Descendants(window.organizerCanvas).OfType<InfoBar>().Single(n => n.Name == "OrganizerInputNotice");
    }
}
