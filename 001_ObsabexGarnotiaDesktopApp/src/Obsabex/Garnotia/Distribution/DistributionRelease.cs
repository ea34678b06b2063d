/*
 * Checks that a release description matches the one distribution contract this updater supports,
 * rejecting any mismatch with InvalidDataException. Validate checks fixed contract values, then
 * the three artifacts, then the update view from ToReleaseInfo, then the release-notes hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace Obsabex.Garnotia.Distribution;
internal sealed record DistributionRelease(int Schema,string Product,string ProductVersion,string Version,DateTimeOffset PublishedAt,string Channel,string Architecture,bool RuntimeBundled,int UpdaterProtocol,int MinimumUpdaterBaseline,string ManifestSha256,long ExpandedBytes,string[] Notes,DistributionArtifact OnlineInstaller,DistributionArtifact OfflineInstaller,DistributionArtifact UpdatePayload,string? ReleaseNotesJson=null,string? ReleaseNotesSha256=null){
 internal const int Protocol=2;
 internal const int Baseline=1;
 internal static readonly Uri LatestUri=new("https://updates.example/api/releases/windows-x64/baseline-1/latest");
 /// <summary>
 /// Schema and UpdaterProtocol must both equal Protocol, and ProductVersion must be exactly three
 /// dot-separated numbers, so "1.2.3" passes but "1.2" fails. ExpandedBytes must fall in 1 through
 /// 2 GiB.
 /// </summary>
 internal void Validate(){if(Schema!=Protocol||Product!="OBSABEX GARNOTIA"||Architecture!="x64"||!RuntimeBundled||UpdaterProtocol!=Protocol||MinimumUpdaterBaseline!=Baseline||ProductVersion is null||!Regex.IsMatch(ProductVersion,@"^\d+\.\d+\.\d+$",RegexOptions.CultureInvariant)||!Hash(ManifestSha256)||ExpandedBytes is <=0 or >2147483648L) throw new InvalidDataException("Kontrak baseline distribusi tidak didukung.");
  Artifact(OnlineInstaller,"OBSABEX-GARNOTIA-OnlineSetup-x64-"+Version+".exe");Artifact(OfflineInstaller,"OBSABEX-GARNOTIA-Setup-x64-"+Version+".exe");Artifact(UpdatePayload,"OBSABEX-GARNOTIA-Windows-x64-"+Version+".zip");
  // The online installer must be strictly smaller than the update payload; equal sizes also throw.
  if(OnlineInstaller.Size>=UpdatePayload.Size) throw new InvalidDataException("Installer online bukan paket tipis.");ToReleaseInfo().Validate();
  // Notes JSON and its hash must be both present or both absent.
  if(ReleaseNotesJson is null!=(ReleaseNotesSha256 is null)||ReleaseNotesSha256 is not null&&!Hash(ReleaseNotesSha256))throw new InvalidDataException("Ikatan catatan rilis tidak valid.");
  // Hashes the UTF-8 bytes of the JSON. ToHexString yields uppercase, so the comparison ignores
  // case.
  if(ReleaseNotesJson is not null&&!Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ReleaseNotesJson))).Equals(ReleaseNotesSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Hash catatan rilis tidak cocok.");
 }
 /// <summary>
 /// Carries only the update payload and offline installer; the online installer is left out.
 /// </summary>
 internal ReleaseInfo ToReleaseInfo()=>new(1,Version,PublishedAt,Channel,UpdatePayload.FileName,UpdatePayload.Size,UpdatePayload.Sha256,Notes,OfflineInstaller.FileName,OfflineInstaller.Size,OfflineInstaller.Sha256,ProductVersion,ReleaseNotesJson,ReleaseNotesSha256,true,false);
 /// <summary>
 /// Accepts exactly 64 hex characters, the hex length of a SHA-256 digest; null gives false.
 /// </summary>
 internal static bool Hash(string? value)=>value is not null&&Regex.IsMatch(value,"^[A-Fa-f0-9]{64}$",RegexOptions.CultureInvariant);
 /// <summary>
 /// File names must match exactly, case included.
 /// </summary>
 static void Artifact(DistributionArtifact artifact,string expected){if(artifact is null||artifact.FileName!=expected||artifact.Size is <=0 or >2147483648L||!Hash(artifact.Sha256))throw new InvalidDataException("Artefak distribusi tidak valid.");}
}
