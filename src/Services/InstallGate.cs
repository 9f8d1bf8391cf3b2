/*
 * Decides whether an installation may run now. The checks run in a fixed order: exam flag file,
 * session query, logged-on exam account, running console process, the Anytime policy, and any
 * logged-on user. The first blocking condition wins with its reason. When sessions or processes
 * cannot be queried, the install is blocked rather than allowed.
 */
using System.Diagnostics;
using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

public sealed class InstallGate : IInstallGate
{
    private readonly UpdaterConfig _config;

    public InstallGate(UpdaterConfig config)
    {
        _config = config;
    }

    public GateDecision Evaluate()
    {
        // Das Prüfungsflag hat Vorrang vor allen anderen Bedingungen.
        if (File.Exists(_config.ExamFlagFile))
            return new GateDecision(false, "Prüfung vorbereitet oder aktiv (ExamRunning)");

        var users = WtsSessions.GetLoggedOnUsers();
        // A failed session query blocks, even under the Anytime policy.
        if (!users.Succeeded)
            return new GateDecision(false, "Sitzungsstatus nicht ermittelbar");

        // Das Prüfungskonto ist an den Namen gebunden, nicht an die Anmeldekategorie.
        var exam = users.Users.FirstOrDefault(user =>
            _config.ExamUserNames.Any(n => user.Equals(n, StringComparison.OrdinalIgnoreCase)));
        if (exam is not null)
            return new GateDecision(false, $"Prüfungskonto angemeldet: {exam}");

        bool consoleOpen;
        try
        {
            var processes = Process.GetProcessesByName(_config.ConsoleProcessName);
            consoleOpen = processes.Length > 0;
            // Only the count matters, so the process handles are released at once.
            foreach (var p in processes) p.Dispose();
        }
        catch
        {
            return new GateDecision(false, "Konsolenstatus nicht ermittelbar");
        }
        if (consoleOpen)
            return new GateDecision(false, "Konsole geöffnet (JaldaLia.exe läuft)");

        // Anytime skips only the user-session check below; the exam and console checks above still
        // apply.
        if (_config.InstallPolicy == InstallPolicy.Anytime)
            return new GateDecision(true, "Policy: Anytime");

        // Otherwise any logged-on user blocks, and all of them are listed comma-separated.
        if (users.Users.Count > 0)
            return new GateDecision(false, $"Benutzer angemeldet: {string.Join(", ", users.Users)}");

        return new GateDecision(true, "Keine Benutzersitzung aktiv");
    }
}
