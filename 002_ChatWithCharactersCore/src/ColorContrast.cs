using System.Globalization;

namespace ChatWithCharacters.Core;

/// <summary>WCAG 2 contrast between #RRGGBB colours.</summary>
public static class ColorContrast
{
    public static double Ratio(string hexA, string hexB)
    {
        double a = Luminance(hexA), b = Luminance(hexB);
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }

    /// <summary>
    /// Keeps the foreground when it already reaches 4.5:1; otherwise the near-black text of the light
    /// themes, then white, then black, the first that reaches it. One of white and black always does.
    /// </summary>
    public static string Readable(string foregroundHex, string backgroundHex)
        => new[] { foregroundHex, "#101216", "#FFFFFF" }
            .FirstOrDefault(candidate => Ratio(candidate, backgroundHex) >= 4.5) ?? "#000000";

    private static double Luminance(string hex)
    {
        int rgb = int.Parse(hex.AsSpan(1, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return .2126 * Channel(rgb >> 16) + .7152 * Channel(rgb >> 8) + .0722 * Channel(rgb);
        static double Channel(int value)
        {
            double c = (value & 0xFF) / 255.0;
            return c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
        }
    }
}
