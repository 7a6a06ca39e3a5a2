using VelraTix.Core.Versioning;

namespace AutoUpdater;

internal readonly record struct UpdateCheck(bool ShouldUpdate, string Reason);

/// <summary>
/// Pure, side-effect-free decision logic for whether AutoUpdater should download/install a new ZIP.
///
/// Priority order:
///   1. QA request — caller passed --qa, always update (explicit tester intent).
///   2. RC-aware semver compare if BOTH informational strings parse as RC versions.
///   3. Plain numeric compare when both numeric versions are known.
///   4. No usable information on either side → refuse to guess.
/// </summary>
internal static class UpdateDecision
{
    public static UpdateCheck Evaluate(
        string? installedInformational,
        string? availableInformational,
        Version? installedNumeric,
        Version? availableNumeric,
        bool qaRequest)
    {
        if (qaRequest)
            return new UpdateCheck(true, "QA mode — update forced");

        // The RC comparison runs only when both labels parse; if either fails, the numeric
        // comparison below decides instead, so a mix of RC and plain labels falls through to it.
        if (RcVersion.TryParse(availableInformational, out var available) &&
            RcVersion.TryParse(installedInformational, out var installed) &&
            available is not null && installed is not null)
        {
            // Only strictly newer updates; an equal or older available release gives no update, so
            // reinstalling or downgrading needs the QA flag.
            var newer = available.CompareTo(installed) > 0;
            return new UpdateCheck(newer, $"RC-aware — installed {installed}, available {available} => {(newer ? "update" : "no update")}");
        }

        if (availableNumeric is not null && installedNumeric is not null)
        {
            var newer = availableNumeric > installedNumeric;
            return new UpdateCheck(newer, $"Numeric — installed {installedNumeric}, available {availableNumeric} => {(newer ? "update" : "no update")}");
        }

        // Reached when either numeric version is null and the labels did not both parse.
        return new UpdateCheck(false, "Insufficient version information — no update");
    }
}
