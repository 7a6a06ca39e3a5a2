// ManifestSource — pure resolver for the updater's -manifest parameter
//
// Security boundary: a pointer may only be re-pointed to a canary manifest it
// declares itself, and never an unrelated manifest.
using Newtonsoft.Json.Linq;
using VelraTix.Core.Updates;

namespace AutoUpdater;

static class ManifestSource
{
    /// <summary>
    /// Removes the first "-manifest" (any case) and its value from args. When the switch is last or
    /// its value is blank, only the switch is dropped and no override is returned.
    /// </summary>
    internal static (string? Value, string[] Remaining) ExtractSwitch(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, "-manifest", StringComparison.OrdinalIgnoreCase));
        if (i < 0) return (null, args);
        if (i == args.Length - 1 || string.IsNullOrWhiteSpace(args[i + 1])) return (null, args.Where((_, j) => j != i).ToArray());
        var value = args[i + 1].Trim();
        var rest = args.Where((_, j) => j != i && j != i + 1).ToArray();
        return (value, rest);
    }

    internal static (string Uri, bool Overrode, string Detail) Resolve(string pointerUrl, string? manifestOverride)
    {
        if (manifestOverride is null) return (pointerUrl, false, "pointer");
        // The acceptance decision belongs entirely to CanaryManifest. Refusal falls back to the
        // pointer, so an override can only narrow to the pointer's own canary.
        if (CanaryManifest.IsAcceptableOverride(manifestOverride, pointerUrl))
            return (manifestOverride, true, "manifest override accepted");
        return (pointerUrl, false, "manifest override refused: not the pointer's own canary manifest");
    }

    /// <summary>
    /// A manifest's top-level scalar properties, stringified for the
    /// submission identity and diagnostics. Non-scalar and null-valued
    /// properties are skipped.
    /// </summary>
    internal static Dictionary<string, string> Values(string content)
    {
        var values = new Dictionary<string, string>();
        var document = JObject.Parse(content);
        foreach (var property in document.Properties())
        {
            // JValue also covers explicit JSON null, so both the token type and the boxed value
            // are checked.
            if (property.Value is not JValue scalar || scalar.Type == JTokenType.Null || scalar.Value is null) continue;
            // Booleans are spelled lowercase to match JSON rather than bool.ToString's "True".
            // Other values use invariant culture, so 1.5 stays "1.5".
            values[property.Name] = scalar.Type == JTokenType.Boolean
                ? ((bool)scalar.Value ? "true" : "false")
                : Convert.ToString(scalar.Value, System.Globalization.CultureInfo.InvariantCulture)!;
        }
        return values;
    }
}
