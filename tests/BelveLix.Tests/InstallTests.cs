/*
 * Tests the install gate, session counting, package verification, the msiexec launcher and
 * registry configuration loading. PackageVerifier and InstallLauncher share the static Config and
 * its staging folder. The launcher and registry tests work on the real SOFTWARE\JaldaLia key and
 * run real msiexec installs. The registry test removes every value it wrote in a finally block.
 */
using BelveLix.Models;
using BelveLix.Services;
using BelveLix.Services.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Xunit;

namespace BelveLix.Tests;

public sealed class InstallTests
{
    private static readonly UpdaterConfig Config = new() { StagingDir = Umgebung.NeuerOrdner() };
    private static readonly UpdaterLog Log = new(NullLogger<UpdaterLog>.Instance);

    [Fact]
    public void InstallGate_blockiert_bei_Pruefung_Pruefungskonto_und_angemeldeten_Benutzern()
    {
        var flag = Path.Combine(Umgebung.NeuerOrdner(), "ExamRunning");
        // Every gate uses the same flag path and a single exam account name; the policy and that
        // name vary per call.
        InstallGate Gate(InstallPolicy policy, string examUser = "ExamUser") =>
            new(new UpdaterConfig { ExamFlagFile = flag, InstallPolicy = policy, ExamUserNames = new[] { examUser } });

        // An existing flag file, even an empty one, blocks under Anytime, and the reason names the
        // file. The file is deleted right away so that it does not mask the later checks.
        File.WriteAllText(flag, "");
        Assert.Contains("ExamRunning", Gate(InstallPolicy.Anytime).Evaluate().Reason);
        File.Delete(flag);

        // Unter Wine ist der Unix-Benutzer an der Konsole angemeldet.
        var pruefung = Gate(InstallPolicy.Anytime, Environment.UserName).Evaluate();
        // When the current user is given as the exam account, the gate blocks even under Anytime,
        // because that account counts as logged on.
        Assert.False(pruefung.Proceed);
        Assert.Contains("Prüfungskonto angemeldet", pruefung.Reason);

        // BootOrNoSession refuses as soon as any user is logged on. Anytime with an exam name that
        // no logged-on user has proceeds.
        var boot = Gate(InstallPolicy.BootOrNoSession).Evaluate();
        Assert.False(boot.Proceed);
        Assert.Contains("Benutzer angemeldet", boot.Reason);
        Assert.True(Gate(InstallPolicy.Anytime).Evaluate().Proceed);
    }

    [Fact]
    public void SitzungsBelegung_zaehlt_belegte_Sitzungen_und_Konsole_ohne_Doppelung()
    {
        // State 5 is none of Aktiv, Getrennt or Verbunden, so session 2 must be left out despite
        // its name.
        const int leerlauf = 5;
        var sitzungen = new SitzungsBelegung.Sitzung[]
        {
            new(1, SitzungsBelegung.Aktiv, true, "anna"),
            new(2, leerlauf, true, "bert"),
            new(3, SitzungsBelegung.Getrennt, false, null),
            new(4, SitzungsBelegung.Verbunden, false, null),
            new(5, SitzungsBelegung.Aktiv, true, ""),
        };
        // Trace: session 1 is active and keeps its name, and the third argument differs from it
        // only in case, so it adds no second entry. Session 3 is disconnected without a name and
        // gets its name from the resolver. For session 4 the resolver throws, which yields the
        // placeholder text. Session 5 is active with an empty name and does not appear.
        var nutzer = SitzungsBelegung.Angemeldete(sitzungen,
            id => id == 3 ? "carl" : throw new InvalidOperationException(), "ANNA");

        Assert.Equal(new[] { "anna", "carl", "Sitzung 4 (Name nicht lesbar)" }, nutzer);
        // OhneDomaene drops the domain part before the backslash.
        Assert.Equal("carl", SitzungsBelegung.OhneDomaene(@"SCHULE\carl"));
    }

    [Fact]
    public async Task PackageVerifier_prueft_Hash_Signatur_und_Herausgeber()
    {
        // Each check opens the file again because VerifyAsync consumes the stream.
        async Task<VerificationResult> Pruefe(string path, string sha256, string publisher)
        {
            await using var stream = File.OpenRead(path);
            return await new PackageVerifier(Config, Log).VerifyAsync(stream, sha256, new[] { publisher }, default);
        }
        var msi = Umgebung.Msi("2.0.0");
        var unsigniert = Umgebung.Msi("unsigniert");

        // Each following call changes exactly one input, namely the expected hash, the signing or
        // the expected publisher, and asserts the matching failure text.
        Assert.True((await Pruefe(msi, Umgebung.Sha256(msi), Umgebung.Herausgeber)).Ok);
        Assert.Contains("SHA-256", (await Pruefe(msi, new string('0', 64), Umgebung.Herausgeber)).Failure);
        Assert.Contains("Authenticode", (await Pruefe(unsigniert, Umgebung.Sha256(unsigniert), Umgebung.Herausgeber)).Failure);
        Assert.Contains("unerwartetem Herausgeber", (await Pruefe(msi, Umgebung.Sha256(msi), "Other Vendor GmbH")).Failure);
    }

    [Fact]
    public async Task InstallLauncher_installiert_und_meldet_den_Code_von_msiexec()
    {
        // The launcher runs real msiexec, so the install changes the registry key and the files
        // next to the test executable.
        var launcher = new InstallLauncher(new StagingStore(Config), Log);

        var ok = await launcher.RunAsync(Umgebung.Msi("1.0.0"), new Version(1, 0, 0), default);
        Assert.Equal(InstallOutcome.Success, ok.Outcome);
        // A successful install writes Version 1.0.0 into the product key, and every RequiredFiles
        // entry must then exist in AppContext.BaseDirectory.
        using (var key = Umgebung.JaldaLiaKey()) Assert.Equal("1.0.0", key.GetValue("Version"));
        Assert.All(Config.RequiredFiles, name => Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, name)), name));

        var kaputt = await launcher.RunAsync(Umgebung.Msi("kaputt"), new Version(3, 0, 0), default);
        // 1603 is the Windows Installer code for a fatal install error, and the launcher passes it
        // through as ExitCode with Outcome Failed.
        Assert.Equal((InstallOutcome.Failed, 1603), (kaputt.Outcome, kaputt.ExitCode));
    }

    [Fact]
    public void RegistryConfigLoader_liest_Werte_und_baut_die_Schulserver_Url()
    {
        using var key = Umgebung.JaldaLiaKey();
        var namen = new[] { "UpdaterFeedUrl", "IP", "UpdaterIntervalMinutes", "UpdaterEnabled", "UpdaterInstallPolicy",
            "UpdaterExpectedPublishers", "UpdaterExamUserNames", "UpdaterExamFlagFile", "MseMaster" };
        // Every value in namen is removed in finally, so later tests start without these settings
        // even if an assertion fails.
        try
        {
            key.SetValue("UpdaterFeedUrl", "https://feed.example/updates.json");
            key.SetValue("IP", "10.1.2.3");
            key.SetValue("UpdaterIntervalMinutes", 30, RegistryValueKind.DWord);
            key.SetValue("UpdaterEnabled", 0, RegistryValueKind.DWord);
            key.SetValue("UpdaterInstallPolicy", "anytime");
            key.SetValue("UpdaterExpectedPublishers", "A Ltd; B GmbH");
            key.SetValue("UpdaterExamUserNames", "pruefung");
            key.SetValue("UpdaterExamFlagFile", @"C:\exam.flag");
            key.SetValue("MseMaster", 1, RegistryValueKind.DWord);
            var config = RegistryConfigLoader.Load();
            Assert.Equal("https://feed.example/updates.json", config.FeedUrl);
            // The school feed URL is built from IP as http, the address, port 7892 and
            // /updates.json.
            Assert.Equal("http://10.1.2.3:7892/updates.json", config.SchoolServerFeedUrl);
            // DWord 0 gives Enabled false, the lower-case "anytime" parses to
            // InstallPolicy.Anytime, and MseMaster 1 allows the public feed.
            Assert.Equal((30, false, InstallPolicy.Anytime, true), (config.IntervalMinutes, config.Enabled, config.InstallPolicy, config.PublicFeedAllowed));
            // Entries are split at semicolons and trimmed, so "A Ltd; B GmbH" becomes two names.
            Assert.Equal(new[] { "A Ltd", "B GmbH" }, config.ExpectedPublishers);
            Assert.Equal(new[] { "pruefung" }, config.ExamUserNames);
            Assert.Equal(@"C:\exam.flag", config.ExamFlagFile);

            // Lokale Adresse: kein Schulserver; nur HTTPS als öffentlicher Feed; ohne MseMaster kein öffentlicher Feed.
            key.SetValue("IP", "127.0.0.1");
            // An http URL is not accepted as a public feed, and FeedUrl falls back to the
            // UpdaterConfig default.
            key.SetValue("UpdaterFeedUrl", "http://feed.example/updates.json");
            key.DeleteValue("MseMaster");
            var lokal = RegistryConfigLoader.Load();
            Assert.Null(lokal.SchoolServerFeedUrl);
            Assert.Equal(new UpdaterConfig().FeedUrl, lokal.FeedUrl);
            Assert.False(lokal.PublicFeedAllowed);
        }
        finally
        {
            // throwOnMissingValue is false because MseMaster was already deleted above.
            foreach (var name in namen) key.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}
