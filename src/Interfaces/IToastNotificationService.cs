namespace AutoUpdater.Interfaces;

/// <summary>
/// Shows the user what the updater is doing.
/// </summary>
public interface IToastNotificationService
{
    void ShowChecking();
    void ShowUpdating(string version);
    void ShowUnpacking();
    void ShowRestarting();
    void Hide();
}
