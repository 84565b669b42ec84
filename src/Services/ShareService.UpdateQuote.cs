/*
 * Two HTTP handlers edit a stored quote through TeklifHelper once the caller has a web session and
 * stock permission. UpdateTeklifHandler reads a JSON body, rewrites the quote header and replaces
 * every line. If a line fails, it restores the old header and lines. It then logs the change and
 * rebuilds the quote's Word and PDF files. PostTeklifDurumHandler only changes the quote's status
 * and returns the sale log id that TeklifHelper reports.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using ElroVio.Data;
using Microsoft.AspNetCore.Http;

namespace ElroVio.Services;

public partial class ShareService
{
    public static async Task<IResult> UpdateTeklifHandler(HttpContext ctx, long id)
    {
        // The session check comes first, so a caller without a session gets 401 before the
        // permission check can give 403.
        if (!TryGetWebSession(ctx, out var userName, out _))
            return Results.Json(new { ok = false }, statusCode: 401);
        if (!CanSeeStok(userName)) return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
        // A non-positive id is rejected with status 200 and ok false, not with an error status.
        if (id <= 0)  return Results.Json(new { ok = false });
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var json = await reader.ReadToEndAsync();
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            long? cariId = null;
            // The customer id is set only for a JSON number above zero. A value of 0, a negative
            // number or a quoted "5" leaves it null.
            if (root.TryGetProperty("cari_id", out var jCari) && jCari.ValueKind == JsonValueKind.Number)
            {
                var v = jCari.GetInt64();
                if (v > 0) cariId = v;
            }
            var musteriAdi = root.TryGetProperty("musteri_adi", out var jAdi) ? (jAdi.GetString() ?? "").Trim() : "";
            if (string.IsNullOrWhiteSpace(musteriAdi))
                return Results.Json(new { ok = false, error = "Müşteri adı girin" });
            // Missing or non-numeric discounts fall back to 0. VAT inclusion is true only for a
            // literal JSON true.
            double genelIndirimTutar = root.TryGetProperty("genel_indirim_tutar", out var jGit) && jGit.ValueKind == JsonValueKind.Number ? jGit.GetDouble() : 0;
            double genelIndirimYuzde = root.TryGetProperty("genel_indirim_yuzde", out var jGiy) && jGiy.ValueKind == JsonValueKind.Number ? jGiy.GetDouble() : 0;
            bool kdvDahil = root.TryGetProperty("kdv_dahil", out var jKdv) && jKdv.ValueKind == JsonValueKind.True;
            var oldTeklif = TeklifHelper.GetById(id);
            if (oldTeklif == null)
                return Results.Json(new { ok = false, error = "Teklif bulunamadı" });
            // A completed quote is refused before anything is written.
            if (TeklifHelper.IsTamamlandiDurumu(oldTeklif.Durum))
                return Results.Json(new { ok = false, error = "Tamamlanan teklif düzenlenemez." });
            // The current lines are read before any change so the restore step and the change log
            // can use them.
            var oldLines = TeklifHelper.GetLines(id);
            if (!TeklifHelper.Update(id, cariId, musteriAdi, genelIndirimTutar, genelIndirimYuzde, kdvDahil))
                return Results.Json(new { ok = false, error = "Güncellenemedi" });
            var finalLines = new List<(long ProductId, double Miktar, double BirimFiyat, double IndirimYuzde)>();
            try
            {
                // Every existing line is deleted before the request lines are added. A body
                // without a "lines" array therefore leaves the quote with no lines.
                foreach (var existing in TeklifHelper.GetLines(id))
                    TeklifHelper.DeleteLine(existing.Id);
                if (root.TryGetProperty("lines", out var jLines) && jLines.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in jLines.EnumerateArray())
                    {
                        // An item missing product_id, miktar or birim_fiyat is skipped without an
                        // error.
                        if (!item.TryGetProperty("product_id", out var jPid) || !item.TryGetProperty("miktar", out var jMikt) || !item.TryGetProperty("birim_fiyat", out var jFiy))
                            continue;
                        // A product_id that is not a JSON number throws here, which restores the
                        // old quote and ends in ok false.
                        var productId = jPid.GetInt64();
                        // Quantity and price also accept strings with a comma decimal, so "2,5"
                        // becomes 2.5. An unparseable quantity becomes 1 and an unparseable price
                        // becomes 0.
                        double miktar = jMikt.ValueKind == JsonValueKind.Number ? jMikt.GetDouble() : (double.TryParse(jMikt.GetString()?.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var pm) ? pm : 1);
                        double fiyat = jFiy.ValueKind == JsonValueKind.Number ? jFiy.GetDouble() : (double.TryParse(jFiy.GetString()?.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var pf) ? pf : 0);
                        double lineDis = item.TryGetProperty("indirim_yuzde", out var jLineDis) && jLineDis.ValueKind == JsonValueKind.Number ? jLineDis.GetDouble() : 0;
                        TeklifHelper.AddLine(id, productId, miktar, fiyat, lineDis);
                        finalLines.Add((productId, miktar, fiyat, lineDis));
                    }
                }
            }
            catch
            {
                // A line that cannot be read or stored puts the old header and lines back before
                // the error reply.
                TeklifHelper.EskiHalineDondur(id, oldTeklif, oldLines);
                throw;
            }
            if (oldTeklif != null && oldLines != null)
                TeklifHelper.LogTeklifGuncellendi(id, oldTeklif, oldLines, cariId, musteriAdi, genelIndirimTutar, genelIndirimYuzde, kdvDahil, finalLines);
            // The documents are rebuilt only after the header and lines have been saved.
            OlusturTeklifWordVePdf(id, musteriAdi);
            return Results.Json(new { ok = true });
        }
        catch { return Results.Json(new { ok = false }); }
    }

    public static async Task<IResult> PostTeklifDurumHandler(HttpContext ctx, long id)
    {
        if (!TryGetWebSession(ctx, out var userName, out _))
            return Results.Json(new { ok = false }, statusCode: 401);
        if (!CanSeeStok(userName)) return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
        if (id <= 0)  return Results.Json(new { ok = false, error = "Geçersiz ID" });
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var json = await reader.ReadToEndAsync();
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing status becomes an empty string. A non-string status throws and is answered
            // with "Hata".
            var durum = root.TryGetProperty("durum", out var jDurum) ? (jDurum.GetString() ?? "").Trim() : "";
            int? tamamlanmaOdemeTuru = null;
            if (root.TryGetProperty("tamamlanma_odeme_turu", out var jOdeme) && jOdeme.ValueKind == JsonValueKind.Number)
                tamamlanmaOdemeTuru = jOdeme.GetInt32();
            // TeklifHelper decides whether the status is allowed. If it gives no error text,
            // "Hata" is returned.
            if (!TeklifHelper.UpdateDurum(id, durum, tamamlanmaOdemeTuru, out var err, out var saleLogId))
                return Results.Json(new { ok = false, error = err ?? "Hata" });
            return Results.Json(new { ok = true, sale_log_id = saleLogId });
        }
        catch { return Results.Json(new { ok = false, error = "Hata" }); }
    }
}
