using System.Text.Json;

namespace MiroNo.RhinoPlugin;

/// <summary>Fills the login page shared by the MiroNo add-ins with this host's name and sign-in endpoint.</summary>
internal static class HostAdaptations
{
    public static string ApplyToLoginPage(string html) => html
        .Replace("{{HOST_NAME}}", "Rhino")
        .Replace("{{SIGN_IN_URL}}", JsonSerializer.Serialize(
            AiConfig.AuthBaseUrl + "identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=" + AuthManager.FirebaseApiKey));
}
