using System.Diagnostics;
using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>WhatsApp: yerel Evolution çalıştırıcısı (yedeğin klasörüyle), durum rozeti ve test mesajı.</summary>
public class WhatsAppTests
{
    /// <summary>Bu test sürecinin başlattığı node süreçleri (çalıştırıcı kendi sürecini kapatmaz).</summary>
    private static void CocukNodeSurecleriniKapat()
    {
        var benim = Environment.ProcessId.ToString();
        foreach (var p in Process.GetProcessesByName("node"))
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{p.Id}/stat");
                var ppid = stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1];
                if (ppid != benim) continue;
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch { }
        }
    }

    [Fact]
    public async Task Yerel_servis_baslar_durum_bagli_cikista_kapali_test_mesaji_kaydedilir_kapali_port_hata()
    {
        using var evo = new EvolutionYedegi();
        Environment.SetEnvironmentVariable("EVOLUTION_STUB_DATA", evo.VeriKlasoru);
        evo.AyarlariYaz();
        SettingsHelper.Set("evolution_local_workdir", EvolutionYedegi.Klasor);
        SettingsHelper.Set("evolution_host_api_port", evo.Port.ToString());
        SettingsHelper.Set("evolution_target_phone", "905551110000");
        EvolutionLocalRunnerService.SetLocalEnabled(true);
        try
        {
            Assert.True(EvolutionLocalRunnerService.YerelServisBekleniyor());
            Assert.True((await EvolutionLocalRunnerService.CheckNodeAsync()).ok);
            var adimlar = new List<string>();
            var (ok, hata) = await EvolutionLocalRunnerService.StartAsync(adimlar.Add);
            Assert.True(ok, hata);
            Assert.Contains("WhatsApp servisi çalışıyor.", adimlar);
            Assert.Contains("evolution_api", (await EvolutionLocalRunnerService.GetStatusAsync()).output);

            var client = new EvolutionApiClient(new HttpClient(), $"http://127.0.0.1:{evo.Port}", EvolutionYedegi.Anahtar);
            Assert.True((await client.CreateInstanceWithQrAsync("elrovio")).ok);
            await EvolutionWhatsAppHealthService.RefreshAsync();
            Assert.Equal(WhatsAppHealthLevel.Ok, EvolutionWhatsAppHealthService.Snapshot.Level);

            var (gitti, gHata) = await EvolutionWhatsAppService.SendTestMessageAsync();
            Assert.True(gitti, gHata);
            Assert.Contains(evo.Mesajlar, m => m.Contains("M-Storage test mesajı") && m.Contains("905551110000"));
            var (okS, sohbetler, sHata) = await EvolutionWhatsAppService.ListChatsAsync();
            Assert.True(okS, sHata);
            Assert.Contains(sohbetler, c => c.Id.StartsWith("905551110000") && !c.IsGroup);

            Assert.True((await client.LogoutInstanceAsync("elrovio")).ok);
            await EvolutionWhatsAppHealthService.RefreshAsync();
            Assert.Equal(WhatsAppHealthLevel.Warning, EvolutionWhatsAppHealthService.Snapshot.Level);
            Assert.Contains("kapalı", EvolutionWhatsAppHealthService.Snapshot.Title);
        }
        finally
        {
            EvolutionLocalRunnerService.SetLocalEnabled(false);
            CocukNodeSurecleriniKapat();
            Environment.SetEnvironmentVariable("EVOLUTION_STUB_DATA", null);
        }

        Assert.DoesNotContain("evolution_api", (await EvolutionLocalRunnerService.GetStatusAsync()).output);
        await EvolutionWhatsAppHealthService.RefreshAsync();
        Assert.Equal(WhatsAppHealthLevel.Error, EvolutionWhatsAppHealthService.Snapshot.Level);
    }
}
