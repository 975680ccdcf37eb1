/*
 * Builds fixed file locations under the user's local application data folder. These are the data
 * directory, its logs subfolder, the log file name template, and a timestamped path for each
 * diagnostic report.
 */
using System.Globalization;
using System.IO;

namespace ThunderScreen.App;

internal static class AppPaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThunderScreen");

    public static string LogDirectory { get; } = Path.Combine(DataDirectory, "logs");

    public static string LogFileTemplate { get; } = Path.Combine(LogDirectory, "thunderscreen-.log");

    /// <summary>
    /// Invariant culture keeps the digits the same in every locale. The stamp has one-second
    /// resolution, so two reports made in the same second get the same path.
    /// </summary>
    public static string NewDiagnosticReportPath(DateTime localNow) =>
        Path.Combine(DataDirectory, $"diag-{localNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.txt");
}
