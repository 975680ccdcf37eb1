using Serilog;
using Serilog.Events;
using ThunderScreen.Logic.Errors;

namespace ThunderScreen.App.Logging;

/// <summary>
/// Logs exceptions that no caller caught, from any thread; WPF's dispatcher exceptions are hooked
/// separately in <see cref="App"/>, where they can be marked handled.
/// </summary>
internal static class GlobalExceptionHandlers
{
    private static readonly ILogger Logger = Log.ForContext(typeof(GlobalExceptionHandlers));

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogUnhandled("AppDomain", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()), e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) => LogUnhandled("TaskScheduler", e.Exception, isTerminating: false);
    }

    /// <summary>
    /// A terminating exception flushes the log here, because a crash on another thread never
    /// reaches the finally block in <see cref="Program.Main"/>.
    /// </summary>
    public static void LogUnhandled(string source, Exception exception, bool isTerminating)
    {
        Logger.Write(isTerminating ? LogEventLevel.Fatal : LogEventLevel.Error, exception,
            "Unhandled exception from {Source} ({HResult}, terminating={Terminating})",
            source, HResultFormatter.Format(exception.HResult), isTerminating);
        if (isTerminating)
        {
            Log.CloseAndFlush();
        }
    }
}
