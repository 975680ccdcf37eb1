using System.IO;
using Serilog;
using Serilog.Events;

namespace ThunderScreen.App.Logging;

/// <summary>
/// Points the global Serilog logger at the rolling log file under <see cref="AppPaths.LogDirectory"/>,
/// the file that the diagnostic report's log tail reads back.
/// </summary>
internal static class LogSetup
{
    /// <summary>
    /// Never throws: it runs before the crash handlers exist, so a log folder that cannot be
    /// created leaves the silent default logger and the app still starts.
    /// </summary>
    public static void Configure(bool verbose)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogDirectory);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(verbose ? LogEventLevel.Debug : LogEventLevel.Information)
                .WriteTo.File(
                    AppPaths.LogFileTemplate,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
        catch (Exception)
        {
            // Logging is optional; the app runs without it rather than not at all.
        }
    }
}
