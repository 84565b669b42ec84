/*
 * Registers the stock and product web API: product listing, paging, lookup, create, update and
 * delete, stock decrease and return, sales-cart reports, sale logging, and product image download
 * and upload. Nearly every handler checks the web session first (401) and then CanSeeStok (403).
 * The log endpoint checks only the session, and the image download turns both failures into 404.
 * Write handlers read the raw body into a JsonDocument and turn fields into ProductInsertDto or
 * scalar arguments for ProductHelper. Upload stores files under DataDirectory/product_images and
 * returns a relative path that clients can send as image_path; the image download resolves stored
 * paths and confines them with IsInsideProductImagesDirectory.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using ElroVio.Data;
using System.Linq;

namespace ElroVio.Services
{
    public partial class ShareService
    {
        /// <summary>
        /// Tells whether a path, once normalized, lies under DataDirectory/product_images. The
        /// image download uses it so a stored ImagePath cannot resolve to a file outside that
        /// folder.
        /// </summary>
        private static bool IsInsideProductImagesDirectory(string path)
        {
            var baseDir = Path.GetFullPath(Path.Combine(ElroVio.Data.DatabaseContext.DataDirectory, "product_images"));
            // The trailing separator matters for the prefix test. Without it, base
            // "/data/product_images" would also match "/data/product_images_old/x.png"; with it,
            // only entries inside the folder pass.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar)) baseDir += Path.DirectorySeparatorChar;
            // GetFullPath collapses "." and ".." segments, so "product_images/../other.db"
            // normalizes outside the base and fails. A relative input resolves against the
            // process's current directory.
            var full = Path.GetFullPath(path);
            // The prefix test ignores case, so "Product_Images" under the data directory also
            // counts as inside.
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ürün API endpoint'leri.</summary>
        private static void MapApiStockProductRoutes(Microsoft.AspNetCore.Builder.WebApplication app)
        {
            // Full product list. Query parameters bind with defaults skip=0, take=5000 and
            // light=0. Without a session the 401 body is an empty array, so clients expecting a
            // list still get one.
            app.MapGet("/api/products", (Microsoft.AspNetCore.Http.HttpContext ctx, int skip = 0, int take = 5000, int light = 0) =>
            {
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new List<object>(), statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                // A negative skip becomes 0, so skip=-10 returns from the first product.
                skip = Math.Max(0, skip);
                // Clamps take to 1..20000, e.g. take=0 becomes 1 and take=50000 becomes 20000.
                take = Math.Clamp(take, 1, 20000);
                // Only the exact value 1 enables light mode; light=2 still returns serial numbers.
                var isLight = light == 1;
                // GetAll loads every product and paging then runs in memory, so each call reads
                // the whole set whatever skip and take are. In light mode seri_numaralari is
                // emitted as null instead of the list.
                var products = ElroVio.Data.ProductHelper.GetAll().Skip(skip).Take(take).Select(p => new
                {
                    id = p.Id,
                    barkod = p.Barkod,
                    marka = p.Marka,
                    model = p.Model,
                    aciklama = p.Aciklama,
                    kategori_id = p.KategoriId,
                    kategori_adi = p.KategoriAdi,
                    birim_id = p.BirimId,
                    birim_adi = p.BirimAdi,
                    tedarikci_id = p.TedarikciId,
                    miktar = p.Miktar,
                    min_stok_seviyesi = p.MinStokSeviyesi,
                    alis_fiyati = p.AlisFiyati,
                    satis_fiyati = p.SatisFiyati,
                    vergi_orani_id = p.VergiOraniId,
                    vergi_orani_adi = p.VergiOraniAdi,
                    image_path = p.ImagePath,
                    created_at = p.CreatedAt,
                    seri_numaralari = isLight ? (List<string>?)null : p.SeriNumaralari
                }).ToList();
                // The response is a bare JSON array with no total; the paged route below returns
                // the count.
                return Microsoft.AspNetCore.Http.Results.Json(products);
            });

            /// <summary>Sayfalı liste + toplam — hafif tablo modu (light=1).</summary>
            app.MapGet("/api/products/paged", (Microsoft.AspNetCore.Http.HttpContext ctx, int skip = 0, int take = 200, int light = 1, string? arama = null) =>
            {
                // Paged list returning { total, items }. Here light defaults to 1, unlike the
                // plain list. The 401 body keeps the same shape with total 0.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { total = 0, items = new List<object>() }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                skip = Math.Max(0, skip);
                // The page size limit is 1000 here, e.g. take=5000 becomes 1000.
                take = Math.Clamp(take, 1, 1000);
                var isLight = light == 1;
                // A null search term becomes an empty string and surrounding spaces are trimmed.
                var q = (arama ?? "").Trim();
                List<ElroVio.Data.ProductInfo> page;
                int total;
                // The full branch pages the in-memory list of all products; the search term q is
                // passed only to GetPagedLight on the light branch.
                if (!isLight)
                {
                    var all = ElroVio.Data.ProductHelper.GetAll();
                    page = all.Skip(skip).Take(take).ToList();
                    // total counts every product regardless of paging. With 1234 products,
                    // skip=200 and take=200, the result is 200 items and a total of 1234.
                    total = all.Count;
                }
                else
                {
                    (page, total) = ElroVio.Data.ProductHelper.GetPagedLight(q, skip, take);
                }
                // seri_adet is taken from SeriNumaralari and is 0 when that list is null. In light
                // mode the list itself goes out as null, so the count is the only serial data the
                // client gets.
                var items = page.Select(p => new
                {
                    id = p.Id,
                    barkod = p.Barkod,
                    marka = p.Marka,
                    model = p.Model,
                    aciklama = p.Aciklama,
                    kategori_id = p.KategoriId,
                    kategori_adi = p.KategoriAdi,
                    birim_id = p.BirimId,
                    birim_adi = p.BirimAdi,
                    tedarikci_id = p.TedarikciId,
                    miktar = p.Miktar,
                    min_stok_seviyesi = p.MinStokSeviyesi,
                    alis_fiyati = p.AlisFiyati,
                    satis_fiyati = p.SatisFiyati,
                    vergi_orani_id = p.VergiOraniId,
                    vergi_orani_adi = p.VergiOraniAdi,
                    image_path = p.ImagePath,
                    created_at = p.CreatedAt,
                    seri_adet = p.SeriNumaralari?.Count ?? 0,
                    seri_numaralari = isLight ? (List<string>?)null : p.SeriNumaralari
                }).ToList();
                // The names total and items become the JSON property names.
                return Microsoft.AspNetCore.Http.Results.Json(new { total, items });
            });

            /// <summary>Satış sepetleri — tarih aralığı.</summary>
            app.MapGet("/api/reports/sales-carts", (Microsoft.AspNetCore.Http.HttpContext ctx, string? startDate, string? endDate, int take = 250) =>
            {
                // Sales-cart report over a date range, with at most take carts. Auth failures
                // return 401 or 403 before any query runs.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                // Dates are parsed with the invariant culture. A blank or unparsable value stays
                // null instead of failing the request, so the helper gets an open bound on that
                // side.
                DateTime? start = null, end = null;
                // .Date truncates a value that has a time part to midnight of the same day.
                if (!string.IsNullOrWhiteSpace(startDate) && DateTime.TryParse(startDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sd))
                    start = sd.Date;
                if (!string.IsNullOrWhiteSpace(endDate) && DateTime.TryParse(endDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ed))
                    end = ed.Date;
                // take defaults to 250 and is clamped to 1..1000.
                take = Math.Clamp(take, 1, 1000);
                var sepetler = ElroVio.Data.SatisSepetRaporHelper.GetSepetler(start, end, take);
                // Projects each cart and its lines to snake_case names. The line list is a lazy
                // Select that is enumerated during JSON serialization. Line image paths come from
                // ImagePathRelative.
                var dto = sepetler.Select(s => new
                {
                    log_id = s.LogId,
                    created_at = s.CreatedAt,
                    username = s.Username,
                    cari_id = s.CariId,
                    musteri_adi = s.MusteriAdi,
                    odeme_turu = s.OdemeTuru,
                    kdv_dahil = s.KdvDahil,
                    ara_toplam = s.AraToplam,
                    kdv_tutari = s.KdvTutari,
                    genel_toplam = s.GenelToplam,
                    indirim_miktari = s.IndirimMiktari,
                    indirimli_toplam = s.IndirimliToplam,
                    toplam_urun_adedi = s.ToplamUrunAdedi,
                    satirlar = s.Satirlar.Select(l => new
                    {
                        product_id = l.ProductId,
                        barkod = l.Barkod,
                        urun_adi = l.UrunAdi,
                        miktar = l.Miktar,
                        satir_toplam = l.SatirToplam,
                        birim_fiyat = l.BirimFiyat,
                        indirim_yuzde = l.IndirimYuzde,
                        kdv_orani = l.KdvOrani,
                        image_path = l.ImagePathRelative,
                        seri_ozeti = l.SeriOzeti
                    })
                });
                // Returns an array of carts, each with a nested satirlar array.
                return Microsoft.AspNetCore.Http.Results.Json(dto);
            });

            /// <summary>Satış sepeti detayı.</summary>
            app.MapGet("/api/sales/{logId:int}/sepet", (Microsoft.AspNetCore.Http.HttpContext ctx, int logId) =>
            {
                // Detail of one sales cart looked up by its log id. It projects the same fields as
                // the report above.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                // A non-positive id returns 404 without querying. The route constraint already
                // guarantees an integer.
                if (logId <= 0) return Microsoft.AspNetCore.Http.Results.NotFound();
                var d = ElroVio.Data.SatisSepetRaporHelper.GetSepetByLogId(logId);
                // A missing cart also returns a bodiless 404, unlike the product lookup, which
                // sends an error object.
                if (d is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    log_id = d.LogId,
                    created_at = d.CreatedAt,
                    username = d.Username,
                    cari_id = d.CariId,
                    musteri_adi = d.MusteriAdi,
                    odeme_turu = d.OdemeTuru,
                    kdv_dahil = d.KdvDahil,
                    ara_toplam = d.AraToplam,
                    kdv_tutari = d.KdvTutari,
                    genel_toplam = d.GenelToplam,
                    indirim_miktari = d.IndirimMiktari,
                    indirimli_toplam = d.IndirimliToplam,
                    toplam_urun_adedi = d.ToplamUrunAdedi,
                    satirlar = d.Satirlar.Select(l => new
                    {
                        product_id = l.ProductId,
                        barkod = l.Barkod,
                        urun_adi = l.UrunAdi,
                        miktar = l.Miktar,
                        satir_toplam = l.SatirToplam,
                        birim_fiyat = l.BirimFiyat,
                        indirim_yuzde = l.IndirimYuzde,
                        kdv_orani = l.KdvOrani,
                        image_path = l.ImagePathRelative,
                        seri_ozeti = l.SeriOzeti
                    })
                });
            });

            // Single product by id, optionally without the serial list.
            app.MapGet("/api/products/{id:long}", (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                var p = ElroVio.Data.ProductHelper.GetById(id);
                // An unknown id returns 404 with an error message in JSON.
                if (p == null) return Microsoft.AspNetCore.Http.Results.Json(new { error = "Ürün bulunamadı" }, statusCode: 404);
                // light is read straight from the query string instead of being bound. Only an
                // integer equal to 1 enables it; a missing or non-numeric value returns the full
                // record.
                var light = ctx.Request.Query.TryGetValue("light", out var lv) && int.TryParse((string?)lv, out var lvv) && lvv == 1;
                // A null serial list becomes empty, so neither seri_numaralari nor the count is
                // ever null.
                var serials = p.SeriNumaralari ?? new List<string>();
                // The count is taken before light mode empties the list. A product with 12 serials
                // in light mode therefore sends seri_adet 12 and seri_numaralari [].
                var serialCount = serials.Count;
                if (light) serials = new List<string>();
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    id = p.Id,
                    barkod = p.Barkod,
                    marka = p.Marka,
                    model = p.Model,
                    aciklama = p.Aciklama,
                    kategori_id = p.KategoriId,
                    kategori_adi = p.KategoriAdi,
                    birim_id = p.BirimId,
                    birim_adi = p.BirimAdi,
                    tedarikci_id = p.TedarikciId,
                    miktar = p.Miktar,
                    min_stok_seviyesi = p.MinStokSeviyesi,
                    alis_fiyati = p.AlisFiyati,
                    satis_fiyati = p.SatisFiyati,
                    vergi_orani_id = p.VergiOraniId,
                    vergi_orani_adi = p.VergiOraniAdi,
                    image_path = p.ImagePath,
                    created_at = p.CreatedAt,
                    seri_numaralari = serials,
                    seri_adet = serialCount
                });
            });

            // Creates a product from a JSON body and returns { ok, id }. Even the 401 response
            // carries the "Yetkiniz yok" message.
            app.MapPost("/api/products", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                try
                {
                    // The body is read fully as text and then parsed. Invalid JSON throws and
                    // reaches the last catch, which answers ok=false with "Hata".
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var root = JsonDocument.Parse(body).RootElement;
                    // S returns "" for a missing key and the value for a string. Any other kind
                    // becomes its JSON text, e.g. the number 123 becomes "123".
                    string S(string k) => root.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
                    // D accepts only JSON numbers. A missing key or a string such as "12.5" gives
                    // 0.
                    double D(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
                    int? I(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : (int?)null;

                    // Keeps only string items of seri_numaralari; numbers or objects in the array
                    // are skipped.
                    var seriList = new System.Collections.Generic.List<string>();
                    if (root.TryGetProperty("seri_numaralari", out var seriEl) && seriEl.ValueKind == JsonValueKind.Array)
                        foreach (var item in seriEl.EnumerateArray())
                            if (item.ValueKind == JsonValueKind.String) seriList.Add(item.GetString() ?? "");

                    // The arguments are positional, so they must stay in the order of
                    // ProductInsertDto's constructor parameters.
                    var dto = new ElroVio.Data.ProductInsertDto(
                        S("barkod"), S("marka"), S("model"), S("aciklama"),
                        I("kategori_id"), I("birim_id"), I("tedarikci_id"),
                        D("miktar"), D("min_stok_seviyesi"), D("alis_fiyati"), D("satis_fiyati"), I("vergi_orani_id"),
                        seriList, S("image_path"));
                    // Add's return value is sent back as the new product id.
                    var id = ElroVio.Data.ProductHelper.Add(dto);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, id });
                }
                catch (Exception ex) when (ElroVio.Data.DbCompatibility.IsUniqueConstraint(ex))
                {
                    // DbCompatibility.IsUniqueConstraint selects the barcode message. Both error
                    // paths answer with status 200, so clients must check ok rather than the
                    // status.
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Barkod zaten var veya geçersiz veri" });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Hata" }); }
            });

            // Updates the product with the route id from a JSON body parsed the same way as in
            // create.
            app.MapPut("/api/products/{id:long}", async (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                // A non-positive id is rejected with status 200 and ok=false before the body is
                // read.
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Geçersiz ürün" });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var root = JsonDocument.Parse(body).RootElement;
                    string S(string k) => root.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
                    double D(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
                    int? I(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : (int?)null;
                    var seriList = new System.Collections.Generic.List<string>();
                    // hasSeri records whether the array was sent at all and becomes
                    // replaceSerialNumbers. A missing key and an explicit [] therefore reach
                    // Update differently.
                    bool hasSeri = root.TryGetProperty("seri_numaralari", out var seriEl) && seriEl.ValueKind == JsonValueKind.Array;
                    if (hasSeri)
                        foreach (var item in seriEl.EnumerateArray())
                            if (item.ValueKind == JsonValueKind.String) seriList.Add(item.GetString() ?? "");
                    var dto = new ElroVio.Data.ProductInsertDto(
                        S("barkod"), S("marka"), S("model"), S("aciklama"),
                        I("kategori_id"), I("birim_id"), I("tedarikci_id"),
                        D("miktar"), D("min_stok_seviyesi"), D("alis_fiyati"), D("satis_fiyati"), I("vergi_orani_id"),
                        seriList, S("image_path"));
                    // A blank or whitespace barcode is rejected before any database call.
                    if (string.IsNullOrWhiteSpace(dto.Barkod))
                        return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Barkod girin" });
                    // ok mirrors Update's boolean result.
                    var ok = ElroVio.Data.ProductHelper.Update(id, dto, replaceSerialNumbers: hasSeri);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch (Exception ex) when (ElroVio.Data.DbCompatibility.IsUniqueConstraint(ex))
                {
                    // A unique-constraint error, such as a barcode already in use, gets a specific
                    // message; other failures return ok=false with no error text.
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Barkod zaten var veya geçersiz veri" });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            /// <summary>Ürün silme.</summary>
            app.MapDelete("/api/products/{id:long}", (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                // Deletes a product by id and reports Delete's result as ok.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                // Non-positive ids fail without calling Delete.
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                var ok = ElroVio.Data.ProductHelper.Delete(id);
                return Microsoft.AspNetCore.Http.Results.Json(new { ok });
            });

            /// <summary>Satış sonrası stok düşürme.</summary>
            app.MapPost("/api/products/{id:long}/stok-satis", async (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                // Lowers stock after a sale, using miktar and optional serial numbers from the
                // body.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var root = JsonDocument.Parse(body).RootElement;
                    // A missing or non-numeric miktar becomes 0 and is still passed to StokSatis.
                    double miktar = root.TryGetProperty("miktar", out var mv) && mv.ValueKind == JsonValueKind.Number
                        ? mv.GetDouble() : 0;
                    var seriList = new System.Collections.Generic.List<string>();
                    if (root.TryGetProperty("seri_numaralari", out var seriEl) && seriEl.ValueKind == JsonValueKind.Array)
                        foreach (var item in seriEl.EnumerateArray())
                            if (item.ValueKind == JsonValueKind.String) seriList.Add(item.GetString() ?? "");
                    // An empty serial list is sent as null, so [] and a missing key mean the same
                    // here, unlike the update handler.
                    var ok = ElroVio.Data.ProductHelper.StokSatis(id, miktar, seriList.Count > 0 ? seriList : null);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            /// <summary>İade sonrası stok iade.</summary>
            app.MapPost("/api/products/{id:long}/stok-iade", async (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                // Puts stock back after a return. Body parsing and failure handling mirror the
                // sale handler.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                if (id <= 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    var root = JsonDocument.Parse(body).RootElement;
                    double miktar = root.TryGetProperty("miktar", out var mv) && mv.ValueKind == JsonValueKind.Number
                        ? mv.GetDouble() : 0;
                    var seriList = new System.Collections.Generic.List<string>();
                    if (root.TryGetProperty("seri_numaralari", out var seriEl) && seriEl.ValueKind == JsonValueKind.Array)
                        foreach (var item in seriEl.EnumerateArray())
                            if (item.ValueKind == JsonValueKind.String) seriList.Add(item.GetString() ?? "");
                    // As in the sale handler, no serials means null.
                    var ok = ElroVio.Data.ProductHelper.StokIade(id, miktar, seriList.Count > 0 ? seriList : null);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            /// <summary>Satış/iade tamamlandıktan sonra log.</summary>
            app.MapPost("/api/log-satis", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                // Writes a log record for a finished sale or return. This handler checks the
                // session but not CanSeeStok.
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }, statusCode: 401);
                // Without a logging user context it returns ok=true and writes nothing, so the
                // client still sees success.
                var logUser = RequestUserContext.GetForLogging();
                if (!logUser.HasValue) return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body);
                    var rawBody = await reader.ReadToEndAsync();
                    var body = JsonDocument.Parse(rawBody).RootElement;
                    // Only a JSON literal true marks a return; "true" as a string or 1 counts as a
                    // sale.
                    bool isIade = body.TryGetProperty("is_iade", out var iadeEl) && iadeEl.ValueKind == JsonValueKind.True;
                    var tableName = isIade ? "REFUND" : "SALE";
                    // A missing musteri_adi or a JSON null gives "—", and a string is trimmed. Any
                    // other kind makes GetString throw, and the catch answers ok=false.
                    var musteri = body.TryGetProperty("musteri_adi", out var musEl) ? (musEl.GetString()?.Trim() ?? "—") : "—";
                    int kalem = 0;
                    // kalem is the number of entries in satirlar; it is 0 when the key is missing
                    // or not an array.
                    if (body.TryGetProperty("satirlar", out var satirlarEl) && satirlarEl.ValueKind == JsonValueKind.Array)
                        kalem = satirlarEl.GetArrayLength();
                    // For example, no customer name and 3 lines give "— (3 kalem)".
                    var recordName = musteri + " (" + kalem + " kalem)";
                    var description = isIade ? "İade alındı: " + recordName : "Satış tamamlandı: " + recordName;
                    // The raw body is deserialized again into its own JsonElement and passed whole
                    // as the log payload. The record-id argument is null.
                    var dynamicObject = JsonSerializer.Deserialize<JsonElement>(rawBody);
                    ElroVio.Data.LogHelper.LogCreate(logUser.Value.UserId, logUser.Value.Username, tableName, null, recordName, dynamicObject, description);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false }); }
            });

            // Serves a product image. Missing session or permission returns 404 rather than 401 or
            // 403.
            app.MapGet("/api/products/{id:long}/image", (Microsoft.AspNetCore.Http.HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var _wu, out var _) || !CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.NotFound();
                var p = ElroVio.Data.ProductHelper.GetById(id);
                // A product that is missing or has an empty ImagePath gives 404.
                if (p?.ImagePath == null || string.IsNullOrWhiteSpace(p.ImagePath)) return Microsoft.AspNetCore.Http.Results.NotFound();
                var path = ElroVio.Data.DatabaseContext.ResolveProductImagePath(p.ImagePath);
                // An unresolvable path, a path outside product_images and a missing file all give
                // the same 404.
                if (path == null || !IsInsideProductImagesDirectory(path) || !File.Exists(path)) return Microsoft.AspNetCore.Http.Results.NotFound();
                var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
                // The content type comes from the extension only; anything else, including .bmp,
                // is sent as application/octet-stream.
                var contentType = ext switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "application/octet-stream" };
                // Results.File with a physical path streams the file from disk.
                return Microsoft.AspNetCore.Http.Results.File(path, contentType);
            });

            // Accepts a multipart upload in the form field "file" and stores it under a fresh
            // name.
            app.MapPost("/api/products/upload-image", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var _wu, out var _wr))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, path = (string?)null }, statusCode: 401);
                if (!CanSeeStok(_wu))
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, path = (string?)null }, statusCode: 403);
                var file = ctx.Request.Form.Files.GetFile("file");
                // A missing or zero-byte file returns ok=false with status 200.
                if (file == null || file.Length == 0) return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, path = (string?)null, error = "Dosya yok" });
                // Path.GetExtension returns "" for a name without an extension, and the allowlist
                // below rejects it.
                var ext = Path.GetExtension(file.FileName)?.ToLowerInvariant() ?? ".jpg";
                // Only the extension changes; the uploaded bytes are stored unconverted.
                if (ext == ".bmp") ext = ".png";
                // Only jpg, jpeg, png, gif and webp pass, after lowercasing, so "PHOTO.PNG" is
                // accepted.
                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".gif" && ext != ".webp") return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, path = (string?)null, error = "Geçersiz format" });
                var dir = Path.Combine(ElroVio.Data.DatabaseContext.DataDirectory, "product_images");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(dir);
                // The GUID in "N" format is 32 hex digits without hyphens. The client's file name
                // never enters the stored path, only its extension.
                var name = $"img_{Guid.NewGuid():N}{ext}";
                var fullPath = Path.Combine(dir, name);
                // The relative path uses the platform separator and is what the client gets back
                // for image_path.
                var relativePath = Path.Combine("product_images", name);
                try
                {
                    // File.Create would overwrite an existing file; the fresh GUID name avoids
                    // that. Any write failure returns "Kayıt hatası".
                    await using var stream = File.Create(fullPath);
                    await file.CopyToAsync(stream);
                    return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, path = relativePath });
                }
                catch { return Microsoft.AspNetCore.Http.Results.Json(new { ok = false, path = (string?)null, error = "Kayıt hatası" }); }
            });
        }
    }
}
