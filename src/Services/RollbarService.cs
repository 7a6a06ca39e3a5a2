using AutoUpdater.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Rollbar;

namespace AutoUpdater.Services;

/// <summary>
/// Reports to Rollbar, set up once from the Rollbar section of the AutoUpdater.json.
/// </summary>
internal class RollbarService : IRollbarService, IDisposable
{
    private readonly ILogger<RollbarService> logger;

    public RollbarService(IConfiguration configuration, ILogger<RollbarService> logger)
    {
        this.logger = logger;
        if (RollbarInfrastructure.Instance.IsInitialized)
        {
            return;
        }

        var config = new RollbarInfrastructureConfig(configuration["Rollbar:AccessToken"], configuration["Rollbar:Environment"]);
        config.RollbarLoggerConfig.RollbarDestinationOptions.Reconfigure(
            new RollbarDestinationOptions(configuration["Rollbar:AccessToken"], configuration["Rollbar:Environment"], configuration["Rollbar:EndPoint"]));
        RollbarInfrastructure.Instance.Init(config);
        // The connectivity monitor counts a machine without internet as offline and would hold every item back.
        RollbarInfrastructure.Instance.ConnectivityMonitor?.Disable();
        this.logger.LogInformation("[{ClassName}::{MethodName}] Rollbar reports to {EndPoint}", nameof(RollbarService), nameof(RollbarService), configuration["Rollbar:EndPoint"]);
    }

    public void Error(Exception exception, string version) =>
        RollbarLocator.RollbarInstance.Error(exception, Custom(version));

    public void Info(string message, string version) =>
        RollbarLocator.RollbarInstance.Info(message, Custom(version));

    public void Warning(string message, string version) =>
        RollbarLocator.RollbarInstance.Warning(message, Custom(version));

    /// <summary>
    /// Items are sent in the background: the queue gets a few seconds to drain before the program ends.
    /// </summary>
    public void Dispose()
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (RollbarInfrastructure.Instance.QueueController?.GetTotalPayloadCount() > 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }
    }

    private static Dictionary<string, object?> Custom(string version) => new() { ["version"] = version };
}
