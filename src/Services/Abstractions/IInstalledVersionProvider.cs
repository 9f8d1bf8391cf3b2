using System;

namespace BelveLix.Services.Abstractions;

/// <summary>Liefert die tatsächlich installierte JaldaLia-Version aus der Datei-Version der .exe unter Program Files.</summary>
public interface IInstalledVersionProvider
{
    /// <summary>Version der installierten <c>JaldaLiaService.exe</c>.</summary>
    Version? Get();
}
