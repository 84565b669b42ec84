/*
 * Fills the home page with three independent cards: weather for the place chosen in settings,
 * exchange rates, and a notification list. All three loads start in parallel from the Loaded event
 * without being awaited, so each card appears when its own source answers. The notification rows
 * are kept in _bildirimler. The read, pin and dismiss buttons change those rows in memory, and
 * every change that affects order or visibility rebuilds the bound list through
 * BildirimleriGoster.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views.Pages
{
    /// <summary>
    /// Ana sayfa: seçili şehrin hava durumu, TCMB kurları ve bildirimler (okundu / sabitle / kapat).
    /// Veriler sayfa göründükten sonra yüklenir.
    /// </summary>
    public partial class AnasayfaPage : UserControl
    {
        /// <summary>
        /// This is the in-memory source of truth for the notification list. Each load replaces it
        /// with the result of BuildAsync, so pin and dismiss changes made here last only until the
        /// next load.
        /// </summary>
        private List<DashboardNotificationRowItem> _bildirimler = new();

        public AnasayfaPage()
        {
            InitializeComponent();
            // WPF can raise Loaded again each time the page re-enters the visual tree, so every
            // card reloads on each visit.
            Loaded += (_, _) =>
            {
                _ = HavaYukleAsync();
                _ = KurlarYukleAsync();
                _ = BildirimleriYukleAsync();
            };
        }

        private async Task HavaYukleAsync()
        {
            // An unknown or missing saved key falls back to the default place, so a label and
            // coordinates are always available.
            var place = DashboardWeatherPlaces.FindByKey(SettingsHelper.Get(DashboardWeatherPlaces.SettingsKey)) ?? DashboardWeatherPlaces.Default;
            TxtHavaKonum.Text = place.Label;
            var w = await DashboardWeatherService.GetAsync(place.Lat, place.Lon, place.Label, place.TimezoneId);
            // A failed fetch shows only the error text and keeps the card's existing background
            // and colours.
            if (w == null)
            {
                TxtHavaDetay.Text = "Hava durumu alınamadı.";
                return;
            }
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // White or black text is chosen from the weather code and day flag so that it
            // contrasts with the card background picked on the next line.
            var light = DashboardWeatherService.PreferLightForeground(w.WeatherCode, w.IsDay);
            var fg = light ? Brushes.White : Brushes.Black;
            BorderHava.Background = DashboardWeatherService.CardBackgroundBrush(w.WeatherCode, w.IsDay);
            TxtHavaKonum.Foreground = TxtHavaSicaklik.Foreground = TxtHavaDetay.Foreground = fg;
            HavaIkon.Content = WeatherVectorIcons.Build(w.WeatherCode, w.IsDay, fg, Brushes.Gold);
            TxtHavaSicaklik.Text = $"{w.TemperatureC.ToString("0.#", tr)} °C";
            // Wind direction is optional; when it is absent the detail line ends at the speed.
            var ruzgar = w.WindDirectionDegrees.HasValue ? " " + DashboardWeatherService.WindDirectionLabelTurkish(w.WindDirectionDegrees.Value) : "";
            TxtHavaDetay.Text = $"{DashboardWeatherService.DescribeWeatherCode(w.WeatherCode)} · Hissedilen {w.ApparentTemperatureC.ToString("0.#", tr)} °C · " +
                                $"Nem %{w.RelativeHumidity} · Rüzgâr {w.WindSpeedKmh.ToString("0.#", tr)} km/s{ruzgar}";
        }

        private async Task KurlarYukleAsync()
        {
            try
            {
                // If fetching or parsing throws, the grid keeps its previous source and the
                // message shows the exception text.
                DgKurlar.ItemsSource = await DashboardTcmbService.GetRatesAsync();
                TxtKurDurum.Text = "";
            }
            catch (Exception ex)
            {
                TxtKurDurum.Text = "Kurlar alınamadı: " + ex.Message;
            }
        }

        private async Task BildirimleriYukleAsync()
        {
            try
            {
                _bildirimler = await DashboardSmartNotificationsService.BuildAsync();
                BildirimleriGoster();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Bildirimler yüklenirken hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Kapatılanlar gizlenir; sabitlenenler başta, sonra en yeniler.</summary>
        private void BildirimleriGoster()
        {
            // Dismissed rows are hidden, not removed. Sorting descending on the boolean puts
            // pinned rows first (true ranks above false), and the newest rows come first within
            // each group.
            LstBildirimler.ItemsSource = _bildirimler
                .Where(b => !b.IsDismissed)
                .OrderByDescending(b => b.IsPinned)
                .ThenByDescending(b => b.CreatedAt)
                .ToList();
        }

        private void BtnOkundu_Click(object sender, RoutedEventArgs e)
        {
            // Reading does not affect order or visibility, so the list is not rebuilt.
            if (LstBildirimler.SelectedItem is DashboardNotificationRowItem b)
                b.IsRead = true;
        }

        private void BtnSabitle_Click(object sender, RoutedEventArgs e)
        {
            if (LstBildirimler.SelectedItem is not DashboardNotificationRowItem b) return;
            // Pinning toggles, so a second click unpins. The rebuild is needed because the pin
            // flag drives the sort.
            b.IsPinned = !b.IsPinned;
            BildirimleriGoster();
        }

        private void BtnKapat_Click(object sender, RoutedEventArgs e)
        {
            // Rows with AllowDismiss false ignore the close button without any message.
            if (LstBildirimler.SelectedItem is not DashboardNotificationRowItem b || !b.AllowDismiss) return;
            b.IsDismissed = true;
            BildirimleriGoster();
        }
    }
}
