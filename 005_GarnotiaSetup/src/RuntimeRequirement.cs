using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Garnotia.Setup
{
    /// <summary>What GARNOTIA needs from the computer: a stable .NET 10 x64 runtime, Windows 10
    /// 2004 or later on x64, and enough free space.</summary>
    internal static class RuntimeRequirement
    {
        /// <summary>The runtime download (at most 128 MB, TrustedRuntime's cap) and the runtime it
        /// installs.</summary>
        private const long RuntimeBytes = 2L * 0x08000000;

        /// <summary>Only a stable 10.0.N release: no other major or minor, no prerelease suffix.</summary>
        internal static bool AcceptsVersion(string version)
        {
            return version != null && Regex.IsMatch(version, @"^10\.0\.[0-9]+\z");
        }

        /// <summary>
        /// Returns the newest accepted runtime under a dotnet root, or null. dotnet.exe, hostfxr
        /// and coreclr must all be x64, and a compatible hostfxr of any 10.0 version can start it.
        /// </summary>
        internal static string FindInRoot(string root)
        {
            var shared = Path.Combine(root, "shared", "Microsoft.NETCore.App");
            var fxr = Path.Combine(root, "host", "fxr");
            if (!IsX64(Path.Combine(root, "dotnet.exe")) || !Directory.Exists(shared) || !Directory.Exists(fxr)) return null;
            if (!Directory.GetDirectories(fxr).Any(folder => AcceptsVersion(Path.GetFileName(folder))
                && IsX64(Path.Combine(folder, "hostfxr.dll")))) return null;
            return Directory.GetDirectories(shared).Select(Path.GetFileName)
                .Where(version => AcceptsVersion(version) && IsX64(Path.Combine(shared, version, "coreclr.dll"))
                    && File.Exists(Path.Combine(shared, version, "System.Private.CoreLib.dll")))
                .OrderByDescending(version => new Version(version)).FirstOrDefault();
        }

        /// <summary>
        /// Looks in the 64-bit Program Files folder; ProgramW6432 names it even for a 32-bit
        /// process.
        /// </summary>
        internal static string Detect()
        {
            return FindInRoot(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));
        }

        /// <summary>
        /// Windows 10 version 2004 is build 19041 and Windows 11 starts at 22000. The build is read
        /// from the registry because Environment.OSVersion stops at 6.2 for programs without a
        /// Windows 10 manifest entry. Off Windows (Mono) there is no Windows build to check and only
        /// the x64 part applies.
        /// </summary>
        internal static bool SupportedWindows()
        {
            if (!Environment.Is64BitOperatingSystem) return false;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return true;
            int build;
            return int.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "CurrentBuildNumber", null) as string, out build) && build >= 19041;
        }

        /// <summary>
        /// The temporary folder holds the extracted package and the user's drive the installed app;
        /// each needs the full amount, plus the runtime when it must be downloaded.
        /// </summary>
        internal static bool HasDiskSpace(long required, bool runtimePresent)
        {
            if (!runtimePresent) required += RuntimeBytes;
            foreach (var folder in new[] { Path.GetTempPath(),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace < required) return false;
            return true;
        }

        private static bool IsX64(string file)
        {
            if (!File.Exists(file)) return false;
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                var stream = reader.BaseStream;
                if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) return false;
                stream.Position = 0x3C;
                long header = reader.ReadInt32();
                if (header < 0 || header + 6 > stream.Length) return false;
                stream.Position = header;
                // "PE\0\0" followed by the machine field; 0x8664 is x64.
                return reader.ReadUInt32() == 0x00004550 && reader.ReadUInt16() == 0x8664;
            }
        }
    }
}
