using System;
using System.IO;

namespace AutoUpdater.Services;

/// <summary>
/// Pure path logic for the desktop-shortcut cleanup.
/// </summary>
internal static class DesktopPathGuard
{
    /// <summary>A usable desktop is a non-blank, fully-qualified path.</summary>
    internal static bool IsUsableDesktop(string desktop) =>
        !string.IsNullOrWhiteSpace(desktop) && Path.IsPathFullyQualified(desktop);

    /// <summary>
    /// The desktop to clean, or null when cleanup must be skipped. Skips when
    /// the desktop path is unusable, or when the desktop sits inside
    /// the install folder or the updater folder: a user whose desktop is
    /// redirected into the install folder must not have live
    /// applications deleted as "shortcuts".
    /// </summary>
    internal static string ResolveDesktopForCleanup(string desktop, string installFolder, string executionFolder, out string reason)
    {
        if (!IsUsableDesktop(desktop))
        {
            reason = string.IsNullOrWhiteSpace(desktop) ? "no user desktop" : "desktop path is not a full path";
            return null;
        }

        if (!IsUsableDesktop(installFolder))
        {
            reason = "install folder is unknown";
            return null;
        }

        string normalised = Normalise(desktop);
        // The archives folder sits under the install folder, so the second test can only match
        // what the first already matches.
        if (IsSameOrInside(normalised, installFolder) || IsSameOrInside(normalised, Path.Combine(installFolder, "archives")))
        {
            reason = "desktop is the install folder or inside it";
            return null;
        }

        // The updater folder is optional: when it is blank or relative, this check is skipped
        // rather than failing cleanup. The desktop being the updater folder itself is allowed;
        // only a strict subfolder is rejected.
        if (IsUsableDesktop(executionFolder) && IsStrictlyInside(normalised, executionFolder))
        {
            reason = "desktop is inside the updater folder";
            return null;
        }

        // An empty reason marks success; callers get null only on a skip.
        reason = string.Empty;
        return normalised;
    }

    /// <summary>
    /// A link is safe to delete only when it is clearly on the desktop and
    /// cannot be mistaken for anything inside the install folder.
    /// </summary>
    internal static bool IsSafeCleanupTarget(string target, string desktop, string installFolder)
    {
        if (!IsUsableDesktop(target) || !IsUsableDesktop(desktop) || !IsUsableDesktop(installFolder))
        {
            return false;
        }

        string normalisedTarget = Normalise(target);
        // Deleting the desktop folder itself is never allowed, only entries strictly below it.
        return IsStrictlyInside(normalisedTarget, desktop) && !IsSameOrInside(normalisedTarget, installFolder);
    }

    internal static bool IsDesktopRoot(string desktop, string folder) =>
        IsUsableDesktop(desktop) && IsUsableDesktop(folder) && string.Equals(Normalise(folder), Normalise(desktop), StringComparison.OrdinalIgnoreCase);

    /// <summary>A subfolder of the desktop, never the desktop itself.</summary>
    internal static bool IsInsideDesktopSubfolder(string desktop, string folder) =>
        IsUsableDesktop(desktop) && IsUsableDesktop(folder) && IsStrictlyInside(folder, desktop);

    internal static bool IsSameOrInside(string path, string folder)
    {
        string normalisedPath = Normalise(path);
        string normalisedFolder = Normalise(folder);
        // Comparison ignores case, so "C:\APP" and "c:\app" are treated as the same folder.
        return string.Equals(normalisedPath, normalisedFolder, StringComparison.OrdinalIgnoreCase)
            || normalisedPath.StartsWith(WithSeparator(normalisedFolder), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsStrictlyInside(string path, string folder)
    {
        string normalisedPath = Normalise(path);
        string normalisedFolder = Normalise(folder);
        return !string.Equals(normalisedPath, normalisedFolder, StringComparison.OrdinalIgnoreCase)
            && normalisedPath.StartsWith(WithSeparator(normalisedFolder), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GetFullPath resolves ".." and relative segments, so "C:\App\..\Users\Desk" compares as
    /// "C:\Users\Desk"; trimming the trailing separator makes "C:\App\" equal "C:\App".
    /// </summary>
    private static string Normalise(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Prefix checks need the separator, otherwise "C:\App2\x" would count as inside "C:\App". A
    /// root such as "C:\" already ends in one and is left as is.
    /// </summary>
    private static string WithSeparator(string folder) =>
        Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
}
