/*
 * Opens the database file under the install folder and runs SQLite's integrity check. When the
 * answer is anything but "ok", it runs REINDEX and VACUUM on the same connection and checks again.
 * A file that is still damaged becomes a Rollbar warning. An exception, such as one from a file
 * that is not a SQLite database, becomes a Rollbar error. Neither case leaves RepairAsync. Both
 * reports carry service.BaseVersion, and CheckIntegrityAsync serves both the first check and the
 * recheck.
 */
using AutoUpdater.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AutoUpdater.Services;

/// <summary>
/// Checks the application's SQLite database (setting Database, relative to the install folder) and repairs it when it is damaged.
/// </summary>
internal class DatabaseRepairService : IDatabaseRepairService
{
    private readonly IConfiguration configuration;
    private readonly ILogger<DatabaseRepairService> logger;
    private readonly IConfigurationService service;
    private readonly IRollbarService rollbar;

    public DatabaseRepairService(IConfiguration configuration, ILogger<DatabaseRepairService> logger, IConfigurationService service, IRollbarService rollbar)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.service = service;
        this.rollbar = rollbar;
    }

    /// <summary>
    /// Runs an integrity check and, when it fails, REINDEX and VACUUM. Never throws: the update goes on whatever happens here.
    /// </summary>
    public async Task RepairAsync(CancellationToken cancellationToken)
    {
        var database = configuration["Database"];
        // Path.Combine drops Common when the setting is an absolute path. For example, Common
        // /opt/app with Database data/app.db gives /opt/app/data/app.db, while /var/app.db stays
        // as it is.
        var path = string.IsNullOrWhiteSpace(database) ? null : Path.Combine(service.Common, database);
        // A missing file is left missing, because opening a SqliteConnection on it in the default
        // mode would create an empty database.
        if (path is null || !File.Exists(path))
        {
            logger.LogInformation("[{ClassName}::{MethodName}] No database to check at {Path}", nameof(DatabaseRepairService), nameof(RepairAsync), path ?? "(not configured)");
            return;
        }

        try
        {
            // Without pooling the file is closed with the connection and not left held open.
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            await connection.OpenAsync(cancellationToken);

            var result = await CheckIntegrityAsync(connection, cancellationToken);
            // A healthy database answers with a single row "ok". Any other text, including an
            // empty one, counts as damage.
            if (result == "ok")
            {
                logger.LogInformation("[{ClassName}::{MethodName}] Database {Path} is healthy", nameof(DatabaseRepairService), nameof(RepairAsync), path);
                return;
            }

            logger.LogWarning("[{ClassName}::{MethodName}] Database {Path} is damaged: {Result}. Rebuilding it", nameof(DatabaseRepairService), nameof(RepairAsync), path, result);
            // REINDEX rebuilds every index from its table's rows, which mends an index whose
            // entries disagree with its definition. VACUUM then rewrites the whole file.
            foreach (var statement in new[] { "REINDEX", "VACUUM" })
            {
                await using var command = new SqliteCommand(statement, connection);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // The same check decides whether the rebuild worked. A statement that fails above goes
            // to the catch instead.
            result = await CheckIntegrityAsync(connection, cancellationToken);
            if (result == "ok")
            {
                logger.LogInformation("[{ClassName}::{MethodName}] Database {Path} is repaired", nameof(DatabaseRepairService), nameof(RepairAsync), path);
                return;
            }

            logger.LogError("[{ClassName}::{MethodName}] Database {Path} is still damaged: {Result}", nameof(DatabaseRepairService), nameof(RepairAsync), path, result);
            rollbar.Warning($"Database {path} is still damaged after repair: {result}", service.BaseVersion.ToString());
        }
        catch (Exception ex)
        {
            // Cancellation ends up here too, because OperationCanceledException is an Exception.
            logger.LogError(ex, "[{ClassName}::{MethodName}] Unable to check or repair the database {Path}", nameof(DatabaseRepairService), nameof(RepairAsync), path);
            rollbar.Error(ex, service.BaseVersion.ToString());
        }
    }

    /// <summary>
    /// Reads every row of the check in order and joins the rows. For example, rows A and B give "A;
    /// B".
    /// </summary>
    private static async Task<string> CheckIntegrityAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new SqliteCommand("PRAGMA integrity_check", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(reader.GetString(0));
        }

        return string.Join("; ", rows);
    }
}
