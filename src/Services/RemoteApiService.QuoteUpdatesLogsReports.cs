/*
 * Wraps several server endpoints for quotes, activity logs and reports as static async methods
 * that return result tuples or null instead of throwing. Each method first checks BaseUrl and
 * builds a URL. Write methods also build a JSON body with snake_case keys. The request goes
 * through the shared helpers GetWithRetryAsync, PutWithRetryAsync or PatchWithRetryAsync, and the
 * reply is read with System.Text.Json. Missing or mistyped JSON fields fall back to defaults such
 * as 0, an empty string, "—" or null. Exceptions inside each method are caught and turned into a
 * failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ElroVio.Data;

namespace ElroVio.Services;

public static partial class RemoteApiService
{
    /// <summary>Teklifi sunucuda günceller (cari, müşteri adı, genel indirim, KDV dahil, satırlar).</summary>
    public static async Task<(bool ok, string? error)> UpdateQuoteAsync(long id, long? cariId, string musteriAdi, double genelIndirimTutar, double genelIndirimYuzde, bool kdvDahil, List<(long productId, double miktar, double birimFiyat, double indirimYuzde)> lines)
    {
        // The checks run in this order, so with no BaseUrl the caller gets the connection message
        // even when the name or id is also invalid. A null, empty or whitespace-only name is
        // rejected before any request is built.
        if (string.IsNullOrEmpty(BaseUrl)) return (false, "Bağlantı yok");
        if (string.IsNullOrWhiteSpace(musteriAdi)) return (false, "Müşteri adı girin");
        if (id <= 0) return (false, "Geçersiz teklif ID");
        try
        {
            // The anonymous object's property names become the JSON keys exactly as written, so
            // renaming one changes what the server receives. The customer name is trimmed, cari_id
            // serializes as null when no cari is given, and each line tuple becomes one object in
            // the lines array, in list order.
            var body = new
            {
                cari_id = cariId,
                musteri_adi = musteriAdi.Trim(),
                genel_indirim_tutar = genelIndirimTutar,
                genel_indirim_yuzde = genelIndirimYuzde,
                kdv_dahil = kdvDahil,
                lines = lines.Select(l => new { product_id = l.productId, miktar = l.miktar, birim_fiyat = l.birimFiyat, indirim_yuzde = l.indirimYuzde }).ToList()
            };
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            // The id is appended to the path, e.g. id 42 gives BaseUrl + "/api/quotes/42". A null
            // response and any non-success status both return the same generic server error,
            // without the body being read.
            var response = await PutWithRetryAsync(BaseUrl + "/api/quotes/" + id, content);
            if (response == null || !response.IsSuccessStatusCode)
                return (false, "Sunucu hatası");
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Success requires an explicit ok: true in the reply, and a missing ok falls through
            // to the error branch. An ok that is not a JSON boolean makes GetBoolean throw, which
            // the catch below reports as the exception message.
            if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
                return (true, null);
            // If error is present but JSON null, GetString returns null, so the caller can receive
            // (false, null).
            var err = doc.RootElement.TryGetProperty("error", out var errEl) ? errEl.GetString() : "Bilinmeyen hata";
            return (false, err);
        }
        catch (Exception ex)
        {
            // Serialization, network and JSON parse failures all end here, with the exception's
            // message text as the error.
            return (false, ex.Message);
        }
    }

    /// <summary>Teklif durumunu günceller. Sunucu bir satış kaydı oluşturursa kaydın ID'sini döndürür.</summary>
    public static async Task<(bool ok, string? error, int? saleLogId)> UpdateQuoteDurumAsync(long id, string durum, int? tamamlanmaOdemeTuru = null)
    {
        // A missing BaseUrl and a non-positive id both return the same connection message.
        if (string.IsNullOrEmpty(BaseUrl) || id <= 0) return (false, "Bağlantı yok", null);
        // A null durum becomes an empty string, so null, empty and whitespace-only values all hit
        // the "Durum girin" check.
        var durumTrim = (durum ?? "").Trim();
        if (string.IsNullOrEmpty(durumTrim)) return (false, "Durum girin", null);
        try
        {
            // tamamlanma_odeme_turu is sent as JSON null when the optional argument is omitted.
            var body = new
            {
                durum = durumTrim,
                tamamlanma_odeme_turu = tamamlanmaOdemeTuru
            };
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            // The status code is not checked here, unlike in UpdateQuoteAsync: the body is parsed
            // for any non-null response. An error JSON returned with a failing status therefore
            // still reaches the caller as its error text, while a non-JSON body throws and is
            // caught below.
            var response = await PatchWithRetryAsync(BaseUrl + "/api/quotes/" + id + "/durum", content);
            if (response == null)
                return (false, "Bağlantı hatası", null);
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
            {
                int? logId = null;
                // The sale log id is read only when ok is true and the field is a JSON number. A
                // missing or null field leaves it null, and a number that does not fit an Int32
                // makes GetInt32 throw into the catch.
                if (doc.RootElement.TryGetProperty("sale_log_id", out var logEl) && logEl.ValueKind == JsonValueKind.Number)
                    logId = logEl.GetInt32();
                return (true, null, logId);
            }
            var err = doc.RootElement.TryGetProperty("error", out var errEl) ? errEl.GetString() : "Bilinmeyen hata";
            return (false, err, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, null);
        }
    }

    /// <summary>Log listesi: sunucudan filtreye göre sayfalı çeker. Total tüm filtreye uyan kayıt sayısı.</summary>
    public static async Task<(bool ok, List<ActivityLogInfo>? logs, int total)> GetLogsAsync(int? userId = null, string? actionType = null, string? entityType = null, DateTime? startDate = null, DateTime? endDate = null, string? search = null, int skip = 0, int take = 100)
    {
        if (string.IsNullOrEmpty(BaseUrl))
            return (false, null, 0);
        try
        {
            // Query pairs are added only for filters that are set, while skip and take are always
            // sent. A userId of 0 or less counts as no filter. Example: userId 5 and search "a b"
            // with other defaults give /api/logs?userId=5&search=a%20b&skip=0&take=100.
            var query = new List<string>();
            if (userId.HasValue && userId.Value > 0)
                query.Add($"userId={userId.Value}");
            if (!string.IsNullOrEmpty(actionType))
                query.Add("actionType=" + Uri.EscapeDataString(actionType));
            if (!string.IsNullOrEmpty(entityType))
                query.Add("entityType=" + Uri.EscapeDataString(entityType));
            if (startDate.HasValue)
                query.Add($"startDate={startDate:yyyy-MM-dd}");
            if (endDate.HasValue)
                query.Add($"endDate={endDate:yyyy-MM-dd}");
            if (!string.IsNullOrEmpty(search))
                query.Add("search=" + Uri.EscapeDataString(search));
            query.Add($"skip={skip}");
            query.Add($"take={take}");
            string url = BaseUrl + "/api/logs?" + string.Join("&", query);
            var response = await GetWithRetryAsync(url);
            if (response == null || !response.IsSuccessStatusCode)
                return (false, null, 0);
            var json = await response.Content.ReadAsStringAsync();
            // Property names are matched without regard to case when the logs array is bound to
            // JsonLog.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var root = JsonDocument.Parse(json).RootElement;
            // total falls back to 0 when it is missing or not a number, so a page that holds logs
            // can still report a total of 0.
            var total = root.TryGetProperty("total", out var totalEl) && totalEl.ValueKind == JsonValueKind.Number ? totalEl.GetInt32() : 0;
            // A reply without a logs property still counts as success and returns an empty list.
            if (!root.TryGetProperty("logs", out var logsEl))
                return (true, new List<ActivityLogInfo>(), total);
            var list = JsonSerializer.Deserialize<List<JsonLog>>(logsEl, options);
            if (list == null) return (true, new List<ActivityLogInfo>(), total);
            // Maps each JsonLog to ActivityLogInfo, replacing null Username, ActionType,
            // EntityType and Description with empty strings, while the other text fields may stay
            // null. CreatedAt is parsed with the current culture and becomes DateTime.MinValue
            // when it cannot be parsed.
            var logs = list.Select(l => new ActivityLogInfo
            {
                Id = l.Id,
                UserId = l.UserId,
                Username = l.Username ?? "",
                ActionType = l.ActionType ?? "",
                EntityType = l.EntityType ?? "",
                EntityId = l.EntityId,
                EntityName = l.EntityName,
                Description = l.Description ?? "",
                OldValues = l.OldValues,
                NewValues = l.NewValues,
                ChangesSummary = l.ChangesSummary,
                IpAddress = l.IpAddress,
                UserAgent = l.UserAgent,
                CreatedAt = DateTime.TryParse(l.CreatedAt, out var dt) ? dt : DateTime.MinValue
            }).ToList();
            return (true, logs, total);
        }
        catch { return (false, null, 0); }
    }

    /// <summary>
    /// Fetches one log by id and maps it the same way as GetLogsAsync, so a change to that mapping
    /// needs to be made in both places. The log object is expected at the root of the reply, not
    /// under a logs property. A missing BaseUrl, null response, non-success status, unparseable
    /// JSON or a JSON null body all return null.
    /// </summary>
    public static async Task<ActivityLogInfo?> GetLogByIdAsync(int logId)
    {
        if (string.IsNullOrEmpty(BaseUrl))
            return null;
        try
        {
            var response = await GetWithRetryAsync(BaseUrl + "/api/logs/" + logId);
            if (response == null || !response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var l = JsonSerializer.Deserialize<JsonLog>(json, options);
            if (l == null) return null;
            return new ActivityLogInfo
            {
                Id = l.Id,
                UserId = l.UserId,
                Username = l.Username ?? "",
                ActionType = l.ActionType ?? "",
                EntityType = l.EntityType ?? "",
                EntityId = l.EntityId,
                EntityName = l.EntityName,
                Description = l.Description ?? "",
                OldValues = l.OldValues,
                NewValues = l.NewValues,
                ChangesSummary = l.ChangesSummary,
                IpAddress = l.IpAddress,
                UserAgent = l.UserAgent,
                CreatedAt = DateTime.TryParse(l.CreatedAt, out var dt) ? dt : DateTime.MinValue
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Requests the summary report for an optional date range, adding each bound only when given,
    /// so with neither bound the URL has no query string. A null response, a 403 and any other
    /// non-success status all return (false, null).
    /// </summary>
    public static async Task<(bool ok, GenelRaporOzet? result)> GetGenelRaporAsync(DateTime? baslangic, DateTime? bitis)
    {
        if (string.IsNullOrEmpty(BaseUrl))
            return (false, null);
        try
        {
            var query = new List<string>();
            if (baslangic != null)
                query.Add("start=" + Uri.EscapeDataString(baslangic.Value.ToString("yyyy-MM-dd")));
            if (bitis != null)
                query.Add("end=" + Uri.EscapeDataString(bitis.Value.ToString("yyyy-MM-dd")));
            var url = BaseUrl + "/api/reports/summary" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            var response = await GetWithRetryAsync(url);
            if (response == null) return (false, null);
            if (response.StatusCode == HttpStatusCode.Forbidden) return (false, null);
            if (!response.IsSuccessStatusCode) return (false, null);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Reads a decimal field that may arrive either as a JSON number or as a numeric
            // string. Strings are trimmed, commas are replaced by dots, and the result is parsed
            // with the invariant culture, e.g. "12,5" becomes 12.5. A field that is missing,
            // unparseable or of another JSON kind yields 0.
            double GetDec(string name)
            {
                if (root.TryGetProperty(name, out var p))
                {
                    if (p.ValueKind == System.Text.Json.JsonValueKind.Number) return p.GetDouble();
                    if (p.ValueKind == System.Text.Json.JsonValueKind.String) { var s = p.GetString(); return double.TryParse(s?.Trim()?.Replace(",", ".") ?? "0", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; }
                }
                return 0;
            }
            // Only JSON numbers count, so a numeric string yields 0. A number that is not a whole
            // Int32 makes GetInt32 throw, and the outer catch turns that into (false, null).
            int GetInt(string name)
            {
                if (root.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return p.GetInt32();
                return 0;
            }
            // Used for the two previous-period change fields, so an absent or non-numeric value
            // stays null instead of becoming 0.
            double? GetDoubleOrNull(string name)
            {
                if (root.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return p.GetDouble();
                return null;
            }
            // The arguments are positional, so their order must match the parameter order of the
            // GenelRaporOzet constructor.
            var ozet = new GenelRaporOzet(
                GetDec("toplam_teklif_tutar"),
                GetDec("toplam_satis_tutar"),
                GetDec("toplam_alacak"),
                GetDec("toplam_borc"),
                GetDec("stok_degeri_satis"),
                GetInt("cari_sayisi"),
                GetInt("kritik_stok"),
                GetInt("satis_adet"),
                GetInt("teklif_adet"),
                GetDec("teklif_donusum_yuzde"),
                GetDoubleOrNull("teklif_onceki_yuzde_degisim"),
                GetDoubleOrNull("satis_onceki_yuzde_degisim"));
            return (true, ozet);
        }
        catch { return (false, null); }
    }

    /// <summary>
    /// Requests the sales-leaders report with the same optional start/end query as the summary, and
    /// builds three lists from the kullanicilar, urunler and cariler arrays. A missing key, or one
    /// that is not an array, leaves its list empty rather than failing the call.
    /// </summary>
    public static async Task<(bool ok, SatisRaporSolPanelDto? result)> GetSatisRaporSolPanelAsync(DateTime? baslangic, DateTime? bitis)
    {
        if (string.IsNullOrEmpty(BaseUrl))
            return (false, null);
        try
        {
            var query = new List<string>();
            if (baslangic != null)
                query.Add("start=" + Uri.EscapeDataString(baslangic.Value.ToString("yyyy-MM-dd")));
            if (bitis != null)
                query.Add("end=" + Uri.EscapeDataString(bitis.Value.ToString("yyyy-MM-dd")));
            var url = BaseUrl + "/api/reports/sales-leaders" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            var response = await GetWithRetryAsync(url);
            if (response == null) return (false, null);
            if (response.StatusCode == HttpStatusCode.Forbidden) return (false, null);
            if (!response.IsSuccessStatusCode) return (false, null);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            var kullanicilar = new List<SatisRaporKullaniciDto>();
            // Numbers default to 0 and names default to "—" when they are absent or JSON null. A
            // name of another JSON kind makes GetString throw, which fails the whole call through
            // the catch.
            if (root.TryGetProperty("kullanicilar", out var uEl) && uEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in uEl.EnumerateArray())
                    kullanicilar.Add(new SatisRaporKullaniciDto(
                        el.TryGetProperty("sira", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0,
                        el.TryGetProperty("kullanici_adi", out var k) ? (k.GetString() ?? "—") : "—",
                        el.TryGetProperty("satis_adedi", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Number ? a.GetInt32() : 0,
                        el.TryGetProperty("toplam_tutar", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetDouble() : 0));
            var urunler = new List<SatisRaporUrunDto>();
            if (root.TryGetProperty("urunler", out var prEl) && prEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in prEl.EnumerateArray())
                {
                    // A missing or non-numeric product_id becomes 0, while aciklama and image_path
                    // stay null unless they are JSON strings.
                    long pid = el.TryGetProperty("product_id", out var pidEl) && pidEl.ValueKind == System.Text.Json.JsonValueKind.Number ? pidEl.GetInt64() : 0;
                    urunler.Add(new SatisRaporUrunDto(
                        el.TryGetProperty("sira", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0,
                        pid,
                        el.TryGetProperty("barkod", out var b) ? (b.GetString() ?? "—") : "—",
                        el.TryGetProperty("urun_adi", out var u) ? (u.GetString() ?? "—") : "—",
                        el.TryGetProperty("aciklama", out var acEl) && acEl.ValueKind == System.Text.Json.JsonValueKind.String ? acEl.GetString() : null,
                        el.TryGetProperty("satilan_miktar", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetDouble() : 0,
                        el.TryGetProperty("ciro", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Number ? c.GetDouble() : 0,
                        el.TryGetProperty("stok_miktar", out var stokEl) && stokEl.ValueKind == System.Text.Json.JsonValueKind.Number ? stokEl.GetDouble() : 0,
                        el.TryGetProperty("image_path", out var imgEl) && imgEl.ValueKind == System.Text.Json.JsonValueKind.String ? imgEl.GetString() : null));
                }
            var cariler = new List<SatisRaporCariDto>();
            if (root.TryGetProperty("cariler", out var caEl) && caEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in caEl.EnumerateArray())
                {
                    // cari_id stays null, not 0, when it is absent or not a number.
                    long? cid = null;
                    if (el.TryGetProperty("cari_id", out var cidEl) && cidEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        cid = cidEl.GetInt64();
                    cariler.Add(new SatisRaporCariDto(
                        el.TryGetProperty("sira", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0,
                        cid,
                        el.TryGetProperty("unvan", out var u) ? (u.GetString() ?? "—") : "—",
                        el.TryGetProperty("satis_adedi", out var adet) && adet.ValueKind == System.Text.Json.JsonValueKind.Number ? adet.GetInt32() : 0,
                        el.TryGetProperty("toplam_tutar", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetDouble() : 0));
                }
            // Each list keeps the order of its array in the reply, since no sorting is applied to
            // the sira values.
            var result = new SatisRaporSolPanelDto(kullanicilar, urunler, cariler);
            return (true, result);
        }
        catch { return (false, null); }
    }
}
