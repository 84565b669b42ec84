/*
 * Fetches the quote report's left-panel leaders from the remote API and turns the JSON into report
 * DTOs, and also provides reminder parsing for reminder JSON from either API shape.
 * GetTeklifRaporSolPanelAsync builds an optional date-range query and reads three arrays,
 * kullanicilar, urunler and cariler, into lists. Missing or mistyped fields get defaults, and any
 * failure collapses to (false, null). ParseReminder tries each camelCase name first, then its
 * snake_case form. It relies on ReadInt and ReadDateTime, which return null when a value is absent
 * or unusable. Two private property-bag classes describe log and user records.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ElroVio.Data;

namespace ElroVio.Services;

public static partial class RemoteApiService
{
    /// <summary>
    /// Satış raporu sol paneli: kullanıcı / ürün / cari liderleri (agregasyon sunucuda).
    /// </summary>
    public static async Task<(bool ok, SatisRaporSolPanelDto? data)> GetTeklifRaporSolPanelAsync(DateTime? baslangic, DateTime? bitis)
    {
        // With no base URL no request is attempted. Callers receive only the false flag, never a
        // reason.
        if (string.IsNullOrEmpty(BaseUrl))
            return (false, null);
        try
        {
            // The query parts are collected first so the separator logic stays simple. With
            // neither date the URL has no "?". With both dates it ends in "?start=…&end=…", each
            // date written as yyyy-MM-dd.
            var q = new List<string>();
            if (baslangic.HasValue)
                q.Add("start=" + Uri.EscapeDataString(baslangic.Value.ToString("yyyy-MM-dd")));
            if (bitis.HasValue)
                q.Add("end=" + Uri.EscapeDataString(bitis.Value.ToString("yyyy-MM-dd")));
            var url = BaseUrl + "/api/reports/quote-leaders" + (q.Count > 0 ? "?" + string.Join("&", q) : "");
            var res = await GetWithRetryAsync(url, 2);
            // A null response from the retry helper counts as failure, just like a non-success
            // status.
            if (res == null) return (false, null);
            if (res.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return (false, null);
            if (!res.IsSuccessStatusCode)
                return (false, null);
            // The whole body is read as text and then parsed. Malformed JSON throws and ends in
            // the catch below.
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var kullanicilar = new List<SatisRaporKullaniciDto>();
            // A missing or non-array property leaves its list empty rather than failing. A missing
            // or non-number count becomes 0, and a missing name becomes "—". A name that is
            // present but not a string makes GetString throw, which fails the whole call.
            if (root.TryGetProperty("kullanicilar", out var ku) && ku.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var c in ku.EnumerateArray())
                    kullanicilar.Add(new SatisRaporKullaniciDto(
                        c.TryGetProperty("sira", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0,
                        c.TryGetProperty("kullanici_adi", out var a) ? a.GetString() ?? "—" : "—",
                        c.TryGetProperty("satis_adedi", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.Number ? d.GetInt32() : 0,
                        c.TryGetProperty("toplam_tutar", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetDouble() : 0));
            }
            var urunler = new List<SatisRaporUrunDto>();
            if (root.TryGetProperty("urunler", out var pr) && pr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var c in pr.EnumerateArray())
                {
                    // The product id defaults to 0 when absent. A non-integral number, such as
                    // 1.5, makes GetInt64 throw, and the catch reduces that to failure.
                    var pid = c.TryGetProperty("product_id", out var pidEl) && pidEl.ValueKind == System.Text.Json.JsonValueKind.Number ? pidEl.GetInt64() : 0;
                    urunler.Add(new SatisRaporUrunDto(
                        c.TryGetProperty("sira", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0,
                        pid,
                        c.TryGetProperty("barkod", out var b) ? b.GetString() ?? "—" : "—",
                        c.TryGetProperty("urun_adi", out var n) ? n.GetString() ?? "—" : "—",
                        c.TryGetProperty("aciklama", out var ac) && ac.ValueKind == System.Text.Json.JsonValueKind.String ? ac.GetString() : null,
                        c.TryGetProperty("satilan_miktar", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetDouble() : 0,
                        c.TryGetProperty("ciro", out var ci) && ci.ValueKind == System.Text.Json.JsonValueKind.Number ? ci.GetDouble() : 0,
                        c.TryGetProperty("stok_miktar", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.Number ? st.GetDouble() : 0,
                        c.TryGetProperty("image_path", out var ip) && ip.ValueKind == System.Text.Json.JsonValueKind.String ? ip.GetString() : null));
                }
            }
            var cariler = new List<SatisRaporCariDto>();
            if (root.TryGetProperty("cariler", out var ca) && ca.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var c in ca.EnumerateArray())
                {
                    // cari_id is nullable, so a missing id stays distinguishable from an id of 0.
                    long? cid = null;
                    if (c.TryGetProperty("cari_id", out var cidEl) && cidEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        cid = cidEl.GetInt64();
                    cariler.Add(new SatisRaporCariDto(
                        c.TryGetProperty("sira", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 0,
                        cid,
                        c.TryGetProperty("unvan", out var u) ? u.GetString() ?? "—" : "—",
                        c.TryGetProperty("satis_adedi", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.Number ? d.GetInt32() : 0,
                        c.TryGetProperty("toplam_tutar", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetDouble() : 0));
                }
            }
            // The call succeeds even when all three lists are empty, for example when the body is
            // "{}".
            return (true, new SatisRaporSolPanelDto(kullanicilar, urunler, cariler));
        }
        catch
        {
            // Every exception raised in the try block, from parsing, reading or the HTTP call,
            // yields the same (false, null) as a non-success status.
            return (false, null);
        }
    }
    /// <summary>
    /// Each field is looked up by camelCase and then by snake_case, and the first usable value wins
    /// through ??. When neither remind date is found, remindAt and createdAt become
    /// DateTime.MinValue, while completedAt and whatsappNotifiedAt stay null. There is no try
    /// block, so exceptions propagate.
    /// </summary>
    private static ReminderInfo? ParseReminder(System.Text.Json.JsonElement el)
    {
        // PostgreSQL: snake_case; eski SQLite API: camelCase
        var id = el.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.Number ? idEl.GetInt64() : 0L;
        // A missing title or a JSON null title gives "", but a number or an object makes GetString
        // throw.
        var title = el.TryGetProperty("title", out var tEl) ? (tEl.GetString() ?? "") : "";
        var description = el.TryGetProperty("description", out var dEl) && dEl.ValueKind == System.Text.Json.JsonValueKind.String ? dEl.GetString() : null;
        var remindAt = ReadDateTime(el, "remindAt") ?? ReadDateTime(el, "remind_at") ?? DateTime.MinValue;
        var createdAt = ReadDateTime(el, "createdAt") ?? ReadDateTime(el, "created_at") ?? DateTime.MinValue;
        var completedAt = ReadDateTime(el, "completedAt") ?? ReadDateTime(el, "completed_at");
        // The snake_case name is checked when the camelCase one is absent or not a string. A
        // non-string value under both names gives null.
        var whatsappPhoneDigits = el.TryGetProperty("whatsappPhoneDigits", out var wa) && wa.ValueKind == System.Text.Json.JsonValueKind.String ? wa.GetString()
            : el.TryGetProperty("whatsapp_phone_digits", out var wb) && wb.ValueKind == System.Text.Json.JsonValueKind.String ? wb.GetString() : null;
        var whatsappNotifiedAt = ReadDateTime(el, "whatsappNotifiedAt") ?? ReadDateTime(el, "whatsapp_notified_at");
        var whatsappPermanentFail = false;
        // The camelCase flag counts only as JSON true. If it is false or missing, the snake_case
        // field is checked and accepts true or any non-zero number. For example,
        // whatsapp_permanent_fail: 1 sets the flag, while 0 or "1" leave it false.
        if (el.TryGetProperty("whatsappPermanentFail", out var wpf) && wpf.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            whatsappPermanentFail = true;
        }
        else if (el.TryGetProperty("whatsapp_permanent_fail", out var wpfDb))
        {
            if (wpfDb.ValueKind == System.Text.Json.JsonValueKind.True)
                whatsappPermanentFail = true;
            else if (wpfDb.ValueKind == System.Text.Json.JsonValueKind.Number && wpfDb.GetInt64() != 0)
                whatsappPermanentFail = true;
        }
        // The repeat counts default to 0 when neither name gives a usable integer. ReadInt also
        // accepts numeric strings such as "3".
        var repeatDays = ReadInt(el, "repeatDays") ?? ReadInt(el, "repeat_days") ?? 0;
        var repeatMonths = ReadInt(el, "repeatMonths") ?? ReadInt(el, "repeat_months") ?? 0;
        var repeatYears = ReadInt(el, "repeatYears") ?? ReadInt(el, "repeat_years") ?? 0;
        var whatsappDisplayName = el.TryGetProperty("whatsappDisplayName", out var waDn) && waDn.ValueKind == System.Text.Json.JsonValueKind.String ? waDn.GetString()
            : el.TryGetProperty("whatsapp_display_name", out var waDnDb) && waDnDb.ValueKind == System.Text.Json.JsonValueKind.String ? waDnDb.GetString() : null;

        return new ReminderInfo(id, title, description, remindAt, createdAt, completedAt, whatsappPhoneDigits, whatsappNotifiedAt, whatsappPermanentFail,
            repeatDays, repeatMonths, repeatYears, whatsappDisplayName);
    }

    /// <summary>
    /// Returns an int only for an integral JSON number within Int32 range, or for a string that
    /// int.TryParse accepts. For example, 7 and "7" both give 7, while 2.5, 3000000000 or "abc"
    /// give null.
    /// </summary>
    private static int? ReadInt(System.Text.Json.JsonElement el, string propertyName)
    {
        if (!el.TryGetProperty(propertyName, out var x))
            return null;
        if (x.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            if (x.TryGetInt32(out var i))
                return i;
        }
        else if (x.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(x.GetString(), out var j))
            return j;
        return null;
    }

    /// <summary>
    /// Only string values are parsed, using DateTime.TryParse with the current culture. Numeric
    /// timestamps and unparseable strings give null, the same as a missing property or a JSON null.
    /// </summary>
    private static DateTime? ReadDateTime(System.Text.Json.JsonElement el, string propertyName)
    {
        if (!el.TryGetProperty(propertyName, out var p))
            return null;
        if (p.ValueKind == System.Text.Json.JsonValueKind.Null)
            return null;
        if (p.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(p.GetString(), out var dt))
            return dt;
        return null;
    }

    /// <summary>
    /// A settable-property shape for an activity log record. CreatedAt is kept as a string and
    /// EntityId is nullable, so neither is parsed here.
    /// </summary>
    private sealed class JsonLog
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string? Username { get; set; }
        public string? ActionType { get; set; }
        public string? EntityType { get; set; }
        public int? EntityId { get; set; }
        public string? EntityName { get; set; }
        public string? Description { get; set; }
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
        public string? ChangesSummary { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
        public string? CreatedAt { get; set; }
    }

    /// <summary>
    /// A settable-property shape for a user record. Its Id is a long, while JsonLog uses int for Id
    /// and UserId.
    /// </summary>
    private sealed class JsonUser
    {
        public long Id { get; set; }
        public string? Username { get; set; }
        public string? Role { get; set; }
        public string? CreatedAtFormatted { get; set; }
        public string? Ad { get; set; }
        public string? Soyad { get; set; }
        public string? Telefon { get; set; }
    }
}
