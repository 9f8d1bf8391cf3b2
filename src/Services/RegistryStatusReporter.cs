/*
 * Writes the updater's current state to HKLM under UpdaterStatus, replacing all four values on
 * each call. A null detail or target version is stored as an empty string, and the timestamp is
 * UTC in round-trip "o" format. A log line is written only when the state differs from the last
 * one this instance wrote successfully. Errors are logged and never thrown.
 */
using Microsoft.Win32;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

public sealed class RegistryStatusReporter : IStatusReporter
{
    private readonly IUpdaterLog _log;
    private const string StatusKey = @"SOFTWARE\JaldaLia\UpdaterStatus";
    private string? _lastState;

    public RegistryStatusReporter(IUpdaterLog log)
    {
        _log = log;
    }

    public void Report(string state, string? detail = null, string? targetVersion = null)
    {
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.CreateSubKey(StatusKey)!;
            key.SetValue("State", state, RegistryValueKind.String);
            key.SetValue("Detail", detail ?? string.Empty, RegistryValueKind.String);
            key.SetValue("TargetVersion", targetVersion ?? string.Empty, RegistryValueKind.String);
            key.SetValue("UpdatedUtc", DateTimeOffset.UtcNow.ToString("o"), RegistryValueKind.String);
            if (state != _lastState)
            {
                _lastState = state;
                _log.Info("Status: " + state + (detail is null ? "" : " (" + detail + ")"));
            }
        }
        catch (Exception ex)
        {
            _log.Error("Status konnte nicht geschrieben werden.", ex);
        }
    }
}
