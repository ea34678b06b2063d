/*
 * Drives one end-to-end run of the manual online update against a fixture install, written as an
 * explicit async state machine so that each dialog wait is a resumable step. TransferAsync builds
 * the machine and starts it. MoveNext prepares a NativeTransferScope whose archive and release
 * metadata depend on the mode, and installs an HTTP client that answers from that scope. It then
 * starts the window's update check and answers the offer, progress, terminal, review and fallback
 * dialogs in turn, checking files and window flags after each. The small scope classes hold the
 * data that request handlers and dialog predicates read, and LiveTransitionScope supplies a
 * polling dialog wait and a pass/fail check.
 */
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
        [AsyncStateMachine(typeof(TransferStateMachine))][DebuggerStepThrough]
        internal Task TransferAsync(string mode)
        {
            // Starting in state -1 makes the first MoveNext run the setup path. Start runs
            // MoveNext synchronously until the first await that is not yet complete, and the
            // returned Task finishes only when MoveNext calls SetResult or SetException.
            TransferStateMachine machine = new TransferStateMachine();
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.owner = this;
            machine.mode = mode;
            machine.machineState = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }
        internal sealed partial class TransferStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// The value -1 means running or not yet started, 0 to 7 name the await the machine is
            /// suspended at, and -2 means finished.
            /// </summary>
            public int machineState;
            public AsyncTaskMethodBuilder builder;
            public NativeInstallFixture owner;
            public string mode;
            private NativeTransferScope scope;
            private HttpClient client;
            /// <summary>
            /// Holds the bytes of current.json as they were before the transfer, so that failure
            /// modes can prove the pointer file was left byte-for-byte unchanged.
            /// </summary>
            private byte[] oldPointer;
            private FileStream? lockStream;
            private Task checkTask;
            private ContentDialog offerDialog, progressDialog, unusedDialog, terminalDialog, offerResult, progressResult, terminalResult, reviewDialog, fallbackDialog, unusedSuccessDialog, reviewResult, fallbackResult;
            private Task restartTask;
            private TaskAwaiter<ContentDialog> dialogAwaiter;
            private TaskAwaiter taskAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int state = machineState;
                try
                {
                    // Casting to uint folds the negative start value into the "not resuming"
                    // branch: -1 becomes 4294967295, which is greater than 7, so setup runs.
                    // Resumed states 0 to 7 skip straight past the setup.
                    if ((uint)state > 7u)
                    {
                    }
                    else
                    {
                        goto L0;
                    }
                    scope = new NativeTransferScope();
                    scope.owner = owner;
                    scope.mode = mode;
                    owner.nativeStatuses.Clear();
                    // The argument is true only in payload mode, so only that mode asks the
                    // archive builder for its alternate content.
                    scope.zip = owner.BuildFeedArchive(scope.mode == "payload");
                    // Clones the fixture release with a newer version whose size matches the built
                    // archive. In hash mode the declared digest is a fixed string in place of the
                    // archive's real SHA-256 hex, so the hash comparison is exercised.
                    scope.offered = owner.release with
                    {
                        Version = "20261002-180000-bbbbbbbb",
                        FileName = "OBSABEX-GARNOTIA-Windows-x64-20261002-180000-bbbbbbbb.zip",
                        Size = scope.zip.Length,
                        Sha256 = scope.mode == "hash" ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(scope.zip)),
                        ProductVersion = ApplicationVersion.Running().ProductVersion,
                        ReleaseNotesJson = owner.bundledJson,
                        ReleaseNotesSha256 = owner.bundledHash
                    };
                    // The client's handler is given scope.RespondAsync, so feed and download
                    // requests are answered from this scope's offered metadata and archive rather
                    // than from the network.
                    client = new HttpClient(new OnlineAuditHandler(scope.RespondAsync));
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
                        // The window reads this field during the update check, so it must be set
                        // before CheckManualOnlineUpdateAsync starts.
                        owner.driver.window.manualUpdateFixtureClient = client;
                        oldPointer = File.ReadAllBytes(Path.Combine(owner.driver.window.manualUpdateFixtureRoot, "current.json"));
                        // In lock mode update.lock is held open with FileShare.None for the whole
                        // run, so any other attempt to open that file fails while the check runs.
                        // Every other mode leaves lockStream null.
                        lockStream = scope.mode == "lock" ? new FileStream(Path.Combine(owner.driver.window.manualUpdateFixtureRoot, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) : null;
                    L1:;
                        try
                        {
                            TaskAwaiter<ContentDialog> offerAwaiter;
                            TransferStateMachine machine;
                            // Resumed states jump to the label just after their await. State 0
                            // breaks out of the switch because its resume code directly follows
                            // it.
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
                                    // The update check is started but not awaited here. It keeps
                                    // running while the dialogs it raises are answered below, and
                                    // it is awaited only after the last dialog of each branch is
                                    // closed.
                                    checkTask = owner.driver.window.CheckManualOnlineUpdateAsync();
                                    offerAwaiter = owner.driver.WaitForDialogAsync(d => d.Title as string == "Update tersedia").GetAwaiter();
                                    if (offerAwaiter.IsCompleted)
                                    {
                                        goto L2;
                                    }
                                    // Suspending stores the awaiter in a field and records the
                                    // state before returning. The finally blocks see a state of 0
                                    // or more and keep the client and lock open across the await.
                                    machineState = state = 0;
                                    dialogAwaiter = offerAwaiter;
                                    machine = this;
                                    builder.AwaitUnsafeOnCompleted(ref offerAwaiter, ref machine);
                                    return;
                            }
                            offerAwaiter = dialogAwaiter;
                            dialogAwaiter = default;
                            machineState = state = -1;
                        L2:;
                            offerResult = offerAwaiter.GetResult();
                            offerDialog = offerResult;
                            offerResult = null;
                            // Presses the offer dialog's primary button, which lets the download
                            // begin.
                            InvokeButton(Descendants(offerDialog).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
                            // The progress dialog is accepted only once a status line containing
                            // '%' has been recorded, so the wait does not return before streaming
                            // progress is reported.
                            var progressAwaiter = owner.driver.WaitForDialogAsync(d => d.Title as string == "Mengunduh dan memasang update" && owner.nativeStatuses.Any(s => s.Contains('%'))).GetAwaiter();
                            if (progressAwaiter.IsCompleted)
                            {
                                goto L4;
                            }
                            machineState = state = 1;
                            dialogAwaiter = progressAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref progressAwaiter, ref machine);
                            return;
                        L3:;
                            progressAwaiter = dialogAwaiter;
                            dialogAwaiter = default;
                            machineState = state = -1;
                        L4:;
                            progressResult = progressAwaiter.GetResult();
                            progressDialog = progressResult;
                            progressResult = null;
                            // Requires the progress dialog's content to be a TextBlock whose text
                            // contains '%'. Any other content type fails the check.
                            owner.driver.Check(progressDialog.Content is TextBlock { Text: { } text } && text.Contains('%'), "native streamed percentage visible: " + scope.mode);
                            // In cancel mode the progress dialog's close button is invoked before the terminal
                            // wait. For this mode IsTerminal expects "Update dibatalkan".
                            if (scope.mode == "cancel")
                            {
                                InvokeDialogButton(progressDialog, "CloseButton");
                            }
                            // IsTerminal selects the expected end dialog by mode. Success waits
                            // for the window's updateCompletion dialog, cancel waits for "Update
                            // dibatalkan", and network, hash, payload and lock all wait for
                            // "Update belum berhasil".
                            var terminalAwaiter = owner.driver.WaitForDialogAsync(scope.IsTerminal).GetAwaiter();
                            if (terminalAwaiter.IsCompleted)
                            {
                                goto L6;
                            }
                            machineState = state = 2;
                            dialogAwaiter = terminalAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref terminalAwaiter, ref machine);
                            return;
                        L5:;
                            terminalAwaiter = dialogAwaiter;
                            dialogAwaiter = default;
                            machineState = state = -1;
                        L6:;
                            terminalResult = terminalAwaiter.GetResult();
                            terminalDialog = terminalResult;
                            terminalResult = null;
                            // Records this label unconditionally, because reaching this line after
                            // the wait returns is itself the evidence.
                            owner.driver.Check(true, "native terminal state reached: " + scope.mode);
                            // Every mode except success skips the install and restart steps and
                            // goes to the checks that nothing changed.
                            if (scope.mode != "success")
                            {
                                goto L16;
                            }
                            // After a successful install the fixture root must report the offered
                            // version, and previous.json must point back to the fixture build.
                            owner.driver.Check(LocalAppUpdate.VersionAt(owner.driver.window.manualUpdateFixtureRoot) == "20261002-180000-bbbbbbbb", "native consent activates verified inert B");
                            owner.driver.Check(LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(owner.driver.window.manualUpdateFixtureRoot, "previous.json")).Version == owner.driver.window.manualUpdateFixtureBuild, "native install retains previous A pointer");
                            owner.driver.Check(owner.nativeStatuses.Contains("Memverifikasi isi paket…") && owner.nativeStatuses.Contains("Memasang update…"), "native validation and installation status reported");
                            // Seeds an unsaved draft so that the restart offered by the completion
                            // dialog has to stop and ask for the draft to be saved first.
                            owner.driver.window.toolDrafts["watermark"] = new ToolDraft([owner.document], "", "UNSAVED", "hasil-watermark.pdf", 0, 20d, "medium");
                            InvokeButton(Descendants(terminalDialog).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
                            var reviewAwaiter = owner.driver.WaitForDialogAsync(d => Descendants(d).OfType<TextBlock>().Any(t => t.Text == "Simpan perubahan dahulu")).GetAwaiter();
                            if (reviewAwaiter.IsCompleted)
                            {
                                goto L8;
                            }
                            machineState = state = 3;
                            dialogAwaiter = reviewAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref reviewAwaiter, ref machine);
                            return;
                        L7:;
                            reviewAwaiter = dialogAwaiter;
                            dialogAwaiter = default;
                            machineState = state = -1;
                        L8:;
                            reviewResult = reviewAwaiter.GetResult();
                            reviewDialog = reviewResult;
                            reviewResult = null;
                            // While the review dialog is open, a restart session must exist and
                            // the window must still refuse to close.
                            owner.driver.Check(owner.driver.window.RestartHasSession && owner.driver.window.allowClose is false, "native online completion restart protects unsaved synthetic draft");
                            // Closing the review dialog with its close button cancels the restart.
                            // Only after that is the update check awaited, because it is still
                            // waiting on this dialog flow.
                            InvokeDialogButton(reviewDialog, "CloseButton");
                            var checkAwaiter = checkTask.GetAwaiter();
                            if (checkAwaiter.IsCompleted)
                            {
                                goto L10;
                            }
                            machineState = state = 4;
                            taskAwaiter = checkAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref checkAwaiter, ref machine);
                            return;
                        L9:;
                            checkAwaiter = taskAwaiter;
                            taskAwaiter = default;
                            machineState = state = -1;
                        L10:;
                            checkAwaiter.GetResult();
                            // The cancelled restart must leave the draft text exactly as it was
                            // seeded.
                            owner.driver.Check(owner.driver.window.toolDrafts["watermark"].Text == "UNSAVED", "cancel restart review preserves exact draft");
                            // Clearing the drafts removes the unsaved-work guard, so the direct
                            // RestartApplication call proceeds to its launcher step and shows the
                            // "Aplikasi tetap terbuka" dialog.
                            owner.driver.window.toolDrafts.Clear();
                            restartTask = owner.driver.window.RestartApplication("20261002-180000-bbbbbbbb");
                            var fallbackAwaiter = owner.driver.WaitForDialogAsync(d => d.Title as string == "Aplikasi tetap terbuka").GetAwaiter();
                            if (fallbackAwaiter.IsCompleted)
                            {
                                goto L12;
                            }
                            machineState = state = 5;
                            dialogAwaiter = fallbackAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref fallbackAwaiter, ref machine);
                            return;
                        L11:;
                            fallbackAwaiter = dialogAwaiter;
                            dialogAwaiter = default;
                            machineState = state = -1;
                        L12:;
                            fallbackResult = fallbackAwaiter.GetResult();
                            fallbackDialog = fallbackResult;
                            fallbackResult = null;
                            // The fallback must keep the window open and must be a plain string
                            // message mentioning "shortcut"; content of another type fails the
                            // check.
                            owner.driver.Check(owner.driver.window.allowClose is false && fallbackDialog.Content is string { } fallbackText && fallbackText.Contains("shortcut", StringComparison.Ordinal), "missing launcher gives safe save/normal close/reopen fallback");
                            InvokeDialogButton(fallbackDialog, "CloseButton");
                            var restartAwaiter = restartTask.GetAwaiter();
                            if (restartAwaiter.IsCompleted)
                            {
                                goto L15;
                            }
                            machineState = state = 6;
                            taskAwaiter = restartAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref restartAwaiter, ref machine);
                            return;
                        L14:;
                            restartAwaiter = taskAwaiter;
                            taskAwaiter = default;
                            machineState = state = -1;
                        L15:;
                            restartAwaiter.GetResult();
                            // Drops the dialog and task references of the success path once
                            // restart has finished.
                            reviewDialog = fallbackDialog = null;
                            restartTask = null;
                            unusedSuccessDialog = null;
                            goto L19;
                        L16:;
                            // Failure and cancel paths are checked on disk: current.json must
                            // equal the bytes captured before the run, and no previous.json may
                            // exist.
                            owner.driver.Check(oldPointer.SequenceEqual(File.ReadAllBytes(Path.Combine(owner.driver.window.manualUpdateFixtureRoot, "current.json"))), "native failure/cancel preserves byte-exact pointer: " + scope.mode);
                            owner.driver.Check(!File.Exists(Path.Combine(owner.driver.window.manualUpdateFixtureRoot, "previous.json")), "failed native transfer does not fabricate previous pointer: " + scope.mode);
                            InvokeDialogButton(terminalDialog, "CloseButton");
                            var failureAwaiter = checkTask.GetAwaiter();
                            if (failureAwaiter.IsCompleted)
                            {
                                goto L18;
                            }
                            machineState = state = 7;
                            taskAwaiter = failureAwaiter;
                            machine = this;
                            builder.AwaitUnsafeOnCompleted(ref failureAwaiter, ref machine);
                            return;
                        L17:;
                            failureAwaiter = taskAwaiter;
                            taskAwaiter = default;
                            machineState = state = -1;
                        L18:;
                            failureAwaiter.GetResult();
                        L19:;
                            // Each preserved path must still hold exactly the bytes recorded for
                            // it, in every mode.
                            owner.driver.Check(owner.preserved.All(p => p.Value.SequenceEqual(File.ReadAllBytes(p.Key))), "native transfer preserves synthetic document/settings/local source: " + scope.mode);
                            // After the check task completes, no check or message may still be
                            // flagged as open, and closing must still be disallowed.
                            owner.driver.Check(!owner.driver.window.checkingUpdate && !owner.driver.window.messageOpen && !owner.driver.window.allowClose, "native transfer resets busy state and keeps session: " + scope.mode);
                        }
                        finally
                        {
                            // A state below zero means the machine is finishing rather than
                            // suspending at an await, so the lock file is released only when the
                            // run ends or fails.
                            if (state < 0 && lockStream is not null) lockStream.Dispose();
                        }
                    }
                    finally
                    {
                        if (state < 0 && client is not null) client.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    // Marks the machine finished, drops references held in fields, and faults the
                    // returned Task with the exception thrown by any step or check.
                    machineState = -2;
                    scope = null;
                    client = null;
                    oldPointer = null;
                    lockStream = null;
                    checkTask = null;
                    offerDialog = null;
                    progressDialog = null;
                    unusedDialog = null;
                    terminalDialog = null;
                    builder.SetException(exception);
                    return;
                }
                machineState = -2;
                scope = null;
                client = null;
                oldPointer = null;
                lockStream = null;
                checkTask = null;
                offerDialog = null;
                progressDialog = null;
                unusedDialog = null;
                terminalDialog = null;
                builder.SetResult();
            }

            /// <summary>
            /// The machine is a class that the builder receives by reference, so there is no
            /// separate boxed copy to link back, and this method does nothing.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }
    }
    /// <summary>
    /// Serves one prepared release, or none, for a manual check, and matches the dialog whose title
    /// equals the expected text.
    /// </summary>
    private sealed class ManualFixtureScope
    {
        public ReleaseInfo? fixture;
        public string expected;
        public ManualFixtureScope()
        {
        }
        /// <summary>
        /// A null fixture produces 204 No Content, yet a body is still attached, carrying the
        /// serializer's "null". Otherwise the fixture is returned as camel-cased web JSON with
        /// status 200.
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
        /// <summary>
        /// Uses an ordinal, case-sensitive substring search, so a line matches only if its exact
        /// characters appear in the consent text.
        /// </summary>
        internal bool ShowsLine(string s) => consentText.Contains(s, StringComparison.Ordinal);
    }
    private sealed class NativeTransferScope
    {
        public ReleaseInfo? offered;
        public byte[] zip;
        public string mode;
        public NativeInstallFixture owner;
        public NativeTransferScope()
        {
        }
        /// <summary>
        /// Requests for ReleaseInfo.LatestUri get the offered release as JSON. Every other URI gets
        /// the archive bytes as a stream, whose second argument is true only in network mode.
        /// </summary>
        internal Task<HttpResponseMessage> RespondAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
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
        /// In success mode this compares dialog references, not titles, so only the window's own
        /// completion dialog counts as terminal.
        /// </summary>
        internal bool IsTerminal(ContentDialog d) => mode == "success" ? d == owner.driver.window.updateCompletion : d.Title as string == (mode == "cancel" ? "Update dibatalkan" : "Update belum berhasil");
    }
    /// <summary>
    /// Supports a live update run: it records passed checks in report and waits for dialogs while
    /// an update operation is running.
    /// </summary>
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
        /// A failed check throws with its label, so nothing is added for it and the run stops at
        /// the first failure.
        /// </summary>
        internal void Check(bool value, string label)
        {
            if (!value) throw new InvalidDataException(label);
            report.Add("PASS " + label);
        }
        /// <summary>
        /// Polls every 10 ms for up to 21 minutes. A dialog counts only once its close button is
        /// loaded, so callers can press that button right away.
        /// </summary>
        internal async Task<ContentDialog> WaitForDialogAsync(Func<ContentDialog, bool> match, Task operation)
        {
            var until = DateTimeOffset.UtcNow.AddMinutes(21);
            while (DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(10);
                var dialog = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot).SelectMany(p => Descendants(p.Child)).OfType<ContentDialog>().FirstOrDefault(d => match(d) && Descendants(d).OfType<Button>().Any(b => b.Name == "CloseButton" && b.IsLoaded));
                if (dialog is not null) return dialog;
                // If the operation ended without the dialog appearing, awaiting it first rethrows
                // the operation's own exception. Only when it finished normally is the
                // missing-state error raised.
                if (operation.IsCompleted)
                {
                    await operation;
                    throw new InvalidDataException("Expected native state not reached");
                }
                // The match is tested before this failure probe, so a predicate that matches the
                // failure title receives that dialog instead of an error.
                var failure = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(owner.root.XamlRoot).SelectMany(p => Descendants(p.Child)).OfType<ContentDialog>().FirstOrDefault(d => d.Title as string == "Update belum berhasil" && Descendants(d).OfType<Button>().Any(b => b.Name == "CloseButton" && b.IsLoaded));
                if (failure is not null)
                {
                    // Closes the failure dialog so the operation can finish, then awaits the
                    // operation before reporting the failure.
                    InvokeDialogButton(failure, "CloseButton");
                    await operation;
                    throw new InvalidDataException("Live update reported failure");
                }
            }
            throw new TimeoutException("Live native update exceeded bounded deadline");
        }
        /// <summary>
        /// Counts as mid-transfer only if some recorded status has a percentage other than 100%.
        /// For example, "42%" qualifies and "100%" alone does not; one earlier partial status is
        /// enough even after 100% is reached.
        /// </summary>
        internal bool IsMidTransferProgress(ContentDialog d) => d.Title as string == "Mengunduh dan memasang update" && statuses.Any(s => s.Contains('%') && !s.Contains("100%", StringComparison.Ordinal));
        /// <summary>
        /// Uses reference equality with the window's completion dialog, not its title.
        /// </summary>
        internal bool IsUpdateCompletion(ContentDialog d) => d == owner.updateCompletion;
    }
}
