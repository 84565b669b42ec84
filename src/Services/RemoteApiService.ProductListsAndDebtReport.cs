/*
 * Fetches product lists and a receivables/payables report from a remote HTTP API and turns the
 * JSON replies into ProductInfo, BorcAlacakOzet and BorcAlacakSatir values. Each public method
 * first checks BaseUrl, then requests through GetWithRetryAsync with a second argument of 2. A
 * null response, a non-success status or an exception inside the try block becomes a failed tuple
 * rather than propagating. The full list parses each element through ParseProductJson, while the
 * paged list repeats the same key mapping inline, so both must change together.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ElroVio.Data;

namespace ElroVio.Services;

public static partial class RemoteApiService
{
    /// <summary>
    /// Fetches every product in one request of up to 20000 rows, with light=1 (no serial numbers)
    /// unless light is false. A root that is not an array, or any other parse error, is caught and
    /// returned as (false, null), never thrown.
    /// </summary>
    public static async Task<(bool ok, List<ProductInfo>? products)> GetProductsListAsync(bool light = true)
    {
        // No URL can be built without a base address, so the call fails before any request is
        // made.
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null);
        try
        {
            // take=20000 caps the single reply, so products beyond that count are not returned by
            // this call.
            var response = await GetWithRetryAsync($"{BaseUrl}/api/products?light={(light ? 1 : 0)}&skip=0&take=20000", 2);
            if (response == null) return (false, null);
            // Forbidden ends in the same failed result as any other non-success status.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) return (false, null);
            if (!response.IsSuccessStatusCode) return (false, null);
            var json = await response.Content.ReadAsStringAsync();
            // The parsed document is disposed when the method exits, so each ProductInfo is fully
            // built while the elements are still valid.
            using var doc = JsonDocument.Parse(json);
            var list = new List<ProductInfo>();
            // An empty array yields (true, empty list), which differs from a failed request.
            foreach (var el in doc.RootElement.EnumerateArray())
                list.Add(ParseProductJson(el));
            return (true, list);
        }
        catch { return (false, null); }
    }

    /// <summary>Stok listesi: sayfalı (en fazla 1000 satır).</summary>
    public static async Task<(bool ok, List<ProductInfo>? items, int total)> GetProductsPagedAsync(int skip, int take, bool light, string? arama = null)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null, 0);
        try
        {
            // Bounds are enforced before the URL is built: skip -5 becomes 0, take 5000 becomes
            // 1000, and take 0 becomes 1.
            skip = Math.Max(0, skip);
            take = Math.Clamp(take, 1, 1000);
            var parts = new List<string> { $"skip={skip}", $"take={take}", $"light={(light ? 1 : 0)}" };
            if (!string.IsNullOrWhiteSpace(arama))
                parts.Add("arama=" + Uri.EscapeDataString(arama.Trim()));
            var url = $"{BaseUrl}/api/products/paged?{string.Join("&", parts)}";
            var response = await GetWithRetryAsync(url, 2);
            if (response == null) return (false, null, 0);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) return (false, null, 0);
            if (!response.IsSuccessStatusCode) return (false, null, 0);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // total is read from the reply rather than counted from the page. A missing or
            // non-numeric total gives 0, and a fractional number makes GetInt32 throw, so the
            // whole call fails.
            int total = root.TryGetProperty("total", out var totEl) && totEl.ValueKind == JsonValueKind.Number ? totEl.GetInt32() : 0;
            // A reply without an items array still counts as success, with an empty list and the
            // parsed total.
            if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
                return (true, new List<ProductInfo>(), total);
            var list = new List<ProductInfo>();
            foreach (var el in itemsEl.EnumerateArray())
            {
                // A JSON null barcode becomes "", but a non-string value throws and fails the
                // whole page.
                var barkod = el.TryGetProperty("barkod", out var bEl) ? bEl.GetString() ?? "" : "";
                // These helpers capture the current element. Str returns null for a missing key or
                // a JSON null, but throws on a number, and that aborts the page.
                Func<string, string?> Str = k => el.TryGetProperty(k, out var e) ? e.GetString() : null;
                Func<string, double> Dbl = k => el.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
                Func<string, long?> LongOrNull = k => el.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : null;
                Func<string, int?> IntOrNull = k => el.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : null;
                // Only string entries are kept. Nulls and other kinds inside the serial array are
                // skipped silently.
                var seri = new System.Collections.Generic.List<string>();
                if (el.TryGetProperty("seri_numaralari", out var serisEl) && serisEl.ValueKind == JsonValueKind.Array)
                    foreach (var item in serisEl.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String) seri.Add(item.GetString() ?? "");
                // This repeats ParseProductJson key for key, so a key renamed in one place must
                // also be renamed in the other.
                list.Add(new ProductInfo(
                    el.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
                    barkod,
                    Str("marka"), Str("model"), Str("aciklama"),
                    LongOrNull("kategori_id"), IntOrNull("birim_id"), LongOrNull("tedarikci_id"),
                    Dbl("miktar"), Dbl("min_stok_seviyesi"), Dbl("alis_fiyati"), Dbl("satis_fiyati"),
                    LongOrNull("vergi_orani_id"), Str("created_at") ?? "", Str("image_path"))
                    { KategoriAdi = Str("kategori_adi") ?? "", BirimAdi = Str("birim_adi") ?? "", VergiOraniAdi = Str("vergi_orani_adi") ?? "", SeriNumaralari = seri });
            }
            return (true, list, total);
        }
        catch { return (false, null, 0); }
    }

    /// <summary>
    /// Only the date part of each bound is sent, as yyyy-MM-dd, so 2024-03-05 14:30 goes as
    /// start=2024-03-05. A null bound leaves its parameter out entirely.
    /// </summary>
    public static async Task<(bool success, BorcAlacakOzet? ozet, List<BorcAlacakSatir>? satirlar)> GetBorcAlacakRaporuAsync(
        DateTime? baslangic = null, DateTime? bitis = null)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null, null);
        try
        {
            var query = new List<string>();
            if (baslangic.HasValue)
                query.Add("start=" + Uri.EscapeDataString(baslangic.Value.ToString("yyyy-MM-dd")));
            if (bitis.HasValue)
                query.Add("end=" + Uri.EscapeDataString(bitis.Value.ToString("yyyy-MM-dd")));
            // With neither bound set, no "?" is appended and the bare report path is requested.
            var url = BaseUrl + "/api/reports/borc-alacak" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            var response = await GetWithRetryAsync(url, 2);
            // Any non-success status, Forbidden included, fails the call here.
            if (response == null || !response.IsSuccessStatusCode) return (false, null, null);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            BorcAlacakOzet? ozet = null;
            // A reply without ozet still succeeds with a null summary, so callers must handle ozet
            // being null while success is true.
            if (root.TryGetProperty("ozet", out var ozE))
            {
                double GetD(string k) => ozE.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
                // Missing or non-numeric totals and counts default to 0, so an absent field looks
                // the same as a real zero.
                int GetI(string k) => ozE.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
                ozet = new BorcAlacakOzet(GetD("toplam_alacak"), GetD("toplam_borc"), GetD("geciken_alacak"), GetD("geciken_borc"), GetI("alacakli_cari_sayisi"), GetI("borclu_cari_sayisi"), GetI("geciken_alacak_sayisi"), GetI("geciken_borc_sayisi"));
            }
            var satirlar = new List<BorcAlacakSatir>();
            if (root.TryGetProperty("satirlar", out var satirEl) && satirEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in satirEl.EnumerateArray())
                {
                    Func<string, double> GetD = k => el.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
                    Func<string, int> GetI = k => el.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
                    Func<string, string> GetS = k => el.TryGetProperty(k, out var e) ? (e.GetString() ?? "") : "";
                    // Dates that TryGetDateTime cannot parse, and non-string values, become null
                    // instead of failing the report.
                    Func<string, DateTime?> GetT = k => el.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String && e.TryGetDateTime(out var t) ? t : null;
                    satirlar.Add(new BorcAlacakSatir(
                        el.TryGetProperty("cari_id", out var cidE) && cidE.ValueKind == JsonValueKind.Number ? cidE.GetInt64() : 0,
                        GetS("cari_kodu"), GetS("unvan"), GetS("cari_tipi"), string.IsNullOrWhiteSpace(GetS("telefon")) ? null : GetS("telefon"),
                        GetD("alacak_kalan"), GetT("alacak_en_eski"), GetI("alacak_gun"),
                        GetD("borc_kalan"), GetT("borc_en_eski"), GetI("borc_gun"),
                        GetS("alacak_kaynak"), GetS("borc_kaynak"), null));
                }
            }
            return (true, ozet, satirlar);
        }
        catch { return (false, null, null); }
    }

    /// <summary>Sunucunun ürün JSON'undan (liste, sayfa ve tek ürün cevapları aynı anahtarlarla) ProductInfo.</summary>
    private static ProductInfo ParseProductJson(JsonElement el)
    {
        // A JSON null barcode becomes "". A value of another kind makes GetString throw, and the
        // caller's catch turns that into a failed result.
        var barkod = el.TryGetProperty("barkod", out var bEl) ? bEl.GetString() ?? "" : "";
        Func<string, string?> Str = k => el.TryGetProperty(k, out var e) ? e.GetString() : null;
        Func<string, double> Dbl = k => el.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetDouble() : 0;
        Func<string, long?> LongOrNull = k => el.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetInt64() : null;
        // Numbers outside the int range, or with a fraction, make GetInt32 throw rather than
        // return null.
        Func<string, int?> IntOrNull = k => el.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetInt32() : null;
        var seri = new System.Collections.Generic.List<string>();
        if (el.TryGetProperty("seri_numaralari", out var serisEl) && serisEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in serisEl.EnumerateArray())
                if (item.ValueKind == System.Text.Json.JsonValueKind.String) seri.Add(item.GetString() ?? "");
        // A missing id becomes 0, but an id that is present and not an integer throws, failing the
        // calling list.
        return new ProductInfo(
            el.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
            barkod,
            Str("marka"), Str("model"), Str("aciklama"),
            LongOrNull("kategori_id"), IntOrNull("birim_id"), LongOrNull("tedarikci_id"),
            Dbl("miktar"), Dbl("min_stok_seviyesi"), Dbl("alis_fiyati"), Dbl("satis_fiyati"),
            LongOrNull("vergi_orani_id"), Str("created_at") ?? "", Str("image_path"))
            { KategoriAdi = Str("kategori_adi") ?? "", BirimAdi = Str("birim_adi") ?? "", VergiOraniAdi = Str("vergi_orani_adi") ?? "", SeriNumaralari = seri };
    }
}
