/*
 * Wraps the product and quote REST endpoints of the remote server in static async methods that
 * return tuples instead of throwing. Each method first checks BaseUrl, then builds a JSON,
 * multipart or query-string request, sends it through one of the shared retry helpers with a limit
 * argument of 2, and reads the reply. Write calls treat a reply as success only when its JSON has
 * "ok": true, otherwise they surface the server's "error" text or a fixed Turkish fallback. Any
 * exception, including unparsable JSON, is caught and turned into a failure tuple, so callers only
 * need to check the ok flag.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ElroVio.Data;

namespace ElroVio.Services;

public static partial class RemoteApiService
{
    /// <summary>
    /// Creates a product and returns the new id from the server; a successful reply with no numeric
    /// "id" still yields ok true with a null id.
    /// </summary>
    public static async Task<(bool ok, long? id, string? error)> AddProductAsync(ProductInsertDto dto)
    {
        // Without a configured base URL no request is attempted and the fixed no-connection
        // message is returned.
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null, "Bağlantı yok");
        try
        {
            // Null text fields become "" and a null serial list becomes [], so the server never
            // sees null for those keys; barkod is passed as is and may be null. UpdateProductAsync
            // sends exactly the same body shape, so a field added here must be added there too.
            var json = JsonSerializer.Serialize(new
            {
                barkod = dto.Barkod,
                marka = dto.Marka ?? "",
                model = dto.Model ?? "",
                aciklama = dto.Aciklama ?? "",
                kategori_id = dto.KategoriId,
                birim_id = dto.BirimId,
                tedarikci_id = dto.TedarikciId,
                miktar = dto.Miktar,
                min_stok_seviyesi = dto.MinStokSeviyesi,
                alis_fiyati = dto.AlisFiyati,
                satis_fiyati = dto.SatisFiyati,
                vergi_orani_id = dto.VergiOraniId,
                seri_numaralari = dto.SeriNumaralari ?? new List<string>(),
                image_path = dto.ImagePath ?? ""
            });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PostWithRetryAsync(BaseUrl + "/api/products", content, 2);
            // A null response from the helper and a non-2xx status give the same generic
            // server-error message here.
            if (response == null || !response.IsSuccessStatusCode) return (false, null, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // GetBoolean throws if "ok" is present but not a JSON boolean; the catch below turns
            // that into a failure carrying the exception message.
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                long? id = result.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : null;
                return (true, id, null);
            }
            // If "error" exists but is JSON null, GetString yields null, so the caller can get ok
            // false with a null error.
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, null, err);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Sends a PUT to /api/products/{id} with the same body as AddProductAsync; the id is not
    /// range-checked, so 0 or a negative value is passed to the server unchanged.
    /// </summary>
    public static async Task<(bool ok, string? error)> UpdateProductAsync(long id, ProductInsertDto dto)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, "Bağlantı yok");
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                barkod = dto.Barkod,
                marka = dto.Marka ?? "",
                model = dto.Model ?? "",
                aciklama = dto.Aciklama ?? "",
                kategori_id = dto.KategoriId,
                birim_id = dto.BirimId,
                tedarikci_id = dto.TedarikciId,
                miktar = dto.Miktar,
                min_stok_seviyesi = dto.MinStokSeviyesi,
                alis_fiyati = dto.AlisFiyati,
                satis_fiyati = dto.SatisFiyati,
                vergi_orani_id = dto.VergiOraniId,
                seri_numaralari = dto.SeriNumaralari ?? new List<string>(),
                image_path = dto.ImagePath ?? ""
            });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PutWithRetryAsync($"{BaseUrl}/api/products/{id}", content, 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return (true, null);
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, err);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Records a sale of miktar units for one product, optionally naming the serial numbers sold;
    /// the body is {"miktar": n, "seri_numaralari": [...]}, with the property name taken from the
    /// parameter.
    /// </summary>
    public static async Task<(bool ok, string? error)> StokSatisAsync(long productId, double miktar, List<string>? seriNumaralari = null)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, "Bağlantı yok");
        try
        {
            var seriler = seriNumaralari ?? new List<string>();
            var body = JsonSerializer.Serialize(new { miktar, seri_numaralari = seriler });
            // A factory is passed rather than a ready request, so every attempt gets a new
            // HttpRequestMessage and a new StringContent; HttpClient does not allow the same
            // request message to be sent twice.
            var response = await SendWithRetryAsync(() => BuildRequest(HttpMethod.Post, $"{BaseUrl}/api/products/{productId}/stok-satis", new StringContent(body, Encoding.UTF8, "application/json")), 2);
            // Unlike the product add and update calls, a null response (nothing received) is
            // reported separately from a non-success status.
            if (response == null) return (false, "Bağlantı hatası");
            if (!response.IsSuccessStatusCode) return (false, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()) return (true, null);
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, err);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Mirror of StokSatisAsync for a return to stock: same body and error handling, posted to the
    /// stok-iade endpoint instead of stok-satis.
    /// </summary>
    public static async Task<(bool ok, string? error)> StokIadeAsync(long productId, double miktar, List<string>? seriNumaralari = null)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, "Bağlantı yok");
        try
        {
            var seriler = seriNumaralari ?? new List<string>();
            var body = JsonSerializer.Serialize(new { miktar, seri_numaralari = seriler });
            var response = await SendWithRetryAsync(() => BuildRequest(HttpMethod.Post, $"{BaseUrl}/api/products/{productId}/stok-iade", new StringContent(body, Encoding.UTF8, "application/json")), 2);
            if (response == null) return (false, "Bağlantı hatası");
            if (!response.IsSuccessStatusCode) return (false, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()) return (true, null);
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, err);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Ids of zero or below are rejected locally without a request, and every failure, including
    /// exceptions, collapses to (false, null) with no message.
    /// </summary>
    public static async Task<(bool ok, byte[]? image)> GetProductImageAsync(long productId)
    {
        if (string.IsNullOrEmpty(BaseUrl) || productId <= 0) return (false, null);
        try
        {
            var response = await GetWithRetryAsync($"{BaseUrl}/api/products/{productId}/image", 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, null);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // An empty body counts as no image: a zero-length array yields (false, null) rather
            // than (true, empty).
            return (bytes.Length > 0, bytes.Length > 0 ? bytes : null);
        }
        catch { return (false, null); }
    }

    /// <summary>
    /// Deletes a product by id; the server must still answer with a JSON body containing "ok": true
    /// for the call to count as successful.
    /// </summary>
    public static async Task<(bool ok, string? error)> DeleteProductAsync(long id)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, "Bağlantı yok");
        try
        {
            var response = await DeleteWithRetryAsync($"{BaseUrl}/api/products/{id}", 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()) return (true, null);
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, err);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Yerel görsel dosyasını multipart olarak sunucuya yükler ve sunucunun döndürdüğü yolu verir.
    /// </summary>
    public static async Task<(bool ok, string? serverPath, string? error)> UploadProductImageAsync(string localFilePath)
    {
        // Both checks run before the try block; the file existence test is only a snapshot, and a
        // file removed afterwards surfaces as an exception caught below.
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null, "Bağlantı yok");
        if (!File.Exists(localFilePath)) return (false, null, "Dosya bulunamadı");
        try
        {
            var fileName = Path.GetFileName(localFilePath);
            // The form and FileStream are created inside the factory so each attempt reads the
            // file from the start; a stream consumed by an earlier attempt could not be sent
            // again.
            var response = await SendWithRetryAsync(() =>
            {
                var form = new MultipartFormDataContent();
                var fs = File.OpenRead(localFilePath);
                form.Add(new StreamContent(fs), "file", fileName);
                return BuildRequest(HttpMethod.Post, BaseUrl + "/api/products/upload-image", form);
            }, 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, null, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // A success reply without a "path" property still returns ok true, with a null
                // server path.
                var path = result.RootElement.TryGetProperty("path", out var p) ? p.GetString() : null;
                return (true, path, null);
            }
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, null, err);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Lists quotes, optionally filtered by a search text and a date range, pairing each quote's
    /// header with its totals summary.
    /// </summary>
    public static async Task<(bool ok, List<(TeklifInfo info, TeklifOzetBilgi ozet)>? quotes)> GetQuotesAsync(string? arama = null, DateTime? baslangic = null, DateTime? bitis = null)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null);
        try
        {
            var query = new List<string>();
            // Whitespace-only search text adds no parameter; values are percent-encoded, so a
            // search of "x y" becomes "arama=x%20y". Dates are sent as day-only yyyy-MM-dd
            // strings, so any time of day is dropped.
            if (!string.IsNullOrWhiteSpace(arama)) query.Add("arama=" + Uri.EscapeDataString(arama));
            if (baslangic.HasValue) query.Add("start=" + Uri.EscapeDataString(baslangic.Value.ToString("yyyy-MM-dd")));
            if (bitis.HasValue) query.Add("end=" + Uri.EscapeDataString(bitis.Value.ToString("yyyy-MM-dd")));
            var url = BaseUrl + "/api/quotes" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            var response = await GetWithRetryAsync(url, 2);
            if (response == null) return (false, null);
            // A 403 gives the same (false, null) as any other failure, so callers cannot tell a
            // denied request from a server error.
            if (response.StatusCode == HttpStatusCode.Forbidden) return (false, null);
            if (!response.IsSuccessStatusCode) return (false, null);
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var list = new List<(TeklifInfo info, TeklifOzetBilgi ozet)>();
            // EnumerateArray throws if the root is not a JSON array; the catch then returns
            // (false, null) instead of a partial list.
            foreach (var el in result.RootElement.EnumerateArray())
            {
                // A missing id becomes 0, but an id present as a non-number makes GetInt64 throw
                // and fails the whole list.
                var id = el.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0L;
                long? cariId = null;
                // cari_id is accepted either as a JSON number or as a numeric string such as "42";
                // any other form, or a missing key, leaves it null.
                if (el.TryGetProperty("cari_id", out var cariEl))
                {
                    if (cariEl.ValueKind == JsonValueKind.Number) cariId = cariEl.GetInt64();
                    else if (cariEl.ValueKind == JsonValueKind.String && long.TryParse(cariEl.GetString(), out var cid)) cariId = cid;
                }
                var musteriAdi = el.TryGetProperty("musteri_adi", out var musteriEl) ? (musteriEl.GetString() ?? "") : "";
                string? cariKodu = el.TryGetProperty("cari_kodu", out var kodEl) ? kodEl.GetString() : null;
                var createdAt = el.TryGetProperty("created_at", out var dateEl) ? (dateEl.GetString() ?? "") : "";
                var durum = el.TryGetProperty("durum", out var durumEl) ? (durumEl.GetString() ?? "") : "";
                // Amounts that are missing or not JSON numbers, such as null or a quoted string,
                // fall back to 0 instead of failing the row.
                var genelIndirimTutar = el.TryGetProperty("genel_indirim_tutar", out var gitEl) && gitEl.ValueKind == JsonValueKind.Number ? gitEl.GetDouble() : 0;
                var genelIndirimYuzde = el.TryGetProperty("genel_indirim_yuzde", out var giyEl) && giyEl.ValueKind == JsonValueKind.Number ? giyEl.GetDouble() : 0;
                // Only the JSON literal true sets kdvDahil; a missing key, false, or a string
                // "true" all give false.
                var kdvDahil = el.TryGetProperty("kdv_dahil", out var kdvDEl) && kdvDEl.ValueKind == JsonValueKind.True;
                var araToplam = el.TryGetProperty("ara_toplam", out var atEl) && atEl.ValueKind == JsonValueKind.Number ? atEl.GetDouble() : 0;
                var kdvTutari = el.TryGetProperty("kdv_tutari", out var kdvEl) && kdvEl.ValueKind == JsonValueKind.Number ? kdvEl.GetDouble() : 0;
                var genelToplam = el.TryGetProperty("genel_toplam", out var gtEl) && gtEl.ValueKind == JsonValueKind.Number ? gtEl.GetDouble() : 0;
                // The completion discount fields and the payment type stay null when absent, so
                // callers can tell "not set" from a zero amount.
                double? tamamlanmaIndirimMiktari = el.TryGetProperty("indirim_miktari", out var indMikEl) && indMikEl.ValueKind == JsonValueKind.Number ? indMikEl.GetDouble() : null;
                double? tamamlanmaIndirimliToplam = el.TryGetProperty("indirimli_toplam", out var indilEl) && indilEl.ValueKind == JsonValueKind.Number ? indilEl.GetDouble() : null;
                int? odemeTuru = el.TryGetProperty("tamamlanma_odeme_turu", out var otEl) && otEl.ValueKind == JsonValueKind.Number ? otEl.GetInt32() : (int?)null;
                var info = new TeklifInfo(id, cariId, musteriAdi, createdAt, durum, genelIndirimTutar, genelIndirimYuzde, kdvDahil, cariKodu, odemeTuru, null);
                var ozet = new TeklifOzetBilgi(araToplam, kdvTutari, genelToplam, tamamlanmaIndirimMiktari, tamamlanmaIndirimliToplam, true);
                list.Add((info, ozet));
            }
            return (true, list);
        }
        catch { return (false, null); }
    }

    /// <summary>
    /// Creates a quote from a customer reference, discounts and line items, returning the
    /// server-assigned id when one is given.
    /// </summary>
    public static async Task<(bool ok, long? id, string? error)> AddQuoteAsync(long? cariId, string musteriAdi, double genelIndirimTutar, double genelIndirimYuzde, bool kdvDahil, List<(long urunId, double miktar, double birimFiyat, double indirimYuzde)> lines)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null, "Bağlantı yok");
        // The customer-name check runs before serialization; the name is trimmed only in the body,
        // so "  Ali " is sent as "Ali".
        if (string.IsNullOrWhiteSpace(musteriAdi)) return (false, null, "Müşteri adı girin");
        try
        {
            // cari_id is written even when null, and each line tuple is mapped to snake_case keys,
            // e.g. (5, 2, 10.5, 0) becomes
            // {"product_id":5,"miktar":2,"birim_fiyat":10.5,"indirim_yuzde":0}. A null lines list
            // throws inside Select and ends in the catch with its message.
            var json = JsonSerializer.Serialize(new
            {
                cari_id = cariId,
                musteri_adi = musteriAdi.Trim(),
                genel_indirim_tutar = genelIndirimTutar,
                genel_indirim_yuzde = genelIndirimYuzde,
                kdv_dahil = kdvDahil,
                lines = lines.Select(l => new { product_id = l.urunId, miktar = l.miktar, birim_fiyat = l.birimFiyat, indirim_yuzde = l.indirimYuzde }).ToList()
            });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PostWithRetryAsync(BaseUrl + "/api/quotes", content, 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, null, "Sunucu hatası");
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                long? id = result.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : null;
                return (true, id, null);
            }
            var err = result.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Bilinmeyen hata";
            return (false, null, err);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns only a bool: ids of zero or below fail locally, and network, status, parse and "ok":
    /// false failures all look the same.
    /// </summary>
    public static async Task<bool> DeleteQuoteAsync(long id)
    {
        if (string.IsNullOrEmpty(BaseUrl) || id <= 0) return false;
        try
        {
            var response = await DeleteWithRetryAsync($"{BaseUrl}/api/quotes/{id}", 2);
            if (response == null || !response.IsSuccessStatusCode) return false;
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return result.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
        }
        catch { return false; }
    }

    /// <summary>
    /// Downloads a quote rendered by the server as PDF or DOCX and returns the raw file bytes.
    /// </summary>
    public static async Task<(bool ok, byte[]? content)> DownloadQuoteExportAsync(long quoteId, string format)
    {
        if (string.IsNullOrEmpty(BaseUrl) || quoteId <= 0) return (false, null);
        // The format is normalized outside the try because it cannot throw: null becomes "pdf", "
        // DOCX " becomes "docx", and any other value such as "xlsx" falls back to "pdf".
        var f = (format ?? "pdf").Trim().ToLowerInvariant();
        if (f != "pdf" && f != "docx") f = "pdf";
        try
        {
            var response = await GetWithRetryAsync($"{BaseUrl}/api/quotes/{quoteId}/export?format={Uri.EscapeDataString(f)}", 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, null);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // An empty body gives ok false but still returns the empty array, unlike
            // GetProductImageAsync, which returns null in that case.
            return (bytes.Length > 0, bytes);
        }
        catch { return (false, null); }
    }
}
