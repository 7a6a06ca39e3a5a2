namespace VelraTix.Core.Updates;

/// <summary>
/// The canary manifest a pointer manifest declares for itself: the same URL, with ".canary" before the
/// file name's extension (.../joyconnect/manifest.json -> .../joyconnect/manifest.canary.json).
/// </summary>
public static class CanaryManifest
{
    /// <summary>
    /// True only when both are absolute http(s) URLs and the override is the pointer's own canary manifest.
    /// Scheme and host compare without case, everything else with case.
    /// </summary>
    public static bool IsAcceptableOverride(string manifestOverride, string pointerUrl)
    {
        if (!TryParseHttp(manifestOverride, out var candidate) || !TryParseHttp(pointerUrl, out var pointer))
        {
            return false;
        }

        var pointerPath = pointer.AbsolutePath;
        var slash = pointerPath.LastIndexOf('/');
        var fileName = pointerPath[(slash + 1)..];
        var dot = fileName.LastIndexOf('.');
        if (dot <= 0)
        {
            return false;
        }

        var canaryPath = pointerPath[..(slash + 1)] + fileName[..dot] + ".canary" + fileName[dot..];
        return string.Equals(candidate.Scheme, pointer.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.Host, pointer.Host, StringComparison.OrdinalIgnoreCase)
            && candidate.Port == pointer.Port
            && string.Equals(candidate.UserInfo, pointer.UserInfo, StringComparison.Ordinal)
            && string.Equals(candidate.AbsolutePath, canaryPath, StringComparison.Ordinal)
            && string.Equals(candidate.Query, pointer.Query, StringComparison.Ordinal)
            && string.Equals(candidate.Fragment, pointer.Fragment, StringComparison.Ordinal);
    }

    private static bool TryParseHttp(string? text, out Uri uri) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out uri!)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
