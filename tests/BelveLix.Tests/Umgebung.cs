using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelveLix.Models;
using Microsoft.Win32;
using Xunit;

// Die Tests teilen Registry, msiexec und den Stand-in-Server: nacheinander ausführen.
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace BelveLix.Tests;

/// <summary>Testumgebung unter Wine, wie test.sh sie anlegt: Stand-in-MSIs unter testdata, der
/// Schulserver-Stand-in (stubs/feed/serve.py) liefert testdata/www auf SchulHost:Port aus.</summary>
internal static class Umgebung
{
    public const string SchulHost = "127.0.0.2";
    public const int Port = 17892;
    public const string Herausgeber = "Example Vendor Ltd";

    public static string Testdaten => Path.Combine(AppContext.BaseDirectory, "testdata");
    public static string Www => Path.Combine(Testdaten, "www");
    public static string Url(string name) => $"http://{SchulHost}:{Port}/{name}";
    public static string Msi(string version) => Path.Combine(Testdaten, $"JaldaLia-{version}.msi");
    /// <summary>
    /// Lower-case hex, the same form as the sha256 values written into feeds and compared in the
    /// tests.
    /// </summary>
    public static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    public static string NeuerOrdner()
    {
        // GUID format N gives 32 hex digits without hyphens, so every call returns a new, empty
        // folder.
        var dir = Path.Combine(Path.GetTempPath(), "belvelix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static RegistryKey JaldaLiaKey()
    {
        // Registry64 addresses the 64-bit SOFTWARE view. CreateSubKey opens the key or creates it
        // writable, and the caller disposes the returned key.
        using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return lm.CreateSubKey(@"SOFTWARE\JaldaLia");
    }

    public static string? Status(string name)
    {
        // Returns null when the UpdaterStatus key or the value is missing or the value is not a
        // string.
        using var key = JaldaLiaKey().OpenSubKey("UpdaterStatus");
        return key?.GetValue(name) as string;
    }

    public static async Task<bool> WarteAuf(Func<bool> bedingung, int sekunden = 90)
    {
        // Polls every 250 ms, so the default 90 seconds gives 360 checks. The final check decides
        // the result, so a condition met at the last moment still counts.
        for (var i = 0; i < sekunden * 4 && !bedingung(); i++) await Task.Delay(250);
        return bedingung();
    }
}

/// <summary>Ein Feed-Schlüssel für Tests; <see cref="Vertrauen"/> legt ihn nach FeedKeys neben die Exe.</summary>
internal sealed class FeedSchluessel
{
    /// <summary>
    /// Each instance gets a new 2048-bit key, so keys from different instances never match.
    /// </summary>
    private readonly RSA _rsa = new RSACryptoServiceProvider(2048);

    /// <summary>
    /// Lower-case hex SHA-256 of the DER public key. It serves both as the PEM file name in
    /// FeedKeys and as the KeyId inside the signed feed.
    /// </summary>
    public string KeyId => Convert.ToHexStringLower(SHA256.HashData(_rsa.ExportSubjectPublicKeyInfo()));

    public FeedSchluessel Vertrauen()
    {
        var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "FeedKeys"));
        File.WriteAllText(Path.Combine(dir.FullName, KeyId + ".pem"), _rsa.ExportSubjectPublicKeyInfoPem());
        return this;
    }

    /// <summary>
    /// Property names are serialized as written, and publishedAt is the current UTC time.
    /// </summary>
    public static string Payload(string version, string msiUrl, string sha256) => JsonSerializer.Serialize(new
    {
        product = "JaldaLia", version, msiUrl, sha256, publishedAt = DateTimeOffset.UtcNow,
        allowedPublishers = new[] { Umgebung.Herausgeber },
    });

    /// <summary>
    /// Signs the UTF-8 bytes of this exact payload string with SHA-256 and PKCS#1 v1.5. Any change
    /// to the text, even whitespace, breaks the signature.
    /// </summary>
    public string Signiere(string payload) => JsonSerializer.Serialize(new SignedFeed(payload,
        Convert.ToBase64String(_rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        KeyId));

    /// <summary>Legt den signierten Feed auf den Schulserver-Stand-in und gibt seine URL zurück.</summary>
    public string Veroeffentliche(string name, string payload)
    {
        // Www is the folder the test server answers from under Url(name).
        File.WriteAllText(Path.Combine(Umgebung.Www, name), Signiere(payload));
        return Umgebung.Url(name);
    }
}
