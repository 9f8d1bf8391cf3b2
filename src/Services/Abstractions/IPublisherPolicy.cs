using System.Collections.Generic;

namespace BelveLix.Services.Abstractions;

/// <summary>Vertrauter Publisher-Vergleichswert nach TOFU.</summary>
public interface IPublisherPolicy
{
    /// <summary>Speichert Publisher aus einem als bereits vertraut geltenden Feed (TOFU-Stamm).</summary>
    void Remember(IReadOnlyList<string> fromFeed);
    /// <summary>Liefert die Menge der vertrauten Publisher.</summary>
    IReadOnlyList<string> GetTrusted();
}
