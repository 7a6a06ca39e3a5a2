/*
 * Turns each update step into a fixed message under the title AutoUpdater, logs it at Debug level
 * and hands it to NotificationCentre, which prints it as "[toast] AutoUpdater: message". Hide logs
 * and clears the message. ShowUpdating puts the version into the text, so 2.1.0 gives "Updating to
 * version 2.1.0...".
 */
using AutoUpdater.Interfaces;
using AutoUpdater.Stubs;
using Microsoft.Extensions.Logging;

namespace AutoUpdater.Services;

/// <summary>
/// Shows a toast for each step of the update, so the user understands what is going on.
/// </summary>
internal class ToastNotificationService : IToastNotificationService
{
    private const string Title = "AutoUpdater";
    private readonly ILogger<ToastNotificationService> logger;

    public ToastNotificationService(ILogger<ToastNotificationService> logger)
    {
        this.logger = logger;
    }

    public void ShowChecking() => Show("Checking for updates...");

    public void ShowUpdating(string version) => Show($"Updating to version {version}...");

    public void ShowUnpacking() => Show("Unpacking the update...");

    public void ShowRestarting() => Show("Restarting the application...");

    public void Hide()
    {
        logger.LogDebug("[{ClassName}::{MethodName}] Hiding the toast", nameof(ToastNotificationService), nameof(Hide));
        NotificationCentre.Clear();
    }

    private void Show(string message)
    {
        logger.LogDebug("[{ClassName}::{MethodName}] {Message}", nameof(ToastNotificationService), nameof(Show), message);
        NotificationCentre.Show(Title, message);
    }
}
