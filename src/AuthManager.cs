/*
 * Signs the user in through a browser page served by a short-lived loopback listener, then keeps
 * the session in static fields that every caller shares. SignInAsync answers GET requests with the
 * login page and accepts a POST to /callback carrying the state nonce, tokens and email; it stores
 * them and writes the refresh token to disk through Persist. The static constructor restores that
 * refresh token through LoadPersisted, so IsSignedIn can already be true with no ID token cached.
 * GetIdTokenAsync returns the cached ID token until it expires; otherwise it exchanges the refresh
 * token under a one-slot semaphore, and a 400, 401 or 403 reply signs the user out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// Firebase sign-in for the plugin.
///
/// Login is browser-based: a loopback HTTP listener on an ephemeral port serves the login page and checks a state
/// nonce; the page returns its result via a local POST.
///
/// Sign-in is persisted locally (refresh token in a DPAPI-protected auth.json) and the ID token is refreshed when
/// needed; GetIdTokenAsync returns null when nobody is signed in.
/// </summary>
public static class AuthManager
{
    internal const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";

    /// <summary>
    /// One client serves every token refresh, and its 30-second timeout bounds each refresh call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Only one refresh request runs at a time; the fast paths in GetIdTokenAsync read the fields
    /// without taking this gate.
    /// </summary>
    private static readonly SemaphoreSlim TokenGate = new(1, 1);

    private static string? _email;
    private static string? _refreshToken;
    private static string? _idToken;
    /// <summary>
    /// MinValue means there is no usable ID token, because the check that now is earlier fails and
    /// forces a refresh. SignOut and InvalidateIdToken reset the field to this value.
    /// </summary>
    private static DateTime _idTokenExpiresUtc = DateTime.MinValue;

    static AuthManager() => LoadPersisted();

    /// <summary>
    /// Signed-in status rests only on the refresh token, so a session restored from disk counts as
    /// signed in before any ID token has been fetched.
    /// </summary>
    public static bool IsSignedIn => _refreshToken != null;
    public static string? CurrentEmail => _email;

    private static string AuthFilePath => Path.Combine(PluginPaths.AppDataDir, "auth.json");

    /// <summary>
    /// The login page is looked up in a Resources folder beside the plugin assembly.
    /// </summary>
    private static string LoginPagePath => Path.Combine(Path.GetDirectoryName(typeof(AuthManager).Assembly.Location) ?? "", "Resources", "addin-login.html");

    /// <summary>Opens the browser-based login page; returns the signed-in email on success.</summary>
    public static async Task<string> SignInAsync(CancellationToken ct = default)
    {
        // The page is read before the listener or browser starts, so a missing page file throws
        // without opening anything.
        string loginHtml = HostAdaptations.ApplyToLoginPage(File.ReadAllText(LoginPagePath));

        // 16 random bytes give a 32-character hex nonce; the browser receives it in the URL and
        // the page must send it back in the POST body.
        string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var listener = new HttpListener();
        // Port 0 asks the OS for an unused loopback port.
        int port = GetFreePort();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();

        // UseShellExecute opens the URL in the default browser instead of trying to run it as a
        // program.
        Process.Start(new ProcessStartInfo($"http://localhost:{port}/?state={state}") { UseShellExecute = true });

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller's token or the five-minute limit stops the listener, which makes the
        // pending GetContextAsync throw; the catch below turns that into a TimeoutException.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        timeout.Token.Register(() => { try { listener.Stop(); } catch { } });

        try
        {
            while (true)
            {
                HttpListenerContext ctx = await listener.GetContextAsync();
                string path = ctx.Request.Url?.AbsolutePath ?? "/";

                // Every GET, whatever its path, gets the login page, so a reload of the tab is
                // also answered with HTML.
                if (ctx.Request.HttpMethod == "GET")
                {
                    await WriteHtmlAsync(ctx.Response, loginHtml);
                    continue;
                }

                if (ctx.Request.HttpMethod == "POST" && path == "/callback")
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding)) body = await reader.ReadToEndAsync();
                    // The body is parsed as form-urlencoded, for example
                    // "state=...&idToken=...&refreshToken=...&email=...".
                    NameValueCollection q = System.Web.HttpUtility.ParseQueryString(body);

                    // A wrong nonce gets a 400 reply, but the loop keeps listening, so the real
                    // page can still post within the time limit.
                    if (q["state"] != state)
                    {
                        await WriteHtmlAsync(ctx.Response, "<h3>Sign-in rejected (state mismatch). Close this tab and try again from Rhino.</h3>", 400);
                        continue;
                    }

                    string? idToken = q["idToken"];
                    string? refreshToken = q["refreshToken"];
                    string? emailParam = q["email"];
                    if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(emailParam))
                    {
                        await WriteHtmlAsync(ctx.Response, "<h3>Sign-in failed (missing tokens). Close this tab and try again from Rhino.</h3>", 400);
                        continue;
                    }

                    _email = emailParam.Trim().ToLowerInvariant();
                    _refreshToken = refreshToken;
                    _idToken = idToken;
                    // The posted tokens carry no expiry, so 50 minutes is assumed; after that,
                    // GetIdTokenAsync refreshes.
                    _idTokenExpiresUtc = DateTime.UtcNow.AddMinutes(50);
                    Persist();

                    await WriteHtmlAsync(ctx.Response,
                        "<div style=\"font-family:Segoe UI,Arial;text-align:center;margin-top:80px;\"><h2 style=\"color:#00a6cc;\">Signed in as " +
                        System.Net.WebUtility.HtmlEncode(_email) + "</h2><p>You can close this tab and return to Rhino.</p></div>");
                    return _email;
                }

                // Any other method or path gets a 404, and the loop waits for the next request.
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }
        catch (Exception) when (timeout.Token.IsCancellationRequested)
        {
            // Only failures that occur once the token is cancelled become TimeoutException; other
            // exceptions pass through unchanged.
            throw new TimeoutException("Sign-in timed out or was cancelled.");
        }
        finally
        {
            // Stopping a listener that the cancel callback already stopped is harmless here,
            // because errors are swallowed.
            try { listener.Stop(); } catch { }
        }
    }

    public static void SignOut()
    {
        _email = null;
        _refreshToken = null;
        _idToken = null;
        _idTokenExpiresUtc = DateTime.MinValue;
        // Memory is cleared even if the delete fails; in that case the file stays and the static
        // constructor restores it on the next load.
        try { if (File.Exists(AuthFilePath)) File.Delete(AuthFilePath); } catch { }
    }

    /// <summary>
    /// Returns a valid ID token, refreshing it via the Firebase Secure Token API when needed. Returns null when nobody
    /// is signed in; throws InvalidOperationException with a friendly message when the stored sign-in has expired or the
    /// refresh fails (the stored sign-in is dropped when it has expired).
    /// </summary>
    public static async Task<string?> GetIdTokenAsync()
    {
        if (_refreshToken == null) return null;
        if (_idToken != null && DateTime.UtcNow < _idTokenExpiresUtc) return _idToken;

        await TokenGate.WaitAsync();
        try
        {
            // Another caller may have refreshed while we waited on the gate
            if (_idToken != null && DateTime.UtcNow < _idTokenExpiresUtc) return _idToken;
            // A SignOut that ran while this call waited on the gate may have cleared the refresh
            // token.
            if (_refreshToken == null) return null;

            using var form = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("grant_type", "refresh_token"), new KeyValuePair<string, string>("refresh_token", _refreshToken) });
            HttpResponseMessage resp = await Http.PostAsync(AiConfig.AuthBaseUrl + "securetoken.googleapis.com/v1/token?key=" + FirebaseApiKey, form);
            string json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                int code = (int)resp.StatusCode;
                // These codes are taken to mean the refresh token is no longer valid, so the
                // session and its file are dropped before throwing. Other codes keep the session,
                // so a later call can retry.
                if (code == 400 || code == 401 || code == 403)
                {
                    SignOut();
                    throw new InvalidOperationException("Your sign-in has expired — please sign in again.");
                }
                throw new InvalidOperationException($"Couldn't reach the sign-in service (HTTP {code}). Please try again in a moment.");
            }

            using JsonDocument doc = JsonDocument.Parse(json);
            _idToken = doc.RootElement.GetProperty("id_token").GetString();
            // A rotated refresh token is saved only when it is non-empty and differs from the
            // current one, which avoids a disk write on every refresh.
            if (doc.RootElement.TryGetProperty("refresh_token", out JsonElement rt) && rt.GetString() is { Length: > 0 } newRt && newRt != _refreshToken)
            {
                _refreshToken = newRt;
                Persist();
            }
            // expires_in arrives as a JSON string; if it does not parse, 3600 seconds is assumed.
            int expiresIn = int.TryParse(doc.RootElement.GetProperty("expires_in").GetString(), out int e) ? e : 3600;
            // The token is refreshed five minutes early but never sooner than 60 seconds: 3600
            // gives 3300 seconds, and 200 gives 60.
            _idTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 300));
            return _idToken;
        }
        finally
        {
            TokenGate.Release();
        }
    }

    /// <summary>Forget the cached ID token (e.g. after the backend rejects it with 401).</summary>
    public static void InvalidateIdToken() => _idTokenExpiresUtc = DateTime.MinValue;

    /// <summary>
    /// The lowercase property names become the JSON keys in auth.json. Only the email and the
    /// protected refresh token are stored, never the ID token.
    /// </summary>
    private sealed class PersistedAuth
    {
        public string? email { get; set; }
        public string? refreshTokenProtected { get; set; }
    }

    private static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AuthFilePath)!);
            // With DPAPI CurrentUser scope, only the same Windows user account can unprotect the
            // bytes.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(_refreshToken ?? ""), null, DataProtectionScope.CurrentUser);
            var persisted = new PersistedAuth { email = _email, refreshTokenProtected = Convert.ToBase64String(protectedBytes) };
            File.WriteAllText(AuthFilePath, JsonSerializer.Serialize(persisted));
        }
        catch { }
    }

    /// <summary>
    /// Any failure, such as bad JSON, bad Base64 or DPAPI refusing under another account, leaves
    /// the user silently signed out.
    /// </summary>
    private static void LoadPersisted()
    {
        try
        {
            if (!File.Exists(AuthFilePath)) return;
            PersistedAuth? persisted = JsonSerializer.Deserialize<PersistedAuth>(File.ReadAllText(AuthFilePath));
            if (persisted?.refreshTokenProtected == null) return;
            byte[] unprotected = ProtectedData.Unprotect(Convert.FromBase64String(persisted.refreshTokenProtected), null, DataProtectionScope.CurrentUser);
            string refreshToken = Encoding.UTF8.GetString(unprotected);
            if (string.IsNullOrEmpty(refreshToken)) return;
            _refreshToken = refreshToken;
            _email = persisted.email;
        }
        catch { }
    }

    private static int GetFreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Write errors, for example after the browser tab has closed, are swallowed so the sign-in
    /// loop keeps running.
    /// </summary>
    private static async Task WriteHtmlAsync(HttpListenerResponse response, string html, int status = 200)
    {
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            response.StatusCode = status;
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch { }
    }
}
