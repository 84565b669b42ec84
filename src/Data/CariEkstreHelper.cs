/*
 * Records and reads statement movements of a cari in the cari_ekstre_hareket table: collections
 * (TAHSILAT), debt additions (BORC_ARTIR) and debt payments (BORC_AZALT). SaveAndReturnId checks
 * amount limits first, then inserts through InsertCore inside a transaction, then writes an audit
 * log entry when a request user is known. Update and Delete follow the same order of read, check,
 * write, then log on an existing row. A BORC_AZALT row stores the id of the BORC_ARTIR row it pays
 * in ref_sale_log_id, and the limit checks and the per-slice debt sums rely on that link.
 * GetManuelBorcAcikDilimler replays the debt rows oldest first, so each payment closes the oldest
 * open slices before newer ones.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data;

/// <summary>
/// Cari ekstre hareketleri: tahsilat, borç artırma (FIFO borç besleme), borç azaltma (FIFO kapama).
/// </summary>
public static class CariEkstreHelper
{
    /// <summary>
    /// Stored as-is in hareket_tipi. Several queries below repeat these literals inside their SQL,
    /// so changing a value here also needs those queries changed.
    /// </summary>
    public const string TipTahsilat = "TAHSILAT";
    public const string TipBorcArtir = "BORC_ARTIR";
    public const string TipBorcAzalt = "BORC_AZALT";

    /// <summary>Açık transaction içinde ekstre satırı ekler (SPI satırı kaydında kullanılır).</summary>
    public static long InsertCore(DbConnection conn, DbTransaction tx, long cariId, int? refSaleLogId,
        string tip, double miktar, string? odemeTipi, string? aciklama)
    {
        // Runs on the caller's connection and transaction and never commits; the caller decides
        // whether the row stays. The new id is read back on the same connection and transaction,
        // so it belongs to this insert.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO cari_ekstre_hareket (cari_id, ref_sale_log_id, hareket_tipi, miktar, odeme_tipi, aciklama, created_at)
VALUES (@cari, @log, @tip, @miktar, @odeme, @aciklama, @created)";
        cmd.AddWithValue("@cari", cariId);
        // A null link is stored as SQL NULL. Such rows count as unlinked collections in
        // GetUnlinkedTahsilatTotal and are skipped by the per-sale-log sums.
        cmd.AddWithValue("@log", refSaleLogId.HasValue ? refSaleLogId.Value : DBNull.Value);
        cmd.AddWithValue("@tip", tip);
        cmd.AddWithValue("@miktar", miktar);
        // Null, empty or whitespace text is stored as NULL rather than an empty string; other text
        // is trimmed.
        cmd.AddWithValue("@odeme", string.IsNullOrWhiteSpace(odemeTipi) ? DBNull.Value : odemeTipi!.Trim());
        cmd.AddWithValue("@aciklama", string.IsNullOrWhiteSpace(aciklama) ? DBNull.Value : aciklama!.Trim());
        // The timestamp comes from the server-time helper, not from the database. The list queries
        // and the FIFO replay order rows by this string column.
        cmd.AddWithValue("@created", Helpers.DateTimeHelper.GetServerTimeSqlite());
        cmd.ExecuteNonQuery();
        return DbCompatibility.GetLastInsertRowId(conn, tx);
    }

    /// <summary>
    /// Always returns true; any failure reaches the caller as an exception. No line total is
    /// passed, so a linked collection is not limited here, while a linked BORC_AZALT is still
    /// checked.
    /// </summary>
    public static bool Save(long cariId, int? refSaleLogId, string tip, double miktar, string? odemeTipi, string? aciklama)
    {
        SaveAndReturnId(cariId, refSaleLogId, tip, miktar, odemeTipi, aciklama);
        return true;
    }

    /// <summary>
    /// Ekstre kaydı ekler. <paramref name="tahsilSatirIndirimliToplam"/> verilirse, aynı satışta
    /// şimdiki tahsilatlar (sunucu toplamı, bu işlem hariç) üzerinden en fazla
    /// (<paramref name="tahsilSatirIndirimliToplam"/> - <paramref name="SUM(tahsilatlar)"/>) tutara izin verilir (1 kuruş tolerans).
    /// </summary>
    public static long SaveAndReturnId(long cariId, int? refSaleLogId, string tip, double miktar, string? odemeTipi, string? aciklama,
        double? tahsilSatirIndirimliToplam = null)
    {
        // Validation runs on its own connections before the insert transaction starts, so the sums
        // it reads are not part of that transaction.
        ValidateEkstreMiktarSinirlari(cariId, refSaleLogId, tip, miktar, tahsilSatirIndirimliToplam);

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        long id = 0;
        try
        {
            id = InsertCore(conn, tx, cariId, refSaleLogId, tip, miktar, odemeTipi, aciklama);
            tx.Commit();
        }
        catch
        {
            // A failing rollback is ignored so that the original insert exception is the one
            // rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }
        // Logging runs only after the commit, so an exception raised while logging reaches the
        // caller even though the row is already stored.
        var loginfo = RequestUserContext.GetForLogging();
        if (loginfo.HasValue)
        {
            var ted = TedarikciHelper.GetById(cariId);
            var cariKodu = ted?.CariKodu ?? "";
            var unvan = (ted?.Unvan ?? "").Trim();
            // Builds the log label from the code and title. For example, code "C1" with title "X"
            // gives "C1 | X"; only one of them gives that one alone; neither gives null.
            var cariBireysel = string.IsNullOrWhiteSpace(cariKodu) && string.IsNullOrWhiteSpace(unvan)
                ? null
                : (string.IsNullOrWhiteSpace(unvan)
                    ? (string.IsNullOrWhiteSpace(cariKodu) ? null : cariKodu)
                    : (string.IsNullOrWhiteSpace(cariKodu) ? unvan : cariKodu + " | " + unvan));
            var tipLabel = tip switch
            {
                TipTahsilat => "Tahsilat",
                TipBorcArtir => "Borç ekle",
                TipBorcAzalt => "Borç öde",
                _ => "Ekstre"
            };
            var pb = SablonTemplateHelper.ParaBirimi;
            var ic = CultureInfo.GetCultureInfo("tr-TR");
            // The amount is formatted with Turkish number style, e.g. 1234.5 becomes "1.234,50",
            // followed by the currency text.
            var miktarStr = miktar.ToString("N2", ic) + " " + pb;
            var odemeStr = string.IsNullOrWhiteSpace(odemeTipi) ? "—" : odemeTipi.Trim();
            var aciklamaStr = string.IsNullOrWhiteSpace(aciklama) ? "—" : aciklama.Trim();
            var detayMesaj = $"{tipLabel}: {miktarStr} (Ödeme: {odemeStr}) • Açıklama: {aciklamaStr}";
            LogHelper.LogCreate(loginfo.Value.UserId, loginfo.Value.Username, "CARI_EKSTRE",
                cariId <= 0 || cariId > int.MaxValue ? null : (int?)cariId, cariBireysel,
                new
                {
                    ekstre_id = id,
                    cari_id = cariId,
                    cari_kodu = cariKodu,
                    cari_unvan = unvan,
                    ref_sale_log_id = refSaleLogId,
                    hareket_tipi = tip,
                    miktar,
                    odeme_tipi = odemeTipi,
                    aciklama
                }, detayMesaj);
        }
        return id;
    }

    public static List<EkstreRow> ListForSaleLog(long cariId, int saleLogId)
    {
        var list = new List<EkstreRow>();
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Newest rows come first; rows with the same created_at text fall back to the higher id
        // first.
        cmd.CommandText = @"SELECT id, cari_id, ref_sale_log_id, hareket_tipi, miktar, odeme_tipi, aciklama, created_at
FROM cari_ekstre_hareket
WHERE cari_id = @cari AND ref_sale_log_id = @log
ORDER BY created_at DESC, id DESC";
        cmd.AddWithValue("@cari", cariId);
        cmd.AddWithValue("@log", saleLogId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Columns are read by position, so the order of the SELECT list must match the
            // EkstreRow parameters. ref_sale_log_id is read as a 32-bit value.
            list.Add(new EkstreRow(
                r.GetInt64(0),
                r.GetInt64(1),
                r.IsDBNull(2) ? null : r.GetInt32(2),
                r.GetString(3),
                r.GetDouble(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.GetString(7)));
        }
        return list;
    }

    /// <summary>Geriye dönük uyumluluk</summary>
    public static List<EkstreRow> ListForRefId(long cariId, int refId) => ListForSaleLog(cariId, refId);

    public static List<EkstreRow> ListAllForCari(long cariId)
    {
        var list = new List<EkstreRow>();
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same column order and sorting as ListForSaleLog, but covers every movement type and link
        // of the cari.
        cmd.CommandText = @"SELECT id, cari_id, ref_sale_log_id, hareket_tipi, miktar, odeme_tipi, aciklama, created_at
FROM cari_ekstre_hareket
WHERE cari_id = @cari
ORDER BY created_at DESC, id DESC";
        cmd.AddWithValue("@cari", cariId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new EkstreRow(
                r.GetInt64(0),
                r.GetInt64(1),
                r.IsDBNull(2) ? null : r.GetInt32(2),
                r.GetString(3),
                r.GetDouble(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.GetString(7)));
        }
        return list;
    }

    /// <summary>Satış loglarına bağlı (ref_sale_log_id) TAHSILAT kayıtlarının satır bazlı toplamı.</summary>
    public static Dictionary<int, double> GetTahsilatTotalsBySaleLog(long cariId)
    {
        // Holds one entry per linked sale log id with the sum of its TAHSILAT amounts. Sale logs
        // with no collections are absent rather than zero.
        var d = new Dictionary<int, double>();
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT ref_sale_log_id, SUM(miktar) AS total
FROM cari_ekstre_hareket
WHERE cari_id = @cari
  AND hareket_tipi = 'TAHSILAT'
  AND ref_sale_log_id IS NOT NULL
GROUP BY ref_sale_log_id";
        cmd.AddWithValue("@cari", cariId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The SQL already excludes NULL links; this check only guards the GetInt32 call.
            if (r.IsDBNull(0)) continue;
            var k = r.GetInt32(0);
            var v = r.IsDBNull(1) ? 0d : r.GetDouble(1);
            d[k] = v;
        }
        return d;
    }

    /// <summary>
    /// Loads the totals for every sale log of the cari and picks one; a sale log with no
    /// collections yields 0.
    /// </summary>
    public static double GetTahsilatSumForSaleLog(long cariId, int saleLogId)
        => GetTahsilatTotalsBySaleLog(cariId).GetValueOrDefault(saleLogId);

    /// <summary>Borç artırma kaydının tutarı; diğer halde 0.</summary>
    public static double GetBorcArtirMiktar(long cariId, long borcArtirEkstreId)
    {
        // Returns the amount only when the id exists for this cari and the row is a BORC_ARTIR.
        // Any other id, type or cari gives 0, which GetKalanBorcOdeIcin then treats as a closed
        // slice.
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT miktar FROM cari_ekstre_hareket
WHERE id = @id AND cari_id = @cari AND hareket_tipi = @tip
LIMIT 1";
        cmd.AddWithValue("@id", borcArtirEkstreId);
        cmd.AddWithValue("@cari", cariId);
        cmd.AddWithValue("@tip", TipBorcArtir);
        var o = cmd.ExecuteScalar();
        return o == null || o is DBNull ? 0d : Convert.ToDouble(o);
    }

    /// <summary>Belirli borç dilimi (artırma id) için sunucuda ödenen toplam.</summary>
    public static double GetBorcAzaltSumForRefBorcArtir(long cariId, int borcArtirEkstreId)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Sums the BORC_AZALT rows whose ref_sale_log_id holds the given BORC_ARTIR id. COALESCE
        // turns "no payments" into 0.
        cmd.CommandText = @"SELECT COALESCE(SUM(miktar), 0)
FROM cari_ekstre_hareket
WHERE cari_id = @cari
  AND hareket_tipi = @tipAzalt
  AND ref_sale_log_id = @ref";
        cmd.AddWithValue("@cari", cariId);
        cmd.AddWithValue("@tipAzalt", TipBorcAzalt);
        cmd.AddWithValue("@ref", borcArtirEkstreId);
        var o = cmd.ExecuteScalar();
        return o == null || o is DBNull ? 0d : Convert.ToDouble(o);
    }

    /// <summary>Bu dilimdeki kalan borç (yeni ödeme eklenebilen en fazla tutar); 0 ise dilim kapalı.</summary>
    public static double GetKalanBorcOdeIcin(long cariId, int borcArtirEkstreId)
    {
        var toplam = GetBorcArtirMiktar(cariId, borcArtirEkstreId);
        // A missing or non-BORC_ARTIR id returns 0 without querying payments.
        if (toplam <= 0) return 0d;
        var odenen = GetBorcAzaltSumForRefBorcArtir(cariId, borcArtirEkstreId);
        // Rounded to cents and never negative. For example, 100 minus 30.004 paid gives 69.996,
        // which rounds to 70; 100 minus 120 paid gives 0.
        return Math.Max(0d, Math.Round(toplam - odenen, 2));
    }

    /// <summary>
    /// Tahsilat (satışa bağlı) veya borç öde için en fazla girilebilecek tutarın formdaki satış girdisi üzerinden
    /// kontrolü. Satır içi tahsilat toplamı veritabanındaki aynı satış logu için mevcut toplamdan bulunur.
    /// </summary>
    private static void ValidateEkstreMiktarSinirlari(
        long cariId,
        int? refSaleLogId,
        string tip,
        double miktar,
        double? tahsilSatirIndirimliToplam,
        long? excludeEkstreId = null)
    {
        // Only two cases are limited: a TAHSILAT with both a sale log link and a line total, and a
        // BORC_AZALT with a link. Every other combination passes without a check.
        var ic = CultureInfo.GetCultureInfo("tr-TR");
        var pb = SablonTemplateHelper.ParaBirimi;
        if (string.Equals(tip, TipTahsilat, StringComparison.OrdinalIgnoreCase)
            && refSaleLogId.HasValue
            && tahsilSatirIndirimliToplam.HasValue)
        {
            var mevcut = GetTahsilatSumForSaleLog(cariId, refSaleLogId.Value);
            // On update, the edited row's own amount is taken out of the existing total so it is
            // not counted twice. For example, with a line total of 500 and 300 stored, including
            // the edited 100, existing becomes 200 and the limit becomes 300.
            if (excludeEkstreId is > 0L)
            {
                var ex = GetById(cariId, excludeEkstreId.Value);
                if (ex != null
                    && string.Equals(ex.HareketTipi, TipTahsilat, StringComparison.OrdinalIgnoreCase)
                    && ex.RefSaleLogId == refSaleLogId)
                    mevcut = Math.Max(0, mevcut - ex.Miktar);
            }
            // The limit is rounded to cents and floored at 0. An amount up to 0.0001 over the
            // limit is still accepted, so 300.00 passes a limit of 300 while 300.01 throws.
            var kalan = Math.Max(0, Math.Round(tahsilSatirIndirimliToplam.Value - mevcut, 2));
            if (miktar > kalan + 0.0001)
                throw new InvalidOperationException(
                    $"Bu satış satırı için tahsil edilebilecek en fazla tutar {kalan.ToString("N2", ic)} {pb}. Girilen tutar bunu aşıyor.");
            // A checked collection returns here, so the BORC_AZALT branch never runs for it.
            return;
        }

        if (string.Equals(tip, TipBorcAzalt, StringComparison.OrdinalIgnoreCase) && refSaleLogId.HasValue)
        {
            // Here refSaleLogId carries the BORC_ARTIR row id, not a sale log id.
            var kalan = GetKalanBorcOdeIcin(cariId, refSaleLogId.Value);
            if (excludeEkstreId is > 0L)
            {
                var ex = GetById(cariId, excludeEkstreId.Value);
                if (ex != null
                    && string.Equals(ex.HareketTipi, TipBorcAzalt, StringComparison.OrdinalIgnoreCase)
                    && ex.RefSaleLogId == refSaleLogId)
                    kalan = Math.Round(kalan + ex.Miktar, 2);
            }
            if (miktar > kalan + 0.0001)
                throw new InvalidOperationException(
                    $"Bu borç dilimi için ödenebilecek en fazla tutar {kalan.ToString("N2", ic)} {pb}. Girilen tutar bunu aşıyor.");
        }
    }

    public static double GetTahsilatTotal(long cariId)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Counts every collection of the cari, both linked to a sale log and unlinked.
        cmd.CommandText = @"SELECT COALESCE(SUM(miktar), 0)
FROM cari_ekstre_hareket
WHERE cari_id = @cari
  AND hareket_tipi = 'TAHSILAT'";
        cmd.AddWithValue("@cari", cariId);
        var o = cmd.ExecuteScalar();
        if (o == null || o is DBNull) return 0d;
        return Convert.ToDouble(o);
    }

    /// <summary>Satış logu yok (serbest tahsilat): devredeki borcu düşürür.</summary>
    public static double GetUnlinkedTahsilatTotal(long cariId)
    {
        // Same sum restricted to collections whose ref_sale_log_id is NULL.
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(SUM(miktar), 0)
FROM cari_ekstre_hareket
WHERE cari_id = @cari
  AND hareket_tipi = 'TAHSILAT'
  AND ref_sale_log_id IS NULL";
        cmd.AddWithValue("@cari", cariId);
        var o = cmd.ExecuteScalar();
        if (o == null || o is DBNull) return 0d;
        return Convert.ToDouble(o);
    }

    /// <summary>
    /// Manuel borçtan (satış logu olmadan) FIFO ile açık (ödenmemiş) tutar.
    /// En eski borç artırmadan itibaren kapatma bu sıraya göre hesaplanır.
    /// </summary>
    public static bool TryGetManuelBorcFifoKalanAndOldestDate(long cariId, out double kalanBorc, out DateTime? oldestUnpaidBorcArtirAt)
    {
        // The slices come back oldest first, so the first slice carries the oldest unpaid date.
        var dilimler = GetManuelBorcAcikDilimler(cariId);
        kalanBorc = 0d;
        oldestUnpaidBorcArtirAt = null;
        foreach (var d in dilimler)
            kalanBorc += d.Kalan;
        kalanBorc = Math.Round(kalanBorc, 2);
        // A total of 0.01 or less is treated as fully paid: the debt is reported as 0 and the
        // method returns false with no date.
        if (kalanBorc <= 0.01)
        {
            kalanBorc = 0d;
            return false;
        }
        oldestUnpaidBorcArtirAt = dilimler.Count > 0 ? dilimler[0].Tarih : null;
        return oldestUnpaidBorcArtirAt.HasValue;
    }

    /// <summary>
    /// Satış logusuz <c>BORC_ARTIR</c> / <c>BORC_AZALT</c> kayıtlarını tarih/id sırasına FIFO işleyerek
    /// kalan dilimleri (kalan tutar + açılış zamanı) döner. Eski borçlar önce kapatılır.
    /// </summary>
    public static List<(double Kalan, DateTime Tarih)> GetManuelBorcAcikDilimler(long cariId)
    {
        var acik = new List<(double Kalan, DateTime Tarih)>();
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The query filters only on the cari and the two debt types. Every BORC_ARTIR and
        // BORC_AZALT of the cari enters the replay whatever its ref_sale_log_id, in created_at
        // order with ties broken by id.
        cmd.CommandText = @"SELECT hareket_tipi, miktar, created_at
FROM cari_ekstre_hareket
WHERE cari_id = @cari
  AND hareket_tipi IN ('BORC_ARTIR', 'BORC_AZALT')
ORDER BY created_at ASC, id ASC";
        cmd.AddWithValue("@cari", cariId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var tip = r.GetString(0);
            var miktar = r.IsDBNull(1) ? 0d : r.GetDouble(1);
            var tarihStr = r.GetString(2);
            // Rows with a zero or negative amount, and rows whose created_at text cannot be
            // parsed, are skipped entirely.
            if (miktar <= 0) continue;
            if (!DateTime.TryParse(tarihStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                continue;

            if (string.Equals(tip, TipBorcArtir, StringComparison.OrdinalIgnoreCase))
                acik.Add((miktar, dt));
            else if (string.Equals(tip, TipBorcAzalt, StringComparison.OrdinalIgnoreCase))
            {
                var kapatilacak = miktar;
                // Consumes open slices from the front. For example, with adds of 100 then 50, a
                // payment of 120 removes the first slice and leaves 30 on the second. A payment
                // larger than all open debt is dropped once the list is empty.
                while (kapatilacak > 1e-9 && acik.Count > 0)
                {
                    var (k, tar) = acik[0];
                    if (k <= kapatilacak)
                    {
                        kapatilacak -= k;
                        acik.RemoveAt(0);
                    }
                    else
                    {
                        // A partially paid slice keeps its original opening date, so the oldest
                        // unpaid date does not move forward.
                        acik[0] = (k - kapatilacak, tar);
                        kapatilacak = 0;
                    }
                }
            }
        }

        // Residual slices of 0.009 or less, left over from floating-point subtraction, are
        // dropped.
        return acik.Where(d => d.Kalan > 0.009).ToList();
    }

    /// <summary>FIFO: toplam borç (artırma), ödenen, kalan = tüm dilimlerin toplamı. Devreden bakiyeden bağımsız.</summary>
    public static (double BorcArtirToplam, double BorcAzaltToplam, double Kalan) GetBorcTotals(long cariId)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Plain totals over all of the cari's debt rows, with no ordering or linking. Kalan is
        // floored at 0, so overpayment shows as zero debt.
        cmd.CommandText = @"SELECT
  COALESCE(SUM(CASE WHEN hareket_tipi = 'BORC_ARTIR' THEN miktar ELSE 0 END), 0) AS borc_artir,
  COALESCE(SUM(CASE WHEN hareket_tipi = 'BORC_AZALT' THEN miktar ELSE 0 END), 0) AS borc_azalt
FROM cari_ekstre_hareket
WHERE cari_id = @cari";
        cmd.AddWithValue("@cari", cariId);
        using var r = cmd.ExecuteReader();
        // An aggregate query returns a row even when nothing matches; this guard covers a reader
        // that returns none.
        if (!r.Read()) return (0, 0, 0);
        var artir = r.IsDBNull(0) ? 0d : r.GetDouble(0);
        var azalt = r.IsDBNull(1) ? 0d : r.GetDouble(1);
        return (artir, azalt, Math.Max(0, artir - azalt));
    }

    /// <summary>
    /// Unknown types pass through unchanged, and a null type returns null.
    /// </summary>
    public static string TipDisplay(string? tip) => tip switch
    {
        TipTahsilat => "Tahsilat",
        TipBorcArtir => "Borç artırma",
        TipBorcAzalt => "Borç azaltma",
        _ => tip!
    };

    /// <summary>Elle düzenleme için tek satır okuması.</summary>
    public static EkstreRow? GetById(long cariId, long ekstreId)
    {
        // Ids of zero or below return null without touching the database.
        if (cariId <= 0 || ekstreId <= 0) return null;
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, cari_id, ref_sale_log_id, hareket_tipi, miktar, odeme_tipi, aciklama, created_at
FROM cari_ekstre_hareket
WHERE id = @id AND cari_id = @cari
LIMIT 1";
        cmd.AddWithValue("@id", ekstreId);
        cmd.AddWithValue("@cari", cariId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new EkstreRow(
            r.GetInt64(0),
            r.GetInt64(1),
            r.IsDBNull(2) ? null : r.GetInt32(2),
            r.GetString(3),
            r.GetDouble(4),
            r.IsDBNull(5) ? null : r.GetString(5),
            r.IsDBNull(6) ? null : r.GetString(6),
            r.GetString(7));
    }

    /// <summary>Cari ekstre satırını günceller (tip/ref sabit).</summary>
    public static bool Update(long cariId, long ekstreId, double miktar, string? odemeTipi, string? aciklama)
    {
        // A zero or negative amount is rejected; removing a row goes through Delete instead.
        if (cariId <= 0 || ekstreId <= 0 || miktar <= 0)
            throw new InvalidOperationException("Geçersiz ekstre güncellemesi.");

        var eski = GetById(cariId, ekstreId)
            ?? throw new InvalidOperationException("Güncellenecek kayıt bulunamadı.");

        // The type and link come from the stored row and cannot change here. No line total is
        // passed, so only a linked BORC_AZALT is limited; an edited collection is not.
        ValidateEkstreMiktarSinirlari(
            cariId,
            eski.RefSaleLogId,
            eski.HareketTipi,
            miktar,
            null,
            ekstreId);

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE cari_ekstre_hareket
SET miktar = @miktar, odeme_tipi = @odeme, aciklama = @aciklama
WHERE id = @id AND cari_id = @cari";
        // The stored amount is rounded to cents, while the limit check above compared the
        // unrounded value.
        cmd.AddWithValue("@miktar", Math.Round(miktar, 2));
        cmd.AddWithValue("@odeme", string.IsNullOrWhiteSpace(odemeTipi) ? DBNull.Value : odemeTipi!.Trim());
        cmd.AddWithValue("@aciklama", string.IsNullOrWhiteSpace(aciklama) ? DBNull.Value : aciklama!.Trim());
        cmd.AddWithValue("@id", ekstreId);
        cmd.AddWithValue("@cari", cariId);
        var n = cmd.ExecuteNonQuery();
        // Returns false when no row was updated, for example when the row was deleted after
        // GetById read it; no log is written then.
        if (n <= 0) return false;

        var loginfo = RequestUserContext.GetForLogging();
        if (loginfo.HasValue)
        {
            var ted = TedarikciHelper.GetById(cariId);
            var cariKodu = ted?.CariKodu ?? "";
            var unvan = (ted?.Unvan ?? "").Trim();
            var cariBireysel = string.IsNullOrWhiteSpace(cariKodu) && string.IsNullOrWhiteSpace(unvan)
                ? null
                : (string.IsNullOrWhiteSpace(unvan)
                    ? (string.IsNullOrWhiteSpace(cariKodu) ? null : cariKodu)
                    : (string.IsNullOrWhiteSpace(cariKodu) ? unvan : cariKodu + " | " + unvan));
            var tipLb = TipDisplay(eski.HareketTipi) + " (düzenle)";
            // The currency text here comes from the cari's type and currency, whereas
            // SaveAndReturnId uses the general currency setting.
            var pb = SablonTemplateHelper.CariParaBirimi(ted?.CariTipi, ted?.ParaBirimi);
            var ic = CultureInfo.GetCultureInfo("tr-TR");
            try
            {
                LogHelper.LogUpdate(loginfo.Value.UserId, loginfo.Value.Username, "CARI_EKSTRE",
                    cariId <= 0 || cariId > int.MaxValue ? null : (int?)cariId, cariBireysel,
                    new
                    {
                        ekstre_id = eski.Id,
                        eski.HareketTipi,
                        eski.Miktar,
                        eski.OdemeTipi,
                        eski.Aciklama
                    },
                    new
                    {
                        ekstre_id = ekstreId,
                        hareket_tipi = eski.HareketTipi,
                        miktar,
                        odeme_tipi = odemeTipi,
                        aciklama
                    },
                    $"{tipLb}: {miktar.ToString("N2", ic)} {pb}");
            }
            catch { }
        }
        return true;
    }

    /// <summary>Cari ekstre satırını siler.</summary>
    public static bool Delete(long cariId, long ekstreId)
    {
        if (cariId <= 0 || ekstreId <= 0) return false;
        // The row is read before deleting so that its old values can be logged; a missing row
        // returns false with nothing deleted.
        var eski = GetById(cariId, ekstreId);
        if (eski == null) return false;

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"DELETE FROM cari_ekstre_hareket WHERE id = @id AND cari_id = @cari";
        cmd.AddWithValue("@id", ekstreId);
        cmd.AddWithValue("@cari", cariId);
        var n = cmd.ExecuteNonQuery();
        // Zero affected rows, for example when the row was removed between the read and the
        // delete, returns false and skips the log.
        if (n <= 0) return false;

        var loginfo = RequestUserContext.GetForLogging();
        if (loginfo.HasValue)
        {
            var ted = TedarikciHelper.GetById(cariId);
            var cariKodu = ted?.CariKodu ?? "";
            var unvan = (ted?.Unvan ?? "").Trim();
            var cariBireysel = string.IsNullOrWhiteSpace(cariKodu) && string.IsNullOrWhiteSpace(unvan)
                ? null
                : (string.IsNullOrWhiteSpace(unvan)
                    ? (string.IsNullOrWhiteSpace(cariKodu) ? null : cariKodu)
                    : (string.IsNullOrWhiteSpace(cariKodu) ? unvan : cariKodu + " | " + unvan));
            var pb = SablonTemplateHelper.CariParaBirimi(ted?.CariTipi, ted?.ParaBirimi);
            var ic = CultureInfo.GetCultureInfo("tr-TR");
            try
            {
                LogHelper.LogDelete(loginfo.Value.UserId, loginfo.Value.Username, "CARI_EKSTRE",
                    cariId <= 0 || cariId > int.MaxValue ? null : (int?)cariId, cariBireysel,
                    new
                    {
                        ekstre_id = eski.Id,
                        eski.HareketTipi,
                        eski.Miktar,
                        eski.OdemeTipi,
                        eski.Aciklama
                    },
                    $"{TipDisplay(eski.HareketTipi)} silindi: {eski.Miktar.ToString("N2", ic)} {pb}");
            }
            catch { }
        }
        return true;
    }

    /// <summary>
    /// One statement row as stored. RefSaleLogId holds a sale log id for collections and a
    /// BORC_ARTIR row id for linked payments, and CreatedAt keeps the raw stored text.
    /// </summary>
    public sealed record EkstreRow(
        long Id,
        long CariId,
        int? RefSaleLogId,
        string HareketTipi,
        double Miktar,
        string? OdemeTipi,
        string? Aciklama,
        string CreatedAt);
}
