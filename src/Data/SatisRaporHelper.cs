/*
 * Builds the left-panel summary of a sales report from sale-creation entries in the activity log:
 * the top three usernames, products and customers. HesaplaSolPanel normalizes the date range and
 * reads the matching rows through QuerySaleRows. It then parses each row's JSON and folds it into
 * three dictionaries: per username, per product id (through ParseSatirlar) and per customer key.
 * The product winners are enriched with current catalogue data from ProductHelper.GetById.
 * Database and JSON errors are swallowed, so failures yield fewer or empty results rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ElroVio.Data;

/// <summary>
/// Sol panel DTO.
/// </summary>
public record SatisRaporSolPanelDto(
    IReadOnlyList<SatisRaporKullaniciDto> Kullanicilar,
    IReadOnlyList<SatisRaporUrunDto> Urunler,
    IReadOnlyList<SatisRaporCariDto> Cariler);

public static class SatisRaporHelper
{
    /// <summary>
    /// If both bounds are null, no date filter applies. A missing end defaults to today, and a
    /// missing start defaults to the end, giving a single-day range. Bounds given in reverse order
    /// are swapped rather than rejected.
    /// </summary>
    private static (DateTime? Start, DateTime? End) NormalizeAralik(DateTime? baslangic, DateTime? bitis)
    {
        if (baslangic == null && bitis == null)
            return (null, null);

        DateTime e = (bitis ?? DateTime.Today).Date;
        DateTime s = (baslangic ?? e).Date;
        if (s > e) (s, e) = (e, s);
        return (s, e);
    }

    /// <summary>
    /// Rows whose new_values is NULL are dropped, and a NULL username becomes "—". If the query
    /// fails partway, the rows read before the failure are still returned.
    /// </summary>
    private static List<(string? Username, string? NewValuesJson)> QuerySaleRows(DateTime? startInclusive, DateTime? endInclusive)
    {
        var list = new List<(string?, string?)>();
        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();

            using var cmd = conn.CreateCommand();
            var wh = new List<string> { "action_type = 'CREATE'", "entity_type = 'SALE'" };
            if (startInclusive.HasValue)
            {
                wh.Add("created_at >= @s");
                // Bounds are bound as invariant-culture text, so the filter compares strings and
                // matches only if created_at is stored in this same sortable format.
                cmd.AddWithValue("@s", startInclusive.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            if (endInclusive.HasValue)
            {
                // The end day plus one day minus one tick is 23:59:59.9999999, which this format
                // renders as "…23:59:59". Rows logged up to the last second of the end day are
                // therefore included.
                DateTime endLocalExclusive = endInclusive.Value.Date.AddDays(1);
                DateTime endLocalInclusive = endLocalExclusive.AddTicks(-1);
                wh.Add("created_at <= @e");
                cmd.AddWithValue("@e", endLocalInclusive.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            // Only the fixed clause strings are concatenated; the date values always travel as
            // parameters.
            cmd.CommandText = @"SELECT username, new_values
FROM activity_logs
WHERE " + string.Join(" AND ", wh);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string? u = reader.IsDBNull(0) ? "—" : reader.GetString(0);
                if (!reader.IsDBNull(1))
                    list.Add((u, reader.GetString(1)));
            }
        }
        catch
        {
            /* rapor ekranı hatada kapanmasın */
        }

        return list;
    }

    /// <summary>
    /// The id is accepted as a JSON number or as a numeric string. GetInt64 throws on a non-integer
    /// number, and the caller's catch then skips the rest of that sale.
    /// </summary>
    private static long? ReadCariId(JsonElement root)
    {
        if (!root.TryGetProperty("cari_id", out var ci))
            return null;

        if (ci.ValueKind == JsonValueKind.Null)
            return null;

        if (ci.ValueKind == JsonValueKind.Number)
            return ci.GetInt64();

        if (ci.ValueKind == JsonValueKind.String && long.TryParse(ci.GetString(), out var lv))
            return lv;

        return null;
    }

    /// <summary>
    /// Merges each line into the per-product aggregate. Lines without a positive numeric product_id
    /// are skipped, and a missing total or quantity counts as 0. If a line throws, the lines before
    /// it stay merged.
    /// </summary>
    private static void ParseSatirlar(JsonElement root, Dictionary<long, UrunAgg> urunler)
    {
        if (!root.TryGetProperty("satirlar", out var items) || items.ValueKind != JsonValueKind.Array)
            return;

        foreach (var line in items.EnumerateArray())
        {
            if (!line.TryGetProperty("product_id", out var pidEl) || pidEl.ValueKind != JsonValueKind.Number)
                continue;

            long pid = pidEl.GetInt64();
            if (pid <= 0)
                continue;

            double st = 0;
            if (line.TryGetProperty("satir_toplam", out var stEl) && stEl.ValueKind == JsonValueKind.Number)
                st = stEl.GetDouble();

            double m = 0;
            if (line.TryGetProperty("miktar", out var mEl) && mEl.ValueKind == JsonValueKind.Number)
                m = mEl.GetDouble();

            string urunAdi = line.TryGetProperty("urun_adi", out var ua) && ua.ValueKind == JsonValueKind.String ? ua.GetString() ?? "" : "";
            string barkod = line.TryGetProperty("barkod", out var bk) && bk.ValueKind == JsonValueKind.String ? bk.GetString() ?? "" : "";

            if (!urunler.TryGetValue(pid, out var cur))
                cur = new UrunAgg();

            cur.Ciro += st;
            cur.Miktar += m;
            // The first non-empty name and barcode seen for a product win; later rows never
            // overwrite them.
            if (string.IsNullOrEmpty(cur.UrunAdi) && !string.IsNullOrEmpty(urunAdi))
                cur.UrunAdi = urunAdi;
            if (string.IsNullOrEmpty(cur.Barkod) && !string.IsNullOrEmpty(barkod))
                cur.Barkod = barkod;

            urunler[pid] = cur;
        }
    }

    public static SatisRaporSolPanelDto HesaplaSolPanel(DateTime? baslangic, DateTime? bitis)
    {
        var (start, end) = NormalizeAralik(baslangic, bitis);
        DateTime? startDay = start?.Date;
        DateTime? endDay = end?.Date;

        var islemTuru = new Dictionary<string, (int Adet, double Tutar)>(StringComparer.OrdinalIgnoreCase);
        var urunAgg = new Dictionary<long, UrunAgg>();
        var cariAgg = new Dictionary<string, CariAgg>(StringComparer.Ordinal);

        foreach (var (uname, json) in QuerySaleRows(startDay, endDay))
        {
            try
            {
                // json is non-null here because QuerySaleRows drops rows with NULL new_values.
                using var doc = JsonDocument.Parse(json!);
                var root = doc.RootElement;

                double indirimliToplam = 0;
                if (root.TryGetProperty("indirimli_toplam", out var itEl) && itEl.ValueKind == JsonValueKind.Number)
                    indirimliToplam = itEl.GetDouble();

                // Sales are grouped by username. Blank names collapse to "—", and the
                // case-insensitive comparer merges "Ali" and "ali" into one entry.
                string tipKey = string.IsNullOrWhiteSpace(uname) ? "—" : uname!.Trim();
                if (!islemTuru.TryGetValue(tipKey, out var tur))
                    tur = (0, 0);
                islemTuru[tipKey] = (tur.Adet + 1, tur.Tutar + indirimliToplam);

                ParseSatirlar(root, urunAgg);

                long? cariId = ReadCariId(root);
                string cariAd = root.TryGetProperty("musteri_adi", out var mn) && mn.ValueKind == JsonValueKind.String
                    ? (mn.GetString()?.Trim() ?? "—")
                    : "—";

                // Customers with an id group by id, and the others group by lower-cased name. The
                // "i:" and "n:" prefixes keep id 5 ("i:5") apart from a customer named "5"
                // ("n:5").
                string cariKey = cariId.HasValue ? $"i:{cariId.Value}" : $"n:{cariAd.ToLowerInvariant()}";

                if (!cariAgg.TryGetValue(cariKey, out var cur))
                    cur = new CariAgg { CariId = cariId, Unvan = string.IsNullOrEmpty(cariAd) ? "—" : cariAd };

                cur.SatisAdedi++;
                cur.ToplamTutar += indirimliToplam;
                if (cariId.HasValue)
                    cur.CariId = cariId;
                // The displayed title follows the latest real name seen for the key, so a later
                // rename replaces an earlier one.
                if (!string.IsNullOrEmpty(cariAd) && cariAd != "—")
                    cur.Unvan = cariAd;

                cariAgg[cariKey] = cur;
            }
            catch
            {
                /* geçersiz JSON */
            }
        }

        // Ranks by total and breaks ties by count, then takes three. Select's zero-based index
        // becomes ranks 1–3. Rounding to two decimals happens only after summing.
        var kullaniciDtos = islemTuru.OrderByDescending(x => x.Value.Tutar).ThenByDescending(x => x.Value.Adet).Take(3)
            .Select((x, i) => new SatisRaporKullaniciDto(
                i + 1,
                x.Key,
                x.Value.Adet,
                Math.Round(x.Value.Tutar, 2)))
            .ToList();

        var topUrunRows = urunAgg.OrderByDescending(x => x.Value.Ciro).ThenByDescending(x => x.Value.Miktar)
            .Take(3).ToList();

        var urunDtos = new List<SatisRaporUrunDto>();
        int urunRank = 1;
        foreach (var (pid, ag) in topUrunRows)
        {
            // At most three lookups happen here, one per winning product. A null result falls back
            // to logged data and stock 0.
            ProductInfo? p = ProductHelper.GetById(pid);
            double stokMiktar = p?.Miktar ?? 0;

            // The current catalogue barcode takes precedence over the logged one. ag.Barkod starts
            // as "", so an empty value reaches the "—" fallback below.
            string stokKodu = !string.IsNullOrEmpty(p?.Barkod)
                ? p!.Barkod!
                : (ag!.Barkod ?? "—");
            if (string.IsNullOrEmpty(stokKodu))
                stokKodu = "—";

            // With a catalogue record, the name is brand plus model, falling back to the
            // description, the barcode or "Ürün #id". Without a record, the name is the logged
            // product name or "Ürün #id".
            string marka = p != null
                ? (($"{p.Marka} {p.Model}".Trim()) is { Length: > 0 } mm ? mm : (p.Aciklama ?? p.Barkod ?? $"Ürün #{pid}"))
                : (string.IsNullOrEmpty(ag.UrunAdi) ? $"Ürün #{pid}" : ag.UrunAdi!);
            string urunAdi = marka;
            string? aciklama = p?.Aciklama;
            if (string.IsNullOrEmpty(aciklama))
                aciklama = ag.UrunAdi;
            // The description is dropped when it equals the display name, so the same text is not
            // shown twice.
            if (string.Equals(aciklama, urunAdi, StringComparison.Ordinal))
                aciklama = null;

            urunDtos.Add(new SatisRaporUrunDto(
                urunRank++,
                pid,
                stokKodu,
                urunAdi.Trim(),
                string.IsNullOrWhiteSpace(aciklama) ? null : aciklama!.Trim(),
                Math.Round(ag.Miktar, 2),
                Math.Round(ag.Ciro, 2),
                stokMiktar,
                p?.ImagePath));
        }

        // Customers are ranked the same way as users: by total, then by sale count, keeping the
        // top three.
        var cariTop = cariAgg.Values.OrderByDescending(x => x.ToplamTutar).ThenByDescending(x => x.SatisAdedi).Take(3)
            .Select((x, i) => new SatisRaporCariDto(
                i + 1,
                x.CariId,
                x.Unvan,
                x.SatisAdedi,
                Math.Round(x.ToplamTutar, 2)))
            .ToList();

        return new SatisRaporSolPanelDto(kullaniciDtos, urunDtos, cariTop);
    }

    /// <summary>
    /// A mutable accumulator, updated in place while rows are read; it is a class, so changes
    /// through cur reach the stored entry.
    /// </summary>
    private sealed class UrunAgg
    {
        public double Ciro;
        public double Miktar;
        public string UrunAdi = "";
        public string Barkod = "";
    }

    private sealed class CariAgg
    {
        public long? CariId;
        public int SatisAdedi;
        public double ToplamTutar;
        public string Unvan = "";
    }
}

/// <summary>
/// Sepet satırı.
/// </summary>
public sealed record SatisSepetLineDto(
    long ProductId,
    string Barkod,
    string UrunAdi,
    double Miktar,
    double SatirToplam,
    double? BirimFiyat,
    double? IndirimYuzde,
    double? KdvOrani,
    string? ImagePathRelative = null,
    string? SeriOzeti = null);
