/*
 * A context-menu entry with optional nested child entries, plus one shared separator instance.
 */
using System.Collections.Generic;

namespace ThunderScreen.Core.Video;

public sealed record ContextMenuItem(
    int Id,
    string Text)
{
    /// <summary>
    /// A single shared instance with Id 0 and empty text, marked only by IsSeparator.
    /// </summary>
    public static ContextMenuItem Separator { get; } = new(0, string.Empty) { IsSeparator = true };
    public bool Checked { get; init; }
    public bool Enabled { get; init; } = true;
    public bool IsSeparator { get; init; }
    public IReadOnlyList<ContextMenuItem>? Children { get; init; }
}
