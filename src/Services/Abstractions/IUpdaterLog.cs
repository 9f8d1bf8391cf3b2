/*
 * Minimal logging contract: informational messages, and errors with an optional exception.
 */
using System;

namespace BelveLix.Services.Abstractions;

/// <summary>Einfache Log-Abstraktion.</summary>
public interface IUpdaterLog
{
    void Info(string message);
    void Error(string message, Exception? exception = null);
}
