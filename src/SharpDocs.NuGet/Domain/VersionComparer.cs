#nullable enable
using System.Globalization;

namespace SharpDocs.NuGet.Domain;

/// <summary>
/// Orders version strings as NuGet does (SemVer 2.0): numeric parts by value, a pre-release
/// before its release, pre-release labels part by part, build metadata ignored.
/// </summary>
public sealed class VersionComparer : IComparer<string>
{
    public static readonly VersionComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        var (xNumbers, xLabels) = Split(x ?? "");
        var (yNumbers, yLabels) = Split(y ?? "");
        for (int i = 0; i < Math.Max(xNumbers.Length, yNumbers.Length); i++)
        {
            int c = ComparePart(i < xNumbers.Length ? xNumbers[i] : "0", i < yNumbers.Length ? yNumbers[i] : "0");
            if (c != 0) return c;
        }
        if (xLabels.Length == 0 || yLabels.Length == 0) return (xLabels.Length == 0).CompareTo(yLabels.Length == 0);
        for (int i = 0; i < Math.Min(xLabels.Length, yLabels.Length); i++)
        {
            int c = ComparePart(xLabels[i], yLabels[i]);
            if (c != 0) return c;
        }
        return xLabels.Length.CompareTo(yLabels.Length);
    }

    private static (string[] Numbers, string[] Labels) Split(string version)
    {
        var parts = version.Split('+')[0].Split('-', 2);
        return (parts[0].Split('.'), parts.Length > 1 ? parts[1].Split('.') : []);
    }

    // Numeric parts compare by value and sort before text parts; text compares ignoring case.
    private static int ComparePart(string a, string b)
    {
        bool aNumber = long.TryParse(a, NumberStyles.None, null, out var an);
        bool bNumber = long.TryParse(b, NumberStyles.None, null, out var bn);
        if (aNumber && bNumber) return an.CompareTo(bn);
        if (aNumber != bNumber) return aNumber ? -1 : 1;
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
