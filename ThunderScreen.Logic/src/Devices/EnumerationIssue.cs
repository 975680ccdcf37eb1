using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Logic.Devices;

/// <summary>
/// A recorded failure during a device enumeration sweep. Enumeration being best-effort (see <see
/// cref="EnumerationResult{T}"/>) means a failure must still be surfaced somewhere rather than silently returning an
/// empty list that reads as "no devices connected" when in fact the enumerator faulted.
/// </summary>
public sealed record EnumerationIssue(string Context, int HResult, string Message)
{
    /// <summary>Captures the context label and exception details of a failed enumeration step.</summary>
    public static EnumerationIssue FromException(string context, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Stores the exception type name with the message, because the HResult alone often cannot
        // tell apart failures that share a generic code.
        return new EnumerationIssue(context, exception.HResult, $"{exception.GetType().Name}: {exception.Message}");
    }

    /// <summary>
    /// Formats as "[context] code: Type: message", for example a failed sweep labeled "audio" with
    /// its formatted HResult.
    /// </summary>
    public override string ToString() => $"[{Context}] {HResultFormatter.Format(HResult)}: {Message}";
}

/// <summary>
/// The outcome of enumerating one device class: whatever devices were found plus every recorded
/// <see cref="EnumerationIssue"/>. Returning both is deliberate — per-device detail problems are best-effort (a device
/// simply drops a field it cannot read), but a whole-sweep failure (the enumerator object itself unavailable) has
/// nothing to fall back on and belongs in <see cref="Issues"/> rather than being swallowed into an empty
/// <see cref="Items"/> list.
/// </summary>
public sealed record EnumerationResult<T>(IReadOnlyList<T> Items, IReadOnlyList<EnumerationIssue> Issues)
{
    /// <summary>An empty result with no issues — the result of a clean, nothing-connected sweep.</summary>
    public static EnumerationResult<T> Empty { get; } = new(Array.Empty<T>(), Array.Empty<EnumerationIssue>());

    /// <summary>A sweep that could not run at all.</summary>
    public static EnumerationResult<T> Failed(EnumerationIssue issue)
        => new(Array.Empty<T>(), [issue]);
}
