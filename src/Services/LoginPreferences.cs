namespace ElroVio.Services;

/// <summary>Giriş sayfası tercihleri (Ayarlar - Tema ile senkron config okuma).</summary>
public static class LoginPreferences
{
    /// <summary>Son kullanılan giriş modu: "server" veya "code".</summary>
    public const string KeyLastMode = "login_last_mode";
    /// <summary>
    /// Stored under KeyLastMode; readers compare against these exact strings.
    /// </summary>
    public const string ModeServer = "server";
    public const string ModeCode = "code";
}
