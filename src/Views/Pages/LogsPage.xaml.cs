/*
 * Code-behind for a WPF page that lists activity log entries with filters, a text search and
 * paging. On load it fills the action and entity filter lists and sets a 30-day date range. It
 * then makes each filter change reset to the first page and reload, and starts loading the user
 * list and the first page. YenileAsync reads the current filters and fetches one 150-row page plus
 * a total count, from RemoteApiService or from LogHelper depending on AppState.IsRemoteClient.
 * _currentPage and _totalLogs are shared by the loader, the page label and the Prev/Next handlers.
 * Opening a row re-reads the entry by id and shows it in a modal window.
 */
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ElroVio.Views.Pages
{
    public partial class LogsPage : UserControl
    {
        /// <summary>
        /// Keeps only the latest search timer so the next keystroke can stop it before its 400 ms
        /// pass; a reload happens only after a pause that long.
        /// </summary>
        private DispatcherTimer? _aramaDebounce;
        /// <summary>
        /// Zero-based page index; the query offset is _currentPage * PageSize, so page 2 starts at
        /// row 300.
        /// </summary>
        private int _currentPage = 0;
        /// <summary>
        /// Total matching entries reported by the last load; drives the page label and whether Next
        /// is enabled.
        /// </summary>
        private int _totalLogs = 0;
        private const int PageSize = 150;

        public LogsPage()
        {
            InitializeComponent();
            Loaded += LogsPage_Loaded;
        }

        private void LogsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty Value means no filter: YenileAsync turns an empty string into null, so the
            // query is not limited by action type.
            CmbIslemTipi.ItemsSource = new[] {
                new { Value = "", Display = "Tümü" },
                new { Value = "CREATE", Display = "Oluşturma" },
                new { Value = "UPDATE", Display = "Düzenleme" },
                new { Value = "DELETE", Display = "Silme" },
                new { Value = "LOGIN", Display = "Giriş" },
                new { Value = "LOGOUT", Display = "Çıkış" }
            };
            CmbIslemTipi.DisplayMemberPath = "Display";
            CmbIslemTipi.SelectedValuePath = "Value";
            // These selections are made before the SelectionChanged handlers are attached below,
            // so they do not start a reload on their own.
            CmbIslemTipi.SelectedIndex = 0;

            CmbVarlikTipi.ItemsSource = new[] {
                new { Value = "", Display = "Tümü" },
                new { Value = "PRODUCT", Display = "Ürün" },
                new { Value = "QUOTE", Display = "Teklif" },
                new { Value = "SALE", Display = "Satış" },
                new { Value = "REFUND", Display = "İade" },
                new { Value = "USER", Display = "Kullanıcı" },
                new { Value = "CATEGORY", Display = "Kategori" },
                new { Value = "UNIT", Display = "Birim" },
                new { Value = "TAX_RATE", Display = "Vergi" },
                new { Value = "CARI", Display = "Cari" },
                new { Value = "CARI_EKSTRE", Display = "Cari ekstre" },
                new { Value = "SETTINGS", Display = "Ayarlar" },
                new { Value = "SYSTEM", Display = "Sistem" }
            };
            CmbVarlikTipi.DisplayMemberPath = "Display";
            CmbVarlikTipi.SelectedValuePath = "Value";
            CmbVarlikTipi.SelectedIndex = 0;

            // Default range is the last 30 days through today; BtnTemizle_Click restores the same
            // values.
            DpBaslangic.SelectedDate = DateTime.Today.AddDays(-30);
            DpBitis.SelectedDate = DateTime.Today;

            // Any filter change returns to page 0, because the old page index may lie past the end
            // of the new result set; errors are handled inside YenileAsync.
            CmbKullanici.SelectionChanged += (_, _) => { _currentPage = 0; _ = YenileAsync(); };
            DpBaslangic.SelectedDateChanged += (_, _) => { _currentPage = 0; _ = YenileAsync(); };
            DpBitis.SelectedDateChanged += (_, _) => { _currentPage = 0; _ = YenileAsync(); };
            CmbIslemTipi.SelectionChanged += (_, _) => { _currentPage = 0; _ = YenileAsync(); };
            CmbVarlikTipi.SelectionChanged += (_, _) => { _currentPage = 0; _ = YenileAsync(); };

            // Each keystroke resets the page and restarts a 400 ms timer, so typing "abc" quickly
            // gives one reload after the last key.
            TxtArama.TextChanged += (s, d) => {
                _currentPage = 0;
                _aramaDebounce?.Stop();
                _aramaDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                _aramaDebounce.Tick += AramaDebounce_Tick;
                _aramaDebounce.Start();
            };

            _ = LoadKullanicilarAsync();
            _ = YenileAsync();
        }

        private async System.Threading.Tasks.Task LoadKullanicilarAsync()
        {
            try
            {
                // The "Tümü" entry has Id -1; YenileAsync filters by user only when the selected
                // value parses as an integer above 0. Sources' ids of 0 or less are left out.
                var kullanicilar = new List<object> { new { Id = -1, Username = "Tümü" } };
                if (AppState.IsRemoteClient)
                {
                    // If the call fails or returns no list, only the placeholder entry remains and
                    // no error is shown.
                    var (ok, users) = await RemoteApiService.GetUsersAsync();
                    if (ok && users != null)
                        kullanicilar.AddRange(users.Where(u => u.Id > 0).Select(u => (object)new { Id = (int)u.Id, Username = u.Username }));
                }
                else
                {
                    var users = UserHelper.GetAll();
                    foreach (var u in users)
                    {
                        if (u.Id > 0)
                            kullanicilar.Add(new { Id = (int)u.Id, Username = u.Username });
                    }
                }
                CmbKullanici.ItemsSource = kullanicilar;
                CmbKullanici.SelectedIndex = 0;
            }
            catch
            {
                // On any exception the list still gets the single placeholder, so the user filter
                // stays usable.
                CmbKullanici.ItemsSource = new[] { new { Id = -1, Username = "Tümü" } };
                CmbKullanici.SelectedIndex = 0;
            }
        }

        private async System.Threading.Tasks.Task YenileAsync()
        {
            try
            {
                int? userId = null;
                // A missing, non-numeric or non-positive value leaves userId null, meaning all
                // users.
                if (CmbKullanici?.SelectedValue != null && int.TryParse(CmbKullanici.SelectedValue.ToString(), out int uid) && uid > 0)
                    userId = uid;

                string? islemTipi = null;
                if (CmbIslemTipi?.SelectedValue is string sit && !string.IsNullOrEmpty(sit))
                    islemTipi = sit;

                string? varlikTipi = null;
                if (CmbVarlikTipi?.SelectedValue is string svt && !string.IsNullOrEmpty(svt))
                    varlikTipi = svt;

                var startDate = DpBaslangic?.SelectedDate;
                var endDate = DpBitis?.SelectedDate;
                // Widens the end date to the last second of the chosen day, so entries logged
                // later that day are included; midnight becomes 23:59:59.
                if (endDate.HasValue)
                    endDate = endDate.Value.Date.AddDays(1).AddSeconds(-1);

                string? arama = TxtArama?.Text?.Trim();
                // Whitespace-only input counts as no search text.
                if (string.IsNullOrWhiteSpace(arama)) arama = null;

                int offset = _currentPage * PageSize;
                List<ActivityLogInfo> logs;
                if (AppState.IsRemoteClient)
                {
                    var (ok, list, total) = await RemoteApiService.GetLogsAsync(userId, islemTipi, varlikTipi, startDate, endDate, arama, offset, PageSize);
                    // An unsuccessful call or a null list shows an empty page; the total is still
                    // taken as the call returned it.
                    logs = ok && list != null ? list : new List<ActivityLogInfo>();
                    _totalLogs = total;
                }
                else
                {
                    logs = LogHelper.GetLogs(
                        userId: userId,
                        actionType: islemTipi,
                        entityType: varlikTipi,
                        startDate: startDate,
                        endDate: endDate,
                        searchText: arama,
                        skip: offset,
                        take: PageSize
                    );
                    // The count gets the same filters as the page query, with one extra argument
                    // passed as null, and its result drives the paging math.
                    _totalLogs = LogHelper.GetLogCount(userId, islemTipi, varlikTipi, null, startDate, endDate, arama);
                }

                // Rows are wrapped in LogRowItem for the grid; the detail handlers read the entry
                // back through its Log property.
                DgLogs.ItemsSource = logs.Select(l => new LogRowItem(l)).ToList();
                GuncelleSayfaBilgisi();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Loglar yüklenirken hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // After an error the total drops to 0, so the label shows 0 entries and Next is
                // disabled.
                _totalLogs = 0;
                DgLogs.ItemsSource = new List<LogRowItem>();
                GuncelleSayfaBilgisi();
            }
        }

        private void AramaDebounce_Tick(object? sender, EventArgs e)
        {
            (sender as DispatcherTimer)?.Stop();
            // The firing timer is stopped first, so each pause in typing triggers one reload only.
            _ = YenileAsync();
        }

        private void BtnTemizle_Click(object sender, RoutedEventArgs e)
        {
            _currentPage = 0;
            CmbKullanici.SelectedIndex = 0;
            DpBaslangic.SelectedDate = DateTime.Today.AddDays(-30);
            DpBitis.SelectedDate = DateTime.Today;
            CmbIslemTipi.SelectedIndex = 0;
            CmbVarlikTipi.SelectedIndex = 0;
            TxtArama.Text = "";
            // Assignments that change a value already fire reloads through their handlers; this
            // call covers the case where every filter was already at its default.
            _ = YenileAsync();
        }

        private void GuncelleSayfaBilgisi()
        {
            // Example with 320 entries on page 2: start is 301 and end is min(450, 320) = 320.
            // Next stays disabled because 450 is not below 320.
            int start = _totalLogs == 0 ? 0 : _currentPage * PageSize + 1;
            int end = Math.Min((_currentPage * PageSize) + PageSize, _totalLogs);
            TxtLogPageInfo.Text = $"{_totalLogs} kayıttan {(start > 0 ? $"{start}-{end}" : "0")} arası gösteriliyor.";
            BtnLogPrev.IsEnabled = _currentPage > 0;
            BtnLogNext.IsEnabled = ((_currentPage * PageSize) + PageSize) < _totalLogs;
        }

        private void BtnLogPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 0)
            {
                _currentPage--;
                _ = YenileAsync();
            }
        }

        private void BtnLogNext_Click(object sender, RoutedEventArgs e)
        {
            // Same test that enables Next, so a click that arrives after the total changed cannot
            // move past the last page.
            if (((_currentPage * PageSize) + PageSize) < _totalLogs)
            {
                _currentPage++;
                _ = YenileAsync();
            }
        }

        private async void BtnDetay_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a grid row, so its DataContext is that row's LogRowItem.
            if (sender is not Button btn) return;
            if (btn.DataContext is not LogRowItem rowItem) return;
            await DetayAcAsync(rowItem);
        }

        private async void DgLogs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when no row is selected.
            if (DgLogs.SelectedItem is LogRowItem rowItem)
                await DetayAcAsync(rowItem);
        }

        private async System.Threading.Tasks.Task DetayAcAsync(LogRowItem rowItem)
        {
            ActivityLogInfo? detayLog;
            if (AppState.IsRemoteClient)
                detayLog = await RemoteApiService.GetLogByIdAsync(rowItem.Log.Id);
            else
                detayLog = LogHelper.GetLogById(rowItem.Log.Id);
            // The entry is re-read by id rather than taken from the grid; if the source returns
            // null, nothing opens.
            if (detayLog == null) return;
            // The owner is set to the page's window so the modal dialog belongs to it.
            var logDetayWindow = new LogDetayWindow(detayLog) { Owner = System.Windows.Window.GetWindow(this) };
            logDetayWindow.ShowDialog();
        }
    }
}
