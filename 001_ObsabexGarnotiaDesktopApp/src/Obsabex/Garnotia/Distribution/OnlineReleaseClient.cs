using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
namespace Obsabex.Garnotia.Distribution;
/// <summary>
/// Reads the published release metadata. No content (204) means nothing is published yet; any
/// metadata that is returned must pass its own Validate before it is used.
/// </summary>
internal static class OnlineReleaseClient{
 internal static Uri DownloadsUri=>ReleaseInfo.DownloadPage;
 internal static async Task<ReleaseInfo?> FetchAsync(HttpClient client,CancellationToken token){var release=await ReadAsync<ReleaseInfo>(client,ReleaseInfo.LatestUri,token);release?.Validate();return release;}
 internal static async Task<DistributionRelease?> FetchBaselineAsync(HttpClient client,CancellationToken token){var release=await ReadAsync<DistributionRelease>(client,DistributionRelease.LatestUri,token);release?.Validate();return release;}
 static async Task<T?> ReadAsync<T>(HttpClient client,Uri uri,CancellationToken token) where T:class{
  using var response=await client.GetAsync(uri,token);
  if(response.StatusCode==HttpStatusCode.NoContent)return null;
  response.EnsureSuccessStatusCode();
  return await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web,token)??throw new InvalidDataException("Metadata rilis kosong.");
 }
}
