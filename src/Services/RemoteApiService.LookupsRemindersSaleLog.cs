using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ElroVio.Data;

namespace ElroVio.Services;

public static partial class RemoteApiService
{
    private static StringContent JsonBody(object body)
        => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>{ok, id?, error?} cevabını okur; sunucuya ulaşılamazsa ya da cevap okunamazsa ok=false.</summary>
    private static async Task<(bool ok, long? id, string? error)> ReadOkAsync(Task<HttpResponseMessage> call)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null, null);
        try
        {
            var response = await call;
            if (response == null) return (false, null, "Sunucuya ulaşılamadı.");
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            long? id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : null;
            var error = root.TryGetProperty("error", out var eEl) && eEl.ValueKind == JsonValueKind.String ? eEl.GetString() : null;
            return (ok && response.IsSuccessStatusCode, id, error);
        }
        catch { return (false, null, null); }
    }

    /* ====================================== HATIRLATMALAR ====================================== */

    /// <summary>
    /// GET /api/reminders. onlyOpen: yalnız vadesi gelmiş açık olanlar (dueOnly=1);
    /// includeCompleted=false: tamamlanmışlar listeden çıkarılır.
    /// </summary>
    public static async Task<(bool ok, List<ReminderInfo>? reminders)> GetRemindersAsync(bool includeCompleted = true, bool onlyOpen = false)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null);
        try
        {
            var response = await GetWithRetryAsync($"{BaseUrl}/api/reminders{(onlyOpen ? "?dueOnly=1" : "")}", 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, null);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var list = new List<ReminderInfo>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var r = ParseReminder(el);
                if (r != null && (includeCompleted || !r.IsCompleted))
                    list.Add(r);
            }
            return (true, list);
        }
        catch { return (false, null); }
    }

    public static Task<(bool ok, long? id, string? error)> AddReminderAsync(string title, string? description, DateTime remindAt,
        string? whatsappDigits, int repeatDays, int repeatMonths, int repeatYears, string? whatsappDisplayName)
        => ReadOkAsync(PostWithRetryAsync(BaseUrl + "/api/reminders", JsonBody(new
        {
            title,
            description,
            remindAt = remindAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            whatsappPhoneDigits = whatsappDigits,
            whatsappDisplayName,
            repeatDays,
            repeatMonths,
            repeatYears
        })));

    public static async Task<bool> DeleteReminderAsync(long id)
        => (await ReadOkAsync(DeleteWithRetryAsync($"{BaseUrl}/api/reminders/{id}"))).ok;

    public static async Task<bool> CompleteReminderAsync(long id)
        => (await ReadOkAsync(PostWithRetryAsync($"{BaseUrl}/api/reminders/{id}/complete", JsonBody(new { })))).ok;

    /* ====================================== ÜRÜN ====================================== */

    /// <summary>GET /api/products/{id}: seri numaralarıyla tek ürün.</summary>
    public static async Task<(bool ok, ProductInfo? product)> GetProductByIdAsync(long id)
    {
        if (string.IsNullOrEmpty(BaseUrl)) return (false, null);
        try
        {
            var response = await GetWithRetryAsync($"{BaseUrl}/api/products/{id}", 2);
            if (response == null || !response.IsSuccessStatusCode) return (false, null);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return (true, ParseProductJson(doc.RootElement));
        }
        catch { return (false, null); }
    }

    /* ====================================== SATIŞ KAYDI ====================================== */

    /// <summary>POST /api/log-satis: satış (ya da iade) sepetini ana sunucunun kaydına yazar.</summary>
    public static async Task<bool> LogSatisAsync(object sepet, bool iade)
    {
        var body = JsonSerializer.SerializeToNode(sepet)!.AsObject();
        body["is_iade"] = iade;
        return (await ReadOkAsync(PostWithRetryAsync(BaseUrl + "/api/log-satis",
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")))).ok;
    }

    /* ====================================== KATEGORİ / BİRİM / VERGİ ====================================== */

    public static Task<(bool ok, long? id, string? error)> AddCategoryAsync(string name)
        => ReadOkAsync(PostWithRetryAsync(BaseUrl + "/api/categories", JsonBody(new { name })));

    public static async Task<(bool ok, string? error)> UpdateCategoryAsync(long id, string name)
    {
        var r = await ReadOkAsync(PutWithRetryAsync($"{BaseUrl}/api/categories/{id}", JsonBody(new { name })));
        return (r.ok, r.error);
    }

    public static async Task<(bool ok, string? error)> DeleteCategoryAsync(long id)
    {
        var r = await ReadOkAsync(DeleteWithRetryAsync($"{BaseUrl}/api/categories/{id}"));
        return (r.ok, r.error);
    }

    public static Task<(bool ok, long? id, string? error)> AddUnitAsync(string name, string symbol)
        => ReadOkAsync(PostWithRetryAsync(BaseUrl + "/api/units", JsonBody(new { name, symbol })));

    public static async Task<(bool ok, string? error)> UpdateUnitAsync(int id, string name, string symbol)
    {
        var r = await ReadOkAsync(PutWithRetryAsync($"{BaseUrl}/api/units/{id}", JsonBody(new { name, symbol })));
        return (r.ok, r.error);
    }

    public static async Task<(bool ok, string? error)> DeleteUnitAsync(int id)
    {
        var r = await ReadOkAsync(DeleteWithRetryAsync($"{BaseUrl}/api/units/{id}"));
        return (r.ok, r.error);
    }

    public static Task<(bool ok, long? id, string? error)> AddTaxRateAsync(string name, double rate)
        => ReadOkAsync(PostWithRetryAsync(BaseUrl + "/api/tax-rates", JsonBody(new { name, rate })));

    public static async Task<(bool ok, string? error)> UpdateTaxRateAsync(long id, string name, double rate)
    {
        var r = await ReadOkAsync(PutWithRetryAsync($"{BaseUrl}/api/tax-rates/{id}", JsonBody(new { name, rate })));
        return (r.ok, r.error);
    }

    public static async Task<(bool ok, string? error)> DeleteTaxRateAsync(long id)
    {
        var r = await ReadOkAsync(DeleteWithRetryAsync($"{BaseUrl}/api/tax-rates/{id}"));
        return (r.ok, r.error);
    }
}
