using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Obsabex.Garnotia.LocalPdf;

/// <summary>
/// How WinWord is located.
/// </summary>
internal static class WordProvider {
    /// <summary>
    /// Admitted exact eager-install native Word substrate, signature included.
    /// </summary>
    internal const string AdmittedHash =
        "A02EC8E28E1210A13F1C8D1874C9F10D6ED987A18365CBAAE72D8403BA2D906D";

    internal static bool MatchesCandidate(string path) {
        if (!File.Exists(path))
            return false;
        using FileStream stream = File.OpenRead(path);
        // ToHexString yields uppercase hex, so the comparison is an exact ordinal match against
        // the uppercase pinned constant.
        string hash = Convert.ToHexString(SHA256.HashData(stream));
        return hash == AdmittedHash;
    }

    /// <summary>
    /// The App Paths registration pins the exact machine proof. Its target must
    /// hash to the admitted substrate byte for byte.
    /// The registration itself can be tampered with, so the target is hashed
    /// before it is trusted.
    /// </summary>
    internal static string? Find() {
        if (!OperatingSystem.IsWindows())
            return null;
        // Both registry views are tried because the App Paths entry may be registered under either
        // the 64-bit or 32-bit view; the first view whose target hashes correctly wins.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
            using RegistryKey? hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? key = hive.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE");
            // Only the default value is read; a missing key, non-string value or absent file skips
            // this view.
            string? raw = key?.GetValue(null) as string;
            if (raw is null || !File.Exists(raw))
                continue;
            if (MatchesCandidate(raw))
                return raw;
        }
        // Null means no view produced a matching file.
        return null;
    }
}
