/*
 * Collects the fields of a new product in a modal dialog and hands them back as a ProductInsertDto
 * in Result when the dialog closes with true. On load it fills the category, unit, tax and
 * supplier combo boxes, either from RemoteApiService or from local helpers depending on
 * AppState.IsRemoteClient. Serial numbers live in _seriNumaralari. Every change to that list or to
 * the search box rebuilds the grid rows from it through SeriListesiniGuncelle. A chosen image is
 * only previewed at first, and is uploaded or saved locally when the add button is pressed, just
 * before Result is built.
 */
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.Services;
using ElroVio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ElroVio.Views
{
    public partial class UrunEkleWindow : Window
    {
        /// <summary>
        /// Master list of serial numbers, kept unique by exact, case-sensitive match; the grid only
        /// ever shows rows built from it, so adds, deletions and searches all go through this list.
        /// </summary>
        private readonly List<string> _seriNumaralari = new();
        /// <summary>
        /// Path written into the DTO: the server path in remote mode or the saved square copy
        /// locally; stays null when no image was picked.
        /// </summary>
        private string? _imagePath;
        /// <summary>
        /// File chosen in the dialog but not yet saved or uploaded; set only after the file decoded
        /// successfully for the preview.
        /// </summary>
        private string? _pendingImageSourcePath;
        private List<CategoryInfo> _allKategoriler = new();
        private List<UnitInfo> _allBirimler = new();
        private List<TaxRateInfo> _allVergiler = new();
        private List<TedarikciInfo> _allTedarikciler = new();

        public ProductInsertDto Result { get; private set; } = null!;

        public UrunEkleWindow()
        {
            InitializeComponent();
            UrunSeciciAramalari.Ayarla(CmbBirim, CmbTedarikci);
            Loaded += UrunEkleWindow_Loaded;
        }

        /// <summary>
        /// Each remote list is assigned only when its call reports success and returns a list; a
        /// failed call leaves that combo box without items and the field as an empty list. Remote
        /// suppliers are filtered here by IsTedarikci, while the local path relies on
        /// GetTedarikcilerOnly.
        /// </summary>
        private async void UrunEkleWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            if (AppState.IsRemoteClient)
            {
                var (okK, lKat) = await RemoteApiService.GetCategoriesAsync();
                if (okK && lKat != null) { _allKategoriler = lKat; CmbKategori.ItemsSource = _allKategoriler; }
                var (okB, lBir) = await RemoteApiService.GetUnitsAsync();
                if (okB && lBir != null) { _allBirimler = lBir; CmbBirim.ItemsSource = _allBirimler; }
                var (okV, lVer) = await RemoteApiService.GetTaxRatesAsync();
                if (okV && lVer != null) { _allVergiler = lVer; CmbVergi.ItemsSource = _allVergiler; }
                var (okT, lTed) = await RemoteApiService.GetCarilerAsync();
                if (okT && lTed != null) { _allTedarikciler = lTed.Where(c => IsTedarikci(c.CariTipi)).ToList(); CmbTedarikci.ItemsSource = _allTedarikciler; }
            }
            else
            {
                _allKategoriler = CategoryHelper.GetAll();
                _allBirimler = UnitHelper.GetAll();
                _allVergiler = TaxRateHelper.GetAll();
                CmbKategori.ItemsSource = _allKategoriler;
                CmbBirim.ItemsSource = _allBirimler;
                CmbVergi.ItemsSource = _allVergiler;
                _allTedarikciler = TedarikciHelper.GetTedarikcilerOnly();
                CmbTedarikci.ItemsSource = _allTedarikciler;
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so "Tedarikçi" matches; null or empty types never
        /// match.
        /// </summary>
        private static bool IsTedarikci(string? cariTipi) =>
            !string.IsNullOrEmpty(cariTipi) && cariTipi.Contains("Tedarik", StringComparison.OrdinalIgnoreCase);

        private void BtnGorselYukle_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Resim dosyaları|*.jpg;*.jpeg;*.png;*.bmp|Tüm dosyalar|*.*",
                Title = "Görsel seç"
            };
            if (dlg.ShowDialog() != true) return;
            BitmapImage bmp;
            try
            {
                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so a corrupt or non-image file
                // throws inside this try and the file is not kept open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
                bmp.EndInit();
            }
            catch (Exception)
            {
                MessageBox.Show("Görsel açılamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only the source path is remembered; nothing is copied or uploaded until
            // BtnEkle_Click runs.
            _pendingImageSourcePath = dlg.FileName;
            ImgUrun.Source = bmp;
            TxtGorselYok.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shared by the add button and the Enter key. Input is trimmed and blank input is ignored.
        /// An exact duplicate is rejected with a message, but a difference in case counts as new,
        /// e.g. "ab1" is accepted after "AB1". The box is cleared and its placeholder shown again
        /// only after a successful add.
        /// </summary>
        private void SeriEkleVeTemizle()
        {
            var text = TxtSeriNo.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(text)) return;
            if (_seriNumaralari.Contains(text))
            {
                MessageBox.Show("Bu seri numarası zaten ekli.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _seriNumaralari.Add(text);
            SeriListesiniGuncelle();
            TxtSeriNo.Clear();
            TxtSeriNoPlaceholder.Visibility = Visibility.Visible;
        }

        private void BtnSeriEkle_Click(object sender, RoutedEventArgs e) => SeriEkleVeTemizle();

        private void TxtSeriNo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Enter) return;
            // Marks the key as handled so Enter only adds the serial and is not processed further.
            e.Handled = true;
            SeriEkleVeTemizle();
        }

        private void TxtSeriNo_GotFocus(object sender, RoutedEventArgs e) => TxtSeriNoPlaceholder.Visibility = Visibility.Collapsed;
        private void TxtSeriNo_LostFocus(object sender, RoutedEventArgs e) => TxtSeriNoPlaceholder.Visibility = string.IsNullOrEmpty(TxtSeriNo.Text) ? Visibility.Visible : Visibility.Collapsed;
        private void TxtSeriArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            TxtSeriAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtSeriArama.Text) ? Visibility.Visible : Visibility.Collapsed;
            SeriListesiniGuncelle();
        }

        private void ChkSeriSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // Affects only the rows currently shown; since SeriListesiniGuncelle builds new row
            // objects, any selection is lost on the next search, add or delete.
            if (sender is CheckBox chk && DgSeriNo.ItemsSource is IEnumerable<SeriNoRowItem> list)
            {
                var checkAll = chk.IsChecked == true;
                foreach (var r in list) r.IsSelected = checkAll;
            }
        }

        private void DgSeriNo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var orig = e.OriginalSource as DependencyObject;
            // Clicks on the row's own checkbox are left to the checkbox; toggling here as well
            // would flip the selection twice and cancel it out.
            if (FindVisualParent<CheckBox>(orig) != null) return;
            var row = FindVisualParent<DataGridRow>(orig);
            if (row?.Item is not SeriNoRowItem item) return;
            item.IsSelected = !item.IsSelected;
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself, returning the first match, or
        /// null once the root has been passed.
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

        private void TxtSeriArama_GotFocus(object sender, RoutedEventArgs e) => TxtSeriAramaPlaceholder.Visibility = Visibility.Collapsed;
        private void TxtSeriArama_LostFocus(object sender, RoutedEventArgs e) => TxtSeriAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtSeriArama.Text) ? Visibility.Visible : Visibility.Collapsed;

        private void BtnSeriSil_Click(object sender, RoutedEventArgs e)
        {
            if (DgSeriNo.ItemsSource is not IList<SeriNoRowItem> list) return;
            // Removal is by serial value, which is unique in the list, so only the selected rows
            // visible under the current search are deleted; hidden serials stay.
            var toRemove = list.Where(r => r.IsSelected).Select(r => r.Value).ToList();
            foreach (var v in toRemove)
                _seriNumaralari.Remove(v);
            SeriListesiniGuncelle();
        }

        private void SeriListesiniGuncelle()
        {
            // The search is a trimmed, case-insensitive substring filter; an empty search shows
            // the full list.
            var arama = TxtSeriArama?.Text?.Trim() ?? "";
            var kaynak = string.IsNullOrEmpty(arama)
                ? _seriNumaralari.ToList()
                : _seriNumaralari.Where(s => s.Contains(arama, StringComparison.OrdinalIgnoreCase)).ToList();
            // Row numbers are 1-based positions in the filtered result, not in the full list: with
            // A1, B2, A3 and search "a" the rows are A1 as 1 and A3 as 2.
            var rows = kaynak.Select((s, i) => new SeriNoRowItem(s, i + 1)).ToList();
            // Clearing ItemsSource first makes the grid drop its old rows before it binds the new
            // list.
            DgSeriNo.ItemsSource = null;
            DgSeriNo.ItemsSource = rows;
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BtnEkle_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Guards against a second click while an earlier one is still awaiting an image
            // upload; EndProcessing in the finally block runs on every exit, including the early
            // returns below.
            if (ButtonHelper.IsProcessing(btn)) return;

            var barkod = TxtBarkod.Text?.Trim() ?? "";
            try
            {
                ButtonHelper.StartProcessing(btn);

                // A comma is read as the decimal point, so "12,5" gives 12.5 and "1.234,5" gives
                // 1234.5. Empty or unparsable text becomes 0 rather than blocking the save.
                var miktar = double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(TxtMiktar.Text),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 0;
                var minStok = double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(TxtMinStok.Text),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var ms) ? ms : 0;
                var alis = double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(TxtAlisFiyati.Text),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 0;
                var satis = double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(TxtSatisFiyati.Text),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0;

                // Görsel kaydedilir (sunucu modunda sunucuya yüklenir, yerelde kare yapılır)
                if (_pendingImageSourcePath != null)
                {
                    // A failed upload or save returns before Result is set, so the window stays
                    // open and the user can try again.
                    if (AppState.IsRemoteClient)
                    {
                        var (ok, serverPath, err) = await RemoteApiService.UploadProductImageAsync(_pendingImageSourcePath);
                        if (!ok || string.IsNullOrEmpty(serverPath))
                        {
                            MessageBox.Show("Görsel yüklenemedi: " + (err ?? "Bilinmeyen hata"), "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        _imagePath = serverPath;
                    }
                    else
                    {
                        _imagePath = ImageResizeHelper.EnsureSquareAndSave(_pendingImageSourcePath);
                        if (string.IsNullOrEmpty(_imagePath))
                        {
                            MessageBox.Show("Görsel kaydedilemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                }

                // Ids that are missing, unparsable or not positive all end up null in the DTO;
                // e.g. a SelectedValue of 0 becomes null through the is > 0 pattern below.
                var kategoriId = ToNullableLong(CmbKategori.SelectedValue);
                var birimId = ToNullableInt(CmbBirim.SelectedValue);
                var vergiId = ToNullableLong(CmbVergi.SelectedValue);
                var tedarikciId = ToNullableLong(CmbTedarikci.SelectedValue);

                // The serial list is copied so the DTO does not share the window's own list.
                Result = new ProductInsertDto(
                    Barkod: barkod,
                    Marka: TxtMarka.Text?.Trim(),
                    Model: TxtModel.Text?.Trim(),
                    Aciklama: TxtAciklama.Text?.Trim(),
                    KategoriId: kategoriId is > 0 ? kategoriId : null,
                    BirimId: birimId is > 0 ? birimId : null,
                    TedarikciId: tedarikciId is > 0 ? tedarikciId : null,
                    Miktar: miktar,
                    MinStokSeviyesi: minStok,
                    AlisFiyati: alis,
                    SatisFiyati: satis,
                    VergiOraniId: vergiId is > 0 ? vergiId : null,
                    SeriNumaralari: new List<string>(_seriNumaralari),
                    ImagePath: _imagePath
                );

                // A true DialogResult is what signals that Result is filled; the cancel path sets
                // false and leaves Result unset.
                DialogResult = true;
                Close();
            }
            finally
            {
                ButtonHelper.EndProcessing(btn);
            }
        }

        /// <summary>
        /// Accepts long, int or a numeric string; any other type, including other numeric types,
        /// yields null. For example, "42" gives 42 and "4a" gives null.
        /// </summary>
        internal static long? ToNullableLong(object? v)
        {
            if (v == null) return null;
            if (v is long l) return l;
            if (v is int i) return i;
            if (v is string str && long.TryParse(str, out var parsed)) return parsed;
            return null;
        }

        /// <summary>
        /// Mirror of ToNullableLong for int; a long is narrowed with a plain cast, and strings
        /// outside the int range fail TryParse and give null.
        /// </summary>
        internal static int? ToNullableInt(object? v)
        {
            if (v == null) return null;
            if (v is int i) return i;
            if (v is long l) return (int)l;
            if (v is string str && int.TryParse(str, out var parsed)) return parsed;
            return null;
        }
    }
}
