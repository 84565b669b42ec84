using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ElroVio.Services;

/// <summary>
/// Kod ile giriş: paylaşım kodu ya da sunucu adresi, kullanıcı adı ve şifreyle sunucudan token alır
/// ve programı uzak istemci moduna geçirir (her sayfa RemoteApiService üzerinden sunucunun verisiyle çalışır).
/// </summary>
public static class RemoteClientLoginService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Paylaşım kodu (nokta, iki nokta ya da / içermeyen metin; ShareService.ExtractShareCode'un
    /// tersi) tünel adresine çevrilir; adres olduğu gibi kullanılır, şeması yoksa http:// eklenir.
    /// </summary>
    public static string ResolveServerUrl(string addressOrCode)
    {
        var s = addressOrCode.Trim().TrimEnd('/');
        if (s.Contains("://", StringComparison.Ordinal))
            return s;
        if (Regex.IsMatch(s, "^[^./:]+$") && !s.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return $"https://{s}.trycloudflare.com";
        return "http://" + s;
    }

    public static async Task<(bool ok, string? error)> TryLoginAsync(string addressOrCode, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(addressOrCode))
            return (false, "Sunucu adresi veya paylaşım kodu girin.");
        var baseUrl = ResolveServerUrl(addressOrCode);
        string? token;
        try
        {
            using var response = await Http.PostAsJsonAsync(baseUrl + "/api/auth/login", new { username, password }).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            if (!(root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True))
                return (false, root.TryGetProperty("message", out var m) ? m.GetString() : "Giriş başarısız.");
            token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
        }
        catch (Exception ex)
        {
            return (false, "Sunucuya bağlanılamadı: " + ex.Message);
        }
        if (string.IsNullOrEmpty(token))
            return (false, "Sunucu oturum anahtarı vermedi.");

        AppState.RemoteServerUrl = baseUrl;
        AppState.RemoteToken = token;
        var me = await RemoteApiService.GetMeAsync().ConfigureAwait(false);
        if (!me.success)
        {
            AppState.RemoteServerUrl = null;
            AppState.RemoteToken = null;
            return (false, "Kullanıcı bilgisi sunucudan alınamadı.");
        }
        AppState.RemoteUsername = me.username;
        AppState.RemoteRole = me.role;
        var (okS, _, _, _, paraBirimi) = await RemoteApiService.GetSettingsAsync().ConfigureAwait(false);
        AppState.RemoteParaBirimi = okS && !string.IsNullOrWhiteSpace(paraBirimi) ? paraBirimi : null;
        AppState.IsTrialMode = false;
        AppState.IsRemoteClient = true;
        return (true, null);
    }
}
