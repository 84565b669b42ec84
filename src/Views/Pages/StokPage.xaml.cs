/*
 * Shows products in a stock grid with text search, a sort choice, 150-row paging and add, edit and
 * delete through dialogs. The mode depends on AppState.IsRemoteClient. Locally, every product is
 * loaded through ProductHelper.GetAll and then filtered, sorted and sliced in memory. Remotely,
 * RemoteApiService returns one page for the current offset and search text, and that page is
 * filtered and sorted again locally. _allProducts, _totalProducts and _currentPage are shared by
 * every handler: search, sort and paging changes adjust _currentPage, then either re-run
 * ApplyStokFilter or reload. Row ticks live on StokRowItem.IsSelected, and GetSelected reads them
 * for edit and delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views.Pages;

public partial class StokPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Used only in remote mode, where each keystroke replaces it so that only the last one fires a
    /// reload.
    /// </summary>
    private DispatcherTimer? _aramaDebounce;

    /// <summary>
    /// Rows per page, used for both the local Skip/Take slice and the remote offset and count.
    /// </summary>
    private const int PageSize = 150;
    /// <summary>
    /// Zero-based page index; page 2 starts at row 2 * 150 + 1 = 301.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// Locally this is the filtered count set by ApplyStokFilter; remotely it is the server total
    /// from GetProductsPagedAsync.
    /// </summary>
    private int _totalProducts;
    /// <summary>
    /// Holds every product locally, but only the current page in remote mode.
    /// </summary>
    private List<ProductInfo> _allProducts = new();

    public StokPage()
    {
        InitializeComponent();
        // The ItemsSource null check keeps the user's sort choice when Loaded fires again for an
        // already filled combo box.
        Loaded += (_, _) =>
        {
            if (CmbStokFiltre != null && CmbStokFiltre.ItemsSource == null)
            {
                // These strings must match the switch cases in ApplyStokFilter exactly; any that
                // doesn't falls through to the default ascending barcode sort.
                CmbStokFiltre.ItemsSource = new[]
                {
                    "Barkod (A → Z)",
                    "Barkod (Z → A)",
                    "Marka (A → Z)",
                    "Model (A → Z)",
                    "Miktar (Yüksek → Düşük)",
                    "Miktar (Düşük → Yüksek)",
                    "Satış fiyatı (Yüksek → Düşük)",
                    "Satış fiyatı (Düşük → Yüksek)"
                };
                CmbStokFiltre.SelectedIndex = 0;
            }
            Yenile();
            UpdateStokAramaPlaceholder();
        };
    }

    /// <summary>
    /// Hides the placeholder as soon as the search box has any non-whitespace text.
    /// </summary>
    private void UpdateStokAramaPlaceholder()
    {
        if (TxtStokAramaPlaceholder != null)
            TxtStokAramaPlaceholder.Visibility = string.IsNullOrWhiteSpace(TxtStokArama?.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Search is a case-insensitive substring match over text fields and numbers formatted as N2 in
    /// the current culture, so 1234.5 only matches the text as shown, such as "1,234.50" under
    /// en-US.
    /// </summary>
    private void ApplyStokFilter()
    {
        var q = TxtStokArama?.Text?.Trim() ?? "";
        // An empty query uses _allProducts itself; the sort below always builds a new list, so
        // _allProducts is never reordered.
        var filtered = string.IsNullOrWhiteSpace(q)
            ? _allProducts
            : _allProducts.Where(p =>
                new[] { p.Barkod, p.Marka, p.Model, p.Aciklama, p.KategoriAdi, p.BirimAdi,
                        (p.Miktar).ToString("N2"), (p.MinStokSeviyesi).ToString("N2"), (p.AlisFiyati).ToString("N2"), (p.SatisFiyati).ToString("N2"), p.VergiOraniAdi }
                    .Any(s => (s ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
            ).ToList();

        // A null selection, such as before the combo box is filled, falls back to ascending
        // barcode order.
        var sort = CmbStokFiltre?.SelectedItem as string ?? "Barkod (A → Z)";
        // Barcode is the final tie-breaker so that rows with equal brand, model, quantity or price
        // keep a stable order.
        filtered = sort switch
        {
            "Barkod (Z → A)" => filtered.OrderByDescending(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Marka (A → Z)" => filtered.OrderBy(x => x.Marka ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Model ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Model (A → Z)" => filtered.OrderBy(x => x.Model ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Marka ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Miktar (Yüksek → Düşük)" => filtered.OrderByDescending(x => x.Miktar).ThenBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Miktar (Düşük → Yüksek)" => filtered.OrderBy(x => x.Miktar).ThenBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Satış fiyatı (Yüksek → Düşük)" => filtered.OrderByDescending(x => x.SatisFiyati).ThenBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Satış fiyatı (Düşük → Yüksek)" => filtered.OrderBy(x => x.SatisFiyati).ThenBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => filtered.OrderBy(x => x.Barkod, StringComparer.CurrentCultureIgnoreCase).ToList()
        };

        // Local paging, traced: 320 filtered rows on page 2 gives Skip(300).Take(150), which is 20
        // rows numbered 301 to 320.
        if (!AppState.IsRemoteClient)
        {
            _totalProducts = filtered.Count;
            var page = filtered.Skip(_currentPage * PageSize).Take(PageSize).ToList();
            var sira = _currentPage * PageSize + 1;
            DgStok.ItemsSource = page.Select(p => new StokRowItem(p, sira++)).ToList();
            GuncelleSayfaBilgisi();
        }
        else
        {
            // The remote list is already one page, so nothing is sliced and numbering continues
            // from the page offset; _totalProducts keeps the server total, and YenileAsync updates
            // the page info.
            var remoteSira = _currentPage * PageSize + 1;
            DgStok.ItemsSource = filtered.Select(p => new StokRowItem(p, remoteSira++)).ToList();
        }
    }

    /// <summary>
    /// A new sort starts from the first page; in remote mode it refetches, and the sort then only
    /// orders rows inside that fetched page.
    /// </summary>
    private void CmbStokFiltre_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _currentPage = 0;
        if (AppState.IsRemoteClient)
            _ = YenileAsync();
        else
            ApplyStokFilter();
    }

    /// <summary>
    /// Traced with 320 products on page 2: the start is 301 and the end is min(450, 320) = 320, so
    /// the text reads "320 kayıttan 301-320 arası." and Next is disabled because 450 &gt;= 320;
    /// with 0 products the range shows "0".
    /// </summary>
    private void GuncelleSayfaBilgisi()
    {
        var baslangic = _totalProducts == 0 ? 0 : (_currentPage * PageSize) + 1;
        var bitis = Math.Min((_currentPage * PageSize) + PageSize, _totalProducts);
        if (TxtStokPageInfo != null)
            TxtStokPageInfo.Text = $"{_totalProducts} kayıttan {(baslangic > 0 ? $"{baslangic}-{bitis}" : "0")} arası.";
        if (BtnStokPrev != null) BtnStokPrev.IsEnabled = _currentPage > 0;
        if (BtnStokNext != null) BtnStokNext.IsEnabled = (_currentPage * PageSize) + PageSize < _totalProducts;
    }

    private async Task YenileAsync()
    {
        try
        {
            if (AppState.IsRemoteClient)
            {
                var arama = TxtStokArama?.Text?.Trim();
                // The server applies the offset, page size and search text; the returned total
                // drives the paging buttons.
                var (ok, products, total) = await RemoteApiService.GetProductsPagedAsync(_currentPage * PageSize, PageSize, true, arama);
                // A failed or empty call yields an empty page, while the total is still taken from
                // the result.
                _allProducts = ok && products != null ? products : new List<ProductInfo>();
                _totalProducts = total;
                ApplyStokFilter();
            }
            else
            {
                _allProducts = ProductHelper.GetAll();
                _totalProducts = _allProducts.Count;
                // If deletions shrink the list below the current offset, this jumps back to the
                // first page; the check uses the unfiltered count.
                if (_currentPage * PageSize >= _totalProducts) _currentPage = 0;
                ApplyStokFilter();
            }
            // In local mode ApplyStokFilter has already refreshed this, so the repeat only matters
            // after the remote branch.
            GuncelleSayfaBilgisi();
        }
        catch (Exception ex)
        {
            // Any load failure is shown to the user, and the page is reset to an empty grid with
            // zero totals.
            System.Windows.MessageBox.Show("Stok yüklenirken hata: " + ex.Message + "\n\n" + ex.GetType().Name, "M-Storage - Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            _allProducts = new List<ProductInfo>();
            DgStok.ItemsSource = new List<StokRowItem>();
            _totalProducts = 0;
            GuncelleSayfaBilgisi();
        }
    }

    /// <summary>Sync wrapper — senkron çağrı noktalarından kullanım için.</summary>
    private void Yenile() => _ = YenileAsync();

    /// <summary>
    /// Local search filters on every keystroke, while remote search waits for a 350 ms pause before
    /// asking the server.
    /// </summary>
    private void TxtStokArama_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateStokAramaPlaceholder();
        if (!AppState.IsRemoteClient)
        {
            _currentPage = 0;
            ApplyStokFilter();
            return;
        }
        _currentPage = 0;
        _aramaDebounce?.Stop();
        // The previous timer is stopped and replaced, and the tick handler stops its own timer, so
        // one reload happens per pause.
        _aramaDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _aramaDebounce.Tick += (_, _) => { _aramaDebounce?.Stop(); _ = YenileAsync(); };
        _aramaDebounce.Start();
    }

    private void BtnStokPrev_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Mirrors the Prev button's IsEnabled rule in case the click arrives anyway.
        if (_currentPage <= 0) return;
        _currentPage--;
        if (AppState.IsRemoteClient)
            _ = YenileAsync();
        else
            ApplyStokFilter();
    }

    private void BtnStokNext_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same rule as BtnStokNext.IsEnabled: there must be rows beyond the current page's end.
        if ((_currentPage * PageSize) + PageSize >= _totalProducts) return;
        _currentPage++;
        if (AppState.IsRemoteClient)
            _ = YenileAsync();
        else
            ApplyStokFilter();
    }

    private void ChkSelectAll_Changed(object sender, RoutedEventArgs e)
    {
        // Only rows in the current ItemsSource are affected, which in both modes is just the
        // visible page.
        if (sender is CheckBox chk && DgStok.ItemsSource is IEnumerable<StokRowItem> rowsEnum)
        {
            var value = chk.IsChecked == true;
            foreach (var r in rowsEnum) r.IsSelected = value;
        }
    }

    /// <summary>
    /// A click anywhere on a row toggles its tick, except on the check box itself, which toggles
    /// through its own binding; handling both would toggle twice.
    /// </summary>
    private void DgStok_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject d) return;
        if (FindVisualParent<System.Windows.Controls.CheckBox>(d) != null) return;
        var row = FindVisualParent<DataGridRow>(d);
        if (row?.Item is not StokRowItem item) return;
        item.IsSelected = !item.IsSelected;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, including the element itself, and returns
    /// null at the root.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T p) return p;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private async void BtnYeni_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var button = sender as Button;
        // The processing flag blocks a second click while the dialog or an await is pending;
        // finally clears it even on early return.
        if (ButtonHelper.IsProcessing(button)) return;
        
        try
        {
            ButtonHelper.StartProcessing(button);
            var win = new UrunEkleWindow();
            var result = win.ShowDialog();
            if (result == true && win.Result != null)
            {
                try
                {
                    if (AppState.IsRemoteClient)
                    {
                        var (ok, newId, err) = await RemoteApiService.AddProductAsync(win.Result);
                        if (ok)
                        {
                            // Yenile is not awaited, so the confirmation appears while the grid is
                            // still reloading.
                            Yenile();
                            System.Windows.MessageBox.Show("Ürün eklendi.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        }
                        else
                            System.Windows.MessageBox.Show("Ürün eklenemedi: " + (err ?? "Bilinmeyen hata"), "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                    else
                    {
                        ProductHelper.Add(win.Result);
                        Yenile();
                        System.Windows.MessageBox.Show("Ürün eklendi.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                }
                catch (Exception ex) when (DbCompatibility.IsUniqueConstraint(ex))
                {
                    // Only unique-constraint failures, such as a duplicate barcode, are caught
                    // here; other exceptions are not handled in this method.
                    System.Windows.MessageBox.Show("Bu barkod zaten kayıtlı.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }
        finally
        {
            ButtonHelper.EndProcessing(button);
        }
    }

    /// <summary>
    /// Editing needs exactly one ticked row, and the product is re-read by Id rather than taken
    /// from the row's copy.
    /// </summary>
    private async void BtnDuzenle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var button = sender as Button;
        if (ButtonHelper.IsProcessing(button)) return;
        
        try
        {
            ButtonHelper.StartProcessing(button);
            var selected = GetSelected().ToList();
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("Düzenlemek için bir ürün seçin (tik atın).", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (selected.Count > 1)
            {
                System.Windows.MessageBox.Show("Düzenlemek için yalnızca bir ürün seçin.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var row = selected[0];
            ProductInfo? product = null;
            if (AppState.IsRemoteClient)
            {
                var (ok, p) = await RemoteApiService.GetProductByIdAsync(row.Product.Id);
                if (!ok || p == null)
                {
                    System.Windows.MessageBox.Show("Ürün bilgileri alınamadı.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                product = p;
            }
            else
            {
                product = ProductHelper.GetById(row.Product.Id);
            }
            // A local GetById that finds nothing ends quietly without a message.
            if (product == null) return;
            var win = new UrunDuzenleWindow(product);
            var result = win.ShowDialog();
            if (result == true && win.Result != null)
            {
                if (AppState.IsRemoteClient)
                {
                    // The update is keyed by the row's Id, not by any Id carried in the dialog
                    // result.
                    var (ok, err) = await RemoteApiService.UpdateProductAsync(row.Product.Id, win.Result);
                    if (ok)
                    {
                        Yenile();
                        System.Windows.MessageBox.Show("Ürün güncellendi.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    else
                        System.Windows.MessageBox.Show("Güncelleme başarısız: " + (err ?? "Bilinmeyen hata"), "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                else if (ProductHelper.Update(row.Product.Id, win.Result, true))
                {
                    Yenile();
                    System.Windows.MessageBox.Show("Ürün güncellendi.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                    System.Windows.MessageBox.Show("Güncelleme başarısız.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        finally
        {
            ButtonHelper.EndProcessing(button);
        }
    }

    /// <summary>
    /// Deletes every ticked row after one Yes/No confirmation that lists the quoted barcodes.
    /// </summary>
    private async void BtnSil_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var button = sender as Button;
        if (ButtonHelper.IsProcessing(button)) return;
        
        try
        {
            ButtonHelper.StartProcessing(button);
            var selected = GetSelected().ToList();
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("Silmek için bir veya daha fazla ürün seçin (tik atın).", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var barkodList = string.Join(", ", selected.Select(r => "\"" + (r.Product.Barkod) + "\""));
            var msg = selected.Count == 1
                ? barkodList + " ürününü silmek istediğinize emin misiniz?"
                : $"Seçilen {selected.Count} ürünü silmek istediğinize emin misiniz? ({barkodList})";
            if (System.Windows.MessageBox.Show(msg, "M-Storage", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;
            var ok = 0;
            var errors = new List<string>();
            if (AppState.IsRemoteClient)
            {
                foreach (var row in selected)
                {
                    var (success, err) = await RemoteApiService.DeleteProductAsync(row.Product.Id);
                    if (success) ok++; else errors.Add(row.Product.Barkod + ": " + (err ?? "Bilinmeyen hata"));
                }
            }
            else
            {
                // Local failures only lower the count and add no error text, so if every local
                // delete fails, no message appears.
                foreach (var row in selected)
                {
                    if (ProductHelper.Delete(row.Product.Id)) ok++;
                }
            }
            // Awaited, unlike Yenile, so the grid reflects the deletions before the result message
            // appears.
            await YenileAsync();
            if (errors.Count > 0)
                System.Windows.MessageBox.Show("Bazı ürünler silinemedi:\n" + string.Join("\n", errors), "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            else if (ok > 0)
                System.Windows.MessageBox.Show(ok == 1 ? "Ürün silindi." : $"{ok} ürün silindi.", "M-Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        finally
        {
            ButtonHelper.EndProcessing(button);
        }
    }

    /// <summary>
    /// Evaluated lazily over the current ItemsSource, which is why callers take ToList before any
    /// await replaces the grid's rows.
    /// </summary>
    private IEnumerable<StokRowItem> GetSelected()
    {
        if (DgStok.ItemsSource is not IEnumerable<StokRowItem> rows)
            yield break;
        foreach (var r in rows)
            if (r.IsSelected) yield return r;
    }
}
