/*
 * Turns a stored quote into a completed sale inside one database transaction. TryCompleteAsSale
 * validates the quote and plans a stock deduction per line, then works out totals with
 * HesaplaToplamlar and the customer name with BuildMusteriAdi. Inside the transaction it lowers
 * stock through ApplyStokSatis, writes a SALE log row whose id becomes the sale id, and marks the
 * quote completed with that id. A failure after the transaction starts rolls every step back and
 * returns false with a message.
 */
using System.Data.Common;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data;

/// <summary>
/// Teklifi satışa dönüştürürken teklif üzerine yazılmış birim fiyatları (fiyat listesine göre oluşan) kullanır;
/// ürün kartındaki alış/satış fiyatlarına göre yeniden fiyat hesaplamaz.
/// </summary>
public static class TeklifSatisDonusumHelper
{
    /// <summary>
    /// One validated quote line with its product card, the quantity to deduct from stock and, for
    /// serial-numbered products, the serials to remove; a null Seriler means no serial handling.
    /// </summary>
    private sealed record StokPlanSatir(TeklifLineInfo Line, ProductInfo Product, double Miktar, List<string>? Seriler);

    /// <summary>
    /// On success it returns true with the new sale log id; on false, error holds a user-facing
    /// message and saleLogId stays null. All validation runs before a connection is opened, so a
    /// rejected quote writes nothing.
    /// </summary>
    public static bool TryCompleteAsSale(long quoteId, TeklifInfo quote, out int? saleLogId, out string? error)
    {
        saleLogId = null;
        error = null;
        // A positive SaleLogId marks a quote that is already converted; the UPDATE further down
        // repeats this check inside the transaction.
        if (quote.SaleLogId.HasValue && quote.SaleLogId.Value > 0)
        {
            error = "Bu teklif zaten satışa dönüştürülmüş.";
            return false;
        }

        long? cariId = TeklifHelper.TryResolveCariId(quote);
        var lines = TeklifHelper.GetLines(quoteId);
        if (lines.Count == 0)
        {
            error = "Teklifte satışa dönüştürülecek kalem yok.";
            return false;
        }

        // Tax rates keyed by id; a product whose VergiOraniId is missing or absent from this map
        // counts as 0% here and in HesaplaToplamlar.
        Dictionary<long, double> taxById = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);
        var plan = new List<StokPlanSatir>();
        foreach (var line in lines)
        {
            var product = ProductHelper.GetById(line.ProductId);
            if (product == null)
            {
                error = $"Ürün bulunamadı (#{line.ProductId}).";
                return false;
            }

            if (product.SeriNumaralari is { Count: > 0 })
            {
                // The quantity must be whole within 1e-6, so 3.0000001 passes as 3 while 2.5 is
                // rejected.
                int adet = (int)Math.Round(line.Miktar);
                if (Math.Abs(line.Miktar - adet) > 1e-6)
                {
                    error = $"\"{line.UrunAdi}\": Seri numaralı üründe miktar tam sayı olmalıdır.";
                    return false;
                }

                if (adet <= 0)
                {
                    error = $"\"{line.UrunAdi}\": Geçersiz miktar.";
                    return false;
                }

                // Takes the first adet serials from the card, e.g. adet 2 with [A, B, C] plans to
                // remove A and B; a card with fewer serials gives fewer, while stock still drops
                // by adet.
                plan.Add(new StokPlanSatir(line, product, adet, product.SeriNumaralari.Take(adet).ToList()));
            }
            else
            {
                if (line.Miktar <= 0)
                {
                    error = $"\"{line.UrunAdi}\": Geçersiz miktar.";
                    return false;
                }

                plan.Add(new StokPlanSatir(line, product, line.Miktar, null));
            }
        }

        string recipientEmail = "—";
        string musteriAdi = BuildMusteriAdi(quote, cariId);
        var (ara, kdv, genel, indirim, araToplam) = HesaplaToplamlar(lines, quote.GenelIndirimTutar, quote.GenelIndirimYuzde, quote.KdvDahil, taxById);

        var productsData = plan.Select(p =>
        {
            double kdvOrani = p.Product.VergiOraniId.HasValue && taxById.TryGetValue(p.Product.VergiOraniId.Value, out var o) ? o : 0;
            // Snapshots each line for the sale log; barcode and image fall back from the quote
            // line to the product card, and satir_toplam is rounded to two decimals.
            return new
            {
                product_id = p.Line.ProductId,
                barkod = p.Line.Barkod ?? p.Product.Barkod ?? "",
                urun_adi = p.Line.UrunAdi ?? "—",
                image_path = p.Line.ImagePath ?? p.Product.ImagePath,
                miktar = p.Miktar,
                birim_fiyat = p.Line.BirimFiyat,
                indirim_yuzde = p.Line.IndirimYuzde,
                kdv_orani = kdvOrani,
                satir_toplam = Math.Round(p.Line.SatirToplam, 2),
                seri_numaralari = p.Seriler ?? new List<string>()
            };
        }).ToList();

        var logParams = new
        {
            quote_id = quoteId,
            kaynak = "teklif",
            cari_id = cariId,
            musteri_adi = musteriAdi,
            odeme_turu = recipientEmail,
            kdv_dahil = quote.KdvDahil,
            satir_sayisi = productsData.Count,
            satirlar = productsData,
            ara_toplam = ara,
            kdv_tutari = kdv,
            genel_toplam = genel,
            indirim_miktari = indirim,
            indirimli_toplam = araToplam
        };

        var usr = RequestUserContext.GetForLogging();
        if (!usr.HasValue)
        {
            error = "Oturum bilgisi alınamadı; satış kaydedilemedi.";
            return false;
        }

        using var connection = DatabaseContext.CreateConnection();
        connection.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(connection);
        using var tx = connection.BeginTransaction();
        try
        {
            // Stock is deducted line by line inside the transaction, so a failure on any line also
            // undoes the deductions made before it.
            foreach (var step in plan)
            {
                if (!ApplyStokSatis(connection, tx, step.Line.ProductId, step.Miktar, step.Seriler))
                {
                    tx.Rollback();
                    error = $"Stok güncellenemedi: \"{step.Line.UrunAdi}\".";
                    return false;
                }
            }

            string logIslem = $"{musteriAdi} ({productsData.Count} kalem)";
            string logAciklama = $"Teklif #{quoteId} satışa dönüştürüldü: {logIslem}";
            // The SALE log row shares the connection and transaction, so its id survives only if
            // the quote update below also succeeds.
            int? saleId = LogHelper.LogCreateReturningId(
                connection,
                tx,
                usr.Value.UserId,
                usr.Value.Username,
                "SALE",
                null,
                logIslem,
                logParams,
                logAciklama,
                null,
                null);

            if (saleId == null || saleId.Value <= 0)
            {
                tx.Rollback();
                error = "Satış kaydı oluşturulamadı.";
                return false;
            }

            using var upd = connection.CreateCommand();
            upd.Transaction = tx;
            // COALESCE keeps an existing cari_id and fills it only when empty, with DBNull bound
            // for a missing or non-positive cariId; the WHERE guard lets each quote be converted
            // at most once.
            upd.CommandText =
                "UPDATE quotes\nSET durum = 'Tamamlandı',\n    tamamlanma_odeme_turu = NULL,\n    cari_id = COALESCE(cari_id, @cari_id),\n    sale_log_id = @sale_log_id\nWHERE id = @id AND (sale_log_id IS NULL OR sale_log_id <= 0)";
            upd.AddWithValue("@cari_id", cariId.HasValue && cariId.Value > 0 ? (object)cariId.Value : DBNull.Value);
            upd.AddWithValue("@sale_log_id", saleId.Value);
            upd.AddWithValue("@id", quoteId);
            // Zero rows means the quote id no longer exists or the quote already has a sale, so the
            // whole sale is rolled back.
            if (upd.ExecuteNonQuery() == 0)
            {
                tx.Rollback();
                error = "Teklif güncellenemedi.";
                return false;
            }

            tx.Commit();
            saleLogId = saleId.Value;
            return true;
        }
        catch (Exception ex)
        {
            // A rollback failure is swallowed so that error carries the original exception's
            // message.
            try
            {
                tx.Rollback();
            }
            catch
            {
            }

            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Uses the linked account's dropdown text, then its Unvan, then the quote's MusteriAdi, each
    /// trimmed; when all are blank it returns "—".
    /// </summary>
    private static string BuildMusteriAdi(TeklifInfo quote, long? cariId)
    {
        if (cariId.HasValue && cariId.Value > 0)
        {
            var t = TedarikciHelper.GetById(cariId.Value);
            if (t != null)
            {
                string disp = t.CariDropdownDisplay;
                if (!string.IsNullOrWhiteSpace(disp))
                    return disp.Trim();
                if (!string.IsNullOrWhiteSpace(t.Unvan))
                    return t.Unvan.Trim();
            }
        }

        string ad = (quote.MusteriAdi ?? "").Trim();
        return string.IsNullOrEmpty(ad) ? "—" : ad;
    }

    private static (double Ara, double Kdv, double Genel, double Indirim, double AraToplam) HesaplaToplamlar(
        List<TeklifLineInfo> lines,
        double genelIndirimTutar,
        double genelIndirimYuzde,
        bool kdvDahil,
        Dictionary<long, double> taxById)
    {
        double ara = lines.Sum(l => l.SatirToplam);
        double kdv = 0;
        foreach (var line in lines)
        {
            var product = ProductHelper.GetById(line.ProductId);
            double oran = product?.VergiOraniId.HasValue == true && taxById.TryGetValue(product.VergiOraniId.Value, out var o) ? o : 0;
            kdv += line.SatirToplam * oran / 100.0;
        }

        double genel = kdvDahil ? ara + kdv : ara;
        double ind = 0;
        // A percentage discount is used in place of a fixed amount when both are set, and either
        // one is capped at genel.
        if (genelIndirimYuzde > 0)
            ind = Math.Min(genel * genelIndirimYuzde / 100.0, genel);
        else if (genelIndirimTutar > 0)
            ind = Math.Min(genelIndirimTutar, genel);
        double araToplam = genel - ind;
        return (Math.Round(ara, 2), Math.Round(kdv, 2), Math.Round(genel, 2), Math.Round(ind, 2), Math.Round(araToplam, 2));
    }

    /// <summary>
    /// Runs on the caller's transaction and commits nothing itself; it returns false only when no
    /// product row matches productId.
    /// </summary>
    private static bool ApplyStokSatis(
        DbConnection conn,
        DbTransaction tx,
        long productId,
        double miktar,
        List<string>? satilanSeriNumaralari)
    {
        using (var updProd = conn.CreateCommand())
        {
            updProd.Transaction = tx;
            // Stock is clamped at zero: a stock of 3 minus a sale of 5 leaves 0, not -2.
            updProd.CommandText = "UPDATE products SET miktar = CASE WHEN miktar > @miktar THEN miktar - @miktar ELSE 0 END WHERE id = @id";
            updProd.AddWithValue("@id", productId);
            updProd.AddWithValue("@miktar", miktar);
            if (updProd.ExecuteNonQuery() == 0)
                return false;
        }

        if (satilanSeriNumaralari != null && satilanSeriNumaralari.Count > 0)
        {
            foreach (var sn in satilanSeriNumaralari)
            {
                // Blank serials are skipped and the rest are trimmed before matching; a serial
                // with no matching row deletes nothing and does not count as a failure.
                if (string.IsNullOrWhiteSpace(sn))
                    continue;
                using var delSn = conn.CreateCommand();
                delSn.Transaction = tx;
                delSn.CommandText = "DELETE FROM product_serial_numbers WHERE product_id = @pid AND seri_no = @sn";
                delSn.AddWithValue("@pid", productId);
                delSn.AddWithValue("@sn", sn.Trim());
                delSn.ExecuteNonQuery();
            }
        }

        return true;
    }
}
