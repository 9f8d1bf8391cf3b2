/*
 * Sends each request through one of two inner handlers, chosen by the request URI's host. A host
 * equal to the school server host, ignoring case, goes to the direct handler, and every other host
 * goes to the proxy handler. A request without a URI also goes to the proxy handler. Both handlers
 * are owned by this instance and disposed with it.
 */
using System.Net.Http;

namespace BelveLix.Services;

/// <summary>
/// Anfragen an den eigenen Schulserver laufen direkt, ohne Proxy;
/// alle übrigen Anfragen gehen über den Proxy-Handler.
/// </summary>
public sealed class SchoolServerDirectHandler : HttpMessageHandler
{
    private readonly string _schoolServerHost;
    private readonly HttpMessageInvoker _direct;
    private readonly HttpMessageInvoker _overProxy;

    public SchoolServerDirectHandler(string schoolServerHost, HttpMessageHandler direct, HttpMessageHandler overProxy)
    {
        _schoolServerHost = schoolServerHost;
        // Because disposeHandler is true, disposing each invoker also disposes the handler passed
        // to the constructor, so callers must not reuse those handlers.
        _direct = new HttpMessageInvoker(direct, disposeHandler: true);
        _overProxy = new HttpMessageInvoker(overProxy, disposeHandler: true);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        return string.Equals(request.RequestUri?.Host, _schoolServerHost, StringComparison.OrdinalIgnoreCase)
            ? _direct.SendAsync(request, ct)
            : _overProxy.SendAsync(request, ct);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _direct.Dispose();
            _overProxy.Dispose();
        }
        base.Dispose(disposing);
    }
}
