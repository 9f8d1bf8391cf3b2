using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelveLix.Models;

/// <summary>Signierter Feed-Umschlag (Schema v2): payload ist der exakte signierte JSON-String (byte-genau verifiziert), signature die Base64-RSA-PKCS#1-SHA256-Signatur, keyId der Schlüssel-Fingerabdruck.</summary>
public sealed record SignedFeed(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("keyId")] string KeyId);

/// <summary>Verifiziertes Feed-Ergebnis samt Herkunft (schulinterner Server oder Fallback).</summary>
public sealed record FeedResult(FeedPayload Payload, Uri Source, bool FromSchoolServer);

/// <summary>Verifizierter Feed-Inhalt (signiert, Schema v2).</summary>
public sealed record FeedPayload(
    string Product,
    string Version,
    string MsiUrl,
    string Sha256,
    DateTimeOffset? PublishedAt,
    IReadOnlyList<string> AllowedPublishers);
