using System.Threading;
using System.Threading.Tasks;

namespace BelveLix.Services.Abstractions;

/// <summary>
/// httpErlaubtFuerHost names the single host whose download may use plain HTTP.
/// </summary>
public interface IUpdateDownloader
{
    /// <summary>Lädt nach STAGING und gibt den vollen Pfad zurück; wirft bei Fehlern/Hash-Mismatch/Space.</summary>
    Task<string> DownloadAsync(
        string url,
        string targetFileName,
        CancellationToken ct,
        string? httpErlaubtFuerHost = null);
}
