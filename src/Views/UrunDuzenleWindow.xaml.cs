/*
 * Edits an existing product in a dialog. The constructor stores the product, and once the window
 * has loaded it fills the text boxes and the serial list, shows the product image, and fills the
 * category, unit, tax rate and supplier selectors from either the remote API or local helpers.
 * Serial numbers live in a private list; each add, delete or search changes it and then redraws
 * the grid through SeriListesiniGuncelle. A newly picked image is only previewed until Save
 * uploads it or stores it locally, then builds Result and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views;

public partial class UrunDuzenleWindow : Window
{
    /// <summary>
    /// Copied from the constructor argument and never changed afterwards.
    /// </summary>
    public long ProductId { get; }
    /// <summary>
    /// Stays null unless Save completes; it is set just before DialogResult becomes true.
    /// </summary>
    public ProductInsertDto? Result { get; private set; }

    /// <summary>
    /// Stored image path sent on Save. It is replaced only when a new image was picked and the
    /// upload or local save succeeded; otherwise the product's own path is sent unchanged.
    /// </summary>
    private string? _imagePath;
    private string? _pendingImageSourcePath; // Kullanıcının yeni seçtiği görselin kaynağı (kayıtta kaydedilir)

    /// <summary>
    /// Full serial list that Save sends. The grid only shows a filtered, renumbered view of it.
    /// </summary>
    private readonly List<string> _seriNumaralari = [];
    /// <summary>
    /// Selector sources. A list that is still empty at Save time makes the matching id fall back to
    /// the product's original value.
    /// </summary>
    private List<TedarikciInfo> _allTedarikciler = [];
    private List<CategoryInfo> _allKategoriler = [];
    private List<UnitInfo> _allBirimler = [];
    private List<TaxRateInfo> _allVergiler = [];
    /// <summary>
    /// Kept so Save can fall back to the original ids when a selector list never loaded.
    /// </summary>
    private readonly ProductInfo _product;

    public UrunDuzenleWindow(ProductInfo product)
    {
        ProductId = product.Id;
        _product = product;
        InitializeComponent();

        UrunSeciciAramalari.Ayarla(CmbBirim, CmbTedarikci);
        // The handler is async so the remote image and list requests do not block the UI thread.
        // Because it runs after the window appears, a Save before the lists arrive sees empty
        // lists and keeps the product's ids.
        Loaded += async (_, _) =>
        {
            TxtBarkod.Text = product.Barkod;
            TxtMarka.Text = product.Marka ?? "";
            TxtModel.Text = product.Model ?? "";
            TxtAciklama.Text = product.Aciklama ?? "";
            // Written with the invariant culture, so 12.5 shows as "12.5", which Save's
            // normalisation reads back unchanged.
            TxtMiktar.Text = product.Miktar.ToString(CultureInfo.InvariantCulture);
            TxtMinStok.Text = product.MinStokSeviyesi.ToString(CultureInfo.InvariantCulture);
            TxtAlisFiyati.Text = product.AlisFiyati.ToString(CultureInfo.InvariantCulture);
            TxtSatisFiyati.Text = product.SatisFiyati.ToString(CultureInfo.InvariantCulture);
            _seriNumaralari.Clear();
            _seriNumaralari.AddRange(product.SeriNumaralari);
            SeriListesiniGuncelle();
            _imagePath = product.ImagePath;
            // Remote modda yerel DB görsel yolu istemcide geçerli değil; görseli API'den indir.
            if (!string.IsNullOrEmpty(_imagePath) || (AppState.IsRemoteClient && product.Id > 0))
            {
                // In remote mode the image is requested for any positive id, even with no stored
                // path; the local branch needs a path.
                if (AppState.IsRemoteClient)
                {
                    var (ok, bytes) = await RemoteApiService.GetProductImageAsync(product.Id);
                    if (ok && bytes != null && bytes.Length > 0)
                    {
                        // Bytes that fail to decode are ignored, and the "no image" text stays
                        // visible.
                        try
                        {
                            var bi = new BitmapImage();
                            bi.BeginInit();
                            bi.StreamSource = new MemoryStream(bytes);
                            // OnLoad decodes the whole stream during EndInit, so the bitmap does
                            // not need the memory stream afterwards. Freeze makes it read-only.
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.EndInit();
                            bi.Freeze();
                            ImgUrun.Source = bi;
                            TxtGorselYok.Visibility = Visibility.Collapsed;
                        }
                        catch { /* decode hatası */ }
                    }
                }
                else
                {
                    // The stored path is turned into a full file path through DatabaseContext. A
                    // missing file leaves the "no image" text visible.
                    var resolvedPath = DatabaseContext.ResolveProductImagePath(_imagePath);
                    if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath))
                    {
                        ImgUrun.Source = new BitmapImage(new Uri(resolvedPath, UriKind.Absolute));
                        TxtGorselYok.Visibility = Visibility.Collapsed;
                    }
                }
            }

            if (AppState.IsRemoteClient)
            {
                var (okCat, cats) = await RemoteApiService.GetCategoriesAsync();
                // The list and the preselection are set only when the call succeeds. After a
                // failure the selector gets no items, and Save keeps the product's existing value.
                if (okCat && cats != null)
                {
                    _allKategoriler = cats;
                    CmbKategori.ItemsSource = _allKategoriler;
                    // An id of 0 or less counts as no selection and leaves the selector empty; the
                    // same rule holds for the other selectors.
                    if (product.KategoriId.HasValue && product.KategoriId.Value > 0)
                        CmbKategori.SelectedValue = product.KategoriId.Value;
                }
                var (okUnits, units) = await RemoteApiService.GetUnitsAsync();
                if (okUnits && units != null)
                {
                    _allBirimler = units;
                    CmbBirim.ItemsSource = _allBirimler;
                    if (product.BirimId.HasValue && product.BirimId.Value > 0)
                        CmbBirim.SelectedValue = product.BirimId.Value;
                }
                var (okTax, taxes) = await RemoteApiService.GetTaxRatesAsync();
                if (okTax && taxes != null)
                {
                    _allVergiler = taxes;
                    CmbVergi.ItemsSource = _allVergiler;
                    if (product.VergiOraniId.HasValue && product.VergiOraniId.Value > 0)
                        CmbVergi.SelectedValue = product.VergiOraniId.Value;
                }
                var (okCaris, caris) = await RemoteApiService.GetCarilerAsync();
                if (okCaris && caris != null)
                {
                    // Only accounts whose type text contains "Tedarik", in any letter case, are
                    // kept as suppliers. Accounts with an empty type are dropped.
                    _allTedarikciler = caris.Where(c => !string.IsNullOrEmpty(c.CariTipi) && c.CariTipi.Contains("Tedarik", StringComparison.OrdinalIgnoreCase)).ToList();
                    CmbTedarikci.ItemsSource = _allTedarikciler;
                    if (product.TedarikciId.HasValue && product.TedarikciId.Value > 0)
                    {
                        // The supplier is matched by id and set as SelectedItem. If no supplier
                        // has that id, the selector stays empty.
                        foreach (var x in _allTedarikciler)
                        {
                            if (x.Id == product.TedarikciId.Value)
                            {
                                CmbTedarikci.SelectedItem = x;
                                break;
                            }
                        }
                    }
                }
                // Returns early, so the local helper lookups below run only when the client is not
                // remote.
                return;
            }

            // Local lists are assigned as the helpers return them, with no success check.
            _allKategoriler = CategoryHelper.GetAll();
            _allBirimler = UnitHelper.GetAll();
            _allVergiler = TaxRateHelper.GetAll();
            CmbKategori.ItemsSource = _allKategoriler;
            CmbBirim.ItemsSource = _allBirimler;
            CmbVergi.ItemsSource = _allVergiler;
            if (product.KategoriId.HasValue && product.KategoriId.Value > 0)
                CmbKategori.SelectedValue = product.KategoriId.Value;
            if (product.BirimId.HasValue && product.BirimId.Value > 0)
                CmbBirim.SelectedValue = product.BirimId.Value;
            if (product.VergiOraniId.HasValue && product.VergiOraniId.Value > 0)
                CmbVergi.SelectedValue = product.VergiOraniId.Value;

            _allTedarikciler = TedarikciHelper.GetTedarikcilerOnly();
            CmbTedarikci.ItemsSource = _allTedarikciler;
            if (product.TedarikciId.HasValue && product.TedarikciId.Value > 0)
            {
                foreach (var t in _allTedarikciler)
                {
                    if (t.Id == product.TedarikciId.Value)
                    {
                        CmbTedarikci.SelectedItem = t;
                        break;
                    }
                }
            }
        };
    }

    /// <summary>
    /// Previews the chosen file at once but only remembers its path; nothing is copied or uploaded
    /// until Save. If loading fails, a warning appears and the previous preview and pending path
    /// stay as they were.
    /// </summary>
    private void BtnGorselYukle_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Resim dosyaları|*.jpg;*.jpeg;*.png;*.bmp|Tüm dosyalar|*.*",
            Title = "Görsel seç"
        };
        if (dlg.ShowDialog() != true)
            return;
        try
        {
            ImgUrun.Source = new BitmapImage(new Uri(dlg.FileName, UriKind.Absolute));
            _pendingImageSourcePath = dlg.FileName;
            TxtGorselYok.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            MessageBox.Show("Görsel açılamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shared by the Add button and the Enter key. Empty input after trimming is ignored. An exact,
    /// case-sensitive duplicate is refused with a message, and the text is left in the box.
    /// </summary>
    private void SeriEkleVeTemizle()
    {
        var val = TxtSeriNo.Text?.Trim();
        if (string.IsNullOrEmpty(val))
            return;
        if (_seriNumaralari.Contains(val))
        {
            MessageBox.Show("Bu seri numarası zaten ekli.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _seriNumaralari.Add(val);
        SeriListesiniGuncelle();
        TxtSeriNo.Clear();
        // The box has just been cleared, so the placeholder is shown again.
        TxtSeriNoPlaceholder.Visibility = Visibility.Visible;
    }

    private void BtnSeriEkle_Click(object sender, RoutedEventArgs e) => SeriEkleVeTemizle();

    private void TxtSeriNo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marking Enter as handled stops the key event from going any further.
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

    /// <summary>
    /// Affects only the rows now bound to the grid, meaning the filtered view. Serials hidden by
    /// the search are not touched.
    /// </summary>
    private void ChkSeriSelectAll_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        if (DgSeriNo.ItemsSource is not IEnumerable<SeriNoRowItem> rows) return;
        var checked_ = chk.IsChecked == true;
        foreach (var row in rows)
            row.IsSelected = checked_;
    }

    /// <summary>
    /// A click anywhere on a row toggles its selection. Clicks on the checkbox itself return early,
    /// so the checkbox's own toggle is not undone by a second flip.
    /// </summary>
    private void DgSeriNo_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        var hitTest = e.OriginalSource as DependencyObject;
        if (FindVisualParent<CheckBox>(hitTest) != null)
            return; // CheckBox direkt tıklanmışsa DataGrid/CheckBox kendi halleder
        var row = FindVisualParent<DataGridRow>(hitTest);
        if (row?.Item is not SeriNoRowItem item) return;
        item.IsSelected = !item.IsSelected;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. Returns the nearest element of type T,
    /// counting the element itself, or null when the root is passed.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T result)
                return result;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private void TxtSeriArama_GotFocus(object sender, RoutedEventArgs e) => TxtSeriAramaPlaceholder.Visibility = Visibility.Collapsed;
    private void TxtSeriArama_LostFocus(object sender, RoutedEventArgs e) => TxtSeriAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtSeriArama.Text) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Removes the checked values from the full list. Remove drops only the first matching entry.
    /// Serials hidden by the search cannot be checked, so they are kept.
    /// </summary>
    private void BtnSeriSil_Click(object sender, RoutedEventArgs e)
    {
        // SeriListesiniGuncelle always binds a List, so this check passes once the grid has been
        // filled.
        if (DgSeriNo.ItemsSource is not IList<SeriNoRowItem> rows)
            return;
        var toRemove = rows.Where(r => r.IsSelected).Select(r => r.Value).ToList();
        foreach (var v in toRemove)
            _seriNumaralari.Remove(v);
        SeriListesiniGuncelle();
    }

    private void SeriListesiniGuncelle()
    {
        var arama = TxtSeriArama?.Text?.Trim() ?? "";
        var filtered = string.IsNullOrEmpty(arama)
            ? _seriNumaralari.ToList()
            : _seriNumaralari.Where(s => s.Contains(arama, StringComparison.OrdinalIgnoreCase)).ToList();
        // Rows are rebuilt on every call, so earlier checkbox selections are not carried over.
        // Numbers run 1..n over the filtered view: a search that leaves two of five serials
        // numbers them 1 and 2.
        var List = filtered.Select((s, i) => new SeriNoRowItem(s, i + 1)).ToList();
        // The grid is cleared before the new list is bound.
        DgSeriNo.ItemsSource = null;
        DgSeriNo.ItemsSource = List;
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        // Result stays null when the dialog is cancelled.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Examples: "1.234,5" has its last comma after its last dot, so dots are removed and the comma
    /// becomes a dot, giving "1234.5". "1,234.5" has its commas removed, giving "1234.5". "12,5"
    /// becomes "12.5". A null input stays null.
    /// </summary>
    internal static string? SayiMetniniNormallestir(string? text)
    {
        if (text == null) return null;
        if (text.Contains(',') && text.Contains('.'))
            return text.LastIndexOf(',') > text.LastIndexOf('.')
                ? text.Replace(".", "").Replace(",", ".")
                : text.Replace(",", "");
        return text.Replace(",", ".");
    }

    /// <summary>
    /// Converts a selector's SelectedValue. A long or int passes through, and a string is parsed.
    /// Any other type, or a failed parse, gives null.
    /// </summary>
    internal static long? ToLong(object v)
    {
        if (v == null) return null;
        if (v is long l) return l;
        if (v is int i) return i;
        if (v is string s && long.TryParse(s, out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// Same as ToLong but for int: a long is cast to int, and a string is parsed as int.
    /// </summary>
    internal static int? ToInt(object v)
    {
        if (v == null) return null;
        if (v is int i) return i;
        if (v is long l) return (int)l;
        if (v is string s && int.TryParse(s, out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// A click is ignored while ButtonHelper reports the button as processing. StartProcessing is
    /// paired with EndProcessing in the finally block, so every return after it, including a failed
    /// image step, ends the processing state.
    /// </summary>
    private async void BtnKaydet_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as Button;
        if (ButtonHelper.IsProcessing(btn)) return;

        // Barcode is the only required field, and it is checked before processing starts.
        var barkod = TxtBarkod.Text?.Trim();
        if (string.IsNullOrEmpty(barkod))
        {
            MessageBox.Show("Barkod girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            ButtonHelper.StartProcessing(btn);
            // When both separators appear, the last one is the decimal mark and the other is
            // dropped; otherwise commas become dots, so "12,5" reads as 12.5. A value that still
            // fails is silently saved as 0. The same fallback applies to the three fields below.
            if (!double.TryParse(SayiMetniniNormallestir(TxtMiktar.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var miktar))
                miktar = 0;
            if (!double.TryParse(SayiMetniniNormallestir(TxtMinStok.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var minStok))
                minStok = 0;
            if (!double.TryParse(SayiMetniniNormallestir(TxtAlisFiyati.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var alis))
                alis = 0;
            if (!double.TryParse(SayiMetniniNormallestir(TxtSatisFiyati.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out var satis))
                satis = 0;

            // Yeni görsel seçildiyse: sunucuya yükle veya yerelde kaydet
            if (_pendingImageSourcePath != null)
            {
                // A failed upload or local save shows a warning and returns without setting
                // Result, so the dialog stays open with its pending image.
                if (AppState.IsRemoteClient)
                {
                    var (uploaded, relativePath, errorMsg) = await RemoteApiService.UploadProductImageAsync(_pendingImageSourcePath);
                    if (!uploaded || string.IsNullOrEmpty(relativePath))
                    {
                        MessageBox.Show("Görsel yüklenemedi: " + (errorMsg ?? "Bilinmeyen hata"), "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _imagePath = relativePath;
                }
                else
                {
                    // Locally the chosen file goes to ImageResizeHelper, and the path it returns
                    // becomes the stored path. An empty return counts as failure.
                    _imagePath = ImageResizeHelper.EnsureSquareAndSave(_pendingImageSourcePath);
                    if (string.IsNullOrEmpty(_imagePath))
                    {
                        MessageBox.Show("Görsel kaydedilemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            // SelectedValue may come back as long, int or string. Any other type becomes null.
            // A selector whose list never loaded, or loaded empty, keeps the product's existing
            // value.
            long? kategoriId = _allKategoriler.Count == 0 ? _product.KategoriId : ToLong(CmbKategori.SelectedValue);
            int? birimId = _allBirimler.Count == 0 ? _product.BirimId : ToInt(CmbBirim.SelectedValue);
            long? vergiId = _allVergiler.Count == 0 ? _product.VergiOraniId : ToLong(CmbVergi.SelectedValue);
            long? tedarikciId = _allTedarikciler.Count == 0 ? _product.TedarikciId : ToLong(CmbTedarikci.SelectedValue);

            // Ids of 0 or less, and selections that could not be converted, are sent as null. The
            // serial list is copied into a new list for the result.
            Result = new ProductInsertDto(
                barkod,
                TxtMarka.Text?.Trim(),
                TxtModel.Text?.Trim(),
                TxtAciklama.Text?.Trim(),
                (kategoriId.HasValue && kategoriId.Value > 0) ? kategoriId : null,
                (birimId.HasValue && birimId.Value > 0) ? birimId : null,
                (tedarikciId.HasValue && tedarikciId.Value > 0) ? tedarikciId : null,
                miktar,
                minStok,
                alis,
                satis,
                vergiId.HasValue && vergiId.Value > 0 ? vergiId : null,
                _seriNumaralari.ToList(),
                _imagePath
            );
            // Setting DialogResult closes a modal window with true as the ShowDialog result. Close
            // follows for the case where it was not shown modally.
            DialogResult = true;
            Close();
        }
        finally
        {
            ButtonHelper.EndProcessing(btn);
        }
    }
}
