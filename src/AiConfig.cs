using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// Base URL is fixed at type initialization; ResolveApiBaseUrl currently always returns the
/// default.
/// </summary>
public static class AiConfig
{
    private const string DefaultApiBaseUrl = "https://backend-service.example";

    public static string ApiBaseUrl { get; } = ResolveApiBaseUrl();

    public const string UserEmail = "anonymous@plugin-user.example";

    private static string ResolveApiBaseUrl() => DefaultApiBaseUrl;
}
