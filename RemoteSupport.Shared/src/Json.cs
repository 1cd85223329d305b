using System.Text.Json;

namespace RemoteSupport.Shared;

/// The one JSON shape the programs and the server agree on: camelCase names, read case-insensitively.
public static class Json
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
