/*
 * Replaces a user's profile path, user name and computer name in free text with fixed
 * placeholders. The constructor turns whichever inputs are given into an ordered list of
 * case-insensitive regex rules, and Sanitize runs them in that order, each on the output of the
 * one before.
 */
using System.Text.RegularExpressions;

namespace ThunderScreen.Logic.Diagnostics;

/// <summary>Replaces the current Windows username and computer name in diagnostic text.</summary>
public sealed class DiagnosticSanitizer
{
    public const string UserPlaceholder = "%USER%";
    public const string ComputerPlaceholder = "%COMPUTER%";
    /// <summary>
    /// Names shorter than this get no whole-word rule; they are replaced only as a path segment
    /// after a users folder.
    /// </summary>
    public const int MinimumWordLength = 3;

    private readonly List<(Regex Pattern, MatchEvaluator Replacement)> _rules = new();

    public DiagnosticSanitizer(string? userName, string? userProfilePath, string? machineName)
    {
        // Rules run in this order: profile path, user name, then machine name, so a computer named
        // like the account cannot hide the profile path and user name from their own rules.
        if (!string.IsNullOrWhiteSpace(userProfilePath))
        {
            // Trailing separators are trimmed first: "C:\Users\x1\" becomes "C:\Users\x1", the
            // last separator is at index 8, parentLength is 9 and the folder name is "x1".
            var trimmedProfilePath = userProfilePath.TrimEnd('\\', '/');
            var separatorIndex = trimmedProfilePath.LastIndexOfAny(['\\', '/']);
            // A path with no parent part or no final segment adds no profile rules.
            if (separatorIndex > 0 && separatorIndex < trimmedProfilePath.Length - 1)
            {
                var parentLength = separatorIndex + 1;
                var displayedUserName = trimmedProfilePath[parentLength..];
                // The lookahead stops "C:\Users\x1" from matching inside "C:\Users\x12"; the
                // parent part is copied from the match, so its original casing is kept.
                AddRule(Regex.Escape(trimmedProfilePath) + @"(?![\w])",
                    match => match.Value[..parentLength] + UserPlaceholder);
                // The profile folder name can differ from the account name, so each one gets its
                // own segment rule.
                AddPathSegmentRule(displayedUserName);
            }
        }

        if (!string.IsNullOrWhiteSpace(userName))
        {
            // A segment rule is added whatever the name's length, because it only matches directly
            // after a users folder.
            AddPathSegmentRule(userName);
            if (userName.Length >= MinimumWordLength)
            {
                AddRule(WholeWord(userName), _ => UserPlaceholder);
            }
        }

        if (!string.IsNullOrWhiteSpace(machineName) && machineName.Length >= MinimumWordLength)
        {
            AddRule(WholeWord(machineName), _ => ComputerPlaceholder);
        }
    }

    public string Sanitize(string text)
    {
        System.ArgumentNullException.ThrowIfNull(text);

        foreach (var (pattern, replacement) in _rules)
        {
            text = pattern.Replace(text, replacement);
        }

        return text;
    }

    private static string WholeWord(string word)
        => @"(?<![\w])" + Regex.Escape(word) + @"(?![\w])";

    /// <summary>
    /// Matches the segment only when a slash or backslash and Users, home or Documents and Settings
    /// come just before it, and a separator, a line end or a non-word character comes after it;
    /// "/home/x1/docs" becomes "/home/%USER%/docs".
    /// </summary>
    private void AddPathSegmentRule(string segment)
    {
        AddRule(
            @"(?<=[\\/](?:Users|home|Documents and Settings)[\\/])" +
            Regex.Escape(segment) + @"(?=[\\/]|$|[^\w])",
            _ => UserPlaceholder);
    }

    private void AddRule(string pattern, MatchEvaluator replacement)
    {
        // Multiline lets the $ in segment rules match at each line end, not only at the end of the
        // text.
        _rules.Add((new Regex(
            pattern,
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant),
            replacement));
    }
}
