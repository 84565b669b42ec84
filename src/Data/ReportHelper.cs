/*
 * Builds the general report summary for an optional date range. The range is normalized first.
 * Quotes and the SALE/REFUND activity-log records in that period are then totaled. Stock value and
 * the critical-stock count come from all products. Receivables and payables come from
 * BorcAlacakRaporHelper. When both bounds are set, the same period totals are computed for the
 * equally long window just before the range, and the percentage change of the quote and sale
 * totals is reported. Sale figures are read from the JSON in the activity log, and they stay zero
 * if that read fails.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;

namespace ElroVio.Data;

/// <summary>Paketlenmiş Reports sayfası için genel rapor özeti.</summary>
public record GenelRaporOzet(
    double ToplamTeklifTutar,
    double ToplamSatisTutar,
    double ToplamAlacak,
    double ToplamBorc,
    double StokDegeriSatis,
    int CariSayisi,
    int KritikStok,
    int SatisAdet,
    int TeklifAdet,
    double TeklifDonusumYuzde,
    double? TeklifOncekiYuzdeDegisim,
    double? SatisOncekiYuzdeDegisim);

public static class ReportHelper
{
    /// <summary>Dönem hesaplarında tek «bugün» anını donduru (Reports + Finance karışmasın).</summary>
    private static (DateTime? Baslangic, DateTime? Bitis) NormalizeAralik(DateTime? baslangic, DateTime? bitis)
    {
        // With neither bound given, the range stays open: quotes and sales are not filtered by
        // date, and no previous-period comparison is made.
        if (!baslangic.HasValue && !bitis.HasValue)
            return (null, null);

        // A missing end defaults to today and a missing start to the end. So a start alone means
        // start through today, and an end alone means that single day. Time parts are dropped.
        var bit = bitis?.Date ?? DateTime.Today;
        var bas = baslangic?.Date ?? bit;
        // Reversed bounds are swapped rather than rejected.
        if (bas > bit)
            (bas, bit) = (bit, bas);
        return (bas, bit);
    }

    private static bool TeklifTarihUygun(string createdAt, DateTime? aralikBas, DateTime? aralikBit)
    {
        if (!aralikBas.HasValue && !aralikBit.HasValue)
            return true;
        // Once any bound is set, a quote whose CreatedAt cannot be parsed is excluded. With an
        // open range it is still counted.
        if (!DateTime.TryParse(createdAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
            return false;
        var d = parsed.Date;
        if (aralikBas.HasValue && d < aralikBas.Value.Date)
            return false;
        if (aralikBit.HasValue && d > aralikBit.Value.Date)
            return false;
        return true;
    }

    /// <summary>
    /// Prefers the discounted total and falls back to the grand total when the discounted total is
    /// null.
    /// </summary>
    private static double TeklifNetTutar(TeklifOzetBilgi o)
        => o.IndirimliToplam ?? o.GenelToplam;

    /// <summary>Aktivite kaydından satış/iade payload'ı (SQLite / PostgreSQL DateTimeOffset ayrımı olmadan).</summary>
    private static List<(string EntityType, double IndirimliToplam, string? OdemeTuru)> LoadSatisPayloads(
        DateTime? startInclusive,
        DateTime? endInclusive)
    {
        var list = new List<(string EntityType, double IndirimliToplam, string? OdemeTuru)>();
        try
        {
            using var dbConnection = DatabaseContext.CreateConnection();
            dbConnection.Open();
            using var cmd = dbConnection.CreateCommand();

            // Only CREATE entries for SALE or REFUND are read.
            var whereClauses = new List<string>
            {
                "action_type = 'CREATE'",
                "entity_type IN ('SALE', 'REFUND')"
            };

            if (startInclusive.HasValue)
            {
                whereClauses.Add("created_at >= @s");
                cmd.AddWithValue("@s", startInclusive.Value.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
            }

            if (endInclusive.HasValue)
            {
                // The end is widened to the last tick of its day so the whole day is included.
                // Formatted to seconds, it becomes 23:59:59.
                var end = endInclusive.Value.Date.AddDays(1).AddTicks(-1);
                whereClauses.Add("created_at <= @e");
                cmd.AddWithValue("@e",
                    end.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }

            cmd.CommandText = "SELECT entity_type, new_values\nFROM activity_logs\nWHERE " +
                              string.Join(" AND ", whereClauses);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var et = reader.GetString(0);
                // Rows with no new_values or with malformed JSON are skipped. A missing or
                // non-numeric indirimli_toplam counts as 0, and odeme_turu stays null unless it is
                // a string.
                if (reader.IsDBNull(1))
                    continue;
                var json = reader.GetString(1);
                var indirimli = 0d;
                string? odeme = null;
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("indirimli_toplam", out var t) &&
                        t.ValueKind == JsonValueKind.Number)
                        indirimli = t.GetDouble();
                    if (root.TryGetProperty("odeme_turu", out var o) &&
                        o.ValueKind == JsonValueKind.String)
                        odeme = o.GetString();
                }
                catch { continue; }

                list.Add((et, indirimli, odeme));
            }
        }
        catch
        {
            /* aktivite okunamazsa özet teklif/stokla sınırlı kalır */
        }

        // If opening the connection or reading fails, the rows collected so far are returned,
        // possibly none.
        return list;
    }

    private static DonemOzet HesaplaDonem(DateTime? aralikBas, DateTime? aralikBit)
    {
        var o = new DonemOzet();
        DateTime? satisStartInclusive = aralikBas?.Date;
        DateTime? satisEndInclusive = aralikBit?.Date;

        foreach (var (info, ozet) in TeklifHelper.GetAllWithTotals())
        {
            if (!TeklifTarihUygun(info.CreatedAt, aralikBas, aralikBit))
                continue;
            o.TeklifAdet++;
            o.ToplamTeklifTutar += TeklifNetTutar(ozet);
            // A quote counts as approved only when its trimmed status is exactly "Onaylandı" or
            // "Tamamlandı", compared case-sensitively. This count feeds the conversion rate.
            var d = info.Durum?.Trim();
            if (string.Equals(d, "Onaylandı", StringComparison.Ordinal) ||
                string.Equals(d, "Tamamlandı", StringComparison.Ordinal))
                o.TeklifOnayli++;
        }

        foreach (var (entityType, toplam, odeme) in LoadSatisPayloads(satisStartInclusive, satisEndInclusive))
        {
            // SALE raises both the count and the total. REFUND only subtracts its amount, so the
            // net sale total can go negative.
            if (string.Equals(entityType, "SALE", StringComparison.OrdinalIgnoreCase))
            {
                o.SatisAdet++;
                o.ToplamSatisTutar += toplam;
            }
            else if (string.Equals(entityType, "REFUND", StringComparison.OrdinalIgnoreCase))
                o.ToplamSatisTutar -= toplam;
        }

        return o;
    }

    private static double? YuzdeDegisim(double simdiki, double onceki)
    {
        // Returns null when the previous value is zero or negative, which avoids dividing by zero.
        // For example, 150 against 100 gives 50.
        if (onceki <= 0)
            return null;
        return (simdiki - onceki) / onceki * 100.0;
    }

    public static GenelRaporOzet HesaplaGenelRapor(DateTime? baslangic, DateTime? bitis)
    {
        var (aralikBas, aralikBit) = NormalizeAralik(baslangic, bitis);

        var simdiki = HesaplaDonem(aralikBas, aralikBit);

        var products = ProductHelper.GetAll();
        // Stock is valued at sale price. A product is critical only when it has a positive minimum
        // and its quantity is at or below that minimum.
        double stokDegeri = products.Sum(p => p.Miktar * p.SatisFiyati);
        int kritik = products.Count(p => p.MinStokSeviyesi > 0 && p.Miktar <= p.MinStokSeviyesi);
        int cariSayisi = TedarikciHelper.GetAll().Count;

        var donusum = 0.0;
        // Conversion is approved over all quotes in the period, so 3 of 12 gives 25.0. With no
        // quotes it stays 0.
        if (simdiki.TeklifAdet > 0)
            donusum = 100.0 * simdiki.TeklifOnayli / simdiki.TeklifAdet;

        double? teklifDegisim = null, satisDegisim = null;
        if (aralikBas.HasValue && aralikBit.HasValue)
        {
            // The previous window has the same length and ends the day before the start. For a
            // 7-day range, oncekiBit is start minus 1 day and oncekiBas is start minus 7 days.
            var gunSayisi = (aralikBit.Value.Date - aralikBas.Value.Date).Days + 1;
            if (gunSayisi < 1)
                gunSayisi = 1;
            var oncekiBit = aralikBas.Value.Date.AddDays(-1);
            var oncekiBas = oncekiBit.AddDays(-(gunSayisi - 1));
            var onceki = HesaplaDonem(oncekiBas, oncekiBit);
            teklifDegisim = YuzdeDegisim(simdiki.ToplamTeklifTutar, onceki.ToplamTeklifTutar);
            satisDegisim = YuzdeDegisim(simdiki.ToplamSatisTutar, onceki.ToplamSatisTutar);
        }

        // Finance receives the normalized bounds, and the second tuple item is ignored. Its totals
        // are passed through without rounding here.
        var (finance, _) = BorcAlacakRaporHelper.Hesapla(aralikBas, aralikBit);

        // Amounts are rounded to 2 decimals and percentages to 1, while null changes stay null.
        return new GenelRaporOzet(
            Math.Round(simdiki.ToplamTeklifTutar, 2),
            Math.Round(simdiki.ToplamSatisTutar, 2),
            finance.ToplamAlacak,
            finance.ToplamBorc,
            Math.Round(stokDegeri, 2),
            cariSayisi,
            kritik,
            simdiki.SatisAdet,
            simdiki.TeklifAdet,
            Math.Round(donusum, 1),
            teklifDegisim is null ? null : Math.Round(teklifDegisim.Value, 1),
            satisDegisim is null ? null : Math.Round(satisDegisim.Value, 1));
    }

    /// <summary>
    /// Mutable accumulator for one period. HesaplaDonem fills it and reads it for both the current
    /// and the previous window.
    /// </summary>
    private sealed class DonemOzet
    {
        public double ToplamTeklifTutar;
        public int TeklifAdet;
        public int TeklifOnayli;
        public double ToplamSatisTutar;
        public int SatisAdet;
    }
}
