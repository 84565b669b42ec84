/*
 * Holds a startup clock check and per-customer lookups. The clock check stores the last local day
 * seen in a single-row table and refuses to start when the system date is earlier than that day.
 * The lookups gather quotes and sale/refund baskets for one cari, from either the local SQLite
 * database or the remote API. Basket lookups read activity log entries whose new_values JSON
 * describes a basket, turn each into a SatisSepetDto through TryParseSepet, and keep only those
 * whose cari_id equals the requested id. Quote lookups fetch every quote and filter it in memory
 * with TeklifCariEslesiyor.
 */
using ElroVio.Services;
using ElroVio.ViewModels;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElroVio.Data {
    /// <summary>
    /// Compares today's local date with the last local day stored in app_calendar_anchor row id 1,
    /// and moves that stored day forward only when today is later.
    /// </summary>
    public static class CalendarTamperGuard {
        /// <summary>
        /// Stored dates are written and parsed with this exact layout under the invariant culture,
        /// so the stored value does not depend on the machine's regional settings.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd";

        /// <summary>Açılışta: sistem tarihi, veritabanına kaydedilen son yerel gün değerinden önce ise çalışmayı engeller.</summary>
        public static bool TryValidateAndAdvanceClock(out string userMessage) {
            // The message stays empty on success and is filled only when the method returns false,
            // so callers can show it as is.
            userMessage = "";
            var today = DateTime.Today;
            try {
                // The read and any write share one transaction, so the check and the forward move
                // of the anchor are applied together or not at all.
                using (var conn = DatabaseContext.CreateConnection()) {
                    conn.Open();
                    using (var tx = conn.BeginTransaction()) {
                        string? lastStr;
                        using (var cmd = conn.CreateCommand()) {
                            cmd.Transaction = tx;
                            cmd.CommandText = "SELECT last_local_date FROM app_calendar_anchor WHERE id = 1";
                            // The cast yields null both when row 1 does not exist and when the
                            // stored value is not text; either case is treated as a first run.
                            lastStr = cmd.ExecuteScalar() as string;
                        }

                        // With no usable anchor, today becomes the anchor and the start is
                        // allowed, because there is nothing earlier to compare against.
                        if (string.IsNullOrEmpty(lastStr)) {
                            using var cmd = conn.CreateCommand();
                            cmd.Transaction = tx;
                            cmd.CommandText = "INSERT INTO app_calendar_anchor (id, last_local_date) VALUES (1, @d);";
                            cmd.AddWithValue("@d", today.ToString(DateFormat, CultureInfo.InvariantCulture));
                            cmd.ExecuteNonQuery();
                            tx.Commit();
                            return true;
                        }

                        // A stored value that does not match yyyy-MM-dd exactly after trimming is
                        // overwritten with today, and the start is allowed rather than blocked.
                        if (!DateTime.TryParseExact(lastStr!.Trim(), DateFormat, CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out var last)) {
                            using var cmd = conn.CreateCommand();
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE app_calendar_anchor SET last_local_date = @d WHERE id = 1";
                            cmd.AddWithValue("@d", today.ToString(DateFormat, CultureInfo.InvariantCulture));
                            cmd.ExecuteNonQuery();
                            tx.Commit();
                            return true;
                        }

                        last = last.Date;
                        if (today < last) {
                            // Rolling back leaves the stored day as it was, so every later start
                            // stays blocked until the system date reaches that day again.
                            tx.Rollback();
                            userMessage =
                                "Tarih ayarlarınız, bu bilgisayarda veritabanına kayıtlı son güne göre geri gidiyor."
                                + "\n\nBu durum genelde sistem saatinin veya takvimin geriye alınmasından kaynaklanır; lisans ve güvenlik kuralları gereği uygulama açılamıyor."
                                + "\n\nWindows’ta tarih ve saat ayarlarını doğru şekilde güncelleyin (mümkünse otomatik saat açık olsun), gerekirse bilgisayarı yeniden başlatın."
                                + "\n\nKayıtlı son yerel gün: " + last.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
                            return false;
                        }

                        // The anchor only ever moves forward. On the same day nothing is written
                        // and the commit below just closes the transaction.
                        if (today > last) {
                            using var cmd = conn.CreateCommand();
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE app_calendar_anchor SET last_local_date = @d WHERE id = 1";
                            cmd.AddWithValue("@d", today.ToString(DateFormat, CultureInfo.InvariantCulture));
                            cmd.ExecuteNonQuery();
                        }

                        tx.Commit();
                        return true;
                    }
                }
            }
            catch (Exception ex) {
                // A database failure also returns false, so the caller cannot tell a failed check
                // from a detected rollback except through the message text.
                userMessage = "Tarih doğrulaması veritabanı üzerinden yapılamadı: " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>Satış/iade oturumu kaydı (activity_logs üzerinden).</summary>
    public sealed record CariIslemDto(string EntityType, SatisSepetDto Sepet);

    /// <summary>
    /// Collects quotes and sale/refund baskets that belong to one cari, from either local storage
    /// or the remote API.
    /// </summary>
    public static class CariDetayHelper {
        /// <summary>
        /// Turns optional bounds into whole days. With neither bound set there is no filter. With
        /// only an end, the start equals the end, so a single day is covered. With only a start,
        /// the end is today. Reversed bounds are swapped.
        /// </summary>
        private static (DateTime? Start, DateTime? End) NormalizeAralik(DateTime? baslangic, DateTime? bitis) {
            if (!baslangic.HasValue && !bitis.HasValue)
                return (null, null);
            DateTime e = bitis.HasValue ? bitis.Value.Date : DateTime.Today;
            DateTime b = baslangic.HasValue ? baslangic.Value.Date : e;
            if (b > e)
                (b, e) = (e, b);

            return (b, e);
        }

        public static List<(TeklifInfo Info, TeklifOzetBilgi Ozet)> GetTekliflerForCariLocal(long cariId, string? cariKodu, string? unvan) {
            // With no id, code or name to match on, the result is empty instead of every quote.
            if (cariId <= 0 && string.IsNullOrWhiteSpace(cariKodu) && string.IsNullOrWhiteSpace(unvan))
                return new();

            var ck = (cariKodu ?? "").Trim();
            var uv = (unvan ?? "").Trim();

            // All quotes are loaded with no filters and matched in memory, so the cost grows with
            // the total number of quotes, not with this cari's share.
            var liste = TeklifHelper.GetAllWithTotals(null, null, null);
            return liste.Where(x => TeklifCariEslesiyor(x.Item1, cariId, ck, uv)).ToList();
        }

        public static async Task<List<(TeklifInfo Info, TeklifOzetBilgi Ozet)>> GetTekliflerForCariRemoteAsync(long cariId, string? cariKodu, string? unvan) {
            // Follows the same rules as the local version, but a failed API call gives an empty
            // list, so failure looks the same as having no quotes.
            if (cariId <= 0 && string.IsNullOrWhiteSpace(cariKodu) && string.IsNullOrWhiteSpace(unvan))
                return new List<(TeklifInfo Info, TeklifOzetBilgi Ozet)>();

            var ck = (cariKodu ?? "").Trim();
            var uv = (unvan ?? "").Trim();

            var (ok, liste) = await RemoteApiService.GetQuotesAsync(null, null, null);
            if (!ok || liste == null)
                return new List<(TeklifInfo Info, TeklifOzetBilgi Ozet)>();

            return liste.Where(x => TeklifCariEslesiyor(x.Item1, cariId, ck, uv)).ToList();
        }

        /// <summary>
        /// Tries the checks in order and stops at the first hit: id equality, code equality, code
        /// contained in the display name, then name equality or containment in either direction.
        /// Code and name must already be trimmed, as both callers do. For example, unvan "ABC"
        /// matches MusteriAdi "ABC Ltd" through containment even when the ids differ.
        /// </summary>
        public static bool TeklifCariEslesiyor(TeklifInfo info, long cariId, string cariKodu, string unvan) {
            if (cariId > 0 && info.CariId == cariId)
                return true;
            if (!string.IsNullOrWhiteSpace(cariKodu) && !string.IsNullOrWhiteSpace(info.CariKodu) &&
                string.Equals(info.CariKodu.Trim(), cariKodu, StringComparison.OrdinalIgnoreCase))
                return true;
            // This match is looser than the code equality above. A short code can match any
            // display text that contains it.
            if (!string.IsNullOrWhiteSpace(cariKodu) && !string.IsNullOrWhiteSpace(info.MusteriDisplay) &&
                info.MusteriDisplay.Contains(cariKodu, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(unvan) &&
                string.Equals((info.MusteriAdi ?? "").Trim(), unvan, StringComparison.OrdinalIgnoreCase))
                return true;

            var mn = (info.MusteriAdi ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(unvan) && !string.IsNullOrWhiteSpace(mn)) {
                if (mn.Contains(unvan, StringComparison.OrdinalIgnoreCase) ||
                    unvan.Contains(mn, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads sale and refund creation logs newest first and keeps the baskets whose cari_id
        /// equals cariId. The cari filter runs after LIMIT, so only the newest take entries are
        /// scanned. A cari with older activity can therefore get fewer results than take.
        /// </summary>
        public static List<CariIslemDto> GetIslemlerForCariLocal(
            long cariId,
            DateTime? baslangic = null,
            DateTime? bitis = null,
            int take = 1500) {
            // Ids of zero or below never match a stored cari, so the database is not opened for
            // them.
            if (cariId <= 0)
                return new();

            var (aralikBaslangic, aralikBitis) = NormalizeAralik(baslangic, bitis);
            var list = new List<CariIslemDto>();
            try {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();

                var wheres = new List<string> {
                    "action_type = 'CREATE'",
                    "entity_type IN ('SALE', 'REFUND')",
                };
                if (aralikBaslangic.HasValue) {
                    wheres.Add("created_at >= @s");
                    cmd.AddWithValue("@s", aralikBaslangic.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
                if (aralikBitis.HasValue) {
                    // Makes the end bound inclusive of the whole end day. The time becomes
                    // 23:59:59.9999999, and formatting to seconds writes it as 23:59:59.
                    var e = aralikBitis.Value.Date.AddDays(1).AddTicks(-1);
                    wheres.Add("created_at <= @e");
                    cmd.AddWithValue("@e", e.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }

                // The limit is forced to at least 1, so a take of zero or below still returns at
                // most one row.
                cmd.AddWithValue("@take", Math.Max(1, take));
                // Only fixed clause strings are joined into the SQL; the date values and the limit
                // go in as parameters.
                cmd.CommandText = @"SELECT id, entity_type, username, created_at, new_values
FROM activity_logs
WHERE " + string.Join(" AND ", wheres) + @"
ORDER BY created_at DESC
LIMIT @take";

                using var r = cmd.ExecuteReader();
                while (r.Read()) {
                    int id = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                    var entityType = r.IsDBNull(1) ? "" : r.GetString(1);
                    var username = r.IsDBNull(2) ? "—" : r.GetString(2);
                    // A created_at text that does not parse throws here, which lands in the catch
                    // below.
                    var created = r.IsDBNull(3) ? DateTime.MinValue : DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture);
                    if (r.IsDBNull(4))
                        continue;
                    var json = r.GetString(4);
                    // Entries whose JSON does not parse are skipped, not reported.
                    var sepet = TryParseSepet(id, created, username, json);
                    if (sepet == null)
                        continue;
                    if (sepet.CariId != cariId)
                        continue;
                    // An empty entity_type is shown as SALE, even though the query already selects
                    // only SALE and REFUND.
                    var et = string.IsNullOrWhiteSpace(entityType) ? "SALE" : entityType.Trim();
                    list.Add(new CariIslemDto(et, sepet));
                }
            }
            catch {
                return list;
            }

            return list;
        }

        /// <summary>
        /// Pages through every CREATE log and filters by entity type and cari in memory. It stops
        /// on a failed or empty page, on reaching maxItems, or when skip reaches the reported
        /// total. For example, with pageSize 250 and total 600, it reads pages at skip 0, 250 and
        /// 500, then stops because skip is 600.
        /// </summary>
        public static async Task<List<CariIslemDto>> GetIslemlerForCariRemoteAsync(long cariId, int pageSize = 250, int maxItems = 3000) {
            if (cariId <= 0)
                return new();

            var list = new List<CariIslemDto>();
            int skip = 0;
            // Pages are at least 50 entries, whatever pageSize asks for.
            int take = Math.Max(50, pageSize);
            while (list.Count < maxItems) {
                var (ok, rows, total) = await RemoteApiService.GetLogsAsync(
                    userId: null,
                    actionType: "CREATE",
                    entityType: null,
                    startDate: null,
                    endDate: null,
                    search: null,
                    skip: skip,
                    take: take);
                if (!ok || rows == null || rows.Count == 0)
                    break;

                foreach (var log in rows) {
                    var et = (log.EntityType ?? "").Trim();
                    if (!string.Equals(et, "SALE", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(et, "REFUND", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (string.IsNullOrWhiteSpace(log.NewValues))
                        continue;

                    var sepet = TryParseSepet(log.Id, log.CreatedAt, log.Username ?? "—", log.NewValues!);
                    if (sepet == null || sepet.CariId != cariId)
                        continue;

                    list.Add(new CariIslemDto(et.ToUpperInvariant(), sepet));
                    // Stopping here ends the inner loop, and the while condition then ends paging.
                    if (list.Count >= maxItems)
                        break;
                }

                // Skip advances by the rows actually returned, so a short page does not skip
                // entries.
                skip += rows.Count;
                if (skip >= total)
                    break;
            }

            // Pages are merged as they arrive, so the final sort by basket time gives newest first
            // regardless of the API's order.
            return list.OrderByDescending(x => x.Sepet.CreatedAt).ToList();
        }

        /// <summary>
        /// Builds a basket from log JSON and fills missing values with defaults or "—". Any
        /// exception gives null, for example malformed JSON, a cari_id too large for a long, or a
        /// satir_sayisi that is not an integer. The JsonDocument is disposed in every case.
        /// </summary>
        private static SatisSepetDto? TryParseSepet(int logId, DateTime createdAt, string username, string json) {
            JsonDocument? doc = null;
            try {
                doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // ReadDouble returns 0 for a missing or non-numeric field, so 0 also means absent
                // in the fallbacks below.
                double indirimliGenel = ReadDouble(root, "indirimli_toplam");
                double araToplam = ReadDouble(root, "ara_toplam");
                double kdv = ReadDouble(root, "kdv_tutari");
                double genel = ReadDouble(root, "genel_toplam");
                double indirimTutari = ReadDouble(root, "indirim_miktari");

                // Derives missing totals. For example, ara_toplam 100, kdv_tutari 20 and no
                // genel_toplam give a genel of 120. With indirim_miktari 15 and no
                // indirimli_toplam, the discounted total is max(0, 120 − 15) = 105.
                if (genel <= 0 && araToplam > 0)
                    genel = araToplam + kdv;
                if (indirimliGenel <= 0 && genel > 0)
                    indirimliGenel = Math.Max(0, genel - indirimTutari);

                string odeme = "";
                if (root.TryGetProperty("odeme_turu", out var odemeEl) && odemeEl.ValueKind == JsonValueKind.String)
                    odeme = (odemeEl.GetString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(odeme))
                    odeme = "—";

                // Stays null unless kdv_dahil is a JSON boolean, so null means unknown rather than
                // false.
                bool? kdvDahil = null;
                if (root.TryGetProperty("kdv_dahil", out var kdvDahilEl)) {
                    if (kdvDahilEl.ValueKind == JsonValueKind.True)
                        kdvDahil = true;
                    else if (kdvDahilEl.ValueKind == JsonValueKind.False)
                        kdvDahil = false;
                }

                long? cId = null;
                // cari_id may come as a number or as numeric text. Any other form leaves it null,
                // and such a basket never matches a requested cari.
                if (root.TryGetProperty("cari_id", out var cidEl)) {
                    if (cidEl.ValueKind == JsonValueKind.Number)
                        cId = cidEl.GetInt64();
                    else if (cidEl.ValueKind == JsonValueKind.String && long.TryParse(cidEl.GetString(), out var cl))
                        cId = cl;
                }

                var musteri = root.TryGetProperty("musteri_adi", out var cAdEl) && cAdEl.ValueKind == JsonValueKind.String
                    ? (cAdEl.GetString() ?? "").Trim()
                    : "";
                if (string.IsNullOrWhiteSpace(musteri))
                    musteri = "—";

                var lines = new List<SatisSepetLineDto>();
                int satirDeclared = 0;
                if (root.TryGetProperty("satirlar", out var satirEl) && satirEl.ValueKind == JsonValueKind.Array) {
                    foreach (var el in satirEl.EnumerateArray()) {
                        // Lines without a numeric product_id are dropped and are not counted in
                        // satirDeclared.
                        if (!el.TryGetProperty("product_id", out var pidEl) || pidEl.ValueKind != JsonValueKind.Number)
                            continue;
                        var productId = pidEl.GetInt64();
                        var barkod = el.TryGetProperty("barkod", out var bEl) && bEl.ValueKind == JsonValueKind.String
                            ? (bEl.GetString() ?? "") : "";
                        if (string.IsNullOrWhiteSpace(barkod))
                            barkod = "—";
                        var ad = el.TryGetProperty("urun_adi", out var nEl) && nEl.ValueKind == JsonValueKind.String
                            ? (nEl.GetString() ?? "") : "";
                        if (string.IsNullOrWhiteSpace(ad))
                            ad = $"Ürün #{productId}";
                        var miktar = el.TryGetProperty("miktar", out var mEl) && mEl.ValueKind == JsonValueKind.Number ? mEl.GetDouble() : 0;
                        var satir = el.TryGetProperty("satir_toplam", out var stEl) && stEl.ValueKind == JsonValueKind.Number ? stEl.GetDouble() : 0;
                        double? fiyat = el.TryGetProperty("birim_fiyat", out var pEl) && pEl.ValueKind == JsonValueKind.Number ? pEl.GetDouble() : null;
                        double? ind = el.TryGetProperty("indirim_yuzde", out var iEl) && iEl.ValueKind == JsonValueKind.Number ? iEl.GetDouble() : null;
                        double? kdvO = el.TryGetProperty("kdv_orani", out var koEl) && koEl.ValueKind == JsonValueKind.Number ? koEl.GetDouble() : null;
                        string? img = null;
                        if (el.TryGetProperty("image_path", out var imgEl) && imgEl.ValueKind == JsonValueKind.String)
                            img = imgEl.GetString()?.Trim();
                        // Satırdaki seri numaraları (en fazla 4) — log üzerinden
                        string? serial = null;
                        // At most four non-empty serials are shown. The ellipsis is added when the
                        // array is longer than what was kept. Non-string and empty elements count
                        // toward that length, so three valid serials plus one empty string still
                        // get "…".
                        if (el.TryGetProperty("seri_numaralari", out var serEl) && serEl.ValueKind == JsonValueKind.Array) {
                            var serListesi = serEl.EnumerateArray()
                                .Where(x => x.ValueKind == JsonValueKind.String)
                                .Select(x => x.GetString()?.Trim())
                                .Where(s => !string.IsNullOrEmpty(s))
                                .Take(4)
                                .ToList();
                            if (serListesi.Count > 0) {
                                serial = string.Join(", ", serListesi);
                                if (serEl.GetArrayLength() > serListesi.Count)
                                    serial += "…";
                            }
                        }
                        lines.Add(new SatisSepetLineDto(
                            productId, barkod.Trim(), ad.Trim(), miktar, satir, fiyat, ind, kdvO, img, serial));
                        satirDeclared++;
                    }
                }
                // satir_sayisi is used only when no line was kept, so ToplamUrunAdedi can exceed the
                // number of lines in Satirlar.
                if (satirDeclared == 0 && root.TryGetProperty("satir_sayisi", out var sc) && sc.ValueKind == JsonValueKind.Number)
                    satirDeclared = sc.GetInt32();

                // All money fields are rounded to two decimals only here, after the fallback
                // totals have been computed from unrounded values.
                return new SatisSepetDto(
                    LogId: logId,
                    CreatedAt: createdAt,
                    Username: string.IsNullOrWhiteSpace(username) ? "—" : username.Trim(),
                    CariId: cId,
                    MusteriAdi: musteri,
                    OdemeTuru: odeme,
                    KdvDahil: kdvDahil,
                    AraToplam: Math.Round(araToplam, 2),
                    KdvTutari: Math.Round(kdv, 2),
                    GenelToplam: Math.Round(genel, 2),
                    IndirimMiktari: Math.Round(indirimTutari, 2),
                    IndirimliToplam: Math.Round(indirimliGenel, 2),
                    ToplamUrunAdedi: satirDeclared,
                    Satirlar: lines);
            }
            catch {
                return null;
            }
            finally {
                doc?.Dispose();
            }
        }

        /// <summary>
        /// Returns 0 when the field is missing or not a JSON number, such as numeric text or null.
        /// </summary>
        private static double ReadDouble(JsonElement root, string name) {
            if (!root.TryGetProperty(name, out var el))
                return 0;
            if (el.ValueKind != JsonValueKind.Number)
                return 0;
            return el.GetDouble();
        }
    }
}
