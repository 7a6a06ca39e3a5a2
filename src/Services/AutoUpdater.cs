using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using AutoUpdater.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AutoUpdater.Services;

/// <summary>
/// The actual AutoUpdater class. It will check if the correct update-file is available and sets everything in motion to download, unpack and replace the current files.
/// </summary>
internal class AutoUpdater : IAutoUpdater
{
    private readonly IConfiguration configuration;
    private readonly ILogger<AutoUpdater> logger;
    private readonly HttpClient client;
    private readonly IShortcutManager manager;
    private readonly IConfigurationService service;
    private readonly IRollbarService rollbar;
    private readonly ITelemetryService telemetry;
    private readonly IDatabaseRepairService dbRepair;
    private readonly IToastNotificationService toast;
    private readonly SafeHttpHandler safeHttp;

    /// <summary>
    /// Resolves the desktop directory at runtime. Extracted as a delegate so the desktop-cleanup
    /// paths can be exercised without depending on the real OS desktop folder.
    /// </summary>
    internal Func<string> DesktopPathProvider { get; set; } = () =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// The default constructor for the AutoUpdater
    /// </summary>
    /// <param name="logger">Serilog logging service configured through the AutoUpdater.json</param>
    /// <param name="configuration">IConfiguration instance setup through the AutoUpdater.json</param>
    /// <param name="factory">The HttpClientFactory used to create a HttpClient that is registered with the Dependency Injection</param>
    /// <param name="manager">The IShortcutManager that creates both shortcuts on the users desktop and in the taskbar pinning</param>
    /// <param name="service">The IConfigurationService that contains the primary information about the application to be opdated and the update-version.</param>
    /// <param name="rollbar">The Rollbar Client with a preloaded configuration that allows for capturing Exceptions and logging to Rollbar</param>
    /// <param name="telemetry">The TelemetryService that sends update diagnostics</param>
    /// <param name="dbRepair">Repair the SQLite DB if there are issues</param>
    /// <param name="toast">Show toast notifications. Toast notifications are important as we need people to understand what's going on during an update.</param>
    public AutoUpdater(ILogger<AutoUpdater> logger, IConfiguration configuration, IHttpClientFactory factory, IShortcutManager manager, IConfigurationService service, IRollbarService rollbar, ITelemetryService telemetry, IDatabaseRepairService dbRepair, IToastNotificationService toast)
    {
        this.configuration = configuration;
        this.logger = logger;
        // The named client's BaseAddress is the archive URL itself. DownloadArchive requests an
        // empty relative URI against it.
        client = factory.CreateClient("ArchiveClient");
        this.manager = manager;
        this.service = service;
        this.rollbar = rollbar;
        this.telemetry = telemetry;
        this.dbRepair = dbRepair;
        this.toast = toast;
        safeHttp = new SafeHttpHandler(null, 3, null);
        // Runs on construction, so matching processes are killed as soon as this class is
        // resolved. This happens even when UpdateAsync later finds that no update is needed.
        KillPreviousProcess();
    }

    /// <summary>
    /// The main entry point for the AutoUpdater. This UpdateAsync method checks of all the pre-conditions for the update are present and downloads the full update if necessary.
    /// </summary>
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        try
        {
            toast.ShowChecking();
            // Repair runs before the ContinueUpdate check, on every start, whether or not an
            // update follows.
            await dbRepair.RepairAsync(cancellationToken);
            if (service.ContinueUpdate)
            {
                logger.LogInformation("[{ClassName}::{MethodName}] Starting the updating flow", nameof(AutoUpdater), nameof(UpdateAsync));
                logger.LogInformation("[{ClassName}::{MethodName}] We need to continue the update flow", nameof(AutoUpdater), nameof(UpdateAsync));
                var fromVersion = service.BaseVersion?.ToString() ?? "0.0.0";
                var toVersion = service.UpdateVersion?.ToString() ?? "Unknown";
                toast.ShowUpdating(toVersion);
                telemetry.TrackUpdateStarted(fromVersion, toVersion);
                var sw = Stopwatch.StartNew();
                try
                {
                    // CleanupDesktopFiles catches its own errors, so it never fails the update.
                    CleanupDesktopFiles();
                    await RetrieveAndUnpack(cancellationToken);
                    sw.Stop();
                    telemetry.TrackUpdateCompleted(fromVersion, toVersion, sw.Elapsed);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    telemetry.TrackUpdateFailed(ex, fromVersion, toVersion);
                    // The rethrow only reaches the outer catch, which logs. UpdateAsync itself
                    // never throws to its caller.
                    throw;
                }
                finally
                {
                    // Flushing in finally sends telemetry on both success and failure.
                    telemetry.Flush();
                }
            }
            else
            {
                logger.LogInformation("[{ClassName}::{MethodName}] There is no need for an update at this time", nameof(AutoUpdater), nameof(UpdateAsync));
                telemetry.TrackUpdateSkipped(service.BaseVersion?.ToString() ?? "0.0.0");
                telemetry.Flush();
                toast.Hide();
                // Even with no update, the app is stopped and started again through start_app.bat.
                KillProcess(restart: true);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}::{MethodName}] Unable to update {Platform}. See tack trace for more information", nameof(AutoUpdater), nameof(UpdateAsync), service.Platform);
        }
    }

    /// <summary>
    /// Retrieve the complete archive from the remote host, changes permissions, unpacks and then deletes the archive.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel this task</param>
    internal async Task RetrieveAndUnpack(CancellationToken cancellationToken)
    {
        var executableDirectory = service.Common;
        // The archive name is the last segment of the base URL. For example,
        // ".../joyconnect/JoyConnect.Installer.1.2.3.x64.jca" gives
        // "JoyConnect.Installer.1.2.3.x64.jca".
        var file_name = client.BaseAddress.Segments.Length == 0 ? string.Empty : client.BaseAddress.Segments[^1];
        var directory_path = Path.Combine(executableDirectory, "archives");
        var file_path = Path.Combine(directory_path, file_name);
        logger.LogInformation("[{ClassName}::{MethodName}] Directory for unpacking set to: {Path}", nameof(AutoUpdater), nameof(RetrieveAndUnpack), directory_path);
        logger.LogInformation("[{ClassName}::{MethodName}] Full path set to: {Path}", nameof(AutoUpdater), nameof(RetrieveAndUnpack), file_path);

        if (configuration["QA"] == "true")
        {
            file_name = $"JoyConnect.Installer.{configuration["QAVersion"]}.{configuration["QAArch"]}.jca";
            var originalUrl = client.BaseAddress.AbsoluteUri;

            var testingFlagRegEx = @"(/joyconnect(?:-[^/]*)?)(/|$)";
            var testingFlagReplacement = "/joyconnect-testing/";
            var tempUpdatedUrl = Regex.Replace(originalUrl, testingFlagRegEx, testingFlagReplacement);
            // This replaces the last segment only when it contains "Installer." and ends in
            // ".jca". Otherwise the URL keeps its old file name while file_name and file_path
            // still use the QA name.
            var regex = @"/[^/]*Installer\.[^/]*\.jca$";
            var replacement = "/" + file_name;
            var updatedUrl = Regex.Replace(tempUpdatedUrl, regex, replacement);

            // HttpClient refuses BaseAddress changes once it has sent a request. This must
            // therefore stay before DownloadArchive, the first request on this client.
            client.BaseAddress = new Uri(updatedUrl);
            file_path = Path.Combine(directory_path, file_name);
        }

        try
        {
            if (!Directory.Exists(directory_path))
            {
                Directory.CreateDirectory(directory_path);
            }
            else
            {
                // Per-file delete failures stop the emptying loop but not the update; the error is
                // only reported.
                try
                {
                    foreach (var file in Directory.EnumerateFiles(directory_path))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    rollbar.Error(ex, service.BaseVersion.ToString());
                }
            }

            // The folder was just emptied, so an archive is found here only when its delete failed
            // above. That file is then reused instead of downloaded.
            if (!File.Exists(Path.Combine(directory_path, file_name)))
            {
                await DownloadArchive(file_path, cancellationToken);
            }

            // Read the JCA contents before deleting it to determine which files need desktop cleanup
            var jcaFileList = await CleanupDesktopFilesFromJCA(file_path);
            // The app is stopped, extracted, restarted and the archive deleted inside this call.
            // The registry steps below therefore run only after the restart batch has already run.
            ExtractAndRestartJoyConnect(file_path, executableDirectory, jcaFileList);

            // The universal edition skips the registry post-processing below.
            if (service.Platform == "JoyConnectUniversal")
            {
                // The universal edition returns before both registry steps.
                return;
            }

            // Remove any HKCU uninstall entries written for this publisher.
            RemoveHkcuJoyConnectUninstallEntries();

            // Stamp HKCU\Software\Lordedor\JoyConnect\JcaVersion with the version we just installed.
            WriteJcaVersion(service.UpdateInformationalVersion ?? service.UpdateVersion?.ToString() ?? string.Empty);
        }
        catch (InvalidDataException)
        {
            // Reached when extraction meets a corrupt zip. KillProcess has already stopped the app
            // by then, and files may be partly overwritten. There is only one retry, with no
            // desktop cleanup batch. A second failure here escapes to UpdateAsync rather than to
            // the sibling catch below.
            rollbar.Info("We have reached a protentional corruption in our archive. We will delete the file and try again.", service.BaseVersion.ToString());
            File.Delete(file_path);
            if (!File.Exists(file_path))
            {
                await DownloadArchive(file_path, cancellationToken);
            }
            // For InvalidDataException reset - we don't have an archive anymore so no JCA contents to read
            ExtractAndRestartJoyConnect(file_path, executableDirectory);
            if (service.Platform != "JoyConnectUniversal")
            {
                RemoveHkcuJoyConnectUninstallEntries();
                WriteJcaVersion(service.UpdateInformationalVersion ?? service.UpdateVersion?.ToString() ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            // The rethrow lets UpdateAsync record TrackUpdateFailed.
            rollbar.Error(ex, service.BaseVersion.ToString());
            logger.LogError(ex, "[{ClassName}::{MethodName}] Error while downloading or unpacking {FileName}.", nameof(AutoUpdater), nameof(RetrieveAndUnpack), file_name);
            throw;
        }
    }

    /// <summary>
    /// Removes HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\* subkeys whose
    /// Publisher value equals "Lordedor Ltd". The HKLM entries are not touched here.
    /// </summary>
    internal static void RemoveHkcuJoyConnectUninstallEntries()
    {
        const string uninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string expectedPublisher = "Lordedor Ltd";
        var removed = 0;

        try
        {
            using var hkcu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(uninstallRoot, writable: true);
            if (hkcu is null)
            {
                return;
            }

            // GetSubKeyNames returns an array snapshot, so deleting subkeys inside the loop does
            // not disturb the iteration.
            foreach (var subKeyName in hkcu.GetSubKeyNames())
            {
                try
                {
                    string? publisher;
                    using (var sub = hkcu.OpenSubKey(subKeyName))
                    {
                        publisher = sub?.GetValue("Publisher") as string;
                    }

                    // A missing or non-string Publisher gives null and never matches. The
                    // comparison ignores case.
                    if (string.Equals(publisher, expectedPublisher, StringComparison.OrdinalIgnoreCase))
                    {
                        // Tolerates a key that disappears between enumeration and deletion.
                        hkcu.DeleteSubKeyTree(subKeyName, throwOnMissingSubKey: false);
                        removed++;
                        Serilog.Log.Information($"Removed HKCU\\…\\Uninstall\\{subKeyName} (Publisher={expectedPublisher})");
                    }
                }
                catch (Exception ex)
                {
                    // One unreadable or protected entry is logged and skipped, so the remaining
                    // entries are still processed.
                    Serilog.Log.Warning(ex, $"Failed inspecting HKCU\\…\\Uninstall\\{subKeyName}");
                }
            }

            if (removed > 0)
            {
                Serilog.Log.Information($"RemoveHkcuJoyConnectUninstallEntries removed {removed} entries");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "RemoveHkcuJoyConnectUninstallEntries failed");
        }
    }

    /// <summary>
    /// Creates or updates HKCU\Software\Lordedor\JoyConnect\JcaVersion with the version string of the JCA we
    /// just applied.
    /// </summary>
    internal static void WriteJcaVersion(string version)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Lordedor\JoyConnect");
            // A null version is stored as an empty string. CreateSubKey can return null, in which
            // case nothing is written.
            key?.SetValue("JcaVersion", version ?? string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, $"WriteJcaVersion({version}) failed");
        }
    }

    /// <summary>
    /// Reads the contents of a JCA file, removes those files from the desktop and returns the set of file names to clean up.
    /// </summary>
    /// <param name="jcaFilePath">Path to the JCA file to analyze</param>
    /// <returns>The file names found in the JCA when at least one of them existed on the desktop, otherwise null</returns>
    internal async Task<HashSet<string>?> CleanupDesktopFilesFromJCA(string jcaFilePath)
    {
        try
        {
            logger.LogInformation("[{ClassName}::{MethodName}] Analyzing JCA file to determine files for desktop cleanup: {JCAPath}", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), jcaFilePath);

            var installFolder = service.Common;
            // When no desktop is resolved, nothing is read from the archive and null is returned,
            // so no batch is created later.
            var desktopPath = ResolveDesktopForCleanup(installFolder, nameof(CleanupDesktopFilesFromJCA));
            if (desktopPath is null)
            {
                return null;
            }

            // The default comparer is case-sensitive. Equal names from different archive folders
            // collapse into one desktop check.
            var jcaFiles = new HashSet<string>();

            // Read JCA contents (JCA is just a zip file)
            using (var fileStream = File.OpenRead(jcaFilePath))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        jcaFiles.Add(entry.Name);

                        // Also track just the filename part if it has a path
                        if (!string.IsNullOrEmpty(entry.FullName) && entry.FullName.Contains('/'))
                        {
                            var fileNameOnly = entry.FullName.Split('/')[^1];
                            jcaFiles.Add(fileNameOnly);
                        }
                    }
                }
            }

            // Also add known JoyConnect files that should always be checked
            jcaFiles.Add("AutoUpdater.exe");
            jcaFiles.Add("AutoUpdater.exe.config");
            jcaFiles.Add("AutoUpdater.pdb");
            // These names are checked even when the archive lacks them. Unlike the fixed list in
            // CleanupDesktopFiles, "{Platform}.exe" is checked only if the archive contains it.
            jcaFiles.Add($"{service.Platform}.lnk");

            logger.LogInformation("[{ClassName}::{MethodName}] Found {FileCount} files in JCA to check for desktop cleanup", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), jcaFiles.Count);

            int desktopCleanedCount = 0;
            var filesToCleanOnDesktop = new List<string>();

            // Check which files from the JCA actually exist on the desktop
            foreach (var fileName in jcaFiles)
            {
                var desktopFilePath = Path.Combine(desktopPath, fileName);
                if (IsSafeCleanupTarget(desktopFilePath, desktopPath, installFolder, nameof(CleanupDesktopFilesFromJCA)) && File.Exists(desktopFilePath))
                {
                    filesToCleanOnDesktop.Add(fileName);
                }
            }

            if (filesToCleanOnDesktop.Count > 0)
            {
                logger.LogWarning("[{ClassName}::{MethodName}] Found {FoundCount} JoyConnect files on desktop that need cleanup", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), filesToCleanOnDesktop.Count);

                foreach (var fileName in filesToCleanOnDesktop)
                {
                    var desktopFilePath = Path.Combine(desktopPath, fileName);
                    try
                    {
                        File.Delete(desktopFilePath);
                        desktopCleanedCount++;
                        logger.LogInformation("[{ClassName}::{MethodName}] Deleted desktop file: {FilePath}", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), desktopFilePath);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "[{ClassName}::{MethodName}] Failed to delete desktop file: {FilePath}", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), desktopFilePath);
                    }
                }
            }
            else
            {
                logger.LogInformation("[{ClassName}::{MethodName}] No JoyConnect files found on desktop - no cleanup needed", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA));
            }

            // Also check for archives folder separately since it's not a file in JCA
            var desktopArchivesFolder = Path.Combine(desktopPath, "archives");
            if (IsSafeCleanupTarget(desktopArchivesFolder, desktopPath, installFolder, nameof(CleanupDesktopFilesFromJCA)) && Directory.Exists(desktopArchivesFolder))
            {
                try
                {
                    Directory.Delete(desktopArchivesFolder, true);
                    logger.LogInformation("[{ClassName}::{MethodName}] Deleted desktop archives folder: {FolderPath}", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), desktopArchivesFolder);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "[{ClassName}::{MethodName}] Failed to delete desktop archives folder: {FolderPath}", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), desktopArchivesFolder);
                }
            }

            // The method returns every name from the archive, not only those found, so the later
            // batch retries all of them. It returns null when no file was found, and that
            // suppresses the batch. A deleted archives folder alone does not count.
            logger.LogInformation("[{ClassName}::{MethodName}] Desktop cleanup completed. Cleaned {CleanedCount} files", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA), desktopCleanedCount);

            // Return the JCA file names only when some of them were found on the desktop
            return filesToCleanOnDesktop.Count > 0 ? jcaFiles : null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}::{MethodName}] Error during JCA-based desktop cleanup", nameof(AutoUpdater), nameof(CleanupDesktopFilesFromJCA));
            rollbar.Error(ex, service.BaseVersion.ToString());
            // Any failure here, including a corrupt archive, yields null. The corrupt-archive
            // retry is triggered by extraction, not by this method.
            return null;
        }
    }

    /// <summary>
    /// Creates the necessary shortcuts on the users desktop and in the taskbar. It will also attempt to pin the application to the taskbar
    /// </summary>
    internal void CreateShortcuts()
    {
        try
        {
            logger.LogDebug("[{ClassName}::{MethodName}] Creating the necessary shortcuts", nameof(AutoUpdater), nameof(CreateShortcuts));
            manager.CreateShortcuts();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}::{MethodName}] Creating shortcuts have failed. See stack trace for more information", nameof(AutoUpdater), nameof(CreateShortcuts));
            rollbar.Error(ex, service.BaseVersion.ToString());
        }
    }

    /// <summary>
    /// Kills the process of JoyConnect through a generated batch file. Optionally it can also be configured to restart the JoyConnect executable.
    /// </summary>
    /// <param name="restart">An optional boolean that will result in a restart of JoyConnect</param>
    internal void KillProcess(bool restart = false)
    {
        try
        {
            var batExecutable = restart ? "start_app.bat" : "stop_app.bat";
            var batExePath = Path.Combine(service.Common, batExecutable);
            using (StreamWriter writer = new(batExePath))
            {
                writer.WriteLine("@echo off");
                writer.WriteLine("echo Stopping JoyConnect application...");
                // Kills every process with this image name, whatever its path. This is unlike
                // KillPreviousProcess, which filters by install location.
                writer.WriteLine($"taskkill /F /IM {service.Platform}.exe > nul 2>&1");
                writer.WriteLine("timeout /t 2 /nobreak > nul");

                if (restart)
                {
                    writer.WriteLine("echo Starting new process...");
                    var argsStr = string.Empty;
                    if (configuration.GetValue<bool>("StartClinical"))
                    {
                        argsStr = " --system emis";
                    }
                    // The empty "" is the window title for start. Without it the quoted executable
                    // path would be taken as the title. Example: Common "C:\Program
                    // Files\JoyConnect" and Platform "JoyConnect" give start "" "C:\Program
                    // Files\JoyConnect\JoyConnect.exe" --system emis.
                    var startCommand = $"start \"\" \"{Path.Combine(service.Common, $"{service.Platform}.exe")}\"" + argsStr;
                    writer.WriteLine(startCommand);
                }

                writer.WriteLine("echo Cleaning up...");
                // Self-deleting batch idiom: the script removes its own file after the last
                // command has run.
                writer.WriteLine("(goto) 2>nul & del \"%~f0\"");
            }

            var action = restart ? "restart" : "shutdown";

            logger.LogInformation("[{ClassName}::{MethodName}] {Action} configured and launching", nameof(AutoUpdater), nameof(KillProcess), action);

            // Creates an empty marker file, or truncates an existing one, only on the restart
            // path.
            if (restart)
                File.Create(Path.Combine(service.Common, "repaired")).Close();

            var startInfo = new ProcessStartInfo
            {
                FileName = batExePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var batProcess = Process.Start(startInfo);
            // This blocks until the batch ends, about 2 seconds plus taskkill. The relaunched app
            // is started with start, so it is not waited on.
            batProcess?.WaitForExit();
        }
        catch (Exception ex)
        {
            var action = restart ? "restarting" : "stopping";
            logger.LogError(ex, "[{ClassName}::{MethodName}] There was an error {Action} the process. See stack trace for more detail", nameof(AutoUpdater), nameof(KillProcess), action);
            rollbar.Error(ex, service.BaseVersion.ToString());
        }
    }

    /// <summary>
    /// Kills the previous processes that were spawned. It will iterate and kill processes within Program Files or ProgramData that are of the same nature as the Platform.
    /// </summary>
    internal void KillPreviousProcess()
    {
        try
        {
            var processes = Process.GetProcessesByName(service.Platform);

            // If no processes are running, there's nothing to do
            if (processes.Length == 0)
            {
                return;
            }

            foreach (var process in processes)
            {
                try
                {
                    try
                    {
                        // MainModule can throw Win32Exception for processes this one cannot
                        // inspect. Such processes are caught below and left running.
                        var executablePath = process.MainModule.FileName;

                        // Only kill the process if it's one of our JoyConnect executables
                        if (executablePath.Contains("Program Files", StringComparison.OrdinalIgnoreCase) ||
                            executablePath.Contains("ProgramData", StringComparison.OrdinalIgnoreCase))
                        {
                            // The path filter matches "Program Files" or "ProgramData" anywhere in
                            // the path, ignoring case. Copies run from other locations are never
                            // killed here.
                            DetectAndTrackLimbo(process, executablePath);
                            // Kill returns without waiting for the process to exit. Only
                            // Win32Exception is handled per process; any other exception ends the
                            // whole loop and is reported by the outer catch.
                            process.Kill();
                        }
                    }
                    catch (System.ComponentModel.Win32Exception w32ex) when (w32ex.NativeErrorCode == 5)
                    {
                        logger.LogWarning("Cannot access/kill process {ProcessName} (PID: {ProcessId}) - Access denied", process.ProcessName, process.Id);
                        rollbar.Warning($"Access denied killing process {process.ProcessName} (PID: {process.Id})", service.BaseVersion.ToString());
                        // Continue with other processes rather than failing completely
                    }
                    catch (System.ComponentModel.Win32Exception w32ex)
                    {
                        logger.LogWarning(w32ex, "Error trying to kill process {ProcessName} (PID: {ProcessId}): {Message}", process.ProcessName, process.Id, w32ex.Message);
                        rollbar.Warning($"Error killing process {process.ProcessName}: {w32ex.Message}", service.BaseVersion.ToString());
                        // Continue with other processes
                    }
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}::{MethodName}] There was an error killing the previous process. See stack trace for more detail", nameof(AutoUpdater), nameof(KillPreviousProcess));
            rollbar.Error(ex, service.BaseVersion.ToString());
        }
    }

    private void DetectAndTrackLimbo(Process process, string executablePath)
    {
        try
        {
            // A process with no main window is logged and tracked as limbo. One with a window is
            // treated as normal and only killed.
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                logger.LogInformation("[{ClassName}::{MethodName}] Found {ProcessName} (PID: {Pid}) with active window — normal state, will shut down for update", nameof(AutoUpdater), nameof(DetectAndTrackLimbo), process.ProcessName, process.Id);
                return;
            }

            TimeSpan? uptime = null;
            try
            {
                // StartTime can throw for processes without access. Uptime then stays null and is
                // logged as "unknown". A start 90 s ago logs "90s".
                uptime = DateTime.UtcNow - process.StartTime.ToUniversalTime();
            }
            catch
            {
                // Ignore - we may not have access to the start time
            }

            // Logging runs before the kill in the caller, so the event is recorded whatever the
            // kill does.
            logger.LogWarning("[{ClassName}::{MethodName}] LIMBO STATE DETECTED — {ProcessName} (PID: {Pid}) is running but has no main window. Path: '{Path}', Uptime: {Uptime}", nameof(AutoUpdater), nameof(DetectAndTrackLimbo), process.ProcessName, process.Id, executablePath, uptime.HasValue ? $"{uptime.Value.TotalSeconds:F0}s" : "unknown");

            // Track once before kill so the event is recorded regardless of kill outcome
            telemetry.TrackProcessLimboDetected(process.ProcessName, process.Id, executablePath, uptime);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[{ClassName}::{MethodName}] Could not inspect process {ProcessName} (PID: {Pid}) for limbo state", nameof(AutoUpdater), nameof(DetectAndTrackLimbo), process.ProcessName, process.Id);
        }
    }

    /// <summary>
    /// Sets up the HTTP request and downloads the archive to the file system
    /// </summary>
    /// <param name="file_path">The full file path to the archive on the file system</param>
    /// <param name="cancellationToken"></param>
    internal async Task DownloadArchive(string file_path, CancellationToken cancellationToken)
    {
        // Download the file through the safe HTTP handler
        var webStream = await safeHttp.GetStreamSafeAsync(client, string.Empty, nameof(DownloadArchive), cancellationToken);
        // Null means the handler gave up after its retries.
        if (webStream == null)
        {
            logger.LogError("[{ClassName}::{MethodName}] Failed to download archive after all retry attempts", nameof(AutoUpdater), nameof(DownloadArchive));
            throw new HttpRequestException("Failed to download update archive — network is unavailable.");
        }

        await using (webStream)
        await using (var fileStream = new FileStream(file_path, FileMode.Create, FileAccess.Write))
        {
            // FileMode.Create truncates any earlier file. A failed or cancelled copy leaves a
            // partial archive at file_path.
            await webStream.CopyToAsync(fileStream, cancellationToken);
        }
    }

    /// <summary>
    /// This method calls the KillProcess and extracts the contents to a directory and then updates the shortcuts and launches the JoyConnect.exe.
    /// </summary>
    /// <param name="file_path">The path to the file</param>
    /// <param name="directory_path">Directory where the file will be unpacked</param>
    internal void ExtractAndRestartJoyConnect(string file_path, string directory_path, HashSet<string>? jcaFileList = null)
    {
        // The app is stopped before extraction, because executables in use cannot be overwritten
        // on Windows.
        KillProcess();
        toast.ShowUnpacking();
        using (FileStream fileStream = File.OpenRead(file_path))
        using (ZipArchive archive = new(fileStream))
        {
            // Overwrite is on, so existing files are replaced in place. A failure part way through
            // leaves old and new files mixed.
            archive.ExtractToDirectory(directory_path, true);
        }

        try
        {
            // A failed delete is only warned about. The next RetrieveAndUnpack empties the
            // archives folder anyway.
            File.Delete(file_path);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to delete the JCA file");
            rollbar.Warning($"{ex.Message} | {ex.StackTrace}", service.BaseVersion.ToString());
        }
        logger.LogInformation("[{ClassName}::{MethodName}] Unpacked JCA to {Path} and deleted the JCA afterwards", nameof(AutoUpdater), nameof(RetrieveAndUnpack), file_path);
        CreateShortcuts();

        // Create cleanup batch file for any remaining files also during normal updates
        if (jcaFileList is { Count: > 0 })
        {
            // The batch is created only when the earlier JCA check found files on the desktop.
            CreateDesktopCleanupBatch(jcaFileList);
        }

        toast.ShowRestarting();
        // The restart comes last, after shortcuts and the cleanup batch, so the new app starts
        // from fully extracted files.
        KillProcess(restart: true);
    }

    /// <summary>
    /// Cleanup problematic files from the desktop that were left by previous version
    /// </summary>
    internal void CleanupDesktopFiles()
    {
        try
        {
            var installFolder = service.Common;
            var desktopPath = ResolveDesktopForCleanup(installFolder, nameof(CleanupDesktopFiles));
            if (desktopPath is null)
            {
                return;
            }

            // List of files to remove from the desktop
            var filesToRemove = new[]
            {
                "AutoUpdater.exe",
                "AutoUpdater.exe.config",
                "AutoUpdater.pdb",
                $"{service.Platform}.exe",
                $"{service.Platform}.lnk"
            };

            // Check which files exist on desktop and log what we find
            var foundFilesOnDesktop = new List<string>();
            foreach (var fileName in filesToRemove)
            {
                var desktopFilePath = Path.Combine(desktopPath, fileName);
                // The guard runs before the existence check, and all targets are collected before
                // anything is deleted.
                if (IsSafeCleanupTarget(desktopFilePath, desktopPath, installFolder, nameof(CleanupDesktopFiles)) && File.Exists(desktopFilePath))
                {
                    foundFilesOnDesktop.Add(desktopFilePath);
                }
            }

            // Check for archives folder separately
            var archivesFolder = Path.Combine(desktopPath, "archives");
            // The archives folder is judged by the same guard, since it is a directory rather than
            // a listed file.
            var foundArchivesFolder = IsSafeCleanupTarget(archivesFolder, desktopPath, installFolder, nameof(CleanupDesktopFiles)) && Directory.Exists(archivesFolder);

            if (foundFilesOnDesktop.Count > 0 || foundArchivesFolder)
            {
                logger.LogWarning("[{ClassName}::{MethodName}] Found {FileCount} JoyConnect files on desktop that need cleanup", nameof(AutoUpdater), nameof(CleanupDesktopFiles), foundFilesOnDesktop.Count + (foundArchivesFolder ? 1 : 0));

                // Remove individual files directly
                foreach (var filePath in foundFilesOnDesktop)
                {
                    try
                    {
                        File.Delete(filePath);
                        logger.LogInformation("[{ClassName}::{MethodName}] Deleted desktop file: {FilePath}", nameof(AutoUpdater), nameof(CleanupDesktopFiles), filePath);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "[{ClassName}::{MethodName}] Failed to delete desktop file: {FilePath}", nameof(AutoUpdater), nameof(CleanupDesktopFiles), filePath);
                    }
                }

                // Remove archives folder
                if (foundArchivesFolder)
                {
                    try
                    {
                        Directory.Delete(archivesFolder, true);
                        logger.LogInformation("[{ClassName}::{MethodName}] Deleted desktop archives folder: {FolderPath}", nameof(AutoUpdater), nameof(CleanupDesktopFiles), archivesFolder);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "[{ClassName}::{MethodName}] Failed to delete desktop archives folder: {FolderPath}", nameof(AutoUpdater), nameof(CleanupDesktopFiles), archivesFolder);
                    }
                }
            }
            else
            {
                logger.LogDebug("[{ClassName}::{MethodName}] No problematic JoyConnect files found on desktop", nameof(AutoUpdater), nameof(CleanupDesktopFiles));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}::{MethodName}] Error during desktop cleanup", nameof(AutoUpdater), nameof(CleanupDesktopFiles));
            rollbar.Error(ex, service.BaseVersion.ToString());
        }
    }

    /// <summary>
    /// Creates a batch file that can clean up desktop files after AutoUpdater exits
    /// </summary>
    internal void CreateDesktopCleanupBatch(HashSet<string>? jcaFiles = null)
    {
        try
        {
            var installFolder = service.Common;
            var desktopPath = ResolveDesktopForCleanup(installFolder, nameof(CreateDesktopCleanupBatch));
            if (desktopPath is null)
            {
                return;
            }

            var batchFileName = "cleanup_desktop.bat";
            var batchFilePath = Path.Combine(installFolder, batchFileName);

            logger.LogInformation("[{ClassName}::{MethodName}] Creating desktop cleanup batch file: {BatchPath}", nameof(AutoUpdater), nameof(CreateDesktopCleanupBatch), batchFilePath);

            // The batch lives in the install folder, not on the desktop, and is started without
            // waiting. The Process object is discarded.
            File.WriteAllLines(batchFilePath, BuildDesktopCleanupBatchLines(desktopPath, installFolder, jcaFiles));

            // Execute the batch file asynchronously before AutoUpdater exits
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = batchFilePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            logger.LogInformation("[{ClassName}::{MethodName}] Desktop cleanup batch file created and executed", nameof(AutoUpdater), nameof(CreateDesktopCleanupBatch));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}::{MethodName}] Error creating desktop cleanup batch file", nameof(AutoUpdater), nameof(CreateDesktopCleanupBatch));
            rollbar.Error(ex, service.BaseVersion.ToString());
        }
    }

    /// <summary>
    /// Builds the cleanup batch that removes leftover JoyConnect files from the desktop. Every deletion target is resolved against
    /// both the desktop and the install folder and guarded by <see cref="DesktopPathGuard.IsSafeCleanupTarget"/>, so a target is
    /// only written when it is genuinely a desktop file and never one in the install folder.
    /// </summary>
    /// <param name="desktopPath">The resolved, existing desktop directory.</param>
    /// <param name="installFolder">The JoyConnect install folder that cleanup must never touch.</param>
    /// <param name="jcaFiles">File names found inside the JCA. Null or empty falls back to the known JoyConnect file list.</param>
    internal List<string> BuildDesktopCleanupBatchLines(string desktopPath, string installFolder, HashSet<string>? jcaFiles)
    {
        // The batch outlives this process. It waits 3 seconds, force-kills any AutoUpdater.exe,
        // including this one if still running, and only then deletes desktop files that were
        // locked by it.
        var lines = new List<string>
        {
            "@echo off",
            "echo Cleaning up desktop files from previous JoyConnect installation...",
            "timeout /t 3 /nobreak > nul",
            "taskkill /F /IM AutoUpdater.exe > nul 2>&1",
            "timeout /t 1 /nobreak > nul"
        };

        IEnumerable<string> targets;
        if (jcaFiles is { Count: > 0 })
        {
            lines.Add("echo Cleaning files based on JCA contents...");
            targets = jcaFiles;
        }
        else
        {
            lines.Add("echo Cleaning known JoyConnect files...");
            targets = new[]
            {
                "AutoUpdater.exe",
                "AutoUpdater.exe.config",
                "AutoUpdater.pdb",
                $"{service.Platform}.exe",
                $"{service.Platform}.lnk"
            };
        }

        foreach (var fileName in targets)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                continue;
            }

            var desktopFilePath = Path.GetFullPath(Path.Combine(desktopPath, fileName));
            if (IsSafeCleanupTarget(desktopFilePath, desktopPath, installFolder, nameof(BuildDesktopCleanupBatchLines)))
            {
                // /F also removes read-only files. Output is discarded, so a missing file is
                // silently ignored.
                lines.Add($"del /F /Q \"{desktopFilePath}\" > nul 2>&1");
            }
        }

        var archivesFolder = Path.GetFullPath(Path.Combine(desktopPath, "archives"));
        if (IsSafeCleanupTarget(archivesFolder, desktopPath, installFolder, nameof(BuildDesktopCleanupBatchLines)))
        {
            lines.Add($"rmdir /S /Q \"{archivesFolder}\" > nul 2>&1");
        }

        lines.Add("echo Desktop cleanup completed.");
        lines.Add("timeout /t 2 /nobreak > nul");
        lines.Add("(goto) 2>nul & del \"%~f0\"");

        return lines;
    }

    /// <summary>
    /// Resolves the desktop directory used for cleanup, or null when cleanup must be skipped.
    /// </summary>
    private string? ResolveDesktopForCleanup(string installFolder, string methodName)
    {
        // The provider is called on each use, so replacing DesktopPathProvider takes effect on the
        // next cleanup call.
        var desktopPath = DesktopPathGuard.ResolveDesktopForCleanup(DesktopPathProvider(), installFolder, service.CurrentExecutionPath, out var reason);
        if (desktopPath is null)
        {
            logger.LogWarning("[{ClassName}::{MethodName}] Desktop cleanup skipped ({Reason}), nothing in the install folder is touched", nameof(AutoUpdater), methodName, reason);
        }

        return desktopPath;
    }

    /// <summary>
    /// True when a cleanup target is a genuine desktop file and not a protected file in the install folder. Refuses anything outside the desktop.
    /// </summary>
    private bool IsSafeCleanupTarget(string target, string desktopPath, string installFolder, string methodName)
    {
        // Every refusal is logged with the calling method's name, so skipped targets can be
        // traced.
        if (DesktopPathGuard.IsSafeCleanupTarget(target, desktopPath, installFolder))
        {
            return true;
        }

        logger.LogWarning("[{ClassName}::{MethodName}] Refused to clean {Target}: it is not on the desktop or it is in the install folder", nameof(AutoUpdater), methodName, target);

        return false;
    }
}
