/*
 * Shows one statement movement, read-only, with all work done in the constructor. It finds the row
 * by id among all rows for the given cari and shows dashes and a not-found note when no row
 * matches. Otherwise it formats the date, type label, amount with the cari's currency, payment
 * type and description.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views;

public partial class CariEkstreHareketDetayWindow : Window
{
    /// <summary>
    /// Fixed Turkish formatting, so N2 renders 1234.5 as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public CariEkstreHareketDetayWindow(long cariId, long ekstreId, string ozet)
    {
        InitializeComponent();
        Title = "Hareket detayı";
        TxtBaslik.Text = $"Ekstre #{ekstreId}";
        TxtAlt.Text = ozet;

        // Loads every row of this cari and filters in memory, taking the first row whose Id equals
        // ekstreId.
        CariEkstreHelper.EkstreRow? row = CariEkstreHelper.ListAllForCari(cariId)
            .FirstOrDefault(x => x.Id == ekstreId);

        if (row is null)
        {
            TxtTarih.Text = "—";
            TxtTip.Text = "—";
            TxtMiktar.Text = "—";
            TxtOdeme.Text = "—";
            TxtAciklama.Text = "Kayıt bulunamadı.";
            return;
        }

        var cari = TedarikciHelper.GetById(cariId);
        // A missing cari passes null type and currency, and CariParaBirimi decides the label for
        // that case.
        string pb = SablonTemplateHelper.CariParaBirimi(cari?.CariTipi, cari?.ParaBirimi);

        TxtTarih.Text = FormatDt(row.CreatedAt);
        TxtTip.Text = CariEkstreHelper.TipDisplay(row.HareketTipi);
        TxtMiktar.Text = row.Miktar.ToString("N2", Tr) + " " + pb;
        TxtOdeme.Text = string.IsNullOrWhiteSpace(row.OdemeTipi) ? "—" : row.OdemeTipi!.Trim();
        TxtAciklama.Text = string.IsNullOrWhiteSpace(row.Aciklama) ? "—" : row.Aciklama!.Trim();
    }

    /// <summary>
    /// Blank input gives "—", and text TryParse cannot read is returned unchanged rather than
    /// dropped.
    /// </summary>
    private static string FormatDt(string? sqliteDt)
    {
        if (string.IsNullOrWhiteSpace(sqliteDt))
            return "—";
        if (DateTime.TryParse(sqliteDt, out DateTime dt))
            return dt.ToString("dd.MM.yyyy HH:mm", Tr);
        return sqliteDt;
    }
}
