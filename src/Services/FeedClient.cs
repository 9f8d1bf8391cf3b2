using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

/// <summary>Lädt den signierten Feed (erst Schulserver, dann öffentlicher Feed) und prüft die Signatur byte-genau.</summary>
public sealed class FeedClient : IFeedClient
{
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web);

    private readonly UpdaterConfig _config;
    private readonly IHttpClientProvider _http;
    private readonly IUpdaterLog _log;

    public FeedClient(UpdaterConfig config, IHttpClientProvider http, IUpdaterLog log)
    {
        _config = config;
        _http = http;
        _log = log;
    }

    /// <summary>Vertraute Feed-Schlüssel: PEM-Dateien im Ordner FeedKeys neben der Exe.</summary>
    private static string KeyDir => Path.Combine(AppContext.BaseDirectory, "FeedKeys");

    public async Task<FeedResult> FetchAsync(CancellationToken ct, bool nurOeffentlich = false)
    {
        if (!nurOeffentlich && !string.IsNullOrWhiteSpace(_config.SchoolServerFeedUrl))
        {
            try
            {
                return await FetchFromAsync(new Uri(_config.SchoolServerFeedUrl), fromSchoolServer: true, ct);
            }
            catch (Exception ex) when (_config.PublicFeedAllowed && !ct.IsCancellationRequested)
            {
                _log.Info("Schulserver-Feed nicht nutzbar, weiter mit dem öffentlichen Feed: " + HttpErrorDescription.Describe(ex));
            }
        }
        if (!_config.PublicFeedAllowed)
            throw new InvalidOperationException("Kein Feed verfügbar: öffentlicher Feed nur auf dem Master zugelassen");
        return await FetchFromAsync(new Uri(_config.FeedUrl), fromSchoolServer: false, ct);
    }

    private async Task<FeedResult> FetchFromAsync(Uri source, bool fromSchoolServer, CancellationToken ct)
    {
        using var response = await _http.Feed.GetAsync(source, ct);
        response.EnsureSuccessStatusCode();
        var signed = JsonSerializer.Deserialize<SignedFeed>(await response.Content.ReadAsStringAsync(ct))
                     ?? throw new InvalidDataException("Feed leer: " + source);

        if (!SignatureValid(signed))
            throw new InvalidDataException($"Feed-Signatur ungültig oder Schlüssel unbekannt ({signed.KeyId}): {source}");

        var payload = JsonSerializer.Deserialize<FeedPayload>(signed.Payload, PayloadOptions)
                      ?? throw new InvalidDataException("Feed-Inhalt leer: " + source);
        return new FeedResult(payload, source, fromSchoolServer);
    }

    private static bool SignatureValid(SignedFeed feed)
    {
        if (!Directory.Exists(KeyDir)) return false;
        byte[] signature;
        try { signature = Convert.FromBase64String(feed.Signature); }
        catch (FormatException) { return false; }

        foreach (var file in Directory.EnumerateFiles(KeyDir, "*.pem"))
        {
            // CryptoAPI-Provider: prüft RSA PKCS#1 SHA-256 auch dort, wo CNG keine RSA-Schlüssel importiert (Wine).
            using var rsa = new RSACryptoServiceProvider();
            try { rsa.ImportFromPem(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException) { continue; }

            // keyId: SHA-256 über SubjectPublicKeyInfo, Hex in Kleinbuchstaben.
            var keyId = Convert.ToHexStringLower(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
            if (keyId.Equals(feed.KeyId, StringComparison.OrdinalIgnoreCase))
                return rsa.VerifyData(Encoding.UTF8.GetBytes(feed.Payload), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        return false;
    }
}
