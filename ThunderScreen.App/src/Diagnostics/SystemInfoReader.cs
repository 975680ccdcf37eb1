/*
 * Collects labeled environment facts as key and value text pairs for a diagnostics report.
 * Registry lookups read the HKLM Windows NT CurrentVersion key. Every value is read through Safe,
 * so a failing read becomes an "unknown (...)" entry and the rest of the list is still built.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ThunderScreen.Logic.Diagnostics;

namespace ThunderScreen.App.Diagnostics;

/// <summary>
/// Environment details that change how we interpret a device report.
/// </summary>
internal static class SystemInfoReader
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public static IReadOnlyList<(string Key, string Value)> Read() =>
    [
        ("Windows product", Safe(() => WindowsNaming.ProductName(RegistryString("ProductName"), RegistryString("CurrentBuild")))),
        ("Windows display version", Safe(() => RegistryString("DisplayVersion"))),
        ("Windows build", Safe(() => $"{RegistryString("CurrentBuild")}.{RegistryValue("UBR")}")),
        ("OS description", Safe(() => RuntimeInformation.OSDescription)),
        ("OS version", Safe(() => Environment.OSVersion.Version.ToString())),
        ("OS architecture", Safe(() => RuntimeInformation.OSArchitecture.ToString())),
        ("Process architecture", Safe(() => RuntimeInformation.ProcessArchitecture.ToString())),
        (".NET runtime", Safe(() => RuntimeInformation.FrameworkDescription)),
        ("Runtime identifier", Safe(() => RuntimeInformation.RuntimeIdentifier)),
        ("Processor count", Safe(() => Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture))),
        ("UI culture", Safe(() => CultureInfo.CurrentUICulture.Name)),
    ];

    /// <summary>
    /// A missing key or value reads as "unknown" instead of null.
    /// </summary>
    private static string RegistryString(string name) => RegistryValue(name)?.ToString() ?? "unknown";

    /// <summary>
    /// Opens and disposes the key on each lookup; an absent key gives null through the conditional
    /// access.
    /// </summary>
    private static object? RegistryValue(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
        return key?.GetValue(name);
    }

    private static string Safe(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            // Both the exception type and its message go into the value, so the report shows why a
            // field failed.
            return $"unknown ({ex.GetType().Name}: {ex.Message})";
        }
    }
}
