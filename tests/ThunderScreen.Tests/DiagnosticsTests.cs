/*
 * Exercises the diagnostics text path. DiagnosticSanitizer swaps the user name, profile folder and
 * machine name for %USER% and %COMPUTER%. DiagnosticReportBuilder collects a title, sections,
 * aligned fields and issues, runs the finished text through a sanitizer, and always ends with an
 * issue summary. Every input is built in the test, so the results do not depend on the account or
 * machine running them.
 */
using System.Runtime.InteropServices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Diagnostics;

namespace ThunderScreen.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void Sanitizer_ScrubsUserNameProfilePathAndMachineName()
    {
        // The profile folder name differs from the user name, so both are checked. The profile
        // folder is replaced under Users on any drive letter. The user name is replaced as a whole
        // word, ignoring case, in paths and in text. A longer name that starts with it
        // ("annabel"), and another user's folder, stay as they are.
        var sanitizer = new DiagnosticSanitizer("ann", @"C:\Users\annle_000\", "STUDIO-PC");
        const string text = """
            Log: C:\Users\annle_000\AppData\Local\ThunderScreen\logs
            Other: C:\Users\anna\Desktop, /home/ann/x, D:\Users\annle_000\y
            Machine studio-pc, user ANN, roster: annabel
            """;

        var clean = sanitizer.Sanitize(text);

        Assert.Equal("""
            Log: C:\Users\%USER%\AppData\Local\ThunderScreen\logs
            Other: C:\Users\anna\Desktop, /home/%USER%/x, D:\Users\%USER%\y
            Machine %COMPUTER%, user %USER%, roster: annabel
            """, clean);
    }

    [Fact]
    public void Sanitizer_ShortNamesAreReplacedOnlyInProfilePaths()
    {
        // With a two-letter user name and machine name, a bare "jo" and "PC" in text are kept, and
        // only the name inside a Users path is replaced. A null profile path is accepted.
        var sanitizer = new DiagnosticSanitizer("jo", null, "PC");

        Assert.Equal(@"PC jo C:\Users\%USER%\x", sanitizer.Sanitize(@"PC jo C:\Users\jo\x"));
    }

    [Fact]
    public void ReportBuilder_RendersSectionsFieldsAndAnIssueSummary()
    {
        // Field pads its label so values line up in one column, and each indent level adds two
        // spaces. An EnumerationIssue prints as "! ERROR [section / context] hex (name): message",
        // with its CRLF folded into a space. An exception issue prints "TypeName: message". Build
        // sanitizes the whole text, so the machine field becomes %COMPUTER%. The summary repeats
        // each issue after "- " and gives the count.
        var report = new DiagnosticReportBuilder()
            .Title("ThunderScreen")
            .Section("Video")
            .Field("Machine", "STUDIO-PC")
            .Field("Devices", 2, indent: 1)
            .AddIssue(new EnumerationIssue("formats of 'Cam'", unchecked((int)0x80070005), "denied\r\nby policy"))
            .Section("Audio")
            .AddIssue("render", new COMException("gone", unchecked((int)0x88890004)), indent: 1)
            .Build(new DiagnosticSanitizer(null, null, "STUDIO-PC"));

        Assert.Equal("""
            ThunderScreen
            =============

            ## Video
            Machine:                     %COMPUTER%
              Devices:                   2
            ! ERROR [Video / formats of 'Cam'] 0x80070005 (E_ACCESSDENIED): denied by policy

            ## Audio
              ! ERROR [Audio / render] 0x88890004 (AUDCLNT_E_DEVICE_INVALIDATED): COMException: gone

            ## Issue summary
            2 issue(s):
            - [Video / formats of 'Cam'] 0x80070005 (E_ACCESSDENIED): denied by policy
            - [Audio / render] 0x88890004 (AUDCLNT_E_DEVICE_INVALIDATED): COMException: gone

            """.ReplaceLineEndings(), report);
        // An empty builder still writes the summary heading, followed by "No issues.".
        Assert.EndsWith("## Issue summary" + Environment.NewLine + "No issues." + Environment.NewLine, new DiagnosticReportBuilder().Build());
    }
}
