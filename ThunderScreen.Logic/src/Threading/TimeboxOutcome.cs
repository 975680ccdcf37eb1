/*
 * Names three outcomes, with Completed as the zero default value.
 */
namespace ThunderScreen.Logic.Threading;

public enum TimeboxOutcome
{
    Completed,
    Faulted,
    TimedOut
}
