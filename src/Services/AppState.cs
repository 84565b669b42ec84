namespace ElroVio.Services;

/// <summary>Masaüstü oturumunun süreç çapındaki durumu (giriş yapan kullanıcı, uzak istemci modu, WhatsApp ayarları).</summary>
public static class AppState
{
    public static bool IsRemoteClient { get; set; }
    public static bool IsTrialMode { get; set; }

    /// <summary>Yerel oturumdaki kullanıcı: veritabanı id'si, lisans sahibi -1, deneme -2.</summary>
    public static int? CurrentUserId { get; set; }
    public static string? CurrentUsername { get; set; }

    // Uzak istemci oturumu (Kod ile giriş)
    public static string? RemoteServerUrl { get; set; }
    public static string? RemoteToken { get; set; }
    public static string? RemoteUsername { get; set; }
    public static string? RemoteRole { get; set; }
    public static string? RemoteParaBirimi { get; set; }

    // Sunucudan eşitlenen Evolution (WhatsApp) ayarları
    public static bool EvolutionWhatsAppEnabled { get; set; }
    public static bool EvolutionLocalEnabled { get; set; }
    public static bool EvolutionDockerFrontendEnabled { get; set; }
    public static string EvolutionBaseUrl { get; set; } = "";
    public static string EvolutionApiKey { get; set; } = "";
    public static string EvolutionInstance { get; set; } = "";
    public static string EvolutionTargetPhone { get; set; } = "";
    public static string EvolutionLocalWorkdir { get; set; } = "";
    public static int EvolutionHostApiPort { get; set; }
    public static int EvolutionHostFrontendPort { get; set; }
}
