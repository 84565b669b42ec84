using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Kod ile giriş: uzak istemci modu, hatırlanan bağlantı ve sunucudan gelen ayarlar.</summary>
public class UzakIstemciTests
{
    internal static void YerelModaDon()
    {
        AppState.IsRemoteClient = false;
        AppState.RemoteServerUrl = null;
        AppState.RemoteToken = null;
        AppState.RemoteUsername = null;
        AppState.RemoteRole = null;
        AppState.RemoteParaBirimi = null;
    }

    [Fact]
    public async Task Adres_ve_users_hesabiyla_uzak_moda_gecer_ve_veri_cagrisi_calisir()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakkullanici", "Depo");
        CategoryHelper.Add("Uzaktan görünen");
        try
        {
            var (ok, hata) = await RemoteClientLoginService.TryLoginAsync(adres, "uzakkullanici", "sifre-1234");
            Assert.True(ok, hata);
            Assert.True(AppState.IsRemoteClient);
            Assert.Equal(adres, AppState.RemoteServerUrl);
            Assert.Equal("Depo", AppState.RemoteRole);
            Assert.Equal(RemoteApiService.RemoteAuthCheckResult.Ok, await RemoteApiService.CheckAuthAsync());
            var (okP, urunler) = await RemoteApiService.GetProductsListAsync();
            Assert.True(okP);
            Assert.NotNull(urunler);
        }
        finally { YerelModaDon(); }
    }

    [Fact]
    public async Task Yanlis_sifre_sunucunun_mesajiyla_reddedilir_ve_yerel_modda_kalir()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakkullanici", "Depo");
        var (ok, hata) = await RemoteClientLoginService.TryLoginAsync(adres, "uzakkullanici", "yanlis");
        Assert.False(ok);
        Assert.Equal("Kullanıcı adı veya şifre hatalı", hata);
        Assert.False(AppState.IsRemoteClient);
        Assert.Null(AppState.RemoteToken);
    }

    [Fact]
    public void Paylasim_kodu_tunel_adresine_adres_oldugu_gibi_cevrilir()
    {
        Assert.Equal("https://amber-basin-cedar-delta.trycloudflare.com", RemoteClientLoginService.ResolveServerUrl(" amber-basin-cedar-delta "));
        Assert.Equal("http://192.168.1.20:5150", RemoteClientLoginService.ResolveServerUrl("192.168.1.20:5150"));
        Assert.Equal("http://localhost", RemoteClientLoginService.ResolveServerUrl("localhost"));
        Assert.Equal("https://ornek.com", RemoteClientLoginService.ResolveServerUrl("https://ornek.com/"));
    }

    [Fact]
    public async Task Hatirlanan_baglanti_otomatik_baglanir_ve_temizlenince_unutulur()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakkullanici", "Depo");
        try
        {
            RemoteLoginCredentialsStore.SaveRemembered(adres, "uzakkullanici", "sifre-1234");
            Assert.Equal(adres, RemoteLoginCredentialsStore.GetSavedAddress());
            Assert.True(await RemoteLoginCredentialsStore.TryAutoConnectAsync(CancellationToken.None));
            Assert.True(AppState.IsRemoteClient);
        }
        finally { YerelModaDon(); }

        RemoteLoginCredentialsStore.Clear();
        Assert.False(RemoteLoginCredentialsStore.IsRememberEnabled());
        Assert.False(await RemoteLoginCredentialsStore.TryAutoConnectAsync(CancellationToken.None));
        Assert.False(AppState.IsRemoteClient);
    }

    [Fact]
    public async Task Sunucunun_Evolution_ayarlari_istemciye_gelir()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakkullanici", "Depo");
        SettingsHelper.Set("evolution_whatsapp_enabled", "1");
        SettingsHelper.Set("evolution_host_api_port", "8123");
        SettingsHelper.Set("evolution_instance", "sube");
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "uzakkullanici", "sifre-1234")).ok);
            await RemoteApiService.SyncEvolutionSettingsFromRemoteAsync();
            Assert.True(AppState.EvolutionWhatsAppEnabled);
            Assert.Equal(8123, AppState.EvolutionHostApiPort);
            Assert.Equal("sube", AppState.EvolutionInstance);
        }
        finally { YerelModaDon(); }
    }
}
