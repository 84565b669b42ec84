/*
 * Registers HTTP JSON endpoints for two resources: cari records, handled through TedarikciHelper,
 * and reminders, handled through ReminderHelper. Every handler first resolves a web session with
 * TryGetWebSession and returns 401 without one, then returns 403 unless CanSeeStok allows the
 * user, so both groups share one permission gate. Read endpoints project helper results into
 * anonymous JSON objects. Write endpoints read the raw body, parse it with JsonDocument, trim the
 * string fields and pass them to a helper, then report the outcome as an ok flag. Both Map methods
 * only add route registrations to the WebApplication they receive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.IO.Enumeration;
using System.Windows;
using ElroVio.Data;
using ElroVio.Views;
#pragma warning disable CA1416
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Win32;
using Visibility = System.Windows.Visibility;
namespace ElroVio.Services
{
public partial class ShareService
{
#region "Cariler JSON API"
/// <summary>
/// Registers six cari routes: full list, paged list, net receivable, create, update and delete.
/// </summary>
private static void MapApiCarilerRoutes(WebApplication app)
{
app.MapGet("/api/cariler", (HttpContext ctx) =>
{
// Unlike the other handlers, the 401 here returns an empty array, so a client that expects a list
// still receives one.
if (!TryGetWebSession(ctx, out var u, out _))
	return Results.Json(new List<object>(), statusCode: 401);
if (!CanSeeStok(u))
	return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
// A missing arama parameter gives null, but a whitespace-only value becomes an empty string rather
// than null, unlike the paged route.
var arama = ctx.Request.Query["arama"].FirstOrDefault()?.Trim();
var list = TedarikciHelper.GetAllForList(arama);
// siraNo is the 1-based position in the returned list. Null text fields become "", and a missing
// cariTipi defaults to "Müşteri".
var data = list.Select((c, i) => new
{
	id = c.Id,
	unvan = c.Unvan,
	adres = c.Adres ?? "",
	telefon = c.Telefon ?? "",
	cariKodu = c.CariKodu ?? "",
	cariTipi = c.CariTipi ?? "Müşteri",
	kisaAd = c.KisaAd ?? "",
	email = c.Email ?? "",
	notlar = c.Notlar ?? "",
	paraBirimi = c.ParaBirimi ?? "",
	createdAtFormatted = c.CreatedAtFormatted,
	siraNo = i + 1
}).ToList();
return Results.Json(data);
});
app.MapGet("/api/cariler/paged", (HttpContext ctx, int skip = 0, int take = 200, string? arama = null) =>
{
	if (!TryGetWebSession(ctx, out var u, out _))
		return Results.Json(new { total = 0, items = new List<object>() }, statusCode: 401);
	if (!CanSeeStok(u))
		return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
	// Out-of-range paging values are clamped rather than rejected: skip=-5 becomes 0, take=5000
	// becomes 1000 and take=0 becomes 1.
	skip = Math.Max(0, skip);
	take = Math.Clamp(take, 1, 1000);
	var arama2 = (arama ?? "").Trim();
	// A blank search is normalized to null, so it behaves the same as no filter.
	var list = TedarikciHelper.GetAllForList(string.IsNullOrWhiteSpace(arama2) ? null : arama2);
	// total counts the whole filtered list before paging. Paging happens in memory after the
	// helper has returned every matching row.
	var total = list.Count;
	// Row numbers continue across pages: with skip=200, the first item on the page gets siraNo
	// 201.
	var page = list.Skip(skip).Take(take).Select((c, i) => new
	{
		id = c.Id,
		unvan = c.Unvan,
		adres = c.Adres ?? "",
		telefon = c.Telefon ?? "",
		cariKodu = c.CariKodu ?? "",
		cariTipi = c.CariTipi ?? "Müşteri",
		kisaAd = c.KisaAd ?? "",
		email = c.Email ?? "",
		notlar = c.Notlar ?? "",
		paraBirimi = c.ParaBirimi ?? "",
		createdAtFormatted = c.CreatedAtFormatted,
		siraNo = skip + i + 1
	}).ToList();
	return Results.Json(new { total, items = page });
});
app.MapGet("/api/cariler/{id:long}/net-vadeli-alacak", (HttpContext ctx, long id) =>
{
	if (!TryGetWebSession(ctx, out var u, out _))
		return Results.Json(new { ok = false }, statusCode: 401);
	if (!CanSeeStok(u))
		return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
	// An invalid id returns status 200 with ok=false rather than an error status. The {id:long}
	// constraint already rejects non-numeric ids.
	if (id <= 0)
		return Results.Json(new { ok = false, error = "Geçersiz cari" });
	var kalan = CariAlacakHesap.KalanAlacak(id);
	return Results.Json(new { ok = true, net_vadeli_alacak = kalan });
});
app.MapPost("/api/cariler", async (HttpContext ctx) =>
{
	if (!TryGetWebSession(ctx, out var u, out _))
		return Results.Json(new { ok = false }, statusCode: 401);
	if (!CanSeeStok(u))
		return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
	try
	{
		// Invalid JSON makes JsonDocument.Parse throw, which the catch turns into ok=false with
		// "Hata" at status 200.
		using var reader = new StreamReader(ctx.Request.Body);
		var body = await reader.ReadToEndAsync();
		var doc = JsonDocument.Parse(body);
		// A missing or JSON-null unvan becomes "". A non-string value makes GetString throw and
		// ends in the catch.
		var unvan = (doc.RootElement.TryGetProperty("unvan", out var uv) ? uv.GetString() : "") ?? "";
		unvan = unvan.Trim();
		// Optional fields stay null when absent and are trimmed when present.
		var adres = doc.RootElement.TryGetProperty("adres", out var a) ? a.GetString()?.Trim() : null;
		var telefon = doc.RootElement.TryGetProperty("telefon", out var t) ? t.GetString()?.Trim() : null;
		var cariTipi = doc.RootElement.TryGetProperty("cariTipi", out var ct) ? ct.GetString()?.Trim() : null;
		var kisaAd = doc.RootElement.TryGetProperty("kisaAd", out var ka) ? ka.GetString()?.Trim() : null;
		var email = doc.RootElement.TryGetProperty("email", out var em) ? em.GetString()?.Trim() : null;
		var notlar = doc.RootElement.TryGetProperty("notlar", out var n) ? n.GetString()?.Trim() : null;
		var paraBirimi = doc.RootElement.TryGetProperty("paraBirimi", out var pb) ? pb.GetString()?.Trim() : null;
		if (string.IsNullOrWhiteSpace(unvan)) return Results.Json(new { ok = false, error = "Ünvan girin" });
		// A non-positive id from Add means the insert failed. That case is reported as ok=false,
		// id null and "Eklenemedi".
		var id = TedarikciHelper.Add(unvan, adres, telefon, cariTipi, kisaAd, email, notlar, paraBirimi);
		return Results.Json(new { ok = id > 0, id = id > 0 ? id : (long?)null, error = id <= 0 ? "Eklenemedi" : null });
	}
	catch { return Results.Json(new { ok = false, error = "Hata" }); }
});
app.MapPut("/api/cariler/{id:long}", async (HttpContext ctx, long id) =>
{
	if (!TryGetWebSession(ctx, out var u, out _))
		return Results.Json(new { ok = false }, statusCode: 401);
	if (!CanSeeStok(u))
		return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
	// A non-positive id returns ok=false without reading the body.
	if (id <= 0) return Results.Json(new { ok = false });
	try
	{
		using var reader = new StreamReader(ctx.Request.Body);
		var body = await reader.ReadToEndAsync();
		var doc = JsonDocument.Parse(body);
		// The body is parsed exactly as in the create route, and unvan is again required.
		var unvan = (doc.RootElement.TryGetProperty("unvan", out var uv) ? uv.GetString() : "") ?? "";
		unvan = unvan.Trim();
		var adres = doc.RootElement.TryGetProperty("adres", out var a) ? a.GetString()?.Trim() : null;
		var telefon = doc.RootElement.TryGetProperty("telefon", out var t) ? t.GetString()?.Trim() : null;
		var cariTipi = doc.RootElement.TryGetProperty("cariTipi", out var ct) ? ct.GetString()?.Trim() : null;
		var kisaAd = doc.RootElement.TryGetProperty("kisaAd", out var ka) ? ka.GetString()?.Trim() : null;
		var email = doc.RootElement.TryGetProperty("email", out var em) ? em.GetString()?.Trim() : null;
		var notlar = doc.RootElement.TryGetProperty("notlar", out var n) ? n.GetString()?.Trim() : null;
		var paraBirimi = doc.RootElement.TryGetProperty("paraBirimi", out var pb) ? pb.GetString()?.Trim() : null;
		if (string.IsNullOrWhiteSpace(unvan)) return Results.Json(new { ok = false, error = "Ünvan girin" });
		var ok = TedarikciHelper.Update(id, unvan, adres, telefon, cariTipi, kisaAd, email, notlar, paraBirimi);
		return Results.Json(new { ok });
	}
	catch { return Results.Json(new { ok = false }); }
});
app.MapDelete("/api/cariler/{id:long}", (HttpContext ctx, long id) =>
{
	if (!TryGetWebSession(ctx, out var u, out _))
		return Results.Json(new { ok = false }, statusCode: 401);
	if (!CanSeeStok(u))
		return Results.Json(new { ok = false }, statusCode: 403);
	if (id <= 0) return Results.Json(new { ok = false });
	// The helper's boolean result is returned directly as ok.
	var ok = TedarikciHelper.Delete(id);
	return Results.Json(new { ok });
});
}
#endregion
#region "Hatirlatmalar JSON API (son dakika notu)"
/// <summary>
/// Registers four reminder routes: list, create, complete and delete.
/// </summary>
private static void MapApiRemindersRoutes(WebApplication app)
{
app.MapGet("/api/reminders", (HttpContext ctx, int dueOnly = 0) =>
{
if (!TryGetWebSession(ctx, out var u, out _))
	return Results.Json(new List<object>(), statusCode: 401);
if (!CanSeeStok(u))
	return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
// Only dueOnly=1 selects GetDueOpen; any other value returns every reminder. Each item is shaped
// by ReminderToWebDto.
var list = dueOnly == 1 ? ReminderHelper.GetDueOpen() : ReminderHelper.GetAll();
return Results.Json(list.Select(ReminderToWebDto).ToList());
});
app.MapPost("/api/reminders", async (HttpContext ctx) =>
{
if (!TryGetWebSession(ctx, out var u, out _))
	return Results.Json(new { ok = false }, statusCode: 401);
if (!CanSeeStok(u))
	return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
try
{
	using var reader = new StreamReader(ctx.Request.Body);
	var body = await reader.ReadToEndAsync();
	var doc = JsonDocument.Parse(body);
	// A missing or null title becomes "", which the check below rejects.
	var title = (doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() : "")?.Trim() ?? "";
	var desc = doc.RootElement.TryGetProperty("description", out var desc2) ? desc2.GetString()?.Trim() : null;
	// DateTime.MinValue is the sentinel for no valid date. It remains when remindAt is missing, is
	// not a string, is blank or fails to parse.
	var remindAt = DateTime.MinValue;
	if (doc.RootElement.TryGetProperty("remindAt", out var ra) && ra.ValueKind == JsonValueKind.String)
	{
		var s = ra.GetString()?.Trim() ?? "";
		// RoundtripKind is tried first so that a trailing Z or an offset keeps its kind.
		// AssumeLocal is the fallback. A failed TryParse writes default(DateTime), which equals
		// MinValue, so when both attempts fail the request is rejected.
		if (s.Length > 0 && !DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out remindAt))
			DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out remindAt);
	}
	if (string.IsNullOrWhiteSpace(title)) return Results.Json(new { ok = false, error = "Başlık girin" });
	// The title check runs before the date check, so a request missing both reports only the title
	// error.
	if (remindAt == DateTime.MinValue) return Results.Json(new { ok = false, error = "Hatırlatma tarihi geçersiz" });
	// The camelCase key wins. The snake_case key is read only when the camelCase one is absent or
	// not a string. Values that are not strings are ignored here instead of causing an exception.
	var waDigits = doc.RootElement.TryGetProperty("whatsappPhoneDigits", out var wd) && wd.ValueKind == JsonValueKind.String
		? wd.GetString()?.Trim() : null;
	if (waDigits == null && doc.RootElement.TryGetProperty("whatsapp_phone_digits", out var wd2) && wd2.ValueKind == JsonValueKind.String)
		waDigits = wd2.GetString()?.Trim();
	var waName = doc.RootElement.TryGetProperty("whatsappDisplayName", out var wn) && wn.ValueKind == JsonValueKind.String
		? wn.GetString()?.Trim() : null;
	if (waName == null && doc.RootElement.TryGetProperty("whatsapp_display_name", out var wn2) && wn2.ValueKind == JsonValueKind.String)
		waName = wn2.GetString()?.Trim();
	// Each repeat interval accepts either a camelCase or a snake_case property name, which are
	// passed to ParseRemRepeatInt.
	var rd = ParseRemRepeatInt(doc.RootElement, "repeatDays", "repeat_days");
	var rm = ParseRemRepeatInt(doc.RootElement, "repeatMonths", "repeat_months");
	var ry = ParseRemRepeatInt(doc.RootElement, "repeatYears", "repeat_years");
	// waName is passed last, after the three repeat values, in Add's parameter order.
	var id = ReminderHelper.Add(title, desc, remindAt, waDigits, rd, rm, ry, waName);
	// As with cari creation, a non-positive id is reported as failure with "Eklenemedi".
	return Results.Json(new { ok = id > 0, id = id > 0 ? id : (long?)null, error = id <= 0 ? "Eklenemedi" : null });
}
catch { return Results.Json(new { ok = false, error = "Hata" }); }
});
app.MapPost("/api/reminders/{id:long}/complete", (HttpContext ctx, long id) =>
{
if (!TryGetWebSession(ctx, out var u, out _))
	return Results.Json(new { ok = false }, statusCode: 401);
if (!CanSeeStok(u))
	return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
if (id <= 0) return Results.Json(new { ok = false });
// The boolean returned by Complete becomes the ok flag, and the response status is 200 whether it
// is true or false.
return Results.Json(new { ok = ReminderHelper.Complete(id) });
});
app.MapDelete("/api/reminders/{id:long}", (HttpContext ctx, long id) =>
{
if (!TryGetWebSession(ctx, out var u, out _))
	return Results.Json(new { ok = false }, statusCode: 401);
if (!CanSeeStok(u))
	return Results.Json(new { ok = false }, statusCode: 403);
if (id <= 0) return Results.Json(new { ok = false });
return Results.Json(new { ok = ReminderHelper.Delete(id) });
});
}
#endregion
}
}
