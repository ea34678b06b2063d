/*
 * HttpMessageHandler that hands every request to the supplied delegate, so an HttpClient built on
 * it returns whatever that delegate produces.
 */
namespace Obsabex.Garnotia.Desktop.App;

internal sealed class OnlineAuditHandler(
    Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken) => send(request, cancellationToken);
}
