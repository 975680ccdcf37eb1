/*
 * Parses the command line, configures logging and global exception handlers, logs startup details,
 * then runs either diagnostic mode or the WPF application and returns its exit code. The log is
 * flushed on every exit path. UiText looks up display strings in the running application's
 * resources and falls back to the key itself.
 */
using System.Globalization;
using System.Windows;
using ThunderScreen.App.Diagnostics;
using ThunderScreen.App.Logging;
using ThunderScreen.Logic.App;
using Log = Serilog.Log;

namespace ThunderScreen.App;

/// <summary>Process entry point: command line, mode selection, logging and crash setup.</summary>
public static class Program
{
    // STAThread is required: WPF assumes a single-threaded apartment.
    [STAThread]
    public static int Main(string[] args)
    {
        CommandLineOptions options;
        try
        {
            options = CommandLineOptions.Parse(args);
        }
        catch (Exception)
        {
            // A parse failure does not stop startup: it falls back to options built from false,
            // null and empty values, so there is no diagnostic path and no unknown arguments.
            options = new CommandLineOptions(false, null, false, Array.Empty<string>());
        }

        // Configured first so that the startup messages below go through it.
        LogSetup.Configure(options.Verbose);
        GlobalExceptionHandlers.Install();

        Log.Information(
            "ThunderScreen {Version} starting (diag={Diag}, verbose={Verbose}, 64-bit={Is64}, OS={OS})",
            AppInfo.InformationalVersion,
            options.Diagnostic,
            options.Verbose,
            Environment.Is64BitProcess,
            Environment.OSVersion.VersionString);
        Log.Information("Process {Pid}, command line: {CommandLine}", Environment.ProcessId, Environment.CommandLine);
        if (options.Unknown.Count > 0)
        {
            Log.Warning("Ignoring unknown command line arguments: {Args}", options.Unknown);
        }

        try
        {
            if (options.Diagnostic)
            {
                return DiagnosticMode.Run(options.DiagnosticPath);
            }

            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
        catch (Exception ex)
        {
            // Any exception escaping the app or diagnostic run is logged as terminating, and the
            // process exits with code 1.
            GlobalExceptionHandlers.LogUnhandled("Main", ex, isTerminating: true);
            return 1;
        }
        finally
        {
            // Runs after every return path, including diagnostic mode, so buffered log entries are
            // written before exit.
            Log.CloseAndFlush();
        }
    }
}

/// <summary>Resolves UI strings from the XAML resource dictionaries.</summary>
internal static class UiText
{
    /// <summary>
    /// Returns the key unchanged when there is no current Application or the resource is missing or
    /// not a string.
    /// </summary>
    public static string Get(string key)
        => Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>
    /// If the key resolves to "Error {0}" and args is 5, the result is "Error 5".
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
