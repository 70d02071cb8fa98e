/*
 * Drives account sign-in and plugin updates end to end in this process against the shared backend
 * from Backend.Shared. Sign-in tests start AuthManager.SignInAsync, read the URL it opened from
 * the Stage.Opened file, and post callbacks to that URL. They then exercise token caching, refresh
 * and sign-out through AuthManager and BackendClient. Update tests write an installer and a
 * version manifest into the backend's static directory, then send bridge messages to
 * UpdateService.HandleBridgeAsync. AuthManager and UpdateService are used through static members,
 * so sign-in and update state carries from one call to the next within a test.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace MiroNo.RhinoPlugin.Tests;

/// <summary>Sign-in through the loopback listener and token refresh, against the backend stand-in, in this process.</summary>
public class SignInTests
{
    /// <summary>Starts sign-in and returns it with the URL it opened in the tests' browser.</summary>
    static async Task<(Task<string> SignIn, string Url)> StartSignInAsync()
    {
        // Counts the lines already in the opened-URL file and passes that count as skip, so a URL
        // left by an earlier sign-in is not taken for this one.
        var skip = File.Exists(Stage.Opened) ? File.ReadAllLines(Stage.Opened).Length : 0;
        // Not awaited here: the task stays pending until the listener accepts a callback, so the
        // test can post to it first.
        var signIn = AuthManager.SignInAsync();
        return (signIn, await Stage.OpenedUrlAsync(Stage.Opened, skip));
    }

    [Fact]
    public async Task Sign_in_takes_the_callback_with_the_right_state_and_tokens_then_refreshes_the_id_token()
    {
        var backend = Backend.Shared;
        var (signIn, url) = await StartSignInAsync();
        using var http = new HttpClient();
        // The listener answers a GET on its URL with the sign-in page, and that page must point at
        // the backend's identity toolkit endpoint.
        var page = await http.GetStringAsync(url);
        Assert.Contains("Sign in to MiroNo for Rhino", page);
        Assert.Contains($"\"{backend.Url}/identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=", page);

        var (idToken, refreshToken) = await backend.SignInAsync("u10@example.com");

        // A state that does not match the one in the URL is refused with 400, even with valid
        // tokens.
        var wrongState = await Stage.PostCallbackAsync(url, new() { ["state"] = "0000", ["idToken"] = idToken, ["refreshToken"] = refreshToken, ["email"] = "u10@example.com" });
        Assert.Equal(HttpStatusCode.BadRequest, wrongState.StatusCode);
        // The right state without a refreshToken is refused too.
        var missing = await Stage.PostCallbackAsync(url, new() { ["state"] = Stage.StateOf(url), ["idToken"] = idToken, ["email"] = "u10@example.com" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        // Neither refusal ends the sign-in, so the listener is still waiting for a good callback.
        Assert.False(signIn.IsCompleted);

        // The email is sent padded and in mixed case; the confirmation, the task result and
        // CurrentEmail all show it trimmed and lower-cased.
        var ok = await Stage.PostCallbackAsync(url, new() { ["state"] = Stage.StateOf(url), ["idToken"] = idToken, ["refreshToken"] = refreshToken, ["email"] = "  U10@Example.COM " });
        Assert.Contains("Signed in as u10@example.com", await ok.Content.ReadAsStringAsync());
        Assert.Equal("u10@example.com", await signIn);
        Assert.Equal("u10@example.com", AuthManager.CurrentEmail);

        // The id token from the callback is returned as is until it is invalidated; after that
        // GetIdTokenAsync uses the refresh token and gets a different one.
        Assert.Equal(idToken, await AuthManager.GetIdTokenAsync());
        AuthManager.InvalidateIdToken();
        var refreshed = await AuthManager.GetIdTokenAsync();
        Assert.NotEqual(idToken, refreshed);
        // The backend takes the refreshed token.
        Assert.Equal(1_000_000_000, (await BackendClient.ListModelsAsync(default)).LimitBytes);
    }

    [Fact]
    public async Task An_unknown_refresh_token_ends_the_sign_in_and_backend_calls_then_ask_to_sign_in()
    {
        var backend = Backend.Shared;
        var (signIn, url) = await StartSignInAsync();
        // The callback only needs a refresh token to be present, so sign-in completes even with
        // one the backend never issued.
        await Stage.PostCallbackAsync(url, new() { ["state"] = Stage.StateOf(url), ["idToken"] = await backend.IdTokenAsync("u11@example.com"), ["refreshToken"] = "forgotten", ["email"] = "u11@example.com" });
        await signIn;

        // Invalidating forces a refresh, which fails on the unknown token; the failure is reported
        // as an expired sign-in and leaves the user signed out.
        AuthManager.InvalidateIdToken();
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(AuthManager.GetIdTokenAsync);
        Assert.Equal("Your sign-in has expired — please sign in again.", expired.Message);
        Assert.False(AuthManager.IsSignedIn);
        // Once signed out, BackendClient calls fail with the sign-in-first message.
        var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => BackendClient.ListModelsAsync(default));
        Assert.Equal("Sign in to your MiroNo account first.", signedOut.Message);
    }
}

/// <summary>The update ops against a manifest and installer served by the backend stand-in, in this process.</summary>
public class UpdateTests
{
    /// <summary>
    /// Bytes served as setup.exe; unless a test passes another checksum, the manifest publishes
    /// their SHA-256 and their length.
    /// </summary>
    static readonly byte[] Installer = "MZ stand-in installer"u8.ToArray();

    /// <summary>
    /// Wraps op and version in a bridge message, passes it to HandleBridgeAsync and turns the reply
    /// back into a JsonElement so tests can read its properties.
    /// </summary>
    static async Task<JsonElement> Op(string op, string? version = null) =>
        JsonSerializer.SerializeToElement(await UpdateService.HandleBridgeAsync(JsonSerializer.SerializeToElement(new { op, version })));

    /// <summary>
    /// Writes the installer and a manifest with one rhino host on the direct channel, then runs
    /// check so UpdateService reads the new latest and minimum versions.
    /// </summary>
    static async Task<JsonElement> CheckAgainst(string latest, string minimum, string? sha = null)
    {
        var backend = Backend.Shared;
        File.WriteAllBytes(Path.Combine(backend.StaticDir, "setup.exe"), Installer);
        File.WriteAllText(Path.Combine(backend.StaticDir, "plugin-versions.json"), JsonSerializer.Serialize(new
        {
            notes = new[] { "Faster uploads" },
            hosts = new { rhino = new { latest, minimumSupported = minimum, direct = new { url = backend.Url + "/setup.exe", sha256 = sha ?? Convert.ToHexString(SHA256.HashData(Installer)), sizeBytes = Installer.Length } } },
        }));
        return await Op("check");
    }

    [Fact]
    public async Task Check_finds_the_latest_version_and_a_skip_hides_it_until_the_next_check()
    {
        // Current is 1.0.0: 1.2.0 is newer and the 0.9 minimum is below 1.0.0, so an update is
        // available but not required.
        var status = await CheckAgainst("1.2.0", "0.9");
        Assert.Equal(("1.0.0", "1.2.0", "direct"), (status.GetProperty("current").GetString(), status.GetProperty("latest").GetString(), status.GetProperty("channel").GetString()));
        Assert.True(status.GetProperty("updateAvailable").GetBoolean());
        Assert.False(status.GetProperty("required").GetBoolean());
        Assert.True(status.GetProperty("canInstall").GetBoolean());
        Assert.Equal("Faster uploads", status.GetProperty("notes")[0].GetString());

        // A skip is kept by status and cleared by the next check.
        Assert.True((await Op("skip", "1.2.0")).GetProperty("skipped").GetBoolean());
        Assert.True((await Op("status")).GetProperty("skipped").GetBoolean());
        Assert.False((await Op("check")).GetProperty("skipped").GetBoolean());
        // 'soon' is not a version, so skip throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Op("skip", "soon"));

        // A minimum above this version makes the update required, which stops uploads.
        var required = await CheckAgainst("2.0.0", "1.5.0");
        // The 1.5.0 minimum is above 1.0.0, so the update becomes required.
        Assert.True(required.GetProperty("required").GetBoolean());
        Assert.Equal(UpdateService.RequiredMessage, Assert.Throws<InvalidOperationException>(UpdateService.ThrowIfUpdateRequired).Message);

        // Install downloads and checks the SHA-256, then stops at the Windows signature check here.
        await Op("install");
        // Install runs in the background, so its outcome is read by polling status.
        var install = await InstallOutcome();
        Assert.Equal("failed", install.GetProperty("state").GetString());
        Assert.Contains("wintrust", install.GetProperty("message").GetString(), StringComparison.OrdinalIgnoreCase);

        // The minimum goes back to 0.9, and the published checksum differs from the installer's
        // hash.
        await CheckAgainst("2.0.0", "0.9", new string('0', 64));
        await Op("install");
        Assert.Equal("The download didn't match its published checksum, so it was discarded.", (await InstallOutcome()).GetProperty("message").GetString());
        // With the 0.9 minimum from the last check the update is no longer required, so this does
        // not throw.
        UpdateService.ThrowIfUpdateRequired();
    }

    static async Task<JsonElement> InstallOutcome()
    {
        // Up to 200 polls 100 ms apart, about 20 seconds; the delay sits in the increment, so the
        // first status is read at once.
        for (var i = 0; i < 200; i++, await Task.Delay(100))
        {
            var install = (await Op("status")).GetProperty("install");
            // Returns on the first state that is neither downloading nor verifying, whether the
            // install succeeded or failed.
            if (install.GetProperty("state").GetString() is not ("downloading" or "verifying")) return install;
        }
        throw new TimeoutException("The install did not finish.");
    }
}
