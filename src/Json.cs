using System.Text.Json;

namespace PMHLauncher;

public static class Json
{
    // The server's JSON, state.json and settings.json all use snake_case names.
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
