/*
 * Shows one cari (account) in a window with a general-info panel, a sales tab, an offers tab and a
 * debt/receivable tab that holds a movements grid and a payments grid. After the window loads,
 * YukleAsync fetches the cari's transactions and offers once, from the remote service or the local
 * database, and each tab builds a list of display rows from them. The Uygula* methods then filter,
 * search and sort those rows into their grids, and the filter controls run them again. Role flags
 * taken from the cari type decide which panels, columns and ledger rows appear. Adding, editing
 * and deleting ledger records works only on a local database, and each successful change rebuilds
 * the debt/receivable tab.
 */
using ElroVio.Data;
using ElroVio.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ElroVio.Views
{
    public partial class CariDetayWindow : Window
    {
        /// <summary>
        /// Every amount and date on screen is formatted with this culture, so 1234.5 with "N2"
        /// becomes "1.234,50". The free-text search compares against these formatted strings, so
        /// users must type amounts in the same form.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Holds the cari passed to the constructor. It is never replaced, and every query and
        /// ledger write uses its Id.
        /// </summary>
        private readonly CariDisplayInfo _info;
        /// <summary>Son odak ödemeler (sağ) tablosundaydı; Detay butonu bunu öncelikli kullanır.</summary>
        private bool _sonSecilenOdemeTablosu;
        /// <summary>True: cari tipi yalnız müşteri.</summary>
        private readonly bool _isMusteriOnly;
        /// <summary>True: cari tipi yalnız tedarikçi.</summary>
        private readonly bool _isTedarikciOnly;
        /// <summary>Müşteri rolü içerir (tipte "Müşteri").</summary>
        private readonly bool _hasMusteriRolu;
        /// <summary>Tedarikçi rolü içerir (tipte "Tedarik").</summary>
        private readonly bool _hasTedarikciRolu;
        /// <summary>
        /// Fixed once in the constructor from the cari type and stored currency. It is appended as
        /// a suffix to every formatted amount and passed to the payment and debt dialogs.
        /// </summary>
        private readonly string _cariPara;
        /// <summary>
        /// Every transaction loaded for the cari (sales, refunds and any other entity types).
        /// Detail lookups for movement rows search this list, so refund rows can open their basket
        /// as well.
        /// </summary>
        private List<CariIslemDto> _islemler = [];
        /// <summary>
        /// Holds only the SALE entries of _islemler, newest first. The sales tab and the
        /// sale-detail lookup both read this list.
        /// </summary>
        private List<CariIslemDto> _satislar = [];
        /// <summary>
        /// Unfiltered rows of the sales grid. UygulaSatisListesi always starts from this list, so
        /// changing a filter never loses rows.
        /// </summary>
        private List<SatisRow> _satisRowKaynak = [];
        private List<TeklifRow> _teklifRowKaynak = [];
        /// <summary>
        /// Unfiltered rows of the movements grid, mixing sale logs, approved or completed offers
        /// and ledger entries. Its count is the denominator in the footer text.
        /// </summary>
        private List<HareketRow> _hareketKaynak = [];
        /// <summary>
        /// Unfiltered rows of the payments grid. It stays empty in remote mode because ledger
        /// entries are read only from the local database.
        /// </summary>
        private List<BagliTahsilatRow> _odemeKaynak = [];
        /// <summary>
        /// Each offer is paired with its computed summary. Both the offers tab and the movements
        /// tab take net amounts from the summary half.
        /// </summary>
        private List<(TeklifInfo Teklif, TeklifOzetBilgi Ozet)> _teklifler = [];

        /// <summary>Formatlama: cariye kayıtlı para birimi.</summary>
        private string CariPara => _cariPara;

        public CariDetayWindow(CariDisplayInfo info)
        {
            // InitializeComponent must run first because the visibility helpers below write to
            // named controls.
            InitializeComponent();
            _info = info;
            // The four role flags are computed before any visibility method runs, since those
            // methods read them. A mixed type such as "Müşteri / Tedarikçi" sets both has-flags
            // and leaves both only-flags false.
            _hasMusteriRolu = CariTipeGoreMusteriRolVar(_info.CariTipi);
            _hasTedarikciRolu = CariTipeGoreTedarikciRolVar(_info.CariTipi);
            _isMusteriOnly = _hasMusteriRolu && !_hasTedarikciRolu;
            _isTedarikciOnly = _hasTedarikciRolu && !_hasMusteriRolu;
            // The currency depends on both the cari type and the stored currency, so it is
            // resolved once here instead of in each formatter.
            _cariPara = SablonTemplateHelper.CariParaBirimi(_info.CariTipi, _info.ParaBirimi);
            Title = $"Cari detayı — {_info.Unvan}";
            ApplyTedarikciBorcButonlariGorunurluk();
            ApplyMusteriKartlariGorunurluk();
            // Loading waits for Loaded so that all controls exist. The task is discarded because
            // YukleAsync catches its own exceptions and closes the window on failure.
            Loaded += (_, _) => _ = YukleAsync();
        }

        /// <summary>
        /// Shows the manual debt add and pay buttons only for types that contain the supplier role.
        /// It recomputes that role from the cari type, which gives the same result as
        /// _hasTedarikciRolu.
        /// </summary>
        private void ApplyTedarikciBorcButonlariGorunurluk()
        {
            var tedarikci = CariTipeGoreTedarikciRolVar(_info.CariTipi);
            BtnBaBorcEkle.Visibility = tedarikci ? Visibility.Visible : Visibility.Collapsed;
            BtnBaBorcOde.Visibility = tedarikci ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each control is null-checked before use. Customer-role items cover the sales and offers
        /// tabs, the cash-sale and credit cards, and the receive-payment button. Supplier-role
        /// items cover the taken-debt and remaining-debt cards and columns.
        /// </summary>
        private void ApplyMusteriKartlariGorunurluk()
        {
            if (PanelPesinSatis is not null) PanelPesinSatis.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (PanelKalanBorcGenel is not null) PanelKalanBorcGenel.Visibility = _hasTedarikciRolu ? Visibility.Visible : Visibility.Collapsed;
            if (PanelVadeliAlacakGenel is not null) PanelVadeliAlacakGenel.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (PanelAlinanBorcGenelLeft is not null) PanelAlinanBorcGenelLeft.Visibility = _hasTedarikciRolu ? Visibility.Visible : Visibility.Collapsed;
            if (CardAlinanBorcBA is not null) CardAlinanBorcBA.Visibility = _hasTedarikciRolu ? Visibility.Visible : Visibility.Collapsed;
            if (CardKalanBorcBA is not null) CardKalanBorcBA.Visibility = _hasTedarikciRolu ? Visibility.Visible : Visibility.Collapsed;
            if (CardVadeliSatisBA is not null) CardVadeliSatisBA.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (CardNetVadeliBA is not null) CardNetVadeliBA.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (BtnBaOdemeAl is not null) BtnBaOdemeAl.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (TabSatislar is not null) TabSatislar.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (TabTeklifler is not null) TabTeklifler.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            // The received-payment and paid-debt columns of the movements grid stay collapsed for
            // every cari type. The same amounts appear in the payments grid instead.
            if (ColAlinanOdeme is not null) ColAlinanOdeme.Visibility = Visibility.Collapsed;
            if (ColAlinanBorc is not null) ColAlinanBorc.Visibility = _hasTedarikciRolu ? Visibility.Visible : Visibility.Collapsed;
            if (ColOdenenBorc is not null) ColOdenenBorc.Visibility = Visibility.Collapsed;
            // The amount column is hidden only for supplier-only caris. For them the ledger amount
            // shows through the taken-debt column.
            if (ColHareketTutar is not null) ColHareketTutar.Visibility = _isTedarikciOnly ? Visibility.Collapsed : Visibility.Visible;
            if (ColHareketOdeme is not null) ColHareketOdeme.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (ColHareketDurum is not null) ColHareketDurum.Visibility = _hasMusteriRolu ? Visibility.Visible : Visibility.Collapsed;
            if (ColHareketAciklama is not null) ColHareketAciklama.Visibility = _hasTedarikciRolu ? Visibility.Visible : Visibility.Collapsed;
            // The heading text follows the roles. Supplier-only gets the debt heading, mixed types
            // get the combined heading and customer-only gets sales and offers.
            if (TxtHareketlerBaslik is not null)
                TxtHareketlerBaslik.Text = _isTedarikciOnly
                    ? "Borç hareketleri"
                    : (_hasTedarikciRolu ? "Satışlar, teklifler ve borçlar" : "Satışlar ve teklifler");
            // Both callers pass true, so the linked payment column effectively follows the
            // customer role alone.
            RefreshBagliOdemeSutunu(tahsilatBaglamindaOdemeSutunu: true);
        }

        /// <summary>Alt tablo: tahsilat; cari tipi Müşteri veya Müşteri / Tedarikçi.</summary>
        private void RefreshBagliOdemeSutunu(bool tahsilatBaglamindaOdemeSutunu)
        {
            if (ColBagliOdeme is null)
                return;
            // Both conditions must hold, which means a supplier-only cari never sees this column.
            ColBagliOdeme.Visibility = _hasMusteriRolu && tahsilatBaglamindaOdemeSutunu
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns false for null or whitespace. Otherwise it is a case-insensitive substring test,
        /// so any type text containing "Tedarik" counts as having the supplier role.
        /// </summary>
        private static bool CariTipeGoreTedarikciRolVar(string? cariTipi)
        {
            if (string.IsNullOrWhiteSpace(cariTipi))
                return false;
            return cariTipi.Contains("Tedarik", StringComparison.OrdinalIgnoreCase);
        }

        private static bool CariTipeGoreMusteriRolVar(string? cariTipi)
        {
            if (string.IsNullOrWhiteSpace(cariTipi))
                return false;
            // Uses the same substring rule as the supplier check. "Müşteri / Tedarikçi" passes
            // both tests, while an empty type passes neither.
            return cariTipi.Contains("Müşteri", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills the static info first so the header shows even if fetching fails. It then loads
        /// transactions and offers, derives the sales list and builds the three tabs in order. Any
        /// exception shows an error and closes the window.
        /// </summary>
        private async System.Threading.Tasks.Task YukleAsync()
        {
            try
            {
                ApplyGenelBilgiler();

                // In remote mode the data comes through async service calls. In local mode it
                // comes from synchronous database helpers that use a different take limit.
                if (AppState.IsRemoteClient)
                {
                    // ConfigureAwait(true) brings the continuation back to the UI thread, which
                    // matters because the tab builders below write to WPF controls.
                    _islemler = await CariDetayHelper.GetIslemlerForCariRemoteAsync(_info.Id, 250, 3000).ConfigureAwait(true);
                    _teklifler = await CariDetayHelper.GetTekliflerForCariRemoteAsync(_info.Id, _info.CariKodu, _info.Unvan).ConfigureAwait(true);
                }
                else
                {
                    _islemler = CariDetayHelper.GetIslemlerForCariLocal(_info.Id, take: 1500);
                    _teklifler = CariDetayHelper.GetTekliflerForCariLocal(_info.Id, _info.CariKodu, _info.Unvan);
                }

                // Entity types are matched case-insensitively, and the result is ordered newest
                // first. This list serves both the sales grid and the sale-detail lookup.
                _satislar = _islemler.Where(x => string.Equals(x.EntityType, "SALE", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.Sepet.CreatedAt)
                    .ToList();

                // ApplyBorcAlacakTab must run after the offers are loaded, because it uses
                // _teklifler to remove duplicate sale rows and to compute the credit totals.
                ApplySatislarTab();
                ApplyTekliflerTab();
                ApplyBorcAlacakTab();
            }
            catch (Exception ex)
            {
                // On any load failure the window closes, so a half-filled detail view is never
                // left open.
                MessageBox.Show($"Cari detay yüklenirken hata: {ex.Message}", "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Blank or whitespace fields show "—". Values that are present are trimmed, and an empty
        /// title falls back to "Cari".
        /// </summary>
        private void ApplyGenelBilgiler()
        {
            TxtUnvan.Text = string.IsNullOrWhiteSpace(_info.Unvan) ? "Cari" : _info.Unvan.Trim();
            TxtCariKodu.Text = string.IsNullOrWhiteSpace(_info.CariKodu) ? "—" : _info.CariKodu.Trim();
            var tip = string.IsNullOrWhiteSpace(_info.CariTipi) ? "—" : _info.CariTipi.Trim();
            // Only types that contain the supplier role show their currency and symbol next to the
            // type text.
            TxtCariTipi.Text = _hasTedarikciRolu ? $"{tip} · {CariPara} ({SablonTemplateHelper.ParaSembolOf(CariPara)})" : tip;
            TxtCreatedAt.Text = string.IsNullOrWhiteSpace(_info.CreatedAtFormatted) ? "—" : _info.CreatedAtFormatted.Trim();
            TxtGenelUnvan.Text = TxtUnvan.Text;
            TxtEmail.Text = string.IsNullOrWhiteSpace(_info.Email) ? "—" : _info.Email.Trim();
            TxtTelefon.Text = string.IsNullOrWhiteSpace(_info.Telefon) ? "—" : _info.Telefon.Trim();
            TxtKisaAd.Text = string.IsNullOrWhiteSpace(_info.KisaAd) ? "—" : _info.KisaAd.Trim();
            TxtAdres.Text = string.IsNullOrWhiteSpace(_info.Adres) ? "—" : _info.Adres.Trim();
            TxtNotlar.Text = string.IsNullOrWhiteSpace(_info.Notlar) ? "—" : _info.Notlar.Trim();
            // These cards are reset to a dash here and get their real values in
            // ApplyBorcAlacakTab. If loading fails before that step, the dash stays.
            TxtNetAlacak.Text = "—";
            TxtPesinSatis.Text = "—";
            TxtKalanBorcGenel.Text = "—";
        }

        /// <summary>
        /// Turns each sale basket into a display row. The formatted text columns serve display and
        /// search, while TarihSirala, IndirimliTutar and GenelTutar keep the raw values for
        /// sorting.
        /// </summary>
        private void ApplySatislarTab()
        {
            var para = CariPara;
            // A null KdvDahil shows "—" rather than "Dahil" or "Hariç". The payment type is
            // normalized, so "Nakit" appears as "Peşin".
            _satisRowKaynak = _satislar.Select(x => new SatisRow
            {
                LogId = x.Sepet.LogId,
                TarihSirala = x.Sepet.CreatedAt,
                Tarih = x.Sepet.CreatedAt.ToString("dd.MM.yyyy HH:mm", Tr),
                Kullanici = string.IsNullOrWhiteSpace(x.Sepet.Username) ? "—" : x.Sepet.Username.Trim(),
                Odeme = NormalizeOdeme(x.Sepet.OdemeTuru),
                Kalem = x.Sepet.ToplamUrunAdedi.ToString(CultureInfo.InvariantCulture),
                KdvMod = x.Sepet.KdvDahil == true ? "Dahil" : x.Sepet.KdvDahil == false ? "Hariç" : "—",
                AraToplam = $"{x.Sepet.AraToplam.ToString("N2", Tr)} {para}",
                KdvTutari = $"{x.Sepet.KdvTutari.ToString("N2", Tr)} {para}",
                GenelToplam = $"{x.Sepet.GenelToplam.ToString("N2", Tr)} {para}",
                Indirim = $"{x.Sepet.IndirimMiktari.ToString("N2", Tr)} {para}",
                IndirimliToplam = $"{x.Sepet.IndirimliToplam.ToString("N2", Tr)} {para}",
                IndirimliTutar = x.Sepet.IndirimliToplam,
                GenelTutar = x.Sepet.GenelToplam,
                Log = $"#{x.Sepet.LogId}"
            }).ToList();

            // Applies whatever filter, search and sort are currently selected to the freshly built
            // rows.
            UygulaSatisListesi();
        }

        /// <summary>
        /// The placeholder is visible only while the box is empty. The list is filtered again only
        /// after load, because text and selection events can fire while the XAML is still
        /// initializing.
        /// </summary>
        private void TxtSatisArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtSatisAramaPlaceholder is not null)
                TxtSatisAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtSatisArama.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (IsLoaded)
                UygulaSatisListesi();
        }

        private void CmbSatisOdeme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaSatisListesi();
        }

        private void CmbSatisSirala_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaSatisListesi();
        }

        /// <summary>
        /// Works in three steps on the unfiltered rows: payment-type filter, then search, then
        /// sort. The grid gets the result and the footer shows how many of the total remain.
        /// </summary>
        private void UygulaSatisListesi()
        {
            if (DgSatislar is null)
                return;
            IEnumerable<SatisRow> q = _satisRowKaynak;
            // Only the exact items "Peşin" and "Vadeli" filter the list. Any other selection, or
            // none, keeps every payment type.
            var odemeFilter = (CmbSatisOdeme?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            if (odemeFilter == "Peşin")
                q = q.Where(r => r.Odeme == "Peşin");
            else if (odemeFilter == "Vadeli")
                q = q.Where(r => r.Odeme == "Vadeli");

            // The search term is trimmed, and a row matches when any formatted column contains it,
            // ignoring case. For example "#12" matches the rows whose log text starts with #12,
            // such as #12 and #120.
            string ara = TxtSatisArama?.Text?.Trim() ?? "";
            if (ara.Length > 0)
            {
                q = q.Where(r =>
                    r.Tarih.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Kullanici.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Odeme.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.KdvMod.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Kalem.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.AraToplam.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.KdvTutari.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.GenelToplam.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Indirim.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.IndirimliToplam.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Log.Contains(ara, StringComparison.OrdinalIgnoreCase));
            }

            // The sort is chosen by the visible text of the combo item. Text that does not match
            // and a missing selection both fall back to newest first. Sorting by payment type
            // breaks ties by newest date.
            q = CmbSatisSirala?.SelectedItem is ComboBoxItem cbi ? cbi.Content?.ToString() switch
            {
                "Tarih (eski → yeni)" => q.OrderBy(r => r.TarihSirala),
                "İndirimli tutar (yüksek → düşük)" => q.OrderByDescending(r => r.IndirimliTutar),
                "İndirimli tutar (düşük → yüksek)" => q.OrderBy(r => r.IndirimliTutar),
                "Genel tutar (yüksek → düşük)" => q.OrderByDescending(r => r.GenelTutar),
                "Genel tutar (düşük → yüksek)" => q.OrderBy(r => r.GenelTutar),
                "Ödeme türü" => q.OrderBy(r => r.Odeme).ThenByDescending(r => r.TarihSirala),
                _ => q.OrderByDescending(r => r.TarihSirala)
            } : q.OrderByDescending(r => r.TarihSirala);

            var list = q.ToList();
            DgSatislar.ItemsSource = list;

            // The footer compares against the unfiltered count. With 10 sales and 3 shown it reads
            // "(3 / 10 kayıt)", and with no sales at all it shows the not-found message.
            var toplam = _satisRowKaynak.Count;
            if (TxtSatisAlt is not null)
            {
                if (toplam == 0)
                    TxtSatisAlt.Text = "Bu cariye ait satış bulunamadı.";
                else if (list.Count == toplam)
                    TxtSatisAlt.Text = $"Bu cariye yapılan satışlar. ({toplam} kayıt)";
                else
                    TxtSatisAlt.Text = $"Bu cariye yapılan satışlar. ({list.Count} / {toplam} kayıt)";
            }
        }

        /// <summary>
        /// Builds offer rows the same way as sales. The dates come from strings and go through
        /// ParseTarih and FormatTarih, so a value that cannot be parsed sorts as oldest and is
        /// shown as stored.
        /// </summary>
        private void ApplyTekliflerTab()
        {
            var para = CariPara;

            _teklifRowKaynak = _teklifler.Select(x =>
            {
                // The net amount is the discounted total when one exists and the grand total
                // otherwise. For example, with a null IndirimliToplam and a GenelToplam of 500,
                // net is 500. A missing discount amount is shown as 0,00.
                var net = x.Ozet.IndirimliToplam ?? x.Ozet.GenelToplam;
                return new TeklifRow
                {
                    TeklifId = x.Teklif.Id,
                    TarihSirala = ParseTarih(x.Teklif.CreatedAt),
                    Tarih = FormatTarih(x.Teklif.CreatedAt),
                    TeklifNo = $"#{x.Teklif.Id}",
                    Musteri = string.IsNullOrWhiteSpace(x.Teklif.MusteriDisplay) ? "—" : x.Teklif.MusteriDisplay!.Trim(),
                    Durum = string.IsNullOrWhiteSpace(x.Teklif.Durum) ? "—" : x.Teklif.Durum!.Trim(),
                    KdvMod = x.Teklif.KdvDahil ? "Dahil" : "Hariç",
                    AraToplam = $"{x.Ozet.AraToplam.ToString("N2", Tr)} {para}",
                    Kdv = $"{x.Ozet.KdvToplam.ToString("N2", Tr)} {para}",
                    Genel = $"{x.Ozet.GenelToplam.ToString("N2", Tr)} {para}",
                    Indirim = $"{(x.Ozet.IndirimMiktari ?? 0).ToString("N2", Tr)} {para}",
                    Net = $"{net.ToString("N2", Tr)} {para}",
                    NetTutar = net
                };
            }).ToList();

            UygulaTeklifListesi();
        }

        private void TxtTeklifArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtTeklifAramaPlaceholder is not null)
                TxtTeklifAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtTeklifArama.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (IsLoaded)
                UygulaTeklifListesi();
        }

        private void CmbTeklifDurum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaTeklifListesi();
        }

        private void CmbTeklifSirala_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaTeklifListesi();
        }

        private void UygulaTeklifListesi()
        {
            if (DgTeklifler is null)
                return;
            IEnumerable<TeklifRow> q = _teklifRowKaynak;
            var durumFilter = (CmbTeklifDurum?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // Only these four status texts filter, and they must match exactly with an ordinal
            // comparison. Any other combo entry keeps every offer.
            if (durumFilter is "Taslak" or "Onaylandı" or "Reddedildi" or "Tamamlandı")
                q = q.Where(r => string.Equals(r.Durum, durumFilter, StringComparison.Ordinal));

            string ara = TxtTeklifArama?.Text?.Trim() ?? "";
            if (ara.Length > 0)
            {
                q = q.Where(r =>
                    r.TeklifNo.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Tarih.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Musteri.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Durum.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.KdvMod.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.AraToplam.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Kdv.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Genel.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Indirim.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Net.Contains(ara, StringComparison.OrdinalIgnoreCase));
            }

            // Offer-number sorting uses the numeric TeklifId, not the "#id" text, so #9 comes
            // before #10 in ascending order.
            q = CmbTeklifSirala?.SelectedItem is ComboBoxItem cbi ? cbi.Content?.ToString() switch
            {
                "Tarih (eski → yeni)" => q.OrderBy(r => r.TarihSirala),
                "Teklif no (yüksek → düşük)" => q.OrderByDescending(r => r.TeklifId),
                "Teklif no (düşük → yüksek)" => q.OrderBy(r => r.TeklifId),
                "Net tutar (yüksek → düşük)" => q.OrderByDescending(r => r.NetTutar),
                "Net tutar (düşük → yüksek)" => q.OrderBy(r => r.NetTutar),
                "Durum" => q.OrderBy(r => r.Durum).ThenByDescending(r => r.TarihSirala),
                _ => q.OrderByDescending(r => r.TarihSirala)
            } : q.OrderByDescending(r => r.TarihSirala);

            var list = q.ToList();
            DgTeklifler.ItemsSource = list;

            // Uses the same footer rule as the sales tab: filtered count over total, or a
            // not-found text when there are no offers.
            var toplam = _teklifRowKaynak.Count;
            if (TxtTeklifAlt is not null)
            {
                if (toplam == 0)
                    TxtTeklifAlt.Text = "Bu cariye ait teklif bulunamadı.";
                else if (list.Count == toplam)
                    TxtTeklifAlt.Text = $"Bu cariye verilen teklifler. ({toplam} kayıt)";
                else
                    TxtTeklifAlt.Text = $"Bu cariye verilen teklifler. ({list.Count} / {toplam} kayıt)";
            }
        }

        private void BtnSatisDetay_Click(object sender, RoutedEventArgs e) => AcSeciliSatisDetayi();

        /// <summary>
        /// Used by both the detail button and a double click. It looks up the basket by log id in
        /// _satislar and silently does nothing if the row no longer matches a basket.
        /// </summary>
        private void AcSeciliSatisDetayi()
        {
            if (DgSatislar.SelectedItem is not SatisRow row)
            {
                MessageBox.Show("Detay için satışlar tablosundan bir kayıt seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sepet = _satislar.FirstOrDefault(x => x.Sepet.LogId == row.LogId)?.Sepet;
            if (sepet is null) return;

            var wnd = new SatisSepetDetayWindow(sepet) { Owner = this };
            wnd.ShowDialog();
        }

        /// <summary>
        /// Sums the second element of each item that CariAlacakHesap.SatisKalemleri returns for the
        /// cari's offers and SALE baskets. The result becomes the credit-sales total on the cards.
        /// </summary>
        private double OnayliVeTamamlananTeklifToplami()
        {
            var sepetler = _islemler
                .Where(x => string.Equals(x.EntityType, "SALE", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Sepet);

            return CariAlacakHesap.SatisKalemleri(_teklifler, sepetler).Sum(k => k.Item2);
        }

        /// <summary>
        /// Rebuilds everything on the debt/receivable tab: the summary cards, the movement rows
        /// from sales, offers and ledger entries, and the payments grid. The edit, delete, add and
        /// pay actions call it again after a successful write.
        /// </summary>
        private void ApplyBorcAlacakTab()
        {
            var para = CariPara;
            var pesinTotal = 0d;

            // Ledger entries exist only in the local database. In remote mode the list is empty,
            // so no ledger rows appear in movements.
            var ekstreList = AppState.IsRemoteClient
                ? new List<CariEkstreHelper.EkstreRow>()
                : CariEkstreHelper.ListAllForCari(_info.Id);

            // The cash-sale total counts only SALE entries whose normalized payment type contains
            // "Peşin", using the discounted total. Refunds are not subtracted here.
            foreach (var x in _islemler)
            {
                var tip = (x.EntityType ?? "").Trim();
                if (!string.Equals(tip, "SALE", StringComparison.OrdinalIgnoreCase))
                    continue;

                var odeme = NormalizeOdeme(x.Sepet.OdemeTuru);
                if (!odeme.Contains("Peşin", StringComparison.OrdinalIgnoreCase))
                    continue;

                pesinTotal += x.Sepet.IndirimliToplam;
            }

            // Collections are subtracted only for caris with the customer role on a local
            // database. Otherwise the subtraction is 0 and the net equals the gross total.
            var vadeliTeklifTutar = OnayliVeTamamlananTeklifToplami();
            var tahsilatlar = _hasMusteriRolu && !AppState.IsRemoteClient
                ? CariEkstreHelper.GetTahsilatTotal(_info.Id)
                : 0d;
            // The net is rounded to cents and floored at zero. With 1000 in credit sales and
            // 250.456 collected it shows 749.54, and with 1200 in sales and 1500 collected it
            // shows 0,00 rather than a negative amount.
            var netVadeli = Math.Max(0d, Math.Round(vadeliTeklifTutar - tahsilatlar, 2));

            TxtVadeliSatis.Text = $"{vadeliTeklifTutar.ToString("N2", Tr)} {para}";
            TxtNetVadeli.Text = $"{netVadeli.ToString("N2", Tr)} {para}";
            // The net-receivable card shows the gross credit total, not netVadeli. Only
            // TxtNetVadeli reflects collections.
            TxtNetAlacak.Text = $"{vadeliTeklifTutar.ToString("N2", Tr)} {para}";
            if (_hasMusteriRolu)
                TxtPesinSatis.Text = $"{pesinTotal.ToString("N2", Tr)} {para}";

            double alinanBorc, odenenBorc, kalanBorc;
            // Debt totals come from the local ledger and only for the supplier role. Every other
            // case shows dashes on all four debt texts.
            if (_hasTedarikciRolu && !AppState.IsRemoteClient)
            {
                (alinanBorc, odenenBorc, kalanBorc) = CariEkstreHelper.GetBorcTotals(_info.Id);
                TxtKalanBorcGenel.Text = $"{kalanBorc.ToString("N2", Tr)} {para}";
                TxtAlinanBorcGenel.Text = $"{alinanBorc.ToString("N2", Tr)} {para}";
                TxtAlinanBorcBA.Text = $"{alinanBorc.ToString("N2", Tr)} {para}";
                TxtKalanBorcBA.Text = $"{kalanBorc.ToString("N2", Tr)} {para}";
            }
            else
            {
                TxtKalanBorcGenel.Text = "—";
                TxtAlinanBorcGenel.Text = "—";
                TxtAlinanBorcBA.Text = "—";
                TxtKalanBorcBA.Text = "—";
            }

            var hareketler = new List<HareketRow>();
            // Records the sale log ids that offers point to, so that the sale loop below can skip
            // those sales and list them once as offer rows.
            var bagliTeklifSaleIds = new HashSet<long>();
            if (_hasMusteriRolu)
            {
                foreach (var t in _teklifler)
                {
                    // Only positive SaleLogId values are added. A null or zero link does not hide
                    // any sale.
                    if (t.Teklif.SaleLogId is { } sid && sid > 0)
                        bagliTeklifSaleIds.Add(sid);
                }
            }

            foreach (var x in _islemler)
            {
                var tipRaw = (x.EntityType ?? "").Trim().ToUpperInvariant();
                if (_hasMusteriRolu && tipRaw == "SALE" && bagliTeklifSaleIds.Contains(x.Sepet.LogId))
                    continue; // Teklifle aynı is_logs satırı: tek satır teklif (çift sayım önlenir)

                // REFUND becomes "İade", and every other entity type in _islemler, not only SALE,
                // is labelled "Satış".
                var islem = tipRaw == "REFUND" ? "İade" : "Satış";
                var odeme = NormalizeOdeme(x.Sepet.OdemeTuru);
                var tutarSayi = x.Sepet.IndirimliToplam;
                // Refunds go in negative for amount sorting and are displayed with a leading
                // minus. For example, a refund of 150 has TutarSayi -150 and shows "-150,00".
                var sayiForSum = tipRaw == "REFUND" ? -tutarSayi : tutarSayi;
                var tutar = $"{(tipRaw == "REFUND" ? "-" : "")}{x.Sepet.IndirimliToplam.ToString("N2", Tr)} {para}";
                hareketler.Add(new HareketRow
                {
                    Source = HareketSource.SatisLog,
                    LogId = x.Sepet.LogId,
                    SortDt = x.Sepet.CreatedAt,
                    EntityEt = tipRaw,
                    Tarih = x.Sepet.CreatedAt.ToString("dd.MM.yyyy HH:mm", Tr),
                    Islem = islem,
                    Durum = "—",
                    Odeme = odeme,
                    AlinanOdeme = "—",
                    AlinanBorc = "—",
                    OdenenBorc = "—",
                    Tutar = tutar,
                    TutarSayi = sayiForSum,
                    Log = $"#{x.Sepet.LogId}",
                    Aciklama = $"{islem} • {x.Sepet.MusteriAdi}"
                });
            }

            if (_hasMusteriRolu)
            {
                // Only offers with the status "Onaylandı" or "Tamamlandı" (exact ordinal match)
                // become movement rows. Drafts and rejected offers are left out.
                foreach (var x in _teklifler)
                {
                    var durum = (x.Teklif.Durum ?? "").Trim();
                    if (!string.Equals(durum, "Onaylandı", StringComparison.Ordinal) && !string.Equals(durum, "Tamamlandı", StringComparison.Ordinal))
                        continue;

                    var net = x.Ozet.IndirimliToplam ?? x.Ozet.GenelToplam;
                    // The stored completion payment code maps 0 to "Peşin" and 1 to "Vadeli". Any
                    // other value shows "—" and is therefore excluded by the Peşin and Vadeli
                    // movement filters.
                    var tamOdeme = x.Teklif.TamamlanmaOdemeTuru switch
                    {
                        0 => "Peşin",
                        1 => "Vadeli",
                        _ => "—"
                    };
                    hareketler.Add(new HareketRow
                    {
                        Source = HareketSource.Teklif,
                        TeklifId = x.Teklif.Id,
                        Tarih = FormatTarih(x.Teklif.CreatedAt),
                        SortDt = ParseTarih(x.Teklif.CreatedAt),
                        Islem = "Teklif",
                        Durum = durum,
                        Odeme = tamOdeme,
                        AlinanOdeme = "—",
                        AlinanBorc = "—",
                        OdenenBorc = "—",
                        Tutar = $"{net.ToString("N2", Tr)} {para}",
                        TutarSayi = net,
                        Log = $"#{x.Teklif.Id}",
                        Aciklama = string.IsNullOrWhiteSpace(x.Teklif.MusteriDisplay)
                                ? "Teklif"
                                : x.Teklif.MusteriDisplay.Trim()
                    });
                }
            }

            // Turns ledger entries into movement rows. The dates use TryParseSqliteDt, and a date
            // that cannot be parsed shows the raw text and sorts as DateTime.MinValue.
            foreach (var e in ekstreList)
            {
                var tDt = TryParseSqliteDt(e.CreatedAt);
                var tarihStr = tDt.HasValue ? tDt.Value.ToString("dd.MM.yyyy HH:mm", Tr) : (string.IsNullOrWhiteSpace(e.CreatedAt) ? "—" : e.CreatedAt);
                var tipRaw = (e.HareketTipi ?? "").Trim().ToUpperInvariant();
                // TAHSILAT entries are always left out of movements, and BORC_AZALT entries are
                // left out when the cari has the supplier role. Both appear in the payments grid
                // instead, so they are not listed twice.
                if (!(string.Equals(tipRaw, "TAHSILAT", StringComparison.OrdinalIgnoreCase)
                    || (_hasTedarikciRolu && string.Equals(tipRaw, "BORC_AZALT", StringComparison.OrdinalIgnoreCase))))
                {
                    // LogId takes the referenced sale log id, or 0 when there is none. The "#E"
                    // prefix in Log keeps ledger ids apart from sale log numbers in the search.
                    var row = new HareketRow
                    {
                        Source = HareketSource.Ekstre,
                        EkstreId = e.Id,
                        RefSaleLogId = e.RefSaleLogId,
                        EntityEt = "EKSTRE",
                        Tarih = tarihStr,
                        SortDt = tDt ?? DateTime.MinValue,
                        LogId = e.RefSaleLogId.GetValueOrDefault(),
                        Log = $"#E{e.Id}",
                        Aciklama = string.IsNullOrWhiteSpace(e.Aciklama) ? "—" : e.Aciklama.Trim(),
                        Odeme = string.IsNullOrWhiteSpace(e.OdemeTipi) ? "—" : e.OdemeTipi.Trim(),
                        Durum = "—",
                        AlinanOdeme = "—",
                        AlinanBorc = "—",
                        OdenenBorc = "—",
                        Tutar = $"{e.Miktar.ToString("N2", Tr)} {para}",
                        TutarSayi = e.Miktar
                    };
                    // Islem and the matching amount column are set after construction, which is
                    // why these HareketRow properties have setters. Unknown types get a display
                    // name from CariEkstreHelper.TipDisplay.
                    if (tipRaw == "TAHSILAT")
                    {
                        row.Islem = "Tahsilat";
                        row.AlinanOdeme = row.Tutar;
                    }
                    else if (tipRaw == "BORC_ARTIR")
                    {
                        row.Islem = "Borç ekle";
                        row.AlinanBorc = row.Tutar;
                    }
                    else if (tipRaw == "BORC_AZALT")
                    {
                        row.Islem = "Borç öde";
                        row.OdenenBorc = row.Tutar;
                    }
                    else
                    {
                        row.Islem = CariEkstreHelper.TipDisplay(tipRaw);
                    }
                    hareketler.Add(row);
                }
            }

            // The source list is replaced as a whole, then filtered into the grid, and then the
            // payments grid is reloaded from the ledger.
            _hareketKaynak = hareketler;
            UygulaHareketListesi();
            YukleOdemeler();
        }

        private void TxtHareketArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtHareketAramaPlaceholder is not null)
                TxtHareketAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtHareketArama.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (IsLoaded)
                UygulaHareketListesi();
        }

        private void CmbHareketFiltre_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaHareketListesi();
        }

        private void CmbHareketSirala_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaHareketListesi();
        }

        /// <summary>
        /// The movements grid uses the same three-step pipeline of filter, search and sort. The
        /// footer wording depends on the customer role.
        /// </summary>
        private void UygulaHareketListesi()
        {
            if (DgHareketler is null)
                return;
            IEnumerable<HareketRow> q = _hareketKaynak;
            var hareketFiltre = (CmbHareketFiltre?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // "Onaylandı" and "Tamamlandı" test Durum, which only offer rows carry. "Peşin" and
            // "Vadeli" test the normalized or mapped payment text. Any other value keeps all rows.
            q = hareketFiltre switch
            {
                "Satış" => q.Where(r => r.Islem == "Satış"),
                "Teklif" => q.Where(r => r.Islem == "Teklif"),
                "Onaylandı" => q.Where(r => r.Durum == "Onaylandı"),
                "Tamamlandı" => q.Where(r => r.Durum == "Tamamlandı"),
                "Peşin" => q.Where(r => r.Odeme == "Peşin"),
                "Vadeli" => q.Where(r => r.Odeme == "Vadeli"),
                _ => q
            };
            string ara = TxtHareketArama?.Text?.Trim() ?? "";
            if (ara.Length > 0)
            {
                q = q.Where(r =>
                    r.Tarih.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Islem.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Durum.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Odeme.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Tutar.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Log.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Aciklama.Contains(ara, StringComparison.OrdinalIgnoreCase));
            }
            // Amount sorting uses the signed TutarSayi, so refunds sort below every positive
            // amount.
            q = CmbHareketSirala?.SelectedItem is ComboBoxItem cbi ? cbi.Content?.ToString() switch
            {
                "Tarih (eski → yeni)" => q.OrderBy(r => r.SortDt),
                "Tutar (yüksek → düşük)" => q.OrderByDescending(r => r.TutarSayi),
                "Tutar (düşük → yüksek)" => q.OrderBy(r => r.TutarSayi),
                "İşlem" => q.OrderBy(r => r.Islem).ThenByDescending(r => r.SortDt),
                _ => q.OrderByDescending(r => r.SortDt)
            } : q.OrderByDescending(r => r.SortDt);
            var list = q.ToList();
            DgHareketler.ItemsSource = list;

            var toplam = _hareketKaynak.Count;
            if (TxtBorcAlacakAlt is null)
                return;
            // Customer-role caris see "Kayıtlar" counts, and supplier-only caris see "Hareketler"
            // with "kayıt". An empty source shows "Hareket yok." regardless of role.
            if (toplam == 0)
                TxtBorcAlacakAlt.Text = "Hareket yok.";
            else if (_hasMusteriRolu && list.Count == toplam)
                TxtBorcAlacakAlt.Text = $"Kayıtlar ({toplam})";
            else if (_hasMusteriRolu)
                TxtBorcAlacakAlt.Text = $"Kayıtlar ({list.Count} / {toplam})";
            else if (list.Count == toplam)
                TxtBorcAlacakAlt.Text = $"Hareketler ({toplam} kayıt).";
            else
                TxtBorcAlacakAlt.Text = $"Hareketler ({list.Count} / {toplam} kayıt).";
        }

        private void TxtOdemeArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtOdemeAramaPlaceholder is not null)
                TxtOdemeAramaPlaceholder.Visibility = string.IsNullOrEmpty(TxtOdemeArama.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (IsLoaded)
                UygulaOdemeListesi();
        }

        private void CmbOdemeSirala_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                UygulaOdemeListesi();
        }

        /// <summary>
        /// Filters the payments grid by search text over its formatted columns and then sorts it.
        /// There is no category filter for this grid.
        /// </summary>
        private void UygulaOdemeListesi()
        {
            if (DgBagliTahsilatlar is null)
                return;
            IEnumerable<BagliTahsilatRow> q = _odemeKaynak;
            string ara = TxtOdemeArama?.Text?.Trim() ?? "";
            if (ara.Length > 0)
            {
                q = q.Where(r =>
                    r.Tarih.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Miktar.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Odeme.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                    r.Aciklama.Contains(ara, StringComparison.OrdinalIgnoreCase));
            }

            // Tarih sorting uses TarihSirala, so entries with dates that cannot be parsed, which
            // hold DateTime.MinValue, come first in ascending order and last by default.
            q = CmbOdemeSirala?.SelectedItem is ComboBoxItem cbi ? cbi.Content?.ToString() switch
            {
                "Tarih (eski → yeni)" => q.OrderBy(r => r.TarihSirala),
                "Tutar (yüksek → düşük)" => q.OrderByDescending(r => r.MiktarSayi),
                "Tutar (düşük → yüksek)" => q.OrderBy(r => r.MiktarSayi),
                _ => q.OrderByDescending(r => r.TarihSirala)
            } : q.OrderByDescending(r => r.TarihSirala);

            DgBagliTahsilatlar.ItemsSource = q.ToList();
        }

        /// <summary>
        /// Remembers that the payments grid was the last one the user picked. The Detay, Düzenle
        /// and Sil buttons use this flag to decide which grid's selection wins.
        /// </summary>
        private void DgBagliTahsilatlar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgBagliTahsilatlar.SelectedItem is not null)
                _sonSecilenOdemeTablosu = true;
        }

        private void DgBagliTahsilatlar_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AcSeciliOdemeDetayi();

        private void AcSeciliOdemeDetayi()
        {
            // Rows with a non-positive ledger id are treated as if nothing were selected.
            if (DgBagliTahsilatlar.SelectedItem is not BagliTahsilatRow row || row.EkstreId <= 0)
            {
                MessageBox.Show("Detay için ödemeler tablosundan bir kayıt seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var etiket = $"{row.Tarih} • {row.Miktar} • {row.Odeme}";
            var dlg = new CariEkstreHareketDetayWindow(_info.Id, row.EkstreId, etiket) { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Sets the payments heading by role and then loads ledger payments. In remote mode the
        /// grid is cleared and left empty.
        /// </summary>
        private void YukleOdemeler()
        {
            if (TxtBagliTahsilatlarBaslik is not null)
                TxtBagliTahsilatlarBaslik.Text = _isTedarikciOnly
                    ? "Ödenen borçlar"
                    : (_hasTedarikciRolu ? "Alınan ödemeler ve ödenen borçlar" : "Alınan ödemeler");
            RefreshBagliOdemeSutunu(tahsilatBaglamindaOdemeSutunu: true);

            if (AppState.IsRemoteClient)
            {
                _odemeKaynak = [];
                UygulaOdemeListesi();
                return;
            }

            var para = CariPara;
            var ekstreHareketleri = CariEkstreHelper.ListAllForCari(_info.Id);
            // Customer-role caris get TAHSILAT entries and supplier-role caris get BORC_AZALT
            // entries. A mixed type gets both, and the type names are compared case-insensitively.
            _odemeKaynak = ekstreHareketleri
                .Where(x =>
                    (_hasMusteriRolu && string.Equals(x.HareketTipi, "TAHSILAT", StringComparison.OrdinalIgnoreCase)) ||
                    (_hasTedarikciRolu && string.Equals(x.HareketTipi, "BORC_AZALT", StringComparison.OrdinalIgnoreCase)))
                .Select(x => OdemeSatiri(x, para))
                .ToList();
            UygulaOdemeListesi();
        }

        /// <summary>
        /// Builds one payments row. Debt payments show the fixed text "Borç ödemesi" instead of
        /// their stored payment type, and a date that cannot be parsed is shown raw and sorts as
        /// DateTime.MinValue.
        /// </summary>
        private BagliTahsilatRow OdemeSatiri(CariEkstreHelper.EkstreRow x, string para)
        {
            var created = TryParseSqliteDt(x.CreatedAt);
            return new BagliTahsilatRow
            {
                EkstreId = x.Id,
                TarihSirala = created ?? DateTime.MinValue,
                Tarih = created.HasValue ? created.Value.ToString("dd.MM.yyyy HH:mm", Tr) : x.CreatedAt,
                Miktar = $"{x.Miktar.ToString("N2", Tr)} {para}",
                MiktarSayi = x.Miktar,
                Odeme = string.Equals(x.HareketTipi, "BORC_AZALT", StringComparison.OrdinalIgnoreCase)
                    ? "Borç ödemesi"
                    : (string.IsNullOrWhiteSpace(x.OdemeTipi) ? "—" : x.OdemeTipi.Trim()),
                Aciklama = string.IsNullOrWhiteSpace(x.Aciklama) ? "—" : x.Aciklama.Trim()
            };
        }

        /// <summary>
        /// Parses with the current culture's rules. It returns null for blank or unparseable input,
        /// and callers turn that into raw text and DateTime.MinValue.
        /// </summary>
        private static DateTime? TryParseSqliteDt(string? sqliteDt)
        {
            if (string.IsNullOrWhiteSpace(sqliteDt)) return null;
            return DateTime.TryParse(sqliteDt, out var d) ? d : null;
        }

        private void DgSatislar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => AcSeciliSatisDetayi();

        private void BtnTeklifDetay_Click(object sender, RoutedEventArgs e) => AcSeciliTeklifDetayi();

        /// <summary>
        /// Opens the offer detail by the numeric TeklifId of the selected row. Without a selection
        /// it shows an informational message.
        /// </summary>
        private void AcSeciliTeklifDetayi()
        {
            if (DgTeklifler.SelectedItem is not TeklifRow row)
            {
                MessageBox.Show("Detay için teklifler tablosundan bir teklif seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var wnd = new TeklifDetayWindow(row.TeklifId) { Owner = this };
            wnd.ShowDialog();
        }

        private void DgTeklifler_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => AcSeciliTeklifDetayi();

        /// <summary>
        /// Ledger writes are allowed only on a local database. In remote mode this shows a message
        /// naming the action and returns false, so every caller stops.
        /// </summary>
        private bool EnsureLocalEkstre(string islemAdi)
        {
            if (!AppState.IsRemoteClient)
                return true;
            MessageBox.Show(
                $"«{islemAdi}» yalnızca yerel (sunucu) veritabanında kullanılabilir. Uzaktan bağlantıda bu kayıtlar oluşturulmaz.",
                "M-Storage",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// A selected payment row wins when the payments grid was picked last or when no movement
        /// row is selected. Otherwise a selected movement row is used. For example, if the user
        /// clicks a payment and then a movement, the movement detail opens.
        /// </summary>
        private void BtnBaDetay_Click(object sender, RoutedEventArgs e)
        {
            var sagOdemeSecili = DgBagliTahsilatlar.SelectedItem is BagliTahsilatRow;
            var soldaHareketSecili = DgHareketler.SelectedItem is HareketRow;
            if (sagOdemeSecili && (_sonSecilenOdemeTablosu || !soldaHareketSecili))
            {
                AcSeciliOdemeDetayi();
                return;
            }

            if (soldaHareketSecili)
                AcBaHareketDetay();
            else
                MessageBox.Show("Detay için soldaki veya sağdaki tablodan bir kayıt seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DgHareketler_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => AcBaHareketDetay();

        /// <summary>
        /// Chooses the detail window by the row's source: offer rows open the offer, sale-log rows
        /// open the basket and ledger rows open the ledger-entry detail. Any other row shows its
        /// summary label in a message box.
        /// </summary>
        private void AcBaHareketDetay()
        {
            if (DgHareketler.SelectedItem is not HareketRow row)
            {
                MessageBox.Show("Önce tablodan bir hareket satırı seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var etiket = $"{row.Tarih} • {row.Islem} • {row.Tutar} • {row.Odeme}";
            if (row.Source == HareketSource.Teklif && row.TeklifId is > 0)
            {
                var wndT = new TeklifDetayWindow(row.TeklifId.Value) { Owner = this };
                wndT.ShowDialog();
                return;
            }
            if (row.Source == HareketSource.SatisLog)
            {
                // Looks up the basket in _islemler rather than _satislar, so refund rows open
                // their basket too. A missing basket does nothing.
                var sepet = _islemler.FirstOrDefault(x => x.Sepet.LogId == row.LogId)?.Sepet;
                if (sepet is not null)
                {
                    var wnd = new SatisSepetDetayWindow(sepet) { Owner = this };
                    wnd.ShowDialog();
                }
                return;
            }
            // Ledger rows need a positive id. Without one the code falls through to the plain
            // message box.
            if (row.Source == HareketSource.Ekstre && row.EkstreId is long ekId && ekId > 0)
            {
                var dlg = new CariEkstreHareketDetayWindow(_info.Id, ekId, etiket) { Owner = this };
                dlg.ShowDialog();
                return;
            }
            MessageBox.Show(etiket, "Hareket detayı", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Applies the same priority as the Detay button to find one editable ledger id. A payment
        /// row with a non-positive id falls through to the movement grid, and there only rows from
        /// the ledger qualify.
        /// </summary>
        private bool TryGetSeciliEkstreId(out long ekstreId)
        {
            ekstreId = 0;
            var sagOdemeSecili = DgBagliTahsilatlar.SelectedItem is BagliTahsilatRow;
            var soldaHareketSecili = DgHareketler.SelectedItem is HareketRow;

            // The pattern match repeats the selection check so that the typed row can be read
            // here.
            if (sagOdemeSecili && (_sonSecilenOdemeTablosu || !soldaHareketSecili)
                && DgBagliTahsilatlar.SelectedItem is BagliTahsilatRow brOdeme
                && brOdeme.EkstreId > 0)
            {
                ekstreId = brOdeme.EkstreId;
                return true;
            }

            if (DgHareketler.SelectedItem is HareketRow h && h.Source == HareketSource.Ekstre && h.EkstreId is long hid && hid > 0)
            {
                ekstreId = hid;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Edits only TAHSILAT, BORC_ARTIR or BORC_AZALT entries, each through its own dialog
        /// filled with the stored values. Cancelling returns quietly, while a successful update
        /// confirms and rebuilds the tab.
        /// </summary>
        private void BtnBaDuzenle_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLocalEkstre("Düzenle"))
                return;
            if (!TryGetSeciliEkstreId(out var ekId))
            {
                MessageBox.Show(
                    "Düzenlemek için soldaki hareketler veya sağdaki ödemeler tablosundan bir tahsilat / borç kaydı seçin.\n(Satış veya teklif satırları buradan düzenlenmez.)",
                    "M-Storage",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The record is read again from the database by cari and ledger id, because the grid
            // row carries only formatted text.
            var rec = CariEkstreHelper.GetById(_info.Id, ekId);
            if (rec is null)
            {
                MessageBox.Show("Kayıt bulunamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (string.Equals(rec.HareketTipi, "TAHSILAT", StringComparison.OrdinalIgnoreCase))
                {
                    var dlg = new CariOdemeAlWindow(
                        "Seçili tahsilat kaydını düzenliyorsunuz.",
                        null,
                        CariPara,
                        duzenle: true,
                        baslangicMiktar: rec.Miktar,
                        baslangicOdemeTipi: rec.OdemeTipi,
                        baslangicAciklama: rec.Aciklama)
                    {
                        Owner = this
                    };
                    if (dlg.ShowDialog() != true)
                        return;
                    // Collection edits save the amount, payment type and note. The two debt
                    // branches pass null for the payment type.
                    CariEkstreHelper.Update(_info.Id, ekId, dlg.MiktarSonuc, dlg.OdemeTipiSonuc, dlg.AciklamaSonuc);
                }
                else if (string.Equals(rec.HareketTipi, "BORC_ARTIR", StringComparison.OrdinalIgnoreCase))
                {
                    var dlg = new CariManuelBorcWindow(
                        CariManuelBorcWindow.BorcMod.BorcArtir,
                        null,
                        CariPara,
                        duzenle: true,
                        baslangicMiktar: rec.Miktar,
                        baslangicAciklama: rec.Aciklama)
                    {
                        Owner = this
                    };
                    if (dlg.ShowDialog() != true)
                        return;
                    CariEkstreHelper.Update(_info.Id, ekId, dlg.MiktarSonuc, null, dlg.AciklamaSonuc);
                }
                else if (string.Equals(rec.HareketTipi, "BORC_AZALT", StringComparison.OrdinalIgnoreCase))
                {
                    // The allowed maximum adds back the amount being edited, since that amount is
                    // already counted in the remaining debt. With 300 remaining and an entry of
                    // 200, the dialog allows up to 500.
                    var (_, _, kalanMevcut) = CariEkstreHelper.GetBorcTotals(_info.Id);
                    var storedMax = Math.Round(kalanMevcut + rec.Miktar, 2);
                    var dlg = new CariManuelBorcWindow(
                        CariManuelBorcWindow.BorcMod.BorcAzalt,
                        storedMax,
                        CariPara,
                        duzenle: true,
                        baslangicMiktar: rec.Miktar,
                        baslangicAciklama: rec.Aciklama)
                    {
                        Owner = this
                    };
                    if (dlg.ShowDialog() != true)
                        return;
                    CariEkstreHelper.Update(_info.Id, ekId, dlg.MiktarSonuc, null, dlg.AciklamaSonuc);
                }
                else
                {
                    MessageBox.Show("Bu kayıt tipi düzenlenemez.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show("Kayıt güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                // Rebuilding reloads the totals, movements and payments, so the cards reflect the
                // change.
                ApplyBorcAlacakTab();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Güncelleme sırasında hata: {ex.Message}", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected ledger entry after a yes/no confirmation that shows its type name
        /// and amount. A false return from Delete shows a warning without rebuilding.
        /// </summary>
        private void BtnBaSil_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLocalEkstre("Sil"))
                return;
            if (!TryGetSeciliEkstreId(out var ekId))
            {
                MessageBox.Show(
                    "Silmek için soldaki hareketler veya sağdaki ödemeler tablosundan bir tahsilat / borç kaydı seçin.\n(Satış veya teklif satırları buradan silinmez.)",
                    "M-Storage",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var rec = CariEkstreHelper.GetById(_info.Id, ekId);
            if (rec is null)
            {
                MessageBox.Show("Kayıt bulunamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // TipDisplay turns the stored type code into the name used in the confirmation text.
            var ozet = CariEkstreHelper.TipDisplay(rec.HareketTipi);
            if (MessageBox.Show(
                $"{ozet} kaydı silinecek.\nTutar: {rec.Miktar.ToString("N2", Tr)} {CariPara}\n\nEmin misiniz?",
                "M-Storage",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                if (!CariEkstreHelper.Delete(_info.Id, ekId))
                {
                    MessageBox.Show("Kayıt silinemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("Kayıt silindi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                ApplyBorcAlacakTab();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Silme sırasında hata: {ex.Message}", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Records a new collection for the cari from the dialog's amount, payment type and note.
        /// Refreshing afterwards updates the net-credit card and the payments grid.
        /// </summary>
        private void BtnBaOdemeAl_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLocalEkstre("Ödeme al"))
                return;
            var dlg = new CariOdemeAlWindow(
                "Ödeme bu cariye yazılır. Bir satış veya teklif kaydına bağlanmaz.",
                null,
                CariPara)
            {
                Owner = this
            };
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // Saves with the type TAHSILAT. The other arguments of SaveAndReturnId are passed
                // as null, and the returned id is not used.
                CariEkstreHelper.SaveAndReturnId(_info.Id, null, "TAHSILAT", dlg.MiktarSonuc, dlg.OdemeTipiSonuc, dlg.AciklamaSonuc, null);
                MessageBox.Show("Tahsilat kaydedildi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                ApplyBorcAlacakTab();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kayıt sırasında hata: {ex.Message}", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marks the movements grid as the last one picked, which is the counterpart of the
        /// payments grid's selection handler.
        /// </summary>
        private void DgHareketler_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgHareketler.SelectedItem is not null)
                _sonSecilenOdemeTablosu = false;
        }

        /// <summary>
        /// Records a manual debt increase of type BORC_ARTIR with no upper limit on the amount.
        /// </summary>
        private void BtnBaBorcAl_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLocalEkstre("Borç ekle"))
                return;
            var dlg = new CariManuelBorcWindow(CariManuelBorcWindow.BorcMod.BorcArtir, null, CariPara) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                CariEkstreHelper.SaveAndReturnId(_info.Id, null, "BORC_ARTIR", dlg.MiktarSonuc, null, dlg.AciklamaSonuc, null);
                MessageBox.Show("Manuel borç artışı kaydedildi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                ApplyBorcAlacakTab();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kayıt sırasında hata: {ex.Message}", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Records a debt payment whose amount is capped at the current remaining debt.
        /// </summary>
        private void BtnBaBorcOde_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLocalEkstre("Borç öde"))
                return;
            var (_, _, kalanMevcut) = CariEkstreHelper.GetBorcTotals(_info.Id);
            // A remaining debt under a cent counts as zero, so 0.004 left over from floating-point
            // sums does not open the dialog.
            if (kalanMevcut <= 0.009)
            {
                MessageBox.Show("Bu cari için ödenecek kalan borç yok.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The cap is rounded to cents. For example, 412.3349 becomes 412.33 as the most that
            // can be paid.
            var maxOdeme = Math.Round(kalanMevcut, 2);
            var dlg = new CariManuelBorcWindow(CariManuelBorcWindow.BorcMod.BorcAzalt, maxOdeme, CariPara) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                CariEkstreHelper.SaveAndReturnId(_info.Id, null, "BORC_AZALT", dlg.MiktarSonuc, null, dlg.AciklamaSonuc, null);
                MessageBox.Show("Borç ödemesi kaydedildi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                ApplyBorcAlacakTab();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kayıt sırasında hata: {ex.Message}", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Normalizes payment-type text. Blank values and "—" give "—", anything containing
        /// "Vadeli" gives "Vadeli", anything containing "Peşin" or exactly "Nakit" gives "Peşin",
        /// and other text is returned trimmed. "Vadeli" is tested first, so text containing both
        /// words counts as credit.
        /// </summary>
        private static string NormalizeOdeme(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw == "—")
                return "—";
            var t = raw.Trim();
            if (t.Contains("Vadeli", StringComparison.OrdinalIgnoreCase)) return "Vadeli";
            if (t.Contains("Peşin", StringComparison.OrdinalIgnoreCase) || t.Equals("Nakit", StringComparison.OrdinalIgnoreCase)) return "Peşin";
            return t;
        }

        /// <summary>
        /// Turns stored date text into a sortable value. Blank or unparseable input gives
        /// DateTime.MinValue, which sorts as the oldest.
        /// </summary>
        private static DateTime ParseTarih(string? createdAt)
        {
            if (string.IsNullOrWhiteSpace(createdAt))
                return DateTime.MinValue;
            // RoundtripKind is tried first so that ISO strings with a zone marker keep their
            // DateTimeKind. The plain parse is the fallback.
            if (DateTime.TryParse(createdAt, null, DateTimeStyles.RoundtripKind, out var dt))
                return dt;
            if (DateTime.TryParse(createdAt, out var dt2))
                return dt2;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Uses the same two parse attempts as ParseTarih. It returns "—" for blank input and the
        /// original text when neither parse succeeds.
        /// </summary>
        private static string FormatTarih(string? createdAt)
        {
            if (string.IsNullOrWhiteSpace(createdAt))
                return "—";
            if (DateTime.TryParse(createdAt, null, DateTimeStyles.RoundtripKind, out var dt))
                return dt.ToString("dd.MM.yyyy HH:mm", Tr);
            if (DateTime.TryParse(createdAt, out var dt2))
                return dt2.ToString("dd.MM.yyyy HH:mm", Tr);
            return createdAt;
        }

        /// <summary>
        /// Tells AcBaHareketDetay which detail window a movement row opens and which id field it
        /// carries.
        /// </summary>
        private enum HareketSource
        {
            SatisLog = 0,
            Ekstre = 1,
            Teklif = 2
        }

        /// <summary>
        /// One row of the sales grid. The string properties are bound for display and search, while
        /// LogId, TarihSirala and the two amounts are used for lookup and sorting.
        /// </summary>
        private sealed class SatisRow
        {
            public int LogId { get; init; }
            public DateTime TarihSirala { get; init; }
            public double IndirimliTutar { get; init; }
            public double GenelTutar { get; init; }
            public string Tarih { get; init; } = "";
            public string Kullanici { get; init; } = "";
            public string Odeme { get; init; } = "";
            public string Kalem { get; init; } = "";
            public string KdvMod { get; init; } = "";
            public string AraToplam { get; init; } = "";
            public string KdvTutari { get; init; } = "";
            public string GenelToplam { get; init; } = "";
            public string Indirim { get; init; } = "";
            public string IndirimliToplam { get; init; } = "";
            public string Log { get; init; } = "";
        }

        /// <summary>
        /// One row of the offers grid. TeklifId and NetTutar keep numeric order, which the "#id"
        /// and formatted Net texts would lose.
        /// </summary>
        private sealed class TeklifRow
        {
            public long TeklifId { get; init; }
            public DateTime TarihSirala { get; init; }
            public string TeklifNo { get; init; } = "";
            public string Tarih { get; init; } = "";
            public string Musteri { get; init; } = "";
            public string Durum { get; init; } = "";
            public string KdvMod { get; init; } = "";
            public string AraToplam { get; init; } = "";
            public string Kdv { get; init; } = "";
            public string Genel { get; init; } = "";
            public string Indirim { get; init; } = "";
            public string Net { get; init; } = "";
            public double NetTutar { get; init; }
        }

        /// <summary>
        /// One row of the movements grid, filled from a sale log, an offer or a ledger entry. Only
        /// the id that matches Source is set: LogId for sales, TeklifId for offers and EkstreId for
        /// ledger entries.
        /// </summary>
        private sealed class HareketRow
        {
            public HareketSource Source { get; init; }
            public long? EkstreId { get; init; }
            public long? TeklifId { get; init; }
            public int? RefSaleLogId { get; init; }
            public int LogId { get; init; }
            public string EntityEt { get; init; } = "";
            public string Tarih { get; init; } = "";
            public DateTime SortDt { get; init; }
            /// <summary>
            /// Islem and the three amount columns have setters because the ledger loop fills them
            /// after constructing the row.
            /// </summary>
            public string Islem { get; set; } = "";
            public string Durum { get; init; } = "";
            public string Odeme { get; init; } = "";
            public string AlinanOdeme { get; set; } = "";
            public string AlinanBorc { get; set; } = "";
            public string OdenenBorc { get; set; } = "";
            public string Tutar { get; init; } = "";
            public double TutarSayi { get; init; }
            public string Log { get; init; } = "";
            public string Aciklama { get; init; } = "";
        }

        /// <summary>
        /// One row of the payments grid, either a collection or a debt payment. EkstreId identifies
        /// the ledger entry for the detail, edit and delete actions.
        /// </summary>
        private sealed class BagliTahsilatRow
        {
            public long EkstreId { get; init; }
            public DateTime TarihSirala { get; init; }
            public double MiktarSayi { get; init; }
            public string Tarih { get; init; } = "";
            public string Miktar { get; init; } = "";
            public string Odeme { get; init; } = "";
            public string Aciklama { get; init; } = "";
        }
    }
}
