/*
 * Covers quotes: line and quote-wide discounts feed the totals, and completing a quote turns it
 * into a sale that takes stock. After completion, the quote can no longer be edited. The export
 * test sets the template columns and reads the produced Word file back as plain text through
 * BelgeMetni. The remote test runs the same flow through RemoteApiService and checks the results
 * in the local database, switching back to local mode in finally.
 */
using DocumentFormat.OpenXml.Packaging;
using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Teklifler: toplamlar, düzenleme, satışa dönüşüm, silme ve Word belgesi; yerel ve uzak.</summary>
public class TeklifTests
{
    private static string BelgeMetni(byte[] docx)
    {
        using var ms = new MemoryStream(docx);
        // The bytes are opened read-only from memory. InnerText joins all body text with no
        // separators, so adjacent cells run together.
        using var doc = WordprocessingDocument.Open(ms, false);
        return doc.MainDocumentPart!.Document.Body!.InnerText;
    }

    [Fact]
    public void Iki_kalemli_indirimli_teklif_toplamlari_duzenleme_satira_donusum_ve_silme()
    {
        var a = ProductHelper.Add(StokTests.Urun("TEK-A", 10));
        var b = ProductHelper.Add(StokTests.Urun("TEK-B", 10));
        var id = TeklifHelper.Add(null, "Teklif Müşterisi", 0, 10, false);
        TeklifHelper.AddLine(id, a, 2, 100);
        TeklifHelper.AddLine(id, b, 1, 50, 20);
        var ozet = TeklifHelper.GetAllWithTotals(null, null, null).Single(x => x.Teklif.Id == id).OzetBilgi;
        // Line one is 2×100 = 200 and line two is 1×50 less 20% = 40, giving 240. The 10 passed to
        // Add acts as the quote-wide percentage, taking 24 and leaving 216.
        Assert.Equal((240d, 24d, 216d), (ozet.AraToplam, ozet.IndirimMiktari!.Value, ozet.IndirimliToplam!.Value));

        Assert.True(TeklifHelper.Update(id, null, "Teklif Müşterisi", 0, 0, false));
        // The lines are replaced by deleting each one and adding anew, so only the 3×100 line
        // remains.
        foreach (var l in TeklifHelper.GetLines(id)) TeklifHelper.DeleteLine(l.Id);
        TeklifHelper.AddLine(id, a, 3, 100);
        Assert.Equal(new[] { (a, 3d) }, TeklifHelper.GetLines(id).Select(l => (l.ProductId, l.Miktar)));

        // This snapshot taken before completion is used below to try completing the quote a second
        // time.
        var eski = TeklifHelper.GetById(id)!;
        // Completion runs with a user set in AppState, and finally clears that user for later
        // tests.
        AppState.CurrentUserId = -1;
        AppState.CurrentUsername = "satici";
        try
        {
            // Setting the status to Tamamlandı converts the quote into a sale and returns the
            // sale's log id.
            Assert.True(TeklifHelper.UpdateDurum(id, "Tamamlandı", null, out var hata, out var satisId), hata);
            // A second completion from the snapshot is refused, so stock is taken once: 10 less 3
            // leaves 7.
            Assert.False(TeklifSatisDonusumHelper.TryCompleteAsSale(id, eski, out _, out _));
            Assert.Equal(7, ProductHelper.GetById(a)!.Miktar);
            Assert.Equal(satisId, (int?)TeklifHelper.GetById(id)!.SaleLogId);
            // The discount was set to 0 by the update, so the sale totals 3×100 = 300.
            Assert.Equal(300, SatisSepetRaporHelper.GetSepetByLogId(satisId!.Value)!.GenelToplam);
        }
        finally
        {
            AppState.CurrentUserId = null;
            AppState.CurrentUsername = null;
        }
        // A completed quote accepts no edit and no further status change.
        Assert.False(TeklifHelper.Update(id, null, "Değişmemeli", 0, 0, false));
        Assert.False(TeklifHelper.UpdateDurum(id, "Reddedildi", null, out _, out _));

        var sil = TeklifHelper.Add(null, "Silinecek");
        TeklifHelper.AddLine(sil, b, 1, 5);
        Assert.True(TeklifHelper.Delete(sil));
        Assert.Null(TeklifHelper.GetById(sil));
        Assert.Empty(TeklifHelper.GetLines(sil));
    }

    [Fact]
    public void Docx_disa_aktarim_musteriyi_ve_her_kalemi_teklifin_fiyatiyla_tasir()
    {
        var a = ProductHelper.Add(StokTests.Urun("DOCX-A") with { Marka = "Anahtar", Model = "A1" });
        var b = ProductHelper.Add(StokTests.Urun("DOCX-B") with { Marka = "Priz", Model = "P2" });
        // The columns bind template cells to the line's barcode, brand, quantity, price and total,
        // which the text checks below look for.
        SablonTemplateHelper.SutunAyarlariniKaydet(new[]
        {
            new SutunAyar(3, "Barkod", SutunBaglantiTipi.Stok_Barkod),
            new SutunAyar(4, "Marka", SutunBaglantiTipi.Stok_Marka),
            new SutunAyar(2, "Miktar", SutunBaglantiTipi.Stok_Miktar),
            new SutunAyar(2, "Fiyat", SutunBaglantiTipi.Stok_Fiyat),
            new SutunAyar(2, "Toplam", SutunBaglantiTipi.Stok_Toplam)
        });
        var id = TeklifHelper.Add(null, "Belge Müşterisi A.Ş.");
        TeklifHelper.AddLine(id, a, 1, 10);
        // List price 20; the quote's 16 less the line's 10% gives 14,40 a piece and 72,00 for 5.
        TeklifHelper.AddLine(id, b, 5, 16, 10);

        var metin = BelgeMetni(QuoteExportHelper.GenerateBytes(id, "docx")!);
        Assert.Contains("Belge Müşterisi A.Ş.", metin);
        Assert.Contains("Anahtar", metin);
        Assert.Contains("Priz", metin);
        Assert.Contains("DOCX-A", metin);
        Assert.Contains("DOCX-B", metin);
        // With no separators in InnerText, the quantity, unit price and total of the second line
        // appear joined with comma decimals.
        Assert.Contains("5,0014,4072,00", metin);
        Assert.DoesNotContain("100,00", metin);
    }

    [Fact]
    public async Task Uzak_olustur_guncelle_onayla_tamamla_detay_sil_ve_docx()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakteklif", "Patron");
        var p = ProductHelper.Add(StokTests.Urun("UZAK-TEK", 10) with { Marka = "Uzak", Model = "Ürün" });
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "uzakteklif", "sifre-1234")).ok);
            // Each line tuple is product, quantity, unit price and line discount percent.
            var (ok, id, hata) = await RemoteApiService.AddQuoteAsync(null, "Uzak Teklif Müşterisi", 0, 0, false, new() { (p, 2, 30, 0) });
            Assert.True(ok, hata);
            Assert.True((await RemoteApiService.UpdateQuoteAsync(id!.Value, null, "Uzak Teklif Müşterisi", 0, 0, false, new() { (p, 4, 30, 10) })).ok);
            // A line whose product is gone fails the update and keeps the stored quote as it was.
            var silinen = ProductHelper.Add(StokTests.Urun("UZAK-SIL"));
            Assert.True(ProductHelper.Delete(silinen));
            Assert.False((await RemoteApiService.UpdateQuoteAsync(id.Value, null, "Başka Müşteri", 0, 0, false, new() { (p, 5, 30, 0), (silinen, 1, 1, 0) })).ok);

            var (okD, teklif, satirlar) = await RemoteApiService.GetTeklifAsync(id.Value);
            Assert.True(okD);
            // The failed update changed nothing: the customer and the single line are still those
            // of the earlier update, 4 at 30 with 10% off.
            Assert.Equal("Uzak Teklif Müşterisi", teklif!.MusteriAdi);
            var satir = Assert.Single(satirlar!);
            Assert.Equal((p, 4d, 30d, 10d, "UZAK-TEK"), (satir.ProductId, satir.Miktar, satir.BirimFiyat, satir.IndirimYuzde, satir.Barkod));

            var (okE, docx) = await RemoteApiService.DownloadQuoteExportAsync(id.Value, "docx");
            Assert.True(okE);
            Assert.Contains("Uzak Teklif Müşterisi", BelgeMetni(docx!));

            Assert.True((await RemoteApiService.UpdateQuoteDurumAsync(id.Value, "Onaylandı")).ok);
            // The reply to completion carries the new sale's id. 10 in stock less the quote's 4
            // leaves 6.
            var (okT, _, satisId) = await RemoteApiService.UpdateQuoteDurumAsync(id.Value, "Tamamlandı", 1);
            Assert.True(okT);
            Assert.True(satisId > 0);
            Assert.Equal(6, ProductHelper.GetById(p)!.Miktar);

            var (okS, id2, _) = await RemoteApiService.AddQuoteAsync(null, "Silinecek Uzak", 0, 0, false, new() { (p, 1, 1, 0) });
            Assert.True(okS);
            Assert.True(await RemoteApiService.DeleteQuoteAsync(id2!.Value));
            // The local helper sees the remote deletion at once, because both use the same
            // database.
            Assert.Null(TeklifHelper.GetById(id2.Value));
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
