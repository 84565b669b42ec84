/*
 * Lists the existing serial numbers and lets the user mark exactly cikarilacakAdet of them for
 * removal. Rows are built once, and each row's PropertyChanged event triggers SecimDegisti, which
 * recounts the marks and enables OK only at the exact count. Rows are marked through their
 * checkboxes, the header checkbox or a click on the row. On OK the marked values are copied into
 * CikarilacakSeriNumaralari; after cancel it stays empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElroVio.ViewModels;

namespace ElroVio.Views;

/// <summary>Çıkarılacak seri numaralarını seçer.</summary>
public partial class SeriNumaraSilWindow : Window
{
    private readonly List<string> _mevcutSeriler;
    private readonly int _cikarilacakAdet;
    /// <summary>
    /// Grid rows built from _mevcutSeriler; the same instances are read when the count is checked
    /// and when OK is pressed.
    /// </summary>
    private List<SeriNoRowItem> _rows = new List<SeriNoRowItem>();

    /// <summary>
    /// Holds the chosen serials only after OK; it is empty otherwise.
    /// </summary>
    public List<string> CikarilacakSeriNumaralari { get; private set; } = new List<string>();

    public SeriNumaraSilWindow(string urunAdi, List<string> mevcutSeriler, int cikarilacakAdet)
    {
        InitializeComponent();
        TxtUrunAdi.Text = urunAdi;
        _mevcutSeriler = mevcutSeriler ?? new List<string>();
        _cikarilacakAdet = cikarilacakAdet;
        TxtAciklama.Text = $"{cikarilacakAdet} adet seri numarası seçiniz (çıkarılacak).";
        ListeyiGuncelle();
    }

    private void ListeyiGuncelle()
    {
        _rows = _mevcutSeriler
            .Select((s, i) => new SeriNoRowItem(s, i + 1))
            .ToList();
        foreach (var row in _rows)
        {
            // Any property change on a row triggers a recount, so OK tracks every change of mark.
            row.PropertyChanged += (_, _) => SecimDegisti();
        }
        DgSeriNo.ItemsSource = _rows;
        // Sets the starting state: OK is disabled unless the required count is 0.
        SecimDegisti();
    }

    private void SecimDegisti()
    {
        int secili = _rows.Count(r => r.IsSelected);
        // If 2 are required, OK is disabled at 1 or 3 marked rows and enabled at exactly 2.
        BtnTamam.IsEnabled = secili == _cikarilacakAdet;
    }

    private void ChkAll_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;

        if (DgSeriNo.ItemsSource is IEnumerable<SeriNoRowItem> rows)
        {
            var selected = cb.IsChecked == true;
            // Each row change fires SecimDegisti, so after select-all OK is enabled only if the
            // total count equals the required count.
            foreach (var r in rows)
                r.IsSelected = selected;
        }
    }

    private void DgSeriNo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var src = e.OriginalSource as DependencyObject;
        // Clicks inside a checkbox are left to the checkbox, so the row is not toggled twice.
        if (FindParent<CheckBox>(src) != null) return;

        var row = FindParent<DataGridRow>(src);
        if (row?.Item is SeriNoRowItem item)
            item.IsSelected = !item.IsSelected;
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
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
        // The chosen values are taken in list order from the marked rows.
        CikarilacakSeriNumaralari = _rows.Where(r => r.IsSelected).Select(r => r.Value).ToList();
        DialogResult = true;
        Close();
    }
}
