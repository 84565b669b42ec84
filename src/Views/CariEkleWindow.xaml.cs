/*
 * Collects a new record in a dialog whose public properties are read by the caller after
 * DialogResult is true. On load it preselects the default currency and sets the enabled state for
 * the initial type. Changing the type enables the currency combo only for "Tedarikçi". Changing
 * the currency updates the symbol text. The add button requires a non-blank TxtUnvan.
 */
using System.Windows;
using System.Windows.Controls;
using ElroVio.Data;

namespace ElroVio.Views;

public partial class CariEkleWindow : Window
{
    public string CariTipi
    {
        get
        {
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
    /// Gives null for any type except "Tedarikçi"; with that type but no selected item it gives
    /// SablonTemplateHelper.ParaBirimi.
    /// </summary>
    public string? ParaBirimi =>
        IsTedarikciSecili
            ? ((CmbParaBirimi.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? SablonTemplateHelper.ParaBirimi)
            : null;

    private bool IsTedarikciSecili =>
        string.Equals(CariTipi, "Tedarikçi", StringComparison.OrdinalIgnoreCase);

    public CariEkleWindow()
    {
        InitializeComponent();
        // Runs after load so that both helpers work on populated combo boxes; the IsLoaded guards
        // in the handlers rely on these explicit calls for the initial state.
        Loaded += (_, _) =>
        {
            SelectParaBirimi(SablonTemplateHelper.ParaBirimi);
            UpdateParaBirimiAktiflik();
        };
    }

    private void CmbCariTipi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return; // InitializeComponent sırasında erken tetiklenmeyi önle
        UpdateParaBirimiAktiflik();
    }

    private void CmbParaBirimi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateParaSembol();
    }

    private void UpdateParaBirimiAktiflik()
    {
        bool tedarikci = IsTedarikciSecili;
        CmbParaBirimi.IsEnabled = tedarikci;
        LblParaBirimi.Opacity = tedarikci ? 1.0 : 0.45;
        TxtParaSembol.Opacity = tedarikci ? 1.0 : 0.45;
        // When switching to "Tedarikçi" with no currency selected, the default is selected again
        // so the symbol and ParaBirimi show a listed item.
        if (tedarikci && CmbParaBirimi.SelectedItem is null)
            SelectParaBirimi(SablonTemplateHelper.ParaBirimi);
        UpdateParaSembol();
    }

    private void SelectParaBirimi(string kod)
    {
        string normalize = SablonTemplateHelper.NormalizeParaBirimi(kod);
        // Comparison is case-insensitive on item content; with no match the first item is used,
        // and an empty combo stays unselected.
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
        string kod = (CmbParaBirimi.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? SablonTemplateHelper.ParaBirimi;
        TxtParaSembol.Text = SablonTemplateHelper.ParaSembolOf(kod);
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnEkle_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text is rejected, and the window stays open with DialogResult unset.
        if (string.IsNullOrWhiteSpace(TxtUnvan.Text))
        {
            MessageBox.Show("Ünvan girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }
}
