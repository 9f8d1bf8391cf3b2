using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BelveLix.Services;

/// <summary>Angemeldete Benutzer aus den Terminaldienst-Sitzungen; die Bewertung liegt in <see cref="SitzungsBelegung"/>.</summary>
internal static class WtsSessions
{
    internal sealed record Ergebnis(bool Succeeded, IReadOnlyList<string> Users);

    private const int WtsUserName = 5;
    private const uint KeineKonsole = 0xFFFFFFFF;

    internal static Ergebnis GetLoggedOnUsers()
    {
        try
        {
            if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var buffer, out var count))
                return new Ergebnis(false, Array.Empty<string>());
            var sitzungen = new List<SitzungsBelegung.Sitzung>();
            try
            {
                var size = Marshal.SizeOf<SessionInfo>();
                for (var i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<SessionInfo>(buffer + i * size);
                    var gelesen = TryUserName(info.SessionId, out var name);
                    sitzungen.Add(new SitzungsBelegung.Sitzung(info.SessionId, info.State, gelesen, name));
                }
            }
            finally
            {
                WTSFreeMemory(buffer);
            }

            var konsole = WTSGetActiveConsoleSessionId();
            string? konsolenNutzer = null;
            if (konsole != KeineKonsole) TryUserName((int)konsole, out konsolenNutzer);
            return new Ergebnis(true, SitzungsBelegung.Angemeldete(sitzungen, NameAusToken, konsolenNutzer));
        }
        catch (Exception)
        {
            return new Ergebnis(false, Array.Empty<string>());
        }
    }

    private static bool TryUserName(int sessionId, out string? name)
    {
        name = null;
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WtsUserName, out var buffer, out _))
            return false;
        try
        {
            name = Marshal.PtrToStringUni(buffer);
            return true;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? NameAusToken(int sessionId)
    {
        if (!WTSQueryUserToken((uint)sessionId, out var token)) return null;
        try
        {
            using var identity = new WindowsIdentity(token);
            return SitzungsBelegung.OhneDomaene(identity.Name);
        }
        finally
        {
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
