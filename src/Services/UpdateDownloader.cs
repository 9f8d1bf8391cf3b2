using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

/// <summary>Lädt Installationspakete in den Staging-Ordner.</summary>
public sealed class UpdateDownloader : IUpdateDownloader
{
    private readonly UpdaterConfig _config;
    private readonly IHttpClientProvider _http;
    private readonly IStagingStore _staging;

    public UpdateDownloader(UpdaterConfig config, IHttpClientProvider http, IStagingStore staging)
    {
        _config = config;
        _http = http;
        _staging = staging;
    }

    public async Task<string> DownloadAsync(
        string url,
        string targetFileName,
        CancellationToken ct,
        string? httpErlaubtFuerHost = null)
    {
        var uri = new Uri(url, UriKind.Absolute);
        // Klartext-HTTP nur vom Host des Schulservers, sonst ausschließlich HTTPS.
        var httpErlaubt = uri.Scheme == Uri.UriSchemeHttp
                          && string.Equals(uri.Host, httpErlaubtFuerHost, StringComparison.OrdinalIgnoreCase);
        if (uri.Scheme != Uri.UriSchemeHttps && !httpErlaubt)
            throw new InvalidOperationException("Download nur über HTTPS zulässig: " + uri);

        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_staging.StagingDir))!);
        var freiMb = drive.AvailableFreeSpace / (1024 * 1024);
        if (freiMb < _config.MinimumFreeMegabytes)
            throw new IOException($"Zu wenig freier Speicher für das Staging: {freiMb} MB frei, {_config.MinimumFreeMegabytes} MB nötig");

        var target = Path.Combine(_staging.StagingDir, targetFileName);
        // Erst unter temporärem Namen schreiben: ein abgebrochener Download hinterlässt keine Datei unter dem Zielnamen.
        var temp = target + ".part";
        try
        {
            using var response = await _http.Download.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                await response.Content.CopyToAsync(file, ct);
            File.Move(temp, target, overwrite: true);
            return target;
        }
        finally
        {
            try { File.Delete(temp); } catch { /* ignorieren */ }
        }
    }
}
