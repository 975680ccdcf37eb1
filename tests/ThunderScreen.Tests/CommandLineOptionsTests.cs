/*
 * Checks that --diag takes the next argument as its path unless that argument is itself a switch,
 * that switches match without regard to case or to a "-", "--" or "/" prefix, and that leftovers
 * stay in order.
 */
using ThunderScreen.Logic.App;

namespace ThunderScreen.Tests;

public class CommandLineOptionsTests
{
    [Fact]
    public void Parse_DiagWithPath_VerboseAndUnknownInOrder()
    {
        var options = CommandLineOptions.Parse(["extra1", "--diag", "report.txt", "-VERBOSE", "extra2"]);

        Assert.True(options.Diagnostic);
        Assert.Equal("report.txt", options.DiagnosticPath);
        Assert.True(options.Verbose);
        Assert.Equal(["extra1", "extra2"], options.Unknown);
    }

    [Theory]
    [InlineData("--verbose")]
    [InlineData("-verbose")]
    public void Parse_DiagFollowedBySwitch_HasNoPath(string verboseSwitch)
    {
        var options = CommandLineOptions.Parse(["--diag", verboseSwitch]);

        Assert.True(options.Diagnostic);
        Assert.Null(options.DiagnosticPath);
        Assert.True(options.Verbose);
    }

    [Fact]
    public void Parse_SlashDiagWithWindowsPath_TakesThePath()
    {
        // A drive-letter path is not mistaken for a switch.
        var options = CommandLineOptions.Parse(["/diag", @"C:\x"]);

        Assert.True(options.Diagnostic);
        Assert.Equal(@"C:\x", options.DiagnosticPath);
    }
}
