/*
 * Edits an existing record in a dialog. The constructor keeps the saved currency, and the Loaded
 * handler fills the text boxes, picks the type item and the currency item, then sets whether the
 * currency combo is enabled. Changing the type enables the currency combo only for "Tedarikçi" and
 * refreshes the symbol. The save button requires a non-blank TxtUnvan before closing with
 * DialogResult true. The caller then reads the trimmed public properties, where ParaBirimi is null
 * unless "Tedarikçi" is selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElroVio.Data;

namespace ElroVio.Views;

public partial class CariDuzenleWindow : Window
{
    /// <summary>
    /// Saved currency from the constructor argument, read once in the Loaded handler; when null or
    /// whitespace, SablonTemplateHelper.ParaBirimi is preselected instead.
    /// </summary>
    private readonly string? _kayitliParaBirimi;

    public string CariTipi
    {
        get
        {
            // Falls back to "Müşteri" when no item is selected or the item has no content.
            return (CmbCariTipi.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "Müşteri";
        }
    }

    public string? Unvan => TxtUnvan.Text?.Trim();
    public string? KisaAd => TxtKisaAd.Text?.Trim();
    public string? Email => TxtEmail.Text?.Trim();
    public string? Adres => TxtAdres.Text?.Trim();
    public string? Telefon => TxtTelefon.Text?.Trim();
    public string? Notlar => TxtNotlar.Text?.Trim();
    /// <summary>
    /// Returns a value only while "Tedarikçi" is selected, so a currency left selected in the
    /// disabled combo is not reported for other types.
    /// </summary>
    public string? ParaBirimi =>
        IsTedarikciSecili
            ? ((CmbParaBirimi.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? SablonTemplateHelper.ParaBirimi)
            : null;

    private bool IsTedarikciSecili =>
        string.Equals(CariTipi, "Tedarikçi", StringComparison.OrdinalIgnoreCase);

    public CariDuzenleWindow(CariDisplayInfo cari)
    {
        InitializeComponent();
        _kayitliParaBirimi = cari.ParaBirimi;

        // Controls are filled after load, and the lambda ends by calling UpdateParaBirimiAktiflik
        // itself so the enabled state and symbol match the prefilled values.
        Loaded += (_, _) =>
        {
            TxtCariKodu.Text = cari.CariKodu ?? "";

            string tip = cari.CariTipi ?? "Müşteri";
            // A type naming both kinds, such as "Müşteri/Tedarikçi", skips the matching loop and
            // falls to index 1 below; "Tedarikçi" alone selects the item with that content.
            bool hemMusHemTed = tip.Contains("Müşteri", StringComparison.OrdinalIgnoreCase)
                             && tip.Contains("Tedarik", StringComparison.OrdinalIgnoreCase);

            bool secildi = false;
            foreach (ComboBoxItem item in CmbCariTipi.Items)
            {
                string val = item.Content?.ToString() ?? "";
                if (!hemMusHemTed)
                {
                    if (val == "Müşteri" || val == "Tedarikçi")
                    {
                        if (tip.Contains(val, StringComparison.OrdinalIgnoreCase))
                        {
                            item.IsSelected = true;
                            secildi = true;
                            break;
                        }
                    }
                }
            }
            // Reached for combined types and for types matching neither item, such as "Diğer",
            // which gets index 0; a combo with a single item also gets index 0.
            if (!secildi && CmbCariTipi.Items.Count > 0)
            {
                int fallback = hemMusHemTed ? 1 : 0;
                if (fallback >= 0 && fallback < CmbCariTipi.Items.Count)
                    ((ComboBoxItem)CmbCariTipi.Items[fallback]).IsSelected = true;
                else
                    ((ComboBoxItem)CmbCariTipi.Items[0]).IsSelected = true;
            }

            TxtUnvan.Text = cari.Unvan;
            TxtKisaAd.Text = cari.KisaAd ?? "";
            TxtEmail.Text = cari.Email ?? "";
            TxtAdres.Text = cari.Adres ?? "";
            TxtTelefon.Text = cari.Telefon ?? "";
            TxtNotlar.Text = cari.Notlar ?? "";

            // Example: a saved currency of "" or "  " selects the default currency rather than
            // leaving the combo unmatched.
            SelectParaBirimi(string.IsNullOrWhiteSpace(_kayitliParaBirimi)
                ? SablonTemplateHelper.ParaBirimi
                : _kayitliParaBirimi!);
            UpdateParaBirimiAktiflik();
        };
    }

    private void CmbCariTipi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateParaBirimiAktiflik();
    }

    private void CmbParaBirimi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateParaSembol();
    }

    /// <summary>
    /// Disabling only dims the label and symbol and blocks input; the current currency selection is
    /// kept.
    /// </summary>
    private void UpdateParaBirimiAktiflik()
    {
        bool tedarikci = IsTedarikciSecili;
        CmbParaBirimi.IsEnabled = tedarikci;
        LblParaBirimi.Opacity = tedarikci ? 1.0 : 0.45;
        TxtParaSembol.Opacity = tedarikci ? 1.0 : 0.45;
        UpdateParaSembol();
    }

    /// <summary>
    /// Matches the normalized code case-insensitively against item content and takes the first
    /// match; with no match the first item is chosen, and an empty combo is left unchanged.
    /// </summary>
    private void SelectParaBirimi(string kod)
    {
        string normalize = SablonTemplateHelper.NormalizeParaBirimi(kod);
        foreach (ComboBoxItem item in CmbParaBirimi.Items)
        {
            if (string.Equals(item.Content?.ToString(), normalize, StringComparison.OrdinalIgnoreCase))
            {
                item.IsSelected = true;
                return;
            }
        }

        if (CmbParaBirimi.Items.Count > 0)
            ((ComboBoxItem)CmbParaBirimi.Items[0]).IsSelected = true;
    }

    private void UpdateParaSembol()
    {
        // With nothing selected the symbol is derived from the default currency code.
        string kod = (CmbParaBirimi.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? SablonTemplateHelper.ParaBirimi;
        TxtParaSembol.Text = SablonTemplateHelper.ParaSembolOf(kod);
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnKaydet_Click(object sender, RoutedEventArgs e)
    {
        // Only TxtUnvan is checked, and whitespace-only text counts as empty; the dialog stays
        // open and DialogResult is not set.
        if (string.IsNullOrWhiteSpace(TxtUnvan.Text))
        {
            MessageBox.Show("Ünvan girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }
}
