/*
 * Converts one local DOCX to PDF by starting a private, hidden Word process and driving it through
 * late-bound COM calls. Export checks the request and paths, copies the source into a new staging
 * folder beside the output, and starts Word on a seed document. GetNativeWindow then reaches
 * Word's object model through a window owned by that launched process, so no Word instance the
 * user already runs is touched. Progress markers go to standard error between stages. The finally
 * block tears things down in a fixed order: the WordProcessJob wrapper, the process, COM
 * references, staging files, and then the folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Obsabex.Garnotia.LocalPdf;

static class OwnedWord
{
    internal static PdfReply Export(PdfRequest request)
    {
        // Only the "word-pdf" tool with exactly one input and quality "original" is accepted, and
        // this is checked before any file is touched.
        if (request.Tool != "word-pdf" || request.Inputs.Length != 1 || request.Quality != "original") throw new WordInputException("Word ke PDF menerima satu DOCX dengan kualitas asli.");
        var input = request.Inputs[0];
        // Rejects extensions other than .docx (case-insensitive), paths whose full form starts
        // with two backslashes, and reparse points; a missing input makes GetAttributes throw its
        // own exception here.
        if (!Path.GetExtension(input).Equals(".docx", StringComparison.OrdinalIgnoreCase) || Path.GetFullPath(input).StartsWith(@"\\", StringComparison.Ordinal) || (File.GetAttributes(input) & FileAttributes.ReparsePoint) != 0) throw new WordInputException("Pilih satu DOCX lokal. DOC, DOCM, tautan, dan lokasi jaringan belum didukung.");
        // The output must not exist as a file or directory and must differ from the input by
        // case-insensitive full path, so nothing is overwritten.
        if (File.Exists(request.Output) || Directory.Exists(request.Output) || string.Equals(Path.GetFullPath(input), Path.GetFullPath(request.Output), StringComparison.OrdinalIgnoreCase)) throw new WordInputException("Hasil harus memakai nama baru dan tidak menimpa sumber.");
        var word = WordProvider.Find() ?? throw new WordInputException("Word lokal yang disetujui tidak ditemukan atau versinya berubah. Microsoft Word terpasang dan berlisensi diperlukan; aplikasi tidak menginstalnya.");
        // The source stays open with FileShare.Read for the whole method, so the bytes copied
        // later come from the same handle that Validate checked while other writers are blocked.
        using var source = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        SafeDocx.Validate(source);
        // Staging is a sibling folder named after the output, e.g. C:\out\a.pdf gives
        // C:\out\a.pdf.word; an existing folder is refused so cleanup never removes files it did
        // not create.
        var staging = request.Output + ".word";
        if (Directory.Exists(staging)) throw new WordInputException("Staging sudah ada. Coba kembali dengan nama hasil baru.");
        Directory.CreateDirectory(staging);
        var copied = Path.Combine(staging, "input.docx");
        var seed = Path.Combine(staging, "seed.docx");
        Process? owned = null;
        WordProcessJob? owner = null;
        object? document = null;
        object? native = null, application = null;
        try
        {
            // Rewinds first because Validate may have moved the stream; CreateNew fails rather
            // than reuse an existing file.
            using (var copy = new FileStream(copied, FileMode.CreateNew, FileAccess.Write)) { source.Position = 0; source.CopyTo(copy); }
            SafeDocx.CreateSeed(seed);
            // WINWORD process ids taken before launch, so the new process can be told apart from
            // earlier ones.
            var before = Process.GetProcessesByName("WINWORD").Select(p => p.Id).ToHashSet();
            var start = new ProcessStartInfo
            {
                FileName = word,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = staging,
                ArgumentList = { "/a", seed }
            };
            owned = Process.Start(start) ?? throw new WordInputException("Word tidak dapat dimulai.");
            // If the new id was already present, the started process cannot be shown to be a fresh
            // one, so the run stops.
            if (before.Contains(owned.Id)) throw new WordInputException("Kepemilikan proses Word tidak dapat dibuktikan.");
            // The wrapper is created right after launch so the finally block disposes it even if a
            // later step throws.
            owner = new WordProcessJob(owned);
            Console.Error.WriteLine("WORD_STAGE_OWNED");
            // Blocks for up to about 15 seconds while Word starts.
            native = GetNativeWindow(owned);
            Console.Error.WriteLine("WORD_STAGE_READY");
            uint nativePid;
            // The window handle reported by the object is mapped back to its process; a zero
            // thread id means the lookup failed, and a different pid means the object model is not
            // from the launched Word.
            var nativeThread = GetWindowThreadProcessId((int)((dynamic)native).Hwnd, out nativePid);
            if (nativeThread == 0 || nativePid != owned.Id) throw new WordInputException("Instance Word tidak terisolasi. Proses dibatalkan.");
            application = ((dynamic)native).Application;
            var settings = application;
            ((dynamic)settings).AutomationSecurity = 3; // Force disable macros
            ((dynamic)settings).DisplayAlerts = 0;      // wdAlertsNone
            ((dynamic)settings).Visible = false;        // Window hidden
            ((dynamic)settings).Options.UpdateLinksAtOpen = false;
            ((dynamic)settings).Options.UpdateFieldsAtPrint = false;
            ((dynamic)settings).Options.UpdateLinksAtPrint = false;
            ((dynamic)settings).Options.CheckSpellingAsYouType = false;
            ((dynamic)settings).Options.CheckGrammarAsYouType = false;
            ((dynamic)settings).Options.CheckGrammarWithSpelling = false;
            ((dynamic)settings).Options.SaveInterval = 0;
            ((dynamic)settings).Options.BackgroundSave = false;
            ((dynamic)settings).Options.SaveNormalPrompt = false;
            Console.Error.WriteLine("WORD_STAGE_SETTINGS");
            // Word opens the staging copy read-only, never the user's file.
            document = ((dynamic)application).Documents.Open(
                FileName: copied,
                ConfirmConversions: false,
                ReadOnly: true,
                AddToRecentFiles: false,
                PasswordDocument: "",
                PasswordTemplate: "",
                Revert: false,
                WritePasswordDocument: "",
                WritePasswordTemplate: "",
                Visible: true,
                OpenAndRepair: false,
                NoEncodingDialog: true);
            Console.Error.WriteLine("WORD_STAGE_OPEN");
            // Documents with a VBA project or more than 1000 inline shapes are refused after
            // opening.
            if (((dynamic)document).HasVBProject || ((dynamic)document).InlineShapes.Count > 1000) throw new WordInputException("Konten dokumen belum didukung.");
            ((dynamic)document).Activate();
            ((dynamic)document).Windows[1].View.Type = 3;  // wdPrintView
            // Lock down window visibility
            ((dynamic)application).Visible = false;
            ((dynamic)document).Repaginate();
            // wdStatisticPages = 2
            var pages = (int)((dynamic)document).ComputeStatistics(2, false);
            // The page count must be within 1 to 1000 inclusive, so 0 or 1001 pages are rejected
            // before export.
            if (pages is < 1 or > 1000) throw new WordInputException("Hasil dibatasi 1–1000 halaman.");
            Console.Error.WriteLine("WORD_STAGE_EXPORT");
            ((dynamic)document).ExportAsFixedFormat(
                OutputFileName: request.Output,
                ExportFormat: 17,           // wdExportFormatPDF
                OpenAfterExport: false,
                OptimizeFor: 0,             // wdExportOptimizeForPrint
                Range: 0,                   // wdExportAllDocument
                Item: 0,                    // wdExportDocumentContent
                IncludeDocProps: false,
                KeepIRM: false,
                CreateBookmarks: 1,         // wdExportCreateHeadingBookmarks
                DocStructureTags: true,
                BitmapMissingFonts: false,
                UseISO19005_1: false);
            Console.Error.WriteLine("WORD_STAGE_EXPORTED");
            ((dynamic)document).Close(0);  // wdDoNotSaveChanges
            Marshal.FinalReleaseComObject(document);
            document = null;
            ((dynamic)application).Quit(0);  // wdDoNotSaveChanges
            var size = new FileInfo(request.Output).Length;
            // Limit is 262144000 bytes (250 × 1024 × 1024); an empty file is also refused.
            if (size <= 0 || size > 262144000L) throw new WordInputException("Ukuran hasil melampaui batas.");
            return new PdfReply(true, "Ekspor Word selesai. Periksa font dan tata letak hasil.", pages, size, null, null, null, null);
        }
        finally
        {
            // Cleanup runs on success and failure alike.
            owner?.Dispose();
            if (owned is not null)
            {
                // Kill(false) ends only the main process, then waits up to 3 seconds;
                // InvalidOperationException from reading or killing the process is ignored.
                try { if (!owned.HasExited) { owned.Kill(false); owned.WaitForExit(3000); } }
                catch (InvalidOperationException) { }
                owned.Dispose();
            }
            // Any reference still held is released; ones already invalid are skipped through the
            // caught exception.
            foreach (var com in new object?[] { document, application, native })
                if (com is not null && Marshal.IsComObject(com))
                    try { Marshal.FinalReleaseComObject(com); } catch (InvalidComObjectException) { }
            // Besides the two copies, removes the "~$" lock files Word may leave; IO and access
            // errors are swallowed so the rest of cleanup still runs.
            foreach (var path in new[] { copied, seed, staging + "\\~$input.docx", staging + "\\~$seed.docx" })
                try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Non-recursive, so if any unexpected file remains the folder stays instead of being
            // deleted along with it.
            try { Directory.Delete(staging, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Callback for the window enumeration calls: returning true continues, false stops.
    /// </summary>
    delegate bool Callback(IntPtr w, IntPtr arg);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(Callback cb, IntPtr arg);

    [DllImport("user32.dll")]
    static extern bool EnumChildWindows(IntPtr p, Callback cb, IntPtr arg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr w, [Out] char[] n, int cap);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr w, out uint pid);

    [DllImport("oleacc.dll")]
    static extern int AccessibleObjectFromWindow(IntPtr w, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object? result);

    /// <summary>
    /// Polls up to 150 times, 100 ms apart: finds a top-level "OpusApp" window of the process, then
    /// a "_WwG" child window, and asks AccessibleObjectFromWindow for an object on it.
    /// </summary>
    internal static object GetNativeWindow(Process owned)
    {
        for (var i = 0; i < 150; i++)
        {
            // Refresh makes HasExited reflect the process's current state, so a Word that quit
            // early ends the wait.
            owned.Refresh();
            if (owned.HasExited) break;
            var hwnd = IntPtr.Zero;
            EnumWindows((w, _) => {
                if (GetWindowThreadProcessId(w, out var pid) == 0) return true;
                var klass = new char[100];
                var length = GetClassName(w, klass, 100);
                // The first matching top-level window is kept and enumeration stops.
                if (pid == owned.Id && length > 0 && new string(klass, 0, length) == "OpusApp") { hwnd = w; return false; }
                return true;
            }, IntPtr.Zero);
            object? native = null;
            if (hwnd != IntPtr.Zero) EnumChildWindows(hwnd, (child, _) => {
                if (GetWindowThreadProcessId(child, out var pid) == 0 || pid != owned.Id) return true;
                var klass = new char[100];
                var length = GetClassName(child, klass, 100);
                if (length <= 0 || new string(klass, 0, length) != "_WwG") return true;
                var unknown = new Guid("00020400-0000-0000-C000-000000000046");
                // A return of 0 means success; the callback keeps going until an object is
                // obtained.
                if (AccessibleObjectFromWindow(child, unchecked((uint)-16), ref unknown, out var result) == 0) native = result; return native is null;
            }, IntPtr.Zero);
            if (native is not null) return native;
            Thread.Sleep(100);
        }
        // Reached when the process exited or all attempts passed without an object.
        throw new WordInputException("Word belum siap atau memerlukan aktivasi/dialog. Buka Word sendiri untuk memeriksa lisensi, lalu coba kembali.");
    }
}
