/*
 * Tests feed fetching, package download and staging persistence against signed feeds and MSI files
 * written into Umgebung.Www and fetched through Umgebung.Url addresses. Config builds a new
 * UpdaterConfig on every call, each with its own empty staging folder, and Client wires a
 * FeedClient to an HttpClientProvider built from that same config. Signed feeds come from
 * FeedSchluessel: Vertrauen writes its public key into FeedKeys, and Veroeffentliche writes the
 * signed document and returns its URL.
 */
using System.Net;
using System.Text.Json;
using BelveLix.Models;
using BelveLix.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BelveLix.Tests;

public sealed class FeedTests
{
    private static readonly UpdaterLog Log = new(NullLogger<UpdaterLog>.Instance);

    /// <summary>
    /// oeffentlich sets PublicFeedAllowed, so by default a failing school-server fetch throws
    /// instead of trying feedUrl. freiMb sets MinimumFreeMegabytes, which the download test raises
    /// to trip the free-space check.
    /// </summary>
    private static UpdaterConfig Config(string schulUrl, bool oeffentlich = false, string feedUrl = "https://localhost:1/updates.json",
        long freiMb = 1) => new()
    {
        SchoolServerFeedUrl = schulUrl, FeedUrl = feedUrl, PublicFeedAllowed = oeffentlich,
        StagingDir = Umgebung.NeuerOrdner(), MinimumFreeMegabytes = freiMb,
    };

    private static FeedClient Client(UpdaterConfig config) => new(config, new HttpClientProvider(config), Log);

    [Fact]
    public async Task FeedClient_nimmt_nur_byte_genau_signierte_Feeds_bekannter_Schluessel()
    {
        // Vertrauen has to run before the fetch so that the key file is already in FeedKeys when
        // the client checks the signature.
        var key = new FeedSchluessel().Vertrauen();
        var payload = FeedSchluessel.Payload("2.0.0", Umgebung.Url("JaldaLia-2.0.0.msi"), "ab");

        var feed = await Client(Config(key.Veroeffentliche("feed-gut.json", payload))).FetchAsync(default);
        // FromSchoolServer is true because the feed was read from SchoolServerFeedUrl.
        Assert.Equal(("2.0.0", "ab", true), (feed.Payload.Version, feed.Payload.Sha256, feed.FromSchoolServer));
        Assert.Equal(new[] { Umgebung.Herausgeber }, feed.Payload.AllowedPublishers);

        // The signature and KeyId are taken from the genuine feed and only the payload text
        // changes from 2.0.0 to 2.0.1. The signed bytes no longer match, and the fetch must throw
        // InvalidDataException.
        var signiert = JsonSerializer.Deserialize<SignedFeed>(key.Signiere(payload))!;
        File.WriteAllText(Path.Combine(Umgebung.Www, "feed-manipuliert.json"),
            JsonSerializer.Serialize(signiert with { Payload = payload.Replace("2.0.0", "2.0.1") }));
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(Config(Umgebung.Url("feed-manipuliert.json"))).FetchAsync(default));

        // This key signs correctly, but its public key was never written to FeedKeys, so its KeyId
        // is unknown to the client.
        var fremd = new FeedSchluessel().Veroeffentliche("feed-fremd.json", payload);
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(Config(fremd)).FetchAsync(default));
    }

    [Fact]
    public async Task FeedClient_faellt_nur_auf_dem_Master_auf_den_oeffentlichen_Feed_zurueck()
    {
        var oeffentlich = new FeedSchluessel().Vertrauen()
            .Veroeffentliche("feed-oeffentlich.json", FeedSchluessel.Payload("2.0.0", "https://localhost/x.msi", "ab"));
        // Same school host on the port one above the served one; the first assertion relies on
        // this request failing with HttpRequestException.
        var schulserverAus = $"http://{Umgebung.SchulHost}:{Umgebung.Port + 1}/updates.json";

        // With PublicFeedAllowed false the connection error propagates. With it true, the client
        // falls back to feedUrl and reports that URL as Source with FromSchoolServer false.
        await Assert.ThrowsAsync<HttpRequestException>(() => Client(Config(schulserverAus, false, oeffentlich)).FetchAsync(default));
        var feed = await Client(Config(schulserverAus, true, oeffentlich)).FetchAsync(default);
        Assert.Equal((oeffentlich, false), (feed.Source.ToString(), feed.FromSchoolServer));

        // Ein HTTP-Status bleibt als HttpRequestException erhalten und wird lesbar gemeldet.
        var fehlt = await Assert.ThrowsAsync<HttpRequestException>(() => Client(Config(Umgebung.Url("fehlt.json"))).FetchAsync(default));
        // fehlt.json is never written to Www, so the server answers 404.
        Assert.Equal(HttpStatusCode.NotFound, fehlt.StatusCode);
        Assert.Equal("HTTP 404 (NotFound)", HttpErrorDescription.Reason(fehlt));
    }

    [Fact]
    public async Task UpdateDownloader_laedt_nur_erlaubte_Quellen_bei_genug_Platz()
    {
        // The MSI must sit in Www before it can be downloaded from the test server.
        File.Copy(Umgebung.Msi("2.0.0"), Path.Combine(Umgebung.Www, "JaldaLia-2.0.0.msi"), overwrite: true);
        var url = Umgebung.Url("JaldaLia-2.0.0.msi");
        UpdateDownloader Downloader(UpdaterConfig c) => new(c, new HttpClientProvider(c), new StagingStore(c));
        var config = Config(url);

        // The URL's host equals SchulHost, which is passed as the last argument. The file lands in
        // StagingDir under the given name with an unchanged hash.
        var path = await Downloader(config).DownloadAsync(url, "paket.msi", default, Umgebung.SchulHost);
        Assert.Equal(Path.Combine(config.StagingDir, "paket.msi"), path);
        Assert.Equal(Umgebung.Sha256(Umgebung.Msi("2.0.0")), Umgebung.Sha256(path));

        // The same URL with a different host argument is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Downloader(config).DownloadAsync(url, "http.msi", default, "update-server.example"));
        // 1L << 40 MB, about 1.1 trillion megabytes, exceeds any disk, so the space check throws
        // IOException. This call builds a fresh Config and so uses its own staging folder.
        await Assert.ThrowsAsync<IOException>(() => Downloader(Config(url, freiMb: 1L << 40)).DownloadAsync(url, "voll.msi", default, Umgebung.SchulHost));
        // Only the refused http.msi attempt shared this staging folder; it left no file beside
        // paket.msi.
        Assert.Equal(new[] { path }, Directory.GetFiles(config.StagingDir));
    }

    [Fact]
    public void StagingStore_behaelt_das_Paket_ueber_einen_Neustart_und_raeumt_es_ab()
    {
        // The updates subfolder does not exist yet, so the first IsSecured must report false.
        var config = new UpdaterConfig { StagingDir = Path.Combine(Umgebung.NeuerOrdner(), "updates") };
        Assert.False(new StagingStore(config).IsSecured(out _));
        var store = new StagingStore(config);
        store.EnsureSecured();
        // grund becomes the assertion message, so a failure shows why the folder is not secured.
        Assert.True(store.IsSecured(out var grund), grund);

        var msi = Path.Combine(config.StagingDir, "JaldaLia-2.0.0.msi");
        File.WriteAllText(msi, "msi");
        // Save stores only the metadata; the MSI itself is written separately beside it.
        store.Save(new StagedPackage { Version = "2.0.0", Sha256 = "ab", FileName = "JaldaLia-2.0.0.msi", FailedAttempts = 1 });

        // A new StagingStore on the same folder acts like a restart and must read the saved record
        // back from disk.
        var neu = new StagingStore(config);
        var geladen = neu.Load()!;
        Assert.Equal(("2.0.0", "ab", 1), (geladen.Version, geladen.Sha256, geladen.FailedAttempts));
        Assert.Equal(msi, neu.GetPackagePath(geladen));
        // Clear removes both the record and the package file named in it.
        neu.Clear();
        Assert.Null(neu.Load());
        Assert.False(File.Exists(msi));
    }
}
