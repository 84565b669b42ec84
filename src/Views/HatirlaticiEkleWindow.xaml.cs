/*
 * Collects a reminder's title, description, date and time, an optional repeat interval and a
 * WhatsApp recipient in a modal dialog. On load and on the refresh button, chats are fetched from
 * EvolutionWhatsAppService, sorted and bound to the combo, and the _chatsLoading flag keeps a
 * second fetch from starting while one is still running. The recipient is either the selected chat
 * or, when the number checkbox is ticked, digits typed after a chosen country code. Saving checks
 * the input, fills RemindAt and the repeat fields, and closes with DialogResult true, after which
 * callers read the public properties.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElroVio.Services;

namespace ElroVio.Views
{
    public partial class HatirlaticiEkleWindow : Window
    {
        /// <summary>
        /// True while a chat fetch is awaiting; it blocks a second fetch and keeps the refresh
        /// button disabled while the number checkbox is toggled.
        /// </summary>
        private bool _chatsLoading;

        public string ReminderTitle => TxtBaslik.Text?.Trim()!;
        public string? Description => TxtAciklama.Text?.Trim();
        /// <summary>
        /// Set only by a successful save, as the picked date at midnight plus the parsed time;
        /// until then it keeps its default value.
        /// </summary>
        public DateTime RemindAt { get; private set; }
        public bool IsRecurring => ChkTekrarla.IsChecked == true;
        /// <summary>
        /// The three repeat values are reset to zero on every save attempt and filled only when
        /// recurrence is ticked; zero means that unit is not used.
        /// </summary>
        public int RepeatDays { get; private set; }
        public int RepeatMonths { get; private set; }
        public int RepeatYears { get; private set; }

        /// <summary>
        /// Manual number mode wins over any combo selection; otherwise the selected chat's Id is
        /// normalized, and an empty result is turned into null so callers see one "no target"
        /// value.
        /// </summary>
        public string? WhatsAppTargetDigits
        {
            get
            {
                if (ChkNumaraIle.IsChecked == true)
                    return BuildManualPhoneDigits();
                if (CmbWhatsAppHedef.SelectedItem is EvolutionChatInfo c)
                {
                    var resolved = EvolutionWhatsAppService.NormalizeRecipient(c!.Id);
                    return string.IsNullOrEmpty(resolved) ? null : resolved;
                }

                return null;
            }
        }

        /// <summary>
        /// Only set for a chat picked from the list; falls back to DisplayText when the chat's name
        /// is null or blank.
        /// </summary>
        public string? WhatsAppDisplayName
        {
            get
            {
                if (ChkNumaraIle.IsChecked == true) return null;
                if (CmbWhatsAppHedef.SelectedItem is not EvolutionChatInfo c) return null;
                var n = (c!.Name ?? "").Trim();
                return string.IsNullOrWhiteSpace(n) ? c.DisplayText : n;
            }
        }

        public HatirlaticiEkleWindow()
        {
            InitializeComponent();
            DpHatirlatmaTarihi.SelectedDate = DateTime.Today;
            // Defaults the time box to one hour ahead, e.g. at 13:20 it shows "14:20"; late in the
            // evening this wraps to an early hour while the date stays today.
            TxtSaat.Text = DateTime.Now.AddHours(1).ToString("HH:mm");
            InitCountryCodes();
            // The combo's search uses each chat's SearchText, and an empty string for any item
            // that is not a chat.
            CmbWhatsAppHedef.AramaMetni = o =>
                (o as EvolutionChatInfo)?.SearchText ?? "";
            TxtWhatsAppListeDurum.Text = "Sohbet listesi yükleniyor…";
        }

        /// <summary>
        /// Event handlers must be async void; the fetch catches its own exceptions, so none escape
        /// here.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e) =>
            await LoadWhatsAppChatsAsync();

        private async void BtnWhatsAppListeYenile_Click(object sender, RoutedEventArgs e) =>
            await LoadWhatsAppChatsAsync();

        /// <summary>
        /// Both failure paths, a false ok flag and a thrown exception, bind an empty array so that
        /// stale chats from an earlier fetch cannot stay selectable.
        /// </summary>
        private async Task LoadWhatsAppChatsAsync()
        {
            if (_chatsLoading)
                return;
            _chatsLoading = true;
            BtnWhatsAppListeYenile.IsEnabled = false;
            TxtWhatsAppListeDurum.Text = "Sohbet listesi yükleniyor…";
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which is needed
                // because the following lines touch WPF controls.
                var (ok, items, err) = await EvolutionWhatsAppService.ListChatsAsync().ConfigureAwait(true);
                if (!ok)
                {
                    CmbWhatsAppHedef.ItemsSource = Array.Empty<EvolutionChatInfo>();
                    TxtWhatsAppListeDurum.Text = FormatChatListStatusError(err);
                    return;
                }

                // Groups come first, since true sorts before false in descending order, then names
                // alphabetically, ignoring case in the current culture.
                var sorted = items.OrderByDescending(c => c.IsGroup)
                    .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                CmbWhatsAppHedef.ItemsSource = sorted;
                TxtWhatsAppListeDurum.Text = sorted.Count == 0
                    ? "Henüz sohbet bulunamadı. WhatsApp’ta mesajlaştığınız kişiler/gruplar burada görünür; yoksa numara ile ekleyin."
                    : $"{sorted.Count} kişi/grup listelendi. Yazarak arayabilirsiniz.";
            }
            catch (Exception ex)
            {
                CmbWhatsAppHedef.ItemsSource = Array.Empty<EvolutionChatInfo>();
                TxtWhatsAppListeDurum.Text = FormatChatListStatusError(ex.Message);
            }
            finally
            {
                _chatsLoading = false;
                // Re-enables refresh only when manual number mode is off, the same rule
                // ChkNumaraIle_Changed applies.
                BtnWhatsAppListeYenile.IsEnabled = ChkNumaraIle.IsChecked != true;
            }
        }

        private void ChkNumaraIle_Changed(object sender, RoutedEventArgs e)
        {
            var manual = ChkNumaraIle.IsChecked == true;
            PnlNumaraIle.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
            CmbWhatsAppHedef.IsEnabled = !manual;
            // Keeps refresh disabled during a running fetch, so toggling the checkbox cannot
            // re-enable it mid-load.
            BtnWhatsAppListeYenile.IsEnabled = !manual && !_chatsLoading;
        }

        private void ChkTekrarla_Changed(object sender, RoutedEventArgs e)
        {
            var on = ChkTekrarla.IsChecked == true;
            PnlTekrarAraligi.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            TxtTarihBaslik.Text = on ? "İlk hatırlatma tarihi" : "Hatırlatma tarihi";
        }

        /// <summary>
        /// Keeps only the digits, strips leading zeros but keeps at least one digit, and prefixes
        /// the country code before normalizing. Example: "0532 123 45 67" becomes "5321234567",
        /// then "905321234567" with the default code. Input with no digits gives null.
        /// </summary>
        private string? BuildManualPhoneDigits()
        {
            var digits = new string((TxtHatirlatmaTelefon?.Text ?? "").Where(char.IsDigit).ToArray());
            while (digits.Length > 1 && digits[0] == '0')
                digits = digits[1..];
            if (digits.Length == 0)
                return null;
            // Used when no country item is selected or its tag is empty.
            var cc = "90";
            if (CmbUlkeKodu.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag.Length > 0)
                cc = tag;
            var n = EvolutionWhatsAppService.NormalizePhoneDigits(cc + digits);
            return string.IsNullOrEmpty(n) ? null : n;
        }

        private void InitCountryCodes()
        {
            // Each item's Tag holds the bare dialing code read by BuildManualPhoneDigits; Content
            // is only the visible label.
            CmbUlkeKodu.Items.Clear();
            void Add(string tag, string text)
            {
                CmbUlkeKodu.Items.Add(new ComboBoxItem { Tag = tag, Content = text });
            }

            Add("90", "Türkiye (+90)");
            Add("1", "ABD / Kanada (+1)");
            Add("44", "Birleşik Krallık (+44)");
            Add("49", "Almanya (+49)");
            Add("33", "Fransa (+33)");
            Add("31", "Hollanda (+31)");
            Add("32", "Belçika (+32)");
            Add("43", "Avusturya (+43)");
            Add("39", "İtalya (+39)");
            Add("34", "İspanya (+34)");
            Add("41", "İsviçre (+41)");
            Add("46", "İsveç (+46)");
            Add("47", "Norveç (+47)");
            Add("45", "Danimarka (+45)");
            Add("48", "Polonya (+48)");
            Add("40", "Romanya (+40)");
            Add("359", "Bulgaristan (+359)");
            Add("30", "Yunanistan (+30)");
            Add("994", "Azerbaycan (+994)");
            Add("966", "Suudi Arabistan (+966)");
            Add("971", "BAE (+971)");
            Add("20", "Mısır (+20)");
            Add("381", "Sırbistan (+381)");
            Add("383", "Kosova (+383)");
            Add("387", "Bosna-Hersek (+387)");
            Add("389", "Kuzey Makedonya (+389)");
            Add("355", "Arnavutluk (+355)");
            // Selects the first entry added, so a country code is set from the start.
            CmbUlkeKodu.SelectedIndex = 0;
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Checks run in this order: title, date, time, then repeat interval. Each failure shows a
        /// warning and returns, leaving the dialog open.
        /// </summary>
        private void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtBaslik.Text))
            {
                MessageBox.Show("Başlık girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!DpHatirlatmaTarihi.SelectedDate.HasValue)
            {
                MessageBox.Show("Hatırlatma tarihi seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only a time of day in the range 00:00 up to but not including 24:00 is accepted.
            // TimeSpan.TryParse reads a bare "14" as fourteen days, which the range check rejects,
            // while "14:30" passes.
            if (!TimeSpan.TryParse(TxtSaat.Text?.Trim(), out var time)
                || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            {
                MessageBox.Show("Saati 24 saat formatında girin. Örnek: 14:30", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reset matters because an earlier failed attempt may have set these; a save
            // without recurrence must report zeros.
            RepeatDays = 0;
            RepeatMonths = 0;
            RepeatYears = 0;
            if (ChkTekrarla.IsChecked == true)
            {
                // The || chain stops at the first box that fails to parse.
                if (!TryParseRepeatBox(TxtTekrarGun.Text, out var d)
                    || !TryParseRepeatBox(TxtTekrarAy.Text, out var m)
                    || !TryParseRepeatBox(TxtTekrarYil.Text, out var y))
                {
                    MessageBox.Show("Tekrar aralığı yalnızca tam sayı olabilir (0 veya boş = kullanılmaz).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                RepeatDays = d;
                RepeatMonths = m;
                RepeatYears = y;
                // The parser already rejects negatives, so this in effect rejects the case where
                // all three are blank or zero.
                if (RepeatDays <= 0 && RepeatMonths <= 0 && RepeatYears <= 0)
                {
                    MessageBox.Show("Tekrarla seçiliyken en az bir aralık girin (gün, ay veya yıl).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // .Date drops any time part of the picker value, so the date plus 14:30 gives that day
            // at exactly 14:30.
            var d0 = DpHatirlatmaTarihi.SelectedDate!.Value.Date;
            RemindAt = d0.Add(time);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A blank box counts as 0 and succeeds; text that is not an integer, or a negative number,
        /// fails.
        /// </summary>
        private static bool TryParseRepeatBox(string? text, out int value)
        {
            value = 0;
            var t = (text ?? "").Trim();
            if (t.Length == 0)
                return true;
            if (!int.TryParse(t, out value))
                return false;
            if (value < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Maps a raw error to status text. A blank error gives the generic hint, license-related
        /// text is shown as it is, and missing settings get a fixed message. Connection and HTTP
        /// errors, or any text longer than 140 characters, also fall back to the generic hint;
        /// anything else is shown trimmed.
        /// </summary>
        private static string FormatChatListStatusError(string? err)
        {
            const string KisaAciklama =
                "WhatsApp bağlantısı yok. Ayarlar’dan bağlanıp QR okutun; yoksa numara ile ekleyebilirsiniz.";

            if (string.IsNullOrWhiteSpace(err))
                return KisaAciklama;

            var t = err.Trim();
            if (t.Contains("lisans", StringComparison.OrdinalIgnoreCase))
                return t;
            if (t.Contains("ayarları eksik", StringComparison.OrdinalIgnoreCase))
                return "WhatsApp ayarları eksik. Ayarlar’dan bağlanın veya numara ile ekleyin.";

            // Invariant lowercasing makes the substring checks ignore case; the "http " prefix
            // check catches any message that starts with an HTTP status.
            var lower = t.ToLowerInvariant();
            if (lower.Contains("404")
                || lower.Contains("connection closed")
                || lower.Contains("cannot get")
                || lower.Contains("not found")
                || lower.Contains("refused")
                || lower.Contains("zaman aşımı")
                || lower.Contains("timeout")
                || lower.Contains("bağlantı")
                || lower.Contains("oturum")
                || lower.Contains("çalışmıyor")
                || lower.Contains("http 4")
                || lower.Contains("http 5")
                || lower.StartsWith("http ", StringComparison.Ordinal))
                return KisaAciklama;

            if (t.Length > 140)
                return KisaAciklama;

            return t;
        }
    }
}
