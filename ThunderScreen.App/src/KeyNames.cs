/*
 * Maps WPF keys to short labels for display, with Spanish names for navigation and editing keys.
 */
using System.Globalization;
using System.Windows.Input;

namespace ThunderScreen.App;

/// <summary>The human name of a key.</summary>
internal static class KeyNames
{
    /// <summary>
    /// Digits come from the offset to the first key of each range: D7 gives "7" and NumPad7 gives
    /// "Num 7". Keys without their own arm fall back to the enum name, so F5 gives "F5".
    /// </summary>
    public static string For(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture),
        >= Key.NumPad0 and <= Key.NumPad9 => "Num " + ((int)key - (int)Key.NumPad0),
        Key.Home => "Inicio",
        Key.End => "Fin",
        Key.PageUp => "RePág",
        Key.PageDown => "AvPág",
        Key.Insert => "Insert",
        Key.Delete => "Supr",
        Key.Space => "Espacio",
        Key.Return => "Enter",
        Key.Back => "Retroceso",
        Key.Pause => "Pausa",
        Key.PrintScreen => "ImprPant",
        _ => key.ToString(),
    };
}
