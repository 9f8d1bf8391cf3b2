/*
 * Contract for storing a pending install and recording an installed MSI as the known-good package,
 * kept with its version, allowed publishers and SHA256.
 */
using System;
using System.Collections.Generic;
using BelveLix.Models;

namespace BelveLix.Services.Abstractions;

public interface IRecoveryStore
{
    PendingInstall? LoadPending();
    void SavePending(PendingInstall pending);
    void ClearPending();
    void PromoteToKnownGood(string msiPath, Version version, IReadOnlyList<string> allowedPublishers, string sha256);
    KnownGoodPackage? LoadKnownGood();
    string KnownGoodPath { get; }
    /// <summary>Entfernt Reste älterer Ablageformate.</summary>
    void RemoveLegacyArtifacts();
}
