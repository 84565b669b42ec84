/*
 * Reads and writes rows of the cariler table: listing with an optional text search, lookup by id,
 * insert, update and delete. Each method opens and disposes its own connection from
 * DatabaseContext.CreateConnection. Rows are mapped by column position, so each SELECT's column
 * order must match its reader. Add and Update default cari_tipi to "Müşteri" and pass para_birimi
 * through NormalizeCariParaBirimiForSave. After a successful write they log through LogHelper when
 * RequestUserContext supplies a user, and they swallow any logging exception. Delete unlinks
 * quotes and removes the row in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data
{
    public static class TedarikciHelper
    {
        public static List<TedarikciInfo> GetAll(string arama = null)
        {
            var list = new List<TedarikciInfo>();
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // With no search term the WHERE clause stays empty, so the query returns the
                    // whole table.
                    var where = "";
                    if (!string.IsNullOrWhiteSpace(arama))
                    {
                        where = " WHERE (unvan LIKE @q OR adres LIKE @q OR telefon LIKE @q OR kisa_ad LIKE @q OR cari_kodu LIKE @q OR email LIKE @q) ";
                        // The term is trimmed and wrapped for a substring match, e.g. " abc "
                        // becomes "%abc%".
                        cmd.AddWithValue("@q", "%" + arama.Trim() + "%");
                    }
                    // These nine columns must stay in this order because ReadTedarikciInfo reads
                    // them by index 0 to 8.
                    cmd.CommandText = "SELECT id, unvan, adres, telefon, cari_kodu, cari_tipi, kisa_ad, email, para_birimi FROM cariler " + where + " ORDER BY unvan";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) list.Add(ReadTedarikciInfo(r));
                    }
                }
            }
            return list;
        }

        /// <summary>Müşteri cari tipi — boş veya Müşteri/Musteri içerikli tüm kayıtlar.</summary>
        public static bool IsMusteriCariTipi(string cariTipi)
        {
            if (string.IsNullOrWhiteSpace(cariTipi))
                return true;
            return cariTipi.Contains("Müşteri", StringComparison.OrdinalIgnoreCase) ||
                   cariTipi.Contains("Musteri", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The search runs in SQL but the type filter runs in memory on GetAll's result. This is
        /// how rows with a blank cari_tipi get included.
        /// </summary>
        public static List<TedarikciInfo> GetMusterilerOnly(string arama = null)
        {
            return GetAll(arama).Where(c => IsMusteriCariTipi(c.CariTipi)).ToList();
        }

        /// <summary>
        /// Filters by type in SQL, keeping rows whose cari_tipi contains "Tedarik" or "tedarik".
        /// Rows with a NULL cari_tipi are left out because LIKE on NULL is not true. A mixed type
        /// such as "Müşteri/Tedarikçi" appears both here and in GetMusterilerOnly.
        /// </summary>
        public static List<TedarikciInfo> GetTedarikcilerOnly(string arama = null)
        {
            var list = new List<TedarikciInfo>();
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    var where = " WHERE (cari_tipi LIKE '%Tedarik%' OR cari_tipi LIKE '%tedarik%') ";
                    if (!string.IsNullOrWhiteSpace(arama))
                    {
                        where += " AND (unvan LIKE @q OR adres LIKE @q OR telefon LIKE @q OR kisa_ad LIKE @q OR cari_kodu LIKE @q OR email LIKE @q) ";
                        cmd.AddWithValue("@q", "%" + arama.Trim() + "%");
                    }
                    cmd.CommandText = "SELECT id, unvan, adres, telefon, cari_kodu, cari_tipi, kisa_ad, email, para_birimi FROM cariler " + where + " ORDER BY unvan";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) list.Add(ReadTedarikciInfo(r));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds display rows that also carry created_at and notlar. Its column order differs from
        /// ReadTedarikciInfo (created_at sits at index 4), so each row is mapped inline.
        /// </summary>
        public static List<CariDisplayInfo> GetAllForList(string arama = null)
        {
            var list = new List<CariDisplayInfo>();
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    var where = "";
                    if (!string.IsNullOrWhiteSpace(arama))
                    {
                        where = " WHERE (unvan LIKE @q OR adres LIKE @q OR telefon LIKE @q OR kisa_ad LIKE @q OR cari_kodu LIKE @q OR email LIKE @q) ";
                        cmd.AddWithValue("@q", "%" + arama.Trim() + "%");
                    }
                    cmd.CommandText = "SELECT id, unvan, adres, telefon, created_at, cari_kodu, cari_tipi, kisa_ad, email, notlar, para_birimi FROM cariler " + where + " ORDER BY unvan";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The FieldCount guards make a shorter result set yield defaults
                            // instead of throwing.
                            var createdAt = r.FieldCount > 4 && !r.IsDBNull(4) ? r.GetString(4) : "";
                            string pDate;
                            // An empty or unparseable created_at is shown as "—". A parsed one is
                            // formatted as day.month.year hours:minutes.
                            if (!string.IsNullOrEmpty(createdAt) && DateTime.TryParse(createdAt, out var dt))
                                pDate = dt.ToString("dd.MM.yyyy HH:mm");
                            else
                                pDate = "—";
                            var cariKodu = r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetString(5) : null;
                            // A NULL type is displayed as "Müşteri", matching Add's default and
                            // IsMusteriCariTipi's treatment of blank types.
                            var cariTipi = r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetString(6) : "Müşteri";
                            var kisaAd = r.FieldCount > 7 && !r.IsDBNull(7) ? r.GetString(7) : null;
                            var email = r.FieldCount > 8 && !r.IsDBNull(8) ? r.GetString(8) : null;
                            var notlar = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetString(9) : null;
                            var paraBirimi = r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetString(10) : null;
                            // Id and unvan are read without a null check, so a NULL in either
                            // column would throw here.
                            list.Add(new CariDisplayInfo(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), pDate, cariKodu, cariTipi, kisaAd, email, notlar, paraBirimi));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null without querying for a non-positive id, and null when no row has that id.
        /// </summary>
        public static TedarikciInfo GetById(long id)
        {
            if (id <= 0) return null;
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id, unvan, adres, telefon, cari_kodu, cari_tipi, kisa_ad, email, para_birimi FROM cariler WHERE id = @id";
                    cmd.AddWithValue("@id", id);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        return ReadTedarikciInfo(r);
                    }
                }
            }
        }

        /// <returns>Eklenen kaydın ID'si; hata veya geçersiz girdide 0.</returns>
        public static long Add(string unvan, string adres, string telefon,
            string cariTipi = null, string kisaAd = null, string email = null, string notlar = null, string paraBirimi = null)
        {
            // Returns 0 for a blank unvan before touching the database.
            if (string.IsNullOrWhiteSpace(unvan)) return 0;
            try
            {
                using (var conn = DatabaseContext.CreateConnection())
                {
                    conn.Open();
                    var tip = string.IsNullOrWhiteSpace(cariTipi) ? "Müşteri" : cariTipi.Trim();
                    // For any type not containing "Tedarik", pb is null, so para_birimi is stored
                    // as NULL.
                    var pb = NormalizeCariParaBirimiForSave(tip, paraBirimi);
                    using (var cmd = conn.CreateCommand())
                    {
                        // cari_kodu is not part of the insert. The second command below fills it
                        // in from the new row's id.
                        cmd.CommandText = "INSERT INTO cariler (unvan, adres, telefon, cari_tipi, kisa_ad, email, notlar, para_birimi, created_at) \n                VALUES (@u, @a, @t, @tip, @kisa, @email, @notlar, @pb, @created_at)";
                        cmd.AddWithValue("@u", unvan.Trim());
                        cmd.AddWithValue("@a", string.IsNullOrWhiteSpace(adres) ? (object)DBNull.Value : adres.Trim());
                        cmd.AddWithValue("@t", string.IsNullOrWhiteSpace(telefon) ? (object)DBNull.Value : telefon.Trim());
                        cmd.AddWithValue("@tip", tip);
                        cmd.AddWithValue("@kisa", string.IsNullOrWhiteSpace(kisaAd) ? (object)DBNull.Value : kisaAd.Trim());
                        cmd.AddWithValue("@email", string.IsNullOrWhiteSpace(email) ? (object)DBNull.Value : email.Trim());
                        cmd.AddWithValue("@notlar", string.IsNullOrWhiteSpace(notlar) ? (object)DBNull.Value : notlar.Trim());
                        // Blank optional values are stored as NULL rather than empty strings, on
                        // this path and in Update.
                        cmd.AddWithValue("@pb", string.IsNullOrWhiteSpace(pb) ? (object)DBNull.Value : pb);
                        cmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
                        cmd.ExecuteNonQuery();
                        // The new id is read on the same connection right after the insert, before
                        // any other statement runs. It is also the method's return value.
                        var id = DbCompatibility.GetLastInsertRowId(conn, null);
                        if (id > 0)
                        {
                            // Runs the SQL from DbCompatibility.CariKoduUpdateSql with the new id,
                            // only when the id is positive.
                            using (var cmdKod = conn.CreateCommand())
                            {
                                cmdKod.CommandText = DbCompatibility.CariKoduUpdateSql(conn);
                                cmdKod.AddWithValue("@id", id);
                                cmdKod.ExecuteNonQuery();
                            }
                        }
                        var logUser = RequestUserContext.GetForLogging();
                        // The inner catch keeps a logging failure from reaching the outer catch.
                        // Without it, a completed insert would be reported as 0.
                        if (logUser.HasValue && id > 0)
                        {
                            try
                            {
                                LogHelper.LogCreate(logUser.Value.UserId, logUser.Value.Username, "CARI", (int)id, unvan.Trim(), new { unvan = unvan.Trim(), adres = adres?.Trim(), telefon = telefon?.Trim(), cari_tipi = tip, kisa_ad = kisaAd?.Trim(), email = email?.Trim(), para_birimi = pb }, $"Cari oluşturuldu: {unvan.Trim()}");
                            }
                            catch { }
                        }
                        return id;
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns true only when the UPDATE touched at least one row. An id that no longer exists
        /// gives false.
        /// </summary>
        public static bool Update(long id, string unvan, string adres, string telefon,
            string cariTipi = null, string kisaAd = null, string email = null, string notlar = null, string paraBirimi = null)
        {
            if (id <= 0 || string.IsNullOrWhiteSpace(unvan)) return false;

            // The old row is read on a separate connection before the update, so its values can be
            // logged as the before-state.
            var oldKayit = GetById(id);

            try
            {
                using (var conn = DatabaseContext.CreateConnection())
                {
                    conn.Open();
                    var tip = string.IsNullOrWhiteSpace(cariTipi) ? "Müşteri" : cariTipi.Trim();
                    // Changing a row to a non-"Tedarik" type clears its para_birimi to NULL.
                    var pb = NormalizeCariParaBirimiForSave(tip, paraBirimi);
                    using (var cmd = conn.CreateCommand())
                    {
                        const string sqlWithTipiAndNote = "UPDATE cariler SET unvan = @u, adres = @a, telefon = @t, cari_tipi = @tip, kisa_ad = @kisa, email = @email, notlar = @notlar, para_birimi = @pb WHERE id = @id";
                        cmd.CommandText = sqlWithTipiAndNote;
                        cmd.AddWithValue("@u", unvan.Trim());
                        cmd.AddWithValue("@a", string.IsNullOrWhiteSpace(adres) ? (object)DBNull.Value : adres.Trim());
                        cmd.AddWithValue("@t", string.IsNullOrWhiteSpace(telefon) ? (object)DBNull.Value : telefon.Trim());
                        cmd.AddWithValue("@tip", tip);
                        cmd.AddWithValue("@kisa", string.IsNullOrWhiteSpace(kisaAd) ? (object)DBNull.Value : kisaAd.Trim());
                        cmd.AddWithValue("@email", string.IsNullOrWhiteSpace(email) ? (object)DBNull.Value : email.Trim());
                        cmd.AddWithValue("@notlar", string.IsNullOrWhiteSpace(notlar) ? (object)DBNull.Value : notlar.Trim());
                        cmd.AddWithValue("@pb", string.IsNullOrWhiteSpace(pb) ? (object)DBNull.Value : pb);
                        cmd.AddWithValue("@id", id);
                        var result = cmd.ExecuteNonQuery() > 0;

                        // Logging is skipped when the old row could not be read, even if the
                        // update succeeded.
                        if (result && oldKayit != null)
                        {
                            var logUser = RequestUserContext.GetForLogging();
                            if (logUser.HasValue)
                            {
                                try
                                {
                                    // notlar is left out of both snapshots, so note changes do not
                                    // appear in the logged difference.
                                    var oldValues = new { unvan = oldKayit.Unvan, adres = oldKayit.Adres, telefon = oldKayit.Telefon, cari_tipi = oldKayit.CariTipi, kisa_ad = oldKayit.KisaAd, email = oldKayit.Email, para_birimi = oldKayit.ParaBirimi };
                                    var newValues = new { unvan = unvan.Trim(), adres = adres?.Trim(), telefon = telefon?.Trim(), cari_tipi = tip, kisa_ad = kisaAd?.Trim(), email = email?.Trim(), para_birimi = pb };
                                    LogHelper.LogUpdate(logUser.Value.UserId, logUser.Value.Username, "CARI", (int)id, oldKayit.Unvan, oldValues, newValues, $"Cari güncellendi: {oldKayit.Unvan}");
                                }
                                catch { }
                            }
                        }
                        return result;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>Cari silinir; ilişkili teklifler kalır (cari_id null).</summary>
        public static bool Delete(long id)
        {
            // Returns true after commit even when no row had that id, because affected counts are
            // not checked.
            if (id <= 0) return false;
            // Read before deleting so the log can still name the removed row.
            var cari = GetById(id);
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                // Both statements share the transaction. Any exception rolls back both and returns
                // false.
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = trans;
                            // Quotes are unlinked first so none keeps a cari_id pointing at the
                            // deleted row; the quotes themselves stay.
                            cmd.CommandText = "UPDATE quotes SET cari_id = NULL WHERE cari_id = @id";
                            cmd.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = trans;
                            cmd.CommandText = "DELETE FROM cariler WHERE id = @id";
                            cmd.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();

                        // Logging happens only after commit and only when the row existed
                        // beforehand.
                        if (cari != null)
                        {
                            var logUser = RequestUserContext.GetForLogging();
                            if (logUser.HasValue)
                            {
                                try
                                {
                                    // The delete log records only unvan, adres and telefon.
                                    LogHelper.LogDelete(logUser.Value.UserId, logUser.Value.Username, "CARI", (int)id, cari.Unvan, new { cari.Unvan, cari.Adres, cari.Telefon }, $"Cari silindi: {cari.Unvan}");
                                }
                                catch { }
                            }
                        }
                        return true;
                    }
                    catch { trans.Rollback(); return false; }
                }
            }
        }

        /// <summary>
        /// Keeps a currency only for types containing "Tedarik" (case-insensitive), after passing
        /// it through SablonTemplateHelper.NormalizeParaBirimi. For example, type "Müşteri" returns
        /// null whatever paraBirimi was given.
        /// </summary>
        public static string NormalizeCariParaBirimiForSave(string cariTipi, string paraBirimi)
        {
            if ((cariTipi ?? "").IndexOf("Tedarik", StringComparison.OrdinalIgnoreCase) >= 0)
                return SablonTemplateHelper.NormalizeParaBirimi(paraBirimi);
            return null;
        }

        /// <summary>
        /// Maps the nine-column SELECT shared by GetAll, GetTedarikcilerOnly and GetById. Columns
        /// beyond FieldCount or holding NULL become null. notlar is always null here, and index 8
        /// (para_birimi) is passed after it as the last argument.
        /// </summary>
        private static TedarikciInfo ReadTedarikciInfo(DbDataReader r)
        {
            return new TedarikciInfo(
                    r.GetInt64(0),
                    r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.FieldCount > 4 && !r.IsDBNull(4) ? r.GetString(4) : null,
                    r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetString(5) : null,
                    r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetString(6) : null,
                    r.FieldCount > 7 && !r.IsDBNull(7) ? r.GetString(7) : null,
                    null, // notlar — GetAll tedarikçi sorgusu bu alanı çekmiyor
                    r.FieldCount > 8 && !r.IsDBNull(8) ? r.GetString(8) : null);
        }
    }

    /// <summary>
    /// One row of GetAllForList. CreatedAtFormatted is either a formatted date or "—", never null.
    /// </summary>
    public record CariDisplayInfo(long Id, string Unvan, string Adres, string Telefon, string CreatedAtFormatted,
        string CariKodu = null, string CariTipi = null, string KisaAd = null, string Email = null, string Notlar = null, string ParaBirimi = null);
}
