/*
 * Builds a quote document as bytes. It loads the quote and its lines and gives each product the
 * line's discounted unit price. It totals pre-tax and tax amounts, then applies an overall
 * discount. The Word service writes a .docx in a temp folder and converts it to PDF on request.
 * GenerateToPath picks the format from the output extension.
 */
using System.IO;
using ElroVio.Data;

namespace ElroVio.Services;

public static class QuoteExportHelper
{
    public static byte[]? GenerateBytes(long quoteId, string format)
    {
        // Any format other than "pdf" (case and surrounding spaces ignored), including null,
        // yields a .docx.
        var wantPdf = string.Equals((format ?? "").Trim(), "pdf", System.StringComparison.OrdinalIgnoreCase);
        var q = TeklifHelper.GetById(quoteId);
        if (q == null) return null;
        var customer = q.MusteriAdi ?? "";

        var lines = TeklifHelper.GetLines(quoteId);
        var rates = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);
        var items = new List<(ProductInfo p, double qty)>();
        double pre = 0, tax = 0;
        foreach (var ln in lines)
        {
            // The line total counts toward pre even when its product is missing, though that line
            // is left out of items and tax.
            pre += ln.SatirToplam;
            var p = ProductHelper.GetById(ln.ProductId);
            if (p == null) continue;
            items.Add((p with { SatisFiyati = ln.BirimFiyat * (1 - ln.IndirimYuzde / 100.0) }, ln.Miktar));
            // A product with no tax-rate id, or an unknown id, is taxed at 0.
            var rate = p.VergiOraniId is { } rid && rates.TryGetValue(rid, out var r) ? r : 0;
            tax += ln.SatirToplam * rate / 100.0;
        }

        var kdvDahil = q.KdvDahil;
        // When prices include VAT, the discount base adds tax: pre 100 and tax 20 give ara 120.
        var ara = kdvDahil ? pre + tax : pre;
        var genelYuzde = q.GenelIndirimYuzde;
        var genelTutar = q.GenelIndirimTutar;
        double gi = 0;
        // A percentage takes priority over a fixed amount, and both are capped at ara: 150% of 200
        // gives gi 200 and son 0.
        if (genelYuzde > 0)
            gi = System.Math.Min(ara * genelYuzde / 100.0, ara);
        else if (genelTutar > 0)
            gi = System.Math.Min(genelTutar, ara);
        var son = ara - gi;

        var ozet = new TeklifOzetBilgi(pre, tax, ara, gi > 0 ? gi : null, gi > 0 ? son : null, kdvDahil);

        var dir = Path.Combine(Path.GetTempPath(), "MStorageQuoteExport");
        Directory.CreateDirectory(dir);
        // The GUID keeps concurrent exports of the same quote from sharing file names.
        var uniq = System.Guid.NewGuid().ToString("N");
        var wordPath = Path.Combine(dir, $"teklif_{quoteId}_{uniq}.docx");
        var pdfPath = Path.Combine(dir, $"teklif_{quoteId}_{uniq}.pdf");
        try
        {
            TeklifWordService.OlusturWord(wordPath, customer, items, ozet);
            string out1;
            if (wantPdf)
            {
                TeklifWordService.DocxToPdf(wordPath, pdfPath);
                out1 = pdfPath;
            }
            else
            {
                out1 = wordPath;
            }

            return File.ReadAllBytes(out1);
        }
        catch
        {
            // Any failure in writing or converting returns null, and finally still deletes both
            // temp files.
            return null;
        }
        finally
        {
            try { if (File.Exists(wordPath)) File.Delete(wordPath); } catch { /* ignore */ }
            try { if (File.Exists(pdfPath)) File.Delete(pdfPath); } catch { /* ignore */ }
        }
    }

    public static bool GenerateToPath(long quoteId, string outputPath)
    {
        var ext = (Path.GetExtension(outputPath) ?? "").TrimStart('.');
        var format = string.Equals(ext, "pdf", System.StringComparison.OrdinalIgnoreCase) ? "pdf" : "docx";
        var bytes = GenerateBytes(quoteId, format);
        // Null or empty bytes count as failure, and outputPath is not written.
        if (bytes == null || bytes.Length == 0) return false;
        try
        {
            File.WriteAllBytes(outputPath, bytes);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
