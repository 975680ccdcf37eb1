using System.Reflection;

namespace ThunderScreen.App;

/// <summary>Version information derived from the executable itself.</summary>
internal static class AppInfo
{
    /// <summary>
    /// Prefers the informational version, then the assembly version, then "unknown"; computed once
    /// per process.
    /// </summary>
    public static string InformationalVersion { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "unknown";

    /// <summary>The version for display: shortens the commit hash appended after '+' to seven characters.</summary>
    public static string DisplayVersion
    {
        get
        {
            // Example: "1.4.0+a1b2c3d4e5f6" displays as "1.4.0 (a1b2c3d)"; a hash of seven
            // characters or fewer is kept whole.
            var plus = InformationalVersion.IndexOf('+', StringComparison.Ordinal);
            if (plus < 0)
                return InformationalVersion;
            var hash = InformationalVersion[(plus + 1)..];
            return InformationalVersion[..plus] + " (" + (hash.Length > 7 ? hash[..7] : hash) + ")";
        }
    }
}
