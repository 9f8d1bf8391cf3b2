using System;
using System.Collections.Generic;

namespace BelveLix.Models;

/// <summary>Gestagtes, noch nicht installiertes Update samt Metadaten. Wird als JSON neben der .msi persistiert, damit es einen Dienst-Neustart überlebt.</summary>
public sealed class StagedPackage
{
    /// <summary>Ziel-Version des gestagteten Updates (Anzeige/Logging; die MSI trägt die Wahrheit).</summary>
    public required string Version { get; set; }

    /// <summary>Hex-SHA256 der .msi — wird vor jedem Install gegen den Dateiinhalt neu geprüft.</summary>
    public required string Sha256 { get; set; }

    /// <summary>Dateiname relativ zum Staging-Ordner.</summary>
    public required string FileName { get; set; }

    /// <summary>Erlaubte Signer (Content-Feed) zum Zeitpunkt des Downloads; ergänzt die persistente publishers.json.</summary>
    public List<string> AllowedPublishers { get; set; } = new();

    /// <summary>Bisher gescheiterte Installationsversuche fuer genau diese .msi.</summary>
    public int FailedAttempts { get; set; }

    /// <summary>Frühester Zeitpunkt für den nächsten Installationsversuch.</summary>
    public DateTimeOffset? NextAttemptUtc { get; set; }
}
