namespace MiroNo.RhinoPlugin;

/// <summary>
/// Base URLs are fixed at type initialization; in debug mode, api-base-url.txt and
/// auth-base-url.txt in the app data folder can point them at a test server.
/// </summary>
public static class AiConfig
{
    private const string DefaultApiBaseUrl = "https://backend-service.example";

    public static string ApiBaseUrl { get; } = ResolveApiBaseUrl();

    public const string UserEmail = "anonymous@plugin-user.example";

    /// <summary>
    /// Base of the sign-in service: the Firebase hosts hang from it ("https://" + host + path),
    /// or, with an override, the emulator's layout (base + host + path).
    /// </summary>
    public static string AuthBaseUrl { get; } =
        UpdateService.DebugUrlOverride("auth-base-url.txt") is { } url ? url.TrimEnd('/') + "/" : "https://";

    private static string ResolveApiBaseUrl() =>
        UpdateService.DebugUrlOverride("api-base-url.txt")?.TrimEnd('/') ?? DefaultApiBaseUrl;
}
