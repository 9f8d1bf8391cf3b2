namespace BelveLix.Services.Abstractions;

/// <summary>Entscheidung, ob jetzt installiert werden darf.</summary>
public sealed record GateDecision(bool Proceed, string? Reason);

/// <summary>Bündelt die Prüfungs-/Unterrichts-Checks gegen JaldaLia-eigene Zustände.</summary>
public interface IInstallGate
{
    /// <summary>Prüft Flag-Datei, JaldaLia-Prozess und Exam-User-Session.</summary>
    GateDecision Evaluate();
}
