/*
 * Checks licensing, the trial period and local sign-in against the program's static state and
 * database, which every test here shares. A test that changes the trial record, AppState or the
 * remember-me store puts it back before it ends, so later tests start from the state they expect.
 * A fresh trial must unlock every module and feature, while an expired trial, a bad signature or
 * an unreadable license file is refused.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ElroVio.Data;
using ElroVio.License;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Lisans, deneme süresi ve yerel giriş.</summary>
public class LisansTests
{
    private static string DenemeDosyasi => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M-Storage", "trial_state.json");

    [Fact]
    public void Lisans_yokken_taze_deneme_her_seye_izin_verir()
    {
        // No license exists in the test data folder, so validation fails and the policy falls back
        // to the trial.
        Assert.False(LicenseValidator.TryValidate(out _, out _));
        var policy = LicensePolicy.Current;
        Assert.True(policy.IsTrial);
        Assert.True(policy.CanUseSharing);
        Assert.True(policy.CanUseRemoteClientLogin);
        Assert.True(policy.CanUseWhatsApp);
        // Every ModuleKey value is checked, not a chosen few.
        Assert.All(Enum.GetValues<ModuleKey>(), m => Assert.True(policy.CanOpenModule(m)));
    }

    [Fact]
    public async Task Taze_denemede_ayarlar_denemenin_kalan_gununu_verir()
    {
        var adres = await TestSunucusu.AdresAsync();
        using var http = TestSunucusu.Istemci();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await TestSunucusu.TokenAsync("denemeci", "Admin"));
        // IsTrialMode is static and shared, so it is switched on only for this request and turned
        // off in finally even when an assertion fails.
        AppState.IsTrialMode = true;
        try
        {
            var kok = JsonDocument.Parse(await http.GetStringAsync(adres + "/api/settings")).RootElement;
            // A fresh trial reports its status and the days left as text, not as an end date.
            Assert.Equal(("Deneme", "14 gün kaldı"), (kok.GetProperty("lisans_durum").GetString(), kok.GetProperty("bitis_tarihi").GetString()));
            Assert.False(kok.TryGetProperty("database_pg_password", out _));
        }
        finally { AppState.IsTrialMode = false; }
    }

    [Fact]
    public void Suresi_dolmus_deneme_reddedilir()
    {
        // The current trial record, or null when none exists, is kept so that finally can put the
        // file back exactly as it was.
        var eski = File.Exists(DenemeDosyasi) ? File.ReadAllText(DenemeDosyasi) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DenemeDosyasi)!);
            // The record has this device's id and a start 15 days back, which is past the 14 days
            // that a fresh trial reports in the settings test.
            File.WriteAllText(DenemeDosyasi, JsonSerializer.Serialize(new
            {
                DeviceId = DeviceId.Get(),
                StartedAtUtc = DateTime.UtcNow.AddDays(-15).ToString("O")
            }));
            // An expired trial reports inactive with zero days left, and the policy then denies
            // sharing and modules.
            Assert.Equal((false, 0), TrialStateStore.GetTrialStatus(DeviceId.Get()));
            var policy = LicensePolicy.Current;
            Assert.False(policy.IsTrial);
            Assert.False(policy.CanUseSharing);
            Assert.False(policy.CanOpenModule(ModuleKey.Stok));
        }
        finally
        {
            // Deleting the file when none existed before matters, because a stale record left
            // behind would make later tests see an expired trial.
            if (eski == null) File.Delete(DenemeDosyasi);
            else File.WriteAllText(DenemeDosyasi, eski);
        }
    }

    [Fact]
    public void Imzasi_gecersiz_lisans_kendi_mesajiyla_reddedilir_ve_kurulmaz()
    {
        var dosya = Path.Combine(TestOrtami.Kok, "sahte.lic");
        // Nonce, Ciphertext, Tag and Signature are all random bytes, and the asserted message
        // shows that the signature check is what rejects the file.
        File.WriteAllText(dosya, JsonSerializer.Serialize(new
        {
            Format = 3,
            Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)),
            Ciphertext = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)),
            Tag = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
            Signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))
        }));

        Assert.False(LicenseValidator.TryInstallLicenseFromFile(dosya, out var hata));
        Assert.Contains("imzası geçersiz", hata);
        // A failed install leaves nothing at LicensePath.
        Assert.False(File.Exists(LicenseValidator.LicensePath));
        Assert.False(LicenseValidator.TryValidate(out _, out _));
    }

    [Fact]
    public void Tanınmayan_lisans_dosyasi_bozuk_sayilir()
    {
        var dosya = Path.Combine(TestOrtami.Kok, "eski.lic");
        // Plain text that is not JSON at all yields false, a null license and the corrupt-file
        // message.
        File.WriteAllText(dosya, "bu bir lisans değil");
        Assert.False(LicenseValidator.TryValidateFromPath(dosya, out var lisans, out var hata));
        Assert.Null(lisans);
        Assert.Contains("geçersiz veya bozuk", hata);
    }

    [Fact]
    public void Users_hesabi_yalnizca_kendi_sifresiyle_girer()
    {
        // Usernames match without regard to case and passwords with it. Another user's password,
        // an unknown name and a duplicate name are all refused, the duplicate even with a
        // different role.
        Assert.True(UserHelper.Add("ayse", "ayse-sifre", "Depo"));
        Assert.True(UserHelper.Add("mehmet", "mehmet-sifre", "Muhasebe"));
        Assert.True(UserHelper.Validate("ayse", "ayse-sifre"));
        Assert.True(UserHelper.Validate("AYSE", "ayse-sifre"));
        Assert.False(UserHelper.Validate("ayse", "mehmet-sifre"));
        Assert.False(UserHelper.Validate("ayse", "Ayse-sifre"));
        Assert.False(UserHelper.Validate("yok", "ayse-sifre"));
        Assert.False(UserHelper.Add("ayse", "baska", "Admin"));
    }

    [Fact]
    public void Beni_hatirla_saklar_otomatik_giris_yapar_ve_temizler()
    {
        UserHelper.Add("hatirla", "gizli-1234", "Kullanıcı");
        AutoLoginCredentialsStore.SaveRemembered("hatirla", "gizli-1234");
        Assert.True(AutoLoginCredentialsStore.IsRememberEnabled());
        Assert.Equal("hatirla", AutoLoginCredentialsStore.GetSavedUsername());

        // CurrentUserId is cleared first, so the assertion below proves that the auto-login itself
        // set it.
        AppState.CurrentUserId = null;
        Assert.True(AutoLoginCredentialsStore.TryAutoLogin(null));
        Assert.Equal((int)UserHelper.GetByUsername("hatirla")!.Id, AppState.CurrentUserId);
        Assert.Equal("hatirla", AppState.CurrentUsername);
        Assert.Contains(LogHelper.GetLogs(actionType: "LOGIN", take: 5), l => l.Username == "hatirla");

        // Once a wrong password is remembered, the next auto-login fails.
        AutoLoginCredentialsStore.SaveRemembered("hatirla", "yanlis");
        Assert.False(AutoLoginCredentialsStore.TryAutoLogin(null));

        AutoLoginCredentialsStore.Clear();
        Assert.False(AutoLoginCredentialsStore.IsRememberEnabled());
        Assert.Null(AutoLoginCredentialsStore.GetSavedUsername());
        Assert.False(AutoLoginCredentialsStore.TryAutoLogin(null));
        // The login this test made is undone so later tests start logged out.
        AppState.CurrentUserId = null;
        AppState.CurrentUsername = null;
    }

    [Fact]
    public void Reset_db_veritabanini_silip_bos_kurar()
    {
        UserHelper.Add("silinecek", "sifre-1234", "Kullanıcı");
        // A fresh process has no pooled connections; the pool is emptied to match it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The file is deleted and recreated. Afterwards the user added above is gone and only
        // license users remain.
        DatabaseContext.DeleteDatabaseFile();
        DatabaseContext.Initialize();
        Assert.Null(UserHelper.GetByUsername("silinecek"));
        Assert.DoesNotContain(UserHelper.GetAll(), u => !u.IsLicenseUser);
    }
}
