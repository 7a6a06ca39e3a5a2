/*
 * Reports the update's course to the telemetry service: its start, its completion with the
 * duration, a failure, a skip, and a process seen in limbo. Flush sends whatever is still
 * buffered.
 */
namespace AutoUpdater.Interfaces;

/// <summary>
/// Sends update diagnostics to the telemetry service.
/// </summary>
public interface ITelemetryService
{
    void TrackUpdateStarted(string fromVersion, string toVersion);
    void TrackUpdateCompleted(string fromVersion, string toVersion, TimeSpan duration);
    void TrackUpdateFailed(Exception exception, string fromVersion, string toVersion);
    void TrackUpdateSkipped(string version);
    void TrackProcessLimboDetected(string processName, int processId, string executablePath, TimeSpan? uptime);
    void Flush();
}
