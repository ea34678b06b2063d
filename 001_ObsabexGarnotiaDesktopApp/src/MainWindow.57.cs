using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.Activation;
using Windows.Graphics;
using Windows.Storage;
using System.Numerics;
using Microsoft.UI.Xaml.Input;
using Windows.UI.ViewManagement;
using WinRT;
using WinRT.Interop;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class NativeInstallFixture
    {
        /// <summary>
        /// Runs one transfer case (cancel, network, hash, payload, lock or success) against the
        /// fixture install.
        /// </summary>
        [AsyncStateMachine(typeof(aei))][DebuggerStepThrough]
        internal Task TransferAsync(string mode)
        {
            aei machine = new aei();
            machine.mcr = AsyncTaskMethodBuilder.Create();
            machine.mcs = this;
            machine.mode = mode;
            machine.mcq = -1;
            machine.mcr.Start(ref machine);
            return machine.mcr.Task;
        }
        internal sealed partial class aei : IAsyncStateMachine
        {
            public int mcq;
            public AsyncTaskMethodBuilder mcr;
            public NativeInstallFixture mcs;
            public string mode;
            private gr mct;
            private HttpClient mcu;
            private byte[] mcv;
            private FileStream? mcw;
            private Task mcx;
            private ContentDialog mcy, mcz, mda, mdb, mdc, mdd, mde, mdf, mdh, mdi, mdj, mdk;
            private Task mdg;
            private TaskAwaiter<ContentDialog> mdl;
            private TaskAwaiter mdm;
            void IAsyncStateMachine.MoveNext()
            {
                int state = mcq;
                try
                {
                    // (uint) turns -1 (first entry) and -2 (finished) into large values, so only
                    // states 0..7 jump to L0 and skip the setup. A resumed run must not rebuild
                    // the fixture or the client.
                    if ((uint)state > 7u)
                    {
                    }
                    else
                    {
                        goto L0;
                    }
                    mct = new gr();
                    mct.owner = mcs;
                    mct.mode = mode;
                    // Statuses from an earlier mode would satisfy the '%' and install-status
                    // checks below, so each run starts from an empty list.
                    mcs.nativeStatuses.Clear();
                    mct.zip = mcs.BuildFeedArchive(mct.mode == "payload");
                    // Size always equals the zip length. Only "hash" mode swaps the computed
                    // digest for a fixed 64-character string; a hex SHA-256 of 32 bytes is 64
                    // characters, so the length still looks valid.
                    mct.offered = mcs.release with
                    {
                        Version = "20261002-180000-bbbbbbbb",
                        FileName = "OBSABEX-GARNOTIA-Windows-x64-20261002-180000-bbbbbbbb.zip",
                        Size = mct.zip.Length,
                        Sha256 = mct.mode == "hash" ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(mct.zip)),
                        ProductVersion = ApplicationVersion.Running().ProductVersion,
                        ReleaseNotesJson = mcs.bundledJson,
                        ReleaseNotesSha256 = mcs.bundledHash
                    };
                    // Every request from this client goes to RespondAsync. The client is disposed
                    // in the outer finally only once the run ends, not at a suspension.
                    mcu = new HttpClient(new OnlineAuditHandler(mct.RespondAsync));
                L0:;
                    try
                    {
                        if ((uint)state > 7u)
                        {
                        }
                        else
                        {
                            goto L1;
                        }
                        mcs.driver.window.manualUpdateFixtureClient = mcu;
                        // Snapshot of the pointer bytes, compared byte for byte at L16 for the
                        // non-success modes.
                        mcv = File.ReadAllBytes(Path.Combine(mcs.driver.window.manualUpdateFixtureRoot, "current.json"));
                        // In "lock" mode the lock file is held with FileShare.None for the whole
                        // run, so any other open of it fails until the inner finally disposes the
                        // stream.
                        mcw = mct.mode == "lock" ? new FileStream(Path.Combine(mcs.driver.window.manualUpdateFixtureRoot, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) : null;
                    L1:;
                        try
                        {
                            TaskAwaiter<ContentDialog> offerAwaiter;
                            aei machine;
                            // States 0..7 resume after the matching await. Any other value (-1 on
                            // first entry) starts the flow.
                            switch (state)
                            {
                                case 0:
                                    break;
                                case 1:
                                    goto L3;
                                case 2:
                                    goto L5;
                                case 3:
                                    goto L7;
                                case 4:
                                    goto L9;
                                case 5:
                                    goto L11;
                                case 6:
                                    goto L14;
                                case 7:
                                    goto L17;
                                default:
                                    // The check is started but not awaited here. Its dialogs have
                                    // to be driven first, and the task is awaited later at L9/L10
                                    // or L17/L18.
                                    mcx = mcs.driver.window.CheckManualOnlineUpdateAsync();
                                    offerAwaiter = mcs.driver.WaitForDialogAsync(d => d.Title as string == "Update tersedia").GetAwaiter();
                                    if (offerAwaiter.IsCompleted)
                                    {
                                        goto L2;
                                    }
                                    // Suspension pattern: the awaiter is parked in a field and
                                    // state becomes 0..7. The finally blocks test state < 0, so
                                    // the client and lock survive the suspension.
                                    mcq = state = 0;
                                    mdl = offerAwaiter;
                                    machine = this;
                                    mcr.AwaitUnsafeOnCompleted(ref offerAwaiter, ref machine);
                                    return;
                            }
                            offerAwaiter = mdl;
                            mdl = default;
                            mcq = state = -1;
                        L2:;
                            mdc = offerAwaiter.GetResult();
                            mcy = mdc;
                            mdc = null;
                            InvokeButton(Descendants(mcy).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
                            // Both conditions must hold together. The progress dialog has to be
                            // open and at least one reported status has to already contain '%'.
                            var progressAwaiter = mcs.driver.WaitForDialogAsync(d => d.Title as string == "Mengunduh dan memasang update" && mcs.nativeStatuses.Any(s => s.Contains('%'))).GetAwaiter();
                            if (progressAwaiter.IsCompleted)
                            {
                                goto L4;
                            }
                            mcq = state = 1;
                            mdl = progressAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref progressAwaiter, ref machine);
                            return;
                        L3:;
                            progressAwaiter = mdl;
                            mdl = default;
                            mcq = state = -1;
                        L4:;
                            mdd = progressAwaiter.GetResult();
                            mcz = mdd;
                            mdd = null;
                            // The percentage must also be in the dialog's own TextBlock, not only
                            // in the status list.
                            mcs.driver.Check(mcz.Content is TextBlock { Text: { } text } && text.Contains('%'), "native streamed percentage visible: " + mct.mode);
                            // In cancel mode the progress dialog's close button is invoked before the terminal
                            // wait. For this mode IsTerminal expects "Update dibatalkan".
                            if (mct.mode == "cancel")
                            {
                                InvokeDialogButton(mcz, "CloseButton");
                            }
                            var terminalAwaiter = mcs.driver.WaitForDialogAsync(mct.IsTerminal).GetAwaiter();
                            if (terminalAwaiter.IsCompleted)
                            {
                                goto L6;
                            }
                            mcq = state = 2;
                            mdl = terminalAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref terminalAwaiter, ref machine);
                            return;
                        L5:;
                            terminalAwaiter = mdl;
                            mdl = default;
                            mcq = state = -1;
                        L6:;
                            mde = terminalAwaiter.GetResult();
                            mdb = mde;
                            mde = null;
                            // Reaching this line is the evidence, so the check is recorded with a
                            // constant true.
                            mcs.driver.Check(true, "native terminal state reached: " + mct.mode);
                            // Every mode except "success" goes to the failure checks at L16.
                            if (mct.mode != "success")
                            {
                                goto L16;
                            }
                            mcs.driver.Check(LocalAppUpdate.VersionAt(mcs.driver.window.manualUpdateFixtureRoot) == "20261002-180000-bbbbbbbb", "native consent activates verified inert B");
                            mcs.driver.Check(LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(mcs.driver.window.manualUpdateFixtureRoot, "previous.json")).Version == mcs.driver.window.manualUpdateFixtureBuild, "native install retains previous A pointer");
                            mcs.driver.Check(mcs.nativeStatuses.Contains("Memverifikasi isi paket…") && mcs.nativeStatuses.Contains("Memasang update…"), "native validation and installation status reported");
                            // Seeds an unsaved draft with text "UNSAVED", so restarting from the
                            // completion dialog must stop at the save review.
                            mcs.driver.window.toolDrafts["watermark"] = new ToolDraft([mcs.document], "", "UNSAVED", "hasil-watermark.pdf", 0, 20d, "medium");
                            InvokeButton(Descendants(mdb).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
                            var reviewAwaiter = mcs.driver.WaitForDialogAsync(d => Descendants(d).OfType<TextBlock>().Any(t => t.Text == "Simpan perubahan dahulu")).GetAwaiter();
                            if (reviewAwaiter.IsCompleted)
                            {
                                goto L8;
                            }
                            mcq = state = 3;
                            mdl = reviewAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref reviewAwaiter, ref machine);
                            return;
                        L7:;
                            reviewAwaiter = mdl;
                            mdl = default;
                            mcq = state = -1;
                        L8:;
                            mdj = reviewAwaiter.GetResult();
                            mdf = mdj;
                            mdj = null;
                            // The review must keep the session open and must not set allowClose
                            // while the draft is unsaved.
                            mcs.driver.Check(mcs.driver.window.RestartHasSession && mcs.driver.window.allowClose is false, "native online completion restart protects unsaved synthetic draft");
                            InvokeDialogButton(mdf, "CloseButton");
                            var checkAwaiter = mcx.GetAwaiter();
                            if (checkAwaiter.IsCompleted)
                            {
                                goto L10;
                            }
                            mcq = state = 4;
                            mdm = checkAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref checkAwaiter, ref machine);
                            return;
                        L9:;
                            checkAwaiter = mdm;
                            mdm = default;
                            mcq = state = -1;
                        L10:;
                            checkAwaiter.GetResult();
                            // The draft text must come through the cancelled review unchanged.
                            mcs.driver.Check(mcs.driver.window.toolDrafts["watermark"].Text == "UNSAVED", "cancel restart review preserves exact draft");
                            // With no drafts left, the next restart is not held by review. It is
                            // expected to reach the "Aplikasi tetap terbuka" fallback instead.
                            mcs.driver.window.toolDrafts.Clear();
                            // Like the check at L1, the restart task is awaited only after its
                            // fallback dialog has been handled.
                            mdg = mcs.driver.window.RestartApplication("20261002-180000-bbbbbbbb");
                            var fallbackAwaiter = mcs.driver.WaitForDialogAsync(d => d.Title as string == "Aplikasi tetap terbuka").GetAwaiter();
                            if (fallbackAwaiter.IsCompleted)
                            {
                                goto L12;
                            }
                            mcq = state = 5;
                            mdl = fallbackAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref fallbackAwaiter, ref machine);
                            return;
                        L11:;
                            fallbackAwaiter = mdl;
                            mdl = default;
                            mcq = state = -1;
                        L12:;
                            mdk = fallbackAwaiter.GetResult();
                            mdh = mdk;
                            mdk = null;
                            mcs.driver.Check(mcs.driver.window.allowClose is false && mdh.Content is string { } text2 && text2.Contains("shortcut", StringComparison.Ordinal), "missing launcher gives safe save/normal close/reopen fallback");
                            InvokeDialogButton(mdh, "CloseButton");
                            var restartAwaiter = mdg.GetAwaiter();
                            if (restartAwaiter.IsCompleted)
                            {
                                goto L15;
                            }
                            mcq = state = 6;
                            mdm = restartAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref restartAwaiter, ref machine);
                            return;
                        L14:;
                            restartAwaiter = mdm;
                            mdm = default;
                            mcq = state = -1;
                        L15:;
                            restartAwaiter.GetResult();
                            mdf = mdh = null;
                            mdg = null;
                            mdi = null;
                            goto L19;
                        L16:;
                            // A failed or cancelled transfer must leave the pointer file
                            // byte-identical to the snapshot taken before the check.
                            mcs.driver.Check(mcv.SequenceEqual(File.ReadAllBytes(Path.Combine(mcs.driver.window.manualUpdateFixtureRoot, "current.json"))), "native failure/cancel preserves byte-exact pointer: " + mct.mode);
                            mcs.driver.Check(!File.Exists(Path.Combine(mcs.driver.window.manualUpdateFixtureRoot, "previous.json")), "failed native transfer does not fabricate previous pointer: " + mct.mode);
                            InvokeDialogButton(mdb, "CloseButton");
                            var failureAwaiter = mcx.GetAwaiter();
                            if (failureAwaiter.IsCompleted)
                            {
                                goto L18;
                            }
                            mcq = state = 7;
                            mdm = failureAwaiter;
                            machine = this;
                            mcr.AwaitUnsafeOnCompleted(ref failureAwaiter, ref machine);
                            return;
                        L17:;
                            failureAwaiter = mdm;
                            mdm = default;
                            mcq = state = -1;
                        L18:;
                            failureAwaiter.GetResult();
                        L19:;
                            // Runs for every mode. Each preserved path must still hold exactly the
                            // bytes recorded for it.
                            mcs.driver.Check(mcs.preserved.All(p => p.Value.SequenceEqual(File.ReadAllBytes(p.Key))), "native transfer preserves synthetic document/settings/local source: " + mct.mode);
                            mcs.driver.Check(!mcs.driver.window.checkingUpdate && !mcs.driver.window.messageOpen && !mcs.driver.window.allowClose, "native transfer resets busy state and keeps session: " + mct.mode);
                        }
                        finally
                        {
                            // At a suspension state is 0..7, so the lock is released only when the
                            // run completes or faults.
                            if (state < 0 && mcw is not null) mcw.Dispose();
                        }
                    }
                    finally
                    {
                        if (state < 0 && mcu is not null) mcu.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    // -2 marks the machine finished. The fields are nulled so the finished machine
                    // holds no dialogs, client or buffers.
                    mcq = -2;
                    mct = null;
                    mcu = null;
                    mcv = null;
                    mcw = null;
                    mcx = null;
                    mcy = null;
                    mcz = null;
                    mda = null;
                    mdb = null;
                    mcr.SetException(exception);
                    return;
                }
                mcq = -2;
                mct = null;
                mcu = null;
                mcv = null;
                mcw = null;
                mcx = null;
                mcy = null;
                mcz = null;
                mda = null;
                mdb = null;
                mcr.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }
    }
    private sealed class ManualFixtureScope
    {
        public ReleaseInfo? fixture;
        public string expected;
        public ManualFixtureScope()
        {
        }
        /// <summary>
        /// A null fixture answers 204. The body is the web-default JSON of the fixture either way.
        /// </summary>
        internal Task<HttpResponseMessage> RespondAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(new HttpResponseMessage(fixture == null ? System.Net.HttpStatusCode.NoContent : System.Net.HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(fixture, JsonSerializerOptions.Web), Encoding.UTF8, "application/json") });
        internal bool IsExpectedDialog(ContentDialog d) => d.Title as string == expected;
    }
    private sealed class ConsentScope
    {
        public string consentText;
        public ConsentScope()
        {
        }
        internal bool ShowsLine(string s) => consentText.Contains(s, StringComparison.Ordinal);
    }
    private sealed class gr
    {
        public ReleaseInfo? offered;
        public byte[] zip;
        public string mode;
        public NativeInstallFixture owner;
        public gr()
        {
        }
        internal Task<HttpResponseMessage> RespondAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            // Only the latest-release URI gets the release JSON. Every other request gets the zip
            // bytes, streamed through OnlineAuditStream with its flag set in "network" mode.
            if (request.RequestUri == ReleaseInfo.LatestUri)
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(JsonSerializer.Serialize(offered, JsonSerializerOptions.Web), Encoding.UTF8, "application/json");
            }
            else
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StreamContent(new OnlineAuditStream(zip, mode == "network"));
            }
            return Task.FromResult(response);
        }
        /// <summary>
        /// Success matches the completion dialog by reference. Cancel matches "Update dibatalkan",
        /// and every other mode matches "Update belum berhasil".
        /// </summary>
        internal bool IsTerminal(ContentDialog d) => mode == "success" ? d == owner.driver.window.updateCompletion : d.Title as string == (mode == "cancel" ? "Update dibatalkan" : "Update belum berhasil");
    }
    private sealed class LiveTransitionScope
    {
        public List<string> report;
        public MainWindow owner;
        public List<string> statuses;
        public string evidence;
        public LiveTransitionScope()
        {
        }
        /// <summary>
        /// The first false check throws with its label, which aborts the run. Only passing checks
        /// are added to the report.
        /// </summary>
        internal void Check(bool value, string label)
        {
            if (!value) throw new InvalidDataException(label);
            report.Add("PASS " + label);
        }
        /// <summary>
        /// Polls every 10 ms for up to 21 minutes. A dialog counts only once its CloseButton is
        /// loaded, so it can be closed right after it is returned.
        /// </summary>
        internal async Task<ContentDialog> WaitForDialogAsync(Func<ContentDialog, bool> match, Task operation)
        {
            var until = DateTimeOffset.UtcNow.AddMinutes(21);
            while (DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(10);
                var dialog = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot).SelectMany(p => Descendants(p.Child)).OfType<ContentDialog>().FirstOrDefault(d => match(d) && Descendants(d).OfType<Button>().Any(b => b.Name == "CloseButton" && b.IsLoaded));
                if (dialog is not null) return dialog;
                // If the operation ended with no matching dialog, awaiting it rethrows its own
                // exception first. Only a clean finish gets the generic error.
                if (operation.IsCompleted)
                {
                    await operation;
                    throw new InvalidDataException("Expected native state not reached");
                }
                // This is checked after the match, so a caller waiting for the failure title still
                // gets the dialog returned.
                var failure = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot).SelectMany(p => Descendants(p.Child)).OfType<ContentDialog>().FirstOrDefault(d => d.Title as string == "Update belum berhasil" && Descendants(d).OfType<Button>().Any(b => b.Name == "CloseButton" && b.IsLoaded));
                if (failure is not null)
                {
                    // The failure dialog is closed before the operation is awaited, and then a
                    // fixed error is thrown unless the operation's own exception surfaces first.
                    InvokeDialogButton(failure, "CloseButton");
                    await operation;
                    throw new InvalidDataException("Live update reported failure");
                }
            }
            throw new TimeoutException("Live native update exceeded bounded deadline");
        }
        /// <summary>
        /// Mid-transfer only: a status like "42%" matches, but a status containing "100%" does not.
        /// </summary>
        internal bool dqv(ContentDialog d) => d.Title as string == "Mengunduh dan memasang update" && statuses.Any(s => s.Contains('%') && !s.Contains("100%", StringComparison.Ordinal));
        /// <summary>
        /// Reference equality with the window's completion dialog, not a title match.
        /// </summary>
        internal bool dqw(ContentDialog d) => d == owner.updateCompletion;
    }
}
