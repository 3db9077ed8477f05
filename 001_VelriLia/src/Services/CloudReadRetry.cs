/*
 * Sends a read-only GET or HEAD request up to three times within one 45-second budget. It retries
 * on 429, 502, 503 and 504 responses, on transport failures that carry no status, and on
 * cancellations not caused by the budget. Between attempts it waits the attempt number in seconds,
 * or a longer Retry-After of up to ten seconds.
 */
using System.Net;
using System.Net.Http.Headers;
namespace VelriLia.Services;

internal static class CloudReadRetry
{
    internal static async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        Func<HttpRequestMessage> createRequest,
        CancellationToken cancellationToken = default,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The delay can be replaced so that callers can avoid real waits.
        delay ??= Task.Delay;
        // Linking keeps caller cancellation working, and the 45-second cap covers both the sends
        // and the waits.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(45));
        for (var attempt = 1; ; attempt++)
        {
            budget.Token.ThrowIfCancellationRequested();
            // The base wait grows linearly: 1 s after the first attempt and 2 s after the second.
            var wait = TimeSpan.FromSeconds(attempt);
            // A fresh request is built on each attempt because HttpClient rejects a request
            // message that has already been sent.
            using var request = createRequest();
            if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
            {
                throw new InvalidOperationException("Only safe reads can be retried.");
            }

            try
            {
                var response = await client.SendAsync(request, budget.Token).ConfigureAwait(false);
                // The third attempt returns whatever arrives, including a retryable status.
                if (attempt >= 3 || response.StatusCode is not (HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
                {
                    return response;
                }

                var retry = response.Headers.RetryAfter;
                // Delta is preferred; an absolute Date becomes the remaining time, and a past date
                // gives a negative value that never replaces the base wait.
                var retryDelay = retry?.Delta ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
                // A server asking for more than 10 s gets its response passed back instead of a
                // long wait.
                if (retryDelay > TimeSpan.FromSeconds(10))
                {
                    return response;
                }

                // For example, on attempt 1 a Retry-After of 4 s waits 4 s, while 0 s keeps the 1
                // s base.
                if (retryDelay is { } requested && requested > wait)
                {
                    wait = requested;
                }

                response.Dispose();
            }
            catch (HttpRequestException error) when (attempt < 3 && error.StatusCode is null)
            {
            }
            catch (TaskCanceledException) when (attempt < 3 && !budget.IsCancellationRequested)
            {
            }

            // This is reached only after a disposed retryable response or a swallowed transient
            // exception; cancelling the budget during the wait throws instead of sending again.
            await delay(wait, budget.Token).ConfigureAwait(false);
        }
    }
}
