/*
 * Works out where the updater's target application lives, which executable variant it runs, which
 * version is installed, whether an update should proceed and how the process was launched. The
 * install folder is the running process's directory, unless that directory is the desktop root;
 * then it is a registry install location or a ProgramData folder. Every property is recomputed on
 * each read, so each access touches the file system again, and resolving Common may create
 * directories. The update decision combines the installed file's version info with configuration
 * values and passes the comparison to UpdateDecision.
 */
using System.Diagnostics;
using System.IO;
using AutoUpdater.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Vanara.PInvoke;
using Vanara.Windows.Shell;

namespace AutoUpdater.Services;

internal class ConfigurationService : IConfigurationService
{
    #region Variables

    private readonly IConfiguration configuration;
    private readonly ILogger<ConfigurationService> logger;
    private readonly IRollbarService rollbar;

    #endregion

    #region Properties

    public string CurrentExecutionPath
    {
        get
        {
            // If MainModule is null, GetDirectoryName(null) returns null and
            // AppContext.BaseDirectory is used instead.
            var processPath = Process.GetCurrentProcess().MainModule?.FileName;
            return Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
        }
    }

    /// <summary>
    /// Not cached: every read reruns the desktop-root check, logs, and may create a directory.
    /// </summary>
    public string Common => GetCorrectInstallationPath();
    /// <summary>
    /// Parent of the install folder, e.g. Common "C:\ProgramData\JoyConnect" gives
    /// "C:\ProgramData".
    /// </summary>
    public string Base => Path.GetDirectoryName(Common);
    /// <summary>
    /// The file name follows Platform, e.g. Universal true gives
    /// "&lt;Common&gt;\JoyConnectUniversal.exe"; DisplayIcon resolves to the same file.
    /// </summary>
    public string ExecutablePath => Path.Combine(Common, Platform + ".exe");
    public string DisplayIcon => Path.Combine(Common, Platform + ".exe");

    public bool Installed => File.Exists(ExecutablePath);
    /// <summary>
    /// Convert.ToBoolean returns false for a missing (null) value, accepts "true" in any case and
    /// throws FormatException for other text.
    /// </summary>
    public bool Universal => Convert.ToBoolean(configuration["Universal"]);

    public string Platform => Universal ? "JoyConnectUniversal" : "JoyConnect";

    #endregion

    /// <summary>
    /// Logging UpdateVersion and BaseVersion here means construction already resolves the install
    /// path and reads the executable's version info.
    /// </summary>
    public ConfigurationService(IConfiguration configuration, ILogger<ConfigurationService> logger, IRollbarService rollbar)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.rollbar = rollbar;

        this.logger.LogInformation("[{ClassName}::{MethodName}] Update Version: {UpdateVersion}, Base Version: {BaseVersion}", nameof(ConfigurationService), nameof(ConfigurationService), UpdateVersion, BaseVersion);
    }

    #region Public methods

    public Version BaseVersion
    {
        get
        {
            // Stays "0.0.0" when the executable is missing or has an empty FileVersion.
            var version = "0.0.0";
            if (Installed)
            {
                logger.LogInformation("[ConfigurationService::BaseVersion] File exists at {FilePath}", ExecutablePath);

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(ExecutablePath);
                logger.LogInformation("[ConfigurationService::BaseVersion] File content: {JoyConnectVersion}", fileVersionInfo.FileVersion);

                if (!string.IsNullOrWhiteSpace(fileVersionInfo.FileVersion))
                {
                    version = fileVersionInfo.FileVersion;
                }
            }

            return Version.TryParse(version, out var baseVersion) ? baseVersion : new Version(0, 0, 0);
        }
    }

    /// <summary>
    /// A missing executable always continues; otherwise the version comparison in MustUpdate
    /// decides.
    /// </summary>
    public bool ContinueUpdate => !Installed || MustUpdate;
    /// <summary>
    /// Exact, case-sensitive match, so "True" gives false here, while Universal accepts it.
    /// </summary>
    public bool QARequest => configuration["QA"] == "true";

    /// <summary>
    /// Null when the key is missing or unparseable, and that null is passed on to UpdateDecision.
    /// </summary>
    public Version UpdateVersion => Version.TryParse(configuration["application_version"], out var applicationVersion)
        ? applicationVersion
        : null;

    public string UpdateInformationalVersion => configuration["informational_version"];

    /// <summary>
    /// Uses ProductVersion, not FileVersion, as the installed informational version; null when not
    /// installed or when reading fails.
    /// </summary>
    private string InstalledInformationalVersion
    {
        get
        {
            if (!Installed)
            {
                return null;
            }

            try
            {
                return FileVersionInfo.GetVersionInfo(ExecutablePath).ProductVersion;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "[ConfigurationService::InstalledInformationalVersion] Could not read ProductVersion from {Path}",
                    ExecutablePath);
                return null;
            }
        }
    }

    internal bool MustUpdate {
        get
        {
            // The installed and update values are passed as matching pairs: informational strings,
            // then parsed versions, then the QA flag.
            var check = UpdateDecision.Evaluate(
                InstalledInformationalVersion, UpdateInformationalVersion,
                BaseVersion, UpdateVersion, QARequest);
            logger.LogInformation("[ConfigurationService::MustUpdate] {Reason}", check.Reason);
            return check.ShouldUpdate;
        }
    }

    public bool IsRunningFromDesktopRoot
    {
        get
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return DesktopPathGuard.IsDesktopRoot(desktopPath, CurrentExecutionPath);
        }
    }

    public bool IsRunningFromDesktopSubfolder
    {
        get
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return DesktopPathGuard.IsInsideDesktopSubfolder(desktopPath, CurrentExecutionPath);
        }
    }

    /// <summary>
    /// Short-circuits, so the Start Menu folder is only checked when no desktop shortcut matches.
    /// </summary>
    public bool IsLaunchedFromShortcut => IsLaunchedFromDesktopShortcut || IsLaunchedFromStartMenuShortcut;

    public bool IsLaunchedFromDesktopShortcut
    {
        get
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return CheckForShortcutLaunch(desktopPath);
        }
    }

    public bool IsLaunchedFromStartMenuShortcut
    {
        get
        {
            // Looks in the per-user Start Menu under Programs\Joy, not in the common Start Menu.
            var startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Joy");
            return CheckForShortcutLaunch(startMenuPath);
        }
    }

    #endregion

    #region Private methods

    private string GetCorrectInstallationPath()
    {
        // Only the desktop root is redirected; a desktop subfolder falls through and is used as
        // the install path.
        if (IsRunningFromDesktopRoot)
        {
            logger.LogWarning("[ConfigurationService::GetCorrectInstallationPath] Desktop root is not allowed for installation, redirecting to safe location");

            var registryPath = GetInstallationPathFromRegistry();
            // The existence check is repeated because a registry entry can outlive its folder.
            if (!string.IsNullOrEmpty(registryPath) && Directory.Exists(registryPath))
            {
                logger.LogInformation("[ConfigurationService::GetCorrectInstallationPath] Found existing installation path from registry: {Path}", registryPath);
                return registryPath;
            }

            // The folder name is fixed to "JoyConnect" whatever Platform is.
            var defaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JoyConnect");
            logger.LogInformation("[ConfigurationService::GetCorrectInstallationPath] Using ProgramData as default fallback: {Path}", defaultInstallPath);

            if (!Directory.Exists(defaultInstallPath))
            {
                Directory.CreateDirectory(defaultInstallPath);
            }

            return defaultInstallPath;
        }

        logger.LogInformation("[ConfigurationService::GetCorrectInstallationPath] Using current execution path (location-agnostic): {Path}", CurrentExecutionPath);

        // CurrentExecutionPath is re-read on each use here, so each line may query the process
        // again.
        if (!Directory.Exists(CurrentExecutionPath))
        {
            logger.LogWarning("[ConfigurationService::GetCorrectInstallationPath] Current execution path doesn't exist, creating: {Path}", CurrentExecutionPath);
            Directory.CreateDirectory(CurrentExecutionPath);
        }

        return CurrentExecutionPath;
    }

    /// <summary>
    /// For each product code returned for the given code, it tries the 32-bit HKLM uninstall key,
    /// then the HKCU key. The first InstallLocation that names an existing folder wins. Any
    /// exception is logged and turns into null, as does finding nothing.
    /// </summary>
    private string GetInstallationPathFromRegistry()
    {
        try
        {
            foreach (var code in MsiProductStateValidator.GetProductCodes("{6FC61EC3-82F6-490F-9887-7D44188B1956}"))
            {
                using (var localMachine = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{code}"))
                {
                    if (localMachine != null)
                    {
                        var installLocation = localMachine.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
                        {
                            logger.LogInformation("[ConfigurationService::GetInstallationPathFromRegistry] Found installation in HKLM for key {Key}: {Path}", code, installLocation);
                            return installLocation;
                        }
                    }

                    // HKCU is still checked when the HKLM key exists but its InstallLocation is
                    // empty or points to a missing folder.
                    using var currentUser = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{code}");
                    if (currentUser != null)
                    {
                        var installLocation = currentUser.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
                        {
                            logger.LogInformation("[ConfigurationService::GetInstallationPathFromRegistry] Found installation in HKCU for key {Key}: {Path}", code, installLocation);
                            return installLocation;
                        }
                    }
                }

            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[ConfigurationService::GetInstallationPathFromRegistry] Failed to read installation path from registry");
        }

        return null;
    }

    /// <summary>
    /// Checks both shortcut names whatever Platform is. It returns true if either shortcut's target
    /// lies in the current execution directory. A missing folder or any exception gives false.
    /// </summary>
    private bool CheckForShortcutLaunch(string shortcutDirectory)
    {
        try
        {
            if (!Directory.Exists(shortcutDirectory))
            {
                return false;
            }

            var regularShortcutPath = Path.Combine(shortcutDirectory, "JoyConnect.lnk");
            var universalShortcutPath = Path.Combine(shortcutDirectory, "JoyConnectUniversal.lnk");

            foreach (var shortcutPath in new[] { regularShortcutPath, universalShortcutPath })
            {
                if (File.Exists(shortcutPath))
                {
                    if (IsShortcutPointingToCurrentLocation(shortcutPath))
                    {
                        logger.LogInformation("[ConfigurationService::CheckForShortcutLaunch] Detected launch from shortcut: {ShortcutPath}", shortcutPath);
                        return true;
                    }
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[ConfigurationService::CheckForShortcutLaunch] Error checking for shortcut launch from: {Directory}", shortcutDirectory);
            return false;
        }
    }

    private bool IsShortcutPointingToCurrentLocation(string shortcutPath)
    {
        try
        {
            // Resolves the link without UI and with a zero timeout, so an unresolvable target
            // surfaces as an exception or empty path rather than a prompt.
            using var shellLink = new ShellLink(shortcutPath, LinkResolution.NoUI, HWND.NULL, TimeSpan.Zero);
            using var target = shellLink.Target;
            var targetPath = target.FileSystemPath;

            if (!string.IsNullOrEmpty(targetPath))
            {
                var targetDirectory = Path.GetDirectoryName(targetPath) ?? string.Empty;
                // Compares directories, not files, ignoring case, e.g. target
                // "C:\Apps\Joy\JoyConnect.exe" matches a process running from "C:\apps\joy".
                var shortcutPointsToCurrentLocation = targetDirectory.Equals(CurrentExecutionPath, StringComparison.OrdinalIgnoreCase);
                if (shortcutPointsToCurrentLocation)
                {
                    logger.LogInformation("[ConfigurationService::IsShortcutPointingToCurrentLocation] Shortcut target matches current location: {TargetPath}", targetPath);
                }

                return shortcutPointsToCurrentLocation;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[ConfigurationService::IsShortcutPointingToCurrentLocation] Error reading shortcut: {ShortcutPath}", shortcutPath);
        }

        // Reached when the target has no file system path or reading the link threw.
        return false;
    }

    #endregion
}
