using Microsoft.Win32;

namespace BelveLix.Services;

/// <summary>Rolle dieses Rechners im Prüfungsnetz.</summary>
public static class ControlMachineRole
{
    /// <summary>REG_DWORD <c>MseMaster</c> ungleich 0 unter HKLM\SOFTWARE\JaldaLia: Master. Fehlt der Wert
    /// oder ist er nicht lesbar, ist der Rechner kein Master.</summary>
    public static bool IsMseMaster()
    {
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.OpenSubKey(@"SOFTWARE\JaldaLia");
            return key?.GetValue("MseMaster") is int value && value != 0;
        }
        catch
        {
            return false;
        }
    }
}
