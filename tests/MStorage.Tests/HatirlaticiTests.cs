using System.Text.Json;
using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Hatırlatıcılar ve zamanlanmış WhatsApp gönderimi; yerel, Evolution yedeğiyle ve uzak.</summary>
public class HatirlaticiTests
{
    private static int KuyruktakiSayi(long hatirlatmaId)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM reminder_whatsapp_outbox WHERE reminder_id = $id";
        cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$id", hatirlatmaId));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static int MesajSayisi(EvolutionYedegi evo, string metin)
        => evo.Mesajlar.Count(m => JsonDocument.Parse(m).RootElement.GetProperty("text").GetString() == metin);

    [Fact]
    public void Ekle_listele_tamamla_sil()
    {
        var gecmis = ReminderHelper.Add("Geçmiş iş", "açıklama", DateTime.Now.AddHours(-2));
        var gelecek = ReminderHelper.Add("Gelecek iş", "açıklama", DateTime.Now.AddDays(2), repeatDays: 3);
        var hepsi = ReminderHelper.GetAll();
        Assert.True(hepsi.Single(r => r.Id == gecmis).IsExpired);
        Assert.Equal("Süresi doldu", hepsi.Single(r => r.Id == gecmis).Status);
        Assert.Equal(("Tekrarlı", "3 gün"), (hepsi.Single(r => r.Id == gelecek).Status, hepsi.Single(r => r.Id == gelecek).RepeatDisplay));
        Assert.Contains(ReminderHelper.GetDueOpen(), r => r.Id == gecmis);
        Assert.DoesNotContain(ReminderHelper.GetDueOpen(), r => r.Id == gelecek);

        Assert.True(ReminderHelper.Complete(gecmis));
        Assert.Equal("Tamamlandı", ReminderHelper.GetById(gecmis).Status);
        Assert.DoesNotContain(ReminderHelper.GetDueOpen(), r => r.Id == gecmis);

        Assert.True(ReminderHelper.Delete(gelecek));
        Assert.DoesNotContain(ReminderHelper.GetAll(), r => r.Id == gelecek);
    }

    [Fact]
    public async Task Vadesi_gelen_bir_kez_gonderilir_kapaliyken_iki_kez_kuyruga_girmez_tekrarli_ilerler()
    {
        using var evo = new EvolutionYedegi();
        await evo.BaslatAsync();
        evo.AyarlariYaz();
        var client = new EvolutionApiClient(new HttpClient(), $"http://127.0.0.1:{evo.Port}", EvolutionYedegi.Anahtar);
        Assert.True((await client.CreateInstanceWithQrAsync("elrovio")).ok);

        var a = ReminderHelper.Add("Ödeme", "Kira ödemesi bugün", DateTime.Now.AddMinutes(-1), "905551112233");
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        Assert.Equal(1, MesajSayisi(evo, "Kira ödemesi bugün"));
        Assert.NotNull(ReminderHelper.GetById(a).WhatsappNotifiedAt);

        evo.Durdur();
        var b = ReminderHelper.Add("Arama", "Tedarikçiyi ara", DateTime.Now.AddMinutes(-1), "905551112234");
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        Assert.Equal(1, KuyruktakiSayi(b));
        Assert.Null(ReminderHelper.GetById(b).WhatsappNotifiedAt);

        await evo.BaslatAsync();
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        Assert.Equal(1, MesajSayisi(evo, "Tedarikçiyi ara"));
        Assert.Equal(0, KuyruktakiSayi(b));

        var ilk = DateTime.Now.AddDays(-1).AddMinutes(-1);
        var c = ReminderHelper.Add("Haftalık", "Haftalık rapor", ilk, "905551112235", repeatDays: 7);
        await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync();
        Assert.Equal(1, MesajSayisi(evo, "Haftalık rapor"));
        var sonraki = ReminderHelper.GetById(c);
        Assert.Equal(ilk.AddDays(7).ToString("yyyy-MM-dd HH:mm"), sonraki.RemindAt.ToString("yyyy-MM-dd HH:mm"));
        Assert.Null(sonraki.WhatsappNotifiedAt);
    }

    [Fact]
    public async Task Uzak_ekle_listele_tamamla_sil()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakhatirlatici", "Kullanıcı");
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "uzakhatirlatici", "sifre-1234")).ok);
            var zaman = DateTime.Now.AddHours(-1);
            var (ok, id, hata) = await RemoteApiService.AddReminderAsync("Uzak not", "uzak açıklama", zaman, null, 2, 0, 0, null);
            Assert.True(ok, hata);

            var (okL, liste) = await RemoteApiService.GetRemindersAsync(includeCompleted: false);
            Assert.True(okL);
            var r = liste!.Single(x => x.Id == id);
            Assert.Equal(("Uzak not", "uzak açıklama", 2), (r.Title, r.Description, r.RepeatDays));
            Assert.Equal(zaman.ToString("yyyy-MM-dd HH:mm"), r.RemindAt.ToString("yyyy-MM-dd HH:mm"));
            Assert.Contains((await RemoteApiService.GetRemindersAsync(onlyOpen: true)).Item2!, x => x.Id == id);

            Assert.True(await RemoteApiService.CompleteReminderAsync(id!.Value));
            Assert.DoesNotContain((await RemoteApiService.GetRemindersAsync(includeCompleted: false)).Item2!, x => x.Id == id);
            Assert.True((await RemoteApiService.GetRemindersAsync()).Item2!.Single(x => x.Id == id).IsCompleted);

            Assert.True(await RemoteApiService.DeleteReminderAsync(id.Value));
            Assert.Null(ReminderHelper.GetById(id.Value));
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
