using System.Globalization;
using System.Text.RegularExpressions;

namespace VelraTix.Core.Versioning;

/// <summary>
/// A release-candidate label such as 1.4.0-rc.2, ordered by its numeric part and then by its RC number.
/// </summary>
public sealed class RcVersion : IComparable<RcVersion>
{
    // MAJOR.MINOR[.BUILD[.REVISION]]-rc[.]N, optionally followed by +metadata, which is ignored.
    private static readonly Regex Pattern = new(@"^(\d+\.\d+(?:\.\d+){0,2})-rc\.?(\d+)(?:\+.*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly Version numeric;
    private readonly int candidate;

    private RcVersion(Version numeric, int candidate)
    {
        this.numeric = numeric;
        this.candidate = candidate;
    }

    /// <summary>
    /// Parses a release-candidate label; a plain version such as 1.3.0 does not parse.
    /// </summary>
    public static bool TryParse(string? text, out RcVersion? version)
    {
        version = null;
        var match = Pattern.Match(text?.Trim() ?? string.Empty);
        if (!match.Success
            || !Version.TryParse(match.Groups[1].Value, out var parsedNumeric)
            || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedCandidate))
        {
            return false;
        }

        version = new RcVersion(parsedNumeric, parsedCandidate);
        return true;
    }

    public int CompareTo(RcVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var byNumeric = numeric.CompareTo(other.numeric);
        return byNumeric != 0 ? byNumeric : candidate.CompareTo(other.candidate);
    }

    public override string ToString() => $"{numeric}-rc.{candidate}";
}
