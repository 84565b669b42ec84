/*
 * Computes three top-3 rankings for a quote report's left panel. Users are ranked by net quote
 * amount from CREATE/QUOTE activity-log entries, products by discounted line revenue from
 * quote_lines joined to quotes, and customers by document totals from
 * TeklifHelper.GetAllWithTotals. HesaplaSolPanel normalizes the date range once, passes day bounds
 * to the two private query helpers and the same range to GetAllWithTotals. Each query helper opens
 * its own connection and swallows exceptions, and amounts are rounded to two decimals.
 */
using System.Data.Common;
using System.Text.Json;

namespace ElroVio.Data;

/// <summary>
/// Teklif raporu sol paneli.
/// Kullanıcı — activity_logs + net tutar; ürün — quote_lines; cari — <see cref="TeklifHelper.GetAllWithTotals"/>.
/// </summary>
public static class TeklifRaporHelper
{
    /// <summary>
    /// Returns date-only bounds, or (null, null) when both are missing, meaning no date filter.
    /// </summary>
    private static (DateTime? Start, DateTime? End) NormalizeAralik(DateTime? baslangic, DateTime? bitis)
    {
        if (!baslangic.HasValue && !bitis.HasValue)
            return (null, null);

        // A missing end becomes today and a missing start becomes the end, so giving only an end
        // date selects that single day, and giving only a start runs from that day through today.
        var end = bitis?.Date ?? DateTime.Today;
        var start = baslangic?.Date ?? end;
        // Reversed bounds are swapped rather than producing an empty range.
        if (start > end)
            (start, end) = (end, start);
        return (start, end);
    }

    /// <summary>Teklif oluşturma kayıtları — kullanıcı adı (işlemi yapan) + new_values.</summary>
    private static List<(string Username, string NewValues)> QueryQuoteCreateRows(DateTime? startInclusive, DateTime? endInclusive)
    {
        var list = new List<(string, string)>();
        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            var where = new List<string>
            {
                "action_type = 'CREATE'",
                "entity_type = 'QUOTE'"
            };
            if (startInclusive.HasValue)
            {
                where.Add("created_at >= @s");
                // The bound is sent as sortable invariant-culture text, so the comparison is
                // ordered correctly when created_at is stored in the same text form.
                cmd.AddWithValue("@s", startInclusive.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (endInclusive.HasValue)
            {
                // Date + 1 day − 1 tick is 23:59:59.9999999. The format drops the fraction to
                // 23:59:59, so the inclusive comparison covers the whole end day to second
                // precision.
                var endExclusive = endInclusive.Value.Date.AddDays(1).AddTicks(-1);
                where.Add("created_at <= @e");
                cmd.AddWithValue("@e", endExclusive.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }

            cmd.CommandText =
                "SELECT username, new_values\n" +
                "FROM activity_logs\n" +
                "WHERE " + string.Join(" AND ", where);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A null username is grouped as "—". Rows with null new_values are skipped because
                // there is no amount to read.
                var uname = r.IsDBNull(0) ? "—" : r.GetString(0);
                if (!r.IsDBNull(1))
                    list.Add((uname, r.GetString(1)));
            }
        }
        catch { /* activity_logs yoksa */ }
        // If the query throws mid-read, the rows collected so far are still returned. If it throws
        // before reading, the list is empty.
        return list;
    }

    /// <summary>
    /// Prefers the discounted total and falls back to the grand total. It yields 0 when neither is
    /// a JSON number, including when the value is stored as a string.
    /// </summary>
    private static double ReadNetTutar(JsonElement root)
    {
        if (root.TryGetProperty("indirimli_toplam", out var ind) && ind.ValueKind == JsonValueKind.Number)
            return ind.GetDouble();
        if (root.TryGetProperty("genel_toplam", out var gt) && gt.ValueKind == JsonValueKind.Number)
            return gt.GetDouble();
        return 0;
    }

    /// <summary>
    /// Per-product accumulator holding the summed revenue and quantity plus the display name and
    /// barcode taken from the product record.
    /// </summary>
    private sealed class UrunAgg
    {
        public string UrunAdi { get; set; } = "";
        public string Barkod { get; set; } = "";
        public double Ciro { get; set; }
        public double Miktar { get; set; }
    }

    /// <summary>
    /// Teklif satırlarından (quote_lines) ürün cirosu ve miktarı; tarih olarak quotes.created_at takvim günü kullanılır.
    /// </summary>
    private static Dictionary<long, UrunAgg> AggregateUrunlerFromDb(DateTime? logStart, DateTime? logEnd)
    {
        var byProduct = new Dictionary<long, UrunAgg>();
        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // "1=1" keeps the WHERE clause valid when no date bound is added.
            var where = new List<string> { "1=1" };
            if (logStart.HasValue)
            {
                where.Add("date(substr(trim(q.created_at), 1, 10)) >= @s");
                // Only the first 10 characters of the trimmed created_at are passed through
                // date(), so both bounds compare whole calendar days inclusively.
                cmd.AddWithValue("@s", logStart.Value.ToString("yyyy-MM-dd"));
            }
            if (logEnd.HasValue)
            {
                where.Add("date(substr(trim(q.created_at), 1, 10)) <= @e");
                cmd.AddWithValue("@e", logEnd.Value.ToString("yyyy-MM-dd"));
            }

            // Revenue is summed per product as quantity × unit price × (1 − discount percent /
            // 100), filtered by the parent quote's date.
            cmd.CommandText =
                "SELECT ql.product_id,\n" +
                "       SUM(ql.miktar * ql.birim_fiyat * (1 - ql.indirim_yuzde/100)) AS satir_ciro,\n" +
                "       SUM(ql.miktar) AS toplam_miktar\n" +
                "FROM quote_lines ql\n" +
                "INNER JOIN quotes q ON q.id = ql.quote_id\n" +
                "WHERE " + string.Join(" AND ", where) + "\n" +
                "GROUP BY ql.product_id";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long pid = r.GetInt64(0);
                // Non-positive product ids are skipped.
                if (pid <= 0)
                    continue;
                var ciro = r.IsDBNull(1) ? 0 : r.GetDouble(1);
                var miktar = r.IsDBNull(2) ? 0 : r.GetDouble(2);
                // When the product no longer exists, UrunAdi and Barkod stay empty and
                // HesaplaSolPanel supplies fallbacks.
                var p = ProductHelper.GetById(pid);
                var agg = new UrunAgg { Ciro = ciro, Miktar = miktar };
                if (p != null)
                {
                    agg.Barkod = p.Barkod ?? "";
                    var det = (p.Marka + " " + p.Model).Trim();
                    // The name is Marka + Model when non-empty, otherwise Aciklama, then Barkod,
                    // then "Ürün #id".
                    agg.UrunAdi = string.IsNullOrEmpty(det) ? (p.Aciklama ?? p.Barkod ?? $"Ürün #{pid}") : det;
                }
                byProduct[pid] = agg;
            }
        }
        catch { /* tablo yoksa */ }
        return byProduct;
    }

    /// <summary>
    /// Cari: <c>GetAllWithTotals</c>. Kullanıcı: aktivite logu. Ürün: satır toplamları.
    /// </summary>
    public static SatisRaporSolPanelDto HesaplaSolPanel(DateTime? baslangic, DateTime? bitis)
    {
        var (start, end) = NormalizeAralik(baslangic, bitis);

        // The range is already date-only. These bounds feed both the activity-log query and the
        // quote-line query.
        DateTime? logStart = start?.Date;

        DateTime? logEnd = end?.Date;

        // --- Kullanıcı: activity_logs (CREATE + QUOTE) + indirimli_toplam veya genel_toplam ---
        var byUser = new Dictionary<string, (int Adet, double Tutar)>(StringComparer.OrdinalIgnoreCase);
        // Each log row is parsed separately, and a malformed JSON row is skipped without affecting
        // the others.
        foreach (var (username, newValues) in QueryQuoteCreateRows(logStart, logEnd))
        {
            JsonDocument? doc = null;
            try
            {
                doc = JsonDocument.Parse(newValues);
                double net = ReadNetTutar(doc.RootElement);

                // Names are trimmed and matched case-insensitively, so "ABC" and "abc " count as
                // one user, and blank names join the "—" group.
                var key = string.IsNullOrWhiteSpace(username) ? "—" : username.Trim();
                if (!byUser.TryGetValue(key, out var a))
                    a = (0, 0);
                byUser[key] = (a.Adet + 1, a.Tutar + net);
            }
            catch { /* atla */ }
            finally
            {
                // Disposing in finally releases the parsed document on both the success and the
                // exception path.
                doc?.Dispose();
            }
        }

        // Ranks by total amount, breaks ties by quote count, and numbers the ranks from 1.
        var kullanicilar = byUser
            .OrderByDescending(x => x.Value.Tutar)
            .ThenByDescending(x => x.Value.Adet)
            .Take(3)
            .Select((x, i) => new SatisRaporKullaniciDto(i + 1, x.Key, x.Value.Adet, Math.Round(x.Value.Tutar, 2)))
            .ToList();

        // --- Ürün: quote_lines — kalem tarihi quotes.created_at ---
        var urunRows = AggregateUrunlerFromDb(logStart, logEnd)
            .OrderByDescending(x => x.Value.Ciro)
            .ThenByDescending(x => x.Value.Miktar)
            .Take(3);

        var urunler = new List<SatisRaporUrunDto>();
        int up = 1;
        foreach (var (pid, b) in urunRows)
        {
            // The product is fetched again here for current stock and image path, which the
            // aggregate does not carry.
            var p = ProductHelper.GetById(pid);
            double stok = p?.Miktar ?? 0;
            string pUrun = p != null
                ? ((p.Marka + " " + p.Model).Trim() is { Length: > 0 } det ? det : (p.Aciklama ?? p.Barkod ?? $"Ürün #{pid}"))
                : (string.IsNullOrEmpty(b.UrunAdi) ? $"Ürün #{pid}" : b.UrunAdi);
            // The barcode comes from the current product first, then the aggregate, then "—".
            string barkod = !string.IsNullOrEmpty(p?.Barkod) ? p!.Barkod! : b.Barkod;
            if (string.IsNullOrEmpty(barkod))
                barkod = "—";
            string? aciklama = p?.Aciklama;
            if (string.IsNullOrEmpty(aciklama))
                aciklama = b.UrunAdi;
            // The description is dropped when it equals the displayed name, so the same text is
            // not shown twice.
            if (string.Equals(aciklama, pUrun, StringComparison.Ordinal))
                aciklama = null;
            urunler.Add(new SatisRaporUrunDto(
                up++,
                pid,
                barkod,
                pUrun.Trim(),
                string.IsNullOrWhiteSpace(aciklama) ? null : aciklama.Trim(),
                Math.Round(b.Miktar, 2),
                Math.Round(b.Ciro, 2),
                stok,
                p?.ImagePath));
        }

        // --- Cari: belge net toplamı (TeklifHelper.GetAllWithTotals) ---
        var byCari = new Dictionary<string, CariAgg>(StringComparer.Ordinal);
        // Receives the normalized range; both bounds are null when no dates were given.
        foreach (var (tek, ozet) in TeklifHelper.GetAllWithTotals(null, start, end))
        {
            // Uses the discounted total when present, matching the preference in ReadNetTutar.
            var net = ozet.IndirimliToplam ?? ozet.GenelToplam;
            var unvan = string.IsNullOrWhiteSpace(tek.MusteriAdi) ? "—" : tek.MusteriAdi.Trim();
            // Customers with an id group by id. Others group by lower-cased name, and the prefixes
            // keep the two kinds of key from colliding.
            var docKey = tek.CariId.HasValue
                ? $"i:{tek.CariId.Value}"
                : "n:" + unvan.ToLowerInvariant();
            if (!byCari.TryGetValue(docKey, out var a))
                a = new CariAgg { CariId = tek.CariId, Unvan = unvan };
            a.TeklifAdedi++;
            a.ToplamTutar += net;
            // The id and title are only overwritten with real values, so a later unnamed quote
            // never blanks an existing title.
            if (tek.CariId.HasValue) a.CariId = tek.CariId;
            if (!string.IsNullOrEmpty(unvan) && unvan != "—")
                a.Unvan = unvan;
            // Needed only for newly created entries. Existing CariAgg objects are updated in place
            // because the class is a reference type.
            byCari[docKey] = a;
        }

        var cariler = byCari.Values
            .OrderByDescending(x => x.ToplamTutar)
            .ThenByDescending(x => x.TeklifAdedi)
            .Take(3)
            .Select((x, i) => new SatisRaporCariDto(
                i + 1,
                x.CariId,
                x.Unvan,
                x.TeklifAdedi,
                Math.Round(x.ToplamTutar, 2)))
            .ToList();

        return new SatisRaporSolPanelDto(kullanicilar, urunler, cariler);
    }

    /// <summary>
    /// Mutable per-customer accumulator of quote count and net total, keyed in byCari by id or by
    /// name.
    /// </summary>
    private sealed class CariAgg
    {
        public long? CariId { get; set; }

        public string Unvan { get; set; } = "";

        public int TeklifAdedi { get; set; }

        public double ToplamTutar { get; set; }
    }
}
