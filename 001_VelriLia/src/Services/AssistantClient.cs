/*
 * Sends the user's message and local time zone to the assistant service and returns the plan it
 * proposes, after checks on its shape. The request is refused before any network call when the AI
 * privacy preference is off. The request object comes from CloudAccountService, and this method
 * adds only the JSON body. A 401 response expires the preview session. Other failures pass a
 * size-capped error body to AssistantErrorMessages. A successful body is capped at 32768 bytes,
 * then deserialized and validated.
 */
using System.Net.Http.Json;
using System.Net;
using System.Text.Json;
using VelriLia.Models;

namespace VelriLia.Services;

public sealed class AssistantClient
{
    /// <summary>
    /// Shared across all calls. Redirects are not followed, so a 3xx reply is not a success status
    /// and takes the error path. Each request times out after 40 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(40) };

    public async Task<AssistantPlan> PlanAsync(string message, CancellationToken token)
    {
        if (!PrivacyPreferences.AI) throw new InvalidOperationException(L.Get("PrivacyAiBlocked"));
        using var request = await CloudAccountService.Current.CreateAssistantRequestAsync(token);
        var timeZone = TimeZoneInfo.Local.Id;
        // A Windows zone id becomes its IANA name. If Local.Id is not a Windows id, the conversion
        // fails and the id is sent unchanged.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZone, out var iana))
            timeZone = iana;
        request.Content = JsonContent.Create(new { message, timeZone });
        // Only the headers are awaited here, so each body below is streamed and its size can be
        // capped.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await CloudAccountService.Current.ExpirePreviewSessionAsync(request);
            throw new InvalidOperationException(L.Get("S1372"));
        }
        if (!response.IsSuccessStatusCode)
        {
            await using var errorStream = await response.Content.ReadAsStreamAsync(token);
            using var errorBody = new MemoryStream();
            var chunk = new byte[1024];
            int read;
            // The length is checked before each read, so up to one more 1024-byte chunk can arrive
            // after the buffer passes 4096 bytes, for at most 5120 bytes.
            while (errorBody.Length <= 4096 && (read = await errorStream.ReadAsync(chunk, token)) > 0)
                errorBody.Write(chunk, 0, read);
            throw new InvalidOperationException(AssistantErrorMessages.FromResponse((int)response.StatusCode, errorBody.ToArray()));
        }
        await using var successStream = await response.Content.ReadAsStreamAsync(token);
        using var body = new MemoryStream();
        {
            var chunk = new byte[4096];
            int read;
            while ((read = await successStream.ReadAsync(chunk, token)) > 0)
            {
                // Stops before writing. For example, 30000 bytes already buffered plus a 4096-byte
                // read would be 34096, which is over 32768, so it throws.
                if (body.Length + read > 32768) throw new InvalidDataException();
                await body.WriteAsync(chunk.AsMemory(0, read), token);
            }
            var plan = JsonSerializer.Deserialize<AssistantPlan>(body.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The checks reject a null plan, a schema version other than 2, a plan already marked
            // executed, non-object Parameters, and a RequestId that is not exactly 16 lowercase
            // hex characters.
            if (plan is null || plan.SchemaVersion != 2 || plan.Executed ||
                plan.Parameters.ValueKind != JsonValueKind.Object || !System.Text.RegularExpressions.Regex.IsMatch(plan.RequestId, "^[a-f0-9]{16}$"))
                throw new InvalidDataException();
            return plan;
        }
    }
}
