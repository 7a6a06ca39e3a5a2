/*
 * Runs the built updater twice as a separate process against a local HTTP server. The constructor
 * reserves a free loopback port and starts an HttpListener there. ServeAsync answers each request
 * from a table of paths and bytes and records the path, so the test can count downloads.
 * RunUpdater uses command-line switches to point the manifest, Rollbar and telemetry endpoints at
 * that server. It also sets HOME and XDG_CONFIG_HOME to a temporary folder, so special folders
 * such as the desktop resolve inside it. The first run must install the served file and leave its
 * traces, and the second must not fetch the archive again.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace AutoUpdater.Tests;

/// <summary>
/// Runs the built updater from a temporary copy (its folder is the install folder), with HOME in a temporary
/// folder, against an update server on 127.0.0.1.
/// </summary>
public class EndToEndTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("autoupdater-e2e-").FullName;
    private readonly HttpListener server = new();
    private readonly List<string> requests = new();
    private readonly string baseUrl;

    public EndToEndTests()
    {
        // Port 0 lets the system pick a free port. The probe is then stopped so that the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        server.Prefixes.Add(baseUrl);
        server.Start();
    }

    public void Dispose()
    {
        server.Close();
        Directory.Delete(root, true);
    }

    /// <summary>Serves the manifest and the archive; anything else (Rollbar items, telemetry) is answered with an empty success.</summary>
    private async Task ServeAsync(Dictionary<string, byte[]> files)
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, the pending GetContextAsync throws and the loop
            // ends.
            try { context = await server.GetContextAsync(); }
            catch (Exception) { return; }
            lock (requests) requests.Add(context.Request.Url!.AbsolutePath);
            // Any path not in the table, such as Rollbar items or telemetry, gets the body "{}".
            var body = files.GetValueOrDefault(context.Request.Url!.AbsolutePath, Encoding.UTF8.GetBytes("{}"));
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    private int RunUpdater(string app, string home)
    {
        var start = new ProcessStartInfo(Path.Combine(app, "AutoUpdater"))
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            ArgumentList = { "--ManifestUrl", baseUrl + "joyconnect/manifest.json", "--Rollbar:EndPoint", baseUrl + "api/1/",
                "--ApplicationInsights:ConnectionString", $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint={baseUrl}" }
        };
        start.Environment["HOME"] = home;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        using var process = Process.Start(start)!;
        // Output is read while the process runs, so a full pipe cannot stall it before
        // WaitForExit.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(120_000), "the updater did not end");
        Assert.Contains("[toast] AutoUpdater: Checking for updates...", output.Result);
        return process.ExitCode;
    }

    [Fact]
    public void InstallsThenFindsNothingToUpdate()
    {
        var app = Path.Combine(root, "app");
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(app, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        var home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        var desktop = Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName;
        // The application is a managed assembly of a known version: the updater's own.
        var application = typeof(UpdateDecision).Assembly.Location;
        var version = FileVersionInfo.GetVersionInfo(application);
        var archive = "/joyconnect/JoyConnect.Installer.1.0.0.x64.jca";
        // The manifest's versions are those of the served file itself, so after the first install
        // the installed version matches the manifest.
        var manifest = $$"""{"application_version":"{{version.FileVersion}}","informational_version":"{{version.ProductVersion}}","archive_url":"{{baseUrl.TrimEnd('/')}}{{archive}}"}""";
        var archiveBytes = new MemoryStream();
        using (var zip = new ZipArchive(archiveBytes, ZipArchiveMode.Create, true))
        {
            zip.CreateEntryFromFile(application, "JoyConnect.exe");
        }
        _ = ServeAsync(new() { ["/joyconnect/manifest.json"] = Encoding.UTF8.GetBytes(manifest), [archive] = archiveBytes.ToArray() });

        Assert.Equal(0, RunUpdater(app, home));

        Assert.Equal(File.ReadAllBytes(application), File.ReadAllBytes(Path.Combine(app, "JoyConnect.exe")));
        // The archives folder must be empty after the first run.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app, "archives")));
        Assert.True(File.Exists(Path.Combine(app, "start_app.bat")));
        Assert.True(File.Exists(Path.Combine(app, "repaired")));
        Assert.True(File.Exists(Path.Combine(desktop, "JoyConnect.lnk")));

        // The marker is deleted so that the second run has to write it again.
        File.Delete(Path.Combine(app, "repaired"));
        Assert.Equal(0, RunUpdater(app, home));

        // Across both runs the archive was requested exactly once, so the second run downloaded
        // nothing.
        lock (requests) Assert.Single(requests, archive);
        Assert.True(File.Exists(Path.Combine(app, "repaired")));
    }
}
