using System.Net;
using System.Net.Http;
using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

/// <summary>
/// Stellt die HTTP-Clients für Feed und Download bereit. Anfragen an den Schulserver laufen direkt,
/// alle übrigen über den Systemproxy.
/// </summary>
public sealed class HttpClientProvider : IHttpClientProvider, IDisposable
{
    public HttpClientProvider(UpdaterConfig config)
    {
        // With a missing or relative feed URL there is no host to bypass, and all traffic goes
        // through the system proxy.
        var schoolHost = Uri.TryCreate(config.SchoolServerFeedUrl, UriKind.Absolute, out var feedUri)
            ? feedUri.Host
            : null;

        // The feed client gets a 30 s cap. Downloads get none, because large packages would exceed
        // a fixed limit, so they must be bounded by the caller's token.
        Feed = new HttpClient(CreateHandler(schoolHost)) { Timeout = TimeSpan.FromSeconds(30) };
        // Each client gets its own handler, so disposing one client never tears down the other's
        // connections.
        Download = new HttpClient(CreateHandler(schoolHost)) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public HttpClient Feed { get; }
    public HttpClient Download { get; }

    private static HttpMessageHandler CreateHandler(string? schoolServerHost)
    {
        // Standardweg: Systemproxy mit den Anmeldedaten des Dienstkontos.
        var overProxy = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        };
        if (schoolServerHost is null) return overProxy;

        // Der Schulserver wird ohne Proxy angesprochen.
        var direct = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false };
        return new SchoolServerDirectHandler(schoolServerHost, direct, overProxy);
    }

    public void Dispose()
    {
        Feed.Dispose();
        Download.Dispose();
    }
}
