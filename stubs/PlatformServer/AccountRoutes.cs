// Stand-in of the TorraVan platform server: accounts (register with e-mail code, login, refresh,
// logout, profile, passwords) and the user side of upload-permission requests.
using System.Net.Mail;
using System.Security.Cryptography;

namespace PlatformServer;

static class AccountRoutes
{
    sealed record EmailCode(string Code, string Email, DateTimeOffset ExpiresAt);

    static readonly Dictionary<string, EmailCode> Codes = new();

    public static void Map(RouteGroupBuilder api)
    {
        api.On("POST", "/auth/register/email-code", (c, b) =>
        {
            var (username, email) = (ValidUsername(Api.Text(b, "username")), ValidEmail(Api.Text(b, "email")));
            ValidPassword(Str(b, "password"));
            EnsureFree(username, email, null);
            SendCode("register", username, email, "注册");
            return Api.Msg($"验证码已发送到 {email}，10 分钟内有效。");
        });

        api.On("POST", "/auth/register", (c, b) =>
        {
            var (username, email) = (ValidUsername(Api.Text(b, "username")), ValidEmail(Api.Text(b, "email")));
            var password = ValidPassword(Str(b, "password"));
            EnsureFree(username, email, null);
            UseCode("register", username, Api.Text(b, "email_code"), email);
            var now = DateTimeOffset.UtcNow;
            var user = new User
            {
                Id = St.Next("user"), Username = username, Email = email, PasswordHash = St.HashPassword(password),
                CreatedAt = now, UpdatedAt = now
            };
            St.S.Users.Add(user);
            St.Save();
            Console.WriteLine($"[platform] registered user {user.Id} {username}");
            return Api.Msg("注册成功，请登录。", new { user_id = user.Id });
        });

        api.On("POST", "/auth/login", (c, b) =>
        {
            var password = Str(b, "password");
            var user = St.FindUser(Api.Text(b, "username"));
            if (user is null || !St.VerifyPassword(password, user.PasswordHash))
                throw new ApiError(401, "用户名或密码错误。");

            return Api.Ok(Api.AuthPayload(user, Api.Text(b, "client_name")));
        });

        api.On("POST", "/auth/refresh", (c, b) =>
        {
            var token = Api.Text(b, "refresh_token");
            // The old refresh token stays valid until it expires: the client and the background
            // service share one stored refresh token and each refresh with it.
            if (token.Length == 0 || !St.S.Tokens.TryGetValue(St.TokenKey(token), out var record) || record.Kind != "refresh"
                || record.ExpiresAt <= DateTimeOffset.UtcNow || St.FindUser(record.UserId) is not { } user)
            {
                throw new ApiError(401, "登录状态已失效，请重新登录。");
            }

            return Api.Ok(Api.AuthPayload(user, Api.Text(b, "client_name"), record.Login));
        });

        api.On("POST", "/auth/logout", (c, b) =>
        {
            var token = Api.Text(b, "refresh_token");
            // Logging out ends the whole login, the tokens refreshed from it (the service's too) included.
            if (token.Length > 0 && St.S.Tokens.TryGetValue(St.TokenKey(token), out var record))
            {
                St.EndLogin(record.Login);
                St.Save();
            }

            return Api.Msg("已退出登录。");
        });

        api.On("GET", "/auth/me", (c, b) => Api.Ok(Api.UserView(Api.Need(c))));

        api.On("PATCH", "/auth/me", (c, b) =>
        {
            var user = Api.Need(c);
            var username = Api.Has(b, "username") ? ValidUsername(Api.Text(b, "username")) : user.Username;
            var email = Api.Has(b, "email") ? ValidEmail(Api.Text(b, "email")) : user.Email;
            EnsureFree(username, email, user.Id);
            user.Username = username;
            user.Email = email;
            if (Api.Has(b, "signature"))
            {
                var signature = Api.Text(b, "signature");
                user.Signature = signature.Length <= 200 ? signature : throw new ApiError(422, "个性签名不能超过 200 个字符。");
            }

            if (Api.Has(b, "gender"))
                user.Gender = Api.Text(b, "gender").ToLowerInvariant() is "male" or "female" or "other" ? Api.Text(b, "gender").ToLowerInvariant() : "secret";

            user.UpdatedAt = DateTimeOffset.UtcNow;
            St.Save();
            return Api.Ok(Api.UserView(user));
        });

        api.On("POST", "/auth/change-password", (c, b) =>
        {
            var newPassword = ValidPassword(Str(b, "new_password"));
            var user = Api.Need(c);
            if (!St.VerifyPassword(Str(b, "current_password"), user.PasswordHash))
                throw new ApiError(400, "当前密码错误。");

            SetPassword(user, newPassword);
            return Api.Msg("密码修改成功。");
        });

        api.On("POST", "/auth/reset-password/email-code", (c, b) =>
        {
            var user = St.FindUser(Api.Required(b, "username", "用户名")) ?? throw new ApiError(404, "用户不存在。");
            SendCode("reset", user.Username, user.Email, "重置密码");
            return Api.Msg($"验证码已发送到 {MaskEmail(user.Email)}，10 分钟内有效。");
        });

        api.On("POST", "/auth/reset-password", (c, b) =>
        {
            var newPassword = ValidPassword(Str(b, "new_password"));
            var user = St.FindUser(Api.Required(b, "username", "用户名")) ?? throw new ApiError(404, "用户不存在。");
            UseCode("reset", user.Username, Api.Text(b, "email_code"), user.Email);
            SetPassword(user, newPassword);
            return Api.Msg("密码已重置，请使用新密码登录。");
        });

        api.On("POST", "/upload-permissions", (c, b) =>
        {
            var user = Api.Need(c);
            var gameName = Api.Required(b, "game_name", "游戏名称");
            var summary = Api.Required(b, "summary", "简介");
            if (summary.Length < 10)
                throw new ApiError(422, "简介至少需要 10 个字符。");

            if (user.IsAdmin || user.CanUpload)
                throw new ApiError(400, "你已经拥有上传权限，无需申请。");

            if (St.S.Permissions.Any(p => p.UserId == user.Id && p.Status == "pending"))
                throw new ApiError(409, "你已有一个待审核的上传申请。");

            var request = new UploadPermission { Id = St.Next("permission"), UserId = user.Id, GameName = gameName, Summary = summary, CreatedAt = DateTimeOffset.UtcNow };
            St.S.Permissions.Add(request);
            St.Save();
            return Api.Ok(Api.PermissionView(request));
        });

        api.On("GET", "/upload-permissions/mine", (c, b) =>
        {
            var user = Api.Need(c);
            return Api.Ok(St.S.Permissions.Where(p => p.UserId == user.Id).OrderByDescending(p => p.Id).Select(Api.PermissionView).ToList());
        });
    }

    static string Str(System.Text.Json.Nodes.JsonObject b, string key) => Api.Str(b, key) ?? string.Empty;

    public static void SetPassword(User user, string password)
    {
        user.PasswordHash = St.HashPassword(password);
        user.UpdatedAt = DateTimeOffset.UtcNow;
        St.RevokeTokens(user.Id);
        St.Save();
    }

    static string ValidUsername(string username)
        => username.Length is >= 3 and <= 32 && username.All(ch => char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.')
            ? username
            : throw new ApiError(422, "用户名需为 3-32 个字符，只能包含字母、数字、下划线、连字符和点。");

    static string ValidEmail(string email)
        => MailAddress.TryCreate(email, out var parsed) && parsed.Address == email
            ? email
            : throw new ApiError(422, "邮箱格式不正确。");

    public static string ValidPassword(string password)
        => password.Length is >= 6 and <= 128 ? password : throw new ApiError(422, "密码长度需为 6-128 个字符。");

    static void EnsureFree(string username, string email, int? selfId)
    {
        if (St.S.Users.Any(u => u.Id != selfId && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "用户名已被占用。");

        if (St.S.Users.Any(u => u.Id != selfId && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "邮箱已被注册。");
    }

    static void SendCode(string purpose, string username, string email, string label)
    {
        var key = purpose + ":" + username.ToLowerInvariant();
        if (Codes.TryGetValue(key, out var last) && last.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(9))
            throw new ApiError(429, "验证码发送过于频繁，请一分钟后再试。");

        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Codes[key] = new EmailCode(code, email, DateTimeOffset.UtcNow.AddMinutes(10));
        Console.WriteLine($"[mail] to {email}: {label}验证码 {code}（用户 {username}，10 分钟内有效）");
    }

    static void UseCode(string purpose, string username, string code, string email)
    {
        var key = purpose + ":" + username.ToLowerInvariant();
        if (!Codes.TryGetValue(key, out var sent) || sent.ExpiresAt <= DateTimeOffset.UtcNow
            || !string.Equals(sent.Email, email, StringComparison.OrdinalIgnoreCase) || sent.Code != code.Trim())
        {
            throw new ApiError(400, "验证码错误或已过期。");
        }

        Codes.Remove(key);
    }

    static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        return at <= 1 ? email : email[0] + new string('*', at - 1) + email[at..];
    }
}
