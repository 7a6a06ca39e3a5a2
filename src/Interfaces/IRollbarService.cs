namespace AutoUpdater.Interfaces;

/// <summary>
/// Reports to Rollbar, with the installed version as custom data.
/// </summary>
public interface IRollbarService
{
    void Error(Exception exception, string version);
    void Info(string message, string version);
    void Warning(string message, string version);
}
