/*
 * Stores and reads sales quotes (the quotes table) and their item lines (quote_lines). It also
 * writes audit entries when a quote is created, edited, changes status or is deleted, but only if
 * a logging user context is present. Every database method opens and disposes its own connection,
 * so no two calls share a transaction. A quote whose status is exactly "Tamamlandı" is locked:
 * Update refuses it and UpdateDurum will not move it away. Completing a quote goes through
 * TeklifSatisDonusumHelper.TryCompleteAsSale, not a plain status write. The log methods compute
 * totals with HesaplaToplamlar or HesaplaToplamlarFromLines, which follow the same discount rule
 * as GetAllWithTotals but round to two decimals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data
{
    public static class TeklifHelper
    {
        /// <summary>Sadece birebir "Tamamlandı" değeri true.</summary>
        public static bool IsTamamlandiDurumu(string? durum)
            => string.Equals((durum ?? "").Trim(), "Tamamlandı", StringComparison.Ordinal);

        /// <summary>
        /// Kayıtlı cari_id yoksa veya geçersizse, müşteri ünvanı/alan adı ile cari listesinde (Müşteriler görünümü) tam eşleştirip id döndürür.
        /// </summary>
        public static long? TryResolveCariId(TeklifInfo t)
        {
            // The `is > 0` pattern accepts only a non-null positive id. Such an id is returned as
            // stored, without checking that it exists in the customer list. A null, zero or
            // negative id falls through to matching by name.
            if (t.CariId is > 0) return t.CariId;
            var ad = (t.MusteriAdi ?? "").Trim();
            // A blank or null customer name cannot be matched, so the quote counts as having no
            // linked account.
            if (ad.Length == 0) return null;
            // Scans the whole customer list on every call. If several entries match the name, the
            // first one in list order wins.
            foreach (var m in TedarikciHelper.GetMusterilerOnly())
            {
                if (m.MatchesDropdownText(ad)) return m.Id;
            }

            // Reached when no customer entry matches the trimmed name.
            return null;
        }

        /// <summary>Tamamlanan satış için cari şart; dropdown / musteri_adi ile tam cari eşlemesi başarılı olmalı.</summary>
        public static bool HasLinkedCari(TeklifInfo t) => TryResolveCariId(t) is > 0;

        /// <param name="arama">Boş ise tümü; doluysa musteri_adi veya cari ünvan LIKE.</param>
        public static List<TeklifInfo> GetAll(string? arama = null)
        {
            var list = new List<TeklifInfo>();
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The WHERE clause and its @q parameter are added only when search text is given;
            // otherwise every quote is returned.
            var where = "";
            if (!string.IsNullOrWhiteSpace(arama))
            {
                where = " WHERE (q.musteri_adi LIKE @q OR c.unvan LIKE @q) ";
                // The trimmed text is wrapped in % so it matches anywhere in the quote's customer
                // name or in the linked account's title. Any % or _ inside the text still act as
                // LIKE wildcards.
                cmd.AddWithValue("@q", "%" + arama.Trim() + "%");
            }
            // The reader below maps columns by position, so the SELECT order (0 to 10) must not
            // change. COALESCE turns a NULL discount or VAT flag into 0. The LEFT JOIN keeps
            // quotes with no account, leaving cari_kodu NULL. Newest quotes come first.
            cmd.CommandText = @"SELECT q.id, q.cari_id, q.musteri_adi, q.created_at, q.durum,
       COALESCE(q.genel_indirim_tutar, 0), COALESCE(q.genel_indirim_yuzde, 0), COALESCE(q.kdv_dahil, 0), c.cari_kodu,
       q.tamamlanma_odeme_turu, q.sale_log_id
FROM quotes q
LEFT JOIN cariler c ON q.cari_id = c.id
" + where + @"
ORDER BY q.created_at DESC";
            using var r = cmd.ExecuteReader();
            // musteri_adi, created_at and durum are read without a NULL check, so these columns
            // must hold text. kdv_dahil is stored as an integer, and any nonzero value means
            // prices include VAT.
            while (r.Read())
                list.Add(new TeklifInfo(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
                    r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetDouble(5) : 0,
                    r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetDouble(6) : 0,
                    r.FieldCount > 7 && !r.IsDBNull(7) && r.GetInt32(7) != 0,
                    r.FieldCount > 8 && !r.IsDBNull(8) ? r.GetString(8) : null,
                    r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetInt32(9) : null,
                    r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetInt64(10) : null));
            return list;
        }

        /// <summary>
        /// Listeleme + özet: satır toplamı ve toplam indirim tek sorguda (N+1 önleme).
        /// <paramref name="baslangic"/> / <paramref name="bitis"/>: <c>created_at</c> tarihi aralığı (ikisi de boşsa tümü).
        /// </summary>
        public static List<(TeklifInfo Teklif, TeklifOzetBilgi OzetBilgi)> GetAllWithTotals(
            string? arama = null,
            DateTime? baslangic = null,
            DateTime? bitis = null)
        {
            var list = new List<(TeklifInfo, TeklifOzetBilgi)>();
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Each filter starts with AND and is appended after "WHERE 1=1", so any mix of
                // search text and dates yields valid SQL.
                var where = "";
                if (!string.IsNullOrWhiteSpace(arama))
                {
                    where = " AND (q.musteri_adi LIKE @q OR c.unvan LIKE @q) ";
                    cmd.AddWithValue("@q", "%" + arama.Trim() + "%");
                }
                if (baslangic.HasValue)
                {
                    where += " AND date(substr(trim(q.created_at), 1, 10)) >= @dtBas ";
                    // The bound is formatted as yyyy-MM-dd so SQLite date() compares it against
                    // the date part of created_at.
                    cmd.AddWithValue("@dtBas", baslangic.Value.ToString("yyyy-MM-dd"));
                }
                if (bitis.HasValue)
                {
                    where += " AND date(substr(trim(q.created_at), 1, 10)) <= @dtBit ";
                    cmd.AddWithValue("@dtBit", bitis.Value.ToString("yyyy-MM-dd"));
                }
                // GROUP BY q.id folds all lines of a quote into one row; MAX is applied to columns
                // that have one value per quote. A line is worth miktar × birim_fiyat × (1 −
                // indirim_yuzde/100), and its VAT uses the product's tax rate, or 0 when the
                // product or rate is missing. For example, 2 × 100 with a 10% line discount gives
                // 180, plus 36 VAT at rate 20. A quote with no lines gets 0 for both sums.
                cmd.CommandText = @"SELECT q.id, q.cari_id, q.musteri_adi, q.created_at, q.durum,
       COALESCE(q.genel_indirim_tutar, 0), COALESCE(q.genel_indirim_yuzde, 0), COALESCE(q.kdv_dahil, 0), MAX(c.cari_kodu) AS cari_kodu,
       MAX(q.tamamlanma_odeme_turu) AS tamamlanma_odeme_turu,
       MAX(q.sale_log_id) AS sale_log_id,
       COALESCE(SUM(ql.miktar * ql.birim_fiyat * (1 - ql.indirim_yuzde/100)), 0) AS ara_toplam,
       COALESCE(SUM(ql.miktar * ql.birim_fiyat * (1 - ql.indirim_yuzde/100) * COALESCE(t.rate, 0) / 100), 0) AS kdv_tutari
FROM quotes q
LEFT JOIN cariler c ON q.cari_id = c.id
LEFT JOIN quote_lines ql ON ql.quote_id = q.id
LEFT JOIN products p ON p.id = ql.product_id
LEFT JOIN tax_rates t ON t.id = p.vergi_orani_id
WHERE 1=1 " + where + @"
GROUP BY q.id
ORDER BY q.created_at DESC";
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // Header fields are mapped exactly as in GetAll; columns 11 and 12 carry the
                    // per-quote sums.
                    var genelIndirimTutar = rdr.FieldCount > 5 && !rdr.IsDBNull(5) ? rdr.GetDouble(5) : 0;
                    var genelIndirimYuzde = rdr.FieldCount > 6 && !rdr.IsDBNull(6) ? rdr.GetDouble(6) : 0;
                    var kdvDahil = rdr.FieldCount > 7 && !rdr.IsDBNull(7) && rdr.GetInt32(7) != 0;
                    var cariKodu = rdr.FieldCount > 8 && !rdr.IsDBNull(8) ? rdr.GetString(8) : null;
                    var tamamlanmaOdemeTuru = rdr.FieldCount > 9 && !rdr.IsDBNull(9) ? rdr.GetInt32(9) : (int?)null;
                    var saleLogId = rdr.FieldCount > 10 && !rdr.IsDBNull(10) ? rdr.GetInt64(10) : (long?)null;
                    var teklif = new TeklifInfo(rdr.GetInt64(0), rdr.IsDBNull(1) ? null : rdr.GetInt64(1), rdr.GetString(2), rdr.GetString(3), rdr.GetString(4), genelIndirimTutar, genelIndirimYuzde, kdvDahil, cariKodu,
                        tamamlanmaOdemeTuru, saleLogId);
                    var araToplam = rdr.FieldCount > 11 && !rdr.IsDBNull(11) ? rdr.GetDouble(11) : 0;
                    var kdvTutari = rdr.FieldCount > 12 && !rdr.IsDBNull(12) ? rdr.GetDouble(12) : 0;
                    // The base for the header discount includes VAT only when prices are
                    // VAT-inclusive. With the example above, that is 216 when kdvDahil is set and
                    // 180 when it is not.
                    var toplamMatrah = kdvDahil ? araToplam + kdvTutari : araToplam;
                    double indirimTutar = 0;
                    // A percentage discount takes precedence over a fixed amount. Both are capped
                    // at the base, so the discounted total never goes negative: 10% of 216 is
                    // 21.6, while a fixed 300 on 216 is cut to 216. Zero or negative values mean
                    // no discount.
                    if (genelIndirimYuzde > 0) indirimTutar = Math.Min(toplamMatrah * genelIndirimYuzde / 100, toplamMatrah);
                    else if (genelIndirimTutar > 0) indirimTutar = Math.Min(genelIndirimTutar, toplamMatrah);
                    // Unlike HesaplaToplamlar, these figures are not rounded.
                    var iskonto = toplamMatrah - indirimTutar;
                    // The discount and discounted total are null when no discount applies, so
                    // callers can tell "no discount" apart from a zero result.
                    list.Add((teklif, new TeklifOzetBilgi(araToplam, kdvTutari, toplamMatrah,
                        indirimTutar > 0 ? indirimTutar : null, indirimTutar > 0 ? iskonto : null, true)));
                }
            }
            return list;
        }

        /// <summary>
        /// Uses the same column layout and reader mapping as GetAll, filtered to one id.
        /// </summary>
        public static TeklifInfo? GetById(long id)
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT q.id, q.cari_id, q.musteri_adi, q.created_at, q.durum,
       COALESCE(q.genel_indirim_tutar, 0), COALESCE(q.genel_indirim_yuzde, 0), COALESCE(q.kdv_dahil, 0), c.cari_kodu,
       q.tamamlanma_odeme_turu, q.sale_log_id
FROM quotes q
LEFT JOIN cariler c ON q.cari_id = c.id
WHERE q.id = @id";
            cmd.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (r.Read())
                return new TeklifInfo(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
                    r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetDouble(5) : 0,
                    r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetDouble(6) : 0,
                    r.FieldCount > 7 && !r.IsDBNull(7) && r.GetInt32(7) != 0,
                    r.FieldCount > 8 && !r.IsDBNull(8) ? r.GetString(8) : null,
                    r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetInt32(9) : null,
                    r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetInt64(10) : null);
            // Reached when no quote has this id.
            return null;
        }

        public static long Add(long? cariId, string musteriAdi, double genelIndirimTutar = 0, double genelIndirimYuzde = 0, bool kdvDahil = false)
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Every new quote starts as 'Taslak', whatever the caller passes. Status changes go
            // through UpdateDurum.
            cmd.CommandText = 
                "INSERT INTO quotes (cari_id, musteri_adi, created_at, durum, genel_indirim_tutar, genel_indirim_yuzde, kdv_dahil) " +
                "VALUES (@cari_id, @musteri_adi, @created_at, 'Taslak', @genel_indirim_tutar, @genel_indirim_yuzde, @kdv_dahil)";
            // A null, zero or negative account id is stored as NULL rather than as an invalid
            // reference.
            cmd.AddWithValue("@cari_id", cariId.HasValue && cariId > 0 ? (object)cariId : DBNull.Value);
            cmd.AddWithValue("@musteri_adi", (musteriAdi ?? "").Trim());
            // created_at comes from the server-time helper, and GetAllWithTotals filters on its
            // first ten characters.
            cmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
            cmd.AddWithValue("@genel_indirim_tutar", genelIndirimTutar);
            cmd.AddWithValue("@genel_indirim_yuzde", genelIndirimYuzde);
            cmd.AddWithValue("@kdv_dahil", kdvDahil ? 1 : 0);
            cmd.ExecuteNonQuery();
            // The new id is read on the same connection that ran the INSERT, before that
            // connection is disposed.
            return GetLastId(conn);
        }
        
        /// <summary>Teklif oluşturma log'unu kaydet</summary>
        public static void LogTeklifOlusturuldu(long quoteId, long? cariId, string musteriAdi, double genelIndirimTutar, double genelIndirimYuzde, bool kdvDahil, List<(long ProductId, double Miktar, double BirimFiyat, double IndirimYuzde)> lines)
        {
            var ctx = RequestUserContext.GetForLogging();
            // Without a logging user context, nothing is logged and no product lookups are made.
            if (ctx == null) return;
            
            // Each line triggers its own product lookup. The display name is brand plus model with
            // blanks skipped, and falls back to "Ürün #id" when both are empty or the product is
            // gone.
            var lineSnapshots = lines.Select(l =>
            {
                var product = ProductHelper.GetById(l.ProductId);
                var urunAdi = product != null ? string.Join(" ", new[] { product.Marka, product.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim() : "";
                if (string.IsNullOrEmpty(urunAdi)) urunAdi = $"Ürün #{l.ProductId}";
                return new
                {
                    product_id = l.ProductId,
                    barkod = product?.Barkod ?? "",
                    urun_adi = urunAdi,
                    image_path = product?.ImagePath,
                    miktar = l.Miktar,
                    birim_fiyat = l.BirimFiyat,
                    indirim_yuzde = l.IndirimYuzde,
                    satir_toplam = Math.Round(l.Miktar * l.BirimFiyat * (1 - l.IndirimYuzde / 100), 2)
                };
            }).ToList();
            
            // Toplam indirim hesapla
            var (araToplam, kdvTutari, toplamMatrah, indirimTutar, iskonto) = HesaplaToplamlar(lines, genelIndirimTutar, genelIndirimYuzde, kdvDahil);
            
            // The status is written as 'Taslak' because Add always inserts quotes in that state.
            var newValue = new
            {
                cari_id = cariId,
                musteri_adi = musteriAdi,
                durum = "Taslak",
                genel_indirim_tutar = genelIndirimTutar,
                genel_indirim_yuzde = genelIndirimYuzde,
                kdv_dahil = kdvDahil,
                satir_sayisi = lineSnapshots.Count,
                satirlar = lineSnapshots,
                ara_toplam = araToplam,
                kdv_tutari = kdvTutari,
                genel_toplam = toplamMatrah,
                indirim_miktari = indirimTutar,
                indirimli_toplam = iskonto
            };
            
            // Logging failures are swallowed so they never undo or fail a quote that is already
            // saved.
            try
            {
                LogHelper.LogCreate(ctx.Value.UserId, ctx.Value.Username, "QUOTE", (int?)quoteId, musteriAdi.Trim(), newValue, $"Teklif oluşturuldu: {musteriAdi} ({lineSnapshots.Count} kalem)");
            }
            catch { }
        }
        
        /// <summary>Teklif güncelleme log'unu kaydet</summary>
        public static void LogTeklifGuncellendi(long quoteId, TeklifInfo oldQuote, List<TeklifLineInfo> oldLines, long? cariId, string musteriAdi, double genelIndirimTutar, double genelIndirimYuzde, bool kdvDahil, List<(long ProductId, double Miktar, double BirimFiyat, double IndirimYuzde)> newLines)
        {
            var ctx = RequestUserContext.GetForLogging();
            // Returns early without a logging user context, like the other log methods.
            if (ctx == null) return;
            
            // Old lines keep their own barcode, image and stored line total. Only the name is
            // refreshed from the current product, falling back to the line's stored name and then
            // to "Ürün #id".
            var oldLineSnapshots = oldLines.Select(l =>
            {
                var product = ProductHelper.GetById(l.ProductId);
                string urunAdi = product != null 
                    ? string.Join(" ", new[] { product.Marka, product.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim()
                    : (l.UrunAdi ?? "");
                if (string.IsNullOrEmpty(urunAdi)) urunAdi = $"Ürün #{l.ProductId}";
                return new
                {
                    product_id = l.ProductId,
                    barkod = l.Barkod,
                    urun_adi = urunAdi,
                    image_path = l.ImagePath,
                    miktar = l.Miktar,
                    birim_fiyat = l.BirimFiyat,
                    indirim_yuzde = l.IndirimYuzde,
                    satir_toplam = Math.Round(l.SatirToplam, 2)
                };
            }).ToList();

            // New lines are built from the incoming values and current product data, the same way
            // as in LogTeklifOlusturuldu.
            var newLineSnapshots = newLines.Select(l =>
            {
                var product = ProductHelper.GetById(l.ProductId);
                var urunAdi = product != null ? string.Join(" ", new[] { product.Marka, product.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim() : "";
                if (string.IsNullOrEmpty(urunAdi)) urunAdi = $"Ürün #{l.ProductId}";
                return new
                {
                    product_id = l.ProductId,
                    barkod = product?.Barkod ?? "",
                    urun_adi = urunAdi,
                    image_path = product?.ImagePath,
                    miktar = l.Miktar,
                    birim_fiyat = l.BirimFiyat,
                    indirim_yuzde = l.IndirimYuzde,
                    satir_toplam = Math.Round(l.Miktar * l.BirimFiyat * (1 - l.IndirimYuzde / 100), 2)
                };
            }).ToList();
            
            // Eski değerlerden toplamları hesapla
            var (oldAraToplam, oldKdvTutari, oldToplamMatrah, oldIndirimTutar, oldIskonto) = HesaplaToplamlarFromLines(oldLines, oldQuote.GenelIndirimTutar, oldQuote.GenelIndirimYuzde, oldQuote.KdvDahil);
            
            // Yeni değerlerden toplamları hesapla
            var (newAraToplam, newKdvTutari, newToplamMatrah, newIndirimTutar, newIskonto) = HesaplaToplamlar(newLines, genelIndirimTutar, genelIndirimYuzde, kdvDahil);
            
            // The old totals come from the stored line totals, while the new totals are recomputed
            // from the incoming values. The two sides therefore use different line sources.
            var oldValue = new
            {
                cari_id = oldQuote.CariId,
                musteri_adi = oldQuote.MusteriAdi,
                durum = oldQuote.Durum,
                genel_indirim_tutar = oldQuote.GenelIndirimTutar,
                genel_indirim_yuzde = oldQuote.GenelIndirimYuzde,
                kdv_dahil = oldQuote.KdvDahil,
                satir_sayisi = oldLineSnapshots.Count,
                satirlar = oldLineSnapshots,
                ara_toplam = oldAraToplam,
                kdv_tutari = oldKdvTutari,
                genel_toplam = oldToplamMatrah,
                indirim_miktari = oldIndirimTutar,
                indirimli_toplam = oldIskonto
            };
            
            // The status is copied from the old quote because Update does not change durum.
            var newValue = new
            {
                cari_id = cariId,
                musteri_adi = musteriAdi,
                durum = oldQuote.Durum,
                genel_indirim_tutar = genelIndirimTutar,
                genel_indirim_yuzde = genelIndirimYuzde,
                kdv_dahil = kdvDahil,
                satir_sayisi = newLineSnapshots.Count,
                satirlar = newLineSnapshots,
                ara_toplam = newAraToplam,
                kdv_tutari = newKdvTutari,
                genel_toplam = newToplamMatrah,
                indirim_miktari = newIndirimTutar,
                indirimli_toplam = newIskonto
            };
            
            try
            {
                // The message shows the line count before and after the edit, for example "(3→4
                // kalem)".
                LogHelper.LogUpdate(ctx.Value.UserId, ctx.Value.Username, "QUOTE", (int?)quoteId, oldQuote.MusteriAdi, oldValue, newValue, 
                    $"Teklif güncellendi: {musteriAdi} ({oldLineSnapshots.Count}→{newLineSnapshots.Count} kalem)");
            }
            catch { }
        }

        /// <summary>Taslak / Onaylandı / Reddedildi; Tamamlanma yalnızca <see cref="UpdateDurum"/> ile yapılır.</summary>
        public static readonly HashSet<string> GecerliTeklifDurumlari = new(StringComparer.Ordinal)
        {
            "Taslak", "Onaylandı", "Reddedildi", "Tamamlandı"
        };

        public static bool Update(long id, long? cariId, string musteriAdi, double genelIndirimTutar = 0, double genelIndirimYuzde = 0, bool kdvDahil = false)
        {
            // A completed quote is refused before any write. If the id does not exist, the UPDATE
            // below matches no row and the method returns false.
            var old = GetById(id);
            if (old != null && IsTamamlandiDurumu(old.Durum))
                return false;
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only header fields change here. Status and lines are left untouched and are handled
            // by UpdateDurum and the line methods.
            cmd.CommandText = "UPDATE quotes SET cari_id = @cari_id, musteri_adi = @musteri_adi, genel_indirim_tutar = @genel_indirim_tutar, genel_indirim_yuzde = @genel_indirim_yuzde, kdv_dahil = @kdv_dahil WHERE id = @id";
            cmd.AddWithValue("@cari_id", cariId.HasValue && cariId > 0 ? (object)cariId : DBNull.Value);
            cmd.AddWithValue("@musteri_adi", (musteriAdi ?? "").Trim());
            cmd.AddWithValue("@genel_indirim_tutar", genelIndirimTutar);
            cmd.AddWithValue("@genel_indirim_yuzde", genelIndirimYuzde);
            cmd.AddWithValue("@kdv_dahil", kdvDahil ? 1 : 0);
            cmd.AddWithValue("@id", id);
            // True only when a row was actually changed.
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary><c>Tamamlandı</c> için teklif satışa dönüştürülür; diğer durumlarda eski tamamlanma silinir.</summary>
        public static bool UpdateDurum(long id, string yeniDurum, int? tamamlanmaOdemeTuru, out string? error, out int? saleLogId)
        {
            // Both out values are set first so that every return path leaves them defined.
            saleLogId = null;
            error = null;
            // A null status becomes an empty string, which is not in the valid set and is rejected
            // just below.
            yeniDurum = (yeniDurum ?? "").Trim();
            // The set lookup is ordinal, so case or spelling variants of a status are rejected.
            if (!GecerliTeklifDurumlari.Contains(yeniDurum))
            {
                error = "Geçersiz durum.";
                return false;
            }
            var oldQuote = GetById(id);
            if (oldQuote == null)
            {
                error = "Teklif bulunamadı.";
                return false;
            }
            // Setting the current status again succeeds without writing to the database or the
            // log.
            if (string.Equals(oldQuote.Durum, yeniDurum, StringComparison.Ordinal))
                return true;
            // A completed quote is locked; it can be neither reopened nor moved to another status.
            if (IsTamamlandiDurumu(oldQuote.Durum))
            {
                error = "Tamamlanan teklif kilitlidir; durumu değiştirilemez.";
                return false;
            }

            // For any status other than completion, tamamlanma_odeme_turu is written as NULL,
            // which clears a stored payment type.
            int? tamOdeme = null;
            if (yeniDurum == "Tamamlandı")
            {
                // Completion is handed to TeklifSatisDonusumHelper.TryCompleteAsSale, which sets
                // the error and sale id. This method does not write the status itself in that
                // case.
                if (!TeklifSatisDonusumHelper.TryCompleteAsSale(id, oldQuote, out saleLogId, out error))
                    return false;
                // The log gets no payment type here; only the sale id links the entry to the
                // created sale.
                LogTeklifDurumDegisti(id, oldQuote, yeniDurum, null, saleLogId);
                return true;
            }

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE quotes SET durum = @durum, tamamlanma_odeme_turu = @tam WHERE id = @id";
            cmd.AddWithValue("@durum", yeniDurum);
            cmd.AddWithValue("@tam", tamOdeme.HasValue ? (object)tamOdeme.Value : DBNull.Value);
            cmd.AddWithValue("@id", id);
            // Zero affected rows, for example when the quote is deleted between the read and this
            // write, is reported as a failure and nothing is logged.
            if (cmd.ExecuteNonQuery() == 0)
            {
                error = "Güncellenemedi.";
                return false;
            }
            LogTeklifDurumDegisti(id, oldQuote, yeniDurum, tamOdeme, null);
            return true;
        }

        /// <summary>Teklif durum değişikliğini kaydet</summary>
        private static void LogTeklifDurumDegisti(long quoteId, TeklifInfo oldQuote, string yeniDurum, int? yeniTamamlanmaOdeme, int? saleLogId)
        {
            var ctx = RequestUserContext.GetForLogging();
            // Without a logging context, the status change stays saved but is not logged.
            if (ctx == null) return;
            try
            {
                // Payment types are stored both as their code and as readable text, so the entry
                // is clear without a lookup.
                var eskiOdemeMetin = OdemeTuruMetni(oldQuote.TamamlanmaOdemeTuru);
                var eskiDeger = new
                {
                    durum = oldQuote.Durum,
                    teklif_id = quoteId,
                    musteri_adi = oldQuote.MusteriAdi,
                    tamamlanma_odeme_turu = oldQuote.TamamlanmaOdemeTuru,
                    tamamlanma_odeme = eskiOdemeMetin
                };
                var yeniDeger = new
                {
                    durum = yeniDurum,
                    teklif_id = quoteId,
                    musteri_adi = oldQuote.MusteriAdi,
                    tamamlanma_odeme_turu = yeniTamamlanmaOdeme,
                    tamamlanma_odeme = OdemeTuruMetni(yeniTamamlanmaOdeme),
                    sale_log_id = saleLogId
                };
                // The payment suffix is added only when the new status is "Tamamlandı" and a
                // payment type is given. The sale suffix is added only for a positive sale id. A
                // typical message reads "Teklif durumu: Taslak → Onaylandı (#12 customer name)".
                var odemeSuffix = yeniDurum == "Tamamlandı" && yeniTamamlanmaOdeme.HasValue ? " (" + OdemeTuruMetni(yeniTamamlanmaOdeme) + ")" : "";
                var satisSuffix = saleLogId.HasValue && saleLogId.GetValueOrDefault() > 0 ? $" → Satış #{saleLogId}" : "";
                LogHelper.LogUpdate(ctx.Value.UserId, ctx.Value.Username, "QUOTE", (int?)quoteId, oldQuote.MusteriAdi, eskiDeger, yeniDeger, $"Teklif durumu: {oldQuote.Durum} → {yeniDurum}{odemeSuffix}{satisSuffix} (#{quoteId} {oldQuote.MusteriAdi})");
            }
            catch { }
        }
        
        /// <summary>Teklifi sil</summary>
        public static bool Delete(long id)
        {
            // The quote and its lines are read before the DELETE, because they can no longer be
            // read for the log afterwards.
            TeklifInfo? quoteInfo = null;
            List<TeklifLineInfo>? quoteLines = null;
            var ctx = RequestUserContext.GetForLogging();
            try
            {
                quoteInfo = GetById(id);
                // Lines are fetched only when a log entry will be written. Read errors are
                // swallowed so the delete still runs.
                if (ctx != null && quoteInfo != null)
                    quoteLines = GetLines(id);
            }
            catch { }
            
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only the quotes row is deleted here.
            cmd.CommandText = "DELETE FROM quotes WHERE id = @id";
            cmd.AddWithValue("@id", id);
            var result = cmd.ExecuteNonQuery() > 0;
            
            // Log tut
            if (result && ctx != null && quoteInfo != null)
            {
                try
                {
                    // A null line list, left when the line read failed or was skipped, is treated
                    // as empty, so the log records 0 lines.
                    var lineSnapshots = (quoteLines ?? new List<TeklifLineInfo>()).Select(l =>
                    {
                        var product = ProductHelper.GetById(l.ProductId);
                        var urunAdi = product != null ? string.Join(" ", new[] { product.Marka, product.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim() : (l.UrunAdi ?? "");
                        if (string.IsNullOrEmpty(urunAdi)) urunAdi = $"Ürün #{l.ProductId}";
                        return new
                        {
                            product_id = l.ProductId,
                            barkod = l.Barkod,
                            urun_adi = urunAdi,
                            image_path = l.ImagePath,
                            miktar = l.Miktar,
                            birim_fiyat = l.BirimFiyat,
                            indirim_yuzde = l.IndirimYuzde,
                            satir_toplam = Math.Round(l.SatirToplam, 2)
                        };
                    }).ToList();
                    
                    // Totals are derived from the stored line totals, as for the old side of an
                    // update.
                    var (araToplam, kdvTutari, toplamMatrah, indirimTutar, iskonto) = HesaplaToplamlarFromLines(quoteLines ?? new List<TeklifLineInfo>(), quoteInfo.GenelIndirimTutar, quoteInfo.GenelIndirimYuzde, quoteInfo.KdvDahil);
                    
                    var oldValue = new
                    {
                        cari_id = quoteInfo.CariId,
                        musteri_adi = quoteInfo.MusteriAdi,
                        durum = quoteInfo.Durum,
                        genel_indirim_tutar = quoteInfo.GenelIndirimTutar,
                        genel_indirim_yuzde = quoteInfo.GenelIndirimYuzde,
                        kdv_dahil = quoteInfo.KdvDahil,
                        satir_sayisi = lineSnapshots.Count,
                        satirlar = lineSnapshots,
                        ara_toplam = araToplam,
                        kdv_tutari = kdvTutari,
                        genel_toplam = toplamMatrah,
                        indirim_miktari = indirimTutar,
                        indirimli_toplam = iskonto
                    };
                    
                    LogHelper.LogDelete(ctx.Value.UserId, ctx.Value.Username, "QUOTE", (int?)id, quoteInfo.MusteriAdi, oldValue, $"Teklif silindi: {quoteInfo.MusteriAdi} ({lineSnapshots.Count} kalem)");
                }
                catch { }
            }
            
            return result;
        }

        /// <summary>
        /// 0 maps to "Peşin" and 1 to "Vadeli"; null or any other code gives null, so no text is
        /// shown.
        /// </summary>
        internal static string? OdemeTuruMetni(int? v) => v switch { 0 => "Peşin", 1 => "Vadeli", _ => null };

        public static List<TeklifLineInfo> GetLines(long quoteId)
        {
            var list = new List<TeklifLineInfo>();
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The inner JOIN on products leaves out any line whose product row no longer exists.
            // Ordering by line id keeps insertion order.
            cmd.CommandText = @"SELECT ql.id, ql.quote_id, ql.product_id, ql.miktar, ql.birim_fiyat, ql.indirim_yuzde,
       p.barkod, p.marka, p.model, p.aciklama, p.image_path, u.name AS birim_adi
FROM quote_lines ql
JOIN products p ON ql.product_id = p.id
LEFT JOIN units u ON p.birim_id = u.id
WHERE ql.quote_id = @quote_id
ORDER BY ql.id";
            cmd.AddWithValue("@quote_id", quoteId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var marka = r.IsDBNull(7) ? "" : r.GetString(7);
                var model = r.IsDBNull(8) ? "" : r.GetString(8);
                var aciklama = r.IsDBNull(9) ? "" : r.GetString(9);
                // Unlike the log snapshots, the display name here also includes the description.
                // Blank parts are skipped, and "—" is used when all three are empty.
                var urunAdi = string.Join(" ", new[] { marka, model, aciklama }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
                if (string.IsNullOrEmpty(urunAdi)) urunAdi = "—";
                // The barcode is read without a NULL check, so every joined product must have one.
                // The image path is optional.
                list.Add(new TeklifLineInfo(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetDouble(3), r.GetDouble(4), r.GetDouble(5))
                {
                    Barkod = r.GetString(6),
                    UrunAdi = urunAdi,
                    BirimAdi = r.IsDBNull(11) ? "" : r.GetString(11),
                    ImagePath = r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetString(10) : null
                });
            }
            return list;
        }

        /// <summary>
        /// Writes the line whatever the quote's status; the "Tamamlandı" lock is checked only in
        /// Update and UpdateDurum.
        /// </summary>
        public static long AddLine(long quoteId, long productId, double miktar, double birimFiyat, double indirimYuzde = 0)
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO quote_lines (quote_id, product_id, miktar, birim_fiyat, indirim_yuzde) VALUES (@quote_id, @product_id, @miktar, @birim_fiyat, @indirim_yuzde)";
            cmd.AddWithValue("@quote_id", quoteId);
            cmd.AddWithValue("@product_id", productId);
            cmd.AddWithValue("@miktar", miktar);
            cmd.AddWithValue("@birim_fiyat", birimFiyat);
            cmd.AddWithValue("@indirim_yuzde", indirimYuzde);
            cmd.ExecuteNonQuery();
            // Returns the new line's id, read on the connection that ran the INSERT.
            return GetLastId(conn);
        }

        /// <summary>
        /// Only quantity, price and line discount can change; product and quote stay fixed.
        /// </summary>
        public static bool UpdateLine(long lineId, double miktar, double birimFiyat, double indirimYuzde)
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE quote_lines SET miktar = @miktar, birim_fiyat = @birim_fiyat, indirim_yuzde = @indirim_yuzde WHERE id = @id";
            cmd.AddWithValue("@miktar", miktar);
            cmd.AddWithValue("@birim_fiyat", birimFiyat);
            cmd.AddWithValue("@indirim_yuzde", indirimYuzde);
            cmd.AddWithValue("@id", lineId);
            // False when no line has this id.
            return cmd.ExecuteNonQuery() > 0;
        }

        public static bool DeleteLine(long lineId)
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM quote_lines WHERE id = @id";
            cmd.AddWithValue("@id", lineId);
            // False when no line has this id.
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Puts a quote's earlier header and lines back when an edit fails after its old lines
        /// were deleted, so the quote is not left half-written.
        /// </summary>
        public static void EskiHalineDondur(long id, TeklifInfo eski, List<TeklifLineInfo> eskiSatirlar)
        {
            // Removes every current line first so the re-added old lines do not mix with partial
            // new ones.
            foreach (var added in GetLines(id))
                DeleteLine(added.Id);
            // The old lines come back with new ids, so earlier line ids are not kept.
            foreach (var old in eskiSatirlar)
                AddLine(id, old.ProductId, old.Miktar, old.BirimFiyat, old.IndirimYuzde);
            // The header is restored through Update, which writes nothing if the quote is
            // completed; its result is not checked here.
            Update(id, eski.CariId, eski.MusteriAdi, eski.GenelIndirimTutar, eski.GenelIndirimYuzde, eski.KdvDahil);
        }
        
        /// <summary>Satırlardan toplamları hesapla (kalem vergi oranına göre KDV)</summary>
        private static (double AraToplam, double KdvTutari, double ToplamMatrah, double IndirimTutar, double Iskonto) HesaplaToplamlar(
            List<(long ProductId, double Miktar, double BirimFiyat, double IndirimYuzde)> lines,
            double genelIndirimTutar,
            double genelIndirimYuzde,
            bool kdvDahil)
        {
            // Tax rates are loaded once per call into a map from id to rate, so each line costs
            // only a product lookup.
            var taxes = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);

            double araToplam = 0;
            double kdvTutari = 0;
            foreach (var l in lines)
            {
                // Line value after its own discount: 2 × 100 at 10% gives 180.
                var satir = l.Miktar * l.BirimFiyat * (1 - l.IndirimYuzde / 100);
                araToplam += satir;
                var product = ProductHelper.GetById(l.ProductId);
                // A missing product, a product with no tax id, or an unknown tax id gives a rate
                // of 0, so that line adds no VAT.
                var rate = product?.VergiOraniId is long id && taxes.TryGetValue(id, out var r) ? r : 0.0;
                kdvTutari += satir * rate / 100;
            }

            // With an 18% rate, 180 gives 32.4 VAT; the base is 212.4 when prices include VAT and
            // 180 otherwise.
            var toplamMatrah = kdvDahil ? araToplam + kdvTutari : araToplam;
            double indirimTutar = 0;
            // Same rule as in GetAllWithTotals: a percentage wins over a fixed amount and both are
            // capped at the base. For example, 5% of 212.4 is 10.62, leaving 201.78.
            if (genelIndirimYuzde > 0) indirimTutar = Math.Min(toplamMatrah * genelIndirimYuzde / 100, toplamMatrah);
            else if (genelIndirimTutar > 0) indirimTutar = Math.Min(genelIndirimTutar, toplamMatrah);
            var iskonto = toplamMatrah - indirimTutar;
            
            // Each figure is rounded to two decimals on its own, so the rounded discounted total
            // can differ by a cent from the rounded base minus the rounded discount.
            return (Math.Round(araToplam, 2), Math.Round(kdvTutari, 2), Math.Round(toplamMatrah, 2), Math.Round(indirimTutar, 2), Math.Round(iskonto, 2));
        }
        
        /// <summary>TeklifLineInfo listesinden toplamları hesapla</summary>
        private static (double AraToplam, double KdvTutari, double ToplamMatrah, double IndirimTutar, double Iskonto) HesaplaToplamlarFromLines(
            List<TeklifLineInfo> lines,
            double genelIndirimTutar,
            double genelIndirimYuzde,
            bool kdvDahil)
        {
            var taxes = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);

            // The net total is summed from each line's SatirToplam rather than recomputed from
            // quantity, price and discount.
            var araToplam = lines.Sum(l => l.SatirToplam);
            double kdvTutari = 0;
            foreach (var l in lines)
            {
                var product = ProductHelper.GetById(l.ProductId);
                // Uses the same rate lookup as HesaplaToplamlar, with a rate of 0 when the product
                // or its tax rate cannot be found.
                var rate = product?.VergiOraniId is long id && taxes.TryGetValue(id, out var r) ? r : 0.0;
                kdvTutari += l.SatirToplam * rate / 100;
            }

            var toplamMatrah = kdvDahil ? araToplam + kdvTutari : araToplam;
            double indirimTutar = 0;
            // Applies the same discount precedence and cap as HesaplaToplamlar, then rounds each
            // figure to two decimals.
            if (genelIndirimYuzde > 0) indirimTutar = Math.Min(toplamMatrah * genelIndirimYuzde / 100, toplamMatrah);
            else if (genelIndirimTutar > 0) indirimTutar = Math.Min(genelIndirimTutar, toplamMatrah);
            var iskonto = toplamMatrah - indirimTutar;
            
            return (Math.Round(araToplam, 2), Math.Round(kdvTutari, 2), Math.Round(toplamMatrah, 2), Math.Round(indirimTutar, 2), Math.Round(iskonto, 2));
        }

        /// <summary>
        /// Must be called on the connection that did the INSERT, since the last-insert id is read
        /// from that connection.
        /// </summary>
        private static long GetLastId(System.Data.Common.DbConnection conn) => DbCompatibility.GetLastInsertRowId(conn);
    }
}
