namespace AutoUpdater.Interfaces;

/// <summary>
/// Creates the application's shortcuts on the desktop, in the Start menu and in the taskbar pinning.
/// </summary>
public interface IShortcutManager
{
    void CreateShortcuts();
}
