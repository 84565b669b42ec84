/*
 * Shows quotes in a grid that can be searched, sorted and paged, and runs actions on the rows the
 * user has checked. When AppState.IsRemoteClient is set, data comes from RemoteApiService;
 * otherwise it comes from the local helpers. In both modes ApplyFilterAsync sorts the whole result
 * in memory, takes one page of PageSize rows and binds TeklifRowItem objects that are numbered
 * across pages. The row items' IsSelected flags are the only selection state, and
 * UpdateTeklifToolbarState must run after any change to selection or rows so the buttons stay
 * correct. Edit, delete and status actions reload the grid through YenileAsync afterwards;
 * completing a quote also checks stock, asks for confirmation and may open the resulting sale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;
using ElroVio.Views;

namespace ElroVio.Views.Pages
{
    /// <summary>
    /// TeklifPage UserControl: Arama, tablo, liste getir.
    /// </summary>
    public partial class TeklifPage : UserControl
    {
        /// <summary>
        /// Filled by YenileAsync with the full quote list; the grid rows are built by
        /// ApplyFilterAsync from its own query, not from this list.
        /// </summary>
        private List<TeklifInfo> _allTeklifler = new List<TeklifInfo>();
        /// <summary>
        /// Zero-based page index. Search and sort changes reset it to 0, and ApplyFilterAsync also
        /// resets it to 0 when it points past the last record.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// Number of records that match the current search, set by ApplyFilterAsync; the page label
        /// and the Prev/Next buttons use it.
        /// </summary>
        private int _totalTeklifler;
        /// <summary>
        /// Each remote filter request increments this counter and keeps its own copy; a response
        /// whose copy no longer matches is dropped, so a slow older search cannot overwrite a newer
        /// one.
        /// </summary>
        private int _filterVersion;
        private const int PageSize = 150;

        public TeklifPage()
        {
            InitializeComponent();
            // WPF raises Loaded each time the control enters the visual tree. The ItemsSource null
            // check fills the sort options only once, while the data is reloaded on every load.
            Loaded += (_, _) =>
            {
                if (CmbTeklifFiltre != null && CmbTeklifFiltre.ItemsSource == null)
                {
                    // These strings must match the switch labels in ApplyFilterAsync exactly; text
                    // that matches no label falls through to the default newest-first order.
                    CmbTeklifFiltre.ItemsSource = new[]
                    {
                        "Tarih (Yeni → Eski)", "Tarih (Eski → Yeni)", "Teklif No (Büyük → Küçük)", "Teklif No (Küçük → Büyük)",
                        "Müşteri (A → Z)", "Müşteri (Z → A)", "Durum (A → Z)", "İndirimli toplam (Yüksek → Düşük)", "İndirimli toplam (Düşük → Yüksek)"
                    };
                    CmbTeklifFiltre.SelectedIndex = 0;
                }
                // Discarded task; YenileAsync catches its own exceptions and reports them in a
                // message box.
                _ = YenileAsync();
                UpdateAramaPlaceholder();
            };
        }

        private void UpdateAramaPlaceholder()
        {
            if (TxtAramaPlaceholder != null)
                TxtAramaPlaceholder.Visibility = string.IsNullOrWhiteSpace(TxtArama?.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Queries the current source with the search text, applies the chosen sort, then binds
        /// only the current page and refreshes the toolbar and the page label.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyFilterAsync()
        {
            var search = TxtArama?.Text?.Trim() ?? "";
            // With nothing selected, the sort falls back to newest first, the same as the switch
            // default.
            var filter = CmbTeklifFiltre?.SelectedItem as string ?? "Tarih (Yeni → Eski)";

            if (AppState.IsRemoteClient)
            {
                // Captured before the await so the stale-response check below can compare it.
                var version = ++_filterVersion;
                var (ok, rows) = await RemoteApiService.GetQuotesAsync(search, null, null);
                // A newer search or page change has started in the meantime, so this result is
                // thrown away without touching the grid.
                if (version != _filterVersion) return;
                // A failed or null response shows an empty grid instead of raising an error.
                var list = ok && rows != null ? rows : new List<(TeklifInfo, TeklifOzetBilgi)>();
                // Sorting is done on the client. If CreatedAt fails to parse, the row gets
                // DateTime.MinValue, which puts it last when sorting newest first and first when
                // sorting oldest first. Total sorts use IndirimliToplam, falling back to
                // GenelToplam when it is null, and break ties with the newest row first.
                IEnumerable<(TeklifInfo t, TeklifOzetBilgi o)> q = filter switch
                {
                    "Tarih (Eski → Yeni)" => list.OrderBy(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                    "Teklif No (Büyük → Küçük)" => list.OrderByDescending(x => x.Item1.Id),
                    "Teklif No (Küçük → Büyük)" => list.OrderBy(x => x.Item1.Id),
                    "Müşteri (A → Z)" => list.OrderBy(x => x.Item1.MusteriDisplay ?? "", StringComparer.CurrentCultureIgnoreCase),
                    "Müşteri (Z → A)" => list.OrderByDescending(x => x.Item1.MusteriDisplay ?? "", StringComparer.CurrentCultureIgnoreCase),
                    "Durum (A → Z)" => list.OrderBy(x => x.Item1.Durum ?? "", StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                    "İndirimli toplam (Yüksek → Düşük)" => list.OrderByDescending(x => x.Item2.IndirimliToplam ?? x.Item2.GenelToplam).ThenByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                    "İndirimli toplam (Düşük → Yüksek)" => list.OrderBy(x => x.Item2.IndirimliToplam ?? x.Item2.GenelToplam).ThenByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                    _ => list.OrderByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue)
                };
                // Materialized once so that the count and the page slice both come from the same
                // ordering.
                var sorted = q.ToList();
                _totalTeklifler = sorted.Count;
                // Example: the user is on page index 1 (rows 151-300) and a narrower search leaves
                // 120 records; 150 >= 120, so the page resets to 0. With 0 records the page stays
                // 0 and the grid is empty.
                if (_currentPage * PageSize >= _totalTeklifler)
                    _currentPage = 0;
                var pageItems = sorted.Skip(_currentPage * PageSize).Take(PageSize).ToList();
                // Row numbers continue across pages: page index 1 starts at 151.
                int siraLocal = _currentPage * PageSize + 1;
                // The lambda advances the counter as it runs, and ToList runs it straight away, so
                // each row gets its number once and in sorted order.
                DgTeklifler.ItemsSource = pageItems.Select(x =>
                {
                    int s = siraLocal++;
                    return new TeklifRowItem(x.t, s, x.o);
                }).ToList();
                // The grid now holds new row objects, so button states are recalculated from the
                // new source.
                UpdateTeklifToolbarState();
                GuncelleSayfaBilgisi();
                return;
            }

            // The local query is synchronous, so no version check is needed on this path.
            var raw = TeklifHelper.GetAllWithTotals(search);
            // Same sort table as the remote branch; a new option has to be added to both switches
            // and to the combo box list.
            IEnumerable<(TeklifInfo t, TeklifOzetBilgi o)> qLocal = filter switch
            {
                "Tarih (Eski → Yeni)" => raw.OrderBy(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                "Teklif No (Büyük → Küçük)" => raw.OrderByDescending(x => x.Item1.Id),
                "Teklif No (Küçük → Büyük)" => raw.OrderBy(x => x.Item1.Id),
                "Müşteri (A → Z)" => raw.OrderBy(x => x.Item1.MusteriDisplay ?? "", StringComparer.CurrentCultureIgnoreCase),
                "Müşteri (Z → A)" => raw.OrderByDescending(x => x.Item1.MusteriDisplay ?? "", StringComparer.CurrentCultureIgnoreCase),
                "Durum (A → Z)" => raw.OrderBy(x => x.Item1.Durum ?? "", StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                "İndirimli toplam (Yüksek → Düşük)" => raw.OrderByDescending(x => x.Item2.IndirimliToplam ?? x.Item2.GenelToplam).ThenByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                "İndirimli toplam (Düşük → Yüksek)" => raw.OrderBy(x => x.Item2.IndirimliToplam ?? x.Item2.GenelToplam).ThenByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue),
                _ => raw.OrderByDescending(x => DateTime.TryParse(x.Item1.CreatedAt, out var d) ? d : DateTime.MinValue)
            };
            raw = qLocal.ToList();

            _totalTeklifler = raw.Count;
            // Same clamp as the remote branch: a page index beyond the new total goes back to the
            // first page.
            if (_currentPage * PageSize >= _totalTeklifler)
                _currentPage = 0;
            var pageItemsLocal = raw.Skip(_currentPage * PageSize).Take(PageSize).ToList();

            int si = _currentPage * PageSize + 1;
            DgTeklifler.ItemsSource = pageItemsLocal.Select(x =>
            {
                int s = si++;
                return new TeklifRowItem(x.Item1, s, x.Item2);
            }).ToList();
            UpdateTeklifToolbarState();
            GuncelleSayfaBilgisi();
        }

        /// <summary>
        /// A new sort order always starts again at the first page.
        /// </summary>
        private void CmbTeklifFiltre_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _currentPage = 0;
            _ = ApplyFilterAsync();
        }

        /// <summary>
        /// In remote mode, loads the currency setting once if it is not yet known, then loads the
        /// quotes and rebuilds the grid through ApplyFilterAsync. Any exception shows an error and
        /// leaves an empty grid.
        /// </summary>
        public async System.Threading.Tasks.Task YenileAsync()
        {
            try
            {
                if (AppState.IsRemoteClient)
                {
                    if (string.IsNullOrEmpty(AppState.RemoteParaBirimi))
                    {
                        // Only the last element of the settings tuple, the currency, is used here.
                        var (okS, _, _, _, pb) = await RemoteApiService.GetSettingsAsync();
                        // Falls back to "TRY" when the call fails or returns a blank value, so the
                        // setting is not requested again on later reloads.
                        AppState.RemoteParaBirimi = okS && !string.IsNullOrWhiteSpace(pb) ? pb : "TRY";
                    }
                    // Unfiltered list; the search text is applied afterwards by ApplyFilterAsync's
                    // own query.
                    var (ok, rows) = await RemoteApiService.GetQuotesAsync(null, null, null);
                    _allTeklifler = ok && rows != null ? rows.Select(x => x.Item1).ToList() : new List<TeklifInfo>();
                }
                else
                    _allTeklifler = TeklifHelper.GetAll(null);
                await ApplyFilterAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Teklifler yüklenirken hata: {ex.Message}", "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                _allTeklifler = new List<TeklifInfo>();
                // An empty source makes the toolbar update below disable every action button that
                // needs a selection.
                DgTeklifler.ItemsSource = new List<TeklifRowItem>();
                UpdateTeklifToolbarState();
            }
        }

        /// <summary>YenileAsync'i fire-and-forget çağırır (event handler'lar için).</summary>
        public void Yenile() => _ = YenileAsync();

        /// <summary>
        /// Every keystroke starts a new query; in remote mode _filterVersion discards the results
        /// of keystrokes that have been overtaken.
        /// </summary>
        private void TxtArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            _currentPage = 0;
            _ = ApplyFilterAsync();
            UpdateAramaPlaceholder();
        }

        /// <summary>
        /// Example: 320 records on page index 2 gives start 301 and end min(450, 320) = 320, so the
        /// label reads "320 kayıttan 301-320 arası." and Next is disabled because 450 &gt;= 320.
        /// With 0 records the range shows "0".
        /// </summary>
        private void GuncelleSayfaBilgisi()
        {
            int start = _totalTeklifler == 0 ? 0 : _currentPage * PageSize + 1;
            int end = Math.Min((_currentPage + 1) * PageSize, _totalTeklifler);
            if (TxtTeklifPageInfo != null)
                TxtTeklifPageInfo.Text = $"{_totalTeklifler} kayıttan {(start > 0 ? $"{start}-{end}" : "0")} arası.";
            if (BtnTeklifPrev != null) BtnTeklifPrev.IsEnabled = _currentPage > 0;
            if (BtnTeklifNext != null) BtnTeklifNext.IsEnabled = (_currentPage + 1) * PageSize < _totalTeklifler;
        }

        private void BtnTeklifPrev_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the enabled-state rule so a click cannot move the page below 0.
            if (_currentPage <= 0) return;
            _currentPage--;
            _ = ApplyFilterAsync();
        }

        private void BtnTeklifNext_Click(object sender, RoutedEventArgs e)
        {
            // Uses the total from the last filter run; if there is no further record, the click
            // does nothing.
            if ((_currentPage + 1) * PageSize >= _totalTeklifler) return;
            _currentPage++;
            _ = ApplyFilterAsync();
        }

        /// <summary>
        /// ItemsSource holds only the current page, so select-all checks or unchecks just those
        /// rows.
        /// </summary>
        private void ChkSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chk && DgTeklifler.ItemsSource is IEnumerable src)
            {
                bool check = chk.IsChecked == true;
                foreach (var item in src)
                    if (item is TeklifRowItem row)
                        row.IsSelected = check;
                UpdateTeklifToolbarState();
            }
        }

        private void TeklifSatirSecim_Changed(object sender, RoutedEventArgs e)
        {
            UpdateTeklifToolbarState();
        }

        /// <summary>
        /// Counts checked rows. Edit and the three status buttons need exactly one checked quote
        /// that is not completed. Delete needs at least one checked row. Detail and export need
        /// exactly one, even if it is completed.
        /// </summary>
        private void UpdateTeklifToolbarState()
        {
            if (DgTeklifler.ItemsSource is not IEnumerable src) return;
            int selected = 0;
            TeklifRowItem? first = null;
            foreach (var item in src)
            {
                if (item is TeklifRowItem row && row.IsSelected)
                {
                    selected++;
                    first ??= row;
                }
            }
            TeklifRowItem? single = selected == 1 ? first : null;
            // Whether a quote counts as completed is decided by TeklifHelper.IsTamamlandiDurumu
            // for the stored Durum value.
            bool tamamlandi = single != null && TeklifHelper.IsTamamlandiDurumu(single.Teklif.Durum);

            BtnDuzenle.IsEnabled = single != null && !tamamlandi;
            BtnOnaylandi.IsEnabled = single != null && !tamamlandi;
            BtnReddedildi.IsEnabled = single != null && !tamamlandi;
            BtnTamamlandi.IsEnabled = single != null && !tamamlandi;
            BtnSil.IsEnabled = selected > 0;
            BtnDetay.IsEnabled = single != null;
            BtnKaydet.IsEnabled = single != null;
        }

        /// <summary>
        /// Satır tıklanınca seçim tik kutusu checked yapılsın (toggle).
        /// PreviewMouseLeftButtonDown ile tüm satırlarda çalışsın; tik kutusu tıklanırsa atla.
        /// </summary>
        private void DgTeklifler_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            if (FindVisualParent<CheckBox>(source) != null) return; // checkbox tıklandı, zaten işleniyor
            // Clicks outside a data row, such as on headers or empty space, are ignored. The event
            // is not marked handled, so the DataGrid still processes the click as usual.
            if (FindVisualParent<DataGridRow>(source) is not DataGridRow row || row.Item is not TeklifRowItem item) return;
            item.IsSelected = !item.IsSelected;
            UpdateTeklifToolbarState();
        }

        /// <summary>
        /// Walks up the visual tree from the given element, including the element itself, and
        /// returns the nearest element of type T, or null if there is none.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T t) return t;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private void BtnYeni_Click(object sender, RoutedEventArgs e)
        {
            // A null id opens the dialog for a new quote; the list is reloaded only when the
            // dialog returns true.
            var win = new TeklifEkleDuzenleWindow(null);
            if (win.ShowDialog() == true)
                Yenile();
        }

        private void BtnDuzenle_Click(object sender, RoutedEventArgs e)
        {
            var single = GetSelectedSingle();
            if (single == null)
            {
                MessageBox.Show("Düzenlemek için bir teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Opens the dialog for the selected quote's id; the grid reloads only after a
            // confirmed save.
            var win = new TeklifEkleDuzenleWindow(single.Teklif.Id);
            if (win.ShowDialog() == true)
                Yenile();
        }

        private void BtnDetay_Click(object sender, RoutedEventArgs e)
        {
            var single = GetSelectedSingle();
            if (single == null)
            {
                MessageBox.Show("Detayını görmek için bir teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The detail window is modal and owned by the host window; no reload follows it.
            var win = new TeklifDetayWindow(single.Teklif.Id) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        /// <summary>
        /// Returns the first checked row on the current page without checking that it is the only
        /// one; the toolbar state is what limits these actions to a single selection.
        /// </summary>
        private TeklifRowItem? GetSelectedSingle()
        {
            if (DgTeklifler.ItemsSource is not IEnumerable src) return null;
            foreach (var item in src)
                if (item is TeklifRowItem row && row.IsSelected)
                    return row;
            return null;
        }

        /// <summary>
        /// Deletes each checked quote with its own call and counts the successes, so a partial
        /// failure still removes the others and reloads the grid.
        /// </summary>
        private async void BtnSil_Click(object sender, RoutedEventArgs e)
        {
            var ids = GetSelectedIds();
            if (ids.Count == 0)
            {
                MessageBox.Show("Silmek için bir veya daha fazla teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(ids.Count == 1 ? "Bu teklifi silmek istediğinize emin misiniz?" : $"Seçilen {ids.Count} teklifi silmek istediğinize emin misiniz?", "Onay", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Each call counts only when it reports success; quotes that fail to delete are not
            // listed by id.
            int ok = 0;
            if (AppState.IsRemoteClient)
            {
                foreach (var id in ids)
                    if (await RemoteApiService.DeleteQuoteAsync(id)) ok++;
            }
            else
            {
                foreach (var id in ids)
                    if (TeklifHelper.Delete(id)) ok++;
            }
            // Example: 2 of 3 deletions succeed, giving "2 silindi."; when all succeed, one gives
            // "Teklif silindi." and three give "3 teklif silindi.". The reload starts before the
            // message is shown.
            if (ok > 0)
            {
                _ = YenileAsync();
                MessageBox.Show(ok == ids.Count ? (ok == 1 ? "Teklif silindi." : $"{ok} teklif silindi.") : $"{ok} silindi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MessageBox.Show("Silme işlemi başarısız.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Collects ids from the checked rows on the current page only.
        /// </summary>
        private List<long> GetSelectedIds()
        {
            var list = new List<long>();
            if (DgTeklifler.ItemsSource is not IEnumerable src) return list;
            foreach (var item in src)
                if (item is TeklifRowItem row && row.IsSelected)
                    list.Add(row.Teklif.Id);
            return list;
        }

        /// <summary>
        /// Takes the new status from the clicked button's Tag and needs exactly one checked quote.
        /// For "Tamamlandı" it first loads the quote, its lines and the products, collects the
        /// products whose stock is short, and asks for confirmation in TeklifTamamlaWindow;
        /// cancelling stops before any update.
        /// </summary>
        private async void BtnTeklifDurum_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string yeniDurum || string.IsNullOrWhiteSpace(yeniDurum)) return;
            var ids = GetSelectedIds();
            if (ids.Count == 0)
            {
                MessageBox.Show("Durum güncellemek için bir teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (ids.Count > 1)
            {
                MessageBox.Show("Durum güncellemek için yalnızca bir teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var id = ids[0];
            var stokYetersizler = new List<string>();
            // Ordinal comparison, so the button Tag must match this text exactly, including case
            // and the Turkish characters.
            if (string.Equals(yeniDurum, "Tamamlandı", StringComparison.Ordinal))
            {
                bool ok;
                TeklifInfo? t;
                List<TeklifLineInfo> satirlar;
                List<ProductInfo> urunler;
                if (AppState.IsRemoteClient)
                {
                    var (ok2, teklif, satirlarOpt) = await RemoteApiService.GetTeklifAsync(id);
                    ok = ok2;
                    t = teklif;
                    // In remote mode a missing quote stops here, before the stock check and the
                    // dialog.
                    if (!ok || t == null)
                    {
                        MessageBox.Show("Teklif alınamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    satirlar = satirlarOpt ?? new List<TeklifLineInfo>();
                    var (okP, prods) = await RemoteApiService.GetProductsListAsync();
                    urunler = okP && prods != null ? prods : new List<ProductInfo>();
                }
                else
                {
                    t = TeklifHelper.GetById(id);
                    satirlar = TeklifHelper.GetLines(id);
                    // One product lookup per line; lookups that return nothing are dropped by
                    // OfType, and those products are then never flagged.
                    urunler = satirlar.Select(l => ProductHelper.GetById(l.ProductId)).OfType<ProductInfo>().ToList();
                }
                // Sums the line quantities per product and compares the sum with stock. Example:
                // two lines for the same product with 3 and 4 against stock 6 give 7 > 6, so the
                // name from the first line is listed. The 1e-9 margin keeps exact equality from
                // being flagged, and a missing name shows as "—".
                stokYetersizler = satirlar
                    .GroupBy(l => l.ProductId)
                    .Where(g =>
                    {
                        var u = urunler.FirstOrDefault(p => p.Id == g.Key);
                        return u != null && g.Sum(l => l.Miktar) > u.Miktar + 1e-9;
                    })
                    .Select(g => g.First().UrunAdi ?? "—")
                    .ToList();
                // Only the local path can reach here with a null quote; the remote path has
                // already returned above.
                if (t == null)
                {
                    MessageBox.Show("Teklif bulunamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The dialog's result only decides whether to continue; nothing is read back from
                // it here.
                var tamamla = new TeklifTamamlaWindow(t.MusteriAdi ?? "", t.Id, t.CariKodu) { Owner = Window.GetWindow(this) };
                if (tamamla.ShowDialog() != true)
                    return;
            }
            // Both update paths receive this value as null.
            int? tamamlanmaOdeme = null;
            int? createdSaleLogId = null;
            if (AppState.IsRemoteClient)
            {
                // On success the reload is awaited before the notes, so the grid already shows the
                // new status when the messages appear.
                var (ok, err, saleLogId) = await RemoteApiService.UpdateQuoteDurumAsync(id, yeniDurum, tamamlanmaOdeme);
                if (ok)
                {
                    createdSaleLogId = saleLogId;
                    await YenileAsync();
                    StokNotuGoster(stokYetersizler);
                    // The sale output is shown only when completing a quote returned a positive
                    // sale log id; otherwise a general success message is shown.
                    if (string.Equals(yeniDurum, "Tamamlandı", StringComparison.Ordinal) && saleLogId.HasValue && saleLogId.Value > 0)
                        await GosterSatisCiktisiAsync(saleLogId.Value);
                    else
                        MessageBox.Show("Teklif durumu güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Durum güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Keeps the local update below from running after a remote update.
                return;
            }
            // The local update returns the error text and the created sale log id through out
            // parameters.
            if (TeklifHelper.UpdateDurum(id, yeniDurum, tamamlanmaOdeme, out var updateErr, out createdSaleLogId))
            {
                await YenileAsync();
                StokNotuGoster(stokYetersizler);
                if (string.Equals(yeniDurum, "Tamamlandı", StringComparison.Ordinal) && createdSaleLogId.HasValue && createdSaleLogId.Value > 0)
                    await GosterSatisCiktisiAsync(createdSaleLogId.Value);
                else
                    MessageBox.Show("Teklif durumu güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MessageBox.Show(updateErr ?? "Durum güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void StokNotuGoster(List<string> stokYetersizler)
        {
            // Nothing is shown when no product was short of stock.
            if (stokYetersizler.Count <= 0) return;
            MessageBox.Show("Teklif tamamlandı. Stoğu yetersiz olan ürünlerin stoğu 0'da bırakıldı:\n" + string.Join("\n", stokYetersizler), "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Loads the sale basket for the given log id from the active source. If it cannot be
        /// found, the message still reports the sale number.
        /// </summary>
        private async System.Threading.Tasks.Task GosterSatisCiktisiAsync(int saleLogId)
        {
            SatisSepetDto? sepet;
            if (AppState.IsRemoteClient)
                sepet = await RemoteApiService.GetSatisSepetByLogIdAsync(saleLogId);
            else
                sepet = SatisSepetRaporHelper.GetSepetByLogId(saleLogId);
            if (sepet == null)
            {
                MessageBox.Show($"Teklif satışa dönüştürüldü (Satış #{saleLogId}). Çıktı açılamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var detay = new SatisSepetDetayWindow(sepet) { Owner = Window.GetWindow(this) };
            detay.ShowDialog();
        }

        /// <summary>
        /// Saves the single checked quote as PDF or Word, using server-side export in remote mode
        /// and a local generator otherwise. File and export errors are caught and shown.
        /// </summary>
        private async void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            var single = GetSelectedSingle();
            if (single == null)
            {
                MessageBox.Show("Kaydetmek için bir teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Filter = "PDF dosyası (*.pdf)|*.pdf|Word dosyası (*.docx)|*.docx",
                FilterIndex = 1,
                FileName = $"Teklif_{single.Teklif.MusteriAdi?.Replace(" ", "_") ?? "Teklif"}_{single.Teklif.Id}.pdf",
                DefaultExt = "pdf",
                Title = "Teklifi Kaydet"
            };
            if (dlg.ShowDialog() != true) return;
            // The format follows the extension the user finally chose; anything other than .docx
            // is exported as pdf.
            var format = Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".docx" ? "docx" : "pdf";
            try
            {
                if (AppState.IsRemoteClient)
                {
                    var (ok, bytes) = await RemoteApiService.DownloadQuoteExportAsync(single.Teklif.Id, format);
                    // A failed call or an empty byte array counts as failure, and no file is
                    // written.
                    if (!ok || bytes == null || bytes.Length == 0)
                    {
                        MessageBox.Show("Teklif sunucudan alınamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    await File.WriteAllBytesAsync(dlg.FileName, bytes);
                }
                else
                {
                    // The local generator receives only the target path and writes the file
                    // itself; a false result means nothing usable was produced.
                    if (!QuoteExportHelper.GenerateToPath(single.Teklif.Id, dlg.FileName))
                    {
                        MessageBox.Show("Teklif oluşturulamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                MessageBox.Show("Teklif kaydedildi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kaydetme hatası: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
