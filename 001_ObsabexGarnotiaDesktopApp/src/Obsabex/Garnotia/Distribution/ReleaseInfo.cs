/*
 * Holds metadata for one Windows x64 release, along with the fixed download origin, and rejects
 * malformed values through Validate. A release always names a zip archive and may also name a full
 * installer. The Download* members prefer the installer when one is present. Versions are
 * timestamp-plus-hash strings, and they are ordered only by their timestamp part.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obsabex.Garnotia.Distribution
{
    internal sealed record ReleaseInfo(int Schema, string Version, DateTimeOffset PublishedAt, string Channel, string FileName, long Size, string Sha256, string[] Notes,
        string? InstallerFileName = null, long? InstallerSize = null, string? InstallerSha256 = null, string? ProductVersion = null,
        string? ReleaseNotesJson = null, string? ReleaseNotesSha256 = null, bool RuntimeBundled = false, bool ManualInstallerOnly = false)
    {
        internal const string Origin = "https://downloads.example";
        internal static readonly Uri LatestUri = new(Origin + "/api/releases/windows-x64/latest");
        internal static readonly Uri DownloadPage = new(Origin + "/#unduh");
        /// <summary>
        /// When InstallerFileName is null, the path becomes "/downloads/" followed by the zip
        /// FileName.
        /// </summary>
        internal string DownloadPath => "/downloads/" + (InstallerFileName ?? FileName);
        internal long DownloadSize => InstallerSize ?? Size;
        internal string DownloadSha256 => InstallerSha256 ?? Sha256;
        /// <summary>
        /// The first 15 characters must also parse as a real date and time. For example,
        /// 20261399-120000-0a1b2c3d matches the pattern but fails because month 13 does not exist.
        /// </summary>
        internal static bool ValidVersion(string? value) => value is not null &&
                Regex.IsMatch(value, "^[0-9]{8}-[0-9]{6}-[a-f0-9]{8}$", RegexOptions.CultureInvariant) &&
                DateTime.TryParseExact(value[..15], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        /// <summary>
        /// The timestamp prefixes are fixed-width digits, so ordinal comparison follows time order.
        /// Equal timestamps with different hashes count as not newer, and an invalid installed
        /// value gives false.
        /// </summary>
        internal bool IsNewerThan(string installed) => ValidVersion(installed) &&
                string.CompareOrdinal(Version[..15], installed[..15]) > 0;
        internal void Validate()
        {
            // Any failure throws InvalidDataException. The zip name must embed Version exactly,
            // sizes are capped at 2147483648 bytes, and there must be 1 to 8 notes, each
            // non-blank, at most 240 characters and free of control characters.
            if (Schema != 1 || !ValidVersion(Version) || Channel != "development" ||
                FileName != "OBSABEX-GARNOTIA-Windows-x64-" + Version + ".zip" ||
                Size is <= 0 or > 2147483648L || Sha256 is null || !Regex.IsMatch(Sha256, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant) ||
                PublishedAt < new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) ||
                PublishedAt > DateTimeOffset.UtcNow.AddDays(1) || Notes?.Length is not (> 0 and <= 8) ||
                Notes.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 240 || n.Any(char.IsControl)))
                throw new InvalidDataException("Metadata rilis tidak valid.");
            // The limit is 65536 UTF-8 bytes, not characters.
            if (ReleaseNotesJson is not null && Encoding.UTF8.GetByteCount(ReleaseNotesJson) > 64 * 1024)
                throw new InvalidDataException("Catatan rilis terlalu besar.");
            if (ManualInstallerOnly && InstallerFileName is null)
                throw new InvalidDataException("Rilis transisi memerlukan installer lengkap.");
            // Supplying any installer field requires all of them to be valid: the setup name built
            // from Version, an in-range size and a 64-hex-digit hash.
            if ((InstallerFileName is not null || InstallerSize is not null || InstallerSha256 is not null) &&
                (InstallerFileName != "OBSABEX-GARNOTIA-Setup-x64-" + Version + ".exe" ||
                InstallerSize is not (> 0 and <= 2147483648L) || InstallerSha256 is null ||
                !Regex.IsMatch(InstallerSha256, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant)))
                throw new InvalidDataException("Metadata installer tidak valid.");
        }
    }

    internal sealed record DistributionArtifact(string FileName, long Size, string Sha256);
}
