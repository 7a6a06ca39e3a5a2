/*
 * Runs DatabaseRepairService against a real SQLite file, app.db, in a fresh temporary folder.
 * FakeConfiguration serves that folder as the install folder, and Dispose deletes it. The fakes
 * object takes the place of the Rollbar reporter and collects its reports, so each test checks
 * both the file and what was reported.
 */
using AutoUpdater.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AutoUpdater.Tests;

public class DatabaseRepairServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("autoupdater-db-").FullName;
    private readonly FakeServices fakes = new();
    private string DatabasePath => Path.Combine(folder, "app.db");

    public void Dispose() => Directory.Delete(folder, true);

    private Task RepairAsync()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Database"] = "app.db" }).Build();
        return new DatabaseRepairService(configuration, NullLogger<DatabaseRepairService>.Instance, new FakeConfiguration(folder), fakes).RepairAsync(CancellationToken.None);
    }

    private string Run(string sql)
    {
        // Pooling is off so that the file is closed when the helper returns. The service and
        // File.ReadAllBytes then find it released.
        using var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        return Convert.ToString(command.ExecuteScalar());
    }

    [Fact]
    public async Task HealthyDatabaseIsLeftAsItIs()
    {
        Run("CREATE TABLE t(a, b); CREATE INDEX i ON t(a); INSERT INTO t VALUES (1, 2);");
        var before = File.ReadAllBytes(DatabasePath);

        await RepairAsync();

        // A healthy file must come back byte for byte the same, which shows that no REINDEX or
        // VACUUM ran.
        Assert.Equal(before, File.ReadAllBytes(DatabasePath));
        Assert.Empty(fakes.Reports);
    }

    [Fact]
    public async Task DamagedIndexIsMended()
    {
        // The schema is edited to say the index covers b while its entries are those of a.
        Run("CREATE TABLE t(a, b); CREATE INDEX i ON t(a); INSERT INTO t VALUES (1, 20), (2, 10), (3, 30);" +
            "PRAGMA writable_schema = ON; UPDATE sqlite_master SET sql = 'CREATE INDEX i ON t(b)' WHERE name = 'i';");
        // Confirms the damage is in place before the repair, so a later "ok" means the service
        // mended it.
        Assert.NotEqual("ok", Run("PRAGMA integrity_check"));

        await RepairAsync();

        Assert.Equal("ok", Run("PRAGMA integrity_check"));
        Assert.Empty(fakes.Reports);
    }

    [Fact]
    public async Task FileThatIsNotADatabaseIsReportedWithoutThrowing()
    {
        File.WriteAllText(DatabasePath, new string('x', 4096));

        await RepairAsync();

        // Expects exactly one report, starting with "error: ", and no exception out of
        // RepairAsync.
        Assert.StartsWith("error: ", Assert.Single(fakes.Reports));
    }
}
