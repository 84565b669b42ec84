/*
 * Fetches and maps data from a remote HTTP API rooted at the static BaseUrl: lookup lists
 * (categories, units, tax rates), current-account (cari) records with full and paged listing, a
 * per-account net receivable, add/update/delete, and dashboard notifications, plus a parser that
 * turns one sales-basket JSON element into a DTO. Each request method first checks BaseUrl, then
 * calls GetWithRetryAsync, PostWithRetryAsync, PutWithRetryAsync or DeleteWithRetryAsync with a
 * retry count of 2. A null or non-success response counts as failure. On success the body is
 * parsed with JsonDocument and each property is read with a default when it is absent. Exceptions
 * are caught and turned into a failure tuple or false, so callers test Success or the returned
 * bool instead of catching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElroVio.Data;
using ElroVio.ViewModels;

namespace ElroVio.Services
{
    public static partial class RemoteApiService
    {
        /* ====================================== DASHBOARD SATIŞ SEPETİ API ====================================== */
        private static SatisSepetDto ParseSatisSepetJsonElement(JsonElement el)
        {
            // A missing or non-positive log_id rejects the whole element with null, so callers
            // must handle a null result; GetInt64 only runs when the property exists.
            long logId = el.TryGetProperty("log_id", out var lg) ? lg.GetInt64() : 0;
            if (logId <= 0)
                return null;

            // Only a JSON string is parsed, with invariant culture and AssumeLocal, so a value
            // without an offset is read as local time; a missing, non-string or unparseable value
            // falls back to DateTime.Now, the moment of parsing rather than the sale.
            DateTime createdAt = el.TryGetProperty("created_at", out var cat) && cat.ValueKind == JsonValueKind.String
                ? (DateTime.TryParse(cat.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var dtc) ? dtc : DateTime.Now)
                : DateTime.Now;
            string username = el.TryGetProperty("username", out var un) ? un.GetString() ?? "" : "";

            // Unlike log_id, a missing, null or non-numeric cari_id yields null rather than 0, so
            // a basket with no account can be told apart.
            long? cariId = el.TryGetProperty("cari_id", out var caR) && caR.ValueKind == JsonValueKind.Number
                ? caR.GetInt64()
                : null;
            string cariAdi = el.TryGetProperty("musteri_adi", out var ma) ? ma.GetString() ?? "" : "";
            string odeme = el.TryGetProperty("odeme_turu", out var odE) ? odE.GetString() ?? "" : "";
            // Three-state read: JSON true gives true, JSON false gives false, and anything else
            // (missing, null, string, number) gives null, meaning the VAT mode is unknown.
            bool? kdvDahil = el.TryGetProperty("kdv_dahil", out var kd)
                ? (kd.ValueKind == JsonValueKind.True ? (bool?)true : (kd.ValueKind == JsonValueKind.False ? false : null))
                : null;

            int toplamAdet = el.TryGetProperty("toplam_urun_adedi", out var tad) && tad.ValueKind == JsonValueKind.Number ? tad.GetInt32() : 0;
            var lines = new List<SatisSepetLineDto>();
            // When satirlar is absent or not an array, the basket is still returned with an empty
            // line list.
            if (el.TryGetProperty("satirlar", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var ln in arr.EnumerateArray())
                {
                    // The local function captures the current line element ln. For a missing or
                    // non-numeric key it returns null, so unit price, discount percent and VAT
                    // rate stay null instead of becoming 0, unlike miktar and satir_toplam below.
                    double? getNd(string key)
                    {
                        if (!ln.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.Number)
                            return null;
                        return e.GetDouble();
                    }

                    long pid = ln.TryGetProperty("product_id", out var pi) && pi.ValueKind == JsonValueKind.Number
                        ? pi.GetInt64()
                        : 0;
                    string barkod = ln.TryGetProperty("barkod", out var bk) ? (bk.GetString() ?? "") : "";
                    string ad = ln.TryGetProperty("urun_adi", out var an) ? (an.GetString() ?? "") : "";
                    double miktar = ln.TryGetProperty("miktar", out var mq) && mq.ValueKind == JsonValueKind.Number ? mq.GetDouble() : 0;
                    double satir = ln.TryGetProperty("satir_toplam", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetDouble() : 0;
                    // image_path and seri_ozeti pass GetString results straight through, so a JSON
                    // null or a missing key both give null here, while barkod and urun_adi fall
                    // back to "".
                    lines.Add(new SatisSepetLineDto(
                        pid, barkod, ad, miktar, satir,
                        getNd("birim_fiyat"),
                        getNd("indirim_yuzde"),
                        getNd("kdv_orani"),
                        ln.TryGetProperty("image_path", out var ipJ) ? ipJ.GetString() : null,
                        ln.TryGetProperty("seri_ozeti", out var serJ) ? serJ.GetString() : null
                    ));
                }
            }

            // The long log id is narrowed to int for the DTO; in an unchecked context a value
            // above 2,147,483,647 wraps to a different number.
            return new SatisSepetDto(
                (int)logId,
                createdAt,
                username,
                cariId,
                cariAdi,
                odeme,
                kdvDahil,
                getDbl("ara_toplam"),
                getDbl("kdv_tutari"),
                getDbl("genel_toplam"),
                getDbl("indirim_miktari"),
                getDbl("indirimli_toplam"),
                toplamAdet,
                lines
            );

            // Header totals default to 0 when missing or non-numeric, so a 0 total can mean either
            // a real zero or an absent field; C# allows this local function to be declared after
            // the return that uses it.
            double getDbl(string key)
            {
                if (!el.TryGetProperty(key, out var p) || p.ValueKind != JsonValueKind.Number)
                    return 0;
                return p.GetDouble();
            }
        }

        /// <summary>
        /// Expects a JSON array at the root of /api/categories; a non-array root makes
        /// EnumerateArray throw, which the catch turns into (false, null). On every failure path
        /// Items is null, so callers should check Success before using the list.
        /// </summary>
        public static async Task<(bool Success, List<CategoryInfo> Items)> GetCategoriesAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, null);
            try
            {
                var response = await GetWithRetryAsync(BaseUrl + "/api/categories", 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, null);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var list = new List<CategoryInfo>();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // id is read without a kind check; a non-numeric id throws and fails the
                    // entire list rather than just this entry.
                    long id = el.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
                    string name = el.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                    list.Add(new CategoryInfo(id, name));
                }
                return (true, list);
            }
            catch
            {
                return (false, null);
            }
        }

        /// <summary>
        /// Same request and mapping pattern as categories, but ids are read as 32-bit ints and the
        /// result uses object-initializer properties instead of a constructor.
        /// </summary>
        public static async Task<(bool Success, List<UnitInfo> Items)> GetUnitsAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, null);
            try
            {
                var response = await GetWithRetryAsync(BaseUrl + "/api/units", 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, null);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var list = new List<UnitInfo>();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    list.Add(new UnitInfo
                    {
                        Id = el.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0,
                        Name = el.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "") : "",
                        Symbol = el.TryGetProperty("symbol", out var symEl) ? (symEl.GetString() ?? "") : ""
                    });
                }
                return (true, list);
            }
            catch
            {
                return (false, null);
            }
        }

        /// <summary>
        /// rate is guarded to numeric values and defaults to 0, so a tax rate whose rate is missing
        /// looks like a 0% rate.
        /// </summary>
        public static async Task<(bool Success, List<TaxRateInfo> Items)> GetTaxRatesAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, null);
            try
            {
                var response = await GetWithRetryAsync(BaseUrl + "/api/tax-rates", 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, null);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var list = new List<TaxRateInfo>();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    long id = el.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
                    string name = el.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                    double rate = el.TryGetProperty("rate", out var rateEl) && rateEl.ValueKind == JsonValueKind.Number ? rateEl.GetDouble() : 0;
                    list.Add(new TaxRateInfo(id, name, rate));
                }
                return (true, list);
            }
            catch
            {
                return (false, null);
            }
        }

        /* ====================================== CARİLER ve KASA ve BANKA YÖNETİMİ ====================================== */
        public static async Task<(bool Success, List<TedarikciInfo> Items)> GetCarilerAsync()
        {
            // Downloads the entire cari list in one request; for large sets GetCarilerPagedAsync
            // fetches one page at a time with a server-side total.
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, null);
            try
            {
                var response = await GetWithRetryAsync(BaseUrl + "/api/cariler", 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, null);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var list = new List<TedarikciInfo>();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    long id = el.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
                    string unvan = el.TryGetProperty("unvan", out var unEl) ? (unEl.GetString() ?? "") : "";
                    // Optional text fields stay null when absent, while unvan falls back to "", so
                    // display code can rely on a non-null title only.
                    string? adres = el.TryGetProperty("adres", out var adEl) ? adEl.GetString() : null;
                    string? telefon = el.TryGetProperty("telefon", out var telEl) ? telEl.GetString() : null;
                    string? cariKodu = el.TryGetProperty("cariKodu", out var ckEl) ? ckEl.GetString() : null;
                    string? cariTipi = el.TryGetProperty("cariTipi", out var ctEl) ? ctEl.GetString() : null;
                    string? kisaAd = el.TryGetProperty("kisaAd", out var kaEl) ? kaEl.GetString() : null;
                    string? email = el.TryGetProperty("email", out var eEl) ? eEl.GetString() : null;
                    string? createdAtFormatted = el.TryGetProperty("createdAtFormatted", out var cfEl) ? cfEl.GetString() : null;
                    string? paraBirimi = el.TryGetProperty("paraBirimi", out var pbEl) ? pbEl.GetString() : null;
                    string? notlar = el.TryGetProperty("notlar", out var nEl) ? nEl.GetString() : null;
                    // Notlar is not a constructor parameter and is set through the initializer
                    // after construction.
                    list.Add(new TedarikciInfo(id, unvan, adres, telefon, cariKodu, cariTipi, kisaAd, email, createdAtFormatted, paraBirimi) { Notlar = notlar });
                }
                return (true, list);
            }
            catch
            {
                return (false, null);
            }
        }

        /// <summary>Sunucu sayfalamalı cari listesi. Arama opsiyonel. Total yoksa 0 döner.</summary>
        public static async Task<(bool Success, List<TedarikciInfo> Items, int Total)> GetCarilerPagedAsync(int skip, int take, string? arama = null)
        {
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, null, 0);
            try
            {
                // The paging inputs are normalised before the URL is built: a negative skip
                // becomes 0, and take is clamped to 1..1000, so take 0 sends take=1 and take 5000
                // sends take=1000.
                skip = Math.Max(0, skip);
                take = Math.Clamp(take, 1, 1000);
                var q = new List<string> { "skip=" + skip, "take=" + take };
                // A whitespace-only search is left out of the query. Otherwise it is trimmed and
                // percent-escaped, so " ab c " is sent as arama=ab%20c.
                if (!string.IsNullOrWhiteSpace(arama))
                    q.Add("arama=" + Uri.EscapeDataString(arama.Trim()));
                var url = BaseUrl + "/api/cariler/paged?" + string.Join("&", q);
                var response = await GetWithRetryAsync(url, 2);
                if (response == null) return (false, null, 0);
                if (!response.IsSuccessStatusCode)
                    return (false, null, 0);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // total defaults to 0 when missing or non-numeric, so callers cannot tell a
                // missing total from an empty result set.
                int total = root.TryGetProperty("total", out var tEl) && tEl.ValueKind == JsonValueKind.Number ? tEl.GetInt32() : 0;
                // A body without an items array still counts as success, with an empty list and
                // whatever total was read.
                if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
                    return (true, new List<TedarikciInfo>(), total);
                var list = new List<TedarikciInfo>();
                foreach (var el in itemsEl.EnumerateArray())
                {
                    long id = el.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
                    string unvan = el.TryGetProperty("unvan", out var unEl) ? (unEl.GetString() ?? "") : "";
                    string? adres = el.TryGetProperty("adres", out var adEl) ? adEl.GetString() : null;
                    string? telefon = el.TryGetProperty("telefon", out var telEl) ? telEl.GetString() : null;
                    string? cariKodu = el.TryGetProperty("cariKodu", out var ckEl) ? ckEl.GetString() : null;
                    string? cariTipi = el.TryGetProperty("cariTipi", out var ctEl) ? ctEl.GetString() : null;
                    string? kisaAd = el.TryGetProperty("kisaAd", out var kaEl) ? kaEl.GetString() : null;
                    string? email = el.TryGetProperty("email", out var eEl) ? eEl.GetString() : null;
                    string? createdAtFormatted = el.TryGetProperty("createdAtFormatted", out var cfEl) ? cfEl.GetString() : null;
                    string? paraBirimi = el.TryGetProperty("paraBirimi", out var pbEl) ? pbEl.GetString() : null;
                    string? notlar = el.TryGetProperty("notlar", out var nEl) ? nEl.GetString() : null;
                    list.Add(new TedarikciInfo(id, unvan, adres, telefon, cariKodu, cariTipi, kisaAd, email, createdAtFormatted, paraBirimi) { Notlar = notlar });
                }
                return (true, list, total);
            }
            catch
            {
                return (false, null, 0);
            }
        }

        public static async Task<(bool Success, double NetVadeliAlacak)> GetCariNetVadeliAlacakAsync(long cariId)
        {
            // A non-positive id returns (false, 0) without sending any request.
            if (string.IsNullOrEmpty(BaseUrl) || cariId <= 0)
                return (false, 0);
            try
            {
                var response = await GetWithRetryAsync(BaseUrl + "/api/cariler/" + cariId + "/net-vadeli-alacak", 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, 0);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A 2xx response without a numeric net_vadeli_alacak returns (true, 0), so a
                // success with 0 may mean the field was absent.
                double tutar = root.TryGetProperty("net_vadeli_alacak", out var el) && el.ValueKind == JsonValueKind.Number
                    ? el.GetDouble()
                    : 0;
                return (true, tutar);
            }
            catch
            {
                return (false, 0);
            }
        }

        /// <summary>Yeni cari ekler.</summary>
        public static async Task<(bool Success, string? Error)> AddCariAsync(string unvan, string? adres, string? telefon, string? cariTipi = null, string? kisaAd = null, string? email = null, string? notlar = null, string? paraBirimi = null)
        {
            // Failures come back as user-facing messages in the Error slot rather than as
            // exceptions.
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, "Bağlantı yok");
            if (string.IsNullOrWhiteSpace(unvan))
                return (false, "Ünvan girin");
            try
            {
                // Every optional field is trimmed and sent as a string, with null turned into "",
                // so the server always receives all eight keys and never a JSON null.
                var payload = new { unvan = unvan.Trim(), adres = adres?.Trim() ?? "", telefon = telefon?.Trim() ?? "", cariTipi = cariTipi?.Trim() ?? "", kisaAd = kisaAd?.Trim() ?? "", email = email?.Trim() ?? "", notlar = notlar?.Trim() ?? "", paraBirimi = paraBirimi?.Trim() ?? "" };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await PostWithRetryAsync(BaseUrl + "/api/cariler", content, 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, "Sunucu hatası");
                var resultJson = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(resultJson);
                // Success requires an ok property that is true in the body, not just a 2xx status.
                // If ok exists but is not a JSON boolean, GetBoolean throws and the catch returns
                // that exception's message.
                if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
                    return (true, null);
                // When error is absent the message is the fixed fallback. If error is present but
                // JSON null, GetString yields null, giving (false, null).
                var err = doc.RootElement.TryGetProperty("error", out var errEl) ? errEl.GetString() : "Bilinmeyen hata";
                return (false, err);
            }
            catch (Exception ex)
            {
                // Any exception, including a body that is not valid JSON, is reported through its
                // Message text.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Sends the same payload shape as AddCariAsync with PUT to /api/cariler/{id}, so a null
        /// argument is sent as "". A blank unvan or a non-positive id returns false before any
        /// request.
        /// </summary>
        public static async Task<bool> UpdateCariAsync(long id, string unvan, string? adres, string? telefon, string? cariTipi = null, string? kisaAd = null, string? email = null, string? notlar = null, string? paraBirimi = null)
        {
            if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrWhiteSpace(unvan) || id <= 0)
                return false;
            try
            {
                var payload = new { unvan = unvan.Trim(), adres = adres?.Trim() ?? "", telefon = telefon?.Trim() ?? "", cariTipi = cariTipi?.Trim() ?? "", kisaAd = kisaAd?.Trim() ?? "", email = email?.Trim() ?? "", notlar = notlar?.Trim() ?? "", paraBirimi = paraBirimi?.Trim() ?? "" };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await PutWithRetryAsync(BaseUrl + "/api/cariler/" + id, content, 2);
                if (response == null || !response.IsSuccessStatusCode) return false;
                var resultJson = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(resultJson);
                // A 2xx status alone is not enough: the body must carry ok: true, otherwise the
                // result is false.
                return doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            }
            catch { return false; }
        }

        public static async Task<bool> DeleteCariAsync(long id)
        {
            // A non-positive id returns false without contacting the server; the outcome again
            // depends on ok: true in the response body.
            if (string.IsNullOrEmpty(BaseUrl) || id <= 0)
                return false;
            try
            {
                var response = await DeleteWithRetryAsync(BaseUrl + "/api/cariler/" + id, 2);
                if (response == null || !response.IsSuccessStatusCode) return false;
                var resultJson = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(resultJson);
                return doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            }
            catch { return false; }
        }

        /* ====================================== DASHBOARD BİLDİRİM MERKEZİ ====================================== */
        /// <summary>Üst bildirim çanı için bildirimleri sunucudan çeker.</summary>
        public static async Task<(bool Success, List<DashboardNotificationRowItem> Items)> GetDashboardNotificationsAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, null);
            try
            {
                // The request always asks for at most 80 notifications through the fixed take
                // query value.
                var response = await GetWithRetryAsync(BaseUrl + "/api/dashboard/notifications?take=80", 2);
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, null);

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // Unlike the paged cari list, a body with no items array is treated as failure
                // here, returning (false, null).
                if (!doc.RootElement.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                    return (false, null);

                var list = new List<DashboardNotificationRowItem>();
                foreach (var element in arr.EnumerateArray())
                {
                    // TryGetDateTime accepts only ISO 8601 style strings. Any other format, a
                    // non-string value or a missing createdAt puts the notification at
                    // DateTime.Now.
                    var when = element.TryGetProperty("createdAt", out var cEl)
                        && cEl.ValueKind == JsonValueKind.String
                        && cEl.TryGetDateTime(out var dt)
                        ? dt
                        : DateTime.Now;

                    // Default accent colour, used whenever the server's accent value cannot be
                    // turned into a colour.
                    var color = System.Windows.Media.Color.FromRgb(0x3B, 0x82, 0xF6);
                    try
                    {
                        // The accent text goes through the WPF ColorConverter. An unparseable or
                        // empty value throws and is swallowed here, so one bad accent keeps the
                        // default instead of failing the whole list, and a converted result that
                        // is not a Color is ignored too.
                        var converted = System.Windows.Media.ColorConverter.ConvertFromString(GetJsonStrFlexible(element, "accent"));
                        if (converted is System.Windows.Media.Color c)
                            color = c;
                    }
                    catch { /* varsayılan */ }

                    list.Add(new DashboardNotificationRowItem(
                        GetJsonStrFlexible(element, "key"),
                        when,
                        GetJsonStrFlexible(element, "title"),
                        GetJsonStrFlexible(element, "description"),
                        GetJsonStrFlexible(element, "metaLine"),
                        GetJsonStrFlexible(element, "glyph"),
                        color,
                        true,
                        false,
                        false
                    ));
                }

                return (true, list);
            }
            catch
            {
                return (false, null);
            }
        }
    }
}
