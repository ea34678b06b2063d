// The compiler's state machine of an async method whose MoveNext half is not in the files;
// RunNativeLiveUpdateAsync (MainWindow.58.cs) is its readable twin. Kept out of the build (see the project file).
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obsabex.Garnotia.Distribution;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    private sealed partial class gv
    {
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
        public gs dra;
        public gv()
        {
        }
        [AsyncStateMachine(typeof(aek))][DebuggerStepThrough]
        internal Task<ContentDialog> drb(bool cancel)
        {
            // -1 is the not-started state, and Start runs the body synchronously up to its first
            // pending await.
            aek machine = new aek();
            machine.mdw = AsyncTaskMethodBuilder<ContentDialog>.Create();
            machine.mdx = this;
            machine.cancel = cancel;
            machine.mdv = -1;
            machine.mdw.Start(ref machine);
            return machine.mdw.Task;
        }
        /// <summary>
        /// The downloaded file's length must equal the advertised Size exactly.
        /// </summary>
        internal bool drc(string p) => new FileInfo(p).Length == offered.Size;
        internal bool drd(string p)
        {
            using var stream = File.OpenRead(p);
            // ToHexString yields uppercase hex, so the comparison ignores case to accept a
            // lowercase expected hash.
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        internal sealed partial class aek : IAsyncStateMachine
        {
            public int mdv;
            public AsyncTaskMethodBuilder<ContentDialog> mdw;
            public bool cancel;
            public gv mdx;
            private Task mdy;
            private ContentDialog mdz;
            private string mea;
            private ContentDialog meb;
            private string[] mec;
            private string[] med;
            private ContentDialog mee;
            private ContentDialog mef;
            private ContentDialog meg;
            private ContentDialog meh;
            private ContentDialog mei;
            private ContentDialog mej;
            private ContentDialog mek;
            private ContentDialog mel;
            private LocalAppUpdate.Entry[] mem;
            private int men;
            private LocalAppUpdate.Entry meo;
            private TaskAwaiter<ContentDialog> mep;
            private TaskAwaiter meq;
            public aek()
            {
            }
        }
    }
}
