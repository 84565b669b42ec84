/*
 * A persistent queue of WhatsApp reminder messages kept in the reminder_whatsapp_outbox table.
 * Enqueue inserts rows with zero attempts, and callers read them through ListPending or GetById. A
 * successful send is followed by Delete. A failure goes to RecordFailure, which raises the attempt
 * count and removes the row once it reaches MaxAttempts. ListPending, PendingCount and
 * HasPendingForReminder count only rows below that cap. Each method opens and disposes its own
 * connection, so no state is shared between calls.
 */
using ElroVio.Helpers;
using System;
using System.Collections.Generic;

namespace ElroVio.Data
{
    /// <summary>
    /// Hatırlatma WhatsApp gönderimi başarısız / süresi dolmuş kayıtlar için kalıcı kuyruk.
    /// Sonsuz döngü yok: her kayıtta <see cref="RecordFailure"/>; <see cref="MaxAttempts"/> sonunda kuyruktan silinir;
    /// başarıda <see cref="Delete"/>.
    /// </summary>
    public static class ReminderWhatsAppOutboxHelper
    {
        /// <summary>
        /// This is the attempt cap. Rows at or above it are skipped by every pending query and
        /// deleted by RecordFailure.
        /// </summary>
        public const int MaxAttempts = 36;

        public static long Enqueue(long? reminderId, string phoneDigits, string messageBody)
        {
            // Blank input returns 0 without inserting anything; the other methods treat ids <= 0
            // as invalid.
            if (string.IsNullOrWhiteSpace(phoneDigits) || string.IsNullOrWhiteSpace(messageBody))
                return 0;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"INSERT INTO reminder_whatsapp_outbox (reminder_id, phone_digits, message_body, created_at, attempts)
VALUES (@rid, @phone, @body, @created, 0);";
            // A missing reminder id is stored as NULL, so queued messages need not belong to a
            // reminder.
            cmd.AddWithValue("@rid", reminderId.HasValue ? reminderId.Value : (object)DBNull.Value);
            // Phone and body are stored trimmed, so the values read back never carry the
            // surrounding whitespace.
            cmd.AddWithValue("@phone", phoneDigits.Trim());
            cmd.AddWithValue("@body", messageBody.Trim());
            cmd.AddWithValue("@created", DateTimeHelper.GetServerTimeSqlite());
            cmd.ExecuteNonQuery();
            // The new row id is read on the same connection that ran the INSERT, because SQLite
            // tracks the last inserted rowid per connection.
            return DbCompatibility.GetLastInsertRowId(conn, null);
        }

        public static List<OutboxItem> ListPending(int limit)
        {
            var list = new List<OutboxItem>();
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Oldest rows come first by id, and at most limit of them are returned.
            cmd.CommandText =
                @"SELECT id, reminder_id, phone_digits, message_body, attempts, last_error
FROM reminder_whatsapp_outbox
WHERE attempts < @max
ORDER BY id
LIMIT @lim";
            cmd.AddWithValue("@max", MaxAttempts);
            cmd.AddWithValue("@lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long? rid = r.IsDBNull(1) ? (long?)null : r.GetInt64(1);
                // last_error is read only when the column exists and is non-null; otherwise it is
                // null.
                var le = r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetString(5) : null;
                list.Add(new OutboxItem(r.GetInt64(0), rid, r.GetString(2), r.GetString(3), r.GetInt32(4), le));
            }
            return list;
        }

        public static OutboxItem? GetById(long id)
        {
            // Non-positive ids return null without touching the database.
            if (id <= 0) return null;
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"SELECT id, reminder_id, phone_digits, message_body, attempts, last_error
FROM reminder_whatsapp_outbox
WHERE id = @id";
            cmd.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            long? rid = r.IsDBNull(1) ? (long?)null : r.GetInt64(1);
            var le = r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetString(5) : null;
            return new OutboxItem(r.GetInt64(0), rid, r.GetString(2), r.GetString(3), r.GetInt32(4), le);
        }

        public static void Delete(long id)
        {
            // Non-positive ids are ignored, and deleting a missing id affects no rows.
            if (id <= 0) return;
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM reminder_whatsapp_outbox WHERE id = @id";
            cmd.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Deneme sayısı artırır; üst sınırda satır kalıcı silinir (sonsuz döngü engellenir). Kuyruktan silindiyse <c>true</c>.</summary>
        public static bool RecordFailure(long id, string error)
        {
            if (id <= 0) return false;
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The failure is recorded first, then a separate delete removes the row if the new
            // count reached the cap. A row at 35 attempts becomes 36 and is deleted, returning
            // true. A row at 10 becomes 11 and stays, returning false. An unknown id changes
            // nothing and returns false.
            cmd.CommandText =
                @"UPDATE reminder_whatsapp_outbox
SET attempts = attempts + 1,
    last_attempt_at = @t,
    last_error = @e
WHERE id = @id";
            cmd.AddWithValue("@t", DateTimeHelper.GetServerTimeSqlite());
            // A blank error is stored as "—" so last_error always gets a visible value after a
            // failure.
            cmd.AddWithValue("@e", string.IsNullOrWhiteSpace(error) ? "—" : error.Trim());
            cmd.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // attempts 36'ya ulaştıysa silinebilir; >= ile sınırsız satır birikimi önlenir.
            using var del = conn.CreateCommand();
            del.CommandText = "DELETE FROM reminder_whatsapp_outbox WHERE id = @id AND attempts >= @max";
            del.AddWithValue("@id", id);
            del.AddWithValue("@max", MaxAttempts);
            return del.ExecuteNonQuery() > 0;
        }

        public static int PendingCount()
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM reminder_whatsapp_outbox WHERE attempts < @max";
            cmd.AddWithValue("@max", MaxAttempts);
            var obj = cmd.ExecuteScalar();
            // SQLite returns COUNT(*) as a long; any other type goes through Convert.ToInt32, and
            // a null result counts as 0.
            return obj is long l ? (int)l : Convert.ToInt32(obj ?? 0);
        }

        public static bool HasPendingForReminder(long reminderId)
        {
            if (reminderId <= 0) return false;
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"SELECT 1 FROM reminder_whatsapp_outbox
WHERE reminder_id = @rid AND attempts < @max
LIMIT 1";
            cmd.AddWithValue("@rid", reminderId);
            cmd.AddWithValue("@max", MaxAttempts);
            // ExecuteScalar yields null when no row matches, so a non-null result means at least
            // one pending message exists for the reminder.
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// Holds one row as read by ListPending or GetById; ReminderId and LastError are null when
        /// their columns are NULL.
        /// </summary>
        public sealed record OutboxItem(
            long Id,
            long? ReminderId,
            string PhoneDigits,
            string MessageBody,
            int Attempts,
            string? LastError);
    }
}
