using System.Globalization;

namespace Whisperpad.Core;

/// <summary>Numbers as the pages show them.</summary>
public static class Format
{
    private static readonly string[] _units = ["KB", "MB", "GB", "TB"];

    /// <summary>
    /// Decimal units, as download sites and Explorer's size column round them: 512 gives
    /// "512 bytes", 93 939 gives "93.9 KB", 652 184 281 gives "652 MB". One decimal is shown
    /// below 100 of a unit, none above.
    /// </summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1000) return $"{bytes} bytes";
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1000;
            unit++;
        } while (value >= 999.5 && unit < _units.Length - 1);
        return value.ToString(value < 99.95 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + _units[unit];
    }
}
