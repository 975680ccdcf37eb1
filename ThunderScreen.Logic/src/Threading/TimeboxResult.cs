namespace ThunderScreen.Logic.Threading;

/// <summary>
/// Resultado de una operación ejecutada por <see cref="DeadlineExecutor"/>.
/// Si no se completa dentro del timebox, <see cref="Outcome"/> indica el motivo y <see cref="Error"/>
/// puede llevar la excepción asociada.
/// </summary>
/// <typeparam name="T">Tipo del valor devuelto por la operación cuando se completa a tiempo.</typeparam>
public sealed record TimeboxResult<T>(TimeboxOutcome Outcome, T? Value, Exception? Error)
{
    /// <summary>
    /// Marca <c>true</c> únicamente cuando <see cref="Outcome"/> es <see cref="TimeboxOutcome.Completed"/>.
    /// </summary>
    public bool Succeeded => Outcome is TimeboxOutcome.Completed;
}
