using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElroVio.Data;
using ElroVio.License;

namespace ElroVio.Services;

/// <summary>
/// "Beni hatırla" bilgilerinin dosyası (%LocalAppData%\M-Storage\&lt;ad&gt;). İçerik bu cihazın
/// kimliğinden türetilen anahtarla AES-GCM ile şifrelenir; başka cihazda ya da bozulmuşsa okunmaz.
/// </summary>
internal static class HatirlananGirisDosyasi
{
    private static string Yol(string ad) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppBranding.LocalAppFolderName, ad);

    private static byte[] Anahtar() => SHA256.HashData(Encoding.UTF8.GetBytes("M-Storage.RememberMe|" + DeviceId.Get()));

    public static void Yaz<T>(string ad, T icerik)
    {
        var duz = JsonSerializer.SerializeToUtf8Bytes(icerik);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sifreli = new byte[duz.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Anahtar(), tag.Length))
            aes.Encrypt(nonce, duz, sifreli, tag);
        var yol = Yol(ad);
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        File.WriteAllBytes(yol, [.. nonce, .. tag, .. sifreli]);
    }

    public static T? Oku<T>(string ad) where T : class
    {
        try
        {
            var yol = Yol(ad);
            if (!File.Exists(yol)) return null;
            var veri = File.ReadAllBytes(yol);
            var duz = new byte[veri.Length - 28];
            using (var aes = new AesGcm(Anahtar(), 16))
                aes.Decrypt(veri.AsSpan(0, 12), veri.AsSpan(28), veri.AsSpan(12, 16), duz);
            return JsonSerializer.Deserialize<T>(duz);
        }
        catch
        {
            return null;
        }
    }

    public static void Sil(string ad)
    {
        try { File.Delete(Yol(ad)); } catch { }
    }
}

/// <summary>Sunucu girişinin (lisans sahibi ya da users hesabı) hatırlanan bilgileri.</summary>
public static class AutoLoginCredentialsStore
{
    private const string DosyaAdi = "remember_server_login.dat";

    private sealed record Kayit(string Username, string Password);

    public static bool IsRememberEnabled() => HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi) != null;

    public static string? GetSavedUsername() => HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi)?.Username;

    public static void SaveRemembered(string username, string password)
        => HatirlananGirisDosyasi.Yaz(DosyaAdi, new Kayit(username, password));

    public static void Clear() => HatirlananGirisDosyasi.Sil(DosyaAdi);

    /// <summary>
    /// Hatırlanan bilgilerle ServerLoginWindow.TryLogin gibi giriş yapar: lisans sahibi ya da users
    /// hesabı doğrulanırsa oturum kullanıcısı ayarlanır ve giriş loglanır.
    /// </summary>
    public static bool TryAutoLogin(LicenseInfo? license)
    {
        var kayit = HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi);
        if (kayit == null || string.IsNullOrWhiteSpace(kayit.Username) || string.IsNullOrWhiteSpace(kayit.Password))
            return false;
        var okLicense = license != null && LicenseValidator.ValidateCredentials(license, kayit.Username, kayit.Password);
        if (!okLicense && !UserHelper.Validate(kayit.Username, kayit.Password))
            return false;

        var user = UserHelper.GetByUsername(kayit.Username);
        AppState.CurrentUserId = user != null ? (int)user.Id : -1;
        AppState.CurrentUsername = user?.Username ?? kayit.Username;
        try { LogHelper.LogLogin(AppState.CurrentUserId.Value, AppState.CurrentUsername, null, null); } catch { }
        return true;
    }
}

/// <summary>Kod ile girişin (uzak sunucu) hatırlanan bilgileri.</summary>
public static class RemoteLoginCredentialsStore
{
    private const string DosyaAdi = "remember_code_login.dat";

    private sealed record Kayit(string Address, string Username, string Password);

    public static bool IsRememberEnabled() => HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi) != null;

    public static string? GetSavedAddress() => HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi)?.Address;

    public static string? GetSavedUsername() => HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi)?.Username;

    public static void SaveRemembered(string address, string username, string password)
        => HatirlananGirisDosyasi.Yaz(DosyaAdi, new Kayit(address, username, password));

    public static void Clear() => HatirlananGirisDosyasi.Sil(DosyaAdi);

    /// <summary>Hatırlanan adres ve hesapla uzak sunucuya bağlanır (CodeLoginWindow'daki gibi).</summary>
    public static async Task<bool> TryAutoConnectAsync(CancellationToken cancel)
    {
        var kayit = HatirlananGirisDosyasi.Oku<Kayit>(DosyaAdi);
        if (kayit == null || cancel.IsCancellationRequested)
            return false;
        var (ok, _) = await RemoteClientLoginService.TryLoginAsync(kayit.Address, kayit.Username, kayit.Password).ConfigureAwait(false);
        return ok;
    }
}
