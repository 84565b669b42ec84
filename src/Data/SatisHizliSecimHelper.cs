/*
 * Ranks the accounts and products used most in sales and quotes for quick selection. One database
 * connection feeds three queries whose rows accumulate into two shared counters. Each
 * sale-creation log's JSON adds one per account and its line quantities per product, quote counts
 * add to accounts, and summed quote-line quantities add to products. The counters are then sorted
 * descending and cut to the requested size.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;

namespace ElroVio.Data;

/// <summary>
/// Satış/Teklif formu hızlı seçim: en çok kullanılan cari ve ürünler (işlem geçmişi + veri seti üzerinden ağırlıklar).
/// </summary>
public static class SatisHizliSecimHelper
{
    public static (List<long> CariIds, List<long> ProductIds) EnCokKullanilan(int adet = 5)
    {
        var cariSayaci = new Dictionary<long, int>();
        var urunSayaci = new Dictionary<long, double>();

        // Any failure, including opening the connection, stops the remaining queries, but counts
        // gathered before the failure are still ranked, so partial results are possible.
        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
SELECT new_values
FROM activity_logs
WHERE action_type = 'CREATE' AND entity_type = 'SALE' AND new_values IS NOT NULL
""";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    SaySatisJson(reader.GetString(0), cariSayaci, urunSayaci);
                }
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
SELECT cari_id, COUNT(*)
FROM quotes
WHERE cari_id IS NOT NULL
GROUP BY cari_id
""";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    var cid = reader.GetInt64(0);
                    if (cid <= 0) continue;
                    // Convert accepts whatever numeric type the provider returns for COUNT.
                    var n = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                    // Quote counts add to sale counts, so an account seen in 3 sale logs and 2
                    // quotes scores 5.
                    cariSayaci[cid] = cariSayaci.GetValueOrDefault(cid) + n;
                }
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
SELECT product_id, SUM(miktar)
FROM quote_lines
GROUP BY product_id
""";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    var pid = reader.GetInt64(0);
                    if (pid <= 0) continue;
                    var w = reader.IsDBNull(1) ? 0d : Convert.ToDouble(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                    // Quote quantities share one scale with sale quantities: a product with sale
                    // lines of 2 and 1 plus quote lines summing 4.5 scores 7.5.
                    urunSayaci[pid] = urunSayaci.GetValueOrDefault(pid) + w;
                }
            }
        }
        catch
        {
            /* veritabanı yolu yoksa boş liste */
        }

        // An adet of 0 or less yields empty lists.
        var cariSirali = cariSayaci.OrderByDescending(x => x.Value).Take(adet).Select(x => x.Key).ToList();
        var urunSirali = urunSayaci.OrderByDescending(x => x.Value).Take(adet).Select(x => x.Key).ToList();
        return (cariSirali, urunSirali);
    }

    private static void SaySatisJson(
        string json,
        Dictionary<long, int> cari,
        Dictionary<long, double> urun)
    {
        try
        {
            // A malformed record, or a number that doesn't fit Int64, throws and is swallowed;
            // counts already added from that record remain.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("cari_id", out var cariEl) && cariEl.ValueKind == JsonValueKind.Number)
            {
                var cid = cariEl.GetInt64();
                if (cid > 0)
                    cari[cid] = cari.GetValueOrDefault(cid) + 1;
            }

            if (!root.TryGetProperty("satirlar", out var satirlar) || satirlar.ValueKind != JsonValueKind.Array)
                return;

            foreach (var s in satirlar.EnumerateArray())
            {
                if (!s.TryGetProperty("product_id", out var pidEl) || pidEl.ValueKind != JsonValueKind.Number)
                    continue;
                var pid = pidEl.GetInt64();
                if (pid <= 0) continue;
                // Missing, non-numeric, zero or negative quantities count as 1, so every line with
                // a positive product id adds weight.
                double miktar = 1;
                if (s.TryGetProperty("miktar", out var mEl) && mEl.ValueKind == JsonValueKind.Number)
                    miktar = mEl.GetDouble();
                if (miktar <= 0) miktar = 1;
                urun[pid] = urun.GetValueOrDefault(pid) + miktar;
            }
        }
        catch
        {
            /* bozuk JSON */
        }
    }
}
