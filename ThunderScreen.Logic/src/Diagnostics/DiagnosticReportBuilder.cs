/*
 * Builds a plain-text report in one buffer and keeps every issue line in a separate list. Section
 * records the current section name, and each later AddIssue tags its line with that name, so
 * issues must be added after the Section they belong to. Field and Line write formatted rows, and
 * every builder method returns the builder so calls can be chained. Build copies the text, appends
 * an issue summary and can pass the whole result through a sanitizer.
 */
using System.Globalization;
using System.Text;
using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Logic.Diagnostics;

/// <summary>Builds a plain-text diagnostic report with an issue summary.</summary>
public sealed class DiagnosticReportBuilder
{
    /// <summary>
    /// Keys are padded to this width so values line up in one column; the indent eats into the
    /// padding, so an indent of 1 pads the key to 26 after a 2-space prefix and the value still
    /// starts at the same column.
    /// </summary>
    private const int KeyWidth = 28;

    private readonly StringBuilder _text = new();
    private readonly List<string> _issues = new();
    /// <summary>
    /// Issues added before any Section call are tagged "General".
    /// </summary>
    private string _currentSection = "General";

    public int IssueCount => _issues.Count;

    public IReadOnlyList<string> Issues => _issues;

    public DiagnosticReportBuilder Title(string title)
    {
        _text.AppendLine(title);
        // The underline is at least 8 characters, so a 6-character title still gets 8 '=' signs.
        _text.AppendLine(new string('=', Math.Max(8, title.Length)));
        return this;
    }

    public DiagnosticReportBuilder Section(string name)
    {
        _currentSection = name;
        _text.AppendLine();
        _text.AppendLine("## " + name);
        return this;
    }

    public DiagnosticReportBuilder Field(string key, object? value, int indent = 0)
    {
        var prefix = new string(' ', indent * 2);
        // Invariant culture keeps numbers and dates the same on every locale; a null value is
        // written as "(null)".
        var rendered = value is null ? "(null)" : Convert.ToString(value, CultureInfo.InvariantCulture);
        // Math.Max keeps at least one padding character when the indent reaches the key width, and
        // PadRight never cuts, so a long key pushes its value right.
        _text.Append(prefix).Append((key + ":").PadRight(Math.Max(1, KeyWidth - prefix.Length))).Append(' ')
            .AppendLine(rendered);
        return this;
    }

    public DiagnosticReportBuilder Line(string text = "", int indent = 0)
    {
        _text.Append(new string(' ', indent * 2)).AppendLine(text);
        return this;
    }

    public DiagnosticReportBuilder AddIssue(string context, System.Exception exception, int indent = 0)
    {
        System.ArgumentNullException.ThrowIfNull(exception);
        // The issue message is the exception's type name and message, with the exception's own
        // HResult.
        return AddIssue(context, exception.HResult, exception.GetType().Name + ": " + exception.Message, indent);
    }

    public DiagnosticReportBuilder AddIssue(
        ThunderScreen.Logic.Devices.EnumerationIssue issue,
        int indent = 0)
    {
        System.ArgumentNullException.ThrowIfNull(issue);
        return AddIssue(issue.Context, issue.HResult, issue.Message, indent);
    }

    public DiagnosticReportBuilder AddIssue(string context, int hresult, string message, int indent = 0)
    {
        // The section is read now, not at Build time, and the message is flattened so each issue
        // stays one summary bullet.
        var line = $"[{_currentSection} / {context}] {HResultFormatter.Format(hresult)}: {OneLine(message)}";
        _issues.Add(line);
        // Only this inline copy is indented; the stored summary line is not.
        _text.Append(new string(' ', indent * 2)).Append("! ERROR ").AppendLine(line);
        return this;
    }

    public string Build(DiagnosticSanitizer? sanitizer = null)
    {
        // The extra 256 is only an initial capacity for the summary.
        var result = new StringBuilder(_text.Length + 256);
        result.Append(_text);
        result.AppendLine();
        result.AppendLine("## Issue summary");

        if (_issues.Count == 0)
        {
            result.AppendLine("No issues.");
        }
        else
        {
            result.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{_issues.Count} issue(s):"));
            foreach (var issue in _issues)
            {
                result.Append("- ").AppendLine(issue);
            }
        }

        // Build leaves _text and _issues untouched, so it can be called again after more content
        // is added.
        var text = result.ToString();
        // The sanitizer runs over the summary as well as the body.
        return sanitizer is null ? text : sanitizer.Sanitize(text);
    }

    /// <summary>
    /// CRLF is replaced first so it becomes one space rather than two; "a\r\nb " becomes "a b".
    /// </summary>
    private static string OneLine(string message)
        => message.Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Trim();
}
