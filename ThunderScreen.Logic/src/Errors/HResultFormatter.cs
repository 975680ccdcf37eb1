using System.Globalization;

namespace ThunderScreen.Logic.Errors;

/// <summary>
/// Formats HRESULTs for logs as <c>0xXXXXXXXX</c> plus a symbolic name when one is known.
/// </summary>
public static class HResultFormatter
{
    /// <summary>Formats an HRESULT, adding the symbolic name in parentheses when known.</summary>
    /// <param name="hresult">The HRESULT to format.</param>
    public static string Format(int hresult)
    {
        // The hex form is always present, and the symbolic name is added only when HResults knows
        // one.
        var hex = ToHex(hresult);
        return HResults.GetName(hresult) is { } name ? $"{hex} ({name})" : hex;
    }

    /// <summary>Formats an HRESULT as <c>0xXXXXXXXX</c>, always eight digits with leading zeros.</summary>
    /// <param name="hresult">The HRESULT to format.</param>
    public static string ToHex(int hresult)
    {
        // 32-bit width regardless of sign, so negative failure codes do not grow a leading
        // ffffffff through integer width alone.
        return "0x" + unchecked((uint)hresult).ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>Formats an exception as <c>0xXXXXXXXX TypeName: message</c>.</summary>
    /// <param name="exception">The exception to describe.</param>
    public static string Describe(Exception exception)
    {
        // A null exception throws rather than producing a partial line.
        ArgumentNullException.ThrowIfNull(exception);
        // The formatted HResult comes first, so failures line up in the log by their code.
        return $"{Format(exception.HResult)} {exception.GetType().Name}: {exception.Message}";
    }
}
