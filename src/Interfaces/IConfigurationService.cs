/*
 * Exposes the updater's settings and launch context as get-only properties, so consumers can read
 * them but never assign them.
 */
namespace AutoUpdater.Interfaces;

/// <summary>
/// The installed application, the update on offer and where the updater runs from.
/// </summary>
public interface IConfigurationService
{
    string CurrentExecutionPath { get; }
    /// <summary>
    /// ShortcutManager uses this value as each shortcut's working directory.
    /// </summary>
    string Common { get; }
    string Base { get; }
    string ExecutablePath { get; }
    string DisplayIcon { get; }
    bool Installed { get; }
    bool Universal { get; }
    /// <summary>
    /// ShortcutManager names each shortcut file Platform plus ".lnk", so this value must be valid
    /// in a file name.
    /// </summary>
    string Platform { get; }
    Version BaseVersion { get; }
    bool ContinueUpdate { get; }
    bool QARequest { get; }
    Version UpdateVersion { get; }
    string UpdateInformationalVersion { get; }
    bool IsRunningFromDesktopRoot { get; }
    bool IsRunningFromDesktopSubfolder { get; }
    bool IsLaunchedFromShortcut { get; }
    bool IsLaunchedFromDesktopShortcut { get; }
    bool IsLaunchedFromStartMenuShortcut { get; }
}
