namespace AutoUpdater.Interfaces;

/// <summary>
/// Checks the update server and installs or updates the application when needed.
/// </summary>
public interface IAutoUpdater
{
    Task UpdateAsync(CancellationToken cancellationToken);
}
