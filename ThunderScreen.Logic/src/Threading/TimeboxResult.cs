namespace ThunderScreen.Logic.Threading;

/// <summary>
/// Result of an operation run by <see cref="Timebox"/>.
/// If it does not complete within the timebox, <see cref="Outcome"/> gives the reason and <see cref="Error"/>
/// may carry the exception involved.
/// </summary>
/// <typeparam name="T">Type of the value the operation returns when it completes in time.</typeparam>
public sealed record TimeboxResult<T>(TimeboxOutcome Outcome, T? Value, Exception? Error)
{
    /// <summary>
    /// <c>true</c> only when <see cref="Outcome"/> is <see cref="TimeboxOutcome.Completed"/>.
    /// </summary>
    public bool Succeeded => Outcome is TimeboxOutcome.Completed;
}
