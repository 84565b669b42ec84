/*
 * Runs the settings page in one of two modes set by AppState.IsRemoteClient. On the host, values
 * go through SettingsHelper, the local list helpers and the database. On a remote client, company
 * fields, lists and backups go through RemoteApiService, and host-only cards are hidden.
 * AyarlarPage_Loaded fills every card while _isLoading is set, so change handlers leave _isDirty
 * alone until loading ends; later edits set _isDirty, and a successful save clears it. Template
 * and company-table cards are built in code and read back by child position. Other sections cover
 * the messaging service, the weather place, licensing and ZIP backups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Path = System.IO.Path;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using ElroVio.Data;
using ElroVio.License;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Views.Pages
{
    public partial class AyarlarPage : UserControl
    {
        /// <summary>
        /// Set by any edit made after loading finishes and cleared by a successful save. It is
        /// exposed read-only through IsDirty.
        /// </summary>
        private bool _isDirty;
        public bool IsDirty => _isDirty;
        /// <summary>
        /// True while code, not the user, is filling controls. Every dirty-marking handler checks
        /// it first, so assignments made during load or during a card rebuild do not count as
        /// edits.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Re-entry guard for the weather combo. While it is true, the SelectionChanged,
        /// TextChanged, drop-down and focus handlers return at once, so code that rewrites the
        /// list, selection or text neither saves a place nor refilters.
        /// </summary>
        private bool _muteWeatherUi;
        /// <summary>
        /// Makes sure the inner text box's TextChanged is subscribed only once, even though
        /// InitWeatherPlaceCombo runs on every Loaded.
        /// </summary>
        private bool _weatherComboInnerHooked;
        /// <summary>
        /// Live item source of the weather combo. ApplyWeatherPlaceFilter clears and refills it in
        /// place, so the combo keeps the same collection instance throughout.
        /// </summary>
        private readonly ObservableCollection<DashboardWeatherPlaces.Place> _weatherFiltered = new ObservableCollection<DashboardWeatherPlaces.Place>();
        /// <summary>
        /// License file picked in the file dialog but not yet installed. It takes priority in the
        /// path indicator and is the file the verify button installs.
        /// </summary>
        private string? _secilenLisansYolu;

        public AyarlarPage()
        {
            InitializeComponent();
            // Loaded can be raised again when the page is put back into the visual tree, so
            // everything filled in that handler is rebuilt from storage each time.
            Loaded += AyarlarPage_Loaded;
            MainScrollViewer.MouseWheel += MainScrollViewer_MouseWheel;
        }

        /// <summary>
        /// Marks the wheel event handled when it comes from inside one of the three list grids, so
        /// it goes no further up from the main scroll viewer. Wheel input from anywhere else passes
        /// through untouched.
        /// </summary>
        private void MainScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (src == null) return;
            // Walks from the element under the pointer up the visual tree. The loop ends at the
            // root, where GetParent returns null, and stops early at the first grid it finds.
            for (var d = src; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (ReferenceEquals(d, DgKategoriler) || ReferenceEquals(d, DgBirimler) || ReferenceEquals(d, DgVergi))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Row model for the category grid. SiraNo is the 1-based position given when the list is
        /// built, not a stored value. IsSelected raises PropertyChanged only on a real change, so
        /// bindings refresh when select-all or a row click flips it.
        /// </summary>
        private sealed class KategoriRow : INotifyPropertyChanged
        {
            public int SiraNo { get; }
            public long Id { get; }
            public string Name { get; }
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
            }
            public KategoriRow(int siraNo, long id, string name)
            {
                SiraNo = siraNo;
                Id = id;
                Name = name;
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Wraps a UnitInfo for the unit grid, forwarding its fields and adding a notifying
        /// IsSelected flag that the selection helpers read and set. The edit dialog receives the
        /// wrapped Unit itself.
        /// </summary>
        private sealed class BirimRowWrapper : INotifyPropertyChanged
        {
            public UnitInfo Unit { get; }
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
            }
            public int Id => Unit.Id;
            public string Name => Unit.Name;
            public string Symbol => Unit.Symbol;
            public BirimRowWrapper(UnitInfo unit) => Unit = unit;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Same pattern for tax rates: Id, Name and Rate are forwarded from the wrapped
        /// TaxRateInfo, and IsSelected is the flag GetSelectedVergiler filters on.
        /// </summary>
        private sealed class VergiRowWrapper : INotifyPropertyChanged
        {
            public TaxRateInfo Tax { get; }
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
            }
            public long Id => Tax.Id;
            public string Name => Tax.Name;
            public double Rate => Tax.Rate;
            public VergiRowWrapper(TaxRateInfo tax) => Tax = tax;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Builds the camelCase form of a snake_case key, so settings JSON can be read in either
        /// style. For example, "evolution_base_url" splits into three parts and becomes
        /// "evolutionBaseUrl". A key with no underscore comes back unchanged. Empty segments from
        /// doubled or edge underscores are dropped by the split, so "a__b" becomes "aB".
        /// </summary>
        private static string SnakeKeyToCamelCaseAlias(string snakeKey)
        {
            string[] parts = snakeKey.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1)
                return snakeKey;
            var sb = new StringBuilder(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                string p = parts[i];
                if (p.Length == 0)
                    continue;
                sb.Append(char.ToUpperInvariant(p[0]));
                if (p.Length > 1)
                    sb.Append(p.AsSpan(1));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks a key up first under its snake_case name and then under its camelCase alias, so
        /// "firma_adi" and "firmaAdi" are both found. The second lookup is skipped when the two
        /// spellings are equal. The root must be a JSON object, because TryGetProperty throws on
        /// any other kind.
        /// </summary>
        private static bool TryGetJsonPropertyFlexible(JsonElement root, string snakeKey, out JsonElement el)
        {
            if (root.TryGetProperty(snakeKey, out el))
                return true;
            string camel = SnakeKeyToCamelCaseAlias(snakeKey);
            if (!string.Equals(snakeKey, camel, StringComparison.Ordinal))
                return root.TryGetProperty(camel, out el);
            return false;
        }

        /// <summary>
        /// Turns a settings value into display text. Strings come back as-is and numbers as their
        /// raw JSON text (8080 gives "8080", 0.8 gives "0.8"). Booleans become "true" or "false". A
        /// missing key, null, array or object gives an empty string.
        /// </summary>
        private static string RemoteJsonStr(JsonElement root, string key)
        {
            if (!TryGetJsonPropertyFlexible(root, key, out var p))
                return "";
            return p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? "",
                JsonValueKind.Number => p.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "",
                _ => ""
            };
        }

        /// <summary>
        /// Fills the license card from the server's settings, showing a dash for every blank value.
        /// The status text is matched case-insensitively against three known status words, each
        /// with its own colour. Any other text, blank included, uses the dark default brush.
        /// </summary>
        private void ApplyRemoteLisansKartiFromSettings(JsonElement root)
        {
            // Each value is trimmed before the emptiness test, so whitespace-only text also shows
            // a dash.
            string durum = RemoteJsonStr(root, "lisans_durum").Trim();
            string tipi = RemoteJsonStr(root, "lisans_tipi").Trim();
            string bitis = RemoteJsonStr(root, "bitis_tarihi").Trim();
            string cihazId = RemoteJsonStr(root, "cihaz_id").Trim();
            TxtLisansDurum.Text = string.IsNullOrEmpty(durum) ? "—" : durum;
            TxtLisansTipi.Text = string.IsNullOrEmpty(tipi) ? "—" : tipi;
            TxtBitisTarihi.Text = string.IsNullOrEmpty(bitis) ? "—" : bitis;
            TxtCihazId.Text = string.IsNullOrEmpty(cihazId) ? "—" : cihazId;
            // The tooltip carries the full device id, so an id cut off in the card can still be
            // read. With no id, it shows an explanatory line instead.
            TxtCihazId.ToolTip = string.IsNullOrEmpty(cihazId) ? "Sunucu cihaz kimliği (paylaşım sunucusu)." : cihazId;
            var greenDurum = new SolidColorBrush(Color.FromRgb(34, 139, 34));
            var redDurum = new SolidColorBrush(Color.FromRgb(196, 48, 48));
            var grayDurum = new SolidColorBrush(Color.FromRgb(107, 107, 123));
            var defaultBrush = new SolidColorBrush(Color.FromRgb(26, 26, 46));
            // OrdinalIgnoreCase compares characters after simple case folding, so these matches do
            // not depend on the current culture.
            if (string.Equals(durum, "Geçerli", StringComparison.OrdinalIgnoreCase))
                TxtLisansDurum.Foreground = greenDurum;
            else if (string.Equals(durum, "Geçersiz", StringComparison.OrdinalIgnoreCase))
                TxtLisansDurum.Foreground = redDurum;
            else if (string.Equals(durum, "Deneme", StringComparison.OrdinalIgnoreCase))
                TxtLisansDurum.Foreground = grayDurum;
            else
                TxtLisansDurum.Foreground = defaultBrush;
        }

        /// <summary>
        /// Used when the settings request returns nothing. The card is blanked to dashes in the
        /// neutral gray, and the tooltip says the settings could not be read.
        /// </summary>
        private void ApplyRemoteLisansKartiUnavailable()
        {
            TxtLisansDurum.Text = "—";
            TxtLisansDurum.Foreground = new SolidColorBrush(Color.FromRgb(107, 107, 123));
            TxtLisansTipi.Text = "—";
            TxtBitisTarihi.Text = "—";
            TxtCihazId.Text = "—";
            TxtCihazId.ToolTip = "Sunucudan ayarlar okunamadı.";
        }

        /// <summary>/api/v1/settings gövdesindeki Evolution alanlarını yerel ayarlara yazar (uzak istemci).</summary>
        private void ApplyRemoteEvolutionWhatsAppFromSettings(JsonElement root)
        {
            // Eski sunucularda tüm alanlar null gelebilir; TextBox'ları boş yazmak kayıtlı değerleri silmesin diye atla.
            if (!TryGetJsonPropertyFlexible(root, "evolution_base_url", out _)
                && !TryGetJsonPropertyFlexible(root, "evolution_host_api_port", out _)
                && !TryGetJsonPropertyFlexible(root, "evolution_api_key", out _))
            {
                return;
            }

            // Copies one JSON key into local settings. A key absent from the response is written
            // as an empty string, so once the presence check above passes, all ten keys are
            // overwritten, including any the server did not send.
            void Bac(string jsonKey, string storageKey)
                => SettingsHelper.Set(storageKey, RemoteJsonStr(root, jsonKey));

            // JSON keys and storage keys are identical here; only the source differs, the server
            // response here versus the page's boxes when saving locally.
            Bac("evolution_whatsapp_enabled", "evolution_whatsapp_enabled");
            Bac("evolution_base_url", "evolution_base_url");
            Bac("evolution_api_key", "evolution_api_key");
            Bac("evolution_instance", "evolution_instance");
            Bac("evolution_target_phone", "evolution_target_phone");
            Bac("evolution_local_enabled", "evolution_local_enabled");
            Bac("evolution_local_workdir", "evolution_local_workdir");
            Bac("evolution_host_api_port", "evolution_host_api_port");
            Bac("evolution_host_frontend_port", "evolution_host_frontend_port");
            Bac("evolution_docker_frontend_enabled", "evolution_docker_frontend_enabled");
        }

        /// <summary>
        /// Fills the page once it is in the tree. The whole body runs with _isLoading set and ends
        /// by clearing _isDirty. Setting texts, combos and the startup checkbox here is therefore
        /// not treated as an edit, and ChkWindowsStartup_Changed does not write the startup entry
        /// while loading.
        /// </summary>
        private async void AyarlarPage_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoading = true;
            try
            {
                // Para birimi combobox
                string[] paraBirimleri = { "TRY", "USD", "EUR", "GBP" };
                // Currency codes are matched against this array by exact, case-sensitive position.
                // A saved "EUR" selects index 2, while an unknown or lower-case code falls back to
                // index 0.
                CmbParaBirimi.ItemsSource = paraBirimleri;

                // Remote clients hide the network card and the template form, but keep the backup
                // card, whose buttons there download from and upload to the server.
                if (AppState.IsRemoteClient)
                {
                    TxtAgAyarlariBaslik.Visibility = Visibility.Collapsed;
                    AgAyarlariCard.Visibility = Visibility.Collapsed;
                    TxtVeriYedeklemeBaslik.Visibility = Visibility.Visible;
                    VeriYedeklemeCard.Visibility = Visibility.Visible;
                    TxtVeriYedeklemeRemoteMsg.Visibility = Visibility.Collapsed;
                    TxtVeriYedeklemeAciklama.Visibility = Visibility.Visible;
                    PnlVeriYedeklemeButtons.Visibility = Visibility.Visible;
                    BtnVeriYedekleBirlestir.Visibility = Visibility.Visible;
                    SablonAyarlariWrap.Visibility = Visibility.Collapsed;
                    TxtSablonRemoteNote.Visibility = Visibility.Collapsed;
                    SablonAyarlariFormGrid.Visibility = Visibility.Collapsed;
                    PnlWhatsAppLicenseSection.Visibility = Visibility.Collapsed;

                    TxtVeriYedeklemeAciklama.Text =
                        "Sunucudaki veritabanı ve ürün görselleri ZIP olarak bu bilgisayara indirilir (Yedek al). " +
                        "«Yedek yükle» ile seçtiğiniz ZIP ana merkeze uygulanır; bu işlem sunucu verisini değiştirir ve gerektiğinde sunucunun yeniden başlatılmasını gerektirir. " +
                        "İndirdiğiniz birden fazla yedeği «Yedekleri birleştir» ile bu bilgisayarda tek ZIP'te birleştirip sonra yükleyebilirsiniz.";

                    // The document is disposed at the end of this branch. Its root element is only
                    // read inside the block below, before that happens.
                    using var settingsDoc = await RemoteApiService.GetSettingsRawAsync();
                    if (settingsDoc != null)
                    {
                        var root = settingsDoc.RootElement;
                        // Each box gets RemoteJsonStr's text, so a missing or null field shows as
                        // empty rather than keeping earlier content.
                        TxtFirmaAdi.Text = RemoteJsonStr(root, "firma_adi");
                        TxtYetkiliKisi.Text = RemoteJsonStr(root, "yetkili_kisi");
                        TxtTelefon.Text = RemoteJsonStr(root, "telefon");
                        TxtFirmaAdres.Text = RemoteJsonStr(root, "firma_adres");
                        TxtFirmaVergiDairesi.Text = RemoteJsonStr(root, "firma_vergi_dairesi");
                        TxtFirmaVergiNo.Text = RemoteJsonStr(root, "firma_vergi_no");
                        TxtFirmaEposta.Text = RemoteJsonStr(root, "firma_eposta");
                        TxtFirmaWeb.Text = RemoteJsonStr(root, "firma_web");
                        TxtFirmaFax.Text = RemoteJsonStr(root, "firma_fax");
                        TxtFirmaIl.Text = RemoteJsonStr(root, "firma_il");
                        TxtFirmaIlce.Text = RemoteJsonStr(root, "firma_ilce");
                        // A blank currency is treated as TRY, and the chosen code is also kept in
                        // AppState.RemoteParaBirimi.
                        string para = RemoteJsonStr(root, "para_birimi");
                        if (string.IsNullOrWhiteSpace(para)) para = "TRY";
                        AppState.RemoteParaBirimi = para;
                        int pIdx = Array.IndexOf(paraBirimleri, para);
                        CmbParaBirimi.SelectedIndex = pIdx >= 0 ? pIdx : 0;
                        ApplyRemoteLisansKartiFromSettings(root);
                        // Copies the server's messaging-service fields into local settings before
                        // LoadEvolutionWhatsAppUi reads them at the end of this handler.
                        ApplyRemoteEvolutionWhatsAppFromSettings(root);
                    }
                    else
                    {
                        // With no settings response, every company box is cleared and the currency
                        // is reset to TRY, so nothing from an earlier load stays on screen.
                        TxtFirmaAdi.Text = TxtYetkiliKisi.Text = TxtTelefon.Text = TxtFirmaAdres.Text =
                            TxtFirmaVergiDairesi.Text = TxtFirmaVergiNo.Text = TxtFirmaEposta.Text =
                            TxtFirmaWeb.Text = TxtFirmaFax.Text = TxtFirmaIl.Text = TxtFirmaIlce.Text = "";
                        CmbParaBirimi.SelectedIndex = 0;
                        AppState.RemoteParaBirimi = "TRY";
                        ApplyRemoteLisansKartiUnavailable();
                    }
                    // License upload and device export are hidden on remote clients, both when the
                    // settings response arrived and when it did not.
                    PnlLisansYukleme.Visibility = Visibility.Collapsed;
                    BtnCihazExport.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // On the host, every card is visible and values come straight from
                    // SettingsHelper. A key that was never saved reads as null and shows as an
                    // empty box.
                    TxtAgAyarlariBaslik.Visibility = Visibility.Visible;
                    AgAyarlariCard.Visibility = Visibility.Visible;
                    TxtVeriYedeklemeBaslik.Visibility = Visibility.Visible;
                    VeriYedeklemeCard.Visibility = Visibility.Visible;
                    TxtVeriYedeklemeRemoteMsg.Visibility = Visibility.Collapsed;
                    TxtVeriYedeklemeAciklama.Visibility = Visibility.Visible;
                    TxtVeriYedeklemeAciklama.Text = "Veritabanı ve ürün görselleri ZIP olarak dışa aktarılır. Dokümanlar klasörü veya erişim izni olan bir konuma kaydetmeniz önerilir.";
                    PnlVeriYedeklemeButtons.Visibility = Visibility.Visible;
                    BtnVeriYedekleBirlestir.Visibility = Visibility.Visible;
                    TxtSablonRemoteNote.Visibility = Visibility.Collapsed;
                    SablonAyarlariFormGrid.Visibility = Visibility.Visible;
                    TxtFirmaAdi.Text = SettingsHelper.Get("firma_adi") ?? "";
                    TxtYetkiliKisi.Text = SettingsHelper.Get("yetkili_kisi") ?? "";
                    TxtTelefon.Text = SettingsHelper.Get("telefon") ?? "";
                    TxtFirmaAdres.Text = SettingsHelper.Get("firma_adres") ?? "";
                    TxtFirmaVergiDairesi.Text = SettingsHelper.Get("firma_vergi_dairesi") ?? "";
                    TxtFirmaVergiNo.Text = SettingsHelper.Get("firma_vergi_no") ?? "";
                    TxtFirmaEposta.Text = SettingsHelper.Get("firma_eposta") ?? "";
                    TxtFirmaWeb.Text = SettingsHelper.Get("firma_web") ?? "";
                    TxtFirmaFax.Text = SettingsHelper.Get("firma_fax") ?? "";
                    TxtFirmaIl.Text = SettingsHelper.Get("firma_il") ?? "";
                    TxtFirmaIlce.Text = SettingsHelper.Get("firma_ilce") ?? "";
                    // Unlike the remote branch, a blank but non-null stored code is not replaced
                    // by TRY here. It simply finds no match and falls back to index 0.
                    string paraBirimi = SettingsHelper.Get("para_birimi") ?? "TRY";
                    int idx = Array.IndexOf(paraBirimleri, paraBirimi);
                    CmbParaBirimi.SelectedIndex = idx >= 0 ? idx : 0;

                    // Ağ (mobil / senkron) ayarları — bilgisayarın yerel IP'si ve port
                    TxtAgIp.Text = SettingsHelper.Get("ag_ip") ?? "";
                    TxtPort.Text = SettingsHelper.Get("ag_port") ?? "";

                    SablonAyarlariWrap.Visibility = Visibility.Visible;
                    // Fills the template form and rebuilds its column and company-table cards from
                    // stored values. This runs inside the loading window, so those fills do not
                    // mark the page dirty.
                    YukleSablonAyarlari();
                }

                if (!AppState.IsRemoteClient)
                {
                    PnlLisansYukleme.Visibility = Visibility.Visible;
                    // The local license card is built from the device id, the trial state and the
                    // installed license file, not from any server.
                    RefreshLocalLisansKarti();
                }

                // These run last but still inside the try, so their programmatic fills are covered
                // by _isLoading. The messaging section loads after the remote branch has copied
                // server values into local settings.
                InitWeatherPlaceCombo();
                await YenileStokAyarlariAsync();
                LoadWindowsStartupUi();
                LoadEvolutionWhatsAppUi();
            }
            finally
            {
                // Cleared even when a step above throws, so the page does not stay in loading mode
                // and ignore later edits.
                _isLoading = false;
                _isDirty = false;
            }
        }

        /// <summary>
        /// The startup card is shown in both modes. One hint text is made visible only on remote
        /// clients, and the other hint is always hidden.
        /// </summary>
        private void LoadWindowsStartupUi()
        {
            PnlUygulamaBaslangic.Visibility = Visibility.Visible;
            TxtUygulamaBaslangicTitle.Visibility = Visibility.Visible;
            TxtWindowsStartupRemoteHint.Visibility = AppState.IsRemoteClient
                ? Visibility.Visible
                : Visibility.Collapsed;
            TxtWindowsStartupDockerHint.Visibility = Visibility.Collapsed;

            // The checkbox shows the state WindowsStartupService reports, not a value stored with
            // the other settings.
            ChkWindowsStartup.IsChecked = WindowsStartupService.IsEnabled();
        }

        /// <summary>
        /// Applies the startup choice at once instead of waiting for Save, and also marks the page
        /// dirty; Save later writes the same value again. If the write fails, a warning is shown,
        /// but the checkbox keeps the new, unapplied state.
        /// </summary>
        private void ChkWindowsStartup_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            _isDirty = true;
            try
            {
                WindowsStartupService.SetEnabled(ChkWindowsStartup.IsChecked == true);
            }
            catch
            {
                MessageBox.Show(
                    "Windows başlangıç kaydı yazılamadı. Kayıt defterine erişim veya antivirüs kısıtı olabilir.",
                    "M-Storage",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        #region Evolution WhatsApp

        /// <summary>
        /// Shows the messaging section only on the host and only when the license policy allows it;
        /// otherwise the section is collapsed and nothing is loaded. When shown, the boxes are
        /// filled from settings and a status refresh is queued.
        /// </summary>
        private void LoadEvolutionWhatsAppUi()
        {
            if (AppState.IsRemoteClient)
            {
                PnlWhatsAppLicenseSection.Visibility = Visibility.Collapsed;
                return;
            }

            // BtnLisansDogrula_Click calls this method again after installing a license, so the
            // section can appear without reopening the page.
            if (!LicensePolicy.Current.CanUseWhatsApp)
            {
                PnlWhatsAppLicenseSection.Visibility = Visibility.Collapsed;
                return;
            }

            PnlWhatsAppLicenseSection.Visibility = Visibility.Visible;

            if (TxtEvolutionRemoteHint != null)
            {
                TxtEvolutionRemoteHint.Visibility = AppState.IsRemoteClient ? Visibility.Visible : Visibility.Collapsed;
                if (AppState.IsRemoteClient)
                {
                    TxtEvolutionRemoteHint.Text =
                        "Bu bölüm sunucudaki Evolution/WhatsApp ayarlarıdır; Kaydet ile ana bilgisayara yazılır. «Kur/çalıştır» yalnızca ana bilgisayarda kullanılır.";
                }
            }
            if (BtnEvolutionInstall != null)
            {
                BtnEvolutionInstall.Visibility = AppState.IsRemoteClient ? Visibility.Collapsed : Visibility.Visible;
            }

            if (BtnEvolutionInstallRefresh != null)
            {
                BtnEvolutionInstallRefresh.Visibility = AppState.IsRemoteClient ? Visibility.Collapsed : Visibility.Visible;
            }

            TxtEvolutionPhone.Text = SettingsHelper.Get("evolution_target_phone") ?? "";
            string hostApi = (SettingsHelper.Get("evolution_host_api_port") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(hostApi))
            {
                // InvariantCulture keeps the port in plain digits.
                hostApi = TryParseLocalhostPort(SettingsHelper.Get("evolution_base_url"))?.ToString(CultureInfo.InvariantCulture) ?? "8080";
            }

            TxtEvolutionHostApiPort.Text = hostApi;
            string hostFrontend = (SettingsHelper.Get("evolution_host_frontend_port") ?? "").Trim();
            // A blank frontend port shows 3000.
            TxtEvolutionHostFrontendPort.Text = string.IsNullOrWhiteSpace(hostFrontend) ? "3000" : hostFrontend;
            // The frontend checkbox takes its state from EvolutionLocalRunnerService rather than
            // reading the setting directly.
            ChkEvolutionDockerFrontend.IsChecked = EvolutionLocalRunnerService.IsDockerFrontendEnabled();
            TxtEvolutionInstallStatus.Text = "Durum: —";
            TxtEvolutionConn.Text = "Bağlantı: —";
            // Any QR image or pairing hint from an earlier visit is cleared. A fresh one appears
            // only after the QR button is used.
            ImgEvolutionQr.Source = null;
            if (TxtEvolutionQrHint != null)
            {
                TxtEvolutionQrHint.Text = "";
                TxtEvolutionQrHint.Visibility = Visibility.Collapsed;
            }

            // Queued at Background priority, so the page can render before the slower service and
            // network checks run. The task is not awaited; RefreshEvolutionUiAsync catches its own
            // exceptions.
            _ = Dispatcher.InvokeAsync(async () => await RefreshEvolutionUiAsync(), DispatcherPriority.Background);
        }

        private void SaveEvolutionWhatsAppSettings()
        {
            SettingsHelper.Set("evolution_target_phone", (TxtEvolutionPhone.Text ?? "").Trim());
            // The fallbacks are the ports EvolutionLocalRunnerService currently reports as
            // configured.
            int hostApi = NormalizeEvolutionPortBox(TxtEvolutionHostApiPort?.Text, EvolutionLocalRunnerService.GetConfiguredHostApiPort());
            int hostFrontend = NormalizeEvolutionPortBox(TxtEvolutionHostFrontendPort?.Text, EvolutionLocalRunnerService.GetConfiguredHostFrontendPort());
            SettingsHelper.Set("evolution_host_api_port", hostApi.ToString(CultureInfo.InvariantCulture));
            SettingsHelper.Set("evolution_host_frontend_port", hostFrontend.ToString(CultureInfo.InvariantCulture));
            SettingsHelper.Set("evolution_docker_frontend_enabled", ChkEvolutionDockerFrontend.IsChecked == true ? "1" : "0");
            if (IsLocalhostEvolutionBaseUrl(SettingsHelper.Get("evolution_base_url")))
            {
                SettingsHelper.Set("evolution_base_url", $"http://127.0.0.1:{hostApi}");
            }
        }

        /// <summary>
        /// Accepts only a whole number from 1 to 65535 after trimming. For example, " 8081 " gives
        /// 8081, while "0", "70000", "80a" or an empty box give the fallback.
        /// </summary>
        private static int NormalizeEvolutionPortBox(string? text, int fallback)
        {
            string t = (text ?? "").Trim();
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) && p is >= 1 and <= 65535)
                return p;
            return fallback;
        }

        private static bool IsLocalhostEvolutionBaseUrl(string? url)
        {
            string t = EvolutionWhatsAppService.TrimBaseUrl(url ?? "");
            return t.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)
                   || t.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase);
        }

        private static int? TryParseLocalhostPort(string? url)
        {
            string raw = EvolutionWhatsAppService.TrimBaseUrl(url ?? "");
            if (string.IsNullOrEmpty(raw))
                return null;
            try
            {
                var u = new Uri(raw);
                if (!u.IsLoopback)
                    return null;
                return u.Port > 0 ? u.Port : (u.Scheme == Uri.UriSchemeHttps ? 443 : 80);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the current boxes first, so the test message uses what is on screen, then sends it
        /// while the button is marked busy. The outcome is shown in a message box: success, or the
        /// service's error text when it gives one.
        /// </summary>
        private async void BtnEvolutionTest_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            // The IsProcessing check and the StartProcessing/EndProcessing pair around the work
            // bracket the button on every path, including exceptions.
            if (ButtonHelper.IsProcessing(b)) return;
            SaveEvolutionWhatsAppSettings();
            try
            {
                ButtonHelper.StartProcessing(b);
                var (ok, err) = await EvolutionWhatsAppService.SendTestMessageAsync();
                MessageBox.Show(ok ? "Test mesajı gönderildi (Evolution yanıt verdiyse)." : err ?? "Gönderilemedi.",
                    "M-Storage — Evolution WhatsApp",
                    MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                ButtonHelper.EndProcessing(b);
            }
        }

        /// <summary>
        /// Fills missing defaults, saves the boxes, turns local running on and starts the service,
        /// streaming progress into the status line. On failure the error is shown and the method
        /// returns. In every case, finally releases the button and starts one more unawaited status
        /// refresh, so after a success the status is refreshed twice.
        /// </summary>
        private async void BtnEvolutionInstall_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (ButtonHelper.IsProcessing(b)) return;

            // AutoConfigure must come before the save. It supplies a base URL, instance name and
            // API key when they are blank, and the save then aligns a loopback base URL with the
            // port box.
            AutoConfigureEvolutionSettings();
            SaveEvolutionWhatsAppSettings();

            try
            {
                ButtonHelper.StartProcessing(b);
                EvolutionLocalRunnerService.SetLocalEnabled(true);
                // Progress messages from StartAsync reach the status line through
                // ReportEvolutionInstallProgress.
                var (ok, err) = await EvolutionLocalRunnerService.StartAsync(ReportEvolutionInstallProgress, false);
                if (!ok)
                {
                    MessageBox.Show(err ?? "Kurulum/başlatma başarısız.", "M-Storage — Evolution", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await RefreshEvolutionUiAsync();
                MessageBox.Show("WhatsApp servisi kuruldu ve çalışıyor.\n\nŞimdi «QR üret / yenile» ile telefonu bağlayabilirsiniz.",
                    "M-Storage — Evolution",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Evolution kurulumu sırasında beklenmeyen hata:\n" + ex.Message,
                    "M-Storage — Evolution",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                ButtonHelper.EndProcessing(b);
                // Not awaited: this refresh runs after the button is released and writes into the
                // status lines itself.
                _ = RefreshEvolutionUiAsync();
            }
        }

        /// <summary>
        /// Progress callback passed to StartAsync. It marshals to the UI thread with
        /// Dispatcher.Invoke, so it works whichever thread reports. Blank messages are ignored, so
        /// the last real status stays visible.
        /// </summary>
        private void ReportEvolutionInstallProgress(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            Dispatcher.Invoke(() => TxtEvolutionInstallStatus.Text = "Durum: " + message.Trim());
        }

        private async void BtnEvolutionInstallRefresh_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (ButtonHelper.IsProcessing(b)) return;

            AutoConfigureEvolutionSettings();
            SaveEvolutionWhatsAppSettings();
            try
            {
                ButtonHelper.StartProcessing(b);
                await RefreshEvolutionUiAsync();
            }
            finally
            {
                ButtonHelper.EndProcessing(b);
            }
        }

        /// <summary>
        /// Gets a pairing QR or code from the service. Settings are saved first, then one attempt
        /// is made. If that attempt yields no usable payload, the instance is logged out, the
        /// method waits 800 ms, and it tries exactly once more before giving up with the last
        /// error.
        /// </summary>
        private async void BtnEvolutionQr_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (ButtonHelper.IsProcessing(b)) return;

            AutoConfigureEvolutionSettings();
            SaveEvolutionWhatsAppSettings();
            try
            {
                ButtonHelper.StartProcessing(b);
                string baseUrl = EvolutionWhatsAppService.GetEffectiveBaseUrlForHttpCalls();
                string key = SettingsHelper.Get("evolution_api_key") ?? "";
                // A missing or blank instance name becomes "elrovio". The same default is used by
                // AutoConfigureEvolutionSettings and RefreshEvolutionUiAsync.
                string instance = (SettingsHelper.Get("evolution_instance") ?? "elrovio").Trim();
                if (string.IsNullOrWhiteSpace(instance))
                    instance = "elrovio";
                // Each click builds its own client from the saved base URL and API key. The
                // 120-second timeout applies to every call in both attempts.
                var client = new EvolutionApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(120) }, baseUrl, key);

                // İlk deneme: normal bağlan / QR al.
                async Task<(bool Ok, EvolutionQrInfo? Qr, string? Error)> TryOnceAsync()
                {
                    // One attempt works as follows: connect the existing instance; if that gives
                    // no payload, create it; if creation reports the name already in use, connect
                    // once more and return that result. Otherwise, the creation result and its
                    // error are returned.
                    var (okConn, conn, errConn) = await client.ConnectQrAsync(instance);
                    if (okConn && conn != null && conn.HasAnyPayload)
                        return (true, conn, null);

                    var (okNew, created, errNew) = await client.CreateInstanceWithQrAsync(instance);
                    if (okNew && created != null && created.HasAnyPayload)
                        return (true, created, null);

                    // "Instance already in use" özel durumu: bazı sürümlerde connect döngüsü bu noktaya düşebilir.
                    if (!string.IsNullOrWhiteSpace(errNew)
                        && (errNew.Contains("already in use", StringComparison.OrdinalIgnoreCase)
                            || errNew.Contains("already in use.", StringComparison.OrdinalIgnoreCase)
                            || errNew.Contains("already in use\"", StringComparison.OrdinalIgnoreCase)))
                    {
                        var (okExisting, existing, errExisting) = await client.ConnectQrAsync(instance);
                        return (okExisting, existing, errExisting);
                    }

                    return (okNew, created, errNew);
                }

                var (ok, qr, err) = await TryOnceAsync();
                // A result counts as usable only when the call succeeded, returned an object and
                // that object carries some payload. Anything less triggers the single
                // logout-and-retry, whose own logout result is not checked.
                if (!ok || qr == null || !qr.HasAnyPayload)
                {
                    // Eski bağlantı kilidi / bayat instance durumunu tek seferlik toparla.
                    await client.LogoutInstanceAsync(instance);
                    await Task.Delay(800);
                    (ok, qr, err) = await TryOnceAsync();
                }

                if (!ok || qr == null || !qr.HasAnyPayload)
                {
                    MessageBox.Show(err ?? "QR veya eşleştirme kodu alınamadı.", "M-Storage — Evolution", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The QR is shown first, and then the status lines are refreshed.
                ApplyEvolutionQrToUi(qr);
                await RefreshEvolutionUiAsync();
            }
            finally
            {
                ButtonHelper.EndProcessing(b);
            }
        }

        /// <summary>
        /// Logs the instance out on the service and reports the outcome. The QR image and hint are
        /// cleared whether or not the logout succeeded, and then the status lines are refreshed.
        /// </summary>
        private async void BtnEvolutionLogout_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (ButtonHelper.IsProcessing(b)) return;

            AutoConfigureEvolutionSettings();
            SaveEvolutionWhatsAppSettings();
            try
            {
                ButtonHelper.StartProcessing(b);
                string baseUrl = EvolutionWhatsAppService.GetEffectiveBaseUrlForHttpCalls();
                string key = SettingsHelper.Get("evolution_api_key") ?? "";
                string instance = (SettingsHelper.Get("evolution_instance") ?? "elrovio").Trim();
                if (string.IsNullOrWhiteSpace(instance))
                    instance = "elrovio";
                var client = new EvolutionApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(60) }, baseUrl, key);
                // Uses the same saved base URL, key and instance name as the QR request.
                var (ok, err) = await client.LogoutInstanceAsync(instance);
                MessageBox.Show(ok ? "WhatsApp oturumu Evolution tarafında kapatıldı. Şimdi «QR üret / yenile» ile yeni eşleştirme yapabilirsiniz." : err ?? "Oturum kapatılamadı.",
                    "M-Storage — Evolution",
                    MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                ImgEvolutionQr.Source = null;
                if (TxtEvolutionQrHint != null)
                {
                    TxtEvolutionQrHint.Text = "";
                    TxtEvolutionQrHint.Visibility = Visibility.Collapsed;
                }
                await RefreshEvolutionUiAsync();
            }
            finally
            {
                ButtonHelper.EndProcessing(b);
            }
        }

        /// <summary>
        /// Rebuilds both status lines. On the host, the install line joins the Node.js check and
        /// the service check with " | "; a remote client gets a fixed note instead. The connection
        /// line needs both a base URL and an API key. Any exception lands in the install line, and
        /// finally always refreshes the health service, ignoring any failure there.
        /// </summary>
        private async Task RefreshEvolutionUiAsync()
        {
            try
            {
                try
                {
                    if (AppState.IsRemoteClient)
                    {
                        TxtEvolutionInstallStatus.Text = "Durum: WhatsApp servisi ana bilgisayarda çalışır; burada yalnızca sunucunun kayıtlı ayarları gösterilir.";
                    }
                    else
                    {
                        var statusLines = new List<string>();
                        // Node.js is checked first. When it is not ready, its own message is used
                        // as the first status entry.
                        var (nodeOk, nodeInfo) = await EvolutionLocalRunnerService.CheckNodeAsync();
                        statusLines.Add(nodeOk ? "Node.js hazır" : (nodeInfo ?? "Node.js yok"));

                        var (statusOk, statusOut, statusErr) = await EvolutionLocalRunnerService.GetStatusAsync();
                        // The service counts as running only when the status call succeeds and its
                        // output mentions evolution_api, ignoring case. A successful call without
                        // that text means stopped, and a failed call shows its error.
                        if (statusOk && !string.IsNullOrWhiteSpace(statusOut) && statusOut.Contains("evolution_api", StringComparison.OrdinalIgnoreCase))
                        {
                            statusLines.Add("WhatsApp servisi çalışıyor");
                        }
                        else if (statusOk)
                        {
                            statusLines.Add("WhatsApp servisi kapalı");
                        }
                        else
                        {
                            // A null error leaves this entry ending in the dash.
                            statusLines.Add("WhatsApp durumu okunamadı — " + statusErr);
                        }

                        // Blank entries are filtered out before joining.
                        TxtEvolutionInstallStatus.Text = "Durum: " + string.Join(" | ", statusLines.Where(s => !string.IsNullOrWhiteSpace(s)));
                    }

                    // Defaults are filled in before the base URL and key are read, so a blank API
                    // key is replaced by a generated one before the connection check. The local
                    // env sync runs only on the host.
                    AutoConfigureEvolutionSettings();
                    if (!AppState.IsRemoteClient)
                        EvolutionLocalRunnerService.SyncSettingsFromLocalEnvIfPossible();
                    string baseUrl = EvolutionWhatsAppService.GetEffectiveBaseUrlForHttpCalls();
                    string key = SettingsHelper.Get("evolution_api_key") ?? "";
                    string instance = (SettingsHelper.Get("evolution_instance") ?? "elrovio").Trim();
                    if (string.IsNullOrWhiteSpace(instance)) instance = "elrovio";

                    // If either value is blank there is nothing to call, and the line shows a
                    // dash.
                    if (!string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(key))
                    {
                        var client = new EvolutionApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, baseUrl, key);
                        var (ok, info, err) = await client.FetchInstanceAsync(instance);
                        if (ok && info != null)
                        {
                            // Shows the reported state, or a dash, followed by the owner id in
                            // brackets when present. A failed lookup shows the error text, or a
                            // dash when there is none.
                            string state = string.IsNullOrWhiteSpace(info.ConnectionStatus) ? "—" : info.ConnectionStatus;
                            string phone = string.IsNullOrWhiteSpace(info.OwnerJid) ? "" : " (" + info.OwnerJid + ")";
                            TxtEvolutionConn.Text = "Bağlantı: " + state + phone;
                        }
                        else
                            TxtEvolutionConn.Text = string.IsNullOrWhiteSpace(err) ? "Bağlantı: —" : "Bağlantı: hata (" + err + ")";
                    }
                    else
                        TxtEvolutionConn.Text = "Bağlantı: —";
                }
                catch (Exception ex)
                {
                    TxtEvolutionInstallStatus.Text = "Durum: okunamadı — " + ex.Message;
                }
            }
            finally
            {
                try
                {
                    await EvolutionWhatsAppHealthService.RefreshAsync();
                }
                catch
                {
                    // Topbar uyarısı yardımcı; Ayarlar ekranını kapatmasın.
                }
            }
        }

        /// <summary>
        /// Chooses what to show from a QR response, in priority order: a decodable PNG image, then
        /// a pairing code with instructions, then a note that only a raw code came back. A Base64
        /// value that fails to decode falls through to the later cases. With none of them,
        /// everything stays blank.
        /// </summary>
        private void ApplyEvolutionQrToUi(EvolutionQrInfo qr)
        {
            if (TxtEvolutionQrHint != null)
            {
                TxtEvolutionQrHint.Text = "";
                TxtEvolutionQrHint.Visibility = Visibility.Collapsed;
            }

            // The image wins over a pairing code when both are present.
            if (!string.IsNullOrWhiteSpace(qr.Base64))
            {
                var img = DecodeBase64PngToImageSource(qr.Base64);
                if (img != null)
                {
                    ImgEvolutionQr.Source = img;
                    return;
                }
            }

            ImgEvolutionQr.Source = null;

            if (!string.IsNullOrWhiteSpace(qr.PairingCode))
            {
                if (TxtEvolutionQrHint != null)
                {
                    TxtEvolutionQrHint.Text =
                        "Bu Evolution sürümü PNG QR göndermedi; telefon numarası ile eşleştirme kullanın:\n" +
                        "WhatsApp → Ayarlar → Bağlı cihazlar → Telefon numarası ile bağlan → kod: " + qr.PairingCode.Trim();
                    TxtEvolutionQrHint.Visibility = Visibility.Visible;
                }
                return;
            }

            if (!string.IsNullOrWhiteSpace(qr.Code) && TxtEvolutionQrHint != null)
            {
                TxtEvolutionQrHint.Text =
                    "Sunucu PNG QR döndürmedi; yanıtta dahili kod var. «Evolution’u kur/çalıştır» ile servisi yeniden açın.";
                TxtEvolutionQrHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Accepts plain Base64 or a PNG data URL, whose prefix is stripped. OnLoad caching reads
        /// the whole stream during EndInit, so disposing the memory stream afterwards is fine.
        /// Freeze makes the image immutable and usable from any thread. Any decoding error returns
        /// null.
        /// </summary>
        private static ImageSource? DecodeBase64PngToImageSource(string base64OrDataUrl)
        {
            try
            {
                string b = base64OrDataUrl.Trim();
                // Only the PNG data URL prefix is removed. Other data URL types fail Base64
                // decoding and return null.
                const string prefix = "data:image/png;base64,";
                if (b.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    b = b[prefix.Length..];
                byte[] bytes = Convert.FromBase64String(b);
                using var ms = new MemoryStream(bytes);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills four messaging settings only where they are blank: a loopback base URL on the
        /// configured API port, the default instance name, a generated API key, and the enabled
        /// flag "1". Once values exist, repeated calls change nothing.
        /// </summary>
        private void AutoConfigureEvolutionSettings()
        {
            // Uses the configured API port, so the generated URL points at the same port the local
            // runner reports.
            if (string.IsNullOrWhiteSpace(SettingsHelper.Get("evolution_base_url")))
                SettingsHelper.Set("evolution_base_url", $"http://127.0.0.1:{EvolutionLocalRunnerService.GetConfiguredHostApiPort()}");
            if (string.IsNullOrWhiteSpace(SettingsHelper.Get("evolution_instance")))
                SettingsHelper.Set("evolution_instance", "elrovio");
            if (string.IsNullOrWhiteSpace(SettingsHelper.Get("evolution_api_key")))
                SettingsHelper.Set("evolution_api_key", Guid.NewGuid().ToString("N").ToUpperInvariant());
            if (string.IsNullOrWhiteSpace(SettingsHelper.Get("evolution_whatsapp_enabled")))
                SettingsHelper.Set("evolution_whatsapp_enabled", "1");
        }

        #endregion

        /// <summary>
        /// Binds the combo to the filtered list, selecting by place key and showing the label. The
        /// stored place is selected with _muteWeatherUi set, so the selection handler does not save
        /// it again. The default is used when no place, or an unknown one, is stored. The inner
        /// text box exists only after the template is applied, so hooking it is queued at Loaded
        /// priority.
        /// </summary>
        private void InitWeatherPlaceCombo()
        {
            CmbHavaDurumuSehir.ItemsSource = _weatherFiltered;
            CmbHavaDurumuSehir.DisplayMemberPath = nameof(DashboardWeatherPlaces.Place.Label);
            CmbHavaDurumuSehir.SelectedValuePath = nameof(DashboardWeatherPlaces.Place.Key);

            // The list is filled in full before selecting, so the stored place is among the items.
            ApplyWeatherPlaceFilter("");

            var current = DashboardWeatherPlaces.FindByKey(SettingsHelper.Get("dashboard_weather_place"))
                          ?? DashboardWeatherPlaces.Default;
            _muteWeatherUi = true;
            try
            {
                CmbHavaDurumuSehir.SelectedValue = current.Key;
                CmbHavaDurumuSehir.Text = current.Label;
            }
            finally
            {
                _muteWeatherUi = false;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(HookWeatherComboInnerTextBox));
        }

        /// <summary>
        /// Subscribes the filter handler to the combo's editable text box once. If the template
        /// part is not there yet, the method requeues itself at Loaded priority and keeps trying
        /// until the part appears.
        /// </summary>
        private void HookWeatherComboInnerTextBox()
        {
            if (_weatherComboInnerHooked)
                return;
            var t = GetWeatherComboInnerTextBox();
            if (t == null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(HookWeatherComboInnerTextBox));
                return;
            }

            _weatherComboInnerHooked = true;
            t.TextChanged += WeatherCityFilter_TextChanged;
        }

        /// <summary>
        /// Forces the template to be applied and looks up PART_EditableTextBox, the standard part
        /// name of an editable ComboBox template. Returns null when the part is missing or the
        /// lookup throws.
        /// </summary>
        private TextBox? GetWeatherComboInnerTextBox()
        {
            try
            {
                CmbHavaDurumuSehir.ApplyTemplate();
                return CmbHavaDurumuSehir.Template?.FindName("PART_EditableTextBox", CmbHavaDurumuSehir) as TextBox;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refilters the list as the user types, unless code is changing the text under the mute
        /// flag.
        /// </summary>
        private void WeatherCityFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_muteWeatherUi)
                return;
            if (sender is TextBox t)
                ApplyWeatherPlaceFilter(t.Text ?? "");
        }

        /// <summary>
        /// Refills _weatherFiltered with every place whose label contains the trimmed query,
        /// ignoring case in the current culture; an empty query lists all places. The previously
        /// selected key is reselected if it survived the filter. For example, "an" keeps each label
        /// containing "an" or "AN", and a filtered-out selection stays cleared.
        /// </summary>
        private void ApplyWeatherPlaceFilter(string query)
        {
            string q = query?.Trim() ?? "";
            // Read before Clear, since clearing the item source can drop the combo's selection.
            string? selKeep = CmbHavaDurumuSehir.SelectedValue as string;
            _muteWeatherUi = true;
            try
            {
                _weatherFiltered.Clear();
                foreach (var p in DashboardWeatherPlaces.Places)
                {
                    if (q.Length == 0 || p.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                        _weatherFiltered.Add(p);
                }

                if (!string.IsNullOrEmpty(selKeep) && _weatherFiltered.Any(x => x.Key == selKeep))
                    CmbHavaDurumuSehir.SelectedValue = selKeep;
            }
            finally
            {
                _muteWeatherUi = false;
            }
        }

        /// <summary>
        /// Saves the chosen place immediately, without the Save button or the dirty flag. Then,
        /// under the mute flag, it shows the place's label and restores the full list, so the next
        /// drop-down is unfiltered.
        /// </summary>
        private void CmbHavaDurumuSehir_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_muteWeatherUi)
                return;
            if (CmbHavaDurumuSehir.SelectedItem is not DashboardWeatherPlaces.Place place)
                return;
            SettingsHelper.Set("dashboard_weather_place", place.Key);
            _muteWeatherUi = true;
            try
            {
                CmbHavaDurumuSehir.Text = place.Label;
                ApplyWeatherPlaceFilter("");
            }
            finally
            {
                _muteWeatherUi = false;
            }
        }

        /// <summary>
        /// Opening the drop-down refilters by whatever is typed, so the list matches the text even
        /// if it changed while the list was closed.
        /// </summary>
        private void CmbHavaDurumuSehir_DropDownOpened(object sender, EventArgs e)
        {
            if (_muteWeatherUi)
                return;
            var t = GetWeatherComboInnerTextBox();
            ApplyWeatherPlaceFilter(t?.Text ?? "");
        }

        /// <summary>
        /// Commits typed text when focus leaves the combo. The work is deferred to Background
        /// priority, behind queued input and selection work. The mute flag is checked again inside,
        /// because code may set it before the callback runs.
        /// </summary>
        private void CmbHavaDurumuSehir_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_muteWeatherUi)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (_muteWeatherUi)
                    return;
                CommitWeatherPlaceFromText();
            }));
        }

        /// <summary>
        /// Accepts typed text only when it exactly equals a place label; that place is then saved
        /// and selected. Any other text, such as a partial name, reverts the combo to the stored
        /// place, or the default, without saving. Either way, the full list is restored.
        /// </summary>
        private void CommitWeatherPlaceFromText()
        {
            string raw = CmbHavaDurumuSehir.Text?.Trim() ?? "";
            var exact = DashboardWeatherPlaces.FindByLabelExact(raw);
            var fallback = DashboardWeatherPlaces.FindByKey(SettingsHelper.Get("dashboard_weather_place"))
                           ?? DashboardWeatherPlaces.Default;
            _muteWeatherUi = true;
            try
            {
                if (exact.HasValue)
                {
                    SettingsHelper.Set("dashboard_weather_place", exact.Value.Key);
                    CmbHavaDurumuSehir.SelectedValue = exact.Value.Key;
                    CmbHavaDurumuSehir.Text = exact.Value.Label;
                }
                else
                {
                    CmbHavaDurumuSehir.SelectedValue = fallback.Key;
                    CmbHavaDurumuSehir.Text = fallback.Label;
                }

                ApplyWeatherPlaceFilter("");
            }
            finally
            {
                _muteWeatherUi = false;
            }
        }

        /// <summary>
        /// Reloads the category, unit and tax grids. On a remote client, each list comes from its
        /// own request, and a failed one shows an empty grid without affecting the others. On the
        /// host, the lists come from the local helpers. New row objects are built every time, so
        /// all checks are cleared. An exception shows its message and type.
        /// </summary>
        private async Task YenileStokAyarlariAsync()
        {
            try
            {
                if (AppState.IsRemoteClient)
                {
                    var (okK, katRemote) = await RemoteApiService.GetCategoriesAsync();
                    // SiraNo is i + 1, so the first row shows 1.
                    if (okK && katRemote != null)
                        DgKategoriler.ItemsSource = katRemote.Select((c, i) => new KategoriRow(i + 1, c.Id, c.Name) { IsSelected = false }).ToList();
                    else
                        DgKategoriler.ItemsSource = new List<KategoriRow>();

                    var (okU, birRemote) = await RemoteApiService.GetUnitsAsync();
                    if (okU && birRemote != null)
                        DgBirimler.ItemsSource = birRemote.Select(u => new BirimRowWrapper(u)).ToList();
                    else
                        DgBirimler.ItemsSource = new List<BirimRowWrapper>();

                    var (okT, vergiRemote) = await RemoteApiService.GetTaxRatesAsync();
                    if (okT && vergiRemote != null)
                        DgVergi.ItemsSource = vergiRemote.Select(t => new VergiRowWrapper(t)).ToList();
                    else
                        DgVergi.ItemsSource = new List<VergiRowWrapper>();
                    return;
                }

                var kategoriler = CategoryHelper.GetAll();
                DgKategoriler.ItemsSource = kategoriler.Select((c, i) => new KategoriRow(i + 1, c.Id, c.Name) { IsSelected = false }).ToList();

                var birimler = UnitHelper.GetAll();
                DgBirimler.ItemsSource = birimler.Select(u => new BirimRowWrapper(u)).ToList();

                var vergiler = TaxRateHelper.GetAll();
                DgVergi.ItemsSource = vergiler.Select(t => new VergiRowWrapper(t)).ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Stok ayarları yüklenirken hata: " + ex.Message + "\n\n" + ex.GetType().Name, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds a category with the dialog's name, through the server or the local helper, and
        /// reloads the grids only on success. The remote call's error is its third tuple item.
        /// Locally no error text exists, so a failure is reported as a duplicate name.
        /// </summary>
        private async void BtnKategoriYeni_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new KategoriEkleWindow();
            // A cancelled dialog or a null name does nothing.
            if (dlg.ShowDialog() == true && dlg.ResultName != null)
            {
                bool ok;
                string? err = null;
                if (AppState.IsRemoteClient)
                {
                    var r = await RemoteApiService.AddCategoryAsync(dlg.ResultName);
                    ok = r.Item1;
                    err = r.Item3;
                }
                else
                {
                    ok = CategoryHelper.Add(dlg.ResultName);
                }

                if (ok)
                {
                    await YenileStokAyarlariAsync();
                    MessageBox.Show("Kategori eklendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Bu kategori adı zaten var.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Requires exactly one checked row; none or several stop with a message. The dialog gets
        /// the row's id and name. The remote update reports its error in the second tuple item,
        /// unlike the add call.
        /// </summary>
        private async void BtnKategoriDuzenle_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedKategoriler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Düzenlemek için bir kategori seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (selected.Count > 1)
            {
                MessageBox.Show("Yalnızca bir kategori seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var wrapper = selected[0];
            var dlg = new KategoriDuzenleWindow(new CategoryInfo(wrapper.Id, wrapper.Name));
            if (dlg.ShowDialog() == true && dlg.ResultName != null)
            {
                bool ok;
                string? err = null;
                if (AppState.IsRemoteClient)
                {
                    var r = await RemoteApiService.UpdateCategoryAsync(wrapper.Id, dlg.ResultName);
                    ok = r.Item1;
                    err = r.Item2;
                }
                else
                {
                    ok = CategoryHelper.Update(wrapper.Id, dlg.ResultName);
                }

                if (ok)
                {
                    await YenileStokAyarlariAsync();
                    MessageBox.Show("Kategori güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Bu kategori adı zaten var.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletes every checked category, one by one, after a single confirmation. Remote failures
        /// are collected with their names; local failures are simply not counted. The summary shows
        /// errors first, then the count. For example, three checked and two deleted locally gives
        /// "2 kategori silindi."; none deleted gives the in-use warning.
        /// </summary>
        private async void BtnKategoriSil_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedKategoriler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Silmek için bir kategori seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The confirmation names the category when one is checked and gives a count otherwise.
            string mesaj = selected.Count == 1
                ? $"\"{selected[0].Name}\" kategorisini silmek istediğinize emin misiniz?"
                : $"Seçilen {selected.Count} kategorisini silmek istediğinize emin misiniz?";
            if (MessageBox.Show(mesaj, "M-Storage", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            int silinen = 0;
            var errors = new List<string>();
            if (AppState.IsRemoteClient)
            {
                foreach (var wrapper in selected)
                {
                    var (ok, err) = await RemoteApiService.DeleteCategoryAsync(wrapper.Id);
                    if (ok)
                        silinen++;
                    else
                        errors.Add(wrapper.Name + ": " + (err ?? "Bilinmeyen hata"));
                }
            }
            else
            {
                foreach (var wrapper in selected)
                {
                    if (CategoryHelper.Delete(wrapper.Id))
                        silinen++;
                }
            }
            // The grids reload before the summary appears, so they already reflect the deletions.
            await YenileStokAyarlariAsync();
            if (errors.Count > 0)
                MessageBox.Show("Bazı kategoriler silinemedi:\n\n" + string.Join("\n", errors), "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (silinen > 0)
                MessageBox.Show(silinen == selected.Count ? "Kategori silindi." : $"{silinen} kategori silindi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Silinemedi. Bu kategoriler kullanılıyor olabilir.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns the checked rows in grid order. In this page, ItemsSource is only set to
        /// KategoriRow lists, which Cast relies on. A null source gives an empty list.
        /// </summary>
        private List<KategoriRow> GetSelectedKategoriler()
        {
            var items = DgKategoriler.ItemsSource as System.Collections.IEnumerable;
            if (items == null) return new List<KategoriRow>();
            return items.Cast<KategoriRow>().Where(r => r.IsSelected).ToList();
        }

        /// <summary>
        /// Same flow as adding a category, with a symbol added. The remote call gets an empty
        /// string for a null symbol, while the local helper receives the value as it is.
        /// </summary>
        private async void BtnBirimYeni_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new BirimEkleWindow();
            if (dlg.ShowDialog() == true && dlg.ResultName != null)
            {
                bool ok;
                string? err = null;
                if (AppState.IsRemoteClient)
                {
                    var r = await RemoteApiService.AddUnitAsync(dlg.ResultName, dlg.ResultSymbol ?? "");
                    ok = r.Item1;
                    err = r.Item3;
                }
                else
                {
                    ok = UnitHelper.Add(dlg.ResultName, dlg.ResultSymbol);
                }

                if (ok)
                {
                    await YenileStokAyarlariAsync();
                    MessageBox.Show("Birim eklendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Birim eklenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Edits exactly one checked unit. The dialog starts from the wrapped UnitInfo, and the
        /// result is saved under that unit's id.
        /// </summary>
        private async void BtnBirimDuzenle_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedBirimler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Düzenlemek için bir birim seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (selected.Count > 1)
            {
                MessageBox.Show("Yalnızca bir birim seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var wrapper = selected[0];
            var dlg = new UnitDuzenleWindow(wrapper.Unit);
            if (dlg.ShowDialog() == true && dlg.ResultName != null)
            {
                bool ok;
                string? err = null;
                if (AppState.IsRemoteClient)
                {
                    var r = await RemoteApiService.UpdateUnitAsync(wrapper.Id, dlg.ResultName, dlg.ResultSymbol ?? "");
                    ok = r.Item1;
                    err = r.Item2;
                }
                else
                {
                    ok = UnitHelper.Update(wrapper.Id, dlg.ResultName, dlg.ResultSymbol);
                }

                if (ok)
                {
                    await YenileStokAyarlariAsync();
                    MessageBox.Show("Birim güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Birim güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Applies the same deletion and summary rules as for categories, to the checked units.
        /// </summary>
        private async void BtnBirimSil_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedBirimler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Silmek için bir birim seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string mesaj = selected.Count == 1
                ? $"\"{selected[0].Name}\" birimini silmek istediğinize emin misiniz?"
                : $"Seçilen {selected.Count} birimini silmek istediğinize emin misiniz?";
            if (MessageBox.Show(mesaj, "M-Storage", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            int silinen = 0;
            var errors = new List<string>();
            if (AppState.IsRemoteClient)
            {
                foreach (var wrapper in selected)
                {
                    var (ok, err) = await RemoteApiService.DeleteUnitAsync(wrapper.Id);
                    if (ok)
                        silinen++;
                    else
                        errors.Add(wrapper.Name + ": " + (err ?? "Bilinmeyen hata"));
                }
            }
            else
            {
                foreach (var wrapper in selected)
                {
                    if (UnitHelper.Delete(wrapper.Id))
                        silinen++;
                }
            }
            await YenileStokAyarlariAsync();
            if (errors.Count > 0)
                MessageBox.Show("Bazı birimler silinemedi:\n\n" + string.Join("\n", errors), "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (silinen > 0)
                MessageBox.Show(silinen == selected.Count ? "Birim silindi." : $"{silinen} birim silindi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Silinemedi. Bu birimler kullanılıyor olabilir.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Checked unit rows in grid order, or an empty list when the grid has no source.
        /// </summary>
        private List<BirimRowWrapper> GetSelectedBirimler()
        {
            var items = DgBirimler.ItemsSource as System.Collections.IEnumerable;
            if (items == null) return new List<BirimRowWrapper>();
            return items.Cast<BirimRowWrapper>().Where(r => r.IsSelected).ToList();
        }

        /// <summary>
        /// Adds a tax rate with the dialog's name and rate. The remote error is the third tuple
        /// item, and only a success reloads the grids.
        /// </summary>
        private async void BtnVergiYeni_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new VergiOraniEkleWindow();
            if (dlg.ShowDialog() == true && dlg.ResultName != null)
            {
                bool ok;
                string? err = null;
                if (AppState.IsRemoteClient)
                {
                    var r = await RemoteApiService.AddTaxRateAsync(dlg.ResultName, dlg.ResultRate);
                    ok = r.Item1;
                    err = r.Item3;
                }
                else
                {
                    ok = TaxRateHelper.Add(dlg.ResultName, dlg.ResultRate);
                }

                if (ok)
                {
                    await YenileStokAyarlariAsync();
                    MessageBox.Show("Vergi oranı eklendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Vergi oranı eklenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Edits exactly one checked tax rate, starting the dialog from the wrapped TaxRateInfo.
        /// </summary>
        private async void BtnVergiDuzenle_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedVergiler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Düzenlemek için bir vergi oranı seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (selected.Count > 1)
            {
                MessageBox.Show("Yalnızca bir vergi oranı seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var wrapper = selected[0];
            var dlg = new VergiOraniDuzenleWindow(wrapper.Tax);
            if (dlg.ShowDialog() == true && dlg.ResultName != null)
            {
                bool ok;
                string? err = null;
                if (AppState.IsRemoteClient)
                {
                    var r = await RemoteApiService.UpdateTaxRateAsync(wrapper.Id, dlg.ResultName, dlg.ResultRate);
                    ok = r.Item1;
                    err = r.Item2;
                }
                else
                {
                    ok = TaxRateHelper.Update(wrapper.Id, dlg.ResultName, dlg.ResultRate);
                }

                if (ok)
                {
                    await YenileStokAyarlariAsync();
                    MessageBox.Show("Vergi oranı güncellendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show(err ?? "Vergi oranı güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same deletion flow for tax rates. When nothing is deleted, the message gives no reason.
        /// </summary>
        private async void BtnVergiSil_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedVergiler();
            if (selected.Count == 0)
            {
                MessageBox.Show("Silmek için bir vergi oranı seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string mesaj = selected.Count == 1
                ? $"\"{selected[0].Name}\" vergi oranını silmek istediğinize emin misiniz?"
                : $"Seçilen {selected.Count} vergi oranını silmek istediğinize emin misiniz?";
            if (MessageBox.Show(mesaj, "M-Storage", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            int silinen = 0;
            var errors = new List<string>();
            if (AppState.IsRemoteClient)
            {
                foreach (var wrapper in selected)
                {
                    var (ok, err) = await RemoteApiService.DeleteTaxRateAsync(wrapper.Id);
                    if (ok)
                        silinen++;
                    else
                        errors.Add(wrapper.Name + ": " + (err ?? "Bilinmeyen hata"));
                }
            }
            else
            {
                foreach (var wrapper in selected)
                {
                    if (TaxRateHelper.Delete(wrapper.Id))
                        silinen++;
                }
            }
            await YenileStokAyarlariAsync();
            if (errors.Count > 0)
                MessageBox.Show("Bazı vergi oranları silinemedi:\n\n" + string.Join("\n", errors), "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (silinen > 0)
                MessageBox.Show(silinen == selected.Count ? "Vergi oranı silindi." : $"{silinen} vergi oranı silindi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Silinemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Checked tax rows in grid order.
        /// </summary>
        private List<VergiRowWrapper> GetSelectedVergiler()
        {
            var items = DgVergi.ItemsSource as System.Collections.IEnumerable;
            if (items == null) return new List<VergiRowWrapper>();
            return items.Cast<VergiRowWrapper>().Where(r => r.IsSelected).ToList();
        }

        /// <summary>
        /// Shared by the company boxes. Only edits made after loading mark the page dirty.
        /// </summary>
        private void FirmaBilgisi_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isLoading)
                _isDirty = true;
        }

        private void FirmaBilgisi_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (!_isLoading)
                _isDirty = true;
        }

        /// <summary>
        /// Marks dirty only outside loading, since AyarlarPage_Loaded sets SelectedIndex itself.
        /// </summary>
        private void CmbParaBirimi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoading)
                _isDirty = true;
        }

        /// <summary>
        /// Saves everything this page holds for the current mode. On a remote client, company
        /// fields go to the server, and messaging and startup settings are written locally with
        /// failures ignored; _isDirty clears only when the server accepts. On the host, every value
        /// is written through SettingsHelper, followed by the startup entry and the template cards,
        /// and the page is marked clean. An exception from those host steps propagates to the
        /// caller.
        /// </summary>
        public void SaveSettings()
        {
            if (AppState.IsRemoteClient)
            {
                try
                {
                    // The fields are read here on the UI thread, and the save runs off it: its awaits
                    // would otherwise wait for the thread that GetResult blocks.
                    var alanlar = new[]
                    {
                        TxtFirmaAdi.Text ?? "",
                        TxtYetkiliKisi.Text ?? "",
                        TxtTelefon.Text ?? "",
                        CmbParaBirimi.SelectedItem?.ToString() ?? "TRY",
                        TxtFirmaAdres.Text ?? "",
                        TxtFirmaVergiDairesi.Text ?? "",
                        TxtFirmaVergiNo.Text ?? "",
                        TxtFirmaEposta.Text ?? "",
                        TxtFirmaWeb.Text ?? "",
                        TxtFirmaFax.Text ?? "",
                        TxtFirmaIl.Text ?? "",
                        TxtFirmaIlce.Text ?? ""
                    };
                    if (Task.Run(() => RemoteApiService.SaveSettingsAsync(alanlar[0], alanlar[1], alanlar[2], alanlar[3], alanlar[4], alanlar[5],
                        alanlar[6], alanlar[7], alanlar[8], alanlar[9], alanlar[10], alanlar[11])).GetAwaiter().GetResult())
                    {
                        _isDirty = false;
                    }
                }
                catch { /* sessiz yoksay */ }
                // These two write only local state, so they run whether or not the server save
                // succeeded.
                SaveEvolutionWhatsAppSettings();
                try
                {
                    WindowsStartupService.SetEnabled(ChkWindowsStartup.IsChecked == true);
                }
                catch
                {
                    /* sessiz yoksay */
                }
                return;
            }

            // Company boxes are saved exactly as typed, without the trimming applied to the
            // network boxes below.
            SettingsHelper.Set("firma_adi", TxtFirmaAdi.Text ?? "");
            SettingsHelper.Set("yetkili_kisi", TxtYetkiliKisi.Text ?? "");
            SettingsHelper.Set("telefon", TxtTelefon.Text ?? "");
            SettingsHelper.Set("firma_adres", TxtFirmaAdres.Text ?? "");
            SettingsHelper.Set("firma_vergi_dairesi", TxtFirmaVergiDairesi.Text ?? "");
            SettingsHelper.Set("firma_vergi_no", TxtFirmaVergiNo.Text ?? "");
            SettingsHelper.Set("firma_eposta", TxtFirmaEposta.Text ?? "");
            SettingsHelper.Set("firma_web", TxtFirmaWeb.Text ?? "");
            SettingsHelper.Set("firma_fax", TxtFirmaFax.Text ?? "");
            SettingsHelper.Set("firma_il", TxtFirmaIl.Text ?? "");
            SettingsHelper.Set("firma_ilce", TxtFirmaIlce.Text ?? "");
            SettingsHelper.Set("para_birimi", CmbParaBirimi.SelectedItem?.ToString() ?? "TRY");

            // The network address and port are trimmed. They are saved only on the host, where
            // their card is visible.
            SettingsHelper.Set("ag_ip", (TxtAgIp.Text ?? "").Trim());
            SettingsHelper.Set("ag_port", (TxtPort.Text ?? "").Trim());

            SaveEvolutionWhatsAppSettings();

            if (!AppState.IsRemoteClient)
            {
                WindowsStartupService.SetEnabled(ChkWindowsStartup.IsChecked == true);
            }

            // Runs last and writes only while the template form is visible.
            KaydetSablonAyarlari();
            _isDirty = false;
        }

        /// <summary>
        /// Fills the template form from stored settings, using fixed defaults for blanks, then
        /// rebuilds the column and company-table cards. The table column count is clamped to 1–9,
        /// so "12" gives 9, while "0" or unparsable text keeps 1.
        /// </summary>
        private void YukleSablonAyarlari()
        {
            TxtLogoYolu.Text = SettingsHelper.Get("sablon_logo_yolu") ?? "";
            TxtLogoGenislik.Text = SablonAyarlariniOku("sablon_logo_genislik", "4");
            TxtLogoYukseklik.Text = SablonAyarlariniOku("sablon_logo_yukseklik", "2");
            TxtSatirMinYukseklik.Text = SablonAyarlariniOku("sablon_satir_min_yukseklik", "0.8");
            TxtUrunGorselGenislik.Text = SablonAyarlariniOku("sablon_urun_gorsel_genislik", "2");
            TxtUrunGorselYukseklik.Text = SablonAyarlariniOku("sablon_urun_gorsel_yukseklik", "2");
            // Up to six stored items fill the six boxes. Missing items leave their boxes empty,
            // and any beyond six are not shown.
            var maddeler = SablonTemplateHelper.Maddeler;
            TxtMadde1.Text = maddeler.Length > 0 ? maddeler[0] : "";
            TxtMadde2.Text = maddeler.Length > 1 ? maddeler[1] : "";
            TxtMadde3.Text = maddeler.Length > 2 ? maddeler[2] : "";
            TxtMadde4.Text = maddeler.Length > 3 ? maddeler[3] : "";
            TxtMadde5.Text = maddeler.Length > 4 ? maddeler[4] : "";
            TxtMadde6.Text = maddeler.Length > 5 ? maddeler[5] : "";
            int secilenSutunSayisi = 1;
            var kayitliSayisi = SettingsHelper.Get("sablon_tablo_sutun_sayisi");
            if (!string.IsNullOrEmpty(kayitliSayisi) && int.TryParse(kayitliSayisi, out var iSayisi) && iSayisi >= 1)
                secilenSutunSayisi = Math.Clamp(iSayisi, 1, 9);

            CmbTabloSutunSayisi.ItemsSource = Enumerable.Range(1, 9).ToList();
            CmbTabloSutunSayisi.SelectedItem = secilenSutunSayisi;

            var mevcutAyarlar = SablonTemplateHelper.SutunAyarlari;
            var kayitliGenislikler = SettingsHelper.Get("sablon_sutun_genislikleri") ?? "";
            // Widths are split on ';' when the text contains one, and on ',' otherwise. For
            // example, "3;4.5;2" gives 3, 4.5 and 2. Each part goes through SutunGenisligiParse,
            // so a bad entry becomes 3 cm.
            var parcalar = kayitliGenislikler.Split(kayitliGenislikler.Contains(';') ? ';' : ',', StringSplitOptions.RemoveEmptyEntries);
            var mevcutGenislikler = parcalar.Select(s => SutunGenisligiParse(s.Trim())).ToList();

            BuildSutunAyarlariPanel(secilenSutunSayisi, mevcutGenislikler, mevcutAyarlar);

            int firmaSutunSayisi = SablonTemplateHelper.FirmaBilgisiTabloSutunSayisi;
            CmbFirmaTabloSutunSayisi.ItemsSource = Enumerable.Range(1, 8).ToList();
            CmbFirmaTabloSutunSayisi.SelectedItem = firmaSutunSayisi;
            // Range(6, 9) yields the sizes 6 through 14.
            CmbFirmaTabloFontBoyutu.ItemsSource = Enumerable.Range(6, 9).ToList();
            CmbFirmaTabloFontBoyutu.SelectedItem = SablonTemplateHelper.FirmaBilgisiTabloFontBoyutu;
            ChkFirmaTabloKalin.IsChecked = SablonTemplateHelper.FirmaBilgisiTabloKalin;
            var mevcutBaglantilar = SablonTemplateHelper.FirmaBilgisiTabloSutunAyarlari;
            BuildFirmaTabloPanel(firmaSutunSayisi, mevcutBaglantilar);
        }

        /// <summary>
        /// Font size changes count as edits only outside loading.
        /// </summary>
        private void CmbFirmaTabloFontBoyutu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoading)
                _isDirty = true;
        }

        /// <summary>
        /// Rebuilds the company-table cards for the new count while keeping earlier choices. The
        /// combo in each card, its second child, is read in order, and only string values are kept.
        /// A smaller count drops the tail; a larger one adds empty cards. Counts outside 1–8 are
        /// ignored.
        /// </summary>
        private void CmbFirmaTabloSutunSayisi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbFirmaTabloSutunSayisi.SelectedItem is not int count || count < 1 || count > 8)
                return;
            var mevcut = new List<string>();
            foreach (var child in SpFirmaTabloAyarlari.Children)
            {
                if (child is not StackPanel sp || sp.Children.Count < 2) continue;
                var cmb = sp.Children[1] as ComboBox;
                if (cmb?.SelectedValue is string s)
                    mevcut.Add(s ?? "");
            }
            BuildFirmaTabloPanel(count, mevcut.ToArray());
        }

        /// <summary>Firma bilgisi tablo sütun sayısı ve seçilen alanlar için panel yeniden oluşturulur.</summary>
        private void BuildFirmaTabloPanel(int sutunSayisi, string[]? mevcutBaglantilar)
        {
            // Clears and recreates one card per column, each holding a label and a field combo;
            // readers find the combo as the card's second child. Card i is placed at row i/3,
            // column i%3, so the fifth card (i=4) sits at row 1, column 1. Saved choices fill the
            // first cards, and the rest start empty.
            SpFirmaTabloAyarlari.Children.Clear();
            const int sutunUzunluk = 3;
            for (int i = 0; i < sutunSayisi; i++)
            {
                int satir = i / sutunUzunluk;
                int sutun = i % sutunUzunluk;
                string mevcutBaglanti = mevcutBaglantilar != null && i < mevcutBaglantilar.Length
                    ? mevcutBaglantilar[i] ?? ""
                    : "";

                // Cards in the third column get no left margin; the others get 12.
                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness((sutun == 2) ? 0 : 12, 0, 0, 8)
                };
                sp.Children.Add(new TextBlock { Text = $"Sütun {i + 1}:", VerticalAlignment = VerticalAlignment.Center, Width = 55, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(107, 107, 123)) });
                var cmbBaglanti = new ComboBox
                {
                    Width = 160,
                    Padding = new Thickness(6, 4, 6, 4),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    ItemsSource = FirmaBilgisiAlani.TumAlanlar,
                    DisplayMemberPath = "Display",
                    SelectedValuePath = "Value",
                    SelectedValue = string.IsNullOrEmpty(mevcutBaglanti) ? "" : mevcutBaglanti
                };
                // The handler is attached after SelectedValue is set in the initializer, so the
                // initial value does not mark the page dirty.
                cmbBaglanti.SelectionChanged += (_, _) => { if (!_isLoading) _isDirty = true; };
                sp.Children.Add(cmbBaglanti);
                Grid.SetRow(sp, satir);
                Grid.SetColumn(sp, sutun);
                SpFirmaTabloAyarlari.Children.Add(sp);
            }
        }

        /// <summary>Sütun ayarı kartlarını (cm + başlık + bağlantı) sütun sayısı ve mevcut değerlere göre yeniden oluşturur.</summary>
        private void BuildSutunAyarlariPanel(int sutunSayisi, List<double> mevcutGenislikler, SutunAyar[] mevcutAyarlar)
        {
            // Each card's child order is fixed: label, width box, "cm", title label, title box,
            // link label, link combo. KaydetSablonAyarlari, CmbTabloSutunSayisi_SelectionChanged
            // and GetRemoteSutunAyarlariJson read children 1, 4 and 6, and skip cards with fewer
            // than seven children. Any change to this order must be mirrored in those methods.
            SpSutunAyarlari.Children.Clear();
            const int sutunUzunluk = 3; // 4-5-6 veya 7-8-9: 3 sütun üst üste
            for (int i = 0; i < sutunSayisi; i++)
            {
                int sutunIndex = i;
                if (sutunIndex >= 9)
                    break;
                // Missing widths default to 3 cm, and missing titles and links to empty. Growing
                // from three to five columns therefore adds two cards showing 3.
                double w = sutunIndex < mevcutGenislikler.Count
                    ? mevcutGenislikler[sutunIndex]
                    : 3.0;
                string baslik = sutunIndex < mevcutAyarlar.Length ? mevcutAyarlar[sutunIndex].Baslik : "";
                string baglanti = sutunIndex < mevcutAyarlar.Length ? mevcutAyarlar[sutunIndex].BaglantiTipi : "";
                int satir = i / sutunUzunluk;
                int sutun = i % sutunUzunluk;
                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, (sutun == 2) ? 0 : 6, (satir == 2) ? 0 : 6)
                };
                sp.Children.Add(new TextBlock { Text = $"Sütun {i + 1}:", VerticalAlignment = VerticalAlignment.Center, Width = 40, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(107, 107, 123)) });
                // The width shows up to two decimals in invariant form: 2.5 as "2.5", 3.0 as "3".
                // The Tag holds the zero-based column index.
                var txtGenislik = new TextBox { Width = 34, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 2, 0), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Text = w.ToString("0.##", CultureInfo.InvariantCulture), Tag = sutunIndex };
                txtGenislik.TextChanged += (_, _) => { if (!_isLoading) _isDirty = true; };
                sp.Children.Add(txtGenislik);
                sp.Children.Add(new TextBlock { Text = "cm", VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 4, 0) });
                sp.Children.Add(new TextBlock { Text = "Başlık:", VerticalAlignment = VerticalAlignment.Center, Width = 38, FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 4, 0) });
                var txtBaslik = new TextBox { MinWidth = 52, MaxWidth = 72, Width = 58, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 4, 0), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Text = baslik, Tag = sutunIndex };
                txtBaslik.TextChanged += (_, _) => { if (!_isLoading) _isDirty = true; };
                sp.Children.Add(txtBaslik);
                sp.Children.Add(new TextBlock { Text = "Bağlantı:", VerticalAlignment = VerticalAlignment.Center, Width = 46, FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 4, 0) });
                var cmbBaglanti = new ComboBox
                {
                    Width = 76,
                    Padding = new Thickness(4, 3, 4, 3),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Tag = sutunIndex,
                    ItemsSource = SutunBaglantiTipi.TumTipler,
                    DisplayMemberPath = "Display",
                    SelectedValuePath = "Value",
                    SelectedValue = string.IsNullOrEmpty(baglanti) ? "" : baglanti
                };
                cmbBaglanti.SelectionChanged += (_, _) => { if (!_isLoading) _isDirty = true; };
                sp.Children.Add(cmbBaglanti);
                Grid.SetRow(sp, satir);
                Grid.SetColumn(sp, sutun);
                SpSutunAyarlari.Children.Add(sp);
            }
        }

        /// <summary>
        /// Parses a width first as an invariant number and then in Turkish format, clamping the
        /// result to 0.5–20 cm. Text that neither accepts gives 3. For example, "0.2" gives 0.5,
        /// "25" gives 20 and "abc" gives 3.
        /// </summary>
        private static double SutunGenisligiParse(string s)
        {
            var t = (s ?? "").Trim();
            if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ||
                double.TryParse(t, NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out v))
                return Math.Clamp(v, 0.5, 20.0);
            return 3.0;
        }

        /// <summary>
        /// Blank or whitespace settings yield the default; other values come back trimmed.
        /// </summary>
        private static string SablonAyarlariniOku(string key, string varsayilan)
        {
            string? kayitli = SettingsHelper.Get(key);
            return string.IsNullOrWhiteSpace(kayitli) ? varsayilan : kayitli.Trim();
        }

        /// <summary>
        /// Writes the template form back to settings, but only while both template panels are
        /// visible, so nothing is written while the form is hidden, as it is on a remote client.
        /// Columns are read from the cards in order. When at least one card exists, the widths are
        /// also joined with ';', the separator YukleSablonAyarlari checks for first.
        /// </summary>
        private void KaydetSablonAyarlari()
        {
            if (SablonAyarlariWrap.Visibility != Visibility.Visible)
                return;
            if (SablonAyarlariFormGrid.Visibility != Visibility.Visible)
                return;

            SettingsHelper.Set("sablon_logo_yolu", TxtLogoYolu.Text ?? "");
            SettingsHelper.Set("sablon_logo_genislik", (TxtLogoGenislik.Text ?? "").Trim());
            SettingsHelper.Set("sablon_logo_yukseklik", (TxtLogoYukseklik.Text ?? "").Trim());
            SettingsHelper.Set("sablon_satir_min_yukseklik", (TxtSatirMinYukseklik.Text ?? "").Trim());
            SettingsHelper.Set("sablon_urun_gorsel_genislik", (TxtUrunGorselGenislik.Text ?? "").Trim());
            SettingsHelper.Set("sablon_urun_gorsel_yukseklik", (TxtUrunGorselYukseklik.Text ?? "").Trim());

            // If nothing is selected, a column count of 1 is saved.
            int sutunSayisi = CmbTabloSutunSayisi.SelectedItem is int n ? n : 1;
            SettingsHelper.Set("sablon_tablo_sutun_sayisi", sutunSayisi.ToString());
            var ayarlar = new List<SutunAyar>();
            foreach (var child in SpSutunAyarlari.Children)
            {
                // Cards that do not match the seven-child layout are skipped.
                if (child is not StackPanel sp || sp.Children.Count < 7)
                    continue;
                if (sp.Children[1] is not TextBox txtGenislik || sp.Children[4] is not TextBox txtBaslik || sp.Children[6] is not ComboBox txtBaglanti)
                    continue;
                // Widths are parsed and clamped again on save, so a typed "0.1" is stored as 0.5.
                var w = SutunGenisligiParse((txtGenislik.Text ?? "").Trim());
                var baslik = (txtBaslik.Text ?? "").Trim();
                var baglanti = (txtBaglanti.SelectedValue as string) ?? "";
                ayarlar.Add(new SutunAyar(w, baslik, baglanti));
            }
            // With no cards, the previous column settings and widths stay as they were.
            if (ayarlar.Count > 0)
            {
                SablonTemplateHelper.SutunAyarlariniKaydet(ayarlar.ToArray());
                SettingsHelper.Set("sablon_sutun_genislikleri", string.Join(";", ayarlar.Select(a => a.GenislikCm.ToString("0.##", CultureInfo.InvariantCulture))));
            }

            // Items are saved by their 1-based number; an empty box is saved as an empty string.
            SablonTemplateHelper.MaddeKaydet(1, TxtMadde1.Text ?? "");
            SablonTemplateHelper.MaddeKaydet(2, TxtMadde2.Text ?? "");
            SablonTemplateHelper.MaddeKaydet(3, TxtMadde3.Text ?? "");
            SablonTemplateHelper.MaddeKaydet(4, TxtMadde4.Text ?? "");
            SablonTemplateHelper.MaddeKaydet(5, TxtMadde5.Text ?? "");
            SablonTemplateHelper.MaddeKaydet(6, TxtMadde6.Text ?? "");

            // The count and the list of choices are passed separately, so the list can be shorter
            // than the count when some combos hold no value.
            int firmaSutunSayisi = CmbFirmaTabloSutunSayisi.SelectedItem is int fn ? fn : 1;
            var firmaBaglantilari = new List<string>();
            foreach (var child in SpFirmaTabloAyarlari.Children)
            {
                if (child is StackPanel sp && sp.Children.Count >= 2 && sp.Children[1] is ComboBox cmb)
                {
                    if (cmb.SelectedValue is string s)
                        firmaBaglantilari.Add(s ?? "");
                }
            }
            SablonTemplateHelper.FirmaBilgisiTabloSutunAyarlariniKaydet(firmaSutunSayisi, firmaBaglantilari.ToArray());

            int firmaFont = CmbFirmaTabloFontBoyutu.SelectedItem is int ffn ? ffn : 9;
            // The font size defaults to 9 and is clamped to 6–14 before saving. The bold flag is
            // stored as "1" or "0".
            SettingsHelper.Set("sablon_firma_tablo_font_boyutu", Math.Clamp(firmaFont, 6, 14).ToString());
            SettingsHelper.Set("sablon_firma_tablo_kalin", ChkFirmaTabloKalin.IsChecked == true ? "1" : "0");
        }

        /// <summary>
        /// Only puts the chosen image path in the box; it is written to settings on Save.
        /// </summary>
        private void BtnLogoSec_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Görsel dosyaları|*.png;*.jpg;*.jpeg;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg|BMP|*.bmp|Tüm dosyalar|*.*",
                Title = "Logo seçin"
            };
            if (dlg.ShowDialog() == true)
            {
                TxtLogoYolu.Text = dlg.FileName;
                if (!_isLoading)
                    _isDirty = true;
            }
        }

        /// <summary>
        /// Clearing the box removes the logo path on the next save.
        /// </summary>
        private void BtnLogoKaldir_Click(object sender, RoutedEventArgs e)
        {
            TxtLogoYolu.Text = "";
            if (!_isLoading)
                _isDirty = true;
        }

        /// <summary>
        /// Rebuilds the column cards for a new count, carrying over each existing card's width,
        /// title and link. New cards get defaults, and cards beyond the new count are dropped. The
        /// rebuild runs with _isLoading set, and the page is then marked dirty once.
        /// </summary>
        private void CmbTabloSutunSayisi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            if (CmbTabloSutunSayisi.SelectedItem is not int secilen)
                return;

            // Mevcut genişlik, başlık ve bağlantı değerlerini koru; yeni sütunlara varsayılanlar
            var mevcutGenislikler = new List<double>();
            var mevcutAyarlar = new List<SutunAyar>();
            foreach (var child in SpSutunAyarlari.Children)
            {
                if (child is not StackPanel sp || sp.Children.Count < 7)
                    continue;
                if (sp.Children[1] is TextBox txtGenislik && sp.Children[4] is TextBox txtBaslik && sp.Children[6] is ComboBox txtBaglanti)
                {
                    double w = SutunGenisligiParse((txtGenislik.Text ?? "").Trim());
                    mevcutGenislikler.Add(w);
                    mevcutAyarlar.Add(new SutunAyar(w, (txtBaslik.Text ?? "").Trim(), (txtBaglanti.SelectedValue as string) ?? ""));
                }
            }
            _isLoading = true;
            BuildSutunAyarlariPanel(secilen, mevcutGenislikler, mevcutAyarlar.ToArray());
            _isLoading = false;
            _isDirty = true;
        }

        /// <summary>
        /// Sends the company fields and currency to the server asynchronously. The page is marked
        /// clean when the server accepts and dirty otherwise.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            bool ok = await RemoteApiService.SaveSettingsAsync(
                TxtFirmaAdi.Text ?? "",
                TxtYetkiliKisi.Text ?? "",
                TxtTelefon.Text ?? "",
                CmbParaBirimi.SelectedItem?.ToString() ?? "TRY",
                TxtFirmaAdres.Text ?? "",
                TxtFirmaVergiDairesi.Text ?? "",
                TxtFirmaVergiNo.Text ?? "",
                TxtFirmaEposta.Text ?? "",
                TxtFirmaWeb.Text ?? "",
                TxtFirmaFax.Text ?? "",
                TxtFirmaIl.Text ?? "",
                TxtFirmaIlce.Text ?? "");
            _isDirty = !ok;
            if (ok)
                _isDirty = false;
        }

        /// <summary>
        /// Hands logout to the main window; ConfigureAwait(true) keeps the continuation on the UI
        /// thread. Nothing happens when the page is not hosted in a MainWindow.
        /// </summary>
        private async void BtnOturumuKapat_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is not MainWindow mainWindow)
                return;
            await mainWindow.LogoutToLoginAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// On the host, the button goes through SaveSettings and then notifies ShareService after
        /// the settings are written. An exception from SaveSettings skips the success message, but
        /// finally still releases the button.
        /// </summary>
        private async void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (ButtonHelper.IsProcessing(btn)) return;
            try
            {
                ButtonHelper.StartProcessing(btn);
                if (AppState.IsRemoteClient)
                {
                    // Only the company card is shown on a remote client (the template and WhatsApp
                    // cards are hidden), so only its fields are sent: the host keeps the rest.
                    bool ok = await RemoteApiService.SaveSettingsRawAsync(new
                    {
                        firma_adi = TxtFirmaAdi.Text ?? "",
                        yetkili_kisi = TxtYetkiliKisi.Text ?? "",
                        telefon = TxtTelefon.Text ?? "",
                        para_birimi = CmbParaBirimi.SelectedItem?.ToString() ?? "TRY",
                        firma_adres = TxtFirmaAdres.Text ?? "",
                        firma_vergi_dairesi = TxtFirmaVergiDairesi.Text ?? "",
                        firma_vergi_no = TxtFirmaVergiNo.Text ?? "",
                        firma_eposta = TxtFirmaEposta.Text ?? "",
                        firma_web = TxtFirmaWeb.Text ?? "",
                        firma_fax = TxtFirmaFax.Text ?? "",
                        firma_il = TxtFirmaIl.Text ?? "",
                        firma_ilce = TxtFirmaIlce.Text ?? "",
                    });
                    try
                    {
                        WindowsStartupService.SetEnabled(ChkWindowsStartup.IsChecked == true);
                    }
                    catch
                    {
                        /* yerel kayıt defteri; sunucu kaydı başarılı sayılabilir */
                    }

                    // The dirty flag clears only when the server accepted the save; a failed
                    // startup write does not change that outcome.
                    if (ok) _isDirty = false;
                    MessageBox.Show(ok ? "Ayarlar kaydedildi." : "Kayıt başarısız.",
                        "M-Storage", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    return;
                }

                SaveSettings();
                ShareService.Instance.NotifyStateChanged();
                MessageBox.Show("Ayarlar kaydedildi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                ButtonHelper.EndProcessing(btn);
            }
        }

        /// <summary>
        /// Serialises the column cards as [{"w":3,"h":"…","b":"…"}], the form SablonTemplateHelper
        /// stores and reads. A width that does not parse is sent as 3 cm; clamping is left to the
        /// reader. Any failure sends "[]".
        /// </summary>
        private string GetRemoteSutunAyarlariJson()
        {
            try
            {
                var list = new List<object>();
                foreach (var child in SpSutunAyarlari.Children)
                {
                    if (child is not StackPanel sp || sp.Children.Count < 7)
                        continue;
                    if (sp.Children[1] is not TextBox txtGenislik || sp.Children[4] is not TextBox txtBaslik || sp.Children[6] is not ComboBox txtBaglanti)
                        continue;
                    // Commas are turned into dots before an invariant float parse, so "2,5" and
                    // "2.5" both send 2.5. Float style allows no thousands separator, so "1,250"
                    // becomes 1.25.
                    var w = double.TryParse((txtGenislik.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var cm) ? cm : 3.0;
                    var baslik = (txtBaslik.Text ?? "").Trim();
                    var baglanti = (txtBaglanti.SelectedValue as string) ?? "";
                    list.Add(new { w, h = baslik, b = baglanti });
                }
                return JsonSerializer.Serialize(list);
            }
            catch
            {
                return "[]";
            }
        }

        /// <summary>
        /// Serialises the company-table field choices as a JSON string array in card order. Only
        /// combos holding a string value are included, and any failure yields "[]".
        /// </summary>
        private string GetRemoteFirmaTabloBaglantilariJson()
        {
            try
            {
                var list = new List<string>();
                foreach (var child in SpFirmaTabloAyarlari.Children)
                {
                    if (child is StackPanel sp && sp.Children.Count >= 2 && sp.Children[1] is ComboBox cmb)
                    {
                        if (cmb.SelectedValue is string s)
                            list.Add(s ?? "");
                    }
                }
                return JsonSerializer.Serialize(list);
            }
            catch
            {
                return "[]";
            }
        }

        /// <summary>
        /// Reads one column object, accepting either the long property names or the short w/h/b
        /// ones; the long names win when both exist. The width goes through SutunGenisligiParse as
        /// text, so {"w":4} gives 4 and a missing width gives 3. A non-string short "b" is kept as
        /// raw text. A non-string long name makes GetString throw, which the caller's catch
        /// absorbs.
        /// </summary>
        private static void AppendRemoteSutunFromJsonObject(JsonElement it, List<double> genislikler, List<SutunAyar> ayarlar)
        {
            double w = 3.0;
            if (it.TryGetProperty("genislikCm", out var g))
                w = SutunGenisligiParse(g.ToString());
            else if (it.TryGetProperty("w", out var hw))
                w = SutunGenisligiParse(hw.ToString());
            string baslik = "";
            if (it.TryGetProperty("baslik", out var b))
                baslik = b.GetString() ?? "";
            else if (it.TryGetProperty("h", out var hb))
                baslik = hb.GetString() ?? "";
            string bag = "";
            if (it.TryGetProperty("baglantiTipi", out var bt))
                bag = bt.GetString() ?? "";
            else if (it.TryGetProperty("b", out var hb2))
                bag = hb2.ValueKind == JsonValueKind.String ? hb2.GetString() ?? "" : hb2.ToString();
            genislikler.Add(w);
            ayarlar.Add(new SutunAyar(w, baslik, bag));
        }

        /// <summary>Ayarlar JSON: <c>sablon_sutun_ayarlari</c> dizi veya dizi içeren JSON string.</summary>
        private static void FillRemoteSutunListsFromRoot(JsonElement root, List<double> genislikler, List<SutunAyar> ayarlar)
        {
            // The lists are cleared first. A missing key leaves them empty, and a failure midway
            // keeps only the entries read before it.
            genislikler.Clear();
            ayarlar.Clear();
            if (!TryGetJsonPropertyFlexible(root, "sablon_sutun_ayarlari", out var arr))
                return;
            try
            {
                if (arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in arr.EnumerateArray())
                        AppendRemoteSutunFromJsonObject(it, genislikler, ayarlar);
                    return;
                }

                // Invalid JSON inside the string throws into the catch, and a parsed value that is
                // not an array is ignored; both leave the lists empty.
                if (arr.ValueKind == JsonValueKind.String)
                {
                    string raw = arr.GetString() ?? "";
                    if (string.IsNullOrWhiteSpace(raw))
                        return;
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.ValueKind != JsonValueKind.Array)
                        return;
                    foreach (var it in doc.RootElement.EnumerateArray())
                        AppendRemoteSutunFromJsonObject(it, genislikler, ayarlar);
                }
            }
            catch { /* sessiz yoksay */ }
        }

        /// <summary>Ayarlar JSON: <c>sablon_firma_tablo_sutun_ayarlari</c> dizi veya JSON string dizisi.</summary>
        private static List<string> ParseRemoteFirmaTabloBaglantilar(JsonElement root)
        {
            // Positions are preserved: a non-string element becomes an empty string, so ["a", 1,
            // null] gives ["a", "", ""]. A missing key, a blank string or invalid JSON inside a
            // string gives an empty list.
            var list = new List<string>();
            if (!TryGetJsonPropertyFlexible(root, "sablon_firma_tablo_sutun_ayarlari", out var arr))
                return list;
            try
            {
                if (arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in arr.EnumerateArray())
                        list.Add(el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "");
                    return list;
                }

                if (arr.ValueKind == JsonValueKind.String)
                {
                    string raw = arr.GetString() ?? "";
                    if (string.IsNullOrWhiteSpace(raw))
                        return list;
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.ValueKind != JsonValueKind.Array)
                        return list;
                    foreach (var el in doc.RootElement.EnumerateArray())
                        list.Add(el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "");
                }
            }
            catch { /* sessiz yoksay */ }
            return list;
        }

        /// <summary>
        /// Fills the template form from a server settings document, using the same defaults as the
        /// local loader. Grj returns the default only when a value is missing or empty, so a stored
        /// "0" is kept. Counts and font size are parsed and clamped: a column count of 12 gives 9,
        /// a font size of 20 gives 14, and unparsable font text gives 9. The bold box is checked
        /// when the value is "1" or missing.
        /// </summary>
        private void YukleSablonAyarlariRemote(JsonElement root)
        {
            string Grj(string k, string def = "") => RemoteJsonStr(root, k) is var j && !string.IsNullOrEmpty(j) ? j : def;

            TxtLogoYolu.Text = Grj("sablon_logo_yolu");
            TxtLogoGenislik.Text = Grj("sablon_logo_genislik", "4");
            TxtLogoYukseklik.Text = Grj("sablon_logo_yukseklik", "2");
            TxtSatirMinYukseklik.Text = Grj("sablon_satir_min_yukseklik", "0.8");
            TxtUrunGorselGenislik.Text = Grj("sablon_urun_gorsel_genislik", "2");
            TxtUrunGorselYukseklik.Text = Grj("sablon_urun_gorsel_yukseklik", "2");
            TxtMadde1.Text = Grj("sablon_madde_1");
            TxtMadde2.Text = Grj("sablon_madde_2");
            TxtMadde3.Text = Grj("sablon_madde_3");
            TxtMadde4.Text = Grj("sablon_madde_4");
            TxtMadde5.Text = Grj("sablon_madde_5");
            TxtMadde6.Text = Grj("sablon_madde_6");

            int secilenSutunSayisi = 1;
            var kayitliSayisi = Grj("sablon_tablo_sutun_sayisi", "1");
            if (!string.IsNullOrEmpty(kayitliSayisi) && int.TryParse(kayitliSayisi, out var iSayisi) && iSayisi >= 1)
                secilenSutunSayisi = Math.Clamp(iSayisi, 1, 9);

            CmbTabloSutunSayisi.ItemsSource = Enumerable.Range(1, 9).ToList();
            CmbTabloSutunSayisi.SelectedItem = secilenSutunSayisi;

            var mevcutGenislikler = new List<double>();
            var mevcutAyarlar = new List<SutunAyar>();
            FillRemoteSutunListsFromRoot(root, mevcutGenislikler, mevcutAyarlar);
            BuildSutunAyarlariPanel(secilenSutunSayisi, mevcutGenislikler, mevcutAyarlar.ToArray());

            int firmaSutunSayisi = 1;
            var kayitliFirmaSayisi = Grj("sablon_firma_tablo_sutun_sayisi", "1");
            if (!string.IsNullOrEmpty(kayitliFirmaSayisi) && int.TryParse(kayitliFirmaSayisi, out var iFirma) && iFirma >= 1)
                firmaSutunSayisi = Math.Clamp(iFirma, 1, 8);

            CmbFirmaTabloSutunSayisi.ItemsSource = Enumerable.Range(1, 8).ToList();
            CmbFirmaTabloSutunSayisi.SelectedItem = firmaSutunSayisi;
            int firmaFontBoyutu = int.TryParse(Grj("sablon_firma_tablo_font_boyutu", "9"), out var ff) ? ff : 9;
            CmbFirmaTabloFontBoyutu.ItemsSource = Enumerable.Range(6, 9).ToList();
            CmbFirmaTabloFontBoyutu.SelectedItem = Math.Clamp(firmaFontBoyutu, 6, 14);
            ChkFirmaTabloKalin.IsChecked = Grj("sablon_firma_tablo_kalin", "1") == "1";
            var mevcutBaglantilar = ParseRemoteFirmaTabloBaglantilar(root);
            BuildFirmaTabloPanel(firmaSutunSayisi, mevcutBaglantilar.ToArray());
        }

        /// <summary>
        /// Saves the template form first, so the test document reflects what is on screen, then
        /// asks TeklifWordService for a test file and shows its path. Does nothing while the form
        /// is hidden.
        /// </summary>
        private void BtnTestWordOlustur_Click(object sender, RoutedEventArgs e)
        {
            if (SablonAyarlariWrap.Visibility != Visibility.Visible || SablonAyarlariFormGrid.Visibility != Visibility.Visible)
                return;
            KaydetSablonAyarlari();
            try
            {
                var path = TeklifWordService.OlusturTestWord();
                if (path != null)
                    MessageBox.Show("Test Word dosyası oluşturuldu:\n\n" + path, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Word dosyası oluşturulamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the host license card: this device's id, then the trial, valid or invalid state.
        /// In trial mode, the end field shows the remaining days, or "Süre doldu" once they reach
        /// zero or below. A valid license shows Süreli with its end date, or Süresiz, with a Modül
        /// prefix when module keys are present.
        /// </summary>
        private void RefreshLocalLisansKarti()
        {
            if (AppState.IsRemoteClient) return;
            string id = DeviceId.Get();
            TxtCihazId.Text = id;
            TxtCihazId.ToolTip = id;

            var green = new SolidColorBrush(Color.FromRgb(34, 139, 34));
            var red = new SolidColorBrush(Color.FromRgb(196, 48, 48));
            var gray = new SolidColorBrush(Color.FromRgb(107, 107, 123));
            if (AppState.IsTrialMode)
            {
                int kalanGun = TrialStateStore.GetTrialStatus(DeviceId.Get()).RemainingDays;
                TxtLisansDurum.Text = "Deneme";
                TxtLisansDurum.Foreground = gray;
                TxtLisansTipi.Text = "—";
                TxtBitisTarihi.Text = kalanGun > 0 ? $"{kalanGun} gün kaldı" : "Süre doldu";
            }
            else if (LicenseValidator.TryValidate(out var info, out _))
            {
                TxtLisansDurum.Text = "Geçerli";
                TxtLisansDurum.Foreground = green;
                string surelilik = info.BitisTarihi != null ? "Süreli" : "Süresiz";
                TxtLisansTipi.Text = info.EnabledModuleKeys != null ? "Modül — " + surelilik : surelilik;
                TxtBitisTarihi.Text = info.BitisTarihi?.ToString("dd.MM.yyyy") ?? "Süresiz";
            }
            else
            {
                TxtLisansDurum.Text = "Geçersiz";
                TxtLisansDurum.Foreground = red;
                TxtLisansTipi.Text = "Lisans bulunamadı veya uyumsuz";
                TxtBitisTarihi.Text = "—";
            }

            UpdateSecilenLisansYoluGostergesi();
        }

        /// <summary>
        /// The path indicator shows, in priority order: a picked file not yet installed; then an
        /// installed license, flagged when it sits at the legacy path; then a placeholder. Nothing
        /// changes while the upload panel is hidden.
        /// </summary>
        private void UpdateSecilenLisansYoluGostergesi()
        {
            if (PnlLisansYukleme.Visibility != Visibility.Visible) return;
            if (!string.IsNullOrEmpty(_secilenLisansYolu))
            {
                TxtSecilenLisansPath.Text = _secilenLisansYolu;
                return;
            }
            string? mevcut = LicenseValidator.GetExistingLicensePath();
            if (mevcut != null)
            {
                // The installed path is compared with the legacy path ignoring case.
                bool eskiKonum = string.Equals(mevcut, LicenseValidator.LegacyLicensePath, StringComparison.OrdinalIgnoreCase);
                TxtSecilenLisansPath.Text = eskiKonum
                    ? "Aktif lisans (eski konum, exe yanı):\n" + mevcut
                    : "Kayıtlı lisans:\n" + mevcut;
                return;
            }
            TxtSecilenLisansPath.Text = "Henüz dosya seçilmedi (.lic)";
        }

        /// <summary>
        /// Only remembers the picked file and updates the indicator. Installation happens in
        /// BtnLisansDogrula_Click.
        /// </summary>
        private void BtnLisansDosyaSec_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Lisans dosyası|*.lic|Tüm dosyalar|*.*",
                DefaultExt = "lic",
                Title = "Lisans dosyası seçin"
            };
            if (dlg.ShowDialog() != true) return;
            _secilenLisansYolu = dlg.FileName;
            UpdateSecilenLisansYoluGostergesi();
        }

        /// <summary>
        /// Installs the picked file through LicenseValidator and shows its error text on failure.
        /// On success, the license card, the messaging section (whose visibility follows the
        /// license policy) and the main window's license-dependent parts are refreshed. The picked
        /// path is kept, so the indicator still shows it.
        /// </summary>
        private void BtnLisansDogrula_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_secilenLisansYolu))
            {
                MessageBox.Show("Önce \"Dosya seç\" ile bu bilgisayar için üretilmiş license.lic dosyasını seçin.", "Lisans", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!LicenseValidator.TryInstallLicenseFromFile(_secilenLisansYolu, out var hata))
            {
                MessageBox.Show(hata, "Lisans doğrulanamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show("Lisans doğrulandı ve kaydedildi:\n\n" + LicenseValidator.LicensePath, "Lisans", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshLocalLisansKarti();
            LoadEvolutionWhatsAppUi();
            if (Window.GetWindow(this) is MainWindow mainWindow)
                mainWindow.RefreshLicenseDependentUi();
        }

        /// <summary>
        /// Writes LicenseValidator's device request text to the chosen file. Write errors are
        /// reported in a message box rather than thrown.
        /// </summary>
        private void BtnCihazExport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Cihaz talebi|cihaz_talebi.dat|Tüm dosyalar|*.*",
                DefaultExt = "dat",
                FileName = "cihaz_talebi.dat"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                string content = LicenseValidator.ExportDeviceRequest();
                File.WriteAllText(dlg.FileName, content);
                MessageBox.Show("Cihaz bilgisi dışa aktarıldı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dosya yazılamadı: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Backs up to a ZIP file chosen by the user. A remote client downloads the server's
        /// archive in a queued dispatcher callback, so this handler returns before the download
        /// ends. On the host, the database is copied into a unique temp folder and zipped under a
        /// fixed entry name, together with the top-level files of product_images. The temp files
        /// are removed in every case.
        /// </summary>
        private void BtnVeriYedekle_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ZIP arşivi|*.zip|Tüm dosyalar|*.*",
                DefaultExt = "zip",
                FileName = $"M-Storage_Yedek_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog() != true) return;

            if (AppState.IsRemoteClient)
            {
                // The dialog is captured by the lambda. The button stays disabled until the
                // download and file write finish or fail.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    BtnVeriYedekle.IsEnabled = false;
                    TxtVeriYedeklemeDurum.Visibility = System.Windows.Visibility.Collapsed;
                    try
                    {
                        // The whole archive arrives as one byte array and is written in one call.
                        // A failed or empty response shows a warning and writes nothing.
                        var (ok, bytes) = await RemoteApiService.DownloadBackupAsync();
                        if (!ok || bytes == null)
                        {
                            MessageBox.Show("Yedek alınamadı (uzak sunucu).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        File.WriteAllBytes(dlg.FileName, bytes);
                        MessageBox.Show("Yedek başarıyla alındı.\n\n" + dlg.FileName, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Yedek alınamadı: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    finally
                    {
                        BtnVeriYedekle.IsEnabled = true;
                    }
                });
                return;
            }

            BtnVeriYedekle.IsEnabled = false;
            TxtVeriYedeklemeDurum.Visibility = System.Windows.Visibility.Collapsed;

            try
            {
                string zipPath = dlg.FileName;
                // A new GUID per run keeps temp folders from different runs apart.
                string tempDir = Path.Combine(Path.GetTempPath(), $"M-Storage_yedek_{Guid.NewGuid():N}");
                string innerSqlitePath = Path.Combine(tempDir, "M-Storage.db");
                string pgSnapshotPath = Path.Combine(tempDir, "_pg_export.db");

                Directory.CreateDirectory(tempDir);

                try
                {
                    // PostgreSQL data is first exported to a SQLite snapshot, which VACUUM INTO
                    // then copies into the file that goes into the archive. Both database kinds
                    // therefore produce the same SQLite entry.
                    if (DatabaseContext.IsPostgreSQL)
                    {
                        PostgreSqlToSqliteSnapshotExporter.ExportCurrentPostgresToSqliteFile(pgSnapshotPath);

                        using (var sqliteConn = new SqliteConnection("Data Source=" + pgSnapshotPath))
                        {
                            sqliteConn.Open();
                            // Single quotes in the path are doubled so it stays a single SQL
                            // string literal: a folder named it's becomes it''s. VACUUM INTO
                            // writes a consistent copy of the open database to that file.
                            string snapshot = innerSqlitePath.Replace("'", "''", StringComparison.Ordinal);
                            using var cmd = sqliteConn.CreateCommand();
                            cmd.CommandText = "VACUUM INTO '" + snapshot + "'";
                            cmd.ExecuteNonQuery();
                        }

                        // temp export db'yi garanti sil
                        try { if (File.Exists(pgSnapshotPath)) File.Delete(pgSnapshotPath); } catch { }
                    }
                    else
                    {
                        // For SQLite, the live connection itself runs VACUUM INTO, copying the
                        // database without closing it.
                        using (var conn = DatabaseContext.CreateConnection())
                        {
                            conn.Open();
                            string snapshot = innerSqlitePath.Replace("'", "''", StringComparison.Ordinal);
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = "VACUUM INTO '" + snapshot + "'";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    string imageSourceDir = Path.Combine(DatabaseContext.DataDirectory, "product_images");

                    // Create mode writes a new archive at the chosen path. Entry names use a
                    // forward slash, so the images sit in a product_images folder inside the ZIP.
                    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    {
                        zip.CreateEntryFromFile(innerSqlitePath, "M-Storage.db");

                        if (Directory.Exists(imageSourceDir))
                        {
                            foreach (string file in Directory.GetFiles(imageSourceDir))
                            {
                                string entryName = "product_images/" + Path.GetFileName(file);
                                // Only the file name is kept, so image entries sit directly under
                                // product_images.
                                zip.CreateEntryFromFile(file, entryName);
                            }
                        }
                    }

                    MessageBox.Show("Yedek başarıyla alındı.\n\n" + zipPath, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                finally
                {
                    // Files are deleted before the non-recursive folder delete, which only
                    // succeeds on an empty folder. Cleanup failures are ignored, so they cannot
                    // hide the backup result.
                    try
                    {
                        if (File.Exists(innerSqlitePath)) File.Delete(innerSqlitePath);
                        if (File.Exists(pgSnapshotPath)) File.Delete(pgSnapshotPath);
                        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, false);
                    }
                    catch { /* yoksay */ }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Permission errors are caught before IOException and the general case, so each
                // gets its own advice text.
                MessageBox.Show("Yedek alınamadı: Klasöre yazma izniniz yok. Dokümanlar veya masaüstü gibi izinli bir konum seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (IOException ioEx)
            {
                MessageBox.Show("Yedek alınamadı: " + ioEx.Message + "\n\nDosya başka program tarafından kullanılıyor olabilir.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yedek alınamadı: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnVeriYedekle.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the backup merge window modally, owned by this page's window.
        /// </summary>
        private void BtnVeriYedekleBirlestir_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var win = new MergeBackupsWindow { Owner = owner };
            win.ShowDialog();
        }

        /// <summary>
        /// Restores from a ZIP file chosen by the user. A remote client uploads the whole file to
        /// the server in a queued callback. On the host, the archive is extracted into a unique
        /// temp folder, which finally deletes recursively on every exit, early returns included.
        /// </summary>
        private void BtnVeriYedekleYukle_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "ZIP arşivi|*.zip|Tüm dosyalar|*.*",
                DefaultExt = "zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog() != true) return;

            if (AppState.IsRemoteClient)
            {
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    BtnVeriYedekleYukle.IsEnabled = false;
                    try
                    {
                        // The whole file is read into memory and posted. On success, the server's
                        // message is shown, or a default text when it sends none.
                        byte[] bytes = File.ReadAllBytes(dlg.FileName);
                        var (ok, message) = await RemoteApiService.PostRestoreAsync(bytes);
                        MessageBox.Show(ok
                                ? (message ?? "Yedek yüklendi.")
                                : "Yedek yüklenemedi (uzak sunucu).",
                            "M-Storage", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Yedek yüklenemedi: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    finally
                    {
                        BtnVeriYedekleYukle.IsEnabled = true;
                    }
                });
                return;
            }

            BtnVeriYedekleYukle.IsEnabled = false;
            try
            {
                string zipPath = dlg.FileName;
                string targetDir = DatabaseContext.DataDirectory;
                string tempDirYerleldir = Path.Combine(Path.GetTempPath(), $"M-Storage_restore_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDirYerleldir);
                try
                {
                    // Extract (upload içeriği)
                    ZipFile.ExtractToDirectory(zipPath, tempDirYerleldir);

                    // AppBranding locates the database among the extracted files. If none is
                    // found, the restore stops here before anything is changed.
                    if (!AppBranding.TryFindExtractedDatabaseFile(tempDirYerleldir, out string? extractedDbPath))
                    {
                        MessageBox.Show("ZIP içinde veritabanı dosyası bulunamadı (M-Storage.db, AlreTro.db veya elrovio.db beklenir).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    string? extractedSqliteDbPath = extractedDbPath;

                    string imgFromZip = Path.Combine(tempDirYerleldir, "product_images");
                    string imgDest = Path.Combine(targetDir, "product_images");

                    // Copies the archive's top-level images into the data folder, overwriting
                    // files with the same name. Images that exist only locally are kept, and an
                    // archive without the folder copies nothing.
                    void CopyProductImages()
                    {
                        if (!Directory.Exists(imgFromZip)) return;
                        Directory.CreateDirectory(imgDest);
                        foreach (string file in Directory.GetFiles(imgFromZip))
                            File.Copy(file, Path.Combine(imgDest, Path.GetFileName(file)), overwrite: true);
                    }

                    // With PostgreSQL, the extracted SQLite file is imported into the server after
                    // an explicit confirmation, and then the images are copied. No restart is
                    // triggered on this path.
                    if (DatabaseContext.IsPostgreSQL)
                    {
                        var confirmPg = MessageBox.Show(
                            "PostgreSQL üzerindeki mevcut tüm uygulama verisi silinecek ve ZIP içindeki SQLite yedeği sunucuya aktarılacak.\n\nBu işlem geri alınamaz. Devam etmek istiyor musunuz?",
                            "M-Storage — SQLite yedeğini PostgreSQL’e aktar",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        if (confirmPg != MessageBoxResult.Yes)
                            return;
                        SqliteToPostgreSqlBackupImporter.ImportFromSqliteFile(extractedSqliteDbPath);
                        CopyProductImages();

                        MessageBox.Show("SQLite yedeği PostgreSQL’e aktarıldı; ürün görselleri güncellendi.\n\nÖneri: uygulamayı yeniden başlatın (açık ekranlar önbellek kullanıyor olabilir).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // For SQLite, the live database is not touched. The backup is staged in the
                    // data folder under a fixed .restored name, whatever it was called in the
                    // archive, and the restart below launches a new process from the same
                    // executable.
                    string restoredPath = Path.Combine(targetDir, "M-Storage.db.restored");
                    File.Copy(extractedSqliteDbPath, restoredPath, overwrite: true);
                    string dbFileName = Path.GetFileName(extractedSqliteDbPath);
                    // The -wal and -shm companions are copied under the staged name as well,
                    // because SQLite keeps committed pages in the -wal file until a checkpoint
                    // moves them into the main file.
                    foreach (string suffix in new[] { "-wal", "-shm" })
                    {
                        string walOrShm = Path.Combine(tempDirYerleldir, dbFileName + suffix);
                        if (File.Exists(walOrShm))
                            File.Copy(walOrShm, restoredPath + suffix, overwrite: true);
                    }
                    CopyProductImages();

                    // Choosing Cancel leaves the staged file in place without restarting. If no
                    // executable path can be found, the application keeps running.
                    var restart = MessageBox.Show("Yedek yüklendi. Değişikliklerin uygulanması için uygulama yeniden başlatılacak.", "M-Storage", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                    if (restart == MessageBoxResult.OK)
                    {
                        // Environment.ProcessPath is tried first, then the main module's file
                        // name.
                        string exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
                        if (!string.IsNullOrEmpty(exePath))
                        {
                            Process.Start(exePath);
                            System.Windows.Application.Current.Shutdown();
                        }
                    }
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(tempDirYerleldir)) Directory.Delete(tempDirYerleldir, true);
                    }
                    catch { /* temizlik başarısız olursa yoksay */ }
                }
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Yedek yüklenemedi: Yazma izni yok. Uygulamayı yönetici olarak çalıştırın veya veri klasörüne erişiminizi kontrol edin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yedek yüklenemedi: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnVeriYedekleYukle.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks or clears every category row to match the header checkbox. Nothing happens when
        /// the grid has no source.
        /// </summary>
        private void ChkKategoriSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox cb && DgKategoriler.ItemsSource != null)
            {
                bool all = cb.IsChecked == true;
                foreach (KategoriRow r in DgKategoriler.ItemsSource)
                    r.IsSelected = all;
            }
        }

        /// <summary>
        /// Lets a click anywhere on a row toggle its check. Clicks on a checkbox are left to that
        /// checkbox, so one click does not toggle twice. The event is not marked handled, so the
        /// grid's own click handling still runs.
        /// </summary>
        private void DgKategoriler_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject depObj) return;
            if (FindVisualParent<System.Windows.Controls.CheckBox>(depObj) != null) return;
            var row = FindVisualParent<DataGridRow>(depObj);
            if (row?.Item is KategoriRow wrapper)
                wrapper.IsSelected = !wrapper.IsSelected;
        }

        /// <summary>
        /// Same row-click toggle, for unit rows.
        /// </summary>
        private void DgBirimler_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject depObj) return;
            if (FindVisualParent<System.Windows.Controls.CheckBox>(depObj) != null) return;
            var row = FindVisualParent<DataGridRow>(depObj);
            if (row?.Item is BirimRowWrapper wrapper)
                wrapper.IsSelected = !wrapper.IsSelected;
        }

        /// <summary>
        /// Same row-click toggle, for tax rows.
        /// </summary>
        private void DgVergi_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject depObj) return;
            if (FindVisualParent<System.Windows.Controls.CheckBox>(depObj) != null) return;
            var row = FindVisualParent<DataGridRow>(depObj);
            if (row?.Item is VergiRowWrapper wrapper)
                wrapper.IsSelected = !wrapper.IsSelected;
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with the element itself and moving up
        /// through its visual parents. Returns null when the root is passed without a match.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T parent)
                    return parent;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// Header select-all for the unit grid, with the same rules as the category version.
        /// </summary>
        private void ChkBirimSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox cb && DgBirimler.ItemsSource != null)
            {
                bool all = cb.IsChecked == true;
                foreach (BirimRowWrapper r in DgBirimler.ItemsSource)
                    r.IsSelected = all;
            }
        }

        /// <summary>
        /// Header select-all for the tax grid, with the same rules as the category version.
        /// </summary>
        private void ChkVergiSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox cb && DgVergi.ItemsSource != null)
            {
                bool all = cb.IsChecked == true;
                foreach (VergiRowWrapper r in DgVergi.ItemsSource)
                    r.IsSelected = all;
            }
        }
    }
}
