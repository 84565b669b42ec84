/*
 * Records user actions as rows in the activity_logs table and reads them back. Create, update,
 * delete, login, logout and custom entries are inserted, and entries are queried with optional
 * filters and paging, by count, by id, or as their activity_log_details rows. Every write except
 * LogCreateReturningId opens its own connection and discards any exception. LogCreateReturningId
 * instead runs on the caller's connection and transaction and returns the new row id. Update and
 * custom entries get a readable changes summary, built by turning the old and new objects into
 * JSON dictionaries and comparing them key by key. The seri_numaralari and satirlar arrays are
 * compared specially.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;

namespace ElroVio.Data
{
    /// <summary>
    /// Activity log kaydetme ve sorgulama yardımcı sınıfı
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Compact JSON settings for the old_values and new_values columns. BuildChangesSummary
        /// serializes with default options because it only needs the property names and values.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false
        };

        /// <summary>
        /// Empty results from NormalizeKey become "UNKNOWN", so every row written by the
        /// entity-based log methods has a non-empty entity_type.
        /// </summary>
        private static string NormalizeEntityTypeOrUnknown(string entityType)
        {
            string k = ActivityEntityLabels.NormalizeKey(entityType);
            return string.IsNullOrEmpty(k) ? "UNKNOWN" : k;
        }

        /// <summary>
        /// CREATE işlemini logla
        /// </summary>
        public static void LogCreate(int userId, string username, string entityType, int? entityId, string entityName, 
            object? newValues, string? description = null, string? ipAddress = null, string? userAgent = null)
        {
            // Opening the connection and the insert both sit inside the try, so a failure anywhere
            // is dropped and the caller gets no signal that nothing was logged.
            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                // No transaction is passed, so the row commits on its own. The returned id is not
                // needed by this wrapper.
                _ = LogCreateReturningId(conn, null, userId, username, entityType, entityId, entityName, newValues, description, ipAddress, userAgent);
            }
            catch { /* Log hataları sessizce devam eder */ }
        }

        /// <summary>Verilen bağlantı ve (varsa) transaction içinde activity_logs kaydı; yeni kaydın id'sini döner.</summary>
        public static int? LogCreateReturningId(DbConnection conn, DbTransaction? tx, int userId, string username, string entityType, int? entityId, string? entityName,
            object? newValues, string? description = null, string? ipAddress = null, string? userAgent = null)
        {
            // Normalization happens before the default description is built, so the description
            // contains the normalized key rather than the caller's spelling.
            entityType = NormalizeEntityTypeOrUnknown(entityType);
            var newValuesJson = newValues != null ? JsonSerializer.Serialize(newValues, JsonOptions) : null;
            // If the normalized type is K and entityName is "Abc", the text is "K oluşturuldu:
            // Abc". With a null entityName it is just "K oluşturuldu".
            var desc = description ?? $"{entityType} oluşturuldu{(entityName != null ? ": " + entityName : "")}";

            using var cmd = conn.CreateCommand();
            // The command must join the caller's transaction. The insert then commits or rolls
            // back together with the caller's own changes, and the id lookup below sees the
            // uncommitted row.
            if (tx != null)
                cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO activity_logs (user_id, username, action_type, entity_type, entity_id, entity_name, description, new_values, ip_address, user_agent, created_at)
VALUES (@user_id, @username, 'CREATE', @entity_type, @entity_id, @entity_name, @description, @new_values, @ip_address, @user_agent, @created_at)";

            // created_at comes from the helper, not a database default. GetLogs filters it by
            // string comparison against "yyyy-MM-dd HH:mm:ss" text, so the stored form must sort
            // the same way for date filters to work.
            cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
            cmd.AddWithValue("@user_id", userId);
            cmd.AddWithValue("@username", username);
            cmd.AddWithValue("@entity_type", entityType);
            // Absent optional values are sent as DBNull.Value so the column receives SQL NULL.
            cmd.AddWithValue("@entity_id", (object?)entityId ?? DBNull.Value);
            cmd.AddWithValue("@entity_name", (object?)entityName ?? DBNull.Value);
            cmd.AddWithValue("@description", desc);
            cmd.AddWithValue("@new_values", (object?)newValuesJson ?? DBNull.Value);
            cmd.AddWithValue("@ip_address", (object?)ipAddress ?? DBNull.Value);
            cmd.AddWithValue("@user_agent", (object?)userAgent ?? DBNull.Value);

            // The last-insert id is read right after the insert on the same connection and
            // transaction. Another insert on this connection in between would change which id is
            // returned.
            cmd.ExecuteNonQuery();
            var id = DbCompatibility.GetLastInsertRowId(conn, tx);
            // A non-positive id is reported as null, so callers must handle a missing id even when
            // the insert succeeded.
            return id > 0 ? (int)id : null;
        }

        /// <summary>
        /// UPDATE işlemini logla
        /// </summary>
        public static void LogUpdate(int userId, string username, string entityType, int? entityId, string entityName,
            object? oldValues, object? newValues, string? description = null, string? ipAddress = null, string? userAgent = null)
        {
            try
            {
                // All JSON work runs before the connection opens but still inside the try, so a
                // serialization error also ends silently with no row written.
                entityType = NormalizeEntityTypeOrUnknown(entityType);
                var oldValuesJson = oldValues != null ? JsonSerializer.Serialize(oldValues, JsonOptions) : null;
                var newValuesJson = newValues != null ? JsonSerializer.Serialize(newValues, JsonOptions) : null;
                // Null when either side is null or when no field differs. In that case
                // changes_summary is stored as NULL.
                var changesSummary = BuildChangesSummary(oldValues, newValues);
                var desc = description ?? $"{entityType} güncellendi{(entityName != null ? ": " + entityName : "")}";

                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Unlike create, the update row carries both snapshots plus the computed summary.
                // action_type is fixed to 'UPDATE'.
                cmd.CommandText = @"INSERT INTO activity_logs (user_id, username, action_type, entity_type, entity_id, entity_name, description, old_values, new_values, changes_summary, ip_address, user_agent, created_at)
VALUES (@user_id, @username, 'UPDATE', @entity_type, @entity_id, @entity_name, @description, @old_values, @new_values, @changes_summary, @ip_address, @user_agent, @created_at)";

                cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
                cmd.AddWithValue("@user_id", userId);
                cmd.AddWithValue("@username", username);
                cmd.AddWithValue("@entity_type", entityType);
                cmd.AddWithValue("@entity_id", (object?)entityId ?? DBNull.Value);
                cmd.AddWithValue("@entity_name", (object?)entityName ?? DBNull.Value);
                cmd.AddWithValue("@description", desc);
                cmd.AddWithValue("@old_values", (object?)oldValuesJson ?? DBNull.Value);
                cmd.AddWithValue("@new_values", (object?)newValuesJson ?? DBNull.Value);
                cmd.AddWithValue("@changes_summary", (object?)changesSummary ?? DBNull.Value);
                cmd.AddWithValue("@ip_address", (object?)ipAddress ?? DBNull.Value);
                cmd.AddWithValue("@user_agent", (object?)userAgent ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch { /* Log hataları sessizce devam eder */ }
        }

        /// <summary>
        /// DELETE işlemini logla
        /// </summary>
        public static void LogDelete(int userId, string username, string entityType, int? entityId, string entityName,
            object? oldValues, string? description = null, string? ipAddress = null, string? userAgent = null)
        {
            try
            {
                // Only the pre-delete snapshot is stored. new_values and changes_summary are left
                // out of the insert, so they stay at the column defaults.
                entityType = NormalizeEntityTypeOrUnknown(entityType);
                var oldValuesJson = oldValues != null ? JsonSerializer.Serialize(oldValues, JsonOptions) : null;
                var desc = description ?? $"{entityType} silindi{(entityName != null ? ": " + entityName : "")}";

                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO activity_logs (user_id, username, action_type, entity_type, entity_id, entity_name, description, old_values, ip_address, user_agent, created_at)
VALUES (@user_id, @username, 'DELETE', @entity_type, @entity_id, @entity_name, @description, @old_values, @ip_address, @user_agent, @created_at)";

                cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
                cmd.AddWithValue("@user_id", userId);
                cmd.AddWithValue("@username", username);
                cmd.AddWithValue("@entity_type", entityType);
                cmd.AddWithValue("@entity_id", (object?)entityId ?? DBNull.Value);
                cmd.AddWithValue("@entity_name", (object?)entityName ?? DBNull.Value);
                cmd.AddWithValue("@description", desc);
                cmd.AddWithValue("@old_values", (object?)oldValuesJson ?? DBNull.Value);
                cmd.AddWithValue("@ip_address", (object?)ipAddress ?? DBNull.Value);
                cmd.AddWithValue("@user_agent", (object?)userAgent ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch { /* Log hataları sessizce devam eder */ }
        }

        /// <summary>
        /// LOGIN işlemini logla
        /// </summary>
        public static void LogLogin(int userId, string username, string? ipAddress = null, string? userAgent = null)
        {
            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Login rows use the fixed entity type 'SYSTEM' without normalization and carry no
                // entity id, name or value snapshots.
                cmd.CommandText = @"INSERT INTO activity_logs (user_id, username, action_type, entity_type, description, ip_address, user_agent, created_at)
VALUES (@user_id, @username, 'LOGIN', 'SYSTEM', @description, @ip_address, @user_agent, @created_at)";

                cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
                cmd.AddWithValue("@user_id", userId);
                cmd.AddWithValue("@username", username);
                // The description is always generated from username. No caller-supplied text is
                // accepted here.
                cmd.AddWithValue("@description", $"Kullanıcı '{username}' giriş yaptı");
                cmd.AddWithValue("@ip_address", (object?)ipAddress ?? DBNull.Value);
                cmd.AddWithValue("@user_agent", (object?)userAgent ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch { /* Log hataları sessizce devam eder */ }
        }

        /// <summary>
        /// LOGOUT işlemini logla
        /// </summary>
        public static void LogLogout(int userId, string username, string? ipAddress = null, string? userAgent = null)
        {
            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Mirrors LogLogin except for the 'LOGOUT' action and its description text.
                cmd.CommandText = @"INSERT INTO activity_logs (user_id, username, action_type, entity_type, description, ip_address, user_agent, created_at)
VALUES (@user_id, @username, 'LOGOUT', 'SYSTEM', @description, @ip_address, @user_agent, @created_at)";

                cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
                cmd.AddWithValue("@user_id", userId);
                cmd.AddWithValue("@username", username);
                cmd.AddWithValue("@description", $"Kullanıcı '{username}' çıkış yaptı");
                cmd.AddWithValue("@ip_address", (object?)ipAddress ?? DBNull.Value);
                cmd.AddWithValue("@user_agent", (object?)userAgent ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch { /* Log hataları sessizce devam eder */ }
        }

        /// <summary>
        /// Özel işlem logla (CUSTOM)
        /// </summary>
        public static void LogCustom(int userId, string username, string actionType, string entityType, int? entityId,
            string? entityName, string description, object? oldValues = null, object? newValues = null,
            string? ipAddress = null, string? userAgent = null)
        {
            try
            {
                // Only entityType is normalized. actionType is stored exactly as passed, so
                // GetLogs' exact action_type match needs the same spelling.
                entityType = NormalizeEntityTypeOrUnknown(entityType);
                var oldValuesJson = oldValues != null ? JsonSerializer.Serialize(oldValues, JsonOptions) : null;
                var newValuesJson = newValues != null ? JsonSerializer.Serialize(newValues, JsonOptions) : null;
                // Built the same way as in LogUpdate. Passing only one of oldValues or newValues
                // yields no summary.
                var changesSummary = BuildChangesSummary(oldValues, newValues);

                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO activity_logs (user_id, username, action_type, entity_type, entity_id, entity_name, description, old_values, new_values, changes_summary, ip_address, user_agent, created_at)
VALUES (@user_id, @username, @action_type, @entity_type, @entity_id, @entity_name, @description, @old_values, @new_values, @changes_summary, @ip_address, @user_agent, @created_at)";

                cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
                cmd.AddWithValue("@user_id", userId);
                cmd.AddWithValue("@username", username);
                cmd.AddWithValue("@action_type", actionType);
                cmd.AddWithValue("@entity_type", entityType);
                cmd.AddWithValue("@entity_id", (object?)entityId ?? DBNull.Value);
                cmd.AddWithValue("@entity_name", (object?)entityName ?? DBNull.Value);
                // description has no generated fallback here, so the caller's text is stored as
                // given.
                cmd.AddWithValue("@description", description);
                cmd.AddWithValue("@old_values", (object?)oldValuesJson ?? DBNull.Value);
                cmd.AddWithValue("@new_values", (object?)newValuesJson ?? DBNull.Value);
                cmd.AddWithValue("@changes_summary", (object?)changesSummary ?? DBNull.Value);
                cmd.AddWithValue("@ip_address", (object?)ipAddress ?? DBNull.Value);
                cmd.AddWithValue("@user_agent", (object?)userAgent ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch { /* Log hataları sessizce devam eder */ }
        }

        /// <summary>
        /// Log kayıtlarını sorgula
        /// </summary>
        public static List<ActivityLogInfo> GetLogs(int? userId = null, string? actionType = null, string? entityType = null,
            int? entityId = null, DateTime? startDate = null, DateTime? endDate = null, string? searchText = null,
            int skip = 0, int take = 100)
        {
            // The list is created outside the try. If a row fails to read, the rows already added
            // are still returned and the rest are silently missing.
            var logs = new List<ActivityLogInfo>();

            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();

                var whereConditions = new List<string>();
                using var cmd = conn.CreateCommand();

                // Each filter adds its SQL condition and its parameter together, so conditions and
                // parameters always stay paired. Unused filters add neither.
                if (userId.HasValue)
                {
                    whereConditions.Add("user_id = @user_id");
                    cmd.AddWithValue("@user_id", userId.Value);
                }

                // Null, empty or whitespace-only strings mean "no filter" rather than a match on
                // empty text.
                if (!string.IsNullOrWhiteSpace(actionType))
                {
                    whereConditions.Add("action_type = @action_type");
                    cmd.AddWithValue("@action_type", actionType);
                }

                if (!string.IsNullOrWhiteSpace(entityType))
                {
                    // Stored values are uppercased with '-' replaced by '_' before comparing. For
                    // example, a stored "a-b" becomes "A_B" and matches when NormalizeKey of the
                    // filter yields "A_B".
                    whereConditions.Add("UPPER(REPLACE(entity_type, '-', '_')) = @entity_type");
                    cmd.AddWithValue("@entity_type", ActivityEntityLabels.NormalizeKey(entityType));
                }

                if (entityId.HasValue)
                {
                    whereConditions.Add("entity_id = @entity_id");
                    cmd.AddWithValue("@entity_id", entityId.Value);
                }

                if (startDate.HasValue)
                {
                    whereConditions.Add("created_at >= @start_date");
                    // Dates are compared as text. The fixed-width year-first format sorts in time
                    // order, and both bounds are inclusive.
                    cmd.AddWithValue("@start_date", startDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (endDate.HasValue)
                {
                    whereConditions.Add("created_at <= @end_date");
                    // An endDate whose time is 00:00:00 excludes entries made later on that same
                    // day.
                    cmd.AddWithValue("@end_date", endDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    whereConditions.Add("(description LIKE @search OR entity_name LIKE @search OR username LIKE @search)");
                    // The text is wrapped in % for a substring match. Any % or _ inside searchText
                    // also acts as a LIKE wildcard.
                    cmd.AddWithValue("@search", $"%{searchText}%");
                }

                // With no filters the WHERE keyword is omitted entirely, and every row is
                // eligible.
                var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

                // Only fixed condition fragments are interpolated into the SQL; every user value
                // travels as a parameter. Rows come back newest first.
                cmd.CommandText = $@"SELECT id, user_id, username, action_type, entity_type, entity_id, entity_name, description, 
       old_values, new_values, changes_summary, ip_address, user_agent, created_at
FROM activity_logs
{whereClause}
ORDER BY created_at DESC
LIMIT @take OFFSET @skip";

                // Paging example: skip = 200 and take = 100 returns entries 201 to 300 in
                // newest-first order.
                cmd.AddWithValue("@take", take);
                cmd.AddWithValue("@skip", skip);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Ordinals follow the SELECT column order, so the two must change together.
                    // user_id, username, action_type, entity_type, description and created_at are
                    // read without a NULL check, so a NULL in any of them throws and stops the
                    // reading.
                    logs.Add(new ActivityLogInfo
                    {
                        Id = reader.GetInt32(0),
                        UserId = reader.GetInt32(1),
                        Username = reader.GetString(2),
                        ActionType = reader.GetString(3),
                        EntityType = reader.GetString(4),
                        EntityId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                        EntityName = reader.IsDBNull(6) ? null : reader.GetString(6),
                        Description = reader.GetString(7),
                        OldValues = reader.IsDBNull(8) ? null : reader.GetString(8),
                        NewValues = reader.IsDBNull(9) ? null : reader.GetString(9),
                        ChangesSummary = reader.IsDBNull(10) ? null : reader.GetString(10),
                        IpAddress = reader.IsDBNull(11) ? null : reader.GetString(11),
                        UserAgent = reader.IsDBNull(12) ? null : reader.GetString(12),
                        CreatedAt = DateTime.Parse(reader.GetString(13))
                    });
                }
            }
            catch { /* Hata durumunda boş liste dön */ }

            return logs;
        }

        /// <summary>
        /// Log kayıtlarını sorgula (toplam sayı ile)
        /// </summary>
        public static int GetLogCount(int? userId = null, string? actionType = null, string? entityType = null,
            int? entityId = null, DateTime? startDate = null, DateTime? endDate = null, string? searchText = null)
        {
            // Builds exactly the same conditions as GetLogs, so the total matches the pages
            // GetLogs returns. Changing one filter without the other breaks that match. Any
            // failure returns 0.
            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();

                var whereConditions = new List<string>();
                using var cmd = conn.CreateCommand();

                if (userId.HasValue)
                {
                    whereConditions.Add("user_id = @user_id");
                    cmd.AddWithValue("@user_id", userId.Value);
                }

                if (!string.IsNullOrWhiteSpace(actionType))
                {
                    whereConditions.Add("action_type = @action_type");
                    cmd.AddWithValue("@action_type", actionType);
                }

                if (!string.IsNullOrWhiteSpace(entityType))
                {
                    whereConditions.Add("UPPER(REPLACE(entity_type, '-', '_')) = @entity_type");
                    cmd.AddWithValue("@entity_type", ActivityEntityLabels.NormalizeKey(entityType));
                }

                if (entityId.HasValue)
                {
                    whereConditions.Add("entity_id = @entity_id");
                    cmd.AddWithValue("@entity_id", entityId.Value);
                }

                if (startDate.HasValue)
                {
                    whereConditions.Add("created_at >= @start_date");
                    cmd.AddWithValue("@start_date", startDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (endDate.HasValue)
                {
                    whereConditions.Add("created_at <= @end_date");
                    cmd.AddWithValue("@end_date", endDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    whereConditions.Add("(description LIKE @search OR entity_name LIKE @search OR username LIKE @search)");
                    cmd.AddWithValue("@search", $"%{searchText}%");
                }

                var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

                // No ORDER BY or LIMIT: the count covers every matching row.
                cmd.CommandText = $"SELECT COUNT(*) FROM activity_logs {whereClause}";
                var result = cmd.ExecuteScalar();
                // The scalar is converted with Convert.ToInt32, so a 64-bit count from the
                // provider is accepted.
                return result != null ? Convert.ToInt32(result) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Tek bir log kaydının detaylarını al
        /// </summary>
        public static ActivityLogInfo? GetLogById(int logId)
        {
            // Returns null both when no row has that id and when anything fails, so callers cannot
            // tell the two apart.
            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();

                cmd.CommandText = @"SELECT id, user_id, username, action_type, entity_type, entity_id, entity_name, description, 
       old_values, new_values, changes_summary, ip_address, user_agent, created_at
FROM activity_logs
WHERE id = @id";
                cmd.AddWithValue("@id", logId);

                using var reader = cmd.ExecuteReader();
                // id is expected to be unique, so only the first row is read.
                if (reader.Read())
                {
                    return new ActivityLogInfo
                    {
                        Id = reader.GetInt32(0),
                        UserId = reader.GetInt32(1),
                        Username = reader.GetString(2),
                        ActionType = reader.GetString(3),
                        EntityType = reader.GetString(4),
                        EntityId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                        EntityName = reader.IsDBNull(6) ? null : reader.GetString(6),
                        Description = reader.GetString(7),
                        OldValues = reader.IsDBNull(8) ? null : reader.GetString(8),
                        NewValues = reader.IsDBNull(9) ? null : reader.GetString(9),
                        ChangesSummary = reader.IsDBNull(10) ? null : reader.GetString(10),
                        IpAddress = reader.IsDBNull(11) ? null : reader.GetString(11),
                        UserAgent = reader.IsDBNull(12) ? null : reader.GetString(12),
                        CreatedAt = DateTime.Parse(reader.GetString(13))
                    };
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Log kaydının detaylarını al (activity_log_details tablosundan)
        /// </summary>
        public static List<ActivityLogDetailInfo> GetLogDetails(int logId)
        {
            // Detail rows for one log entry in ascending created_at order. As in GetLogs, a
            // failure part-way returns the rows read so far, and an unknown logId returns an empty
            // list.
            var details = new List<ActivityLogDetailInfo>();

            try
            {
                using var conn = DatabaseContext.CreateConnection();
                conn.Open();
                using var cmd = conn.CreateCommand();

                cmd.CommandText = @"SELECT id, log_id, detail_key, detail_value, created_at
FROM activity_log_details
WHERE log_id = @log_id
ORDER BY created_at";
                cmd.AddWithValue("@log_id", logId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    details.Add(new ActivityLogDetailInfo
                    {
                        Id = reader.GetInt32(0),
                        LogId = reader.GetInt32(1),
                        DetailKey = reader.GetString(2),
                        DetailValue = reader.GetString(3),
                        CreatedAt = DateTime.Parse(reader.GetString(4))
                    });
                }
            }
            catch { }

            return details;
        }

        /// <summary>
        /// Eski ve yeni değerleri karşılaştırıp değişen alanları belirle
        /// </summary>
        private static string? BuildChangesSummary(object? oldValues, object? newValues)
        {
            // A summary needs both snapshots. A create-only or delete-only call returns null here.
            if (oldValues == null || newValues == null)
                return null;

            try
            {
                // Objects are round-tripped through JSON to get a key/value view of any type,
                // including anonymous objects. Anything that does not serialize to a JSON object
                // fails to deserialize, and the catch returns null.
                var oldJson = JsonSerializer.Serialize(oldValues);
                var newJson = JsonSerializer.Serialize(newValues);
                var oldDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(oldJson);
                var newDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(newJson);

                if (oldDict == null || newDict == null)
                    return null;

                var changes = new List<string>();
                // Açıklama alanı özet satırında gösterilmez
                var skipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "aciklama" };
                // Friendlier labels for known keys. Any other key appears in the summary under its
                // raw name.
                var displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["seri_numaralari"] = "Seri numaraları",
                    ["ara_toplam"] = "Ara toplam",
                    ["kdv_tutari"] = "KDV tutarı",
                    ["genel_toplam"] = "Genel toplam",
                    ["indirim_miktari"] = "İndirim miktarı",
                    ["indirimli_toplam"] = "İndirimli toplam"
                };

                // Only keys present in the new snapshot are visited. A key that exists only in the
                // old snapshot is never reported. Lookups into oldDict use the dictionary's
                // default, case-sensitive comparer.
                foreach (var newKvp in newDict)
                {
                    if (skipKeys.Contains(newKvp.Key)) continue;

                    // Satır anahtarı olarak geçen <c>satirlar</c> için alan başına değil, kalem bazlı özet
                    if (string.Equals(newKvp.Key, "satirlar", StringComparison.OrdinalIgnoreCase)
                        && newKvp.Value.ValueKind == JsonValueKind.Array)
                    {
                        // Item arrays are compared only when the old snapshot also has an array
                        // under this key. Otherwise the key is skipped, not reported as new.
                        if (!oldDict.TryGetValue(newKvp.Key, out var oldEl0) || oldEl0.ValueKind != JsonValueKind.Array)
                            continue;
                        var lineParts = BuildSatirlarChanges(oldEl0, newKvp.Value);
                        if (lineParts.Count == 0) continue;
                        changes.AddRange(lineParts);
                        continue;
                    }

                    var fieldName = displayNames.TryGetValue(newKvp.Key, out var dn) ? dn : newKvp.Key;

                    if (oldDict.TryGetValue(newKvp.Key, out var oldElement))
                    {
                        // Serial numbers are compared as sets, so reordering is ignored and
                        // duplicates collapse. For example, old ["A","B"] and new ["B","C"] give
                        // "Seri numaraları eklenen: C" and "Seri numaraları silinen: A".
                        if (string.Equals(newKvp.Key, "seri_numaralari", StringComparison.OrdinalIgnoreCase)
                            && newKvp.Value.ValueKind == JsonValueKind.Array
                            && oldElement.ValueKind == JsonValueKind.Array)
                        {
                            var from = JsonElementToList(oldElement);
                            var to = JsonElementToList(newKvp.Value);
                            var removed = from.Except(to).ToList();
                            var added = to.Except(from).ToList();
                            if (added.Count > 0)
                                changes.Add($"{fieldName} eklenen: {string.Join(", ", added)}");
                            if (removed.Count > 0)
                                changes.Add($"{fieldName} silinen: {string.Join(", ", removed)}");
                            continue;
                        }

                        // Other values are compared by their text form; numbers keep their raw
                        // JSON text. So 1 and 1.0 count as different, and a change shows as, for
                        // example, "Ara toplam: 100 → 120".
                        var oldVal = oldElement.ToString();
                        var newVal = newKvp.Value.ToString();
                        if (oldVal != newVal)
                            changes.Add($"{fieldName}: {oldVal} → {newVal}");
                    }
                    else
                    {
                        // A key missing from the old snapshot is reported with an empty left side,
                        // such as "Ara toplam: → 120".
                        changes.Add($"{fieldName}: → {newKvp.Value}");
                    }
                }

                // One change per line. The result is null rather than empty text when nothing
                // differs, so the column stays NULL.
                return changes.Count > 0 ? string.Join("\n", changes) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Non-array input yields an empty list. JSON null elements become "". A non-string element
        /// makes GetString throw, which BuildChangesSummary turns into a null summary.
        /// </summary>
        private static List<string> JsonElementToList(JsonElement el)
        {
            var r = new List<string>();
            if (el.ValueKind != JsonValueKind.Array) return r;
            foreach (var item in el.EnumerateArray())
                r.Add(item.GetString() ?? "");
            return r;
        }

        /// <summary>
        /// <c>satirlar</c> JSON dizilerini kalem bazında karşılaştırır: eklenen, silinen ve
        /// miktar / birim fiyat / indirim yüzdesi değişen kalemleri özetler.
        /// </summary>
        private static List<string> BuildSatirlarChanges(JsonElement oldArr, JsonElement newArr)
        {
            // Lines are paired by array position, not by product. Index i of the old array is
            // compared with index i of the new one, so extra entries at the end are reported as
            // added or removed.
            var parts = new List<string>();
            var oldList = oldArr.EnumerateArray().ToList();
            var newList = newArr.EnumerateArray().ToList();
            for (var i = 0; i < Math.Max(oldList.Count, newList.Count); i++)
            {
                JsonElement? o = i < oldList.Count ? oldList[i] : (JsonElement?)null;
                JsonElement? n = i < newList.Count ? newList[i] : (JsonElement?)null;
                if (o == null)
                {
                    if (n != null)
                    {
                        var nn = n.Value;
                        // The label falls back from urun_adi to barkod to "Ürün #" plus
                        // product_id. A missing product_id shows as "Ürün #0".
                        var who = GetJsonStr(nn, "urun_adi") ?? GetJsonStr(nn, "barkod") ?? $"Ürün #{GetJsonLong(nn, "product_id")}";
                        parts.Add($"Kalem eklenen: {who}");
                    }
                    continue;
                }
                if (n == null)
                {
                    if (o != null)
                    {
                        var oo = o.Value;
                        var who0 = GetJsonStr(oo, "urun_adi") ?? GetJsonStr(oo, "barkod") ?? $"Ürün #{GetJsonLong(oo, "product_id")}";
                        parts.Add($"Kalem silinen: {who0}");
                    }
                    continue;
                }
                var oe = o.Value;
                var ne = n.Value;
                var oPid = GetJsonLong(oe, "product_id");
                var nPid = GetJsonLong(ne, "product_id");
                // A position holding a different product in the two arrays is skipped entirely.
                // For example, inserting an item at the front shifts later items, and the shifted
                // pairs are reported as neither added, removed nor changed.
                if (oPid != nPid) continue;
                var name = GetJsonStr(ne, "urun_adi") ?? GetJsonStr(ne, "barkod") ?? $"Ürün #{nPid}";
                var inLine = new List<string>();
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Missing or non-numeric fields read as 0. Differences of 0.001 or less are
                // ignored to absorb floating-point noise. Invariant "N2" formatting makes 2 → 3
                // appear as "Miktar: 2.00 → 3.00".
                var om = GetJsonDouble(oe, "miktar");
                var nm = GetJsonDouble(ne, "miktar");
                if (Math.Abs(om - nm) > 0.001)
                    inLine.Add($"Miktar: {om.ToString("N2", inv)} → {nm.ToString("N2", inv)}");
                var op = GetJsonDouble(oe, "birim_fiyat");
                var np = GetJsonDouble(ne, "birim_fiyat");
                if (Math.Abs(op - np) > 0.001)
                    inLine.Add($"Birim fiyat: {op.ToString("N2", inv)} → {np.ToString("N2", inv)}");
                var ov = GetJsonDouble(oe, "indirim_yuzde");
                var nv = GetJsonDouble(ne, "indirim_yuzde");
                // The discount uses one decimal, so a change from 5 to 7.5 appears as "İndirim %:
                // 5.0 → 7.5".
                if (Math.Abs(ov - nv) > 0.001)
                    inLine.Add($"İndirim %: {ov.ToString("N1", inv)} → {nv.ToString("N1", inv)}");
                // All changed fields of one item share a single summary line, separated by "  |
                // ". An item with no field changes adds nothing.
                if (inLine.Count > 0)
                    parts.Add($"{name}: {string.Join("  |  ", inLine)}");
            }

            return parts;
        }

        /// <summary>
        /// Returns null when the property is missing or is JSON null. A non-string value makes
        /// GetString throw.
        /// </summary>
        private static string? GetJsonStr(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var p))
                return p.GetString();
            return null;
        }

        /// <summary>
        /// A missing or non-numeric property yields 0. A number with a fractional part makes
        /// GetInt64 throw.
        /// </summary>
        private static long GetJsonLong(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number)
                return p.GetInt64();
            return 0;
        }

        /// <summary>
        /// A missing or non-numeric property yields 0, which the item comparison treats as a real
        /// value.
        /// </summary>
        private static double GetJsonDouble(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number)
                return p.GetDouble();
            return 0;
        }
    }
}
