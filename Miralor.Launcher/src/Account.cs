/*
 * Signs the launcher in to the site and keeps that session between runs through the shared Config.
 * Enter and Refresh both end in Take, which stores the username, the refresh token encrypted for
 * the current Windows user and a time of confirmed ownership, then saves Config. Forget blanks
 * those same fields. Callers read In, which depends only on a stored session, and HasGame.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Miralor.Launcher;

// Вход на сайте. Токен доступа уходит только в память процесса; обновляющий токен хранится зашифрованно у
// пользователя - Windows его режет до вошедшей учетки.
sealed class Account(string site, Config config) {
    public sealed class SignIn { public string Email { get; set; } = ""; public string Password { get; set; } = ""; }
    public sealed class Renew { public string RefreshToken { get; set; } = ""; }
    public sealed class User { public string Username { get; set; } = ""; public System.Collections.Generic.List<string> Owns { get; set; } = new(); }
    public sealed class Tokens { public string AccessToken { get; set; } = ""; public string RefreshToken { get; set; } = ""; public User User { get; set; } = new(); }
    public sealed class Me { public bool HasGame { get; set; } public string Username { get; set; } = ""; }
    /// <summary>
    /// Maps the JSON "error" field of a failed login reply to Code.
    /// </summary>
    public sealed class Error { [System.Text.Json.Serialization.JsonPropertyName("error")] public string Code { get; set; } = ""; }
    /// <summary>
    /// How long a past ownership answer is trusted when the site cannot be reached.
    /// </summary>
    static readonly TimeSpan Grace = TimeSpan.FromDays(7);
    /// <summary>
    /// One client serves every call. A timeout surfaces as TaskCanceledException, which each method
    /// catches.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public bool In => config.Session.Length > 0;
    public string Player => config.Player;
    public bool HasGame { get; private set; }
    string AccessToken { set => accessToken = value; }
    string accessToken = "";
    // Текст не пуст - вход не сделан: плохой пароль, почта не подтверждена, сайт закрылся, связи нет.
    public async Task<string?> Enter(string email, string password) {
        try {
            using var r = await Http.PostAsJsonAsync(site + "/api/launcher/auth/login",
                new SignIn { Email = email.Trim(), Password = password }, AppJson.Default.SignIn);
            // Take can still throw JsonException on an empty body, and the catch below reports
            // that as no connection.
            if (r.IsSuccessStatusCode) { await Take(r); return null; }
            var code = "";
            // A non-JSON error body leaves code empty, so the default branch reports the status
            // number, e.g. 503.
            if (r.Content.Headers.ContentType?.MediaType == "application/json")
                code = (await r.Content.ReadFromJsonAsync(AppJson.Default.Error))?.Code ?? "";
            return code switch {
                "bad_credentials" => Localizer.Pick("Неверная почта или пароль.", "Wrong email or password."),
                "email_not_verified" => Localizer.Pick("Подтвердите почту: письмо со ссылкой пришло при регистрации.", "Confirm your email first: the link came when you signed up."),
                "rate_limited" => Localizer.Pick("Слишком много попыток. Подождите 15 минут.", "Too many tries. Wait 15 minutes."),
                _ => Localizer.Pick($"Сайт не пускает: {(int)r.StatusCode}.", $"The site refuses: {(int)r.StatusCode}."),
            };
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) {
            return Localizer.Pick("Нет связи с сайтом.", "The site does not answer.");
        }
    }
    async Task Take(HttpResponseMessage r) {
        // A null body makes the reply unusable, so it is treated like malformed JSON.
        var tokens = await r.Content.ReadFromJsonAsync(AppJson.Default.Tokens) ?? throw new JsonException();
        AccessToken = tokens.AccessToken;
        HasGame = tokens.User.Owns.Count > 0;
        config.Player = tokens.User.Username;
        config.Session = Close(tokens.RefreshToken);
        // Owned keeps the moment of the last confirmed purchase. A default value means none, so
        // the grace check in Refresh fails.
        config.Owned = HasGame ? DateTime.UtcNow : default;
        config.Save();
    }
    // Тихо обновляет и узнает, куплена ли игра. Сеть не ответила - верим прошлому ответу до недели.
    public async Task Refresh() {
        if (!In) return;
        // This is empty when the stored value is not Base64 or cannot be decrypted, e.g. in a
        // config copied from another Windows account, and such a session is dropped.
        var tk = Open(config.Session);
        if (tk.Length == 0) { Forget(); return; }
        try {
            using var r = await Http.PostAsJsonAsync(site + "/api/launcher/auth/refresh",
                new Renew { RefreshToken = tk }, AppJson.Default.Renew);
            // Only 401 ends the session. Other failures throw from EnsureSuccessStatusCode and are
            // handled as if the network were down.
            if (r.StatusCode == HttpStatusCode.Unauthorized) { Forget(); return; }
            r.EnsureSuccessStatusCode();
            await Take(r);
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) {
            Log.Write("account: " + e.Message);
            // Example: a purchase confirmed 3 days ago keeps HasGame true, and one confirmed 8
            // days ago makes it false. With Owned at default the difference is huge, so the result
            // is false.
            HasGame = DateTime.UtcNow - config.Owned < Grace;
        }
    }
    public async Task Leave() {
        // The token is read before Forget clears Session. Signing out locally first means a failed
        // logout request still leaves the user signed out.
        var tk = Open(config.Session);
        Forget();
        try {
            // Only the send matters: the reply is disposed unread and network failures are
            // ignored.
            if (tk.Length > 0) (await Http.PostAsJsonAsync(site + "/api/launcher/auth/logout",
                new Renew { RefreshToken = tk }, AppJson.Default.Renew)).Dispose();
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }
    /// <summary>
    /// Chained assignment blanks Player, the in-memory access token and Session in one statement.
    /// </summary>
    void Forget() { config.Player = AccessToken = config.Session = ""; config.Owned = default; HasGame = false; config.Save(); }
    /// <summary>
    /// Encrypts with DPAPI bound to the current Windows user and stores the bytes as Base64.
    /// </summary>
    static string Close(string s) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
    static string Open(string s) {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is FormatException or CryptographicException) { return ""; }
    }
}
