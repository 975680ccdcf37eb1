/*
 * A frame rate kept as an unreduced fraction. Comparison and equality cross-multiply in 64 bits,
 * so 30/1 equals 60/2. Every invalid rate equals every other invalid rate and sorts below any
 * valid one. Hashing reduces by the GCD so that equal values hash alike.
 */
using System.Globalization;

namespace ThunderScreen.Logic.Video;

/// <summary>
/// Frame rate as a fraction (numerator / denominator). An immutable value, comparable
/// and testable without hardware.
/// </summary>
public readonly struct FrameRate : IEquatable<FrameRate>, IComparable<FrameRate>
{
    public FrameRate(uint numerator, uint denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    public uint Numerator { get; }

    public uint Denominator { get; }

    /// <summary>
    /// A zero numerator also makes the rate invalid, so 0/1 counts as invalid, not as zero fps.
    /// </summary>
    public bool IsValid => Numerator > 0 && Denominator != 0;

    public double ToDouble() => IsValid ? (double)Numerator / Denominator : 0.0;

    public static FrameRate FromInteger(uint fps) => new(fps, 1);

    public int CompareTo(FrameRate other)
    {
        if (!IsValid || !other.IsValid)
        {
            // false sorts before true, so an invalid rate ranks below a valid one, and two invalid
            // rates compare as 0.
            return IsValid.CompareTo(other.IsValid);
        }

        // Each uint product fits in a ulong, so this cannot overflow. For 30/1 against 60/2, both
        // sides are 60, which gives 0.
        var left = (ulong)Numerator * other.Denominator;
        var right = (ulong)other.Numerator * Denominator;
        return left.CompareTo(right);
    }

    // Produces canonical equality for encoded fractions such as 15/2 and 30/4.
    public bool Equals(FrameRate other)
    {
        if (!IsValid || !other.IsValid)
        {
            return !IsValid && !other.IsValid;
        }

        return (ulong)Numerator * other.Denominator == (ulong)other.Numerator * Denominator;
    }

    public override bool Equals(object? obj) => obj is FrameRate other && Equals(other);

    public override int GetHashCode()
    {
        if (!IsValid)
        {
            return 0;
        }

        // For example, 30/4 has a GCD of 2 and reduces to 15/2, the same hash input as 15/2.
        var divisor = Gcd(Numerator, Denominator);
        return HashCode.Combine(Numerator / divisor, Denominator / divisor);
    }

    public override string ToString()
    {
        return ToDisplayString(CultureInfo.InvariantCulture);
    }

    public string ToDisplayString(IFormatProvider formatProvider)
    {
        // For example, 30000/1001 is about 29.97002 and shows as "29.97", while 30/1 shows as
        // "30".
        var value = Math.Round(ToDouble(), 2, MidpointRounding.AwayFromZero);
        return value.ToString("0.##", formatProvider);
    }

    public static bool operator ==(FrameRate left, FrameRate right) => left.Equals(right);

    public static bool operator !=(FrameRate left, FrameRate right) => !left.Equals(right);

    public static bool operator <(FrameRate left, FrameRate right) => left.CompareTo(right) < 0;

    public static bool operator >(FrameRate left, FrameRate right) => left.CompareTo(right) > 0;

    public static bool operator <=(FrameRate left, FrameRate right) => left.CompareTo(right) <= 0;

    public static bool operator >=(FrameRate left, FrameRate right) => left.CompareTo(right) >= 0;

    static uint Gcd(uint left, uint right)
    {
        while (right != 0)
        {
            (left, right) = (right, left % right);
        }

        // Returns 1 when both inputs are zero, so the caller never divides by zero.
        return left == 0 ? 1 : left;
    }
}
