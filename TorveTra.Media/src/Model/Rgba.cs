using System.Globalization;

namespace TorveTra.Model;

/// <summary>A colour, each channel 0 to 1.</summary>
public record struct Rgba(double Red, double Green, double Blue, double Alpha = 1)
{
    public static Rgba White => new(1, 1, 1);

    public readonly Rgba WithAlpha(double alpha) => this with { Alpha = alpha };

    /// <summary>"#RRGGBB"; the alpha is left out.</summary>
    public readonly string Hex => $"#{Byte(Red):X2}{Byte(Green):X2}{Byte(Blue):X2}";

    /// <summary>Reads "#RRGGBB" or "#RRGGBBAA", with or without the '#'.</summary>
    public static Rgba FromHex(string hex)
    {
        string digits = hex.Trim().TrimStart('#');
        if (digits.Length is not (6 or 8) || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            throw new FormatException($"'{hex}' is not a colour.");
        if (digits.Length == 6) value = value << 8 | 0xFF;
        return new((value >> 24 & 0xFF) / 255.0, (value >> 16 & 0xFF) / 255.0, (value >> 8 & 0xFF) / 255.0, (value & 0xFF) / 255.0);
    }

    static int Byte(double channel) => (int)Math.Round(Math.Clamp(channel, 0, 1) * 255);
}
