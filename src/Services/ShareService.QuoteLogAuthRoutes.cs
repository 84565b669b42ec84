/*
 * Registers the web API endpoints for quotes, activity logs, app info and login/logout, and holds
 * shared session state and helpers for the partial class. Each protected handler calls
 * TryGetWebSession first and returns 401 if it fails. It then runs a permission check and returns
 * 403 if that fails: CanSeeStok for quotes, CanSeeUsers for logs. Only after both checks does it
 * call the Teklif, QuoteExport or Log helpers and shape the result as JSON. Login checks
 * credentials, puts a new random token into the static TokenStore and writes a log entry; logout
 * removes the bearer token from that store. Helpers also capture a tunnel URL from text output and
 * convert reminder and colour values for the web client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using ElroVio.Data;
using System.Windows.Media;

namespace ElroVio.Services
{
    public partial class ShareService
    {
        /// <summary>
        /// Single shared instance; the static /api/info handler reads ShareCode through it because
        /// static handlers have no instance of their own.
        /// </summary>
        public static ShareService Instance { get; } = new ShareService();

        /// <summary>
        /// Shared by all requests; the concurrent dictionaries let parallel handlers add and remove
        /// entries without an explicit lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WebSessionInfo> SessionStore = new();
        /// <summary>
        /// Login adds an entry keyed by a 32-character hex GUID ("N" format), and logout removes
        /// the entry for the presented bearer token.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> TokenStore = new(); // token → username|role

        private static readonly TimeSpan WebIdleTimeout = TimeSpan.FromMinutes(1);

        private static readonly TimeSpan WebIdleSweepInterval = TimeSpan.FromSeconds(20);

        private static readonly TimeSpan ReminderWhatsAppPollInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Identity fields are init-only and fixed when the session is created; LastSeenUtc,
        /// IpAddress and UserAgent are settable so they can change afterwards.
        /// </summary>
        private sealed class WebSessionInfo
        {
            public int UserId { get; init; }
            public string Username { get; init; } = "";
            public string Role { get; init; } = "";
            public DateTime CreatedAtUtc { get; init; }
            public DateTime LastSeenUtc { get; set; }
            public string? IpAddress { get; set; }
            public string? UserAgent { get; set; }
        }

        // ============================================================
        // ROUTE MAPPINGS
        // ============================================================

        private static void MapApiQuotesRoutes(WebApplication app)
        {
            app.MapGet("/api/quotes", (HttpContext ctx) =>
            {
                // An unauthenticated caller still gets a JSON array (empty) with status 401, so
                // the body keeps the list shape.
                if (!TryGetWebSession(ctx, out var user, out _))
                    return Results.Json(new List<object>(), statusCode: 401);
                if (!CanSeeStok(user))
                    return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                // A missing "arama" value gives null, so no search filter is passed.
                var arama = ctx.Request.Query["arama"].FirstOrDefault()?.Trim();
                DateTime? start = null, end = null;
                // Dates are parsed with the invariant culture and cut to midnight by .Date. A
                // missing or unparsable value leaves that end of the range null, so it does not
                // filter.
                if (DateTime.TryParse(ctx.Request.Query["start"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var s))
                    start = s.Date;
                if (DateTime.TryParse(ctx.Request.Query["end"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var e))
                    end = e.Date;
                // Each item pairs the quote record with its computed summary totals; both are
                // flattened into one snake_case object per quote.
                var quotes = TeklifHelper.GetAllWithTotals(arama, start, end);
                var data = quotes.Select(x => new
                {
                    id = x.Teklif.Id,
                    cari_id = x.Teklif.CariId,
                    musteri_adi = x.Teklif.MusteriAdi,
                    cari_kodu = x.Teklif.CariKodu,
                    created_at = x.Teklif.CreatedAt,
                    durum = x.Teklif.Durum,
                    genel_indirim_tutar = x.Teklif.GenelIndirimTutar,
                    genel_indirim_yuzde = x.Teklif.GenelIndirimYuzde,
                    kdv_dahil = x.Teklif.KdvDahil,
                    ara_toplam = x.OzetBilgi.AraToplam,
                    kdv_tutari = x.OzetBilgi.KdvToplam,
                    genel_toplam = x.OzetBilgi.GenelToplam,
                    indirim_miktari = x.OzetBilgi.IndirimMiktari,
                    indirimli_toplam = x.OzetBilgi.IndirimliToplam,
                    tamamlanma_odeme_turu = x.Teklif.TamamlanmaOdemeTuru
                }).ToList();
                return Results.Json(data);
            });

            // The {id:long} constraint means a non-numeric id never reaches this handler.
            app.MapGet("/api/quotes/{id:long}", (HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var user, out _))
                    return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(user))
                    return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                var teklif = TeklifHelper.GetById(id);
                if (teklif == null) return Results.NotFound();

                // Lines are fetched in a separate call and nested under "lines"; unlike the list
                // endpoint, this response carries no computed totals.
                var lines = TeklifHelper.GetLines(id).Select(l => new
                {
                    id = l.Id,
                    product_id = l.ProductId,
                    miktar = l.Miktar,
                    birim_fiyat = l.BirimFiyat,
                    indirim_yuzde = l.IndirimYuzde,
                    barkod = l.Barkod,
                    urun_adi = l.UrunAdi,
                    birim_adi = l.BirimAdi,
                    image_path = l.ImagePath,
                    satir_toplam = l.SatirToplam
                }).ToList();

                return Results.Json(new
                {
                    id = teklif.Id,
                    cari_id = teklif.CariId,
                    musteri_adi = teklif.MusteriAdi,
                    cari_kodu = teklif.CariKodu,
                    created_at = teklif.CreatedAt,
                    durum = teklif.Durum,
                    genel_indirim_tutar = teklif.GenelIndirimTutar,
                    genel_indirim_yuzde = teklif.GenelIndirimYuzde,
                    kdv_dahil = teklif.KdvDahil,
                    tamamlanma_odeme_turu = teklif.TamamlanmaOdemeTuru,
                    lines
                });
            });

            // The cast gives the CreateTeklifAsync method group a concrete delegate type to bind.
            app.MapPost("/api/quotes", (Func<HttpContext, Task<IResult>>)CreateTeklifAsync);

            app.MapPut("/api/quotes/{id:long}", UpdateTeklifHandler);

            app.MapDelete("/api/quotes/{id:long}", (HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var user, out _))
                    return Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(user))
                    return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                // A non-positive id is answered with ok=false and status 200, without calling
                // Delete.
                if (id <= 0) return Results.Json(new { ok = false });
                var ok = TeklifHelper.Delete(id);
                // On success error is null; on failure it carries a fixed message, still with
                // status 200.
                return Results.Json(new { ok, error = ok ? (string?)null : "Silinemedi" });
            });

            app.MapPatch("/api/quotes/{id:long}/durum", PostTeklifDurumHandler);

            // format comes from the query string and is optional.
            app.MapGet("/api/quotes/{id:long}/export", (HttpContext ctx, long id, string? format) =>
            {
                if (!TryGetWebSession(ctx, out var user, out var _))
                    return Results.Json(new { error = "Yetkilendirme gerekli" }, statusCode: 401);
                if (!CanSeeStok(user))
                    return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                if (id <= 0) return Results.NotFound();
                // Unknown formats fall back to PDF. For example, "DOCX " becomes "docx", "xlsx"
                // becomes "pdf", and a missing value becomes "pdf".
                var normalized = (format ?? "pdf").Trim().ToLowerInvariant();
                if (normalized != "pdf" && normalized != "docx") normalized = "pdf";

                var bytes = QuoteExportHelper.GenerateBytes(id, normalized);
                // Either a null or an empty byte array is treated as a failed export and answered
                // with 500.
                if (bytes == null || bytes.Length == 0)
                    return Results.Json(new { error = "Teklif export oluşturulamadı" }, statusCode: 500);

                var contentType = normalized == "pdf"
                    ? "application/pdf"
                    : "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                var ext = normalized == "pdf" ? "pdf" : "docx";
                // The quote is loaded again only to name the file; if it is missing, the name
                // falls back to "Teklif".
                var teklif = TeklifHelper.GetById(id);
                var name = teklif?.MusteriAdi ?? "Teklif";
                // Splitting on invalid file-name characters and joining with "_" turns each run of
                // them into one underscore and drops runs at the ends. For example, "A/B:C" for
                // quote 42 gives "Teklif_A_B_C_42.pdf". A name made only of invalid characters
                // gives "Teklif__42.pdf".
                var safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                var fileName = $"Teklif_{safeName}_{id}.{ext}";
                return Results.File(bytes, contentType, fileName);
            });
        }

        private static void MapApiLogsInfoAuthRoutes(WebApplication app)
        {
            // skip and take bind from the query string and default to 0 and 100.
            app.MapGet("/api/logs", (HttpContext ctx, int? userId, string? actionType, string? entityType, string? startDate, string? endDate, string? search, int skip = 0, int take = 100) =>
            {
                if (!TryGetWebSession(ctx, out var user, out _))
                    return Results.Json(new { logs = Array.Empty<object>(), total = 0 }, statusCode: 401);
                if (!CanSeeUsers(user))
                    return Results.Json(new { logs = Array.Empty<object>(), total = 0, error = "Yetkiniz yok" }, statusCode: 403);
                DateTime? start = null, end = null;
                // No culture is passed here, so these dates parse with the server's current
                // culture, unlike the quote endpoints. The start value keeps any time given, while
                // the end value is moved to 23:59:59 of its day so that day is included.
                if (!string.IsNullOrWhiteSpace(startDate) && DateTime.TryParse(startDate, out var sd)) start = sd;
                if (!string.IsNullOrWhiteSpace(endDate) && DateTime.TryParse(endDate, out var ed)) end = ed.Date.AddDays(1).AddSeconds(-1);

                var list = LogHelper.GetLogs(userId, actionType, entityType, null, start, end, search, skip, take);
                // The count uses the same filters but no paging, so total is the full match count
                // whatever skip and take are.
                var total = LogHelper.GetLogCount(userId, actionType, entityType, null, start, end, search);
                // Only CreatedAt is reformatted, as "yyyy-MM-dd HH:mm:ss" text; every other field
                // passes through unchanged.
                return Results.Json(new { logs = list.Select(l => new { l.Id, l.UserId, l.Username, l.ActionType, l.EntityType, l.EntityId, l.EntityName, l.Description, l.OldValues, l.NewValues, l.ChangesSummary, l.IpAddress, l.UserAgent, CreatedAt = l.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") }).ToList(), total });
            });

            app.MapGet("/api/logs/{id:int}", (HttpContext ctx, int id) =>
            {
                if (!TryGetWebSession(ctx, out var user, out _))
                    return Results.Json(new { }, statusCode: 401);
                if (!CanSeeUsers(user))
                    return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                var log = LogHelper.GetLogById(id);
                if (log == null) return Results.Json(new { }, statusCode: 404);
                return Results.Json(new { log.Id, log.UserId, log.Username, log.ActionType, log.EntityType, log.EntityId, log.EntityName, log.Description, log.OldValues, log.NewValues, log.ChangesSummary, log.IpAddress, log.UserAgent, CreatedAt = log.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") });
            });

            // This endpoint performs no session check.
            app.MapGet("/api/info", () =>
            {
                var code = Instance.ShareCode;
                return Results.Json(new { app = "M-Storage", shareCode = code });
            });

            app.MapPost("/api/auth/login", async (HttpContext ctx) =>
            {
                // The body is read as raw text and parsed by hand, not bound to a model.
                using var reader = new System.IO.StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                
                string? username = null, password = null;
                try
                {
                    // Malformed JSON, or a property that is not a string (GetString throws), is
                    // swallowed. The affected values stay null and the request gets the
                    // missing-credentials reply.
                    var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("username", out var uProp))
                        username = uProp.GetString();
                    if (doc.RootElement.TryGetProperty("password", out var pProp))
                        password = pProp.GetString();
                }
                catch { }
                
                // Validation and credential failures both return status 200 with success=false;
                // only the message differs.
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                    return Results.Json(new { success = false, message = "Kullanıcı adı ve şifre gerekli" });
                
                if (ValidateWebCredentials(username, password))
                {
                    // The role is looked up once at login and stored with the username as
                    // "username|role" under the token.
                    var role = UserHelper.GetRole(username);
                    var token = Guid.NewGuid().ToString("N");
                    TokenStore[token] = $"{username}|{role}";
                    var logUser = UserHelper.GetByUsername(username);
                    // If the user record cannot be found, the log entry uses user id -1.
                    LogHelper.LogLogin(logUser != null ? (int)logUser.Id : -1, username, ctx.Connection.RemoteIpAddress?.ToString(), (string?)ctx.Request.Headers.UserAgent);
                    return Results.Json(new { success = true, token });
                }
                
                return Results.Json(new { success = false, message = "Kullanıcı adı veya şifre hatalı" });
            });

            app.MapPost("/api/auth/logout", (HttpContext ctx) =>
            {
                // Without a valid session, logout still answers 200 and neither writes a log entry
                // nor touches the token store.
                if (!TryGetWebSession(ctx, out _, out var u))
                    return Results.Ok();
                var logUser = UserHelper.GetByUsername(u ?? "");
                LogHelper.LogLogout(logUser != null ? (int)logUser.Id : -1, u ?? "?", ctx.Connection.RemoteIpAddress?.ToString(), (string?)ctx.Request.Headers.UserAgent);
                var authHeader = ctx.Request.Headers.Authorization.ToString();
                if (authHeader != null && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    // raw[7..] skips the seven characters of "Bearer " (matched
                    // case-insensitively); the remainder is trimmed and removed from TokenStore.
                    var raw = authHeader; var token = raw[7..].Trim();
                    TokenStore.TryRemove(token, out _);
                }
                return Results.Ok();
            });
        }

        /// <summary>
        /// Geçerli oturum varsa uygulama sayfasını döner; yoksa köke yönlendirir.
        /// </summary>
        private static IResult ServeWebSpaOrRedirect(HttpContext ctx)
        {
            // This page check uses TryGetWebUser, not the TryGetWebSession used by the API routes.
            if (!TryGetWebUser(ctx, out _))
                return Results.Redirect("/");

            return Results.Content(GetAppHtml(), "text/html; charset=utf-8");
        }


        private readonly object _lock = new();

        private void ParseTunnelUrl(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var m = Regex.Match(text, @"https://[^\s""'\]>\)]+\.trycloudflare\.com", RegexOptions.IgnoreCase);
            // Only the first captured URL is kept: once _tunnelUrl is set, later matches are
            // ignored and OnStateChanged is not raised again.
            if (m.Success && _tunnelUrl == null)
            {
                _tunnelUrl = m.Value.TrimEnd('.');
                OnStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Alpha is dropped and each channel becomes two uppercase hex digits; for example, R=255,
        /// G=128, B=0 gives "#FF8000".
        /// </summary>
        internal static string ColorToHex(System.Windows.Media.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>
        /// Builds an anonymous camelCase object for JSON output. A null Description becomes an
        /// empty string; every other value, including the formatted and derived status fields, is
        /// copied from the ReminderInfo as is.
        /// </summary>
        internal static object ReminderToWebDto(ReminderInfo r) => new
        {
            id = r.Id,
            title = r.Title,
            description = r.Description ?? "",
            remindAt = r.RemindAt,
            remindAtFormatted = r.RemindAtFormatted,
            createdAt = r.CreatedAt,
            createdAtFormatted = r.CreatedAtFormatted,
            completedAt = r.CompletedAt,
            completedAtFormatted = r.CompletedAtFormatted,
            isCompleted = r.IsCompleted,
            isExpired = r.IsExpired,
            isDue = r.IsDue,
            status = r.Status,
            whatsappPhoneDigits = r.WhatsappPhoneDigits,
            whatsappDisplayName = r.WhatsappDisplayName,
            whatsappTargetDisplay = r.WhatsappTargetDisplay,
            whatsappNotifiedAt = r.WhatsappNotifiedAt,
            whatsappPermanentFail = r.WhatsappPermanentFail,
            repeatDays = r.RepeatDays,
            repeatMonths = r.RepeatMonths,
            repeatYears = r.RepeatYears,
            repeatDisplay = r.RepeatDisplay,
            isRecurring = r.IsRecurring
        };

        /// <summary>
        /// The camelCase name is tried first, and the snake_case name only if the camelCase one is
        /// absent or not a number. Negative values are clamped to 0, and non-numeric kinds such as
        /// the string "3" count as absent, giving 0. For example, {"repeatDays": -4, "repeat_days":
        /// 7} returns 0, because the numeric camelCase value wins. GetInt32 throws for numbers that
        /// do not fit an Int32, such as 2.5.
        /// </summary>
        internal static int ParseRemRepeatInt(JsonElement root, string camel, string snake)
        {
            if (root.TryGetProperty(camel, out var j) && j.ValueKind == JsonValueKind.Number)
                return Math.Max(0, j.GetInt32());
            if (root.TryGetProperty(snake, out var j2) && j2.ValueKind == JsonValueKind.Number)
                return Math.Max(0, j2.GetInt32());
            return 0;
        }
    }
}
