/*
 * Registers the web JSON endpoints that list, add, rename and delete product categories, units and
 * tax rates, all inside one static mapping method. Every handler follows the same sequence: check
 * the web session (401), check the role with CanSeeStok (403), check the route id where there is
 * one, read and validate the JSON body, then hand the values to the matching helper in
 * ElroVio.Data. Write endpoints report their outcome as an ok flag in the JSON body. Validation
 * failures and caught exceptions come back with the default 200 status and ok = false, so clients
 * must read ok rather than rely on the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.AspNetCore.Builder;
namespace ElroVio.Services
{
    public partial class ShareService
    {
        /// <summary>
        /// Must be called on the WebApplication before it starts serving, since routes are only
        /// added here. Each resource gets a GET collection route, a POST collection route, and
        /// PUT/DELETE routes keyed by a numeric id.
        /// </summary>
        private static void MapApiCategoriesUnitsTaxRoutes(Microsoft.AspNetCore.Builder.WebApplication app)
        {
            // Returns a bare array of { id, name } objects, so a client can bind the response
            // directly to a list.
            app.MapGet("/api/categories", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                // The session check runs before the role check. An unauthenticated caller
                // therefore always gets 401, even if its role would also have failed. On this GET
                // the 401 body is an empty array, which keeps the response shape the same as a
                // successful list.
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new List<object>(), statusCode: 401);
                // A signed-in user whose role fails CanSeeStok gets 403 with an error object
                // instead of an array.
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                return Microsoft.AspNetCore.Http.Results.Json(ElroVio.Data.CategoryHelper.GetAll()
                    .Select(c => new { id = c.Id, name = c.Name }).ToList());
            });

            // Creates a category from a body like { "name": "Drinks" }. The name is trimmed before
            // it is validated and stored.
            app.MapPost("/api/categories", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                try
                {
                    // The request body is read in full as text and then parsed. An empty or
                    // malformed body makes JsonDocument.Parse throw, and the catch below turns
                    // that into { ok = false }.
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    // A missing "name" or a JSON null both become "". A non-string value such as 5
                    // makes GetString throw, which the catch handles. If the root is not an
                    // object, TryGetProperty throws, which the catch also handles.
                    var name = root.TryGetProperty("name", out var nEl) ? (nEl.GetString()?.Trim() ?? "") : "";
                    // Whitespace-only input is trimmed to "" first, so "   " is rejected here with
                    // the name-required error.
                    if (string.IsNullOrEmpty(name))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Ad girin" });
                    // A false result from Add is reported to the client as a duplicate name, so
                    // Add returning false is taken to mean the name already exists.
                    var ok = ElroVio.Data.CategoryHelper.Add(name);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok, error = ok ? (string?)null : "Bu isim zaten var" });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // The {id:long} constraint means a non-numeric id such as /api/categories/abc matches
            // no route at all, so this handler never sees it.
            app.MapPut("/api/categories/{id:long}", async (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                // Zero and negative ids are refused before the body is read, and the response
                // carries no error text.
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    var name = root.TryGetProperty("name", out var nEl) ? (nEl.GetString()?.Trim() ?? "") : "";
                    if (string.IsNullOrEmpty(name))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Ad girin" });
                    // Only the trimmed name is sent to Update. Whatever else the body contains is
                    // ignored.
                    var ok = ElroVio.Data.CategoryHelper.Update(id, name);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // Delete reads no body, so it has no try/catch. Any exception from
            // CategoryHelper.Delete propagates out of the handler.
            app.MapDelete("/api/categories/{id:long}", (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                // The helper's boolean is passed through unchanged as ok.
                var ok = ElroVio.Data.CategoryHelper.Delete(id);
                return Microsoft.AspNetCore.Http.Results.Json(new { ok });
            });

            // Unit items add a symbol. A null symbol is sent as "" so clients always receive a
            // string.
            app.MapGet("/api/units", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new List<object>(), statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                return Microsoft.AspNetCore.Http.Results.Json(ElroVio.Data.UnitHelper.GetAll()
                    .Select(u => new { id = u.Id, name = u.Name, symbol = u.Symbol ?? "" }).ToList());
            });

            // Creates a unit from { "name": ..., "symbol": ... }. Only the name is required, and a
            // missing or null symbol is passed as "".
            app.MapPost("/api/units", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    // Local reader shared by both fields. It trims string values and maps absence
                    // or JSON null to "". For example, { "name": " kg " } gives "kg", and {
                    // "symbol": null } gives "".
                    string Str(string key) => root.TryGetProperty(key, out var el) ? (el.GetString()?.Trim() ?? "") : "";
                    var name = Str("name");
                    if (string.IsNullOrEmpty(name))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Ad girin" });
                    // Unlike categories, a false result here gets no error text, only ok = false.
                    var ok = ElroVio.Data.UnitHelper.Add(name, Str("symbol"));
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // Unit ids are bound as int with {id:int}. A value beyond the int range therefore
            // fails the route match, while the category and tax routes accept long ids.
            app.MapPut("/api/units/{id:int}", async (Microsoft.AspNetCore.Http.HttpContext ctx, int id) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    string Str(string key) => root.TryGetProperty(key, out var el) ? (el.GetString()?.Trim() ?? "") : "";
                    var name = Str("name");
                    if (string.IsNullOrEmpty(name))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Ad girin" });
                    // Name and symbol are both replaced. Omitting "symbol" in the body sends ""
                    // rather than keeping the stored symbol.
                    var ok = ElroVio.Data.UnitHelper.Update(id, name, Str("symbol"));
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // Same id guard as the update route. The call to UnitHelper.Delete is not wrapped in a
            // try block.
            app.MapDelete("/api/units/{id:int}", (Microsoft.AspNetCore.Http.HttpContext ctx, int id) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                var ok = ElroVio.Data.UnitHelper.Delete(id);
                return Microsoft.AspNetCore.Http.Results.Json(new { ok });
            });

            // Tax rates are returned as { id, name, rate }, with rate taken directly from the
            // stored value.
            app.MapGet("/api/tax-rates", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new List<object>(), statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                return Microsoft.AspNetCore.Http.Results.Json(ElroVio.Data.TaxRateHelper.GetAll()
                    .Select(t => new { id = t.Id, name = t.Name, rate = t.Rate }).ToList());
            });

            // Creates a tax rate from { "name": ..., "rate": ... }. Only a missing name is
            // rejected, so a missing rate is stored as 0.
            app.MapPost("/api/tax-rates", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    var name = root.TryGetProperty("name", out var nEl) ? (nEl.GetString()?.Trim() ?? "") : "";
                    // Rate is read only when it is a JSON number. A quoted value such as "18", or
                    // null, or absence all fall back to 0 without an error, so { "name": "VAT",
                    // "rate": "18" } is saved with rate 0.
                    double rate = root.TryGetProperty("rate", out var rEl) && rEl.ValueKind == JsonValueKind.Number ? rEl.GetDouble() : 0;
                    // The name is checked after rate has been read. Both fields are pulled from
                    // the body before validation decides anything.
                    if (string.IsNullOrEmpty(name))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Ad girin" });
                    var ok = ElroVio.Data.TaxRateHelper.Add(name, rate);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // Update replaces both fields. Omitting "rate" or sending it as a string overwrites
            // the stored rate with 0, following the same rule as the POST route.
            app.MapPut("/api/tax-rates/{id:long}", async (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    var name = root.TryGetProperty("name", out var nEl) ? (nEl.GetString()?.Trim() ?? "") : "";
                    // No range check is applied to rate, so negative values or values above 100
                    // reach TaxRateHelper.Update unchanged.
                    double rate = root.TryGetProperty("rate", out var rEl) && rEl.ValueKind == JsonValueKind.Number ? rEl.GetDouble() : 0;
                    if (string.IsNullOrEmpty(name))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Ad girin" });
                    var ok = ElroVio.Data.TaxRateHelper.Update(id, name, rate);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // The guard order matches every other delete route: session, then role, then id
            // greater than zero, then the helper call.
            app.MapDelete("/api/tax-rates/{id:long}", (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var wRol, out _))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(wRol))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                // ok reflects only what TaxRateHelper.Delete returns. A missing id and a refused
                // delete both look the same to the client.
                var ok = ElroVio.Data.TaxRateHelper.Delete(id);
                return Microsoft.AspNetCore.Http.Results.Json(new { ok });
            });
        }
    }
}
