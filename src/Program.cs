/*
 * Builds the host from AutoUpdater.json and the command line, fetches the update manifest, adds
 * the manifest's values to the configuration and then runs the updater. The ArchiveClient and all
 * services are registered before the manifest is read, but IAutoUpdater is resolved only after the
 * manifest's values are in the configuration. The exit code is 1 when the manifest cannot be
 * fetched and 0 after an update run.
 */
using AutoUpdater;
using AutoUpdater.Interfaces;
using AutoUpdater.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

// -manifest is taken off first; the remaining switches (--QA, --QAVersion, --QAArch, --Universal, --StartClinical) win over the AutoUpdater.json.
var (manifestOverride, remaining) = ManifestSource.ExtractSwitch(args);

var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
// A missing JSON file throws because it is not optional. The command line is added after the file,
// so a switch given there overrides the same key in the file.
builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "AutoUpdater.json"), optional: false).AddCommandLine(remaining);
Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).CreateLogger();
builder.Services.AddSerilog();
// The lambda runs when the named client is created, not at registration. So archive_url is read
// from the configuration as it stands at that time, including values added later.
builder.Services.AddHttpClient("ArchiveClient", client => client.BaseAddress = new Uri(builder.Configuration["archive_url"]!));
builder.Services.AddSingleton<IRollbarService, RollbarService>();
builder.Services.AddSingleton<IConfigurationService, ConfigurationService>();
builder.Services.AddSingleton<ITelemetryService, TelemetryService>();
builder.Services.AddSingleton<IToastNotificationService, ToastNotificationService>();
builder.Services.AddSingleton<IShortcutManager, ShortcutManager>();
builder.Services.AddSingleton<IDatabaseRepairService, DatabaseRepairService>();
builder.Services.AddSingleton<IAutoUpdater, AutoUpdater.Services.AutoUpdater>();

using var host = builder.Build();
var logger = host.Services.GetRequiredService<ILogger<Program>>();
try
{
    var manifest = ManifestSource.Resolve(builder.Configuration["ManifestUrl"]!, manifestOverride);
    logger.LogInformation("[{ClassName}::{MethodName}] Manifest {Uri}: {Detail}", nameof(Program), "Main", manifest.Uri, manifest.Detail);

    using var http = new HttpClient();
    // Makes three attempts with the default wait of 2 seconds: at most three GET requests and two
    // waits. The HttpClient has no base address, so the manifest URI has to be absolute.
    var stream = await new SafeHttpHandler(logger, 3, null).GetStreamSafeAsync(http, manifest.Uri, nameof(Program), CancellationToken.None);
    if (stream is null)
    {
        logger.LogError("[{ClassName}::{MethodName}] The manifest {Uri} cannot be had, nothing is updated", nameof(Program), "Main", manifest.Uri);
        return 1;
    }

    using (var reader = new StreamReader(stream))
    {
        // The manifest's values (application_version, informational_version, archive_url) are read by ConfigurationService and the ArchiveClient.
        builder.Configuration.AddInMemoryCollection(ManifestSource.Values(await reader.ReadToEndAsync())!);
    }

    // An exception from the update is not caught here, but the finally block still flushes the
    // log.
    await host.Services.GetRequiredService<IAutoUpdater>().UpdateAsync(CancellationToken.None);
    return 0;
}
finally
{
    await Log.CloseAndFlushAsync();
}
