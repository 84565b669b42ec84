/*
 * Collects the dashboard's smart notification cards: critical stock, today's quote summary, aged
 * receivables and payables, and due reminders. BuildAsync picks the path. A remote client asks the
 * server API and, when that call fails, falls back to open reminders alone. Otherwise BuildLocal
 * runs each local source in turn, each one guarded so a failure does not stop the rest. Every
 * source appends DashboardNotificationRowItem cards to one shared list, which is then sorted
 * newest first. Every card built here is unread, not loading and cannot be dismissed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using ElroVio.Data;
using ElroVio.ViewModels;

namespace ElroVio.Services
{
    /// <summary>
    /// Ana ekrandaki akıllı uyarılar: kritik stok, günlük teklif özeti ve geciken bakiyeler.
    /// Yerel veritabanı veya sunucu API üzerinden okunur.
    /// </summary>
    public static class DashboardSmartNotificationsService
    {
        /// <summary>
        /// Only balances open for at least this many days produce a card; the check is &gt;=, so
        /// exactly 7 days qualifies.
        /// </summary>
        private const int OpenBalanceAgeDaysThreshold = 7;
        /// <summary>
        /// Cap per kind of card: reminders, receivables and payables each take at most this many.
        /// The stock query repeats 12 as its own LIMIT.
        /// </summary>
        private const int MaxPerTypeCards = 12;

        /// <summary>
        /// The local path goes through Task.Run because its database and helper calls are
        /// synchronous.
        /// </summary>
        public static Task<List<DashboardNotificationRowItem>> BuildAsync()
        {
            if (AppState.IsRemoteClient)
                return BuildRemoteAsync();
            return Task.Run(BuildLocal);
        }

        /// <summary>
        /// When the server answers ok with a non-null list, that list is returned as it came,
        /// without re-sorting.
        /// </summary>
        private static async Task<List<DashboardNotificationRowItem>> BuildRemoteAsync()
        {
            var (ok, rows) = await RemoteApiService.GetDashboardNotificationsAsync().ConfigureAwait(false);
            if (ok && rows != null)
                return rows;

            var extra = new List<DashboardNotificationRowItem>();
            try
            {
                // Fallback: only reminders are shown, fetched separately, and any exception here
                // yields an empty list rather than a failure.
                var (ok2, due) = await RemoteApiService.GetRemindersAsync(onlyOpen: true).ConfigureAwait(false);
                if (ok2 && due != null)
                    AddReminderNotifications(due, extra);
            }
            catch
            {
                // ignored — sadece rapor/fallback
            }

            // Newest first by CreatedAt, the same order the local build uses.
            extra.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
            return extra;
        }

        private static List<DashboardNotificationRowItem> BuildLocal()
        {
            // Runs one source and swallows its exception, so a failing source loses only its own
            // cards; cards it added before throwing stay in the list.
            void Guvenli(Action a)
            {
                try { a(); } catch { /* tek rapor hatası diğerlerini kilitlemesin */ }
            }

            var list = new List<DashboardNotificationRowItem>();

            Guvenli(() =>
            {
                // The connection exists only for the stock query and is disposed when this lambda
                // ends.
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                AddCriticalStockNotifications(conn, list);
            });

            Guvenli(() => AddTodayQuoteSummary(list));
            Guvenli(() => AddGecikenBakiyeNotifications(list));
            Guvenli(() => AddReminderNotifications(ReminderHelper.GetDueOpen(), list));

            // One final sort merges all sources newest first; stock and quote cards are stamped
            // with the current time, so they usually rise above reminders and aged balances.
            list.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
            return list;
        }

        private static void AddReminderNotifications(IEnumerable<ReminderInfo> reminders, List<DashboardNotificationRowItem> output)
        {
            // Keeps due reminders, latest RemindAt first, and at most MaxPerTypeCards of them.
            foreach (var r in reminders
                .Where(x => x.IsDue)
                .OrderByDescending(x => x.RemindAt)
                .Take(MaxPerTypeCards))
            {
                var body = string.IsNullOrWhiteSpace(r.Description) ? "—" : r.Description.Trim();
                // Whole days overdue, floored and clamped at zero: a reminder set 2.7 days ago
                // gives 2 and the suffix " · 2 gün gecikmiş"; a future or unset
                // (DateTime.MinValue) time gives no suffix.
                var days = r.RemindAt == DateTime.MinValue ? 0 : Math.Max(0, (int)Math.Floor((DateTime.Now - r.RemindAt).TotalDays));
                var suffix = days > 0 ? $" · {days} gün gecikmiş" : "";
                // An unset time is stamped as now so MinValue does not push the card to the bottom
                // of the sort.
                var when = r.RemindAt == DateTime.MinValue ? DateTime.Now : r.RemindAt;
                // The id carries the reminder Id, so each reminder gets its own card id.
                output.Add(new DashboardNotificationRowItem(
                    $"smart:reminder_due:{r.Id}",
                    when,
                    r.Title.Trim(),
                    body,
                    "Hatırlatıcı · " + r.RemindAtFormatted + suffix,
                    "\uE823",
                    Color.FromRgb(59, 130, 246),
                    isUnread: true,
                    isLoading: false,
                    allowDismiss: false));
            }
        }

        /// <summary>
        /// Builds at most one card that lists products at or below their minimum stock.
        /// </summary>
        private static void AddCriticalStockNotifications(System.Data.Common.DbConnection conn, List<DashboardNotificationRowItem> output)
        {
            using var cmd = conn.CreateCommand();
            // Only products with a positive minimum count; the most negative shortfall (quantity
            // minus minimum) comes first, ties broken by barcode, at most 12 rows.
            cmd.CommandText =
@"SELECT id, barkod, COALESCE(marka,''), COALESCE(model,''), miktar, min_stok_seviyesi
FROM products
WHERE min_stok_seviyesi > 0
  AND miktar <= min_stok_seviyesi
ORDER BY (miktar - min_stok_seviyesi) ASC, barkod ASC
LIMIT 12";
            using var r = cmd.ExecuteReader();
            var rows = new List<(long Id, string Barkod, string Ad, double Mkt, double Min)>();
            while (r.Read())
            {
                var id = r.GetInt64(0);
                var barkod = r.IsDBNull(1) ? "" : r.GetString(1);
                var marka = r.IsDBNull(2) ? "" : r.GetString(2);
                var model = r.IsDBNull(3) ? "" : r.GetString(3);
                // Brand and model are joined by a space with blanks skipped, so "A" and "" give
                // "A"; when both are blank the barcode becomes the name.
                var name = string.Join(" ", new[] { marka, model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
                if (string.IsNullOrWhiteSpace(name)) name = barkod;
                var mkt = r.IsDBNull(4) ? 0 : r.GetDouble(4);
                var min = r.IsDBNull(5) ? 0 : r.GetDouble(5);
                rows.Add((id, barkod, name, mkt, min));
            }

            // No critical product means no card at all.
            if (rows.Count == 0) return;

            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // Turkish number formatting, so 1234.5 prints as 1.234,50.
            var lines = rows.Select(x => $"- {x.Ad} ({x.Barkod}) · {x.Mkt.ToString("N2", tr)} / min {x.Min.ToString("N2", tr)}").ToList();
            // The count is of fetched rows, so it never exceeds 12 even when more products
            // qualify.
            var body = $"Kritik stok seviyesinde {rows.Count} ürün var.\n" + string.Join("\n", lines);
            output.Add(new DashboardNotificationRowItem(
                "smart:critical_stock",
                DateTime.Now,
                "Kritik stok uyarısı",
                body,
                "Stok modülü",
                "\uE7BA",
                Color.FromRgb(225, 29, 72),
                isUnread: true,
                isLoading: false,
                allowDismiss: false));
        }

        private static void AddTodayQuoteSummary(List<DashboardNotificationRowItem> output)
        {
            var today = DateTime.Today;
            // Today is passed as both ends of the date range.
            var list = TeklifHelper.GetAllWithTotals(null, today, today);
            if (list.Count == 0) return;

            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // Each quote adds its discounted total when it has one, else its general total: quotes
            // (discounted 90, general 100) and (no discount, general 50) sum to 140.
            var sumTry = list.Sum(t => t.Item2.IndirimliToplam is { } d ? d : t.Item2.GenelToplam);
            var parite = SablonTemplateHelper.ParaBirimi;
            output.Add(new DashboardNotificationRowItem(
                $"smart:quotes_today:{today:yyyyMMdd}",
                DateTime.Now,
                "Bugünün teklif özeti",
                $"Bugün {list.Count} teklif oluşturuldu · Toplam {sumTry.ToString("N2", tr)} {parite}",
                "Teklifler",
                "\uE8A5",
                Color.FromRgb(59, 130, 246),
                isUnread: true,
                isLoading: false,
                allowDismiss: false));
        }

        /// <summary>
        /// Adds aged receivable and aged payable cards from the debt/credit report; each kind is
        /// capped separately, so up to 24 cards.
        /// </summary>
        private static void AddGecikenBakiyeNotifications(List<DashboardNotificationRowItem> output)
        {
            // Code and title joined by " | " with blanks skipped; "Cari" when both are blank.
            string Gorunen(BorcAlacakSatir s)
            {
                var parts = new[] { s.CariKodu, s.Unvan }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                if (parts.Length > 0) return string.Join(" | ", parts);
                return "Cari";
            }

            // Only the row list of the report is used; both arguments are passed as null.
            var (_, rows) = BorcAlacakRaporHelper.Hesapla(null, null);
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var parite = SablonTemplateHelper.ParaBirimi;

            // A receivable needs more than 0.01 left, an oldest open date and an age of at least 7
            // days; the largest remaining amount comes first.
            foreach (var s in rows
                .Where(s => s.AlacakKalan > 0.01 && s.AlacakEnEski is { } dA && s.AlacakGun >= OpenBalanceAgeDaysThreshold)
                .OrderByDescending(s => s.AlacakKalan)
                .Take(MaxPerTypeCards))
            {
                output.Add(new DashboardNotificationRowItem(
                    $"smart:receivable_aged:cari:{s.CariId}",
                    s.AlacakEnEski!.Value,
                    "Geciken alacak",
                    $"{Gorunen(s)}\nKalan: {s.AlacakKalan.ToString("N2", tr)} {parite} · {s.AlacakGun} gündür açık",
                    "Cari (Müşteri)",
                    "\uE8C7",
                    Color.FromRgb(245, 158, 11),
                    isUnread: true,
                    isLoading: false,
                    allowDismiss: false));
            }

            foreach (var s in rows
                .Where(s => s.BorcKalan > 0.01 && s.BorcEnEski is { } dB && s.BorcGun >= OpenBalanceAgeDaysThreshold)
                .OrderByDescending(s => s.BorcKalan)
                .Take(MaxPerTypeCards))
            {
                // Payables show the party's own currency code and symbol, derived from its type
                // and currency, whereas receivables use the single template currency.
                var ip = SablonTemplateHelper.CariParaBirimi(s.CariTipi, s.ParaBirimi);
                var sym = SablonTemplateHelper.ParaSembolOf(ip);
                output.Add(new DashboardNotificationRowItem(
                    $"smart:payable_aged:cari:{s.CariId}",
                    s.BorcEnEski!.Value,
                    "Geciken borç",
                    $"{Gorunen(s)}\nKalan: {s.BorcKalan.ToString("N2", tr)} {sym} ({ip}) · {s.BorcGun} gündür açık",
                    "Cari (Tedarikçi)",
                    "\uE8C7",
                    Color.FromRgb(225, 29, 72),
                    isUnread: true,
                    isLoading: false,
                    allowDismiss: false));
            }
        }
    }
}
