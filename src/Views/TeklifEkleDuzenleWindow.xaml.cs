/*
 * Builds a window that creates a new quote or edits an existing one: a customer is picked with a
 * search popup, product lines are kept in a grid, and totals and an overall discount are worked
 * out live. On load, Yukle fills the product, customer and tax-rate lists from the remote API or
 * the local helpers, then loads the quote header and lines when an id was given. Every row change,
 * collection change or VAT-mode switch goes through GuncelleGenelToplam. On save, BtnKaydet_Click
 * resolves the customer id, writes the quote through the API or the local helpers, and in local
 * mode logs the change and produces Word and PDF files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views
{
    public partial class TeklifEkleDuzenleWindow : Window
    {
        /// <summary>
        /// Null means a new quote. Any other value is the quote being edited, and it is passed to
        /// new rows and used to pick update or insert when saving.
        /// </summary>
        private readonly long? _quoteId;
        /// <summary>
        /// Bound to the grid in the constructor. Adding or removing rows recomputes the totals and
        /// the header count through the CollectionChanged handler.
        /// </summary>
        private readonly ObservableCollection<TeklifKalemRowItem> _kalemler = new();
        /// <summary>
        /// Full product list, passed to the product picker dialog and searched first when a saved
        /// line's tax rate is looked up.
        /// </summary>
        private List<ProductInfo> _allProducts = new();
        /// <summary>
        /// Only customer-type accounts, filtered on load. Search, frequent picks and save-time id
        /// resolution all use this list.
        /// </summary>
        private List<TedarikciInfo> _allCariler = new();
        /// <summary>
        /// Ids of the most used customers, filled only in local mode. In remote mode it stays
        /// empty, so SikCariler falls back to the first five customers.
        /// </summary>
        private List<long> _sikCariIds = new();
        /// <summary>
        /// Customer chosen from the list. It is cleared as soon as the typed text stops matching
        /// its display text, so a stale id is not saved under another name.
        /// </summary>
        private TedarikciInfo? _seciliCari;
        /// <summary>Metni kod yazar.</summary>
        private bool _musteriYaziliyor;
        /// <summary>
        /// True while a deferred popup open queued by SonraAc is pending, so
        /// Window_PreviewMouseDown does not close the popup in the meantime.
        /// </summary>
        private bool _listeAciliyor;
        /// <summary>
        /// Maps a tax rate id to its percentage. Products whose id is missing here get a VAT rate
        /// of 0.
        /// </summary>
        private Dictionary<long, double> _taxRateById = new();
        /// <summary>Genel indirim tutarı. Yüzde 0 ise kullanılır.</summary>
        private double _genelIndirimTutar;
        /// <summary>Genel indirim yüzdesi. 0 ise tutar kullanılır.</summary>
        private double _genelIndirimYuzde;

        /// <summary>
        /// Chooses whether the grand total includes VAT. It defaults to true, and the change
        /// callback keeps the VAT combo box and the totals in step.
        /// </summary>
        public static readonly DependencyProperty ShowKdvDahilProperty =
            DependencyProperty.Register(
                nameof(ShowKdvDahil),
                typeof(bool),
                typeof(TeklifEkleDuzenleWindow),
                new PropertyMetadata(true, OnShowKdvDahilChanged)
            );

        public bool ShowKdvDahil
        {
            get => (bool)GetValue(ShowKdvDahilProperty);
            set => SetValue(ShowKdvDahilProperty, value);
        }

        /// <summary>
        /// The combo box and the total text are null-checked because the property can change before
        /// InitializeComponent has created the named elements. CmbKdv_SelectionChanged sets this
        /// property back only when the value differs, so the two handlers do not call each other
        /// without end.
        /// </summary>
        private static void OnShowKdvDahilChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
        {
            if (d is not TeklifEkleDuzenleWindow win) return;
            if (win.CmbKdv != null)
            {
                var index = win.ShowKdvDahil ? 0 : 1;
                if (win.CmbKdv.SelectedIndex != index)
                    win.CmbKdv.SelectedIndex = index;
            }
            if (win.TxtGenelToplam != null)
                win.GuncelleGenelToplam();
        }

        /// <summary>
        /// Closing the popup when the window moves or loses focus keeps it from being left floating
        /// at its old screen position. The data loads asynchronously once the window has loaded, so
        /// the XAML elements already exist when Yukle fills them.
        /// </summary>
        public TeklifEkleDuzenleWindow(long? quoteId)
        {
            _quoteId = quoteId;
            InitializeComponent();
            Title = quoteId == null ? "Yeni Teklif" : "Teklif Düzenle";
            DgKalemler.ItemsSource = _kalemler;
            _kalemler.CollectionChanged += (_, _) => { GuncelleGenelToplam(); GuncelleKalemBaslik(); };
            PreviewMouseDown += Window_PreviewMouseDown;
            LocationChanged += (_, _) => PopupCari.IsOpen = false;
            Deactivated += (_, _) => PopupCari.IsOpen = false;
            Loaded += async (_, _) => await Yukle();
        }

        private void GuncelleKalemBaslik()
        {
            TxtKalemlerBaslik.Text = _kalemler.Count > 0
                ? $"Kalemler ({_kalemler.Count})"
                : "Kalemler";
        }

        /// <summary>
        /// Remote calls that fail or return null leave empty collections instead of throwing, so
        /// the window still opens with empty lists. In local mode, a failure to read the frequent
        /// customers is swallowed because the fallback in SikCariler covers it.
        /// </summary>
        private async System.Threading.Tasks.Task Yukle()
        {
            if (AppState.IsRemoteClient)
            {
                var (prodOk, products) = await RemoteApiService.GetProductsListAsync();
                _allProducts = (prodOk && products != null) ? products : new List<ProductInfo>();

                var (carOk, cariler) = await RemoteApiService.GetCarilerAsync();
                _allCariler = (carOk && cariler != null) ? cariler.Where(c => TedarikciHelper.IsMusteriCariTipi(c.CariTipi)).ToList() : new List<TedarikciInfo>();

                var (taxOk, taxRates) = await RemoteApiService.GetTaxRatesAsync();
                _taxRateById = (taxOk && taxRates != null)
                    ? taxRates.ToDictionary(t => t.Id, t => t.Rate)
                    : new Dictionary<long, double>();
            }
            else
            {
                _allProducts = ProductHelper.GetAll();
                _allCariler = TedarikciHelper.GetMusterilerOnly(null);
                _taxRateById = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);
                try
                {
                    var (ids, _) = SatisHizliSecimHelper.EnCokKullanilan(5);
                    _sikCariIds = ids;
                }
                catch
                {
                    _sikCariIds = new List<long>();
                }
            }

            // When editing, the quote is read from the same source as the lists. A missing quote
            // closes the window silently, and a completed quote is shown a message and closed, so
            // it can never be edited here.
            if (_quoteId != null)
            {
                TeklifInfo quote;
                List<TeklifLineInfo> lines;

                if (AppState.IsRemoteClient)
                {
                    var (ok, q, l) = await RemoteApiService.GetTeklifAsync(_quoteId.Value);
                    if (!ok || q == null)
                    {
                        Close();
                        return;
                    }
                    quote = q;
                    lines = l ?? new List<TeklifLineInfo>();
                }
                else
                {
                    quote = TeklifHelper.GetById(_quoteId.Value);
                    if (quote == null)
                    {
                        Close();
                        return;
                    }
                    lines = TeklifHelper.GetLines(_quoteId.Value);
                }
                if (TeklifHelper.IsTamamlandiDurumu(quote.Durum))
                {
                    MessageBox.Show("Tamamlanan teklif düzenlenemez.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }
                // A linked account is selected only when it is still in the customer-only list.
                // Otherwise the stored customer name is written as plain text with no selected
                // account.
                var cari = quote.CariId is > 0
                    ? _allCariler.FirstOrDefault(c => c.Id == quote.CariId)
                    : null;
                if (cari != null)
                    MusteriSec(cari);
                else
                    MusteriMetniYaz(quote.MusteriAdi ?? "");
                _genelIndirimTutar = quote.GenelIndirimTutar;
                _genelIndirimYuzde = quote.GenelIndirimYuzde;
                // Setting ShowKdvDahil already moves the combo box through the change callback,
                // and the explicit index assignment keeps both in step even if the property value
                // did not change.
                ShowKdvDahil = quote.KdvDahil;
                CmbKdv.SelectedIndex = quote.KdvDahil ? 0 : 1;
                _kalemler.Clear();
                // Rows are numbered from 1 in the order the lines were returned. Each row's VAT
                // rate comes from its product's tax rate id, not from stored totals.
                var sira = 1;
                foreach (var line in lines)
                {
                    var kdvOrani = GetKdvOraniFromProductId(line.ProductId);
                    var row = TeklifKalemRowItem.FromLine(line, kdvOrani, sira++);
                    SubscribeRowTotals(row);
                    _kalemler.Add(row);
                }
            }
            // Runs for both new and edited quotes so the totals and header are right even when no
            // row was added.
            GuncelleGenelToplam();
            GuncelleKalemBaslik();
        }

        /// <summary>
        /// Keeps the order of the frequent ids and drops ids that are not in the customer list. For
        /// example, ids [7, 99, 3] where 99 is not a customer give customers 7 and 3; if none
        /// match, the first five customers are shown instead.
        /// </summary>
        private List<TedarikciInfo> SikCariler()
        {
            var list = _sikCariIds
                .Select(id => _allCariler.FirstOrDefault(c => c.Id == id))
                .Where(c => c != null)
                .Cast<TedarikciInfo>()
                .ToList();
            return list.Count == 0 ? _allCariler.Take(5).ToList() : list;
        }

        /// <summary>
        /// Any mouse press outside the popup and outside the customer text box closes the popup. A
        /// press while an open is pending, over the popup, or inside the text box leaves it as it
        /// is.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_listeAciliyor || PopupCari.IsMouseOver)
                return;
            if (e.OriginalSource is DependencyObject d && FindVisualParent<TextBox>(d) == TxtMusteri)
                return;
            PopupCari.IsOpen = false;
        }

        /// <summary>
        /// Runs the action later at Input priority, after the current mouse event has finished
        /// tunnelling and bubbling. The flag is reset in finally, so an exception in the action
        /// cannot leave the popup unclosable.
        /// </summary>
        private void SonraAc(Action ac)
        {
            _listeAciliyor = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { ac(); }
                finally { _listeAciliyor = false; }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void TxtMusteri_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SonraAc(CariListesiniGoster);
        }

        /// <summary>
        /// Text set by code through MusteriMetniYaz is ignored here so that choosing a customer
        /// does not reopen the list. The comparison with the selected customer is ordinal after
        /// trimming, so any case change also drops the selection.
        /// </summary>
        private void TxtMusteri_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_musteriYaziliyor) return;
            var txt = TxtMusteri.Text?.Trim() ?? "";
            TxtMusteriPlaceholder.Visibility = string.IsNullOrEmpty(txt) ? Visibility.Visible : Visibility.Collapsed;
            if (_seciliCari != null && !string.Equals(txt, _seciliCari.CariDropdownDisplay?.Trim(), StringComparison.Ordinal))
                _seciliCari = null;
            CariListesiniGoster();
        }

        private void TxtMusteri_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are handled only while the popup is open and has items, so arrows and Enter
            // behave normally otherwise. With nothing selected (index -1), both Down and Up land
            // on the first item.
            if (!PopupCari.IsOpen || LstCariSonuc.Items.Count == 0) return;
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                LstCariSonuc.SelectedIndex = e.Key == Key.Down
                    ? Math.Min(LstCariSonuc.Items.Count - 1, LstCariSonuc.SelectedIndex + 1)
                    : Math.Max(0, LstCariSonuc.SelectedIndex - 1);
                LstCariSonuc.ScrollIntoView(LstCariSonuc.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                // Enter with no highlighted item takes the first result, so typing and pressing
                // Enter picks the best match.
                var pick = (LstCariSonuc.SelectedItem ?? LstCariSonuc.Items[0]) as TedarikciInfo;
                if (pick != null) MusteriSec(pick);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                PopupCari.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Empty text, or text still equal to the selected customer's display, shows the frequent
        /// list. Any other text searches all customers and keeps at most 30 matches. The popup
        /// opens only when there is at least one entry.
        /// </summary>
        private void CariListesiniGoster()
        {
            var txt = TxtMusteri.Text?.Trim() ?? "";
            List<TedarikciInfo> list;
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
            LstCariSonuc.ItemsSource = list;
            LstCariSonuc.SelectedIndex = -1;
            PopupCari.IsOpen = list.Count > 0;
        }

        /// <summary>
        /// Only clicks inside a list item carrying a customer are taken. The event is marked
        /// handled so the list's own selection logic does not run after the pick.
        /// </summary>
        private void LstCariSonuc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            if (d == null) return;
            var li = FindVisualParent<ListBoxItem>(d);
            if (li?.DataContext is not TedarikciInfo c) return;
            e.Handled = true;
            MusteriSec(c);
        }

        private void MusteriSec(TedarikciInfo cari)
        {
            _seciliCari = cari;
            MusteriMetniYaz(cari.CariDropdownDisplay ?? "");
            PopupCari.IsOpen = false;
        }

        /// <summary>
        /// The flag brackets only the Text assignment, because TextChanged fires synchronously from
        /// it. The placeholder is updated here because TxtMusteri_TextChanged returns early for
        /// code-set text.
        /// </summary>
        private void MusteriMetniYaz(string text)
        {
            _musteriYaziliyor = true;
            TxtMusteri.Text = text;
            TxtMusteri.CaretIndex = text.Length;
            _musteriYaziliyor = false;
            TxtMusteriPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnMusteriTemizle_Click(object sender, RoutedEventArgs e)
        {
            _seciliCari = null;
            MusteriMetniYaz("");
            PopupCari.IsOpen = false;
            TxtMusteri.Focus();
        }

        /// <summary>
        /// Resolution order: the selected customer; then blank text gives null; then an exact
        /// case-insensitive match on the display text; then a MatchesDropdownText match, used only
        /// when exactly one customer matches. Zero or several matches give null, and the quote is
        /// saved with the name alone.
        /// </summary>
        private long? ResolveCariIdForSave(string musteriAdi)
        {
            if (_seciliCari != null) return _seciliCari.Id;
            if (string.IsNullOrWhiteSpace(musteriAdi)) return null;
            var exact = _allCariler.FirstOrDefault(c => string.Equals(c.CariDropdownDisplay, musteriAdi, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact.Id;
            var cand = _allCariler.Where(c => c.MatchesDropdownText(musteriAdi)).ToList();
            return cand.Count == 1 ? cand[0].Id : null;
        }

        /// <summary>
        /// Case-insensitive substring match on code, title, short name or phone, with null fields
        /// treated as empty. For example, "555" matches any customer whose phone contains it.
        /// </summary>
        private static bool CariFiltreyeUyuyor(TedarikciInfo c, string txt)
        {
            if (string.IsNullOrWhiteSpace(txt)) return true;
            var t = txt.Trim();
            return (c.CariKodu ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)
                   || (c.Unvan ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)
                   || (c.KisaAd ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)
                   || (c.Telefon ?? "").Contains(t, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Index 0 means VAT included and any other index means excluded. The property is written
        /// only on a real change, to avoid re-entering its callback.
        /// </summary>
        private void CmbKdv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbKdv == null) return;
            var showKdvDahil = CmbKdv.SelectedIndex == 0;
            if (ShowKdvDahil != showKdvDahil)
                ShowKdvDahil = showKdvDahil;
        }

        /// <summary>
        /// The picker dialog calls back with a product and a quantity. Row numbers are rebuilt
        /// after each addition.
        /// </summary>
        private void BtnKalemEkle_Click(object sender, RoutedEventArgs e)
        {
            var win = new TeklifUrunSecWindow(_allProducts, (p, miktar) =>
            {
                UrunEkleCore(p, miktar);
                GuncelleSiraNo();
            });
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// The new row starts at the product's sale price with the next row number. It is
        /// subscribed before being added, so later edits to the row also update the totals.
        /// </summary>
        private void UrunEkleCore(ProductInfo p, double miktar)
        {
            var sira = _kalemler.Count + 1;
            var kdvOrani = GetKdvOraniFromProduct(p);
            var row = TeklifKalemRowItem.FromProduct(p, miktar, p.SatisFiyati, kdvOrani, sira, null, 0, _quoteId ?? 0);
            SubscribeRowTotals(row);
            _kalemler.Add(row);
        }

        /// <summary>
        /// Only changes to amount or rate properties trigger a recomputation. Selection toggles and
        /// other property changes do not.
        /// </summary>
        private void SubscribeRowTotals(TeklifKalemRowItem row)
        {
            row.PropertyChanged += (_, ea) =>
            {
                if (ea.PropertyName is nameof(TeklifKalemRowItem.SatirToplam) or nameof(TeklifKalemRowItem.AraToplam)
                    or nameof(TeklifKalemRowItem.IndirimTutar) or nameof(TeklifKalemRowItem.KdvTutar)
                    or nameof(TeklifKalemRowItem.ToplamKdvli) or nameof(TeklifKalemRowItem.KdvOrani))
                    GuncelleGenelToplam();
            };
        }

        /// <summary>
        /// Renumbers rows 1..n after additions or removals so the numbers have no gaps.
        /// </summary>
        private void GuncelleSiraNo()
        {
            for (var i = 0; i < _kalemler.Count; i++)
                _kalemler[i].SiraNo = i + 1;
        }

        /// <summary>
        /// Worked example: row totals sum to 1000 and VAT to 200. With VAT included the grand total
        /// is 1200; a 10 percent discount gives 120 and a discounted total of 1080. A fixed amount
        /// of 1500 is capped at 1200, leaving 0. The percentage wins whenever it is above zero.
        /// With VAT excluded the grand total is just the row sum and the VAT field shows zero.
        /// </summary>
        private void GuncelleGenelToplam()
        {
            var para = SablonTemplateHelper.ParaBirimi;
            var araToplam = _kalemler.Sum(k => k.SatirToplam);
            var kdvTutar = _kalemler.Sum(k => k.KdvTutar);
            var genelToplam = ShowKdvDahil ? (araToplam + kdvTutar) : araToplam;

            TxtAraToplam.Text = $"{araToplam:N2} {para}";
            if (ShowKdvDahil)
            {
                TxtKdvToplam.Text = $"{kdvTutar:N2} {para}";
                TxtGenelToplam.Text = $"{genelToplam:N2} {para}";
            }
            else
            {
                TxtKdvToplam.Text = $"0,00 {para}";
                TxtGenelToplam.Text = $"{genelToplam:N2} {para}";
            }

            // The discount labels are null-checked, unlike the other totals text blocks.
            var indirimTutar = 0.0;
            if (_genelIndirimYuzde > 0)
                indirimTutar = Math.Min(genelToplam * _genelIndirimYuzde / 100, genelToplam);
            else if (_genelIndirimTutar > 0)
                indirimTutar = Math.Min(_genelIndirimTutar, genelToplam);
            var indirimliGenelToplam = genelToplam - indirimTutar;
            if (TxtIndirimMiktari != null) TxtIndirimMiktari.Text = $"{indirimTutar:N2} {para}";
            if (TxtIndirimliToplam != null) TxtIndirimliToplam.Text = $"{indirimliGenelToplam:N2} {para}";
        }

        /// <summary>
        /// Uses the same formulas as GuncelleGenelToplam, for the generated document. The discount
        /// amount and the discounted total are null when no discount applies, for example 1000 with
        /// no discount gives nulls rather than 0 and 1000.
        /// </summary>
        private TeklifOzetBilgi TeklifOzetBilgiHesapla()
        {
            var araToplam = _kalemler.Sum(k => k.SatirToplam);
            var kdvToplam = _kalemler.Sum(k => k.KdvTutar);
            var genelToplam = ShowKdvDahil ? (araToplam + kdvToplam) : araToplam;
            var indTutar = 0.0;
            if (_genelIndirimYuzde > 0) indTutar = Math.Min(genelToplam * _genelIndirimYuzde / 100, genelToplam);
            else if (_genelIndirimTutar > 0) indTutar = Math.Min(_genelIndirimTutar, genelToplam);
            var indirimliGenel = genelToplam - indTutar;
            return new TeklifOzetBilgi(
                araToplam,
                kdvToplam,
                genelToplam,
                indTutar > 0 ? indTutar : null,
                indTutar > 0 ? indirimliGenel : null,
                ShowKdvDahil);
        }

        /// <summary>
        /// Checked selects all rows. Unchecked or indeterminate clears them all.
        /// </summary>
        private void ChkKalemSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox chk)
            {
                var all = chk.IsChecked == true;
                foreach (var k in _kalemler) k.IsSelected = all;
            }
        }

        /// <summary>
        /// Clicks on a row's checkbox return at once so the checkbox toggles through its own
        /// binding. A click anywhere else in a row toggles its selection. The event is not marked
        /// handled, so the grid still processes the click.
        /// </summary>
        private void DgKalemler_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            if (d == null) return;
            if (FindVisualParent<CheckBox>(d) != null) return;
            var row = FindVisualParent<DataGridRow>(d);
            if (row?.Item is TeklifKalemRowItem r)
                r.IsSelected = !r.IsSelected;
        }

        /// <summary>
        /// Starts with the element itself, then walks up the visual tree. It returns null when no
        /// ancestor of type T is found.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T found) return found;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private List<TeklifKalemRowItem> GetSelectedKalemler()
        {
            return _kalemler.Where(k => k.IsSelected).ToList();
        }

        /// <summary>
        /// The input box is prefilled with the first selected row's price. The entry is normalised
        /// and parsed with the invariant culture, and zero is accepted. Selections are cleared even
        /// when the dialog is cancelled or the entry is rejected.
        /// </summary>
        private void BtnKalemFiyat_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedKalemler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Fiyat değiştirmek için kalem tablosundan en az 1 satır seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var current = selected[0].BirimFiyat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            var dlg = new InputBoxWindow("Birim fiyat", current) { Owner = this };
            if (dlg.ShowDialog() == true
                && double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(dlg.Result), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fiyat) && fiyat >= 0)
            {
                foreach (var row in selected) row.BirimFiyat = fiyat;
            }
            KalemSecimleriniTemizle();
        }

        private void KalemSecimleriniTemizle()
        {
            foreach (var k in _kalemler) k.IsSelected = false;
            DgKalemler.UnselectAll();
        }

        /// <summary>
        /// Works like the price change, except that the quantity must be strictly positive, so 0 or
        /// a negative value leaves the rows unchanged.
        /// </summary>
        private void BtnKalemMiktar_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedKalemler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Miktar değiştirmek için kalem tablosundan en az 1 satır seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var current = selected[0].Miktar.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            var dlg = new InputBoxWindow("Miktar", current) { Owner = this };
            if (dlg.ShowDialog() == true
                && double.TryParse(UrunDuzenleWindow.SayiMetniniNormallestir(dlg.Result), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var miktar) && miktar > 0)
            {
                foreach (var row in selected) row.Miktar = miktar;
            }
            KalemSecimleriniTemizle();
        }

        private void BtnKalemSil_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedKalemler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Silmek için kalem tablosundan en az 1 satır seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Each removal raises CollectionChanged, so the totals are recomputed per row.
            // Numbering is rebuilt once afterwards.
            foreach (var row in selected) _kalemler.Remove(row);
            GuncelleSiraNo();
            KalemSecimleriniTemizle();
        }

        /// <summary>
        /// The two discount fields are exclusive: setting an amount zeroes the percentage and the
        /// other way round. A cancelled dialog leaves both unchanged.
        /// </summary>
        private void BtnGenelIndirimEkle_Click(object sender, RoutedEventArgs e)
        {
            var win = new IndirimEkleWindow { Owner = this };
            if (win.ShowDialog() != true) return;
            if (win.IndirimTutarMi)
            {
                _genelIndirimTutar = win.Deger;
                _genelIndirimYuzde = 0;
            }
            else
            {
                _genelIndirimYuzde = win.Deger;
                _genelIndirimTutar = 0;
            }
            GuncelleGenelToplam();
        }

        private void BtnGenelIndirimKaldir_Click(object sender, RoutedEventArgs e)
        {
            _genelIndirimTutar = 0;
            _genelIndirimYuzde = 0;
            GuncelleGenelToplam();
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            // The processing guard ignores repeated clicks while a save is running. EndProcessing
            // in finally releases it on every path after StartProcessing, including early returns.
            var kaydetBtn = sender as Button ?? BtnKaydet;
            if (Helpers.ButtonHelper.IsProcessing(kaydetBtn)) return;
            var musteri = (TxtMusteri.Text ?? "").Trim();
            // When the text resolves to a known customer, the stored name becomes that customer's
            // title rather than the typed or display text.
            long? cariId = ResolveCariIdForSave(musteri);
            if (cariId != null && cariId.Value > 0)
            {
                var cari = _allCariler.FirstOrDefault(x => x.Id == cariId.Value);
                if (cari != null)
                    musteri = cari.Unvan;
            }
            if (string.IsNullOrEmpty(musteri))
            {
                MessageBox.Show("Müşteri (cari) adı girin veya seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A snapshot of the lines taken before any await, so the API receives the rows as they
            // were at the moment of the click.
            var kalemlerData = _kalemler.Select(k => (k.ProductId, k.Miktar, k.BirimFiyat, k.IndirimYuzde)).ToList();
            try
            {
                Helpers.ButtonHelper.StartProcessing(kaydetBtn);
                long teklifId;
                if (AppState.IsRemoteClient)
                {
                    // İstemci modu: API üzerinden kaydet
                    if (_quoteId != null)
                    {
                        var (ok, error) = await RemoteApiService.UpdateQuoteAsync(
                            _quoteId.Value,
                            cariId,
                            musteri,
                            _genelIndirimTutar,
                            _genelIndirimYuzde,
                            ShowKdvDahil,
                            kalemlerData);

                        // An API failure shows its error and returns without setting DialogResult,
                        // so the window stays open for another attempt.
                        if (!ok)
                        {
                            MessageBox.Show(
                                "Teklif güncellenemedi: " + (error ?? "Bilinmeyen hata"),
                                "M-Storage",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        teklifId = _quoteId.Value;
                    }
                    else
                    {
                        var (ok, teklifIdNullable, error) = await RemoteApiService.AddQuoteAsync(
                            cariId,
                            musteri,
                            _genelIndirimTutar,
                            _genelIndirimYuzde,
                            ShowKdvDahil,
                            kalemlerData);

                        if (!ok || !teklifIdNullable.HasValue)
                        {
                            MessageBox.Show(
                                "Teklif oluşturulamadı: " + (error ?? "Bilinmeyen hata"),
                                "M-Storage",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        teklifId = teklifIdNullable.Value;
                    }
                }
                else
                {
                    // Normal mod: direkt DB'ye kaydet
                    TeklifInfo? onceki = null;
                    // The previous header and lines are read before the update so they can be
                    // restored on failure and compared in the change log.
                    List<TeklifLineInfo>? oncekiLines = null;
                    if (_quoteId != null)
                    {
                        onceki = TeklifHelper.GetById(_quoteId.Value);
                        oncekiLines = TeklifHelper.GetLines(_quoteId.Value);
                        // The header is updated first, then every stored line is deleted and the
                        // current rows are inserted again. An edit therefore replaces the lines
                        // rather than merging them.
                        TeklifHelper.Update(_quoteId.Value, cariId, musteri, _genelIndirimTutar, _genelIndirimYuzde, ShowKdvDahil);
                        teklifId = _quoteId.Value;
                        // Eski kalemleri sil
                        foreach (var line in TeklifHelper.GetLines(teklifId))
                            TeklifHelper.DeleteLine(line.Id);
                    }
                    else
                    {
                        teklifId = TeklifHelper.Add(cariId, musteri, _genelIndirimTutar, _genelIndirimYuzde, ShowKdvDahil);
                    }
                    // For a new quote the filter is false, so an insert error goes straight to the
                    // outer handler and its message box.
                    try
                    {
                        foreach (var k in _kalemler)
                            TeklifHelper.AddLine(teklifId, k.ProductId, k.Miktar, k.BirimFiyat, k.IndirimYuzde);
                    }
                    catch when (onceki != null && oncekiLines != null)
                    {
                        // A line that cannot be stored puts the old header and lines back before
                        // the error is shown.
                        TeklifHelper.EskiHalineDondur(teklifId, onceki, oncekiLines);
                        // Rethrowing after the restore makes the outer handler show "Kayıt hatası"
                        // and keeps the window open.
                        throw;
                    }

                    // Log kaydı: teklif oluşturuldu / güncellendi (detaylı satır satır)
                    var yeniSatirlarLog = _kalemler.Select(k => (k.ProductId, k.Miktar, k.BirimFiyat, k.IndirimYuzde)).ToList();
                    // If the previous header could not be read, the save is logged as a creation
                    // even when editing.
                    if (onceki != null && oncekiLines != null)
                        TeklifHelper.LogTeklifGuncellendi(teklifId, onceki, oncekiLines, cariId, musteri, _genelIndirimTutar, _genelIndirimYuzde, ShowKdvDahil, yeniSatirlarLog);
                    else
                        TeklifHelper.LogTeklifOlusturuldu(teklifId, cariId, musteri, _genelIndirimTutar, _genelIndirimYuzde, ShowKdvDahil, yeniSatirlarLog);

                    // Teklif kaydedildiğinde hem Word hem PDF üret
                    try
                    {
                        // Invalid file-name characters split the customer name and the pieces are
                        // joined with underscores, so "A/B Ltd" becomes "A_B Ltd". Server time is
                        // added as yyyyMMdd_HHmmss.
                        var safeName = string.Join("_", musteri.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                        var now = Helpers.DateTimeHelper.GetServerTime();
                        var baseName = $"Teklif_{safeName}_{now:yyyyMMdd_HHmmss}";
                        var (wordKlasor, pdfKlasor) = TeklifWordService.GetTeklifKlasorleri();
                        var wordPath = Path.Combine(wordKlasor, baseName + ".docx");
                        var pdfPath = Path.Combine(pdfKlasor, baseName + ".pdf");
                        // Each line's unit price is reduced by its line discount before writing,
                        // for example 100 at 15 percent becomes 85. Products that can no longer be
                        // found are left out of the document.
                        var liste = new List<(ProductInfo product, double miktar)>();
                        foreach (var k in _kalemler)
                        {
                            var p = ProductHelper.GetById(k.ProductId);
                            if (p != null)
                                liste.Add((p with { SatisFiyati = k.BirimFiyat * (1 - k.IndirimYuzde / 100.0) }, k.Miktar));
                        }

                        var teklifOzet = TeklifOzetBilgiHesapla();
                        TeklifWordService.OlusturWord(wordPath, musteri, liste, teklifOzet);
                        TeklifWordService.DocxToPdf(wordPath, pdfPath);
                    }
                    catch (Exception)
                    {
                        // Word/PDF üretimi teklif kaydının başarısını etkilemesin
                    }
                }

                // Reached only after a successful save. Document generation errors have already
                // been swallowed and do not stop this.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kayıt hatası: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Helpers.ButtonHelper.EndProcessing(kaydetBtn);
            }
        }

        /// <summary>Ürün KDV oranı: ürün kartındaki TAX_RATE_ID’ye göre tax_rates.rate.</summary>
        private double GetKdvOraniFromProduct(ProductInfo p)
        {
            // The rate is used only for a positive tax rate id that exists in the loaded map.
            // Negative rates are clamped to 0.
            if (p.VergiOraniId.HasValue && p.VergiOraniId.Value > 0 && _taxRateById.TryGetValue(p.VergiOraniId.Value, out var r))
                return Math.Max(0, r);
            return 0;
        }

        /// <summary>Kayıtlı kalem satırından KDV yüzdesi: toplamlardan değil, ürün TAX_RATE_ID.</summary>
        private double GetKdvOraniFromProductId(long productId)
        {
            // Searches the loaded product list first and falls back to ProductHelper for products
            // not in it. A product found in neither gives 0.
            var p = _allProducts.FirstOrDefault(x => x.Id == productId) ?? ProductHelper.GetById(productId);
            return p != null ? GetKdvOraniFromProduct(p) : 0;
        }
    }
}
