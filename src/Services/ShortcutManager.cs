using AutoUpdater.Interfaces;
using Microsoft.Extensions.Logging;
using Vanara.Windows.Shell;

namespace AutoUpdater.Services;

/// <summary>
/// Creates the application's shortcuts on the user's desktop, in the Start menu and in the taskbar pinning.
/// </summary>
internal class ShortcutManager : IShortcutManager
{
    private readonly ILogger<ShortcutManager> logger;
    private readonly IConfigurationService service;

    /// <param name="logger">Serilog logging service configured through the AutoUpdater.json</param>
    /// <param name="service">The IConfigurationService that names the executable, its folder and its icon</param>
    public ShortcutManager(ILogger<ShortcutManager> logger, IConfigurationService service)
    {
        this.logger = logger;
        this.service = service;
    }

    /// <summary>
    /// Writes &lt;Platform&gt;.lnk to the desktop, the Start menu's Programs\Joy folder and the taskbar's pinned folder.
    /// </summary>
    public void CreateShortcuts()
    {
        // Common resolves the install folder anew on every read, so the link's values are read once for all three.
        var link = (Name: service.Platform + ".lnk", Target: service.ExecutablePath, WorkingDirectory: service.Common, Icon: service.DisplayIcon);
        CreateShortcut(Environment.SpecialFolder.DesktopDirectory, string.Empty, link);
        CreateShortcut(Environment.SpecialFolder.StartMenu, Path.Combine("Programs", "Joy"), link);
        CreateShortcut(Environment.SpecialFolder.ApplicationData, Path.Combine("Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"), link);
    }

    private void CreateShortcut(Environment.SpecialFolder root, string subfolder, (string Name, string Target, string WorkingDirectory, string Icon) link)
    {
        var rootPath = Environment.GetFolderPath(root);
        if (string.IsNullOrEmpty(rootPath))
        {
            logger.LogWarning("[{ClassName}::{MethodName}] {Folder} has no path on this system, its shortcut is skipped", nameof(ShortcutManager), nameof(CreateShortcut), root);
            return;
        }

        var folder = Path.Combine(rootPath, subfolder);
        Directory.CreateDirectory(folder);
        var linkFile = Path.Combine(folder, link.Name);
        ShellLink.Create(linkFile, link.Target, link.WorkingDirectory, link.Icon);
        logger.LogInformation("[{ClassName}::{MethodName}] Created shortcut {LinkFile}", nameof(ShortcutManager), nameof(CreateShortcut), linkFile);
    }
}
