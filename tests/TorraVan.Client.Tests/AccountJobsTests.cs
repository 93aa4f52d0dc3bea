/*
 * Runs the client's account flows against the shared platform server fixture: registration with an
 * emailed code, auto login from a stored refresh token, logout, password reset, profile edits with
 * dialog validation, and refresh after a 401. Each test gets its own temp folder with one
 * settings.json, and the settings manager and auth service both use that file, so a token one
 * writes is the token the other reads. NewIdentity gives every test a unique user, so tests that
 * share the server never collide. Email codes come back from the fixture through MailCode.
 */
using System.Net;
using System.Net.WebSockets;
using System.Windows.Forms;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.WinForms.Dialogs;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// The account jobs against the platform stand-in, joined as ClientController joins them: one ApiClient
/// whose 401 handler refreshes through ClientAuthSessionService and the shared settings file.
/// </summary>
[Collection("platform")]
public sealed class AccountJobsTests : IDisposable
{
    /// <summary>
    /// Every login and refresh in these tests uses this client name, except the background-service
    /// connection in the logout test.
    /// </summary>
    private const string ClientName = "windows-winforms";
    private readonly PlatformServerFixture _server;
    /// <summary>
    /// Disposed after each test, so no settings.json carries over from one test to the next.
    /// </summary>
    private readonly TempDirectory _temp = new();
    private readonly SettingsManager _settingsManager;
    private readonly ClientAuthSessionService _auth;

    public AccountJobsTests(PlatformServerFixture server)
    {
        _server = server;
        // The auth service is built on this same manager, so the tokens it stores are the ones
        // _settingsManager.Load returns in the asserts.
        _settingsManager = new SettingsManager(_temp.Combine("settings.json"));
        _auth = new ClientAuthSessionService(_settingsManager);
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Register_AWrongCodeIsRefused_TheMailedCodeMakesTheAccount()
    {
        var (name, email) = NewIdentity();
        using var api = new ApiClient(_server.BaseUrl);
        await api.SendRegisterEmailCodeAsync(name, email, "Secret123");

        // "000000x" is not the mailed code, so registration must throw. The call after it still
        // succeeds with the real code, so a refused attempt leaves the pending code usable.
        await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync(name, email, "Secret123", "000000x"));
        await api.RegisterAsync(name, email, "Secret123", _server.MailCode(email));
        Assert.Equal(email, (await api.LoginAsync(name, "Secret123", ClientName)).User.Email);
    }

    [Fact]
    public async Task Login_AutoLoginRestoresTheSessionFromTheStoredToken_AndStoresTheNewOne()
    {
        var (name, _) = NewIdentity();
        var api = (await _server.UserAsync(name, "Secret123")).Api;
        var payload = await api.LoginAsync(name, "Secret123", ClientName);
        // Only the refresh token is stored, with no access token, so the next client can only
        // start through a refresh.
        _settingsManager.Save(new ClientSettings { RememberLogin = true, AutoLogin = true, LastUsername = payload.User.Username, RefreshToken = payload.RefreshToken });

        // Next start: a new client restores the session through the stored refresh token alone.
        using var next = new ApiClient(_server.BaseUrl);
        // next has never logged in, so RefreshSessionAsync must read the stored refresh token and
        // put the new access token on next; the GetMeAsync call below would fail otherwise.
        var restored = await _auth.RefreshSessionAsync(next, ClientName);
        Assert.True(restored.Success);
        // name appears twice because the server's username and the restored LastUsername must both
        // equal it, and AutoLogin must still be true.
        Assert.Equal((name, name, true), ((await next.GetMeAsync()).Username, restored.Settings.LastUsername, restored.Settings.AutoLogin));

        // The new token is stored, and a settings save that preserves it (a renamed user) keeps it.
        _settingsManager.Save(new ClientSettings { LastUsername = name + "x", RefreshToken = payload.RefreshToken }, RefreshTokenSaveMode.PreserveExisting);
        // The save above passed the old login token, yet Load returns the token from the refresh.
        // PreserveExisting therefore keeps the token already in the file while still writing the
        // new LastUsername.
        Assert.Equal((name + "x", restored.Payload!.RefreshToken), (_settingsManager.Load().LastUsername, _settingsManager.Load().RefreshToken));
    }

    [Fact]
    public async Task Logout_RevokesTheRefreshTokenOnTheServer_AndClearsItLocally()
    {
        var (name, _) = NewIdentity();
        var api = (await _server.UserAsync(name, "Secret123")).Api;
        var payload = await api.LoginAsync(name, "Secret123", ClientName);
        var settings = new ClientSettings { LastUsername = name, RefreshToken = payload.RefreshToken };
        _settingsManager.Save(settings);
        // The service refreshed from the same login and listens with it: logging out ends both.
        using var service = new ApiClient(_server.BaseUrl);
        // A second client refreshes from the same refresh token under a different client name, so
        // one login now backs two sessions.
        await service.RefreshAsync(payload.RefreshToken, "windows-background-service");
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + service.AccessToken);
        // Swapping http: for ws: reaches the realtime socket on the same host, which accepts the
        // service's access token as a Bearer header.
        await socket.ConnectAsync(new Uri(_server.BaseUrl.Replace("http:", "ws:") + "/realtime/ws"), CancellationToken.None);

        await api.LogoutAsync(payload.RefreshToken);
        // The server revokes the token first, and then ClearSession empties the stored copy.
        _auth.ClearSession(settings);

        // The server must close the already open socket. The next frame has to be Close, and the
        // token cancels the wait after 10 seconds.
        Assert.Equal(WebSocketMessageType.Close, (await socket.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), new CancellationTokenSource(10000).Token)).MessageType);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => service.GetMeAsync())).StatusCode);

        // Only the refresh token is emptied; LastUsername survives the logout.
        Assert.Equal((string.Empty, name), (_settingsManager.Load().RefreshToken, _settingsManager.Load().LastUsername));
        using var other = new ApiClient(_server.BaseUrl);
        // A client that never touched this session still gets 401 when it tries the revoked
        // refresh token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => other.RefreshAsync(payload.RefreshToken, ClientName))).StatusCode);
    }

    [Fact]
    public async Task ForgotPassword_MailedCodeSetsTheNewPassword()
    {
        var (name, email) = NewIdentity();
        var api = (await _server.UserAsync(name, "Secret123")).Api;
        // The address has already received its registration code, so that code is passed to the
        // next MailCode call along with the address, to set it apart from the reset code.
        var registerCode = _server.MailCode(email);

        await api.SendResetPasswordEmailCodeAsync(name);
        await api.ResetPasswordAsync(name, _server.MailCode(email, registerCode), "Reset2026");

        Assert.Equal(name, (await api.LoginAsync(name, "Reset2026", ClientName)).User.Username);
    }

    [Fact]
    public async Task PersonalCenter_EditAndPasswordChangeAreSaved_DialogsRefuseInvalidEntries()
    {
        var (name, email) = NewIdentity();
        var api = (await _server.UserAsync(name, "Secret123")).Api;

        var renamed = name + "x";
        await api.UpdateMeAsync(renamed, email, "hello", "female");
        var me = await api.GetMeAsync();
        // Reading the profile back checks that the server kept all four edited fields, not just
        // the name.
        Assert.Equal((renamed, email, "female", "hello"), (me.Username, me.Email, me.Gender, me.Signature));

        await api.ChangePasswordAsync("Secret123", "NewPass456");
        // Logging in under the new name with the new password shows that both changes were stored.
        Assert.Equal(renamed, (await api.LoginAsync(renamed, "NewPass456", ClientName)).User.Username);

        // A username of one space is refused as empty, so whitespace counts as blank.
        using var profile = new ProfileEditDialog(new UserProfile { Username = " ", Email = email });
        Assert.Equal("用户名不能为空。", profile.ValidatePayload());
        using var password = new PasswordChangeDialog();
        // The boxes are keyed by AccessibleName, so the test fills them by name whatever the
        // layout.
        var boxes = AllTextBoxes(password);
        boxes["当前密码"].Text = "NewPass456";
        boxes["新密码"].Text = "Other789";
        // The confirmation differs from the new password by its last character, which gives the
        // mismatch message. Once it matches, ValidatePayload returns null.
        boxes["确认新密码"].Text = "Other780";
        Assert.Equal("两次输入的新密码不一致。", password.ValidatePayload());
        boxes["确认新密码"].Text = "Other789";
        Assert.Null(password.ValidatePayload());
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRefreshedOnceAndTheActionGoesOn_ARevokedSessionIsCleared()
    {
        var (name, email) = NewIdentity();
        var api = (await _server.UserAsync(name, "Secret123")).Api;
        var refreshes = 0;
        // The handler counts its calls and reports whether a refresh through _auth and the
        // settings file succeeded.
        api.SetAccessTokenRefreshHandler(async ct => { refreshes++; return (await _auth.RefreshSessionAsync(api, ClientName, ct)).Success; });
        _settingsManager.Save(new ClientSettings { RefreshToken = (await api.LoginAsync(name, "Secret123", ClientName)).RefreshToken });

        // A token the server does not know forces a 401 on the next request.
        api.SetAccessToken("expired-access-token");
        Assert.Equal("goes on", (await api.UpdateMeAsync(name, email, "goes on", "secret")).Signature);
        // A single refresh was enough: the update was retried with the new token and returned the
        // new signature.
        Assert.Equal(1, refreshes);

        // A password change from another session revokes every token: the refresh is refused and the stored token cleared.
        using var other = new ApiClient(_server.BaseUrl);
        await other.LoginAsync(name, "Secret123", ClientName);
        // The password change from another client revokes every token of this user, including
        // api's stored refresh token.
        await other.ChangePasswordAsync("Secret123", "Other789");
        // api's access token is refused. The handler runs a second time, its refresh fails too,
        // and the 401 reaches the caller.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
        // A refused login never goes through the refresh handler.
        await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(name, "Secret123", ClientName));
        // The count is 2, not 3, because the failed login did not run the handler. The failed
        // refresh also emptied the stored token.
        Assert.Equal((HttpStatusCode.Unauthorized, 2, string.Empty), (refused.StatusCode, refreshes, _settingsManager.Load().RefreshToken));
    }

    private static (string Name, string Email) NewIdentity()
    {
        // "acct" plus the first 10 hex digits of a GUID gives, for example, "acct3f2a9c01be". The
        // email address is built from that name.
        var name = "acct" + Guid.NewGuid().ToString("N").Substring(0, 10);
        return (name, name + "@example.com");
    }

    private static Dictionary<string, TextBox> AllTextBoxes(Control root)
    {
        var found = new Dictionary<string, TextBox>();
        foreach (Control child in root.Controls)
        {
            // Boxes without an AccessibleName are skipped.
            if (child is TextBox box && box.AccessibleName is { } key)
            {
                found[key] = box;
            }

            // Recursion covers nested containers. A later box with the same name overwrites an
            // earlier one in the dictionary.
            foreach (var pair in AllTextBoxes(child))
            {
                found[pair.Key] = pair.Value;
            }
        }

        return found;
    }
}
