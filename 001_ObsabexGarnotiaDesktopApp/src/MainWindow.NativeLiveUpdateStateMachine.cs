// The compiler's state machine of an async method whose MoveNext half is not in the files;
// RunNativeLiveUpdateAsync (MainWindow.NativeLiveUpdateAndOrganizerCardEvents.cs) is its readable twin. Kept out of the build (see the project file).
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class NativeLiveUpdateScope
    {
        /// <summary>
        /// These fields hold the values that RunNativeLiveUpdateAsync's state machine and the
        /// helpers below share across awaits; MatchesOfferedSize reads offered and
        /// MatchesExpectedHash reads expectedHash, so both must be set before either check runs.
        /// </summary>
        public string expectedB;
        public byte[] oldPointer;
        public string install;
        public Dictionary<string, byte[]> sentinels;
        public string data;
        public ReleaseInfo offered;
        public string expectedHash;
        public string runningA;
        public string document;
        public LocalAppUpdate.Manifest manifest;
        public string actual;
        public LiveTransitionScope scope;
        public NativeLiveUpdateScope()
        {
        }
        [AsyncStateMachine(typeof(RunNativeLiveUpdateStateMachine))][DebuggerStepThrough]
        internal Task<ContentDialog> RunNativeLiveUpdateAsync(bool cancel)
        {
            // The state machine gets this scope as owner, so every value it keeps between awaits
            // lives either in its own fields or in the fields above.
            RunNativeLiveUpdateStateMachine machine = new RunNativeLiveUpdateStateMachine();
            machine.builder = AsyncTaskMethodBuilder<ContentDialog>.Create();
            machine.owner = this;
            machine.cancel = cancel;
            // State -1 marks the machine as running; a nonnegative value records which await to
            // resume at.
            machine.machineState = -1;
            // Start runs the machine synchronously up to its first incomplete await, and the
            // returned Task completes with the dialog the machine produces.
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }
        /// <summary>
        /// The file's byte length must equal offered.Size exactly; FileInfo.Length throws
        /// FileNotFoundException when the path does not exist.
        /// </summary>
        internal bool MatchesOfferedSize(string p) => new FileInfo(p).Length == offered.Size;
        internal bool MatchesExpectedHash(string p)
        {
            using var stream = File.OpenRead(p);
            // The whole file is hashed with SHA-256, and ToHexString gives uppercase hex, so the
            // case-insensitive compare also accepts an expectedHash written in lowercase.
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        internal sealed partial class RunNativeLiveUpdateStateMachine : IAsyncStateMachine
        {
            public int machineState;
            public AsyncTaskMethodBuilder<ContentDialog> builder;
            public bool cancel;
            public NativeLiveUpdateScope owner;
            private Task updateTask;
            private ContentDialog consent;
            private string displayedAndPlan;
            private ContentDialog success;
            private string[] staged;
            private string[] hashMatches;
            private ContentDialog restart;
            private ContentDialog consentResult;
            private ContentDialog progress;
            private ContentDialog canceled;
            private ContentDialog progressResult;
            private ContentDialog canceledResult;
            private ContentDialog successResult;
            private ContentDialog restartResult;
            private LocalAppUpdate.Entry[] manifestFiles;
            /// <summary>
            /// fileIndex and item keep the loop's place in manifestFiles, so the loop can resume at
            /// the right entry after an await.
            /// </summary>
            private int fileIndex;
            private LocalAppUpdate.Entry item;
            /// <summary>
            /// One awaiter field for dialog tasks and one for plain tasks, kept so GetResult can be
            /// called on resumption.
            /// </summary>
            private TaskAwaiter<ContentDialog> dialogAwaiter;
            private TaskAwaiter taskAwaiter;
            public RunNativeLiveUpdateStateMachine()
            {
            }
        }
    }
}
