using Microsoft.Win32;

namespace ThunderScreen.App.Diagnostics;

/// <summary>
/// Reads the Windows consent store for camera or microphone access. Matching by
/// device identity is too brittle here: built-in mics report friendly names that
/// never appear in any endpoint id. The value that matters is coarse and system
/// wide, so we report it as such instead of pretending it is per-device.
/// </summary>
internal static class PrivacyStatusReader
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// <summary>
    /// Three scopes are listed from broadest to narrowest, each read on its own, so a missing or
    /// unreadable key shows up as an explained unknown rather than hiding the others.
    /// </summary>
    public static IReadOnlyList<(string Scope, string Value)> Read(string capability) =>
    [
        ("Device-wide (HKLM)", ReadValue(Registry.LocalMachine, ConsentStore + capability)),
        ("Current user, all apps (HKCU)", ReadValue(Registry.CurrentUser, ConsentStore + capability)),
        ("Current user, desktop apps (HKCU\\NonPackaged)", ReadValue(Registry.CurrentUser, ConsentStore + capability + @"\NonPackaged")),
    ];

    private static string ReadValue(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            // The consent value is read only as a string; a value of any other registry type is
            // reported as no value.
            return key is null ? "unknown (key not present)" : (key.GetValue("Value") as string ?? "unknown (no value)");
        }
        catch (Exception ex)
        {
            // Any failure, such as denied access, becomes a readable row instead of aborting the
            // whole report.
            return $"unknown ({ex.GetType().Name})";
        }
    }
}
