using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Interface for UserAssist ROT13-decoding analyzer.
/// Allows mocking in tests and abstraction from Windows registry.
/// </summary>
public interface IUserAssistAnalyzer
{
    /// <summary>
    /// ROT13 is its own inverse, so this also encodes.
    /// </summary>
    string DecodeRot13(string input);
    /// <summary>
    /// valueName is the ROT13-encoded registry value name; rawData is the value's binary payload.
    /// </summary>
    UserAssistEntry? ParseEntry(string valueName, byte[] rawData);
    IReadOnlyList<UserAssistEntry> ScanEntries();
    /// <summary>
    /// Accepts a name or a path; null when nothing matches.
    /// </summary>
    UserAssistEntry? FindEntry(string appNameOrPath);
}
