namespace ThunderScreen.Logic.Threading;

/// <summary>
/// A single-producer/single-consumer mailbox that recycles three frame payloads. The producer
/// always writes the mailbox it currently owns, then atomically publishes it;
/// if the slot still holds content, that older payload is discarded. The slot's previous
/// item becomes the producer's next mailbox. No endpoint blocks on queue admission or capacity.
/// </summary>
/// <remarks>Three items are allocated before any item is exposed: one owned by the producer, one parked in the slot, and one owned by the consumer.</remarks>
public sealed class LatestWinsMailbox<T> : IDisposable
    where T : class, IMailboxItem
{
    private readonly AutoResetEvent _publishedEvent = new(false);
    private readonly Action<T> _clear;
    private T _producerItem;
    private T _slot;
    private T _consumerItem;

    private long _published;

    private long _dropped;

    private long _taken;

    public LatestWinsMailbox(Func<T> factory, Action<T> clear)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _clear = clear ?? throw new ArgumentNullException(nameof(clear));
        _producerItem = factory();
        _slot = factory();
        _consumerItem = factory();
    }

    /// <summary>Signals the consuming worker that a new payload has been published.</summary>
    public WaitHandle PublishedEvent
    {
        get => _publishedEvent;
    }

    public long PublishedCount
    {
        get => Interlocked.Read(ref _published);
    }
    public long DroppedCount
    {
        get => Interlocked.Read(ref _dropped);
    }
    public long TakenCount
    {
        get => Interlocked.Read(ref _taken);
    }

    /// <summary>
    /// Exposes the producer's current mailbox for in-place initialization.
    /// Must be called only before <see cref="Publish"/> transfers ownership.
    /// </summary>
    public T ProducerItem
    {
        get => _producerItem;
    }

    /// <summary>Publishes the producer's initialized mailbox and makes the slot's older item the next producer mailbox.</summary>
    public void Publish()
    {
        // Swapping whole references means the consumer never sees a half-written payload; the
        // producer must finish writing before calling this.
        T previous = Interlocked.Exchange(ref _slot, _producerItem);
        // Content still in the old slot means the consumer never took it, so it is counted as
        // dropped and cleared before reuse.
        if (previous.HasContent)
        {
            _clear(previous);
            Interlocked.Increment(ref _dropped);
        }

        // The returned item is now owned solely by the producer, keeping exactly three items in
        // circulation.
        _producerItem = previous;

        Interlocked.Increment(ref _published);
        // Auto-reset: several publishes before a wait yield one wake-up, so the consumer should
        // take once per signal.
        _publishedEvent.Set();
    }

    /// <summary>Atomically transfers the latest published mailbox to the consumer, or returns null if nothing was published.</summary>
    public T? TryTake()
    {
        // The consumer's previous item is parked in the slot in exchange; the caller should have
        // released it first, or its content is later counted as dropped.
        T taken = Interlocked.Exchange(ref _slot, _consumerItem);
        _consumerItem = taken;
        // An empty item still stays with the consumer, so the three-way ownership holds even when
        // nothing was published.
        if (!taken.HasContent)
        {
            return null;
        }

        Interlocked.Increment(ref _taken);
        return taken;
    }

    /// <summary>Clears a taken mailbox's content, if it holds any.</summary>
    public void Release(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.HasContent)
        {
            _clear(item);
        }
    }

    /// <summary>Clears every mailbox that still holds content.</summary>
    /// <remarks>The caller must have stopped both endpoint threads first.</remarks>
    public void Drain()
    {
        // Reads the fields without synchronisation, which is why both endpoints must be stopped.
        T[] items =
        [
            _producerItem,
            _slot,
            _consumerItem,
        ];
        foreach (T item in items)
        {
            if (!item.HasContent)
            {
                continue;
            }

            _clear(item);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _publishedEvent.Dispose();
    }
}
