/*
 * Code-behind for a WPF page that lists "cari" records in a DataGrid with search, sorting, 150-row
 * paging, checkbox-style row selection and add, edit, delete and detail dialogs. In remote mode
 * YenileAsync asks RemoteApiService for one page at a time, passing the offset, page size and
 * search text. In local mode it loads every record from TedarikciHelper, and ApplyFilter filters,
 * sorts and slices the page in memory. _allCariler, _currentPage and _totalCariler are shared by
 * loading, filtering, the page-info label and the prev/next buttons. Every add, edit and delete
 * ends with a reload through Yenile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views.Pages;

public partial class CariPage : UserControl
{
    /// <summary>
    /// In remote mode this holds only the page the server returned; in local mode it holds every
    /// record, and ApplyFilter narrows it.
    /// </summary>
    private List<CariDisplayInfo> _allCariler = new();
    /// <summary>
    /// Replaced with a new timer on every keystroke in remote mode, so only the last pending timer
    /// can fire.
    /// </summary>
    private DispatcherTimer? _aramaDebounce;
    /// <summary>
    /// Zero-based page index; the row offset is _currentPage * PageSize, so index 1 covers rows
    /// 151–300.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// Record count for the page label and the Next button: the server's total in remote mode, the
    /// post-filter count in local mode (ApplyFilter overwrites the unfiltered count YenileAsync
    /// sets).
    /// </summary>
    private int _totalCariler;
    private const int PageSize = 150;

    public CariPage()
    {
        InitializeComponent();
        // The sort options are filled only while ItemsSource is null, so a repeated Loaded keeps
        // the user's choice; setting SelectedIndex raises SelectionChanged before the explicit
        // load below runs.
        Loaded += (_, _) =>
        {
            if (CmbCariFiltre != null && CmbCariFiltre.ItemsSource == null)
            {
                CmbCariFiltre.ItemsSource = new[] { "Ünvan (A → Z)", "Ünvan (Z → A)", "Cari kodu (A → Z)", "Cari kodu (Z → A)", "Oluşturulma (Yeni → Eski)", "Oluşturulma (Eski → Yeni)" };
                CmbCariFiltre.SelectedIndex = 0;
            }
            YenileAsync();
            UpdateAramaPlaceholder();
        };
    }

    private void UpdateAramaPlaceholder()
    {
        if (TxtAramaPlaceholder != null)
            TxtAramaPlaceholder.Visibility = string.IsNullOrWhiteSpace(TxtArama?.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The page is reset to 0 because the old index may lie past the end of a shorter filtered
    /// result; remote searches wait until 350 ms pass with no keystroke, and local ones filter at
    /// once.
    /// </summary>
    private void TxtArama_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateAramaPlaceholder();
        if (AppState.IsRemoteClient)
        {
            _currentPage = 0;
            _aramaDebounce?.Stop();
            _aramaDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // Stopping inside Tick makes the timer fire once per pause in typing.
            _aramaDebounce.Tick += (_, _) => { _aramaDebounce?.Stop(); YenileAsync(); };
            _aramaDebounce.Start();
        }
        else
        {
            _currentPage = 0;
            ApplyFilter();
        }
    }

    private void ApplyFilter()
    {
        var q = TxtArama?.Text?.Trim() ?? "";
        // An empty or whitespace query keeps the full list; otherwise a record matches when any of
        // six fields contains the text, ignoring case.
        var list = string.IsNullOrWhiteSpace(q) ? _allCariler :
            _allCariler.Where(c =>
                (c.CariKodu ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (c.Unvan ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (c.KisaAd ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (c.Email ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (c.Adres ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (c.Telefon ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // With no selection this falls back to the first option, title ascending.
        var filtre = (CmbCariFiltre?.SelectedItem as string) ?? "Ünvan (A → Z)";
        // The creation date is parsed back from its display string; empty or unparsable values,
        // including the "—" placeholder set for remote rows, become MinValue, so they sort last
        // when newest comes first and first when oldest comes first.
        static DateTime? Parse(string? s) => string.IsNullOrWhiteSpace(s) ? null : (DateTime.TryParse(s, out var d) ? d : null);
        // The cases match the combo box strings exactly; any other text, including "Ünvan (A →
        // Z)", falls to the default title-ascending order, and the other orders break ties by
        // title.
        list = filtre switch
        {
            "Ünvan (Z → A)" => list.OrderByDescending(x => x.Unvan ?? "", StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Cari kodu (A → Z)" => list.OrderBy(x => x.CariKodu ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Unvan ?? "", StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Cari kodu (Z → A)" => list.OrderByDescending(x => x.CariKodu ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Unvan ?? "", StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Oluşturulma (Yeni → Eski)" => list.OrderByDescending(x => Parse(x.CreatedAtFormatted) ?? DateTime.MinValue).ThenBy(x => x.Unvan ?? "", StringComparer.CurrentCultureIgnoreCase).ToList(),
            "Oluşturulma (Eski → Yeni)" => list.OrderBy(x => Parse(x.CreatedAtFormatted) ?? DateTime.MinValue).ThenBy(x => x.Unvan ?? "", StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => list.OrderBy(x => x.Unvan ?? "", StringComparer.CurrentCultureIgnoreCase).ToList()
        };
        if (!AppState.IsRemoteClient)
        {
            // Example: 400 matches on page index 2 skip 300, take 100 and are numbered 301–400.
            _totalCariler = list.Count;
            var pageData = list.Skip(_currentPage * PageSize).Take(PageSize).ToList();
            var sira = (_currentPage * PageSize) + 1;
            DgCariler.ItemsSource = pageData.Select(c => new CariRowItem(c, sira++)).ToList();
            GuncelleSayfaBilgisi();
        }
        else
        {
            // The remote list already is the server page, so there is no Skip; the numbering still
            // starts at the page offset, and _totalCariler keeps the server total even when local
            // text filtering hides rows.
            var remoteSira = (_currentPage * PageSize) + 1;
            DgCariler.ItemsSource = list.Select(c => new CariRowItem(c, remoteSira++)).ToList();
        }
    }

    private void CmbCariFiltre_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Remote sorting only reorders the rows of the fetched page, because the server call
        // receives no sort option.
        _currentPage = 0;
        if (AppState.IsRemoteClient)
            YenileAsync();
        else
            ApplyFilter();
    }

    /// <summary>
    /// Callers discard the returned Task, so every failure is caught here and shown in a message
    /// box instead of being lost.
    /// </summary>
    private async System.Threading.Tasks.Task YenileAsync()
    {
        try
        {
            if (AppState.IsRemoteClient)
            {
                var q = TxtArama?.Text?.Trim();
                // When the call fails or returns a null list, the grid is left empty, but the
                // total from the same result is still used.
                var (success, list, total) = await RemoteApiService.GetCarilerPagedAsync(_currentPage * PageSize, PageSize, q);
                _totalCariler = total;
                _allCariler = success && list != null
                    ? list.Select(c => new CariDisplayInfo(c.Id, c.Unvan ?? "", c.Adres, c.Telefon, c.CreatedAtFormatted ?? "—", c.CariKodu, c.CariTipi, c.KisaAd, c.Email, c.Notlar, c.ParaBirimi)).ToList()
                    : new List<CariDisplayInfo>();
            }
            else
            {
                _allCariler = TedarikciHelper.GetAllForList();
                _totalCariler = _allCariler.Count;
                // Ceiling division: 301 records give (301 + 149) / 150 = 3 pages; a page index
                // past the end, for example after deletions, goes back to 0.
                var totalPages = _totalCariler == 0 ? 1 : (_totalCariler + PageSize - 1) / PageSize;
                if (_currentPage >= totalPages)
                    _currentPage = 0;
            }
            ApplyFilter();
            GuncelleSayfaBilgisi();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Cari listesi yüklenirken hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            _allCariler = new List<CariDisplayInfo>();
            DgCariler.ItemsSource = new List<CariRowItem>();
            _totalCariler = 0;
            GuncelleSayfaBilgisi();
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper: the reload is still running when the caller's next line, such as a
    /// success message, executes.
    /// </summary>
    private void Yenile() => YenileAsync();

    private void GuncelleSayfaBilgisi()
    {
        // Example: 320 records on page index 2 give start 301 and end min(450, 320) = 320, shown
        // as "320 kayıttan 301-320 arası." with Next disabled.
        var start = _totalCariler == 0 ? 0 : (_currentPage * PageSize) + 1;
        var end = Math.Min((_currentPage * PageSize) + PageSize, _totalCariler);
        if (TxtCariPageInfo != null)
            TxtCariPageInfo.Text = $"{_totalCariler} kayıttan {(start > 0 ? $"{start}-{end}" : "0")} arası.";
        if (BtnCariPrev != null)
            BtnCariPrev.IsEnabled = _currentPage > 0;
        if (BtnCariNext != null)
            BtnCariNext.IsEnabled = (_currentPage * PageSize) + PageSize < _totalCariler;
    }

    private void BtnCariPrev_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the button's enabled check so a stray click cannot move the page below 0.
        if (_currentPage <= 0) return;
        _currentPage--;
        if (AppState.IsRemoteClient)
            YenileAsync();
        else
            ApplyFilter();
    }

    private void BtnCariNext_Click(object sender, RoutedEventArgs e)
    {
        // Same test as the Next button's IsEnabled, so the index never passes the last page.
        if ((_currentPage * PageSize) + PageSize >= _totalCariler) return;
        _currentPage++;
        if (AppState.IsRemoteClient)
            YenileAsync();
        else
            ApplyFilter();
    }

    private void ChkSelectAll_Changed(object sender, RoutedEventArgs e)
    {
        // Only the rows of the current page are affected, because ItemsSource holds just that
        // page.
        if (sender is CheckBox cb && DgCariler.ItemsSource is IEnumerable<CariRowItem> items)
        {
            var val = cb.IsChecked ?? false;
            foreach (var item in items)
                item.IsSelected = val;
        }
    }

    /// <summary>
    /// Clicking anywhere on a row toggles its tick; the event is not marked handled, so the grid
    /// still handles the click as well.
    /// </summary>
    private void DgCariler_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var originalSource = e.OriginalSource as DependencyObject;

        // Se l'utente sta cliccando direttamente sul quadratino, lasciamo fare a WPF
        if (FindVisualParent<CheckBox>(originalSource) != null) return;

        // Individuiamo la riga su cui l'utente ha cliccato
        var row = FindVisualParent<DataGridRow>(originalSource);
        if (row?.Item is CariRowItem item)
        {
            item.IsSelected = !item.IsSelected; // Inverte lo stato
        }
    }

    // UTILITY: Metodo per risalire l'albero visuale di WPF e trovare il controllo cliccato
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T parent) return parent;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    /// <summary>
    /// Ticks live on CariRowItem objects that ApplyFilter rebuilds, so any search, sort, page
    /// change or reload clears the selection.
    /// </summary>
    private List<CariRowItem> GetSelectedCariler() => (DgCariler.ItemsSource as IEnumerable<CariRowItem>)?.Where(r => r.IsSelected).ToList() ?? new List<CariRowItem>();

    private async void BtnYeni_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CariEkleWindow();
        if (dlg.ShowDialog() != true) return;
        // The title is checked only after the dialog is confirmed; a blank one cancels the save
        // with a warning.
        if (string.IsNullOrWhiteSpace(dlg.Unvan))
        {
            MessageBox.Show("Ünvan girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            if (AppState.IsRemoteClient)
            {
                var (ok, err) = await RemoteApiService.AddCariAsync(dlg.Unvan, dlg.Adres, dlg.Telefon, dlg.CariTipi, dlg.KisaAd, dlg.Email, dlg.Notlar, dlg.ParaBirimi);
                if (ok) { Yenile(); MessageBox.Show("Cari eklendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information); }
                else MessageBox.Show(err ?? "Eklenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // A positive return value counts as success; zero or less shows the generic
                // failure message.
                if (ElroVio.Data.TedarikciHelper.Add(dlg.Unvan, dlg.Adres, dlg.Telefon, dlg.CariTipi, dlg.KisaAd, dlg.Email, dlg.Notlar, dlg.ParaBirimi) > 0)
                {
                    Yenile();
                    MessageBox.Show("Cari eklendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else MessageBox.Show("Eklenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnDuzenle_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedCariler();
        if (selected.Count == 0)
        {
            MessageBox.Show("Düzenlemek için bir cari seçin (tik atın).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (selected.Count > 1)
        {
            MessageBox.Show("Düzenlemek için yalnızca bir cari seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var row = selected[0];
        // The edit dialog is filled from the selected row's CariDisplayInfo, and the record is
        // updated by that row's Id.
        var dlg = new CariDuzenleWindow(row.Info);
        if (dlg.ShowDialog() != true) return;
        if (string.IsNullOrWhiteSpace(dlg.Unvan))
        {
            MessageBox.Show("Ünvan girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            if (AppState.IsRemoteClient)
            {
                // The remote update reports only success or failure, so unlike adding there is no
                // server error text to show.
                var ok = await RemoteApiService.UpdateCariAsync(row.Id, dlg.Unvan, dlg.Adres, dlg.Telefon, dlg.CariTipi, dlg.KisaAd, dlg.Email, dlg.Notlar, dlg.ParaBirimi);
                if (ok) { Yenile(); MessageBox.Show("Cari güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information); }
                else MessageBox.Show("Güncelleme başarısız.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                if (ElroVio.Data.TedarikciHelper.Update(row.Id, dlg.Unvan, dlg.Adres, dlg.Telefon, dlg.CariTipi, dlg.KisaAd, dlg.Email, dlg.Notlar, dlg.ParaBirimi))
                {
                    Yenile();
                    MessageBox.Show("Cari güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else MessageBox.Show("Güncelleme başarısız.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnSil_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedCariler();
        if (selected.Count == 0)
        {
            MessageBox.Show("Silmek için bir veya daha fazla cari seçin (tik atın).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var msg = selected.Count == 1
            ? $"'{selected[0].Unvan}' cari kaydını silmek istediğinize emin misiniz?"
            : $"Seçilen {selected.Count} cari kaydını silmek istediğinize emin misiniz?";
        if (MessageBox.Show(msg, "M-Storage - Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var okCount = 0;
            // Records are deleted one at a time, in order; a false result only lowers the count,
            // but an exception jumps to the catch, skips the reload and leaves earlier deletions
            // out of the grid until the next refresh.
            foreach (var row in selected)
            {
                if (AppState.IsRemoteClient)
                {
                    if (await RemoteApiService.DeleteCariAsync(row.Id)) okCount++;
                }
                else
                {
                    if (ElroVio.Data.TedarikciHelper.Delete(row.Id)) okCount++;
                }
            }
            Yenile();
            // Example: 3 selected with 2 deleted shows "2 silindi, 1 silinemedi."
            MessageBox.Show(okCount == selected.Count
                ? (okCount == 1 ? "Cari silindi." : $"{okCount} cari silindi.")
                : $"{okCount} silindi, {selected.Count - okCount} silinemedi.",
                "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnDetay_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedCariler();
        if (selected.Count == 0)
        {
            MessageBox.Show("Detay için bir cari seçin (tik atın).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Like editing, details need exactly one ticked row; this dialog also gets the containing
        // window as its Owner.
        if (selected.Count > 1)
        {
            MessageBox.Show("Detay için yalnızca bir cari seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var row = selected[0];
        var dlg = new CariDetayWindow(row.Info) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }
}
