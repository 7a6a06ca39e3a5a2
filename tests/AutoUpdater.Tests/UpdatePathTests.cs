/*
 * Runs the updater end to end against a throwaway folder tree. The fakes stand in for every
 * service, and queued HTTP answers stand in for the server. Each test gets its own root holding an
 * install folder and a fake desktop, and the updater's desktop provider is pointed at that fake
 * desktop. The tests cover desktop leftover removal, the cleanup batch, downloading a corrupt
 * archive again, the QA download address and the retrying HTTP handler.
 */
using AutoUpdater.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AutoUpdater.Tests;

public class UpdatePathTests : IDisposable
{
    private const string ArchiveUrl = "http://127.0.0.1/joyconnect/JoyConnect.Installer.1.3.0.x64.jca";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, uniquely named root,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("autoupdater-").FullName;
    private readonly string install;
    private readonly string desktop;

    public UpdatePathTests()
    {
        install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        desktop = Directory.CreateDirectory(Path.Combine(root, "Desktop")).FullName;
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The same FakeServices object fills each service slot, and settings default to an empty
    /// in-memory configuration.
    /// </summary>
    private (Services.AutoUpdater Updater, FakeServices Fakes) Create(QueueHandler handler, string desktopPath, Dictionary<string, string?>? settings = null)
    {
        var fakes = new FakeServices { Client = new HttpClient(handler) { BaseAddress = new Uri(ArchiveUrl) } };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build();
        var updater = new Services.AutoUpdater(NullLogger<Services.AutoUpdater>.Instance, configuration, fakes, fakes, new FakeConfiguration(install), fakes, fakes, fakes, fakes)
        {
            DesktopPathProvider = () => desktopPath
        };
        return (updater, fakes);
    }

    private void Touch(string folder, params string[] names)
    {
        foreach (var name in names)
        {
            File.WriteAllText(Path.Combine(folder, name), name);
        }
    }

    [Fact]
    public async Task UpdateRemovesDesktopLeftoversBeforeAndAfterReadingTheArchive()
    {
        // Only Keep.txt is expected to survive. The debug symbols, the shortcut, Extra.dll
        // (matching an archive entry's file name) and the archives folder all count as leftovers.
        Touch(desktop, "AutoUpdater.pdb", "JoyConnect.lnk", "Extra.dll", "Keep.txt");
        Directory.CreateDirectory(Path.Combine(desktop, "archives"));
        // Only one answer is queued, so a second download would throw from the empty queue.
        var handler = new QueueHandler(QueueHandler.Body(QueueHandler.Archive("JoyConnect.exe", "lib/Extra.dll")));

        await Create(handler, desktop).Updater.UpdateAsync(CancellationToken.None);

        Assert.Equal(new[] { "Keep.txt" }, Directory.GetFileSystemEntries(desktop).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(install, "JoyConnect.exe")));
        Assert.True(File.Exists(Path.Combine(install, "lib", "Extra.dll")));
        // The archives folder stays, but the downloaded archive is gone after unpacking.
        Assert.Empty(Directory.GetFiles(Path.Combine(install, "archives")));
        Assert.True(File.Exists(Path.Combine(install, "cleanup_desktop.bat")));
    }

    [Fact]
    public async Task NothingIsRemovedWhenTheDesktopLiesInsideTheInstallFolder()
    {
        // The desktop lies inside the install folder, so both files must survive and no cleanup
        // batch is written.
        var inside = Directory.CreateDirectory(Path.Combine(install, "Desktop")).FullName;
        Touch(inside, "AutoUpdater.pdb", "JoyConnect.exe");
        var handler = new QueueHandler(QueueHandler.Body(QueueHandler.Archive("JoyConnect.exe")));

        await Create(handler, inside).Updater.UpdateAsync(CancellationToken.None);

        Assert.Equal(2, Directory.GetFiles(inside).Length);
        Assert.True(File.Exists(Path.Combine(install, "JoyConnect.exe")));
        Assert.False(File.Exists(Path.Combine(install, "cleanup_desktop.bat")));
    }

    [Fact]
    public void CleanupBatchLeavesOutUnsafeTargets()
    {
        var nestedInstall = Directory.CreateDirectory(Path.Combine(desktop, "app")).FullName;
        var (updater, _) = Create(new QueueHandler(), desktop);

        // The candidates include a parent-relative path, the install folder's own name and a path
        // inside that folder, all of which are expected to be left out.
        var lines = updater.BuildDesktopCleanupBatchLines(desktop, nestedInstall, new HashSet<string> { "JoyConnect.exe", "../outside.txt", "app", "app/JoyConnect.exe" });

        var targets = lines.Where(line => line.StartsWith("del ") || line.StartsWith("rmdir ")).ToList();
        // Only the plain file and the archives folder remain, in that order, each path quoted and
        // each command's output discarded.
        Assert.Equal(new[]
        {
            $"del /F /Q \"{Path.Combine(desktop, "JoyConnect.exe")}\" > nul 2>&1",
            $"rmdir /S /Q \"{Path.Combine(desktop, "archives")}\" > nul 2>&1"
        }, targets);
    }

    [Fact]
    public async Task CorruptArchiveIsDeletedDownloadedAgainAndUnpacked()
    {
        // Three bytes that are not a zip come first, then a valid archive, so the first download
        // must fail to open, be deleted and be fetched again.
        var handler = new QueueHandler(QueueHandler.Body(new byte[] { 1, 2, 3 }), QueueHandler.Body(QueueHandler.Archive("JoyConnect.exe")));
        var (updater, fakes) = Create(handler, desktop);

        await updater.RetrieveAndUnpack(CancellationToken.None);

        Assert.Equal(2, handler.Requests.Count);
        Assert.True(File.Exists(Path.Combine(install, "JoyConnect.exe")));
        Assert.Empty(Directory.GetFiles(Path.Combine(install, "archives")));
        // The retry is expected to be reported through FakeServices.Info.
        Assert.Contains(fakes.Reports, report => report.StartsWith("info: "));
    }

    [Fact]
    public async Task QaRequestDownloadsFromTheTestingChannel()
    {
        var handler = new QueueHandler(QueueHandler.Body(QueueHandler.Archive("JoyConnect.exe")));
        var settings = new Dictionary<string, string?> { ["QA"] = "true", ["QAVersion"] = "1.2.0", ["QAArch"] = "x86" };

        await Create(handler, desktop, settings).Updater.RetrieveAndUnpack(CancellationToken.None);

        // The QA settings swap the folder for its -testing twin and replace the version and
        // architecture in the file name; Assert.Single also proves there was exactly one request.
        Assert.Equal("http://127.0.0.1/joyconnect-testing/JoyConnect.Installer.1.2.0.x86.jca", Assert.Single(handler.Requests).AbsoluteUri);
        Assert.True(File.Exists(Path.Combine(install, "JoyConnect.exe")));
    }

    [Fact]
    public async Task SafeHttpHandlerRetriesAndGivesNullAfterTheLastAttempt()
    {
        // The handler fails by exception, then by a 500, then succeeds with one byte, so three
        // attempts are needed.
        var recovering = new QueueHandler(() => throw new HttpRequestException("down"), () => new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError), QueueHandler.Body(new byte[] { 42 }));
        // Two 404s use up a two-attempt handler, which should return null rather than throw.
        var failing = new QueueHandler(() => new HttpResponseMessage(System.Net.HttpStatusCode.NotFound), () => new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
        // The second argument is the attempt count, and the request counts asserted below match
        // it.
        var safeHttp = new SafeHttpHandler(null, 3, TimeSpan.Zero);

        await using var stream = await safeHttp.GetStreamSafeAsync(new HttpClient(recovering), ArchiveUrl, "test", CancellationToken.None);
        var none = await new SafeHttpHandler(null, 2, TimeSpan.Zero).GetStreamSafeAsync(new HttpClient(failing), ArchiveUrl, "test", CancellationToken.None);

        Assert.Equal(42, stream!.ReadByte());
        Assert.Equal(3, recovering.Requests.Count);
        Assert.Null(none);
        Assert.Equal(2, failing.Requests.Count);
    }
}
