/*
 * Wraps one Application Insights TelemetryClient, built from the default configuration and the
 * connection string in ApplicationInsights:ConnectionString. Each Track method becomes one event
 * or exception, with its versions or process details as string properties. The client sends items
 * in the background, and Flush pushes out what is still buffered.
 */
using AutoUpdater.Interfaces;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Configuration;

namespace AutoUpdater.Services;

/// <summary>
/// Sends update diagnostics to Application Insights over the connection string ApplicationInsights:ConnectionString.
/// </summary>
internal class TelemetryService : ITelemetryService
{
    private readonly TelemetryClient client;

    public TelemetryService(IConfiguration configuration)
    {
        var telemetryConfiguration = TelemetryConfiguration.CreateDefault();
        telemetryConfiguration.ConnectionString = configuration["ApplicationInsights:ConnectionString"];
        client = new TelemetryClient(telemetryConfiguration);
    }

    public void TrackUpdateStarted(string fromVersion, string toVersion) =>
        client.TrackEvent("UpdateStarted", Versions(fromVersion, toVersion));

    public void TrackUpdateCompleted(string fromVersion, string toVersion, TimeSpan duration) =>
        client.TrackEvent("UpdateCompleted", Versions(fromVersion, toVersion), new Dictionary<string, double> { ["DurationSeconds"] = duration.TotalSeconds });

    public void TrackUpdateFailed(Exception exception, string fromVersion, string toVersion) =>
        client.TrackException(exception, Versions(fromVersion, toVersion));

    public void TrackUpdateSkipped(string version) =>
        client.TrackEvent("UpdateSkipped", new Dictionary<string, string> { ["Version"] = version });

    public void TrackProcessLimboDetected(string processName, int processId, string executablePath, TimeSpan? uptime) =>
        client.TrackEvent("ProcessLimboDetected", new Dictionary<string, string>
        {
            ["ProcessName"] = processName,
            ["ProcessId"] = processId.ToString(),
            ["ExecutablePath"] = executablePath,
            ["UptimeSeconds"] = uptime.HasValue ? uptime.Value.TotalSeconds.ToString("F0") : "unknown"
        });

    public void Flush() => client.Flush();

    /// <summary>
    /// Shared by the started, completed and failed reports, so all three carry the same two
    /// property names.
    /// </summary>
    private static Dictionary<string, string> Versions(string fromVersion, string toVersion) =>
        new() { ["FromVersion"] = fromVersion, ["ToVersion"] = toVersion };
}
