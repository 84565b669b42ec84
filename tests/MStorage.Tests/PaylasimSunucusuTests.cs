using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Paylaşım sunucusu: API girişi, yetki, tarayıcı oturumu ve tünel.</summary>
public class PaylasimSunucusuTests
{
    [Fact]
    public async Task Info_girissiz_cevap_verir()
    {
        using var http = TestSunucusu.Istemci();
        var json = await http.GetStringAsync(await TestSunucusu.AdresAsync() + "/api/info");
        Assert.Equal("M-Storage", JsonDocument.Parse(json).RootElement.GetProperty("app").GetString());
    }

    [Fact]
    public async Task Api_girisi_token_verir_yanlis_sifreyi_reddeder_ve_veri_token_ister()
    {
        var adres = await TestSunucusu.AdresAsync();
        var token = await TestSunucusu.TokenAsync("depocu", "Depo");
        Assert.Equal(32, token.Length);

        using var http = TestSunucusu.Istemci();
        var yanlis = await http.PostAsJsonAsync(adres + "/api/auth/login", new { username = "depocu", password = "yanlis" });
        var kok = JsonDocument.Parse(await yanlis.Content.ReadAsStringAsync()).RootElement;
        Assert.False(kok.GetProperty("success").GetBoolean());
        Assert.False(kok.TryGetProperty("token", out _));

        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(adres + "/api/products")).StatusCode);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var urunler = await http.GetAsync(adres + "/api/products");
        Assert.Equal(HttpStatusCode.OK, urunler.StatusCode);
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(await urunler.Content.ReadAsStringAsync()).RootElement.ValueKind);
    }

    [Fact]
    public async Task Me_oturumdaki_kullanicinin_rol_ve_yetkilerini_verir()
    {
        var adres = await TestSunucusu.AdresAsync();
        using var http = TestSunucusu.Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(adres + "/api/me")).StatusCode);

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TestSunucusu.TokenAsync("muhasebeci", "Muhasebe"));
        var me = JsonDocument.Parse(await http.GetStringAsync(adres + "/api/me")).RootElement;
        Assert.Equal("muhasebeci", me.GetProperty("username").GetString());
        Assert.Equal("Muhasebe", me.GetProperty("role").GetString());
        Assert.False(me.GetProperty("canSeeUsers").GetBoolean());
        Assert.True(me.GetProperty("canSeeStok").GetBoolean());

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TestSunucusu.TokenAsync("patron", "Patron"));
        Assert.True(JsonDocument.Parse(await http.GetStringAsync(adres + "/api/me")).RootElement.GetProperty("canSeeUsers").GetBoolean());
    }

    [Fact]
    public async Task Tarayici_girisi_cerez_verir_uygulama_sayfasini_acar_ve_cikis_oturumu_bitirir()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("tarayici", "Kullanıcı");
        using var http = TestSunucusu.Istemci();

        var girisSayfasi = await http.GetStringAsync(adres + "/");
        Assert.Contains("action=\"/login\"", girisSayfasi);

        var hatali = await http.PostAsync(adres + "/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "tarayici", ["password"] = "yok" }));
        Assert.Contains("hatalı", await hatali.Content.ReadAsStringAsync());
        Assert.False(hatali.Headers.Contains("Set-Cookie"));

        var giris = await http.PostAsync(adres + "/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "tarayici", ["password"] = "sifre-1234" }));
        Assert.Equal(HttpStatusCode.Redirect, giris.StatusCode);
        var cerez = giris.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith(AppBranding.SessionCookieName + "=")).Split(';')[0];
        http.DefaultRequestHeaders.Add("Cookie", cerez);

        var kok = await http.GetAsync(adres + "/");
        Assert.Equal("/app", kok.Headers.Location?.OriginalString);
        var uygulama = await http.GetStringAsync(adres + "/app");
        Assert.Contains("/api/dashboard", uygulama);
        Assert.Contains("/logout", uygulama);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(adres + "/api/dashboard")).StatusCode);

        await http.GetAsync(adres + "/logout");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(adres + "/api/dashboard")).StatusCode);
        Assert.Equal("/", (await http.GetAsync(adres + "/app")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Tunel_cloudflared_yedegiyle_adres_ve_kod_verir_kapatinca_temizler()
    {
        var kopya = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M-Storage", "cloudflared", "cloudflared");
        Directory.CreateDirectory(Path.GetDirectoryName(kopya)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "cloudflared"), kopya, overwrite: true);
        File.SetUnixFileMode(kopya, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var share = ShareService.Instance;
        share.BeginOpenTunnel();
        for (var i = 0; i < 100 && share.TunnelUrl == null; i++)
            await Task.Delay(100);
        Assert.True(share.IsTunnelActive);
        Assert.Matches(@"^https://[a-z]+-[a-z]+-[a-z]+-[a-z]+\.trycloudflare\.com$", share.TunnelUrl);
        Assert.Equal(new Uri(share.TunnelUrl!).Host.Split('.')[0], share.ShareCode);

        share.StopTunnel();
        Assert.False(share.IsTunnelActive);
        Assert.Null(share.TunnelUrl);
        Assert.Null(share.ShareCode);
    }

    [Fact]
    public async Task Istegin_kullanicisi_yalnizca_o_istegin_logunda_gorunur()
    {
        var adres = await TestSunucusu.AdresAsync();
        AppState.CurrentUserId = -1;
        AppState.CurrentUsername = "masaustu";
        try
        {
            using var http = TestSunucusu.Istemci();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TestSunucusu.TokenAsync("uzakdepo", "Depo"));
            var cevap = await http.PostAsJsonAsync(adres + "/api/categories", new { name = "İstek kategorisi" });
            Assert.True(JsonDocument.Parse(await cevap.Content.ReadAsStringAsync()).RootElement.GetProperty("ok").GetBoolean());

            var log = ElroVio.Data.LogHelper.GetLogs(entityType: "CATEGORY", searchText: "İstek kategorisi").Single();
            Assert.Equal("uzakdepo", log.Username);
            Assert.Equal(("masaustu", -1), (RequestUserContext.GetForLogging()!.Value.Username, RequestUserContext.GetForLogging()!.Value.UserId));
        }
        finally
        {
            AppState.CurrentUserId = null;
            AppState.CurrentUsername = null;
        }
    }
}
