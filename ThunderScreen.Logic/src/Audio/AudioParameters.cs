namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Current playback parameters. The UI thread writes,
/// the audio thread reads.
///
/// Every value is read and written with Volatile.Read/Write so that changes made on one thread
/// become visible on the other. Values are clamped to their ranges on the writing side.
/// </summary>
public sealed class AudioParameters
{
    /// <summary>
    /// Volume and the other floats are only ever stored clamped, so the audio thread never needs to
    /// clamp them again.
    /// </summary>
    float _volume = 0.8f;      // [0, 1],   default 0.8
    /// <summary>
    /// Bools are stored as int so Volatile.Read and Volatile.Write can be used on them.
    /// </summary>
    int _muted;
    /// <summary>
    /// Holds the AudioBufferProfile value in milliseconds; the enum is cast straight to and from
    /// this int.
    /// </summary>
    int _bufferMs = (int)AudioBufferProfile.Normal;
    // A/V offset — positive values are added to the target buffer (delays the audio to align the sound with the image).
    int _avOffsetMs;
    float _gainDb;             // [0, 12]
    float _balance;            // [-1, 1],  0 = center
    int _mono;

    public float Volume
    {
        get => Volatile.Read(ref _volume);
        set => Volatile.Write(ref _volume, Math.Clamp(value, 0f, 1f));
    }

    public bool Muted { get => Volatile.Read(ref _muted) != 0; set => Volatile.Write(ref _muted, value ? 1 : 0); }

    public float GainDb
    {
        get => Volatile.Read(ref _gainDb);
        set => Volatile.Write(ref _gainDb, Math.Clamp(value, 0f, 12f));
    }

    public float Balance
    {
        get => Volatile.Read(ref _balance);
        set => Volatile.Write(ref _balance, Math.Clamp(value, -1f, 1f));
    }

    public bool Mono { get => Volatile.Read(ref _mono) != 0; set => Volatile.Write(ref _mono, value ? 1 : 0); }

    public AudioBufferProfile BufferProfile
    {
        // The cast assumes every AudioBufferProfile value equals its buffer length in
        // milliseconds.
        get => (AudioBufferProfile)Volatile.Read(ref _bufferMs);
        set => Volatile.Write(ref _bufferMs, (int)value);
    }

    public int AvOffsetMs
    {
        get => Volatile.Read(ref _avOffsetMs);
        // Offsets are kept within ±300 ms.
        set => Volatile.Write(ref _avOffsetMs, int.Clamp(value, -300, 300));
    }

    /// <summary>
    /// Only positive offsets add delay; a negative offset never shrinks the buffer below the
    /// profile. For example, profile 20 with offset 30 gives 50 ms, and with offset -30 it gives 20
    /// ms.
    /// </summary>
    public double TargetBufferMs => (int)BufferProfile + Math.Max(0, AvOffsetMs);

    /// <summary>
    /// The gain the ramp heads for: the volume mapped to gain, or zero when muted.
    /// </summary>
    public float TargetGain => Muted ? 0f : GainRamp.VolumeToGain(Volume);
}
