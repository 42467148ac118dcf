using System.Text.Json;

namespace Garneno.Llm.Sanitizing;

/// <summary>Turns a provider's error body into the short text an exception message carries.</summary>
public static class ProviderErrorText
{
    /// <summary>The error message inside an error body (<c>{"error":{"message":…}}</c> and the like),
    /// else the body cut to 500 characters, so a provider's HTML error page never floods a message.</summary>
    public static string Extract(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
            {
                root = root[0];
            }
            if (root.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                {
                    return error.GetString()!;
                }
                if (error.TryGetProperty("message", out var message))
                {
                    return message.GetString() ?? body;
                }
            }
            if (root.TryGetProperty("message", out var top) && top.ValueKind == JsonValueKind.String)
            {
                return top.GetString()!;
            }
        }
        catch (JsonException)
        {
        }
        return body.Length > 500 ? body[..500] : body;
    }
}
