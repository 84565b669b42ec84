/*
 * Stores and reads reminders in the reminders table, and every method opens its own connection
 * through DatabaseContext.CreateConnection. All reads share one column list and turn rows into
 * ReminderInfo through ReadReminder, which parses the text timestamps. Queries for due reminders
 * compare the trimmed remind_at text with the current local time in "yyyy-MM-dd HH:mm:ss" form,
 * then check the parsed RemindAt against the same time in memory. WhatsApp delivery state is kept
 * in whatsapp_notified_at and whatsapp_permanent_fail. ProcessDueRecurringReminders moves a
 * repeating reminder forward only when that state allows it, and RescheduleRecurring clears both
 * fields for the next occurrence.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ElroVio.Helpers;

namespace ElroVio.Data
{
    public static class ReminderHelper
    {
        /// <summary>
        /// ReadReminder reads these columns by position 0 to 12, so adding or reordering a name
        /// here shifts every field it reads.
        /// </summary>
        private const string SelectColumns =
            "id, title, description, remind_at, created_at, completed_at, whatsapp_phone_digits, whatsapp_notified_at, whatsapp_permanent_fail, repeat_days, repeat_months, repeat_years, whatsapp_display_name";

        /// <summary>
        /// Rows come back in remind_at text order, which is time order for values written in the
        /// fixed-width form that Add uses.
        /// </summary>
        public static List<ReminderInfo> GetAll()
        {
            var list = new List<ReminderInfo>();
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT " + SelectColumns + " FROM reminders ORDER BY remind_at";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(ReadReminder(r));
            return list;
        }

        /// <summary>Erinnerungen zum Termin bzw. bereits fällig (nicht erledigt), neueste zuerst, höchstens 12.</summary>
        public static List<ReminderInfo> GetDueOpen()
        {
            var now = DateTime.Now;
            // The fixed-width invariant form makes the text comparison in the query follow time
            // order, and trim ignores stray spaces in stored values.
            var nowKey = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var list = new List<ReminderInfo>();
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT " + SelectColumns + @"
FROM reminders
WHERE completed_at IS NULL
  AND trim(remind_at) <= @now
ORDER BY remind_at DESC
LIMIT 24";
            // The query fetches 24 rows, twice the 12 kept, leaving room for rows that the
            // parsed-time check below drops.
            cmd.AddWithValue("@now", nowKey);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(ReadReminder(r));

            // The text filter is repeated on the parsed values. With 30 due rows, SQL returns the
            // newest 24 and this keeps the newest 12 of those.
            return list
                .Where(x => x.RemindAt <= now)
                .OrderByDescending(x => x.RemindAt)
                .Take(12)
                .ToList();
        }

        /// <summary>Fällige, offene Erinnerungen, deren WhatsApp-Nachricht noch nicht versendet wurde.</summary>
        public static List<ReminderInfo> GetPendingWhatsappNotifications(int limit = 25)
        {
            // A row qualifies only when it is open, not yet sent, not given up, and has a
            // non-blank phone and a non-blank description.
            var now = DateTime.Now;
            var nowKey = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var list = new List<ReminderInfo>();
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT " + SelectColumns + @"
FROM reminders
WHERE completed_at IS NULL
  AND whatsapp_notified_at IS NULL
  AND (COALESCE(whatsapp_permanent_fail, 0) = 0)
  AND whatsapp_phone_digits IS NOT NULL AND length(trim(whatsapp_phone_digits)) > 0
  AND description IS NOT NULL AND length(trim(description)) > 0
  AND trim(remind_at) <= @now
ORDER BY remind_at
LIMIT @lim";
            cmd.AddWithValue("@now", nowKey);
            // The query reads twice the requested count, oldest first. For the default 25 it reads
            // up to 50 rows and returns at most 25 after the in-memory due check.
            cmd.AddWithValue("@lim", limit * 2);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(ReadReminder(r));

            return list
                .Where(x => x.RemindAt <= now)
                .Take(limit)
                .ToList();
        }

        /// <summary>
        /// Returns null for a non-positive id without querying, or when no row matches.
        /// </summary>
        public static ReminderInfo GetById(long id)
        {
            if (id <= 0)
                return null;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT " + SelectColumns + " FROM reminders WHERE id = @id";
            cmd.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadReminder(r) : null;
        }

        /// <summary>
        /// Returns 0 without inserting when the title is blank, and otherwise returns the new row
        /// id.
        /// </summary>
        public static long Add(string title, string description, DateTime remindAt,
            string whatsappPhoneDigits = null, int repeatDays = 0, int repeatMonths = 0, int repeatYears = 0,
            string whatsappDisplayName = null)
        {
            if (string.IsNullOrWhiteSpace(title))
                return 0;

            string wa = string.IsNullOrWhiteSpace(whatsappPhoneDigits) ? null : whatsappPhoneDigits.Trim();
            string waName = string.IsNullOrWhiteSpace(whatsappDisplayName) ? null : whatsappDisplayName.Trim();
            // A display name is stored only together with a phone number.
            if (wa is null)
                waName = null;

            // Negative repeat counts are clamped to 0, so they count as no repetition.
            repeatDays = Math.Max(0, repeatDays);
            repeatMonths = Math.Max(0, repeatMonths);
            repeatYears = Math.Max(0, repeatYears);

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"INSERT INTO reminders (title, description, remind_at, created_at, whatsapp_phone_digits, whatsapp_display_name, repeat_days, repeat_months, repeat_years)
VALUES (@title, @description, @remind_at, @created_at, @wa, @wan, @rd, @rm, @ry);";
            cmd.AddWithValue("@title", title.Trim());
            // A blank description is stored as NULL. GetPendingWhatsappNotifications needs a
            // description, so such a reminder never gets a WhatsApp message, even with a phone
            // number.
            cmd.AddWithValue("@description", string.IsNullOrWhiteSpace(description) ? DBNull.Value : description.Trim());
            cmd.AddWithValue("@remind_at", remindAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
            cmd.AddWithValue("@wa", wa is not null ? wa : DBNull.Value);
            cmd.AddWithValue("@wan", waName is not null ? waName : DBNull.Value);
            cmd.AddWithValue("@rd", repeatDays);
            cmd.AddWithValue("@rm", repeatMonths);
            cmd.AddWithValue("@ry", repeatYears);
            cmd.ExecuteNonQuery();

            // The id is read on the same open connection that ran the insert.
            return DbCompatibility.GetLastInsertRowId(conn, null);
        }

        /// <summary>
        /// Returns true only if a row was actually removed.
        /// </summary>
        public static bool Delete(long id)
        {
            if (id <= 0)
                return false;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM reminders WHERE id = @id";
            cmd.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// The completed_at IS NULL condition keeps the first completion time, so a repeated call
        /// returns false.
        /// </summary>
        public static bool Complete(long id)
        {
            if (id <= 0)
                return false;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "UPDATE reminders SET completed_at = @completed_at WHERE id = @id AND completed_at IS NULL";
            cmd.AddWithValue("@completed_at", DateTimeHelper.GetServerTimeSqlite());
            cmd.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Only the first call sets the time and returns true; later calls find
        /// whatsapp_notified_at already set.
        /// </summary>
        public static bool MarkWhatsappNotified(long id)
        {
            if (id <= 0)
                return false;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"UPDATE reminders
SET whatsapp_notified_at = @t
WHERE id = @id AND whatsapp_notified_at IS NULL";
            cmd.AddWithValue("@t", DateTimeHelper.GetServerTimeSqlite());
            cmd.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>Nach erschöpften Zustellversuchen: keine weiteren automatischen WhatsApp-Sendungen mehr (kein erfolgreicher Versand).</summary>
        public static void MarkWhatsAppGiveUp(long id)
        {
            // Only unsent rows are flagged. The flag removes the row from
            // GetPendingWhatsappNotifications and lets ProcessDueRecurringReminders advance it.
            // Nothing is returned, so the caller cannot tell whether a row changed.
            if (id <= 0)
                return;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"UPDATE reminders
SET whatsapp_permanent_fail = 1
WHERE id = @id AND whatsapp_notified_at IS NULL";
            cmd.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds days, then months, then years. AddMonths clamps to the end of the month, so the
        /// 31st plus one month lands on the last day of a shorter month. With all counts zero or
        /// negative, from is returned unchanged.
        /// </summary>
        public static DateTime CalculateNextRemindAt(DateTime from, int repeatDays, int repeatMonths, int repeatYears)
        {
            if (repeatDays <= 0 && repeatMonths <= 0 && repeatYears <= 0)
                return from;

            var next = from;
            if (repeatDays > 0)
                next = next.AddDays(repeatDays);
            if (repeatMonths > 0)
                next = next.AddMonths(repeatMonths);
            if (repeatYears > 0)
                next = next.AddYears(repeatYears);

            return next;
        }

        /// <summary>Vom letzten geplanten Termin aus schrittweise um das Wiederholungsintervall weiter, bis der Termin nicht mehr in der Vergangenheit liegt (höchstens 512 zusätzliche Schritte).</summary>
        public static DateTime ResolveNextFutureRemindAt(DateTime lastRemindAt, int repeatDays, int repeatMonths, int repeatYears, DateTime now)
        {
            // For a daily reminder about ten days and one hour overdue, the first step leaves it
            // nine days behind, and nine loop steps bring it to 23 hours ahead.
            var next = CalculateNextRemindAt(lastRemindAt, repeatDays, repeatMonths, repeatYears);
            // The guard stops after 512 extra steps, so a reminder far enough in the past can
            // still return a time not after now. With zero intervals the value never changes, and
            // the loop runs all 512 steps before returning lastRemindAt.
            const int maxStep = 512;
            var guard = 0;
            while (next <= now && guard++ < maxStep)
                next = CalculateNextRemindAt(next, repeatDays, repeatMonths, repeatYears);
            return next;
        }

        /// <summary>
        /// Clearing both WhatsApp fields makes GetPendingWhatsappNotifications pick up the new
        /// occurrence. Completed reminders are left alone and give false.
        /// </summary>
        public static bool RescheduleRecurring(long id, DateTime nextRemindAt)
        {
            if (id <= 0)
                return false;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"UPDATE reminders
SET remind_at = @remind_at,
    whatsapp_notified_at = NULL,
    whatsapp_permanent_fail = 0
WHERE id = @id AND completed_at IS NULL";
            cmd.AddWithValue("@remind_at", nextRemindAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>Fällige Serien-Erinnerungen ohne WhatsApp-Stufe oder mit bereits versendeter bzw. endgültig fehlgeschlagener WhatsApp-Stufe: Termin auf den nächsten zukünftigen Termin weiterrollen.</summary>
        public static int ProcessDueRecurringReminders()
        {
            var now = DateTime.Now;
            var nowKey = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var list = new List<ReminderInfo>();
            // The block disposes the reader and connection before the updates below open
            // connections of their own.
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT " + SelectColumns + @"
FROM reminders
WHERE completed_at IS NULL
  AND trim(remind_at) <= @now
  AND (COALESCE(repeat_days, 0) > 0 OR COALESCE(repeat_months, 0) > 0 OR COALESCE(repeat_years, 0) > 0)
ORDER BY remind_at
LIMIT 48";
                cmd.AddWithValue("@now", nowKey);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    list.Add(ReadReminder(r));
            }

            var advanced = 0;
            // The parsed due time is checked again, as in the other queries.
            foreach (var rem in list.Where(x => x.IsRecurring && x.RemindAt <= now))
            {
                // These are the same phone and description requirements that
                // GetPendingWhatsappNotifications uses, so only reminders that could receive a
                // message wait for delivery.
                var hasWa = !string.IsNullOrWhiteSpace(rem.WhatsappPhoneDigits) && !string.IsNullOrWhiteSpace(rem.Description);
                if (hasWa && !rem.WhatsappNotifiedAt.HasValue && !rem.WhatsappPermanentFail &&
                    ReminderWhatsAppOutboxHelper.HasPendingForReminder(rem.Id))
                    continue;
                // A reminder whose message is neither sent nor given up keeps its time so the
                // sender can still find it. It moves forward only after MarkWhatsappNotified or
                // MarkWhatsAppGiveUp.
                if (hasWa && !rem.WhatsappNotifiedAt.HasValue && !rem.WhatsappPermanentFail)
                    continue;

                var next = ResolveNextFutureRemindAt(rem.RemindAt, rem.RepeatDays, rem.RepeatMonths, rem.RepeatYears, now);
                // This skips rows whose time would not move forward, such as those with zero
                // intervals.
                if (next <= rem.RemindAt)
                    continue;
                // Counts only rows actually updated. A reminder completed in the meantime gives
                // false and is not counted.
                if (RescheduleRecurring(rem.Id, next))
                    advanced++;
            }

            return advanced;
        }

        /// <summary>
        /// Ordinals follow SelectColumns. The FieldCount checks give defaults when fewer columns
        /// are read. Id and title are read without a null check, and NULL times become "", which
        /// TryParse turns into DateTime.MinValue.
        /// </summary>
        private static ReminderInfo ReadReminder(DbDataReader r)
        {
            var createdRaw = r.IsDBNull(4) ? "" : r.GetString(4);
            var remindRaw = r.IsDBNull(3) ? "" : r.GetString(3);
            string completedRaw = r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetString(5) : null;
            string phoneRaw = r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetString(6) : null;
            DateTime? waNotifiedAt = null;
            if (r.FieldCount > 7 && !r.IsDBNull(7))
                waNotifiedAt = TryParseNullable(r.GetString(7));

            var waPerm = false;
            // Any nonzero integer counts as permanently failed.
            if (r.FieldCount > 8 && !r.IsDBNull(8))
                waPerm = r.GetInt64(8) != 0;

            var repeatDays = 0;
            var repeatMonths = 0;
            var repeatYears = 0;
            if (r.FieldCount > 9 && !r.IsDBNull(9))
                repeatDays = (int)r.GetInt64(9);
            if (r.FieldCount > 10 && !r.IsDBNull(10))
                repeatMonths = (int)r.GetInt64(10);
            if (r.FieldCount > 11 && !r.IsDBNull(11))
                repeatYears = (int)r.GetInt64(11);

            string waDisplayName = r.FieldCount > 12 && !r.IsDBNull(12) ? r.GetString(12) : null;

            return new ReminderInfo(
                r.GetInt64(0),
                r.GetString(1),
                r.IsDBNull(2) ? null : r.GetString(2),
                TryParse(remindRaw),
                TryParse(createdRaw),
                TryParseNullable(completedRaw),
                string.IsNullOrWhiteSpace(phoneRaw) ? null : phoneRaw.Trim(),
                waNotifiedAt,
                waPerm,
                repeatDays,
                repeatMonths,
                repeatYears,
                string.IsNullOrWhiteSpace(waDisplayName) ? null : waDisplayName.Trim());
        }

        /// <summary>
        /// Tries invariant culture first, treating values without a zone as local time, then the
        /// current culture. It returns DateTime.MinValue when both fail, including for "".
        /// </summary>
        private static DateTime TryParse(string value)
        {
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
                return d;
            if (!DateTime.TryParse(value, out d))
                return DateTime.MinValue;
            return d;
        }

        /// <summary>
        /// Like TryParse, but it returns null for blank or unparseable text instead of
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime? TryParseNullable(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
                return d;
            if (!DateTime.TryParse(value, out d))
                return null;
            return d;
        }
    }
}
