/*
 * Reminder page that loads reminders either from the remote API or from the local ReminderHelper
 * store, depending on AppState.IsRemoteClient. The unfiltered list is cached in _allReminders, and
 * ApplyFilter rebuilds three grids from that cache: all reminders, upcoming ones and expired ones.
 * Search typing re-filters only the cache and does not re-fetch. Add, delete and complete actions
 * work on the rows ticked in the main grid, call the remote or local backend once per reminder,
 * and then call YenileAsync so the grids reflect the new state. Each action reports its result in
 * a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views.Pages
{
    public partial class HatirlaticiPage : UserControl
    {
        /// <summary>
        /// Unfiltered cache from the last load; each refresh replaces it whole and ApplyFilter
        /// reads from it.
        /// </summary>
        private List<ReminderInfo> _allReminders = new();

        public HatirlaticiPage()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // Fire-and-forget is acceptable here because YenileAsync catches its own
                // exceptions; WPF can raise Loaded more than once, and each time triggers a
                // reload.
                _ = YenileAsync();
                UpdateAramaPlaceholder();
            };
        }

        private async Task YenileAsync()
        {
            try
            {
                if (AppState.IsRemoteClient)
                {
                    // Remote mode asks only for open reminders, while local mode loads everything,
                    // so completed items appear only in local mode.
                    var (success, data) = await RemoteApiService.GetRemindersAsync(includeCompleted: false);
                    // A failed remote call falls back to an empty list without showing any
                    // message.
                    _allReminders = success && data is not null ? data : new List<ReminderInfo>();
                }
                else
                {
                    _allReminders = ReminderHelper.GetAll();
                }
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hatırlatmalar yüklenirken hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // Clears the cache and all three grids so stale rows cannot be ticked and acted on
                // after a failed load.
                _allReminders = new List<ReminderInfo>();
                DgHatirlatmalar.ItemsSource = new List<ReminderRowItem>();
                DgYaklasan.ItemsSource = new List<ReminderRowItem>();
                DgSuresiDolan.ItemsSource = new List<ReminderRowItem>();
            }
        }

        private void ApplyFilter()
        {
            // Null-conditionals keep this safe if it runs before the textbox exists;
            // whitespace-only input counts as no filter.
            var q = TxtArama?.Text?.Trim() ?? "";
            // Case-insensitive substring match across several fields, e.g. "ali" matches a Title
            // of "Ali Bey". Description and the WhatsApp fields are null-coalesced; Title,
            // RemindAtFormatted and Status are used as is.
            var filtered = string.IsNullOrWhiteSpace(q)
                ? _allReminders
                : _allReminders.Where(r =>
                    r.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (r.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (r.WhatsappPhoneDigits ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (r.WhatsappDisplayName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.RemindAtFormatted.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.Status.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

            // false sorts before true, so open reminders come first, then future before past, then
            // by time ascending within each group.
            var allSorted = filtered
                .OrderBy(r => r.IsCompleted)
                .ThenBy(r => r.RemindAt < DateTime.Now)
                .ThenBy(r => r.RemindAt)
                .ToList();
            DgHatirlatmalar.ItemsSource = ToRows(allSorted);
            // Upcoming: not completed and due now or later, soonest first.
            DgYaklasan.ItemsSource = ToRows(filtered.Where(r => !r.IsCompleted && r.RemindAt >= DateTime.Now).OrderBy(r => r.RemindAt));
            // Expired uses the model's IsExpired flag rather than comparing times here, and lists
            // the most recent first.
            DgSuresiDolan.ItemsSource = ToRows(filtered.Where(r => r.IsExpired).OrderByDescending(r => r.RemindAt));
        }

        /// <summary>
        /// Numbers rows 1..n in enumeration order; ToList runs the lambda immediately, so each call
        /// (and therefore each grid) gets its own numbering starting at 1.
        /// </summary>
        private static List<ReminderRowItem> ToRows(IEnumerable<ReminderInfo> reminders)
        {
            int sira = 1;
            // Each call creates new row objects, so the main grid's rows are replaced on every
            // filter or refresh.
            return reminders.Select(r => new ReminderRowItem(r, sira++)).ToList();
        }

        private void UpdateAramaPlaceholder()
        {
            // Placeholder is shown only while the search box is empty or whitespace.
            if (TxtAramaPlaceholder != null)
                TxtAramaPlaceholder.Visibility = string.IsNullOrWhiteSpace(TxtArama?.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TxtArama_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateAramaPlaceholder();
            ApplyFilter();
        }

        private void ChkSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // Ticks or unticks every row currently in the main grid, which means only the rows
            // that survived the current filter.
            if (sender is CheckBox cb && DgHatirlatmalar.ItemsSource is System.Collections.IEnumerable items)
            {
                // IsChecked can be null for a three-state box; anything other than true unticks.
                bool check = cb.IsChecked == true;
                foreach (var item in items)
                    ((ReminderRowItem)item).IsSelected = check;
            }
        }

        /// <summary>Satıra tıklanınca tik durumu değişir. Tik kutusuna tıklanırsa dokunulmaz.</summary>
        private void DgHatirlatmalar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked visual element so clicks on any part of a row are handled.
            var source = e.OriginalSource as DependencyObject;
            // Returning here lets the checkbox toggle itself; otherwise the row toggle would flip
            // it a second time and cancel the click.
            if (FindVisualParent<CheckBox>(source) != null) return;
            var row = FindVisualParent<DataGridRow>(source);
            if (row?.Item is ReminderRowItem vm)
                vm.IsSelected = !vm.IsSelected;
        }

        /// <summary>
        /// The starting element itself is tested first; returns null when no ancestor of type T
        /// exists or child is null.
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

        private List<ReminderRowItem> GetSelectedReminders()
        {
            // Selection is read only from the main grid; the upcoming and expired grids do not
            // feed any action.
            var items = DgHatirlatmalar.ItemsSource;
            if (items == null) return new List<ReminderRowItem>();
            // The cast relies on ApplyFilter and YenileAsync always assigning
            // List<ReminderRowItem> to this grid.
            return items.Cast<ReminderRowItem>().Where(r => r.IsSelected).ToList();
        }

        private async void BtnYeni_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new HatirlaticiEkleWindow
            {
                Owner = Window.GetWindow(this)
            };
            // Anything other than an explicit OK (cancel, close) saves nothing.
            if (dlg.ShowDialog() != true) return;
            await SaveNewReminderFromDialogAsync(dlg);
        }

        private async Task SaveNewReminderFromDialogAsync(HatirlaticiEkleWindow dlg)
        {
            try
            {
                bool success;
                if (AppState.IsRemoteClient)
                {
                    // Repeat values are sent only for recurring reminders; a one-off reminder
                    // sends 0 for days, months and years.
                    var (ok, _, err) = await RemoteApiService.AddReminderAsync(
                        dlg.ReminderTitle,
                        dlg.Description,
                        dlg.RemindAt,
                        dlg.WhatsAppTargetDigits,
                        dlg.IsRecurring ? dlg.RepeatDays : 0,
                        dlg.IsRecurring ? dlg.RepeatMonths : 0,
                        dlg.IsRecurring ? dlg.RepeatYears : 0,
                        dlg.WhatsAppDisplayName);
                    success = ok;
                    // The server's error text is shown when present, and then the generic failure
                    // message below appears as well.
                    if (!success && !string.IsNullOrWhiteSpace(err))
                        MessageBox.Show(err, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    var r = ReminderHelper.Add(
                        dlg.ReminderTitle,
                        dlg.Description,
                        dlg.RemindAt,
                        dlg.WhatsAppTargetDigits,
                        dlg.IsRecurring ? dlg.RepeatDays : 0,
                        dlg.IsRecurring ? dlg.RepeatMonths : 0,
                        dlg.IsRecurring ? dlg.RepeatYears : 0,
                        dlg.WhatsAppDisplayName);
                    // Local add signals success with a positive return value.
                    success = r > 0;
                }

                if (success)
                {
                    var successMessage = dlg.IsRecurring ? "Tekrarlayan hatırlatma eklendi." : "Hatırlatma eklendi.";
                    // The WhatsApp hint is built from the dialog's target and description; a
                    // non-empty hint turns the success message into a warning.
                    var waHint = EvolutionWhatsAppService.GetReminderWhatsAppScheduleHint(dlg.WhatsAppTargetDigits, dlg.Description);
                    // Reloads before showing the message so the new reminder is already visible
                    // behind the dialog.
                    await YenileAsync();
                    if (!string.IsNullOrWhiteSpace(waHint))
                        MessageBox.Show(successMessage + "\n\n" + waHint, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                    else
                        MessageBox.Show(successMessage, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Hatırlatma eklenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnSil_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedReminders();
            if (selected.Count == 0)
            {
                MessageBox.Show("Silmek için bir veya daha fazla hatırlatma seçin (tik atın).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string msg = selected.Count == 1
                ? $"'{selected[0].Title}' hatırlatmasını silmek istediğinize emin misiniz?"
                : $"Seçilen {selected.Count} hatırlatmayı silmek istediğinize emin misiniz?";
            // Nothing is deleted unless the user explicitly answers Yes.
            if (MessageBox.Show(msg, "M-Storage - Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                int okCount = 0;
                // Deletes one reminder at a time and counts successes; if a call throws, the
                // remaining rows are not processed and the catch shows the error.
                foreach (var row in selected)
                {
                    bool ok;
                    if (AppState.IsRemoteClient)
                        ok = await RemoteApiService.DeleteReminderAsync(row.Id);
                    else
                        ok = ReminderHelper.Delete(row.Id);
                    if (ok) okCount++;
                }
                // Refresh happens once, after the whole loop. For example, with 3 selected and 2
                // deleted, the message reads "2 silindi, 1 silinemedi".
                await YenileAsync();
                if (okCount == selected.Count)
                    MessageBox.Show(okCount == 1 ? "Hatırlatma silindi." : $"{okCount} hatırlatma silindi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show($"{okCount} silindi, {selected.Count - okCount} silinemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnTamamlandi_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedReminders();
            if (selected.Count == 0)
            {
                MessageBox.Show("Tamamlandı yapmak için bir veya daha fazla hatırlatma seçin (tik atın).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Already-completed rows are dropped, so the confirmation and the counts cover only
            // open reminders.
            var openSelected = selected.Where(r => !r.Info.IsCompleted).ToList();
            if (openSelected.Count == 0)
            {
                MessageBox.Show("Seçili hatırlatmalar zaten tamamlanmış.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string confirmMsg = openSelected.Count == 1
                ? $"'{openSelected[0].Title}' hatırlatmasını tamamlandı yapmak istiyor musunuz?"
                : $"Seçilen {openSelected.Count} hatırlatmayı tamamlandı yapmak istiyor musunuz?";
            if (MessageBox.Show(confirmMsg, "M-Storage - Hatırlatıcı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                int okCount = 0;
                foreach (var row in openSelected)
                {
                    bool ok;
                    if (AppState.IsRemoteClient)
                        ok = await RemoteApiService.CompleteReminderAsync(row.Id);
                    else
                        ok = ReminderHelper.Complete(row.Id);
                    if (ok) okCount++;
                }
                await YenileAsync();
                // Success is measured against openSelected, not against every ticked row.
                if (okCount == openSelected.Count)
                    MessageBox.Show(okCount == 1 ? "Hatırlatma tamamlandı." : $"{okCount} hatırlatma tamamlandı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show($"{okCount} tamamlandı, {openSelected.Count - okCount} güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDetay_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedReminders();
            if (selected.Count == 0)
            {
                MessageBox.Show("Detay için bir hatırlatma seçin (tik atın).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The detail window takes a single ReminderInfo, so exactly one ticked row is
            // required.
            if (selected.Count > 1)
            {
                MessageBox.Show("Detay için yalnızca bir hatırlatma seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Opened modally and owned by the host window; the grids are not refreshed afterwards.
            var w = new HatirlaticiDetayWindow(selected[0].Info) { Owner = Window.GetWindow(this) };
            w.ShowDialog();
        }
    }
}
