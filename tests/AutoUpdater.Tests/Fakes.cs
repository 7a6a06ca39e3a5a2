/*
 * Test doubles for the updater's collaborators. One class stands in for every service interface
 * and only records log messages, another supplies a fixed install location and fixed version
 * answers, and an HTTP handler replays scripted responses. Tests build archive bytes with Archive,
 * wrap them with Body, queue them in QueueHandler, and give that handler to the HttpClient that
 * CreateClient returns.
 */
using System.IO.Compression;
using AutoUpdater.Interfaces;

namespace AutoUpdater.Tests;

/// <summary>The services around AutoUpdater, doing nothing but keeping what was reported.</summary>
internal sealed class FakeServices : IShortcutManager, IRollbarService, ITelemetryService, IDatabaseRepairService, IToastNotificationService, IHttpClientFactory
{
    /// <summary>
    /// Only Error, Info and Warning add to this list, and each entry starts with its kind ("error:
    /// ", "info: ", "warning: ") so tests can match by prefix; the version argument is dropped.
    /// </summary>
    public List<string> Reports { get; } = new();
    public HttpClient Client { get; init; }

    /// <summary>
    /// The name is ignored and the one Client is returned for every name, or null if a test never
    /// set it.
    /// </summary>
    public HttpClient CreateClient(string name) => Client;
    public void CreateShortcuts() { }
    public void Error(Exception exception, string version) => Reports.Add("error: " + exception.Message);
    public void Info(string message, string version) => Reports.Add("info: " + message);
    public void Warning(string message, string version) => Reports.Add("warning: " + message);
    public void TrackUpdateStarted(string fromVersion, string toVersion) { }
    public void TrackUpdateCompleted(string fromVersion, string toVersion, TimeSpan duration) { }
    public void TrackUpdateFailed(Exception exception, string fromVersion, string toVersion) { }
    public void TrackUpdateSkipped(string version) { }
    public void TrackProcessLimboDetected(string processName, int processId, string executablePath, TimeSpan? uptime) { }
    public void Flush() { }
    public Task RepairAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public void ShowChecking() { }
    public void ShowUpdating(string version) { }
    public void ShowUnpacking() { }
    public void ShowRestarting() { }
    public void Hide() { }
}

/// <summary>An application installed in <see cref="Common"/> that is always to be updated.</summary>
internal sealed class FakeConfiguration : IConfigurationService
{
    public FakeConfiguration(string common) => Common = common;

    public string CurrentExecutionPath => Common;
    public string Common { get; }
    public string Base => Path.GetDirectoryName(Common);
    public string ExecutablePath => Path.Combine(Common, "JoyConnect.exe");
    public string DisplayIcon => ExecutablePath;
    /// <summary>
    /// Read from disk on each access, so this turns true once the executable appears in Common.
    /// </summary>
    public bool Installed => File.Exists(ExecutablePath);
    public bool Universal => false;
    public string Platform => "JoyConnect";
    public Version BaseVersion => new(0, 0, 0);
    public bool ContinueUpdate => true;
    public bool QARequest => false;
    /// <summary>
    /// Matches the 1.3.0 in the archive address that the update tests use.
    /// </summary>
    public Version UpdateVersion => new(1, 3, 0);
    public string UpdateInformationalVersion => "1.3.0";
    public bool IsRunningFromDesktopRoot => false;
    public bool IsRunningFromDesktopSubfolder => false;
    public bool IsLaunchedFromShortcut => false;
    public bool IsLaunchedFromDesktopShortcut => false;
    public bool IsLaunchedFromStartMenuShortcut => false;
}

/// <summary>Answers each request with the next of its responses and keeps the requested addresses.</summary>
internal sealed class QueueHandler : HttpMessageHandler
{
    /// <summary>
    /// Holds factories rather than responses, so each response is built when it is dequeued, and a
    /// factory can throw to act as a failed request.
    /// </summary>
    private readonly Queue<Func<HttpResponseMessage>> responses;

    public QueueHandler(params Func<HttpResponseMessage>[] responses) => this.responses = new(responses);

    public List<Uri> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The address is recorded before dequeuing, so a request still counts when its factory
        // throws; an empty queue makes Dequeue throw InvalidOperationException.
        Requests.Add(request.RequestUri!);
        return Task.FromResult(responses.Dequeue()());
    }

    /// <summary>
    /// Each call of the returned factory builds a new 200 response over the same bytes.
    /// </summary>
    public static Func<HttpResponseMessage> Body(byte[] body) => () => new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>A .jca archive holding the named entries.</summary>
    public static byte[] Archive(params string[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory gets written;
        // MemoryStream.ToArray still works after the stream has been closed.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var entry in entries)
            {
                // Disposing the writer closes the entry stream before the next CreateEntry,
                // because create mode allows only one open entry at a time; each entry's content
                // is its own name.
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write(entry);
            }
        }

        return memory.ToArray();
    }
}
