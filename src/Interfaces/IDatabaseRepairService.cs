namespace AutoUpdater.Interfaces;

/// <summary>
/// Checks the application's SQLite database and repairs it when it is damaged.
/// </summary>
public interface IDatabaseRepairService
{
    Task RepairAsync(CancellationToken cancellationToken);
}
