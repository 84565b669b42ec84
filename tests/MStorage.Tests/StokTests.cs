using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Stok ve tanımlar (kategori, birim, vergi); yerel ve uzak.</summary>
public class StokTests
{
    internal static ProductInsertDto Urun(string barkod, double miktar = 5, params string[] seriler)
        => new(barkod, "Marka", "Model", "Açıklama", null, null, null, miktar, 1, 10, 20, null, seriler.ToList());

    [Fact]
    public void Bos_barkod_siradaki_MS_kodunu_alir_seriler_kalir_ayni_barkod_reddedilir()
    {
        ProductHelper.Add(Urun("MS000900"));
        var id = ProductHelper.Add(Urun("", 2, "SN-A1", "SN-A2"));
        var p = ProductHelper.GetById(id)!;
        Assert.Equal("MS000901", p.Barkod);
        Assert.Equal(new[] { "SN-A1", "SN-A2" }, p.SeriNumaralari.OrderBy(x => x));

        Assert.ThrowsAny<Exception>(() => ProductHelper.Add(Urun("MS000901")));
        Assert.Single(ProductHelper.GetAll(), x => x.Barkod == "MS000901");
    }

    [Fact]
    public void Duzenleme_serileri_degistirir_silme_urunu_ve_serilerini_kaldirir()
    {
        var id = ProductHelper.Add(Urun("DUZ-1", 2, "S1", "S2"));
        Assert.True(ProductHelper.Update(id, Urun("DUZ-1", 1, "S3") with { Marka = "Yeni" }));
        var p = ProductHelper.GetById(id)!;
        Assert.Equal("Yeni", p.Marka);
        Assert.Equal(new[] { "S3" }, p.SeriNumaralari);

        Assert.True(ProductHelper.Delete(id));
        Assert.Null(ProductHelper.GetById(id));
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM product_serial_numbers WHERE seri_no = 'S3'";
        Assert.Equal(0L, Convert.ToInt64(cmd.ExecuteScalar()));
    }

    [Fact]
    public void Stoktan_fazla_satis_sifirda_kalir_seriyi_duser_iade_geri_koyar()
    {
        var id = ProductHelper.Add(Urun("SATIS-1", 2, "X1", "X2"));
        Assert.True(ProductHelper.StokSatis(id, 5, new List<string> { "X1" }));
        var p = ProductHelper.GetById(id)!;
        Assert.Equal(0, p.Miktar);
        Assert.Equal(new[] { "X2" }, p.SeriNumaralari);

        Assert.True(ProductHelper.StokIade(id, 1, new List<string> { "X1" }));
        p = ProductHelper.GetById(id)!;
        Assert.Equal(1, p.Miktar);
        Assert.Equal(new[] { "X1", "X2" }, p.SeriNumaralari.OrderBy(x => x));
        Assert.False(ProductHelper.StokSatis(-5, 1));
    }

    [Fact]
    public void Kategori_birim_vergi_eklenir_yeniden_adlandirilir_silinince_urunden_duser()
    {
        Assert.True(CategoryHelper.Add("Kablo"));
        Assert.False(CategoryHelper.Add("Kablo"));
        var kat = CategoryHelper.GetAll().Single(c => c.Name == "Kablo");
        Assert.True(UnitHelper.Add("Metre", "m"));
        var birim = UnitHelper.GetAll().Single(u => u.Name == "Metre");
        Assert.True(TaxRateHelper.Add("KDV 20", 20));
        var vergi = TaxRateHelper.GetAll().Single(t => t.Name == "KDV 20");

        var id = ProductHelper.Add(Urun("TANIM-1") with { KategoriId = kat.Id, BirimId = birim.Id, VergiOraniId = vergi.Id });
        Assert.True(CategoryHelper.Update(kat.Id, "Kablolar"));
        Assert.True(UnitHelper.Update(birim.Id, "Metreler", "mt"));
        Assert.True(TaxRateHelper.Update(vergi.Id, "KDV yüzde 20", 20));
        var p = ProductHelper.GetById(id)!;
        Assert.Equal(("Kablolar", "Metreler"), (p.KategoriAdi, p.BirimAdi));

        Assert.True(CategoryHelper.Delete(kat.Id));
        Assert.True(UnitHelper.Delete(birim.Id));
        Assert.True(TaxRateHelper.Delete(vergi.Id));
        p = ProductHelper.GetById(id)!;
        Assert.Equal((null, null, null), (p.KategoriId, p.BirimId, p.VergiOraniId));
    }

    [Fact]
    public async Task Uzak_sayfali_arama_urun_ve_kategori_islemleri()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("stokcu", "Depo");
        ProductHelper.Add(Urun("UZAK-ARA-1"));
        ProductHelper.Add(Urun("UZAK-ARA-2"));
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "stokcu", "sifre-1234")).ok);
            var (ok, sayfa, toplam) = await RemoteApiService.GetProductsPagedAsync(0, 150, true, "UZAK-ARA");
            Assert.True(ok);
            Assert.Equal(2, toplam);
            Assert.All(sayfa!, x => Assert.StartsWith("UZAK-ARA", x.Barkod));

            var (eklendi, id, hata) = await RemoteApiService.AddProductAsync(Urun("UZAK-YENI", 3, "U1"));
            Assert.True(eklendi, hata);
            var (okG, urun) = await RemoteApiService.GetProductByIdAsync(id!.Value);
            Assert.True(okG);
            Assert.Equal(new[] { "U1" }, urun!.SeriNumaralari);
            Assert.True((await RemoteApiService.UpdateProductAsync(id.Value, Urun("UZAK-YENI", 4, "U2"))).ok);
            Assert.Equal(new[] { "U2" }, ProductHelper.GetById(id.Value)!.SeriNumaralari);
            Assert.True((await RemoteApiService.DeleteProductAsync(id.Value)).ok);
            Assert.Null(ProductHelper.GetById(id.Value));

            Assert.True((await RemoteApiService.AddCategoryAsync("Uzak kategori")).ok);
            Assert.Equal("Bu isim zaten var", (await RemoteApiService.AddCategoryAsync("Uzak kategori")).error);
            var kat = CategoryHelper.GetAll().Single(c => c.Name == "Uzak kategori");
            Assert.True((await RemoteApiService.UpdateCategoryAsync(kat.Id, "Uzak kategori 2")).ok);
            Assert.True((await RemoteApiService.DeleteCategoryAsync(kat.Id)).ok);
            Assert.DoesNotContain(CategoryHelper.GetAll(), c => c.Id == kat.Id);
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
