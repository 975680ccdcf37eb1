using System.IO;
using System.Text;
using Serilog;
using ThunderScreen.App.Native;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Threading;

namespace ThunderScreen.App.Diagnostics;

/// <summary>
/// Entry point for <c>ThunderScreen --diag</c>: a console mode that writes a sanitized report and exits
/// without ever creating a window. The report never leaves the machine: it is only written to a local file.
/// </summary>
internal static class DiagnosticMode
{
    private static readonly ILogger Logger = Log.ForContext(typeof(DiagnosticMode));

    /// <summary>Hard ceiling for the whole collection.</summary>
    private static readonly TimeSpan OverallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Collect the report and write it. Returns the process exit code.</summary>
    public static int Run(string? requestedPath)
    {
        // When there is no parent console, every console message is skipped and only the file and
        // log remain.
        bool attached = NativeConsole.TryAttachToParent();
        WriteConsole(attached, $"ThunderScreen --diag (pid {Environment.ProcessId}): collecting information, this can take a few seconds…");
        Logger.Information("Diagnostic mode started (requested path: {Path})", requestedPath ?? "(default)");

        // The overall limit wraps the per-call limits. If it expires, the collector may still be
        // running, and a fallback report is written instead.
        TimeboxResult<string> collection = Timebox.Run(
            () => new DiagnosticCollector(new Composition.PlatformServices()).Collect(),
            OverallTimeout,
            "diag.collector");

        string report = collection.Succeeded && collection.Value is not null
            ? collection.Value
            : FallbackReport(collection.Error);

        // Exit code 0 means a report was written, including a fallback report. Exit code 2 means
        // every location failed.
        string? written = Write(report, requestedPath);
        if (written is null)
        {
            WriteConsole(attached, "ThunderScreen --diag: the report could not be written. See the log in " + AppPaths.LogDirectory);
            return 2;
        }

        Logger.Information("Diagnostic report written to {Path}", written);
        WriteConsole(attached, "ThunderScreen --diag: report written to " + written);
        return 0;
    }

    /// <summary>
    /// This report holds only the error description and the app version, so it is written without
    /// the sanitizer.
    /// </summary>
    private static string FallbackReport(Exception? error) =>
        $"""
         ThunderScreen diagnostic report
         ================================
         The collector did not finish: {(error is null ? "unknown error" : HResultFormatter.Describe(error))}
         App version: {AppInfo.InformationalVersion}
         See the log in %LocalAppData%\ThunderScreen\logs

         """;

    /// <summary>
    /// Writes the report where the user asked for it. If that location is not writable, falls back to
    /// Documents and then to the temp directory: the report is the only thing this mode produces.
    /// </summary>
    private static string? Write(string text, string? requestedPath)
    {
        List<string> candidates = [];
        if (!string.IsNullOrWhiteSpace(requestedPath))
        {
            candidates.Add(requestedPath);
        }

        DateTime now = DateTime.Now;
        candidates.Add(AppPaths.NewDiagnosticReportPath(now));
        // The temp candidate reuses the default file name with the same timestamp, so the two
        // fallback files share a name.
        candidates.Add(Path.Combine(Path.GetTempPath(), Path.GetFileName(AppPaths.NewDiagnosticReportPath(now))));

        foreach (string candidate in candidates)
        {
            try
            {
                string full = Path.GetFullPath(candidate);
                string? directory = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The report is written as UTF-8 with a byte order mark, so editors detect the
                // encoding of non-ASCII device names.
                File.WriteAllText(full, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                return full;
            }
            catch (Exception exception)
            {
                // A failure is logged and the next candidate is tried. The user-requested path
                // comes first in the list.
                Logger.Error(exception, "Could not write the diagnostic report to {Path} ({HResult})", candidate, HResultFormatter.Format(exception.HResult));
            }
        }

        return null;
    }

    private static void WriteConsole(bool attached, string message)
    {
        if (!attached)
        {
            return;
        }

        try
        {
            Console.WriteLine();
            Console.WriteLine(message);
        }
        catch (Exception)
        {
            // Console output is best effort: the process may have nowhere to write.
        }
    }
}
