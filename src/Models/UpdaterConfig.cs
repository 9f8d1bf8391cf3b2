using System;
using System.Collections.Generic;
using System.IO;

namespace BelveLix.Models;

/// <summary>Installations-Politik.</summary>
public enum InstallPolicy
{
    /// <summary>Nur beim Boot bzw. wenn keine interaktive Session da ist (empfohlen).</summary>
    BootOrNoSession,
    /// <summary>Jeder Elevated-Lauf darf installieren (Dienst prüft weiterhin die Prüfungs-Session).</summary>
    Anytime
}

/// <summary>Konfiguration des Updaters.</summary>
public sealed class UpdaterConfig
{
    /// <summary>Schulinterner JaldaLia-Update-Server (erste Wahl). Wird der Feed darueber geladen, akzeptiert der Updater die gefundene HTTP-Hostadresse fuer den passenden MSI-Download. Der oeffentliche HTTPS-Feed bleibt der Erstkontakt und Fallback.</summary>
    public string? SchoolServerFeedUrl { get; init; }
    /// <summary>Installations-Politik.</summary>
    public InstallPolicy InstallPolicy { get; init; }
    /// <summary>Öffentlicher HTTPS-Feed (Erstkontakt und Fallback).</summary>
    public string FeedUrl { get; init; } = "https://updates.example/download/updates.json";
    /// <summary>Poll-Intervall gegen den Feed.</summary>
    public int IntervalMinutes { get; init; } = 360;
    /// <summary>Global abschaltbar (z. B. JaldaLia-Managementkonsole-Schalter).</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>Erwarteter Authenticode-Publisher (CN) des JaldaLia-Dienstes.</summary>
    public IReadOnlyList<string> ExpectedPublishers { get; init; } = new[] { "Example Vendor Ltd" };
    /// <summary>Flag-Datei fürs Examen.</summary>
    public string ExamFlagFile { get; init; } =
        Path.Combine(AppContext.BaseDirectory, "ExamRunning");
    /// <summary>Prüfungs-Nutzer, der Installationen blockt (Klartextvergleich).</summary>
    public IReadOnlyList<string> ExamUserNames { get; init; } = new[] { "ExamUser" };
    /// <summary>Prozessname der Exam-Konsole (Standard: JaldaLia.exe).</summary>
    public string ConsoleProcessName { get; init; } = "JaldaLia";
    /// <summary>Staging-Ordner (nur SYSTEM schreibt hier, liegt unter ProgramData).</summary>
    public string StagingDir { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JaldaLia", "updates");
    /// <summary>Tick-Intervall des Update-Loops.</summary>
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>Anlaufverzögerung nach Dienststart.</summary>
    public TimeSpan StartupDelay { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Verzögerung bis zur ersten Feed-Prüfung nach dem Dienststart.</summary>
    public TimeSpan FirstFeedCheckDelay { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>Wartezeit bis zum erneuten Feed-Versuch nach einem Fehler.</summary>
    public TimeSpan FeedRetryDelay { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>Dateiname der JaldaLia-Dienst-Exe.</summary>
    public string ProductServiceName { get; init; } = "JaldaLiaService.exe";
    /// <summary>Pflichtsatz an Dateien unter Program Files nach der Installation.</summary>
    public IReadOnlyList<string> RequiredFiles { get; init; } =
        new[] { "JaldaLiaService.exe", "JaldaLia.exe", "JaldaLiaClient.exe" };
    /// <summary>Versuche auf demselben bekannten ist-Stand.</summary>
    public int MaxRecoveryAttempts { get; init; } = 2;
    /// <summary>Mindestfreiraum im Staging (MB).</summary>
    public long MinimumFreeMegabytes { get; init; } = 2048;
    /// <summary>Zufälliger Streuversatz nach Fälligkeit — nicht mehrere Geräte gleichzeitig auf den Server ⇒ Lastspitze.</summary>
    public TimeSpan MaxDownloadJitter { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Öffentlicher Feed als Fallback zugelassen (nur auf dem Master).</summary>
    public bool PublicFeedAllowed { get; set; }
}
