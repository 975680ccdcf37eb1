/*
 * Corrects a registry product name that still begins "Windows 10" on build 22000 or later;
 * "Windows 10 Pro" with build "22631" becomes "Windows 11 Pro (registry says "Windows 10 Pro")",
 * while a missing or non-numeric build leaves the name unchanged.
 */
using System.Globalization;

namespace ThunderScreen.Logic.Diagnostics;

public static class WindowsNaming
{
    public const int FirstWindows11Build = 22000;

    public static string ProductName(string? registryProductName, string? currentBuild)
    {
        var name = string.IsNullOrWhiteSpace(registryProductName) ? "unknown" : registryProductName.Trim();
        return int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var build) &&
               build >= FirstWindows11Build &&
               name.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase)
            ? "Windows 11" + name["Windows 10".Length..] + " (registry says \"" + name + "\")"
            : name;
    }
}
