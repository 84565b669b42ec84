/*
 * Rebuilds sales receipt (basket) reports from audit log rows. GetSepetler reads CREATE/SALE rows
 * from activity_logs, newest first, with an optional normalized date range and a row cap.
 * GetSepetByLogId reads a single such row by id. Both pass the row's new_values JSON to
 * ParseSepet, which reads totals, payment, customer and line items, fills gaps with derived values
 * or "—" placeholders, and returns null on any parse error. Each query opens and disposes its own
 * connection, and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ElroVio.Data;

namespace ElroVio.Data;

/// <summary>
/// Satış fişi (sepet) rapor verisi için DTO.
/// </summary>
public sealed record SatisSepetDto(
    int LogId,
    DateTime CreatedAt,
    string Username,
    long? CariId,
    string MusteriAdi,
    string OdemeTuru,
    bool? KdvDahil,
    double AraToplam,
    double KdvTutari,
    double GenelToplam,
    double IndirimMiktari,
    double IndirimliToplam,
    int ToplamUrunAdedi,
    IReadOnlyList<SatisSepetLineDto> Satirlar);

/// <summary>
/// SATIŞ CREATE audit işlerinden sepet DTO üretir, tarihe göre listeler.
/// </summary>
public static class SatisSepetRaporHelper
{
    /// <summary>
    /// Returns (null, null) only when both bounds are missing, which means no date filter.
    /// Otherwise the time of day is dropped, a missing end becomes today, a missing start becomes
    /// the end, and reversed bounds are swapped.
    /// </summary>
    private static (DateTime? Baslangic, DateTime? Bitis) NormalizeAralik(DateTime? baslangic, DateTime? bitis)
    {
        if (baslangic == null && bitis == null)
            return (null, null);

        // With only a start given, the range runs through today. A start later than today is
        // swapped below, giving today through that start.
        DateTime b = bitis?.Date ?? DateTime.Today;
        DateTime s = baslangic?.Date ?? b;
        // After this swap, s is never after b, so the SQL bounds always form a valid range.
        if (s > b)
            (s, b) = (b, s);
        return (s, b);
    }

    /// <summary>
    /// Belirtilen tarih aralığındaki SATIŞ CREATE kayıtlarını yeniden ayrıştırır.
    /// </summary>
    public static List<SatisSepetDto> GetSepetler(DateTime? baslangic, DateTime? bitis, int take = 250)
    {
        var (s0, b0) = NormalizeAralik(baslangic, bitis);
        var list = new List<SatisSepetDto>();
        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Conditions are collected and joined with AND, so each bound adds a clause only when
            // it is present.
            var where = new List<string>
            {
                "action_type = 'CREATE'",
                "entity_type = 'SALE'"
            };
            if (s0.HasValue)
            {
                where.Add("created_at >= @s");
                // Bounds are sent as fixed-width invariant text. Because of the fixed width, text
                // order matches date order when compared with created_at.
                cmd.AddWithValue("@s", s0.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            if (b0.HasValue)
            {
                // This is the last tick of the end day. Formatted to whole seconds it becomes
                // 23:59:59, so with <= the entire end day is included.
                var bitisEndExclusive = b0.Value.Date.AddDays(1).AddTicks(-1);
                where.Add("created_at <= @e");
                cmd.AddWithValue("@e", bitisEndExclusive.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            // The limit is clamped so that zero or a negative take still returns one row.
            cmd.AddWithValue("@take", Math.Max(1, take));

            cmd.CommandText =
                "SELECT id, username, created_at, new_values\n" +
                "FROM activity_logs\n" +
                "WHERE " + string.Join(" AND ", where) + "\n" +
                "ORDER BY created_at DESC\n" +
                "LIMIT @take";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int id = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                string? user = r.IsDBNull(1) ? "—" : r.GetString(1);
                // DateTime.Parse throws on unreadable text. The outer catch then returns only the
                // rows collected before this one.
                DateTime created = r.IsDBNull(2) ? DateTime.MinValue : DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture);
                // Rows without JSON are skipped and do not appear in the result.
                if (r.IsDBNull(3))
                    continue;
                string? json = r.GetString(3);
                var dto = ParseSepet(id, created, user, json);
                // ParseSepet returns null for malformed JSON, so such rows are silently left out.
                if (dto != null)
                    list.Add(dto);
            }
        }
        catch
        {
            // Any connection, query or parse failure yields the partial (possibly empty) list
            // instead of an exception.
            return list;
        }

        return list;
    }

    /// <summary>Audit satırının JSON verisinden satış sepeti üretir (veya null).</summary>
    public static SatisSepetDto? TryParseSepetFromLog(int logId, DateTime createdAt, string? username, string? json)
        => ParseSepet(logId, createdAt, username, json);

    /// <summary>Belirtilen activity_log id ile tek bir satış sepeti DTO oluşturur (veya null).</summary>
    public static SatisSepetDto? GetSepetByLogId(int logId)
    {
        // Non-positive ids return null without touching the database. Unlike GetSepetler, database
        // errors in this method propagate to the caller.
        if (logId <= 0) return null;
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, created_at, username, new_values\nFROM activity_logs\nWHERE id = @id AND action_type = 'CREATE' AND entity_type = 'SALE'";
        cmd.AddWithValue("@id", logId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        int id = r.GetInt32(0);
        // TryParse maps an unreadable timestamp to DateTime.MinValue instead of throwing.
        DateTime created = DateTime.TryParse(r.GetString(1), CultureInfo.InvariantCulture, out var dt) ? dt : DateTime.MinValue;
        string user = r.IsDBNull(2) ? "" : (r.GetString(2) ?? "");
        string json = r.IsDBNull(3) ? "" : (r.GetString(3) ?? "");
        // Blank JSON returns null before ParseSepet is called.
        if (string.IsNullOrWhiteSpace(json)) return null;
        return ParseSepet(id, created, user, json);
    }

    private static SatisSepetDto? ParseSepet(int logId, DateTime createdAt, string? username, string? json)
    {
        JsonDocument? doc = null;
        try
        {
            // A null json throws here, and the catch turns that into a null result.
            doc = JsonDocument.Parse(json!);
            var root = doc.RootElement;
            var indirim = ReadDouble(root, "indirimli_toplam");
            var araT = ReadDouble(root, "ara_toplam");
            var kdv = ReadDouble(root, "kdv_tutari");
            var genel = ReadDouble(root, "genel_toplam");
            var indirimMik = ReadDouble(root, "indirim_miktari");
            // Derives the grand total when it is missing. For example, ara_toplam 100 and
            // kdv_tutari 20 with genel_toplam 0 give 120.
            if (genel <= 0 && araT > 0)
                genel = araT + kdv;
            // Derives the discounted total from the grand total minus the discount, floored at
            // zero. For example, 120 − 15 gives 105, while a discount of 150 gives 0.
            if (indirim <= 0 && genel > 0)
                indirim = Math.Max(0, genel - indirimMik);

            string? odeme = null;
            if (root.TryGetProperty("odeme_turu", out var oDem) && oDem.ValueKind == JsonValueKind.String)
                odeme = (oDem.GetString() ?? "").Trim();
            if (string.IsNullOrWhiteSpace(odeme))
                odeme = "—";
            // kdv_dahil stays null unless the JSON holds a real boolean. Strings and numbers are
            // ignored.
            bool? kdvD = null;
            if (root.TryGetProperty("kdv_dahil", out var kdvEl))
            {
                if (kdvEl.ValueKind == JsonValueKind.True)
                    kdvD = true;
                else if (kdvEl.ValueKind == JsonValueKind.False)
                    kdvD = false;
            }

            long? cari = null;
            // cari_id accepts a number or a numeric string. A fractional number makes GetInt64
            // throw, and the whole basket then parses to null.
            if (root.TryGetProperty("cari_id", out var cariEl))
            {
                if (cariEl.ValueKind == JsonValueKind.Number)
                    cari = cariEl.GetInt64();
                else if (cariEl.ValueKind == JsonValueKind.String && long.TryParse(cariEl.GetString(), out var lc))
                    cari = lc;
            }

            string? mu = root.TryGetProperty("musteri_adi", out var muEl) && muEl.ValueKind == JsonValueKind.String
                ? (muEl.GetString() ?? "").Trim()
                : null;
            if (string.IsNullOrWhiteSpace(mu))
                mu = "—";

            var lines = new List<SatisSepetLineDto>();
            int q = 0;
            if (root.TryGetProperty("satirlar", out var satirArr) && satirArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var sat in satirArr.EnumerateArray())
                {
                    // Lines without a numeric product_id are skipped and not counted in q.
                    if (!sat.TryGetProperty("product_id", out var pId) || pId.ValueKind != JsonValueKind.Number)
                        continue;
                    long prodId = pId.GetInt64();
                    string barkod = sat.TryGetProperty("barkod", out var bv) && bv.ValueKind == JsonValueKind.String
                        ? (bv.GetString() ?? "")
                        : "";
                    if (string.IsNullOrWhiteSpace(barkod))
                        barkod = "—";
                    string urunAdi = sat.TryGetProperty("urun_adi", out var un) && un.ValueKind == JsonValueKind.String
                        ? (un.GetString() ?? "")
                        : "";
                    if (string.IsNullOrWhiteSpace(urunAdi))
                        urunAdi = $"Ürün #{prodId}";
                    // Quantity and line total default to 0. The three fields below stay nullable
                    // so that "absent" stays distinct from zero.
                    double mik = sat.TryGetProperty("miktar", out var mk) && mk.ValueKind == JsonValueKind.Number
                        ? mk.GetDouble()
                        : 0;
                    double satTut = sat.TryGetProperty("satir_toplam", out var st) && st.ValueKind == JsonValueKind.Number
                        ? st.GetDouble()
                        : 0;
                    double? bf = sat.TryGetProperty("birim_fiyat", out var bfEl) && bfEl.ValueKind == JsonValueKind.Number
                        ? bfEl.GetDouble()
                        : null;
                    double? indY = sat.TryGetProperty("indirim_yuzde", out var ikEl) && ikEl.ValueKind == JsonValueKind.Number
                        ? ikEl.GetDouble()
                        : null;
                    double? kdvO = sat.TryGetProperty("kdv_orani", out var kdvOEl) && kdvOEl.ValueKind == JsonValueKind.Number
                        ? kdvOEl.GetDouble()
                        : null;
                    string? imgPath = null;
                    if (sat.TryGetProperty("image_path", out var ipEl) && ipEl.ValueKind == JsonValueKind.String)
                        imgPath = ipEl.GetString()?.Trim();
                    string? serPret = null;
                    if (sat.TryGetProperty("seri_numaralari", out var srEl) && srEl.ValueKind == JsonValueKind.Array)
                    {
                        // Keeps at most four non-blank string serials. The ellipsis compares
                        // against the raw array length, so blank or non-string entries also
                        // trigger it.
                        var serList = srEl.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString()?.Trim())
                            .Where(s => !string.IsNullOrEmpty(s))
                            .Take(4)
                            .ToList();
                        if (serList.Count > 0)
                        {
                            serPret = string.Join(", ", serList);
                            if (srEl.GetArrayLength() > serList.Count)
                                serPret += "…";
                        }
                    }
                    lines.Add(new SatisSepetLineDto(prodId, barkod.Trim(), urunAdi.Trim(), mik, satTut, bf, indY, kdvO, imgPath, serPret));
                    q++;
                }
            }
            // q counts parsed lines, not item quantities. Only when no line parsed is the stored
            // satir_sayisi used instead, and a fractional value there throws, giving null.
            if (q == 0 && root.TryGetProperty("satir_sayisi", out var ssEl) && ssEl.ValueKind == JsonValueKind.Number)
                q = ssEl.GetInt32();

            // Amounts are rounded to two decimals only here. The derivations above work on
            // unrounded values.
            return new SatisSepetDto(
                logId,
                createdAt,
                string.IsNullOrWhiteSpace(username) ? "—" : username.Trim(),
                cari,
                mu,
                odeme,
                kdvD,
                Math.Round(araT, 2),
                Math.Round(kdv, 2),
                Math.Round(genel, 2),
                Math.Round(indirimMik, 2),
                Math.Round(indirim, 2),
                q,
                lines);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Releases the pooled JsonDocument buffers on success, failure and the early null
            // return alike.
            doc?.Dispose();
        }
    }

    /// <summary>
    /// A missing property or a non-number value, such as the string "12.5", reads as 0. That 0
    /// triggers the fallback derivations in ParseSepet.
    /// </summary>
    private static double ReadDouble(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el)) return 0;
        if (el.ValueKind != JsonValueKind.Number) return 0;
        return el.GetDouble();
    }
}
