/*
 * Covers settings storage, column layout of the quote template, merging a second SQLite file into
 * the main one, and a remote backup and restore round trip. The merge test builds both databases
 * by hand and checks how rows are matched: products by barcode, units and tax rates by a name
 * match that ignores case. The remote test also shows that a restore is only staged: the running
 * data stays unchanged until the pending restore is applied, as a normal start would do before the
 * database opens.
 */
using System.IO.Compression;
using ElroVio.Data;
using ElroVio.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Ayarlar, yedek, geri yükleme ve yedek birleştirme; yerel ve uzak.</summary>
public class AyarlarTests
{
    [Fact]
    public void Ayarlar_ve_sablon_sutunlari_kaydedilip_okunur()
    {
        SettingsHelper.Set("firma_adi", "Örnek Ticaret");
        Assert.Equal("Örnek Ticaret", SettingsHelper.Get("firma_adi"));
        // Widths are in centimetres, and each column carries a header and the stock field it binds
        // to.
        var sutunlar = new[] { new SutunAyar(2.5, "Kod", SutunBaglantiTipi.Stok_Barkod), new SutunAyar(6, "Ürün", SutunBaglantiTipi.Stok_Marka) };
        SablonTemplateHelper.SutunAyarlariniKaydet(sutunlar);
        Assert.Equal(sutunlar, SablonTemplateHelper.SutunAyarlari);
        // The widths must be derived from the saved columns, in the same order.
        Assert.Equal(new[] { 2.5, 6 }, SablonTemplateHelper.SutunGenislikleriCm);
    }

    [Fact]
    public void Birlestirme_urunu_barkodla_birimi_ve_vergiyi_adla_eslestirir()
    {
        string Dosya(string ad)
        {
            // A random suffix gives each run fresh files under the test root.
            var yol = Path.Combine(TestOrtami.Kok, ad + Guid.NewGuid().ToString("N") + ".db");
            DatabaseContext.InitializeEmptySqliteMergeFile(yol);
            return yol;
        }
        void Calistir(SqliteConnection c, string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        long Say(SqliteConnection c, string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        var ana = Dosya("ana");
        var ek = Dosya("ek");
        using (var e = new SqliteConnection("Data Source=" + ek))
        {
            e.Open();
            // The extra file uses the unit name 'adet' in lower case, while the main file uses
            // 'Adet'. 'Kilogram' exists only in the extra file.
            Calistir(e, "INSERT INTO units (name, symbol, created_at) VALUES ('adet', 'ad', '2026-01-01'), ('Kilogram', 'kg', '2026-01-01')");
            Calistir(e, "INSERT INTO tax_rates (name, rate, created_at) VALUES ('kdv 20', 20, '2026-01-01')");
            Calistir(e, "INSERT INTO products (barkod, marka, model, miktar, min_stok_seviyesi, alis_fiyati, satis_fiyati, created_at) VALUES ('ORT-1', 'Ek', 'x', 4, 0, 1, 2, '2026-01-01'), ('EK-2', 'Ek', 'y', 1, 0, 1, 2, '2026-01-01')");
            // The serial number is tied to the extra file's own ORT-1 row, so the merge must
            // re-point it to the main file's ORT-1 id.
            Calistir(e, "INSERT INTO product_serial_numbers (product_id, seri_no, created_at) SELECT id, 'EK-SN', '2026-01-01' FROM products WHERE barkod = 'ORT-1'");
        }
        using var m = new SqliteConnection("Data Source=" + ana);
        m.Open();
        Calistir(m, "INSERT INTO units (name, symbol, created_at) VALUES ('Adet', 'ad', '2026-01-01')");
        Calistir(m, "INSERT INTO tax_rates (name, rate, created_at) VALUES ('KDV 20', 20, '2026-01-01')");
        Calistir(m, "INSERT INTO products (barkod, marka, model, miktar, min_stok_seviyesi, alis_fiyati, satis_fiyati, created_at) VALUES ('ORT-1', 'Ana', 'x', 2, 0, 1, 2, '2026-01-01')");

        SqliteBackupMerger.MergeAttachedIntoMain(m, ek);

        // ORT-1 exists in both files and must stay a single row, while EK-2 exists only in the
        // extra file and must be added.
        Assert.Equal(1, Say(m, "SELECT COUNT(*) FROM products WHERE barkod = 'ORT-1'"));
        Assert.Equal(1, Say(m, "SELECT COUNT(*) FROM products WHERE barkod = 'EK-2'"));
        // Two units remain: 'adet' merges into 'Adet' despite the different case, and 'Kilogram'
        // is added. Likewise 'kdv 20' merges into 'KDV 20'.
        Assert.Equal(2, Say(m, "SELECT COUNT(*) FROM units"));
        Assert.Equal(1, Say(m, "SELECT COUNT(*) FROM tax_rates"));
        Assert.Equal(1, Say(m, "SELECT COUNT(*) FROM product_serial_numbers s JOIN products p ON p.id = s.product_id WHERE p.barkod = 'ORT-1' AND s.seri_no = 'EK-SN'"));
    }

    [Fact]
    public async Task Uzak_yedek_indirir_geri_yukler_ve_ayar_kaydi_gonderilmeyen_sablonu_korur()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("ayarci", "Admin");
        // An image file is placed in the image folder so the backup archive must contain it next
        // to the database.
        var resimler = Path.Combine(DatabaseContext.DataDirectory, "product_images");
        Directory.CreateDirectory(resimler);
        File.WriteAllBytes(Path.Combine(resimler, "img_yedek.png"), new byte[] { 1, 2, 3 });
        var onceki = ProductHelper.Add(StokTests.Urun("YEDEK-ONCE"));
        SettingsHelper.Set("sablon_madde_1", "Fiyatlara KDV dahildir.");
        // A column layout is stored as a raw setting, and it must survive the partial settings
        // save below.
        SettingsHelper.Set("sablon_sutun_ayarlari", "[{\"w\":3,\"h\":\"Kod\",\"b\":\"Stok_Barkod\"}]");
        byte[] zip;
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "ayarci", "sifre-1234")).ok);
            // Only firma_adi and telefon are sent, so template keys that are not in the payload
            // must keep their values.
            Assert.True(await RemoteApiService.SaveSettingsRawAsync(new { firma_adi = "Uzaktan Firma", telefon = "212" }));
            Assert.Equal(("Uzaktan Firma", "Fiyatlara KDV dahildir."), (SettingsHelper.Get("firma_adi"), SettingsHelper.Get("sablon_madde_1")));
            Assert.Equal("Kod", SablonTemplateHelper.SutunAyarlari.Single().Baslik);

            var (ok, indirilen) = await RemoteApiService.DownloadBackupAsync();
            Assert.True(ok);
            zip = indirilen;
            using (var arsiv = new ZipArchive(new MemoryStream(zip)))
            {
                Assert.Contains(arsiv.Entries, x => x.FullName == "M-Storage.db");
                Assert.Contains(arsiv.Entries, x => x.FullName == "product_images/img_yedek.png");
            }

            // This product is added after the backup was taken, so it is absent from the archive.
            var sonraki = ProductHelper.Add(StokTests.Urun("YEDEK-SONRA"));
            var (okR, mesaj) = await RemoteApiService.PostRestoreAsync(zip);
            Assert.True(okR, mesaj);
            // The restore succeeded, yet the new product is still visible because the restore only
            // takes effect at the next start.
            Assert.NotNull(ProductHelper.GetById(sonraki));
        }
        finally { UzakIstemciTests.YerelModaDon(); }

        // The restored file is applied at the next start, before the database is opened.
        SqliteConnection.ClearAllPools();
        // The preceding pool clear releases file handles held by earlier connections, so applying
        // the pending restore can replace the database file. Afterwards the earlier product
        // exists, the later one is gone, and firma_adi keeps the value it had when the backup was
        // taken.
        DatabaseContext.ApplyPendingRestoreIfNeeded();
        Assert.NotNull(ProductHelper.GetById(onceki));
        Assert.Null(ProductHelper.GetAll().SingleOrDefault(p => p.Barkod == "YEDEK-SONRA"));
        Assert.Equal("Uzaktan Firma", SettingsHelper.Get("firma_adi"));
    }
}
