/*
 * Wraps three calls to a remote REST API: one reads sales-cart summaries for a date range, one
 * uploads a backup zip for restore, and one reads a single quote with its lines. Each method first
 * checks BaseUrl, then sends its request through the shared GetWithRetryAsync or
 * PostWithRetryAsync helpers and parses the reply by hand with JsonDocument. Each method reports
 * success through a leading bool, and an exception inside its try block returns the failure tuple
 * instead of propagating. Missing fields get defaults such as an empty string, 0 or null. Fields
 * read without a value-kind check throw on a mismatched type, and that turns the whole call into a
 * failure. Two private helpers read numeric fields as a double or a nullable double.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElroVio.Data;

namespace ElroVio.Services;

public static partial class RemoteApiService
{
    public enum RemoteAuthCheckResult { Ok, Unauthorized, Forbidden, Unreachable }

    /// <summary>
    /// Tarih aralığında sales_carts (log batch) özetlerini getirir.
    /// </summary>
    public static async Task<(bool ok, List<SatisSepetDto>? data)> GetSalesCartsAsync(
        DateTime? baslangic,
        DateTime? bitis,
        int take = 200,
        CancellationToken cancel = default)
    {
        // With no base URL, no request is sent. The caller gets the same (false, null) it would
        // get for a network or parse failure, so the two cases look alike.
        if (string.IsNullOrEmpty(BaseUrl))
            return (false, null);

        try
        {
            // Both date filters are optional, but take is always added, so the query string is
            // never empty.
            var queryParts = new List<string>();
            if (baslangic.HasValue)
                queryParts.Add($"startDate={Uri.EscapeDataString(baslangic.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}");
            if (bitis.HasValue)
                queryParts.Add($"endDate={Uri.EscapeDataString(bitis.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}");
            // Example: take 5000 is sent as take=1000, and take 0 or a negative value is sent as
            // take=1.
            queryParts.Add($"take={Math.Clamp(take, 1, 1000)}");

            var query = string.Join("&", queryParts);
            // The helper is given 2 as its second argument. Both a null response and a non-2xx
            // status count as failure.
            var resp = await GetWithRetryAsync($"{BaseUrl}/api/reports/sales-carts?{query}", 2);
            if (resp == null || !resp.IsSuccessStatusCode)
                return (false, null);

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var list = new List<SatisSepetDto>();

            // The root must be a JSON array. An object root throws, and the catch returns failure.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // GetInt32 throws on a non-numeric log_id. Because one try block wraps the loop, a
                // single malformed cart discards the whole list instead of being skipped.
                int logId = el.TryGetProperty("log_id", out var lid) ? lid.GetInt32() : 0;
                // A created_at that is missing, not a string, or unparseable becomes DateTime.Now
                // at parse time, so that cart looks newly created. A timestamp without an offset
                // is read as local time.
                var createdAt = el.TryGetProperty("created_at", out var caEl) && caEl.ValueKind == JsonValueKind.String
                    ? (DateTime.TryParse(caEl.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsedDate) ? parsedDate : DateTime.Now)
                    : DateTime.Now;
                // A JSON null gives an empty string here, while a non-string value makes GetString
                // throw.
                string username = el.TryGetProperty("username", out var u) ? (u.GetString() ?? "") : "";
                long? cari = el.TryGetProperty("cari_id", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : (long?)null;
                string musteri = el.TryGetProperty("musteri_adi", out var m) ? (m.GetString() ?? "") : "";
                string odeme = el.TryGetProperty("odeme_turu", out var od) ? (od.GetString() ?? "") : "";
                // This has three states: true, false, or null when the field is missing or any
                // other kind, such as the string "true".
                bool? kdv = el.TryGetProperty("kdv_dahil", out var kdvEl)
                    ? (kdvEl.ValueKind == JsonValueKind.True ? true
                        : kdvEl.ValueKind == JsonValueKind.False ? false
                        : null)
                    : (bool?)null;

                // Totals that are missing or not numeric become 0 through GetDouble.
                double aratoplam = GetDouble(el, "ara_toplam");
                double kdvTutari = GetDouble(el, "kdv_tutari");
                double genelToplam = GetDouble(el, "genel_toplam");
                double indirimMiktari = GetDouble(el, "indirim_miktari");
                double indirimliToplam = GetDouble(el, "indirimli_toplam");
                // The item count is 0 when it is absent. A number outside the int range throws.
                int urunAdedi = el.TryGetProperty("toplam_urun_adedi", out var ta) && ta.ValueKind == JsonValueKind.Number
                    ? ta.GetInt32() : 0;

                var lines = new List<SatisSepetLineDto>();
                // Cart lines are optional. If satirlar is absent or not an array, the cart gets an
                // empty line list instead of causing a failure.
                if (el.TryGetProperty("satirlar", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ln in rowsEl.EnumerateArray())
                    {
                        long productId = ln.TryGetProperty("product_id", out var pid) && pid.ValueKind == JsonValueKind.Number ? pid.GetInt64() : 0L;
                        string barkod = ln.TryGetProperty("barkod", out var bkd) ? (bkd.GetString() ?? "") : "";
                        string urunAdi = ln.TryGetProperty("urun_adi", out var ua) ? (ua.GetString() ?? "") : "";
                        double miktar = ln.TryGetProperty("miktar", out var mk) && mk.ValueKind == JsonValueKind.Number ? mk.GetDouble() : 0;
                        double satirToplam = ln.TryGetProperty("satir_toplam", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetDouble() : 0;

                        // These three values stay nullable, so a missing unit price or rate
                        // remains distinct from a real 0.
                        double? birimFiyat = TryGetOptionalDouble(ln, "birim_fiyat");
                        double? indirimYuzde = TryGetOptionalDouble(ln, "indirim_yuzde");
                        double? kdvOrani = TryGetOptionalDouble(ln, "kdv_orani");

                        // A JSON null gives null here, unlike barkod and urun_adi, which fall back
                        // to an empty string.
                        string? imagePath = ln.TryGetProperty("image_path", out var ipEl) ? ipEl.GetString() : null;
                        string? seriOzeti = ln.TryGetProperty("seri_ozeti", out var soEl) ? soEl.GetString() : null;

                        lines.Add(new SatisSepetLineDto(
                            productId,
                            barkod,
                            urunAdi,
                            miktar,
                            satirToplam,
                            birimFiyat,
                            indirimYuzde,
                            kdvOrani,
                            imagePath,
                            seriOzeti));
                    }
                }

                list.Add(new SatisSepetDto(
                    logId,
                    createdAt,
                    username,
                    cari, musteri, odeme, kdv,
                    aratoplam, kdvTutari, genelToplam,
                    indirimMiktari, indirimliToplam,
                    urunAdedi, lines));
            }

            // An empty array still counts as success and returns an empty list.
            return (true, list);
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Zip dosyasını sunucuya restore endpoint'ine POST ile gönderir.
    /// </summary>
    public static async Task<(bool ok, string? message)> PostRestoreAsync(byte[] zipBytes, CancellationToken cancel = default)
    {
        // An empty byte array is rejected before anything is uploaded.
        if (string.IsNullOrEmpty(BaseUrl) || zipBytes.Length == 0)
            return (false, null);
        try
        {
            using var content = new MultipartFormDataContent();
            // The zip goes out as a multipart part named "file" with file name backup.zip.
            // Disposing the form content on the line above also disposes this part.
            content.Add(new ByteArrayContent(zipBytes), "file", "backup.zip");
            var resp = await PostWithRetryAsync($"{BaseUrl}/api/restore", content, 2);
            // On a non-success status the body is never read, so any server message is lost and
            // the message is null.
            if (resp == null || !resp.IsSuccessStatusCode)
                return (false, null);
            var body = await resp.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(body).RootElement;
            // The result is ok only when the body holds a boolean ok set to true. A 2xx reply
            // without that flag still returns false together with any message. A non-boolean ok
            // throws and ends in (false, null).
            var ok = doc.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            // "message" is preferred over "error". When both are absent, the message is null.
            var message = doc.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : (doc.TryGetProperty("error", out var errEl) ? errEl.GetString() : null);
            return (ok, message);
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Belirli bir teklifi detaylarıyla çeker.
    /// </summary>
    public static async Task<(bool ok, TeklifInfo? info, List<TeklifLineInfo>? lines)> GetTeklifAsync(long id, CancellationToken cancel = default)
    {
        if (string.IsNullOrEmpty(BaseUrl))
            return (false, null, null);
        try
        {
            // The id is inserted into the path unchanged, so any long value, including 0 or a
            // negative one, is requested as given.
            var response = await GetWithRetryAsync($"{BaseUrl}/api/quotes/{id}", 2);
            if (response == null || !response.IsSuccessStatusCode)
                return (false, null, null);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The cari_id value is accepted either as a number or as a numeric string. KdvDahil is
            // true only for a literal JSON true. SaleLogId is always left null here.
            var root = doc.RootElement;

            // TeklifInfo parse
            var info = new TeklifInfo(
                Id: root.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0,
                CariId: root.TryGetProperty("cari_id", out var cariEl) && cariEl.ValueKind == JsonValueKind.Number
                    ? cariEl.GetInt64()
                    : (root.TryGetProperty("cari_id", out var cariStrEl) && cariStrEl.ValueKind == JsonValueKind.String && long.TryParse(cariStrEl.GetString(), out var cv) ? cv : (long?)null),
                MusteriAdi: root.TryGetProperty("musteri_adi", out var m) ? (m.GetString() ?? "") : "",
                CreatedAt: root.TryGetProperty("created_at", out var ca) ? (ca.GetString() ?? "") : "",
                Durum: root.TryGetProperty("durum", out var d) ? (d.GetString() ?? "") : "",
                GenelIndirimTutar: root.TryGetProperty("genel_indirim_tutar", out var gt) && gt.ValueKind == JsonValueKind.Number ? gt.GetDouble() : 0,
                GenelIndirimYuzde: root.TryGetProperty("genel_indirim_yuzde", out var gy) && gy.ValueKind == JsonValueKind.Number ? gy.GetDouble() : 0,
                KdvDahil: root.TryGetProperty("kdv_dahil", out var kd) && kd.ValueKind == JsonValueKind.True,
                CariKodu: root.TryGetProperty("cari_kodu", out var ck) ? ck.GetString() : null,
                TamamlanmaOdemeTuru: root.TryGetProperty("tamamlanma_odeme_turu", out var toEl) && toEl.ValueKind == JsonValueKind.Number
                    ? toEl.GetInt32()
                    : (int?)null,
                SaleLogId: null
            );

            // TeklifLineInfo list parse
            var lines = new List<TeklifLineInfo>();
            // A reply without a lines array still succeeds, with an empty line list.
            if (root.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in linesEl.EnumerateArray())
                {
                    // Each line's QuoteId comes from the parsed info.Id, not from the line JSON.
                    // If the reply lacks id, the lines carry 0, not the requested id.
                    var line = new TeklifLineInfo(
                        Id: el.TryGetProperty("id", out var lid) ? lid.GetInt64() : 0,
                        QuoteId: info.Id,
                        ProductId: el.TryGetProperty("product_id", out var pid) ? pid.GetInt64() : 0,
                        Miktar: el.TryGetProperty("miktar", out var mk) && mk.ValueKind == JsonValueKind.Number ? mk.GetDouble() : 0,
                        BirimFiyat: el.TryGetProperty("birim_fiyat", out var bf) && bf.ValueKind == JsonValueKind.Number ? bf.GetDouble() : 0,
                        IndirimYuzde: el.TryGetProperty("indirim_yuzde", out var iy) && iy.ValueKind == JsonValueKind.Number ? iy.GetDouble() : 0
                    )
                    {
                        Barkod = el.TryGetProperty("barkod", out var br) ? (br.GetString() ?? "") : "",
                        UrunAdi = el.TryGetProperty("urun_adi", out var ua) ? (ua.GetString() ?? "") : "",
                        BirimAdi = el.TryGetProperty("birim_adi", out var bn) ? (bn.GetString() ?? "") : "",
                        ImagePath = el.TryGetProperty("image_path", out var ip) ? ip.GetString() : null
                    };
                    lines.Add(line);
                }
            }

            // The header and lines come back together. Any parse error inside the try block
            // returns all three parts as failure instead of a partial quote.
            return (true, info, lines);
        }
        catch
        {
            return (false, null, null);
        }
    }

    /// <summary>Sayı değilse ya da alan yoksa 0.</summary>
    private static double GetDouble(JsonElement el, string key)
        => TryGetOptionalDouble(el, key) ?? 0;

    /// <summary>Sayı değilse ya da alan yoksa null ("birim fiyat yok" sıfır fiyattan ayrı kalır).</summary>
    private static double? TryGetOptionalDouble(JsonElement el, string key)
        => el.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : null;
}
