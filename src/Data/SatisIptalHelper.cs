using System.Globalization;
using System.Text.Json;
using ElroVio.Services;

namespace ElroVio.Data;

/// <summary>
/// Satış kaydı (activity_logs) içindeki satış kalemlerini parse eder; seri numaralarına göre stok iadesi + log silme yapar.
/// </summary>
public static class SatisIptalHelper
{
    public sealed record IptalKalem(long ProductId, double Miktar, List<string> SeriNumaralari);

    /// <summary>
    /// Satış logunun new_values ("satirlar") alanını parse eder, seri numaralarıyla birlikte liste döner.
    /// </summary>
    public static List<IptalKalem> GetKalemlerWithSeri(int logId)
    {
        var list = new List<IptalKalem>();
        if (logId <= 0) return list;

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT new_values FROM activity_logs
WHERE id = @id AND action_type = 'CREATE' AND entity_type = 'SALE'";
        cmd.AddWithValue("@id", logId);

        var raw = cmd.ExecuteScalar() as string;
        if (string.IsNullOrWhiteSpace(raw)) return list;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("satirlar", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var el in arr.EnumerateArray())
            {
                if (!el.TryGetProperty("product_id", out var pidEl) || pidEl.ValueKind != JsonValueKind.Number)
                    continue;

                long productId = pidEl.GetInt64();
                double miktar = el.TryGetProperty("miktar", out var mEl) && mEl.ValueKind == JsonValueKind.Number
                    ? mEl.GetDouble() : 0;
                // Lines with a missing, zero or negative quantity are skipped.
                if (miktar <= 0) continue;

                var seriler = new List<string>();
                if (el.TryGetProperty("seri_numaralari", out var serEl) && serEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in serEl.EnumerateArray())
                    {
                        if (s.ValueKind == JsonValueKind.String)
                        {
                            // Serial numbers are trimmed, and blank ones are dropped.
                            var t = s.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(t)) seriler.Add(t!);
                        }
                    }
                }

                list.Add(new IptalKalem(productId, miktar, seriler));
            }
        }
        catch
        {
            // A parse error, or GetInt64 on a fractional product id, returns the lines collected
            // so far, which may be a partial list.
            return list;
        }

        return list;
    }

    /// <summary>
    /// Satışı iptal eder: önce stok iadesi (seri bazlı), sonra bağlı tahsilat hareketleri silinir, teklif bağlantıları kaldırılır ve satış logu activity_logs'tan silinir.
    /// </summary>
    public static (bool success, string? errorMessage) IptalEt(int logId)
    {
        if (AppState.IsRemoteClient)
            return (false, "Satış iptali yalnızca yerel veritabanında kullanılabilir.");
        if (logId <= 0) return (false, "Geçersiz satış kaydı.");

        // The sale summary is read before anything is deleted because the audit entry below needs
        // its fields after the log row is gone.
        var sale = SatisSepetRaporHelper.GetSepetByLogId(logId);
        if (sale == null) return (false, "Satış kaydı bulunamadı.");

        var kalemler = GetKalemlerWithSeri(logId);
        // An empty line list stops the cancellation, so a sale is never deleted without its stock
        // being returned.
        if (kalemler.Count == 0) return (false, "Satış kalemleri okunamadı; iptal edilemedi.");

        // Stock is returned before and outside the transaction below. If a later item or the
        // record deletion fails, the items returned so far are taken out again, so a retry does
        // not return the same stock twice.
        int iadeEdilen = 0;
        void IadeleriGeriAl()
        {
            foreach (var k in kalemler.Take(iadeEdilen))
                ProductHelper.StokSatis(k.ProductId, k.Miktar, k.SeriNumaralari);
        }
        foreach (var k in kalemler)
        {
            // An empty serial list is passed as null rather than as an empty list.
            if (!ProductHelper.StokIade(k.ProductId, k.Miktar, k.SeriNumaralari.Count > 0 ? k.SeriNumaralari : null))
            {
                IadeleriGeriAl();
                return (false, $"Stok geri alınamadı (ürün #{k.ProductId}). İptal yarıda kaldı; kaydı kontrol edin.");
            }
            iadeEdilen++;
        }

        var satisLogId = logId;

        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            DbCompatibility.EnableForeignKeysIfSqlite(conn);
            using var tx = conn.BeginTransaction();
            try
            {
                // 1) Cari ekstre: bu satışa bağlı tahsilat hareketleri (ref_sale_log_id = logId)
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM cari_ekstre_hareket WHERE ref_sale_log_id = @log AND hareket_tipi = 'TAHSILAT'";
                    cmd.AddWithValue("@log", satisLogId);
                    cmd.ExecuteNonQuery();
                }
                // 2) Bu satışa bağlı teklif(ler)in sale_log_id alanını NULL yap
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Quotes are unlinked in the same transaction as the log deletion, so none
                    // keeps a deleted sale id.
                    cmd.CommandText = "UPDATE quotes SET sale_log_id = NULL WHERE sale_log_id = @log";
                    cmd.AddWithValue("@log", satisLogId);
                    cmd.ExecuteNonQuery();
                }
                // 3) Satış logunun kendisini sil
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"DELETE FROM activity_logs WHERE id = @id AND action_type = 'CREATE' AND entity_type = 'SALE'";
                    cmd.AddWithValue("@id", logId);

                    var affected = cmd.ExecuteNonQuery();
                    // No matching log row means the payment deletions and quote unlinks are rolled
                    // back, and the stock returned above is taken out again.
                    if (affected == 0)
                    {
                        tx.Rollback();
                        IadeleriGeriAl();
                        return (false, "Satış logu silinemedi (kayıt bulunamadı).");
                    }
                }

                tx.Commit();
            }
            catch
            {
                // A failing rollback is ignored so the original exception reaches the outer catch.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }
        catch (Exception ex)
        {
            IadeleriGeriAl();
            return (false, "Satış kaydı silinirken hata: " + ex.Message);
        }

        // A failed audit entry does not change the result, and it is skipped when there is no user
        // context.
        try
        {
            var ctx = RequestUserContext.GetForLogging();
            if (ctx != null)
            {
                var trCulture = CultureInfo.GetCultureInfo("tr-TR");
                string pb = SablonTemplateHelper.ParaBirimi;
                // With tr-TR and N2, 1234.5 is written as "1.234,50".
                var nameInfo = $"Satış iptal edildi: #{logId} · {sale.MusteriAdi} · {sale.IndirimliToplam.ToString("N2", trCulture)} {pb} · {sale.CreatedAt:dd.MM.yyyy HH:mm}";
                LogHelper.LogDelete(ctx.Value.Item1, ctx.Value.Item2, "SALE", logId, sale.MusteriAdi,
                    new
                    {
                        log_id = logId,
                        sale.CariId,
                        sale.MusteriAdi,
                        sale.OdemeTuru,
                        sale.IndirimliToplam,
                        sale.ToplamUrunAdedi,
                        created_at = sale.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    }, nameInfo);
            }
        }
        catch { }

        return (true, null);
    }
}
