/*
 * Creates a record from a JSON request body after a session check (401) and a CanSeeStok
 * permission check (403). TeklifHelper.Add stores the header and returns the id, each usable item
 * in "lines" is stored with TeklifHelper.AddLine, and then the header and collected lines are
 * logged and OlusturTeklifWordVePdf runs. A blank musteri_adi returns ok=false without a status
 * code, and any exception inside the try block returns a generic "Hata" error.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ElroVio.Data;

namespace ElroVio.Services
{
    public partial class ShareService
    {
        private static async Task<IResult> CreateTeklifAsync(HttpContext ctx)
        {
            if (!TryGetWebSession(ctx, out string user, out string _))
                return Results.Json(new { ok = false }, statusCode: 401);
            if (!CanSeeStok(user))
                return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);

            try
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                var root = JsonDocument.Parse(body).RootElement;

                long? cariId = null;
                // Only a positive JSON number is kept, so 0, -5 or "12" all give null. A
                // non-integer such as 3.5 makes GetInt64 throw, which ends in the catch.
                if (root.TryGetProperty("cari_id", out var cariEl) && cariEl.ValueKind == JsonValueKind.Number && cariEl.GetInt64() > 0)
                    cariId = cariEl.GetInt64();

                var musteriAdi = root.TryGetProperty("musteri_adi", out var musteriEl) ? (musteriEl.GetString() ?? "").Trim() : "";
                if (string.IsNullOrWhiteSpace(musteriAdi))
                    return Results.Json(new { ok = false, error = "Müşteri adı girin" });

                // Non-numeric values fall back to 0. Unlike line quantities and prices, strings
                // are not parsed here.
                var genelIndirimTutar = root.TryGetProperty("genel_indirim_tutar", out var tutarEl) && tutarEl.ValueKind == JsonValueKind.Number ? tutarEl.GetDouble() : 0d;
                var genelIndirimYuzde = root.TryGetProperty("genel_indirim_yuzde", out var yuzdeEl) && yuzdeEl.ValueKind == JsonValueKind.Number ? yuzdeEl.GetDouble() : 0d;
                // Only a literal JSON true counts, so the string "true" gives false.
                var kdvDahil = root.TryGetProperty("kdv_dahil", out var kdvEl) && kdvEl.ValueKind == JsonValueKind.True;

                // The header is stored before any line is read. If a later line throws, the header
                // and earlier lines stay stored while the response reports "Hata".
                var teklifId = TeklifHelper.Add(cariId, musteriAdi, genelIndirimTutar, genelIndirimYuzde, kdvDahil);

                var lines = new List<(long, double, double, double)>();
                if (root.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in linesEl.EnumerateArray())
                    {
                        // A line missing any of the three keys is skipped without an error.
                        if (!line.TryGetProperty("product_id", out var productEl)
                            || !line.TryGetProperty("miktar", out var miktarEl)
                            || !line.TryGetProperty("birim_fiyat", out var fiyatEl))
                            continue;

                        var productId = productEl.GetInt64();
                        // A string such as "2,5" becomes "2.5" and parses to 2.5. An unparseable
                        // string or JSON null defaults the quantity to 1.
                        var miktar = miktarEl.ValueKind == JsonValueKind.Number
                            ? miktarEl.GetDouble()
                            : double.TryParse(miktarEl.GetString()?.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedMiktar) ? parsedMiktar : 1d;
                        var birimFiyat = fiyatEl.ValueKind == JsonValueKind.Number
                            ? fiyatEl.GetDouble()
                            : double.TryParse(fiyatEl.GetString()?.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFiyat) ? parsedFiyat : 0d;
                        var indirimYuzde = line.TryGetProperty("indirim_yuzde", out var indirimEl) && indirimEl.ValueKind == JsonValueKind.Number
                            ? indirimEl.GetDouble()
                            : 0d;

                        TeklifHelper.AddLine(teklifId, productId, miktar, birimFiyat, indirimYuzde);
                        // Mirrors the stored values so the log receives exactly what AddLine got.
                        lines.Add((productId, miktar, birimFiyat, indirimYuzde));
                    }
                }

                TeklifHelper.LogTeklifOlusturuldu(teklifId, cariId, musteriAdi, genelIndirimTutar, genelIndirimYuzde, kdvDahil, lines);
                // This runs after everything is stored and logged, so a failure here still returns
                // "Hata" for a record that already exists.
                OlusturTeklifWordVePdf(teklifId, musteriAdi);
                return Results.Json(new { ok = true, id = teklifId });
            }
            catch
            {
                return Results.Json(new { ok = false, error = "Hata" });
            }
        }
    }
}
