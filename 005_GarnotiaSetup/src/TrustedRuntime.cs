/*
 * Downloads a fixed runtime installer to a file and checks it before it is run. DownloadAsync
 * streams the HTTP body into a new file under a ten-minute deadline linked to the caller's token,
 * caps the size and reports progress after each chunk. VerifyHash compares a stream's SHA-512 with
 * an expected hex string. VerifyMicrosoftSignature has WinVerifyTrust validate the file's
 * signature, then checks the signer's organisation. Every check reports failure by throwing, so a
 * caller goes on only if no exception escapes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Garnotia.Setup
{
    /// <summary>Fetches the .NET 10 x64 runtime and verifies Microsoft's
    /// signature and certificate chain (certificate revocation requested)
    /// before anything runs. Fails closed otherwise.</summary>
    internal static class TrustedRuntime
    {
        /// <summary>
        /// The destination must not exist yet, because it is opened with CreateNew; a file left
        /// over from an earlier attempt makes the open throw.
        /// </summary>
        internal static async Task DownloadAsync(HttpClient client, string destination,
            IProgress<SetupProgress> progress, CancellationToken cancellation)
        {
            // The linked source is cancelled by either the caller's token or the ten-minute timer,
            // so one token covers both a user cancel and a hung download.
            using (var deadline = CancellationTokenSource
                .CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(TimeSpan.FromMinutes(10));
                const string url = "https://builds.dotnet.microsoft.com/dotnet/"
                    + "Runtime/10.0.12/dotnet-runtime-10.0.12-win-x64.exe";
                // ResponseHeadersRead returns once the headers arrive, so the status and length
                // checks run before any of the body is read.
                using (var response = await client.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                    .ConfigureAwait(false))
                {
                    // Fail with a controlled message that names neither the URL nor
                    // the host.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new IOException("Unduhan runtime belum tersedia. "
                            + "Periksa koneksi, lalu coba lagi.");
                    // Content-Length can be absent; then only the running total limits the size,
                    // and progress reports -1 as its percentage.
                    long? expected = response.Content.Headers.ContentLength;
                    // Refuse implausible sizes before any byte is written.
                    if (expected is long size && (size <= 0 || size > 0x08000000))
                        throw new InvalidDataException(
                            "Ukuran unduhan runtime tidak sesuai.");
                    // Cancelling the deadline disposes the response, which aborts
                    // a stalled body read.
                    using (deadline.Token.Register(response.Dispose))
                    using (var input = await response.Content.ReadAsStreamAsync()
                        .ConfigureAwait(false))
                    using (var output = new FileStream(destination, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length,
                            deadline.Token).ConfigureAwait(false)) > 0)
                        {
                            total += read;
                            // The cap 0x08000000 is 134,217,728 bytes (128 MiB). It is checked
                            // again during the read because the header may be missing or may not
                            // match the body.
                            if (total > 0x08000000)
                                throw new InvalidDataException(
                                    "Unduhan runtime melampaui batas.");
                            await output.WriteAsync(buffer, 0, read, deadline.Token)
                                .ConfigureAwait(false);
                            // For example, 41,943,040 of 83,886,080 bytes shows "40.0 MB" and 50
                            // percent; integer division truncates the percentage.
                            progress.Report(new SetupProgress("Mengunduh .NET 10",
                                string.Format("{0:0.0} MB diunduh dari Microsoft…",
                                    total / 1048576.0),
                                expected is long length ? (int)(total * 100 / length) : -1,
                                true));
                        }
                        // A body that ends early, for example when the connection closes, passes
                        // the read loop and is caught here by comparing the total with the header.
                        if (expected is long full && total != full)
                            throw new IOException("Unduhan belum lengkap. Coba kembali.");
                    }
                }
            }
        }

        internal static void VerifyHash(Stream stream, string expected)
        {
            byte[] actual;
            using (SHA512 sha = SHA512.Create())
                actual = sha.ComputeHash(stream);
            // For example, bytes AB 01 become "AB-01" from BitConverter and then "AB01". A SHA-512
            // digest gives 128 hex characters, compared ignoring case so the expected value may
            // use either letter case.
            string text = BitConverter.ToString(actual).Replace("-", "");
            if (!string.Equals(text, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Pemeriksaan keamanan unduhan gagal. Runtime tidak dijalankan.");
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action,
            ref TrustData data);

        internal static void VerifyMicrosoftSignature(string file)
        {
            // TrustData carries the file info only as a pointer, so the TrustFile is copied into
            // unmanaged memory; StructureToPtr also makes a native copy of the path string.
            var info = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)),
                FilePath = file };
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(info, pointer, false);
            var trust = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)),
                UiChoice = 2, RevocationChecks = 1, UnionChoice = 1,
                FileInfo = pointer, StateAction = 1, ProviderFlags = 0x00000080 };
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            try
            {
                // Any nonzero result counts as failure, so only a full success reaches the signer
                // check.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref trust) != 0)
                    throw new InvalidDataException(
                        "Tanda tangan runtime belum dapat diverifikasi. "
                        + "Periksa koneksi dan tanggal komputer, lalu coba lagi.");
                // Compare the signer's organisation line by line from the
                // certificate's distinguished name.
                var issuer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                // Decoding with new lines puts each relative name on its own line, so only a whole
                // O= entry matches; a CN or OU that contains the same words does not.
                using (issuer)
                    if (!System.Linq.Enumerable.Any(issuer.SubjectName
                        .Decode(X500DistinguishedNameFlags.UseNewLines)
                        .Split('\r', '\n'),
                        line => string.Equals(line.Trim(),
                            "O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException(
                            "Penerbit runtime tidak sesuai. File tidak dijalankan.");
            }
            finally
            {
                // The finally repeats the call after changing StateAction, pairing it with the
                // first call whether or not a check threw.
                trust.StateAction = 2;
                WinVerifyTrust(new IntPtr(-1), ref action, ref trust);
                // DestroyStructure frees the native path string before FreeHGlobal frees the
                // block; in the reverse order the string would leak.
                Marshal.DestroyStructure(pointer, typeof(TrustFile));
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// Field order and types must match the native layout, since the struct is passed by
        /// reference to WinVerifyTrust. Size is filled from Marshal.SizeOf so the callee sees the
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustData
        {
            internal uint Size;
            internal IntPtr Policy;
            internal IntPtr Sip;
            internal uint UiChoice;
            internal uint RevocationChecks;
            internal uint UnionChoice;
            internal IntPtr FileInfo;
            internal uint StateAction;
            internal IntPtr StateData;
            internal IntPtr UrlReference;
            internal uint ProviderFlags;
            internal uint UiContext;
            internal IntPtr SignatureSettings;
        }

        /// <summary>
        /// Passed only through the FileInfo pointer. FilePath is marshalled as a wide string to
        /// match CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFile
        {
            internal uint Size;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string FilePath;
            internal IntPtr File;
            internal IntPtr KnownSubject;
        }
    }
}
