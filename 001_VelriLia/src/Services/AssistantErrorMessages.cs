/*
 * Maps an HTTP status and an optional JSON error body to a localized message. A string "code"
 * property in the body refines the message for 502 and 429.
 */
using System.Text.Json;

namespace VelriLia.Services;

public static class AssistantErrorMessages
{
    public static string FromResponse(int status, byte[] body)
    {
        string? code = null;
        // Larger or malformed bodies leave code null, so only the status chooses the message.
        if (body.Length <= 4096)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("code", out var c) &&
                    c.ValueKind == JsonValueKind.String) code = c.GetString();
            }
            catch (JsonException) { }
        }
        if (status == 502 && code == "AI-OUTPUT") return L.Get("S0805");
        if (status == 429 && code == "AI-DAILY-LIMIT") return L.Get("S0412");
        // For example, 429 with "AI-DAILY-LIMIT" returned earlier, 429 with any other code lands
        // here, and unlisted statuses such as 500 get the default.
        return status switch
        {
            429 => L.Get("S0621"),
            502 => L.Get("S1389"),
            504 => L.Get("S0849"),
            400 => L.Get("S1295"),
            _ => L.Get("S0136")
        };
    }
}
