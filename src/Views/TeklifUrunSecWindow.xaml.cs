/*
 * Lets the user search a product list and hand the chosen products, with one shared quantity, to a
 * callback supplied by the caller. Typing filters on several text fields and rebuilds the
 * displayed rows, and clicks toggle row checkmarks. The Add button or Enter in the quantity box
 * sends the checked rows through Ekle, and a double-click sends just that row. Ekle clears the
 * selections and reports a running count.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElroVio.Data;
using ElroVio.ViewModels;

namespace ElroVio.Views;

public partial class TeklifUrunSecWindow : Window
{
    /// <summary>
    /// Full product list searched by Listele; it is never null after the constructor.
    /// </summary>
    private readonly List<ProductInfo> _products;
    /// <summary>
    /// Called once per added product, with the quantity.
    /// </summary>
    private readonly Action<ProductInfo, double> _ekle;
    /// <summary>
    /// Rows currently bound to the grid; select-all, selection checks and adding only look at
    /// these.
    /// </summary>
    private List<UrunAramaRowItem> _gosterilen = new();
    /// <summary>
    /// Count of items added since this window opened, shown in the status text.
    /// </summary>
    private int _eklenenToplam;

    public TeklifUrunSecWindow(List<ProductInfo> products, Action<ProductInfo, double> ekle)
    {
        _products = products ?? new List<ProductInfo>();
        _ekle = ekle;
        InitializeComponent();
        Loaded += (_, _) =>
        {
            Listele();
            TxtUrunArama.Focus();
        };
    }

    private void Listele()
    {
        var q = TxtUrunArama.Text?.Trim() ?? "";
        IEnumerable<ProductInfo> kaynak = _products;
        if (!string.IsNullOrWhiteSpace(q))
        {
            // A product matches when the trimmed query appears, ignoring case, in any of six text
            // fields; null fields never match.
            kaynak = kaynak.Where(p =>
                (p.Barkod?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.Marka?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.Model?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.Aciklama?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.KategoriAdi?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.BirimAdi?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // At most 200 rows are shown, and new row items are built each time, so checkmarks reset
        // on every new search.
        _gosterilen = kaynak.Take(200).Select(p => new UrunAramaRowItem(p)).ToList();
        DgStok.ItemsSource = _gosterilen;
    }

    private void TxtUrunArama_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtUrunAramaPlaceholder.Visibility =
            string.IsNullOrEmpty(TxtUrunArama.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Skips filtering for text changes raised before load; the Loaded handler does the first
        // listing.
        if (IsLoaded)
            Listele();
    }

    private void TxtMiktar_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtMiktarPlaceholder.Visibility =
            string.IsNullOrEmpty(TxtMiktar.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtMiktar_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SeciliUrunleriEkle();
    }

    /// <summary>
    /// An empty box means quantity 1; otherwise the value must parse and be positive, or the user
    /// is warned and the add stops.
    /// </summary>
    private bool TryMiktar(out double miktar)
    {
        var miktarText = TxtMiktar.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(miktarText))
        {
            miktar = 1;
            return true;
        }

        // Commas become dots before invariant parsing, so "2,5" yields 2.5.
        if (double.TryParse(miktarText.Replace(",", "."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out miktar) && miktar > 0)
            return true;

        MessageBox.Show("Geçerli bir miktar girin.", "Kalem Ekle", MessageBoxButton.OK, MessageBoxImage.Warning);
        TxtMiktar.Focus();
        return false;
    }

    private void ChkAll_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        var secili = cb.IsChecked == true;
        foreach (var row in _gosterilen)
            row.IsSelected = secili;
    }

    private void DgStok_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The second click of a double-click does not toggle the row back; MouseDoubleClick then
        // adds that row.
        if (e.ClickCount > 1) return;

        var src = e.OriginalSource as DependencyObject;
        // Clicks inside a CheckBox are left to the checkbox rather than toggled a second time
        // here.
        if (FindVisualParent<CheckBox>(src) != null) return;

        var row = FindVisualParent<DataGridRow>(src);
        if (row?.Item is UrunAramaRowItem item)
            item.IsSelected = !item.IsSelected;
    }

    private void DgStok_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row?.Item is not UrunAramaRowItem item)
            return;
        if (!TryMiktar(out var miktar))
            return;
        Ekle(new[] { item }, miktar);
    }

    private void BtnEkle_Click(object sender, RoutedEventArgs e) => SeciliUrunleriEkle();

    private void SeciliUrunleriEkle()
    {
        var secili = _gosterilen.Where(r => r.IsSelected).ToList();
        if (secili.Count == 0)
        {
            MessageBox.Show("Eklemek için tablodan en az 1 ürün işaretleyin.",
                "Kalem Ekle", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!TryMiktar(out var miktar))
            return;
        Ekle(secili, miktar);
    }

    /// <summary>
    /// Every row gets the same quantity, and the quantity box is then cleared so the next add
    /// defaults to 1. Adding 3 rows and then 1 shows a total of 4.
    /// </summary>
    private void Ekle(IEnumerable<UrunAramaRowItem> rows, double miktar)
    {
        var list = rows.ToList();
        foreach (var row in list)
        {
            _ekle(row.Product, miktar);
            row.IsSelected = false;
        }
        DgStok.UnselectAll();
        _eklenenToplam += list.Count;
        TxtMiktar.Text = "";
        TxtDurum.Text = list.Count == 1
            ? $"«{UrunAdi(list[0].Product)}» eklendi. Bu pencerede toplam {_eklenenToplam} kalem eklendi."
            : $"{list.Count} kalem eklendi. Bu pencerede toplam {_eklenenToplam} kalem eklendi.";
    }

    private static string UrunAdi(ProductInfo p)
    {
        var ad = string.Join(" ", new[] { p.Marka, p.Model }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        // Falls back to the barcode when brand and model are both blank.
        return string.IsNullOrWhiteSpace(ad) ? p.Barkod! : ad;
    }

    private void BtnKapat_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns the element itself or its
    /// first ancestor of type T, or null at the root.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T match) return match;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }
}
