/*
 * Runs a point-of-sale screen: customer and product lists are loaded into memory, either from the
 * remote API when AppState.IsRemoteClient is set or from local helpers, and both search boxes
 * filter those lists into popups. Picking a product opens a quantity dialog, and for serialized
 * products a serial dialog, before a row is appended to _sepet. _sepet's CollectionChanged event
 * and each row's total notifications keep the footer totals, the stock warning and the detail
 * panels current. Finishing a sale sends each row as a separate stock sale, writes one log record,
 * shows a result message, clears the page and reloads the lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views.Pages
{
    public partial class SatisPage : UserControl
    {
        /// <summary>
        /// Basket rows, bound to DgSepet. Row order is the SiraNo order, and the last row is the
        /// one GuncelleUrunDetay shows.
        /// </summary>
        private readonly ObservableCollection<TeklifKalemRowItem> _sepet = new ObservableCollection<TeklifKalemRowItem>();
        /// <summary>
        /// The window whose PreviewMouseDown closes the popups on outside clicks. It is kept so
        /// that hooking a different window first unhooks this one, and so the same window is never
        /// hooked twice.
        /// </summary>
        private Window? _hookedWindow;
        private TedarikciInfo? _seciliCari;
        /// <summary>
        /// True while code itself writes TxtMusteri.Text. TxtMusteri_TextChanged then ignores the
        /// change, so it neither drops _seciliCari nor reopens the list.
        /// </summary>
        private bool _musteriYaziliyor;
        /// <summary>
        /// True from a click on a search box until the deferred list opening in SonraAc has run.
        /// This stops Window_PreviewMouseDown, raised by that same click, from closing the list.
        /// </summary>
        private bool _listeAciliyor;
        /// <summary>
        /// True only while UrunKutuyuKapat empties the product box, so the resulting TextChanged
        /// closes the popup instead of showing suggestions.
        /// </summary>
        private bool _urunListeKapat;
        /// <summary>
        /// All searches, barcode lookups and stock checks run in memory over these two lists, which
        /// hold whatever the last Yukle loaded. After filtering, _allCariler holds only
        /// customer-type records.
        /// </summary>
        private System.Collections.Generic.List<TedarikciInfo> _allCariler = new();
        private System.Collections.Generic.List<ProductInfo> _allProducts = new();
        /// <summary>
        /// Global discount. BtnIndirimEkle_Click sets one of the two and zeroes the other. If both
        /// were positive, the percentage would win in GuncelleGenelToplam and LogSatisVeyaIade.
        /// </summary>
        private double _genelIndirimTutar, _genelIndirimYuzde;
        /// <summary>En çok satış hareketi olan cari ID'leri (en çoktan aza, max 5).</summary>
        private System.Collections.Generic.List<long> _sikCariIds = new();
        /// <summary>En çok satış hareketi olan ürün ID'leri (en çoktan aza, max 5).</summary>
        private System.Collections.Generic.List<long> _sikUrunIds = new();
        /// <summary>
        /// Tax rate per tax-rate Id. GetKdvOraniFromProduct resolves a product's VergiOraniId
        /// through it, and an Id that is not present counts as a rate of 0.
        /// </summary>
        private Dictionary<long, double> _taxRateById = new();

        public SatisPage()
        {
            InitializeComponent();
            DgSepet.ItemsSource = _sepet;
            // Any add, remove or clear renumbers the rows, recomputes the footer and refreshes the
            // product panel. Changes to a value inside a row are handled by SubscribeRowTotals
            // instead.
            _sepet.CollectionChanged += (_, _) => { GuncelleSiraNo(); GuncelleGenelToplam(); GuncelleUrunDetay(); };
            // Loaded can fire again when the page is shown again, which is why EnsureWindowHook
            // checks for an existing hook. Yukle is not awaited, so the totals and panels are
            // first drawn with whatever lists are already in memory.
            Loaded += (_, _) => { EnsureWindowHook(); _ = Yukle(); GuncelleGenelToplam(); GuncelleUrunDetay(); _ = GuncelleCariDetayAsync(); };
        }

        /// <summary>
        /// Loads customers, products and tax rates, then the frequent-pick Ids. In remote mode the
        /// three API calls are awaited one after another, and a failed call yields an empty list
        /// rather than an exception. Each await resumes on the UI thread, so the fields are
        /// replaced there.
        /// </summary>
        private async Task Yukle()
        {
            if (AppState.IsRemoteClient)
            {
                var (caOk, caList) = await RemoteApiService.GetCarilerAsync();
                _allCariler = caOk && caList != null ? caList : new List<ElroVio.Data.TedarikciInfo>();
                var (pOk, pList) = await RemoteApiService.GetProductsListAsync(light: false);
                _allProducts = pOk && pList != null ? pList : new List<ElroVio.Data.ProductInfo>();
                var (txOk, txList) = await RemoteApiService.GetTaxRatesAsync();
                // ToDictionary throws if two tax rates share an Id.
                _taxRateById = txOk && txList != null ? txList.ToDictionary(t => t.Id, t => t.Rate) : new Dictionary<long, double>();
            }
            else
            {
                _allCariler = TedarikciHelper.GetAll();
                _allProducts = ProductHelper.GetAll();
                _taxRateById = ElroVio.Data.TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);
            }
            // The filter runs after either source, so both modes keep records whose type is blank
            // or contains "Müşteri".
            _allCariler = _allCariler.Where(c => IsMusteri(c.CariTipi)).ToList();
            YukleSikKullanilanlar();
        }

        /// <summary>En çok kullanılan müşteri ve ürünleri yükler (en çoktan aza, en fazla 5).</summary>
        private void YukleSikKullanilanlar()
        {
            // The lists are reset first. In remote mode they stay empty, so SikCariler and
            // SikUrunler fall back to the first five loaded records.
            _sikCariIds = new List<long>();
            _sikUrunIds = new List<long>();
            if (AppState.IsRemoteClient) return;
            var (cariler, urunler) = SatisHizliSecimHelper.EnCokKullanilan(5);
            _sikCariIds = cariler;
            _sikUrunIds = urunler;
        }

        /// <summary>Sık müşterilerden listeye uyanlar; liste boşsa tüm cariler (ilk 5).</summary>
        private List<TedarikciInfo> SikCariler()
        {
            // Maps the frequent Ids to loaded records and keeps the frequency order. Ids that are
            // not loaded are dropped, for example a non-customer record. Example: Ids [7, 3, 9]
            // with no 3 in _allCariler gives [7, 9]. If none match, the first five records are
            // used in load order.
            var sik = _sikCariIds.Select(id => _allCariler.FirstOrDefault(c => c.Id == id)).Where(c => c != null).ToList();
            return sik.Count > 0 ? sik : _allCariler.Take(5).ToList();
        }

        /// <summary>Sık ürünlerden listeye uyanlar; liste boşsa tüm ürünler (ilk 5).</summary>
        private List<ProductInfo> SikUrunler()
        {
            // Same mapping for products: loaded products follow the frequency order, missing Ids
            // are dropped, and with no match the first five loaded products are used.
            var sik = _sikUrunIds.Select(id => _allProducts.FirstOrDefault(p => p.Id == id)).Where(p => p != null).ToList();
            return sik.Count > 0 ? sik : _allProducts.Take(5).ToList();
        }

        private void EnsureWindowHook()
        {
            // GetWindow returns null before the control is placed in a window. In that case
            // nothing is hooked, and the next Loaded event tries again.
            var w = Window.GetWindow(this);
            if (w == null || ReferenceEquals(w, _hookedWindow)) return;
            if (_hookedWindow != null) _hookedWindow.PreviewMouseDown -= Window_PreviewMouseDown;
            _hookedWindow = w;
            w.PreviewMouseDown += Window_PreviewMouseDown;
        }

        /// <summary>
        /// Closes both popups on any mouse press anywhere in the window, except presses inside a
        /// popup or inside either search box. PreviewMouseDown tunnels from the window downward, so
        /// this runs before the pressed element's own handlers.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_listeAciliyor) return;
            // Tıklama zaten bir listenin içindeyse kapatma
            if (PopupUrun.IsMouseOver || PopupCari.IsMouseOver) return;
            // Tıklama metin kutularının içindeyse de kapatma
            if (e.OriginalSource is not DependencyObject dep) return;
            // Walks up from the pressed element, so a press on an inner part of a search box, such
            // as its text area, still matches that TextBox.
            var tb = FindVisualParent<TextBox>(dep);
            if (tb == TxtUrunArama || tb == TxtMusteri) return;
            PopupUrun.IsOpen = false;
            PopupCari.IsOpen = false;
        }

        /// <summary>
        /// Defers opening a list to Input priority, so it runs after the current mouse press has
        /// finished routing, including Window_PreviewMouseDown. The flag blocks that handler in the
        /// meantime. The finally block clears the flag even if the action throws, so outside clicks
        /// keep closing the lists.
        /// </summary>
        private void SonraAc(Action ac)
        {
            _listeAciliyor = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                try { ac(); } finally { _listeAciliyor = false; }
            }));
        }

        private static bool IsMusteri(string? cariTipi)
        {
            // A blank type counts as a customer. Otherwise the type must contain "Müşteri",
            // ignoring case: "Müşteri/Tedarikçi" passes and "Tedarikçi" fails.
            if (string.IsNullOrWhiteSpace(cariTipi)) return true;
            return cariTipi.Contains("Müşteri", StringComparison.OrdinalIgnoreCase);
        }

        private static bool CariFiltreyeUyuyor(TedarikciInfo c, string txt)
        {
            // The trimmed text must appear, ignoring case, in the code, title, short name or
            // phone. Null fields are treated as empty strings.
            if (string.IsNullOrWhiteSpace(txt)) return true;
            var t = txt.Trim();
            return (c.CariKodu ?? "").Contains(t, StringComparison.OrdinalIgnoreCase) ||
                   (c.Unvan ?? "").Contains(t, StringComparison.OrdinalIgnoreCase) ||
                   (c.KisaAd ?? "").Contains(t, StringComparison.OrdinalIgnoreCase) ||
                   (c.Telefon ?? "").Contains(t, StringComparison.OrdinalIgnoreCase);
        }

        private static bool UrunFiltreyeUyuyor(UrunAramaRowItem u, string txt)
        {
            if (string.IsNullOrWhiteSpace(txt)) return true;
            var t = txt.Trim();
            return (u.Barkod?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (u.Marka?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (u.Model?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (u.Aciklama?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private void TxtMusteri_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Deferred through SonraAc, so the window hook raised by this same click does not
            // close the list that is being opened.
            SonraAc(() => CariListesiniGoster());
        }

        private void TxtMusteri_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text that MusteriSec, BtnMusteriTemizle_Click or BtnTemizle_Click wrote.
            if (_musteriYaziliyor) return;
            var txt = TxtMusteri.Text?.Trim() ?? "";
            TxtMusteriPlaceholder.Visibility = string.IsNullOrEmpty(txt) ? Visibility.Visible : Visibility.Collapsed;

            // Once the box text differs in any way from the selected customer's display text, the
            // selection is dropped. A credit sale then needs a new pick, and the log records a
            // null cari_id.
            if (_seciliCari != null && !string.Equals(txt, _seciliCari.CariDropdownDisplay?.Trim(), StringComparison.Ordinal))
                _seciliCari = null;

            CariListesiniGoster();
            // The detail panel is refreshed only when there is no selection, which empties it. A
            // still-valid selection keeps its panel as it is.
            if (_seciliCari == null)
                _ = GuncelleCariDetayAsync();
        }

        private void TxtMusteri_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter picks the highlighted entry, otherwise the first entry of the list shown last.
            // With an empty list nothing is picked, and the Enter key is still marked handled.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (LstCariSonuc.SelectedItem is TedarikciInfo c) MusteriSec(c);
            else if (LstCariSonuc.Items.Count > 0 && LstCariSonuc.Items[0] is TedarikciInfo first) MusteriSec(first);
        }

        private void CariListesiniGoster()
        {
            var txt = TxtMusteri.Text?.Trim() ?? "";
            List<TedarikciInfo> list;
            // An empty box, or a box that still shows the selected customer, lists the frequent
            // customers. Any other text searches all loaded customers and keeps the first 30
            // matches in load order.
            if (string.IsNullOrEmpty(txt) || (_seciliCari != null && string.Equals(txt, _seciliCari.CariDropdownDisplay?.Trim(), StringComparison.Ordinal)))
            {
                list = SikCariler();
                TxtCariListeBaslik.Text = "Sık seçilenler";
            }
            else
            {
                list = _allCariler.Where(c => CariFiltreyeUyuyor(c, txt)).Take(30).ToList();
                TxtCariListeBaslik.Text = "Arama";
            }
            // The highlight is cleared. The popup opens only when there is something to show, and
            // the product popup is closed so that at most one list is open.
            LstCariSonuc.ItemsSource = list;
            LstCariSonuc.SelectedIndex = -1;
            PopupCari.IsOpen = list.Count > 0;
            PopupUrun.IsOpen = false;
        }

        private void LstCariSonuc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject dep) return;
            // Only presses that land on a list item select a customer. Presses on the list's empty
            // area or scrollbar fall through unhandled.
            var li = FindVisualParent<ListBoxItem>(dep);
            if (li?.DataContext is not TedarikciInfo c) return;
            // Marked handled at the preview stage, so the ListBox does not process the click after
            // the popup is closed.
            e.Handled = true;
            MusteriSec(c);
        }

        private void LstCariSonuc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (LstCariSonuc.SelectedItem is not TedarikciInfo c) return;
            e.Handled = true;
            MusteriSec(c);
        }

        private void MusteriSec(TedarikciInfo cari)
        {
            // The display text is written with _musteriYaziliyor set, so TextChanged neither
            // clears _seciliCari nor reopens the list. The flag is reset right after the
            // synchronous TextChanged has run.
            _seciliCari = cari;
            _musteriYaziliyor = true;
            TxtMusteri.Text = cari.CariDropdownDisplay ?? "";
            _musteriYaziliyor = false;
            TxtMusteriPlaceholder.Visibility = Visibility.Collapsed;
            PopupCari.IsOpen = false;
            // The balance lookup is started without awaiting. GuncelleCariDetayAsync itself drops
            // results that belong to a customer that is no longer selected.
            _ = GuncelleCariDetayAsync();
        }

        private void BtnMusteriTemizle_Click(object sender, RoutedEventArgs e)
        {
            _seciliCari = null;
            // Writes the text with the flag set, so TextChanged does not rebuild and reopen the
            // customer list.
            _musteriYaziliyor = true;
            TxtMusteri.Text = "";
            _musteriYaziliyor = false;
            TxtMusteriPlaceholder.Visibility = Visibility.Visible;
            PopupCari.IsOpen = false;
            _ = GuncelleCariDetayAsync();
        }

        private void TxtUrunArama_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Deferred like the customer box. An empty box shows the frequent products, and
            // existing text shows the search results again.
            SonraAc(() =>
            {
                var txt = TxtUrunArama.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(txt)) UrunOnerileriniGoster();
                else UrunFiltreleVeGoster(txt);
            });
        }

        private void TxtUrunArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            var txt = TxtUrunArama.Text?.Trim() ?? "";
            TxtUrunPlaceholder.Visibility = string.IsNullOrEmpty(txt) ? Visibility.Visible : Visibility.Collapsed;
            // While UrunKutuyuKapat clears the box, the popup is only closed, and no search or
            // suggestion list is built.
            if (_urunListeKapat) { PopupUrun.IsOpen = false; return; }
            UrunFiltreleVeGoster(txt);
        }

        private void UrunKutuyuKapat()
        {
            // The flag must be set before the text is emptied. Otherwise the resulting TextChanged
            // would call UrunFiltreleVeGoster with empty text, which reopens the suggestions while
            // the box has focus.
            _urunListeKapat = true;
            TxtUrunArama.Text = "";
            TxtUrunPlaceholder.Visibility = Visibility.Visible;
            _urunListeKapat = false;
            PopupUrun.IsOpen = false;
        }

        private void BtnUrunAramaTemizle_Click(object sender, RoutedEventArgs e)
        {
            UrunKutuyuKapat();
        }

        /// <summary>Doğru barkodla ürünü bir kez oku veya seçip Enter basınca: ürün otomatik olarak sepete eklenir.</summary>
        private void TxtUrunArama_KeyDown(object sender, KeyEventArgs e)
        {
            // Every Enter in the box is consumed, even when nothing ends up being added.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var txt = TxtUrunArama.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(txt)) return;
            // An exact barcode match, trimmed and ignoring case, wins over the list highlight, so
            // a full barcode scan adds its product directly. When several products share a
            // barcode, the first loaded one is used.
            var p = _allProducts.FirstOrDefault(x => string.Equals(x.Barkod?.Trim(), txt, StringComparison.OrdinalIgnoreCase));
            if (p != null)
            {
                UrunKutuyuKapat();
                UrunEkle(p);
                return;
            }
            // Otherwise the highlighted search row is used. UrunFiltreleVeGoster highlights the
            // first match, so Enter after partial text adds the top result. With no highlight
            // nothing happens, and the text stays in the box.
            if (LstUrunSonuc.SelectedItem is UrunAramaRowItem row)
            {
                UrunKutuyuKapat();
                UrunEkle(row.Product);
            }
        }

        /// <summary>Kutu boşken açılan liste: sık satılan 5 ürün.</summary>
        private void UrunOnerileriniGoster()
        {
            // Suggestions are shown without a highlight, so Enter in an empty box adds nothing.
            var list = SikUrunler().Select(p => new UrunAramaRowItem(p)).ToList();
            TxtUrunListeBaslik.Text = "Sık satılanlar";
            LstUrunSonuc.ItemsSource = list;
            LstUrunSonuc.SelectedIndex = -1;
            PopupUrun.IsOpen = list.Count > 0;
            PopupCari.IsOpen = false;
        }

        private void UrunFiltreleVeGoster(string txt)
        {
            // With empty text, suggestions appear only while the box has keyboard focus.
            // Otherwise, for example when BtnTemizle_Click calls this, the popup just closes.
            if (string.IsNullOrEmpty(txt))
            {
                if (TxtUrunArama.IsKeyboardFocused) UrunOnerileriniGoster();
                else PopupUrun.IsOpen = false;
                return;
            }

            TxtUrunListeBaslik.Text = "Arama";
            // Substring match, ignoring case, on barcode, brand, model or description. The callers
            // pass text that is already trimmed. At most 100 products are listed, in load order.
            var list = _allProducts
                .Where(p => (p.Barkod?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false)
                            || (p.Marka?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false)
                            || (p.Model?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false)
                            || (p.Aciklama?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false))
                .Take(100)
                .Select(p => new UrunAramaRowItem(p))
                .ToList();
            LstUrunSonuc.ItemsSource = list;
            // The first match is highlighted so that Enter, whether in the box or in the list,
            // adds it.
            LstUrunSonuc.SelectedIndex = list.Count > 0 ? 0 : -1;
            PopupUrun.IsOpen = list.Count > 0;
            PopupCari.IsOpen = false;
        }

        private void LstUrunSonuc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (LstUrunSonuc.SelectedItem is not UrunAramaRowItem row) return;
            e.Handled = true;
            UrunKutuyuKapat();
            UrunEkle(row.Product);
            // Focus goes back to the search box, ready for the next scan or search.
            TxtUrunArama.Focus();
        }

        private void LstUrunSonuc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject dep) return;
            var li = FindVisualParent<ListBoxItem>(dep);
            // As in the customer list, only presses on an actual list item add a product, and the
            // click is consumed so the list does not handle it.
            if (li?.DataContext is not UrunAramaRowItem row) return;
            e.Handled = true;
            UrunKutuyuKapat();
            UrunEkle(row.Product);
        }

        private double GetKdvOraniFromProduct(ProductInfo p)
        {
            // Returns the loaded rate for the product's tax-rate Id. Example: VergiOraniId 2 with
            // {2: 20} gives 20. A null Id, or an Id that was not loaded, gives 0.
            if (p.VergiOraniId.HasValue && _taxRateById.TryGetValue(p.VergiOraniId.Value, out var rate))
                return rate;
            return 0;
        }

        private List<string> GetKullanilabilirSeriNumaralari(long productId)
        {
            var p = _allProducts.FirstOrDefault(x => x.Id == productId);
            if (p?.SeriNumaralari == null || p.SeriNumaralari.Count == 0) return new List<string>();
            // Collects every serial already placed on any basket row of the same product, ignoring
            // case, so one serial cannot be picked twice across rows.
            var sepetteKullanilan = _sepet
                .Where(k => k.ProductId == productId)
                .SelectMany(k => k.SeriNumaralari)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The result keeps the product's own serial order. Example: the product has A1, A2, A3
            // and a basket row holds "a1", so the result is [A2, A3]. A product that is not
            // loaded, or has no serials, gives an empty list.
            return p.SeriNumaralari.Where(s => !sepetteKullanilan.Contains(s)).ToList();
        }

        private void UrunEkle(ProductInfo p)
        {
            PopupUrun.IsOpen = false;
            PopupCari.IsOpen = false;
            // The modal dialog is deferred to Input priority, so the key or mouse event that
            // triggered the add finishes routing before ShowDialog blocks.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => UrunEklePenceresi(p)));
        }

        private void UrunEklePenceresi(ProductInfo p)
        {
            var w = new SatisUrunEkleWindow(p) { Owner = Window.GetWindow(this) };
            // Cancelling the dialog, or closing it without a quantity, adds nothing.
            if (w.ShowDialog() != true) return;
            if (w.Miktar == null) return;

            double miktar = w.Miktar.Value;
            var eklenenSeriNumaralari = (List<string>?)null;
            // A quantity counts as whole when it is within 1e-6 of its rounded value: 3.0000001
            // counts as 3, while 2.5 does not.
            bool tamSayi = Math.Abs(miktar - (int)Math.Round(miktar)) < 1e-6;
            if (tamSayi && p.SeriNumaralari != null && p.SeriNumaralari.Count > 0)
            {
                var kullanilabilir = GetKullanilabilirSeriNumaralari(p.Id);
                // Tells the serial dialog that fewer serials are available than required. Example:
                // 2 available for a quantity of 3.
                bool yetersiz = kullanilabilir.Count < (int)Math.Round(miktar);
                var gosterim = string.Join(" ", new[] { p.Marka, p.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
                // The dialog title uses brand and model, then falls back to the barcode, then to a
                // dash.
                if (string.IsNullOrEmpty(gosterim)) gosterim = p.Barkod ?? "—";
                var seriWin = new SeriNumaraEkleWindow(gosterim, (int)Math.Round(miktar), kullanilabilir, yetersiz) { Owner = Window.GetWindow(this) };
                // Cancelling serial selection cancels the whole add. For products without serials,
                // eklenenSeriNumaralari stays null.
                if (seriWin.ShowDialog() != true) return;
                eklenenSeriNumaralari = seriWin.SecilenSeriNumaralari;
            }
            else if (!tamSayi && p.SeriNumaralari != null && p.SeriNumaralari.Count > 0)
            {
                MessageBox.Show("Seri numaralı ürünlerde miktar tam sayı olmalıdır.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Provisional number only. CollectionChanged and GuncelleSiraNo renumber all rows
            // anyway.
            int siraNo = _sepet.Count + 1;
            double kdvOrani = GetKdvOraniFromProduct(p);
            // The row starts at the product's loaded sale price and the tax rate resolved from
            // _taxRateById.
            var row = TeklifKalemRowItem.FromProduct(p, miktar, p.SatisFiyati, kdvOrani, siraNo, eklenenSeriNumaralari);
            // Subscribed before Add, so later total changes on this row also update the footer.
            SubscribeRowTotals(row);
            _sepet.Add(row);
            GuncelleSiraNo();
            GuncelleUrunDetay();
        }

        private void SubscribeRowTotals(TeklifKalemRowItem row)
        {
            // Recomputes the footer only when the row reports a change to one of these total
            // properties. Other notifications, such as IsSelected or SiraNo, are ignored.
            row.PropertyChanged += (_, a) =>
            {
                if (a.PropertyName is nameof(TeklifKalemRowItem.SatirToplam) or nameof(TeklifKalemRowItem.AraToplam)
                    or nameof(TeklifKalemRowItem.IndirimTutar) or nameof(TeklifKalemRowItem.KdvTutar) or nameof(TeklifKalemRowItem.ToplamKdvli))
                    GuncelleGenelToplam();
            };
        }

        private void GuncelleGenelToplam()
        {
            // Skips calls that arrive before the named elements are assigned.
            if (TxtAraToplam == null) return;
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var paraBirimi = SablonTemplateHelper.ParaBirimi;
            double araToplam = _sepet.Sum(k => k.SatirToplam);
            double kdvTutar = _sepet.Sum(k => k.KdvTutar);
            // Index 0 of CmbKdv means tax included, and only then is the tax added to the main
            // total.
            bool kdvDahil = CmbKdv.SelectedIndex == 0;
            double anaToplam = kdvDahil ? araToplam + kdvTutar : araToplam;
            double indirimTutar = 0;
            // A percentage takes priority over an amount, and both are capped at the main total.
            // Example: sum 1000, tax 200, tax included gives 1200. A 10% discount gives 120 off
            // and 1080. An amount of 1500 is capped to 1200, leaving 0.
            if (_genelIndirimYuzde > 0)
                indirimTutar = Math.Min(anaToplam * _genelIndirimYuzde / 100, anaToplam);
            else if (_genelIndirimTutar > 0)
                indirimTutar = Math.Min(_genelIndirimTutar, anaToplam);
            double indirimliToplam = anaToplam - indirimTutar;
            TxtAraToplam.Text = araToplam.ToString("N2", tr) + " " + paraBirimi;
            // When tax is not included, the tax line shows a fixed zero.
            TxtKdvToplam.Text = kdvDahil ? kdvTutar.ToString("N2", tr) + " " + paraBirimi : "0,00 " + paraBirimi;
            TxtGenelToplam.Text = anaToplam.ToString("N2", tr) + " " + paraBirimi;
            TxtIndirimMiktari.Text = indirimTutar.ToString("N2", tr) + " " + paraBirimi;
            TxtIndirimliToplam.Text = indirimliToplam.ToString("N2", tr) + " " + paraBirimi;
            // The stock warning is refreshed on every total update, so it follows quantity changes
            // too.
            StokUyarisiGuncelle();
        }

        /// <summary>Sepetin verilen satırları, stoğu (SATIŞ sonrası) eksiye düşecek ürünlerin adları.</summary>
        private List<string> StokYetersizUrunler(IEnumerable<TeklifKalemRowItem> kalemler)
            => kalemler.GroupBy(k => k.ProductId)
                       .Where(g =>
                       {
                           // Rows are grouped by product, so split rows are summed. Example: stock
                           // 5 with rows of 3 and 3 gives 6 > 5, and the product is flagged once,
                           // under its first row's name. Products that are not loaded are never
                           // flagged.
                           var p = _allProducts.FirstOrDefault(p => p.Id == g.Key);
                           return p != null && g.Sum(k => k.Miktar) > p.Miktar + 1e-9;
                       })
                       .Select(g => g.First().UrunAdi ?? "—")
                       .ToList();

        /// <summary>Sepet değiştikçe toplamın altında kırmızı uyarı "X üründe stok yetersiz".</summary>
        private void StokUyarisiGuncelle()
        {
            if (TxtStokUyari == null) return;
            var yetersiz = StokYetersizUrunler(_sepet);
            // With no shortage, the warning text and tooltip are cleared.
            if (yetersiz.Count == 0) { TxtStokUyari.Text = " "; TxtStokUyari.ToolTip = null; return; }
            TxtStokUyari.Text = yetersiz.Count == 1 ? "⚠ 1 üründe stok yetersiz" : $"⚠ {yetersiz.Count} üründe stok yetersiz";
            // The tooltip lists each short product's name on its own line.
            TxtStokUyari.ToolTip = "Satış yine tamamlanır, stok 0'da kalır:\n" + string.Join("\n", yetersiz);
        }

        private void CmbKdv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GuncelleGenelToplam();
        }

        /// <summary>Seçilen ürünün detayını gösterir: resim, barkod, fiyatlar, stok, KDV vb.</summary>
        private void GuncelleUrunDetay()
        {
            if (PnlUrunDetay == null || TxtUrunBos == null) return;
            // The panel describes the last basket row, which is the most recently added one
            // because rows are only appended.
            var last = _sepet.Count > 0 ? _sepet[^1] : null;
            if (last == null)
            {
                PnlUrunDetay.Visibility = Visibility.Collapsed;
                TxtUrunBos.Visibility = Visibility.Visible;
                return;
            }
            // Fields other than the image come from the loaded product record. The stock shown is
            // therefore the loaded stock, not reduced by basket quantities. A row whose product is
            // no longer loaded shows the empty state.
            var p = _allProducts.FirstOrDefault(x => x.Id == last.ProductId);
            if (p == null)
            {
                PnlUrunDetay.Visibility = Visibility.Collapsed;
                TxtUrunBos.Visibility = Visibility.Visible;
                return;
            }
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var paraBirimi = SablonTemplateHelper.ParaBirimi;
            ImgUrunDetay.Source = last.Gorsel;
            TxtUrunBarkod.Text = p.Barkod ?? "—";
            var adSoyad = string.Join(" ", new[] { p.Marka, p.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
            TxtUrunAdi.Text = string.IsNullOrEmpty(adSoyad) ? "—" : adSoyad;
            TxtUrunFiyat.Text = p.SatisFiyati.ToString("N2", tr) + " " + paraBirimi;
            TxtUrunKategori.Text = p.KategoriAdi ?? "—";
            TxtUrunBirim.Text = p.BirimAdi ?? "—";
            TxtUrunStok.Text = p.Miktar.ToString("N2", tr);
            TxtUrunKdv.Text = (GetKdvOraniFromProduct(p)).ToString("N1", tr) + " %";
            TxtUrunAlis.Text = p.AlisFiyati.ToString("N2", tr) + " " + paraBirimi;
            TxtUrunAciklama.Text = p.Aciklama?.Trim() ?? "—";
            PnlUrunDetay.Visibility = Visibility.Visible;
            TxtUrunBos.Visibility = Visibility.Collapsed;
        }

        /// <summary>Seçilen carinin detayını gösterir: ünvan, cari kodu, net vadeli alacak, adres, telefon, e-posta, tip.</summary>
        private async Task GuncelleCariDetayAsync()
        {
            if (PnlCariDetay == null || TxtCariBos == null) return;
            // The selection is read once. All fields and the Id used below belong to this
            // snapshot, even if the user picks someone else during the await.
            var cari = _seciliCari;
            if (cari == null)
            {
                PnlCariDetay.Visibility = Visibility.Collapsed;
                TxtCariBos.Visibility = Visibility.Visible;
                return;
            }
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var paraBirimi = SablonTemplateHelper.ParaBirimi;
            var cariId = cari.Id;
            TxtCariUnvan.Text = cari.Unvan ?? "—";
            TxtCariKod.Text = !string.IsNullOrWhiteSpace(cari.CariKodu) ? "Cari kodu: " + cari.CariKodu : "—";
            TxtCariAdres.Text = cari.Adres ?? "—";
            TxtCariTelefon.Text = cari.Telefon ?? "—";
            TxtCariEmail.Text = cari.Email ?? "—";
            TxtCariTip.Text = cari.CariTipi ?? "—";
            // A placeholder is shown while the balance is computed or fetched.
            TxtCariNetVadeliAlacak.Text = "Hesaplanıyor...";
            TxtCariNetVadeliAlacakAlt.Visibility = Visibility.Collapsed;
            PnlCariDetay.Visibility = Visibility.Visible;
            TxtCariBos.Visibility = Visibility.Collapsed;
            var netVadelli = await GetCariNetVadeliAlacakAsync(cariId);
            // Results for a customer that is no longer selected are discarded, because another
            // customer was picked or the selection was cleared. Example: pick A, then B before A's
            // balance arrives, and A's value is dropped.
            if (_seciliCari?.Id != cariId) return;
            if (netVadelli != null)
                TxtCariNetVadeliAlacak.Text = netVadelli.Value.ToString("N2", tr) + " " + paraBirimi;
            else
            {
                 TxtCariNetVadeliAlacak.Text = "—";
                 TxtCariNetVadeliAlacakAlt.Text = "Bilgi alınamadı";
                 TxtCariNetVadeliAlacakAlt.Visibility = Visibility.Visible;
             }
        }

        /// <summary>Cari net vadeli alacak. İstemci modunda API, aksi halde yerel hesap kullanılır.</summary>
        private async Task<double?> GetCariNetVadeliAlacakAsync(long cariId)
        {
            // Ids of 0 or less return null, so the panel shows the unavailable state.
            if (cariId <= 0)
                return null;
            if (AppState.IsRemoteClient)
            {
                var (ok, value) = await RemoteApiService.GetCariNetVadeliAlacakAsync(cariId);
                // A failed call gives null. A successful value is clamped at zero, so -150 shows
                // as 0.
                return ok ? Math.Max(0, value) : null;
            }
            // The local calculation runs on the thread pool so the UI stays responsive, and its
            // value is returned without clamping.
            var net = await Task.Run(() => ElroVio.Data.CariAlacakHesap.KalanAlacak(cariId));
            return net;
        }

        private static string NormalizeOdemeForCariOzet(string? odemeTuru)
        {
            if (string.IsNullOrWhiteSpace(odemeTuru)) return "";
            var t = odemeTuru.Trim();
            if (t.Contains("Vadeli", StringComparison.OrdinalIgnoreCase)) return "Vadeli";
            if (t.Contains("Peşin", StringComparison.OrdinalIgnoreCase) || t.Contains("Pesin", StringComparison.OrdinalIgnoreCase)) return "Peşin";
            return t;
        }

        private void GuncelleSiraNo()
        {
            // Numbers are 1-based positions. After removing row 2 of 3, the old row 3 becomes 2.
            for (int i = 0; i < _sepet.Count; i++)
                _sepet[i].SiraNo = i + 1;
        }

        /// <summary>DataGrid'deki üstteki "Hepsini seçtir" kutucuğu: checked/unchecked olunca tüm satır IsSelected set edilir.</summary>
        private void ChkSepetSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // Applies only when the grid's source is an enumerable of basket rows, which the
            // constructor sets up by binding it to _sepet.
            if (sender is CheckBox cb && DgSepet.ItemsSource is IEnumerable<TeklifKalemRowItem> items)
            {
                bool val = cb.IsChecked == true;
                foreach (var item in items)
                    item.IsSelected = val;
            }
        }

        /// <summary>DataGrid satırına (checkbox dışında) tıklanınca satırın IsSelected değeri tersine çevrilir;
        /// checkbox'a tıklama normal toggle eder.</summary>
        private void DgSepet_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject dep) return;
            var cb = FindVisualParent<CheckBox>(dep);
            if (cb != null) return; // CheckBox tıklaması zaten native toggle yapıyor
            var row = FindVisualParent<DataGridRow>(dep);
            // A press elsewhere in a row toggles that row. Presses outside any row, such as on the
            // header, change nothing.
            if (row?.Item is TeklifKalemRowItem item)
                item.IsSelected = !item.IsSelected;
        }

        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            // The search starts at the element itself, so an element of type T is returned
            // directly. Reaching the top of the tree without a match gives null.
            while (child != null)
            {
                if (child is T t) return t;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private void BtnSil_Click(object sender, RoutedEventArgs e)
        {
            // The selected rows are copied first, because removing from _sepet while enumerating
            // it would throw. Each Remove raises CollectionChanged.
            var selected = _sepet.Where(k => k.IsSelected).ToList();
            foreach (var row in selected)
                _sepet.Remove(row);
            GuncelleSiraNo();
        }

        private void BtnTemizle_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the basket raises CollectionChanged, which renumbers, recomputes the totals
            // and refreshes the product panel.
            _sepet.Clear();
            _seciliCari = null;
            _musteriYaziliyor = true;
            TxtMusteri.Text = "";
            _musteriYaziliyor = false;
            TxtMusteriPlaceholder.Visibility = Visibility.Visible;
            PopupCari.IsOpen = false;
            // This is written without _urunListeKapat, so TextChanged may briefly open suggestions
            // if the box has focus. The next line closes them again.
            TxtUrunArama.Text = "";
            TxtUrunPlaceholder.Visibility = Visibility.Visible;
            PopupUrun.IsOpen = false;
            // If the index actually changes, SelectionChanged recomputes the totals.
            CmbKdv.SelectedIndex = 0; // var
            CmbOdemeTuru.SelectedIndex = 0; // Peşin
            _genelIndirimTutar = 0;
            _genelIndirimYuzde = 0;
            // Reopens the product suggestions only when the search box has keyboard focus, and
            // otherwise leaves the popup closed.
            UrunFiltreleVeGoster("");
            GuncelleUrunDetay();
            _ = GuncelleCariDetayAsync();
        }

        private void BtnMiktar_Click(object sender, RoutedEventArgs e)
        {
            var selected = _sepet.Where(k => k.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Miktar değiştirmek için bir kalem seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The first selected row supplies the default value shown in the dialog and decides
            // whether the serial handling applies.
            var sel = selected[0];
            bool seriNumarali = _allProducts.FirstOrDefault(p => p.Id == sel.ProductId)?.SeriNumaralari?.Count > 0;
            var w = new InputBoxWindow("Miktar", sel.Miktar.ToString("F2", CultureInfo.InvariantCulture)) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.Result)) return;
            // A comma is treated as the decimal point, so "2,5" parses as 2.5. "1.234,5" becomes
            // "1.234.5" and fails. Zero and negative values are rejected.
            if (!double.TryParse(w.Result.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) || v <= 0)
            {
                MessageBox.Show("Geçerli bir miktar giriniz.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The comparison uses only the first row. If its quantity already equals the new
            // value, nothing changes for any selected row.
            if (Math.Abs(v - sel.Miktar) < 1e-9) return;
            bool hepsiSeri = selected.Any(k => _allProducts.FirstOrDefault(p => p.Id == k.ProductId)?.SeriNumaralari?.Count > 0);
            // When several rows are selected and any of them is serialized, the change is refused,
            // because each serialized row needs its own serial dialog.
            if (selected.Count > 1 && hepsiSeri)
            {
                MessageBox.Show("Seri numaralı ürünlerde toplu miktar değişimi desteklenmiyor. Lütfen tek satır seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (seriNumarali)
            {
                if (selected.Count > 1) return;
                // Both quantities are rounded to whole counts for the serial arithmetic.
                var eskiMiktar = (int)Math.Round(sel.Miktar);
                var yeniMiktar = (int)Math.Round(v);
                // A serialized row accepts only a whole quantity: 3 is accepted, 3.5 is refused.
                if (Math.Abs(v - yeniMiktar) > 1e-6)
                {
                    MessageBox.Show("Seri numaralı ürünlerde miktar tam sayı olmalıdır.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (yeniMiktar > eskiMiktar)
                {
                    // Miktar arttırıldı: Gerekli sayıda yeni seri numarası seçtir.
                    var fark = yeniMiktar - eskiMiktar;
                    // An increase asks for exactly the difference in new serials. Example: going
                    // from 2 to 5 asks for 3 from the serials not already in the basket.
                    var kullanilabilir = GetKullanilabilirSeriNumaralari(sel.ProductId);
                    bool yetersiz = kullanilabilir.Count < fark;
                    var seriWin = new SeriNumaraEkleWindow(sel.UrunAdi, fark, kullanilabilir, yetersiz) { Owner = Window.GetWindow(this) };
                    if (seriWin.ShowDialog() != true) return; // İptal edilirse miktar sepette aynı kalır.
                    
                    // The serials are appended before the quantity is set, so the row's serial
                    // count matches the new quantity.
                    sel.SeriNumaralari.AddRange(seriWin.SecilenSeriNumaralari);
                    sel.Miktar = yeniMiktar;
                }
                else
                {
                    // Miktar azaltıldı: Fazlalık seri numaraları çekip attırılsın.
                    var silinecek = eskiMiktar - yeniMiktar;
                    // A decrease needs at least as many serials on the row as are being removed.
                    // Example: going from 5 to 3 needs 2 serials to pick for removal.
                    if (sel.SeriNumaralari.Count < silinecek)
                    {
                        MessageBox.Show("Sepetteki seri numarası sayısı yeterli değil.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // The dialog receives a copy of the row's serials, and the row's list is
                    // changed only after the user confirms.
                    var silWin = new SeriNumaraSilWindow(sel.UrunAdi, sel.SeriNumaralari.ToList(), silinecek) { Owner = Window.GetWindow(this) };
                    if (silWin.ShowDialog() != true) return; // İptal edilirse miktar sepette aynı kalır.
                    
                    foreach (var serino in silWin.CikarilacakSeriNumaralari)
                        sel.SeriNumaralari.Remove(serino);
                    sel.Miktar = yeniMiktar;
                }
            }
            else
            {
                // Rows without serials all receive the new quantity.
                foreach (var k in selected)
                    k.Miktar = v;
            }
        }

        private void BtnFiyat_Click(object sender, RoutedEventArgs e)
        {
            var selected = _sepet.Where(k => k.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Fiyat değiştirmek için bir kalem seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var sel = selected[0];
            var w = new InputBoxWindow("Birim fiyat", sel.BirimFiyat.ToString("F2", CultureInfo.InvariantCulture)) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.Result)) return;
            // Input that does not parse, or is negative, is ignored without a message, so prices
            // stay as they were. A price of 0 is accepted.
            if (double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(w.Result), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v >= 0)
                foreach (var k in selected)
                    k.BirimFiyat = v;
        }

        private void BtnIndirimEkle_Click(object sender, RoutedEventArgs e)
        {
            var w = new IndirimEkleWindow { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() != true) return;
            // Choosing one kind of discount zeroes the other, so only one global discount is ever
            // active.
            if (w.IndirimTutarMi)
            {
                _genelIndirimTutar = w.Deger;
                _genelIndirimYuzde = 0;
            }
            else
            {
                _genelIndirimYuzde = w.Deger;
                _genelIndirimTutar = 0;
            }
            GuncelleGenelToplam();
        }

        private void BtnIndirimleriKaldir_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both fields removes the global discount from the footer, and from the log
            // of any later sale.
            _genelIndirimTutar = 0;
            _genelIndirimYuzde = 0;
            GuncelleGenelToplam();
        }

        private void BtnSatisIptal_Click(object sender, RoutedEventArgs e)
        {
            var w = new SatisIptalWindow { Owner = Window.GetWindow(this) };
            w.ShowDialog();
        }

        private async void BtnSatisiBitir_Click(object sender, RoutedEventArgs e)
        {
            // An empty basket is refused before any stock call is made.
            if (_sepet.Count == 0)
            {
                MessageBox.Show("Sepette ürün yok.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var ok = await SatisVeyaIadeYap(satisMi: true);
            // The page is reset only after the whole run succeeded. After a failure the unsent
            // rows stay in the basket.
            if (ok)
                BtnTemizle_Click(sender, e);
        }

        private async Task<bool> SatisVeyaIadeYap(bool satisMi)
        {
            // Works on a snapshot, so removing completed rows from _sepet during the loop does not
            // disturb the enumeration.
            var items = _sepet.ToList();
            // Index 1 of CmbOdemeTuru is the credit option, which refunds cannot use.
            if (!satisMi && CmbOdemeTuru.SelectedIndex == 1)
            {
                MessageBox.Show("İade işlemi yalnızca peşin olarak kaydedilir. Ödeme türü Peşin olmalıdır (vadeli iade cari alacağı ile uyumsuz düşer).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // A credit sale needs a selected customer. A cash sale can go ahead with none.
            if (satisMi && CmbOdemeTuru.SelectedIndex == 1 && _seciliCari == null)
            {
                MessageBox.Show("Vadeli satış yapabilmek için bir müşteri (cari) seçmelisiniz.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // İADEDE: seri numaralı ürünlerde seri numarası girilmişse sayısı miktarla tam olarak eşleşmeli.
            // Boş bırakılırsa serisiz iade edilir.
            if (!satisMi)
            {
                foreach (var row in items)
                {
                    var p = _allProducts.FirstOrDefault(x => x.Id == row.ProductId);
                    if (p?.SeriNumaralari == null || p.SeriNumaralari.Count == 0) continue;
                    var miktarAdet = (int)Math.Round(row.Miktar);
                    var seriAdet = row.SeriNumaralari.Count;
                    // On a refund, a serialized row may carry no serials or exactly as many as its
                    // rounded quantity. Example: quantity 3 with 2 serials is refused, and with 0
                    // serials it is allowed.
                    if (seriAdet > 0 && seriAdet != miktarAdet)
                    {
                        MessageBox.Show($"\"{row.UrunAdi}\": Seri numarası girilmişse miktar kadar ({miktarAdet} adet) olmalıdır. Girilen: {seriAdet}.",
                            "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
            }

            // Shortages are computed before any stock changes, so the final message lists products
            // whose stock was too low before the sale.
            var stokYetersizler = satisMi ? StokYetersizUrunler(items) : new List<string>();
            // Stoğu yetersiz olan ürünler yalnızca satışta toplanır; bunların stoğu 0'da kalır.

            // Yerel satışta seri numaralı ürünlerde seri sayısı miktar ile aynı olmalı
            if (!AppState.IsRemoteClient && satisMi)
            {
                foreach (var row in items)
                {
                    var p = _allProducts.FirstOrDefault(x => x.Id == row.ProductId);
                    if (p?.SeriNumaralari == null || p.SeriNumaralari.Count == 0) continue;
                    int miktarAdet = (int)Math.Round(row.Miktar);
                    // A serialized row whose quantity rounds to 0 or less is refused. For example,
                    // 0.4 rounds to 0.
                    if (miktarAdet <= 0)
                    {
                        MessageBox.Show("Geçerli bir miktar giriniz.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    // The serial count must equal the rounded quantity. For example, a quantity of
                    // 2.4 requires 2 serials.
                    if (row.SeriNumaralari.Count != miktarAdet)
                    {
                        MessageBox.Show($"\"{row.UrunAdi}\": Seri sayısı miktar ile aynı olmalı ({miktarAdet} adet).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
            }

            // Rows are sent one by one, and an empty serial list is passed as null. On the first
            // failure the method returns false. Stock changes for earlier rows stay in place,
            // nothing is logged, and those rows are removed from the basket while the rest is kept.
            var tamamlanan = new List<TeklifKalemRowItem>();
            foreach (var row in items)
            {
                bool ok;
                if (AppState.IsRemoteClient)
                {
                    (ok, var messageText) = satisMi
                        ? await RemoteApiService.StokSatisAsync(row.ProductId, row.Miktar, row.SeriNumaralari.Count > 0 ? row.SeriNumaralari : null)
                        : await RemoteApiService.StokIadeAsync(row.ProductId, row.Miktar, row.SeriNumaralari.Count > 0 ? row.SeriNumaralari : null);
                    if (!ok)
                    {
                        var hataMsg = messageText;
                        // An empty server message is replaced with a generic one before it is
                        // shown.
                        if (string.IsNullOrWhiteSpace(hataMsg)) hataMsg = "Bilinmeyen hata";
                        MessageBox.Show((satisMi ? "Satış" : "İade") + " hatası: " + hataMsg, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
                        foreach (var r in tamamlanan) _sepet.Remove(r);
                        return false;
                    }
                }
                else
                {
                    ok = satisMi
                        ? ProductHelper.StokSatis(row.ProductId, row.Miktar, row.SeriNumaralari.Count > 0 ? row.SeriNumaralari : null)
                        : ProductHelper.StokIade(row.ProductId, row.Miktar, row.SeriNumaralari.Count > 0 ? row.SeriNumaralari : null);
                    if (!ok)
                    {
                        MessageBox.Show((satisMi ? "Satış" : "İade") + " sırasında stok güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
                        foreach (var r in tamamlanan) _sepet.Remove(r);
                        return false;
                    }
                }
                // A row is added here only after its stock call succeeded, so a failure removes
                // only the rows that were actually sent.
                tamamlanan.Add(row);
            }

            // The log is written once, after every row succeeded, and covers the whole snapshot.
            await LogSatisVeyaIade(satisMi, items);

            var msg = satisMi ? "Satış tamamlandı." : "İade tamamlandı.";
            if (stokYetersizler.Count > 0)
                msg += "\n\nNot: Stoğu yetersiz olan ürünlerin stoğu 0'da bırakıldı: " + string.Join(", ", stokYetersizler);
            MessageBox.Show(msg, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            // The reload is not awaited. It refreshes stock, serials and frequent picks for the
            // next sale.
            _ = Yukle();
            return true;
        }

        /// <summary>Log kaydı: Hangi müşteriye hangi ürünlerden satıldı / iade alındı, genel toplam.</summary>
        private async Task LogSatisVeyaIade(bool satisMi, List<TeklifKalemRowItem> items)
        {
            var logUser = RequestUserContext.GetForLogging();
            // Without a logging user, the operation is not logged. A remote client's record is
            // written by the host, under the host session's user.
            if ((logUser == null && !AppState.IsRemoteClient) || items.Count == 0) return;
            // Each row becomes a plain object with snake_case names. The barcode falls back to the
            // product's barcode, and the serial list is copied, so clearing the basket later does
            // not change the logged data.
            var itemAnahtarlari = items.Select((k, idx) =>
            {
                var p = _allProducts.FirstOrDefault(x => x.Id == k.ProductId);
                var seriNumaralari = (k.SeriNumaralari != null && k.SeriNumaralari.Count > 0) ? k.SeriNumaralari.ToList() : new List<string>();
                return new
                {
                    product_id = k.ProductId,
                    barkod = k.Barkod ?? p?.Barkod ?? "",
                    urun_adi = k.UrunAdi ?? "—",
                    image_path = p?.ImagePath,
                    miktar = k.Miktar,
                    birim_fiyat = k.BirimFiyat,
                    indirim_yuzde = k.IndirimYuzde,
                    satir_toplam = Math.Round(k.SatirToplam, 2),
                    seri_numaralari = seriNumaralari
                };
            }).ToList();
            // The totals follow the same formula as GuncelleGenelToplam, so the logged amounts
            // match the footer at the moment of the sale.
            var araToplam = items.Sum(k => k.SatirToplam);
            var kdvTutar = items.Sum(k => k.KdvTutar);
            bool kdvDahil = CmbKdv.SelectedIndex == 0;
            double anaToplam = kdvDahil ? araToplam + kdvTutar : araToplam;
            double indirimTutar = 0;
            if (_genelIndirimYuzde > 0)
                indirimTutar = Math.Min(anaToplam * _genelIndirimYuzde / 100, anaToplam);
            else if (_genelIndirimTutar > 0)
                indirimTutar = Math.Min(_genelIndirimTutar, anaToplam);
            double indirimliToplam = anaToplam - indirimTutar;
            // Without a selected customer, whatever text is typed in the box is logged as the
            // name, and an empty name becomes a dash.
            var cariAdi = (_seciliCari?.CariDropdownDisplay ?? TxtMusteri?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(cariAdi)) cariAdi = "—";
            var logType = satisMi ? "SALE" : "REFUND";
            var title = $"{cariAdi} ({items.Count} kalem)";
            var message = satisMi ? $"Satış tamamlandı: {cariAdi} ({items.Count} kalem)" : $"İade alındı: {cariAdi} ({items.Count} kalem)";
            // The payment text comes from the selected item's content. Only when that is missing
            // does it fall back to a label derived from the index.
            var odemeTuru = (CmbOdemeTuru.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? (CmbOdemeTuru.SelectedIndex == 1 ? "Vadeli" : "Peşin");
            var data = new
            {
                cari_id = _seciliCari?.Id,
                musteri_adi = cariAdi,
                odeme_turu = odemeTuru,
                kdv_dahil = kdvDahil,
                satir_sayisi = items.Count,
                satirlar = itemAnahtarlari,
                ara_toplam = Math.Round(araToplam, 2),
                kdv_tutari = Math.Round(kdvTutar, 2),
                genel_toplam = Math.Round(anaToplam, 2),
                indirim_miktari = Math.Round(indirimTutar, 2),
                indirimli_toplam = Math.Round(indirimliToplam, 2)
            };
            // Any logging exception is swallowed, so SatisVeyaIadeYap still reports the completed
            // sale and returns true.
            try
            {
                if (AppState.IsRemoteClient)
                    await RemoteApiService.LogSatisAsync(data, iade: !satisMi);
                else
                    ElroVio.Data.LogHelper.LogCreate(logUser!.Value.UserId, logUser.Value.Username, logType, null, title, data, message);
            }
            catch { }
        }
    }
}
