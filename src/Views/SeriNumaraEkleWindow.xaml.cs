/*
 * Collects exactly gerekliAdet serial numbers for a product. Text typed into the box, added with
 * the button or Enter, passes through SeriEkle. SeriEkle trims the entry and rejects duplicates.
 * It also rejects numbers missing from the stock list, unless free entry is on or that list is
 * empty. ListeyiGuncelle rebuilds the grid from _seciliSeriler and enables OK only at the exact
 * count. Rows marked through their checkboxes, the header checkbox or a row click can be removed,
 * and callers read the accepted numbers from SecilenSeriNumaralari.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElroVio.ViewModels;

namespace ElroVio.Views;

public partial class SeriNumaraEkleWindow : Window
{
    private readonly List<string> _mevcutStokSerileri;
    /// <summary>
    /// Accepted serial numbers in the order they were added; the grid is always rebuilt from this
    /// list.
    /// </summary>
    private readonly List<string> _seciliSeriler = new List<string>();
    private readonly int _gerekliAdet;
    private readonly bool _serbestSeriGirisi;

    /// <summary>
    /// Returns a copy, so callers cannot alter the internal list.
    /// </summary>
    public List<string> SecilenSeriNumaralari => new List<string>(_seciliSeriler);

    public SeriNumaraEkleWindow(string urunAdi, int gerekliAdet, List<string> mevcutStokSerileri, bool serbestSeriGirisi = false)
    {
        InitializeComponent();
        TxtUrunAdi.Text = urunAdi;
        _gerekliAdet = gerekliAdet;
        _serbestSeriGirisi = serbestSeriGirisi;
        TxtAciklama.Text = serbestSeriGirisi
            ? $"{gerekliAdet} adet seri numarası giriniz. Listede olmayan numaraları da ekleyebilirsiniz."
            : $"{gerekliAdet} adet seri numarası giriniz veya stoktan seçin.";
        // A null stock list is treated as empty, which turns off the stock check in SeriEkle.
        _mevcutStokSerileri = mevcutStokSerileri ?? new List<string>();
        ListeyiGuncelle();
    }

    private void ListeyiGuncelle()
    {
        // Rows are numbered from 1 and recreated on every call, so any row marks are cleared after
        // each add or remove.
        var rows = _seciliSeriler.Select((s, i) => new SeriNoRowItem(s, i + 1)).ToList();
        DgSeriNo.ItemsSource = rows;
        // OK is enabled only on exact equality: if 3 are required, it is disabled at 2, enabled at
        // 3, and disabled again at 4.
        BtnTamam.IsEnabled = _seciliSeriler.Count == _gerekliAdet;
    }

    private void SeriEkle(string seri)
    {
        var temiz = seri?.Trim();
        if (string.IsNullOrEmpty(temiz)) return;
        // The comparison is case-sensitive, so "ab" and "AB" are both accepted.
        if (_seciliSeriler.Contains(temiz))
        {
            MessageBox.Show("Bu seri numarası zaten ekli.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The stock check is skipped when free entry is allowed or when no stock serials were
        // supplied.
        if (!_serbestSeriGirisi && _mevcutStokSerileri.Count > 0 && !_mevcutStokSerileri.Contains(temiz))
        {
            MessageBox.Show("Bu seri numarası stokta bulunamadı. Lütfen stoktaki seri numaralarından birini seçin veya stok kaydını güncelleyin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _seciliSeriler.Add(temiz);
        ListeyiGuncelle();
        // The box is cleared only after a successful add, so rejected text stays for editing.
        TxtSeriNo.Clear();
    }

    private void BtnEkle_Click(object sender, RoutedEventArgs e)
    {
        SeriEkle(TxtSeriNo.Text);
    }

    private void BtnCikar_Click(object sender, RoutedEventArgs e)
    {
        if (DgSeriNo.ItemsSource is not IList<SeriNoRowItem> rows) return;
        var secili = rows.Where(r => r.IsSelected).Select(r => r.Value).ToList();
        // Each value occurs at most once because SeriEkle rejects duplicates, so one Remove call
        // is enough.
        foreach (var v in secili)
            _seciliSeriler.Remove(v);
        ListeyiGuncelle();
    }

    private void TxtSeriNo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter as handled stops it from being processed further after the add.
        e.Handled = true;
        SeriEkle(TxtSeriNo.Text);
    }

    private void ChkAll_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;

        if (DgSeriNo.ItemsSource is IEnumerable<SeriNoRowItem> rows)
        {
            // An indeterminate header state counts as unchecked and clears every row.
            var selected = cb.IsChecked == true;
            foreach (var r in rows)
                r.IsSelected = selected;
        }
    }

    private void DgSeriNo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var src = e.OriginalSource as DependencyObject;
        // Clicks inside a checkbox are left to the checkbox itself; toggling here as well would
        // undo the click.
        if (FindParent<CheckBox>(src) != null) return;

        var row = FindParent<DataGridRow>(src);
        if (row?.Item is SeriNoRowItem item)
            item.IsSelected = !item.IsSelected;
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Walks up the visual tree starting with the element itself and returns the nearest match,
        // or null.
        while (child != null)
        {
            if (child is T t) return t;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnTamam_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
