using System;
using System.Collections.Generic;

namespace ThunderScreen.Logic.App;

/// <summary>Parsing of the launch arguments.</summary>
public sealed record CommandLineOptions(
    bool Diagnostic,
    string? DiagnosticPath,
    bool Verbose,
    IReadOnlyList<string> Unknown)
{
    /// <summary>
    /// Switches match with "--", "-" or "/" in any case, and anything unrecognised is kept in order
    /// in Unknown.
    /// </summary>
    public static CommandLineOptions Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var diagnostic = false;
        string? diagnosticPath = null;
        var verbose = false;
        var unknown = new List<string>();

        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            if (IsSwitch(arg, "diag"))
            {
                diagnostic = true;
                // The diag switch takes the next argument as its path only if that argument is not
                // itself switch-like; otherwise the path stays null.
                if (index + 1 < args.Count && !LooksLikeSwitch(args[index + 1]))
                {
                    diagnosticPath = args[++index];
                }
            }
            else if (IsSwitch(arg, "verbose"))
            {
                verbose = true;
            }
            else
            {
                unknown.Add(arg);
            }
        }

        return new CommandLineOptions(diagnostic, diagnosticPath, verbose, unknown);
    }

    /// <summary>
    /// Any dash argument counts as a switch. A slash argument counts as a switch only when it has no
    /// backslash, colon or further slash, so a value such as "/tmp/x" or "C:\\log" is still taken as a
    /// path.
    /// </summary>
    private static bool LooksLikeSwitch(string arg) =>
        (arg.Length > 1 && arg[0] == '-') ||
        (arg.Length > 1 && arg[0] == '/' &&
         !arg.Contains('\\', StringComparison.Ordinal) &&
         !arg.Contains(':', StringComparison.Ordinal) &&
         arg.IndexOf('/', 1) < 0);

    private static bool IsSwitch(string arg, string name) =>
        arg.Equals("--" + name, StringComparison.OrdinalIgnoreCase) ||
        arg.Equals("-" + name, StringComparison.OrdinalIgnoreCase) ||
        arg.Equals("/" + name, StringComparison.OrdinalIgnoreCase);
}
