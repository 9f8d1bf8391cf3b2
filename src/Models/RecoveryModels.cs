using System;
using System.Collections.Generic;

namespace BelveLix.Models;

/// <summary>Vor jedem msiexec-Lauf gespeichert, damit ein durch Neustart abgebrochener Lauf danach bewertet wird.</summary>
public sealed class PendingInstall
{
    /// <summary>Ziel-Version des Laufs.</summary>
    public required string Version { get; set; }

    /// <summary>Hex-SHA256 der verwendeten .msi.</summary>
    public required string Sha256 { get; set; }

    /// <summary>Voller Pfad der verwendeten .msi.</summary>
    public required string MsiPath { get; set; }

    /// <summary>Gelaufene Aktion: install, repair oder rollback.</summary>
    public required string Action { get; set; }

    public DateTimeOffset StartedUtc { get; set; }

    /// <summary>Bereits gelaufene Reparaturen/Rückfälle auf diesem ist-Stand.</summary>
    public int RecoveryAttempts { get; set; }
}

/// <summary>Metadaten des zuletzt als funktionsfähig bestätigten Pakets (Rückfall).</summary>
public sealed class KnownGoodPackage
{
    public required string Version { get; set; }
    public required string FileName { get; set; }
    public required string Sha256 { get; set; }
    public List<string> AllowedPublishers { get; set; } = new();
    public DateTimeOffset ConfirmedUtc { get; set; }
}
