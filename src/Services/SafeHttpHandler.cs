using Microsoft.Extensions.Logging;

namespace AutoUpdater.Services;

/// <summary>
/// Gets a response body with a fixed number of attempts, so a short network outage does not fail the update.
/// </summary>
internal class SafeHttpHandler
{
    private readonly ILogger? logger;
    private readonly int attempts;
    private readonly TimeSpan delay;

    /// <param name="logger">Logs each failed attempt; may be null</param>
    /// <param name="attempts">How many GET requests are made at the most</param>
    /// <param name="delay">The wait before the next attempt, 2 seconds when null</param>
    public SafeHttpHandler(ILogger? logger, int attempts, TimeSpan? delay)
    {
        this.logger = logger;
        this.attempts = attempts;
        this.delay = delay ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Gets <paramref name="requestUri"/>, relative to the client's BaseAddress (empty is the base address itself).
    /// </summary>
    /// <returns>The body stream of the first successful attempt, or null once every attempt failed</returns>
    public async Task<Stream?> GetStreamSafeAsync(HttpClient client, string requestUri, string caller, CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStreamAsync(cancellationToken);
                }

                response.Dispose();
                logger?.LogWarning("[{ClassName}::{MethodName}] Attempt {Attempt} of {Attempts} for {Caller} answered {StatusCode}", nameof(SafeHttpHandler), nameof(GetStreamSafeAsync), attempt, attempts, caller, (int)response.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                logger?.LogWarning(ex, "[{ClassName}::{MethodName}] Attempt {Attempt} of {Attempts} for {Caller} failed", nameof(SafeHttpHandler), nameof(GetStreamSafeAsync), attempt, attempts, caller);
            }

            if (attempt < attempts)
            {
                await Task.Delay(delay, cancellationToken);
            }
        }

        return null;
    }
}
