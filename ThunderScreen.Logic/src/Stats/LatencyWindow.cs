namespace ThunderScreen.Logic.Stats;

/// <summary>
/// Ventana deslizante de tamaño fijo sobre la que se calculan percentiles de latencia.
/// Una muestra se acumula sin asignaciones (buffer circular); la ordenación solo ocurre al
/// llamar a <see cref="Percentile"/>.
/// </summary>
public sealed class LatencyWindow
{
    private readonly long[] _samples;
    private long _count; // `_samples[_count % length]` es el próximo hueco libre.

    public LatencyWindow(int capacity = 256)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _samples = new long[capacity];
    }

    /// <summary>
    /// Añade una muestra de latencia, sobrescribiendo la más antigua cuando la ventana está llena.
    /// </summary>
    public void Add(long value)
    {
        var index = Interlocked.Read(in _count);
        _samples[index % _samples.Length] = value;
        // The counter only grows, so the modulo in Add and the Min in Percentile keep working
        // after wrap-around.
        Interlocked.Exchange(ref _count, index + 1);
    }

    /// <summary>
    /// Percentil <paramref name="percentile"/> (0..100) por rango ordenado sobre las muestras de la
    /// ventana. Devuelve 0 cuando no hay muestras.
    /// </summary>
    public long Percentile(double percentile)
    {
        // Until the window fills, only the first _count slots hold samples; afterwards all slots
        // are valid and their order no longer matters because the copy is sorted.
        var capacity = (int)Math.Min(Interlocked.Read(in _count), _samples.Length);
        if (capacity == 0)
        {
            return 0;
        }

        var snapshot = new long[capacity];
        Array.Copy(_samples, snapshot, capacity);
        Array.Sort(snapshot);

        // Nearest-rank method: with 4 samples, p95 gives ceil(3.8)-1 = 3, the largest; p0 gives
        // -1, clamped to index 0.
        var rank = (int)Math.Ceiling(Math.Clamp(percentile, 0.0, 100.0) / 100.0 * capacity) - 1;
        return snapshot[Math.Clamp(rank, 0, capacity - 1)];
    }

    /// <summary>Limpia la ventana para que los percentiles reflejen solo muestras nuevas.</summary>
    public void Clear() => Interlocked.Exchange(ref _count, 0);
}
