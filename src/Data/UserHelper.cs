/*
 * Manages the users table for login and user-management code: role lookup, password checks,
 * listing, single lookup, create, update, delete and first-run seeding. The user named in a valid
 * license is always treated as Admin without needing a row: GetRole and GetByUsername answer for
 * that user before touching the database, and GetAll adds a synthetic Id -1 row when no stored row
 * has that name. Each method opens its own connection, and lookups compare trimmed usernames
 * case-insensitively. Passwords are stored as LicenseCrypto.HashPassword output, so Add, Update
 * and Validate must keep using that same function. When a request user is known, successful Add,
 * Update and Delete calls write an audit entry, and logging failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElroVio.Data;
using ElroVio.Helpers;

namespace ElroVio.Data;

/// <summary>
/// Kullanıcı rol ve kimlik doğrulama yardımcıları (config'te değil, bu program tarafından yazılan users bazlı).
/// SQLite ve PostgreSQL desteği.
/// </summary>
public static class UserHelper
{
    /// <summary>
    /// username users tablosunda varsa o zamanki role değerini döner; yoksa "Kullanıcı" (user) döner.
    /// Eğer username lisans Username ile aynıysa "Admin" döner.
    /// </summary>
    public static string GetRole(string username)
    {
        // Blank or null names never reach the database and fall back to the plain user role.
        if (string.IsNullOrWhiteSpace(username))
            return "Kullanıcı";
        // The license check runs first, so the license holder gets Admin even if a stored row for
        // that name has a different role.
        if (License.LicenseValidator.TryValidate(out License.LicenseInfo? license, out _) && license != null
            && string.Equals(license.Username, username.Trim(), StringComparison.OrdinalIgnoreCase))
            return "Admin";

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // LOWER on both sides makes the match case-insensitive, so "Ali" and "ali" find the same
        // row.
        cmd.CommandText = "SELECT role FROM users WHERE LOWER(username) = LOWER(@u)";
        cmd.AddWithValue("@u", username.Trim());
        // ExecuteScalar returns null when no row matches, which yields the default role; a stored
        // NULL role also becomes the default after DBNull.ToString gives an empty string only if
        // the provider returns DBNull, so this relies on role being non-null in practice.
        var role = cmd.ExecuteScalar()?.ToString();
        return role ?? "Kullanıcı";
    }

    /// <summary>username ve password users tablosunda hash ile eşleşiyorsa true. Eşleşme çapraz platform uyumlu LicenseCrypto.HashPassword ile yapılır.</summary>
    public static bool Validate(string username, string password)
    {
        // Missing credentials fail without hashing or opening a connection.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return false;
        // Comparison happens on hashes inside SQL, so this works only if HashPassword gives the
        // same output for the same password every time.
        var hash = License.LicenseCrypto.HashPassword(password);

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Both the name and the hash must match in one row; SELECT 1 only signals existence, and a
        // non-null result means success.
        cmd.CommandText = "SELECT 1 FROM users WHERE LOWER(username) = LOWER(@u) AND password_hash = @h";
        cmd.AddWithValue("@u", username.Trim());
        cmd.AddWithValue("@h", hash);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>Tüm kullanıcıları DB'den oku (id, username, role, created_at). Lisans Username'i listede yoksa ilk satıra eklenir. SiraNo atanır, DisplayText "username (role)" formatında.</summary>
    public static List<UserInfo> GetAll()
    {
        var list = new List<UserInfo>();
        using (var conn = DatabaseContext.CreateConnection())
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Sorting by username happens in SQL, and any license row is put in front afterwards,
            // so it is not part of the alphabetical order.
            cmd.CommandText = "SELECT id, username, role, created_at, ad, soyad, telefon FROM users ORDER BY username";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Columns 4 to 6 are optional profile fields, so each is checked for NULL before
                // GetString, which would throw on it.
                var ad = r.IsDBNull(4) ? null : r.GetString(4);
                var soyad = r.IsDBNull(5) ? null : r.GetString(5);
                var telefon = r.IsDBNull(6) ? null : r.GetString(6);
                list.Add(new UserInfo(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), ad, soyad, telefon) { IsLicenseUser = false });
            }
        }
        // The synthetic row is added only when the license has a non-blank name that no stored
        // username matches case-insensitively, which prevents a duplicate entry.
        if (License.LicenseValidator.TryValidate(out License.LicenseInfo? license, out _) && license != null
            && !string.IsNullOrWhiteSpace(license.Username) && !list.Exists(u => string.Equals(u.Username, license.Username, StringComparison.OrdinalIgnoreCase)))
        {
            // Id -1 and the "—" date mark this row as not stored; CreatedAtFormatted also shows
            // "—" because IsLicenseUser is set.
            list.Insert(0, new UserInfo(-1, license.Username, "Admin", "—", null, null, null) { IsLicenseUser = true });
        }
        // Numbering runs after the insert. With stored users "ali" and "veli" and license user
        // "admin", the result is admin 1, ali 2, veli 3.
        for (var i = 0; i < list.Count; i++)
        {
            var u = list[i];
            // The record is immutable, so a copy with SiraNo set replaces the list entry.
            list[i] = u with { SiraNo = i + 1 };
        }
        return list;
    }

    /// <summary>users tablosunda kullanıcı adına göre kayıt döner; bulunamazsa null. Lisans kullanıcısı için Id=-1 döner.</summary>
    public static UserInfo? GetByUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
            return null;
        // A license-name match returns the synthetic Admin with Id -1 even when the table also
        // holds a row with that name.
        if (License.LicenseValidator.TryValidate(out License.LicenseInfo? license, out _) && license != null
            && !string.IsNullOrWhiteSpace(license.Username)
            && string.Equals(license.Username, username.Trim(), StringComparison.OrdinalIgnoreCase))
            return new UserInfo(-1, license.Username, "Admin", "—", null, null, null) { IsLicenseUser = true };

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, username, role, created_at, ad, soyad, telefon FROM users WHERE LOWER(username) = LOWER(@u)";
        cmd.AddWithValue("@u", username.Trim());
        using var r = cmd.ExecuteReader();
        // No matching row returns null; when several rows differ only by case, the first one read
        // is used.
        if (!r.Read())
            return null;
        var ad = r.IsDBNull(4) ? null : r.GetString(4);
        var soyad = r.IsDBNull(5) ? null : r.GetString(5);
        var telefon = r.IsDBNull(6) ? null : r.GetString(6);
        return new UserInfo(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), ad, soyad, telefon) { IsLicenseUser = false };
    }

    /// <summary>Yeni kullanıcı ekler (users tablosu). Kullanıcı zaten varsa veya boş/null parametre varsa false.</summary>
    public static bool Add(string username, string password, string role = "user", string? ad = null, string? soyad = null, string? telefon = null)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return false;
        // The password is hashed before the try block, so a hashing exception is not caught by the
        // unique-constraint filter below.
        var hash = License.LicenseCrypto.HashPassword(password);
        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO users (username, password_hash, role, ad, soyad, telefon, created_at) VALUES (@u, @h, @r, @ad, @soyad, @telefon, @created_at)";
            cmd.AddWithValue("@u", username.Trim());
            cmd.AddWithValue("@h", hash);
            // A null role falls back to "user"; a whitespace-only role is stored as an empty
            // string after Trim.
            cmd.AddWithValue("@r", (role ?? "user").Trim());
            // Blank optional fields are stored as NULL rather than empty strings, matching the
            // IsDBNull checks in the readers.
            cmd.AddWithValue("@ad", string.IsNullOrWhiteSpace(ad) ? DBNull.Value : ad.Trim());
            cmd.AddWithValue("@soyad", string.IsNullOrWhiteSpace(soyad) ? DBNull.Value : soyad.Trim());
            cmd.AddWithValue("@telefon", string.IsNullOrWhiteSpace(telefon) ? DBNull.Value : telefon.Trim());
            cmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
            cmd.ExecuteNonQuery();
            // Audit logging only happens when a request user is available, and the empty catch
            // keeps a logging failure from turning a finished insert into an error.
            var info = ElroVio.Services.RequestUserContext.GetForLogging();
            if (info.HasValue)
            {
                try { LogHelper.LogCreate(info.Value.UserId, info.Value.Username, "USER", null, username.Trim(), new { username, role, ad, soyad, telefon }, $"Kullanıcı oluşturuldu: {username}", null, null); } catch { }
            }
            return true;
        }
        catch (Exception ex) when (DbCompatibility.IsUniqueConstraint(ex))
        {
            return false;
        }
    }

    /// <summary>users tablosundan id'ye göre kayıt siler. Lisans kullanıcısı için çalışmaz (false döner). Devam ederken loglama yapar.</summary>
    public static bool Delete(long id)
    {
        // The old record is read before deleting so the log can still name the user; GetAll opens
        // a separate connection for this.
        var oldUser = GetAll().FirstOrDefault(u => u.Id == id);

        using (var conn = DatabaseContext.CreateConnection())
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM users WHERE id = @id";
            cmd.AddWithValue("@id", id);
            // Success means at least one row was removed, so an unknown id returns false and logs
            // nothing.
            var deleted = cmd.ExecuteNonQuery() > 0;
            if (deleted)
            {
                var info = ElroVio.Services.RequestUserContext.GetForLogging();
                if (info.HasValue && oldUser != null)
                {
                    // The id is cast to int for the log API, which assumes ids fit in 32 bits.
                    try { LogHelper.LogDelete(info.Value.UserId, info.Value.Username, "USER", (int)id, oldUser.Username, new { username = oldUser.Username, role = oldUser.Role, ad = oldUser.Ad, soyad = oldUser.Soyad }, $"Kullanıcı silindi: {oldUser.Username}", null, null); } catch { }
                }
            }
            return deleted;
        }
    }

    /// <summary>users tablosunda kullanıcı günceller. password boş veya null ise sadece role ve profil bilgilerini günceller. role da boş/null ise false döner.</summary>
    public static bool Update(long id, string newPassword, string role, string? ad = null, string? soyad = null, string? telefon = null)
    {
        // Ids of zero or below are rejected, which also blocks the synthetic license row with Id
        // -1.
        if (id <= 0 || string.IsNullOrWhiteSpace(role))
            return false;

        // Eski verileri sadece loglama için sakla
        var oldUser = GetAll().FirstOrDefault(u => u.Id == id);

        try
        {
            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            
            var adValue = string.IsNullOrWhiteSpace(ad) ? (object)DBNull.Value : ad.Trim();
            var soyadValue = string.IsNullOrWhiteSpace(soyad) ? (object)DBNull.Value : soyad.Trim();
            var telefonValue = string.IsNullOrWhiteSpace(telefon) ? (object)DBNull.Value : telefon.Trim();
            
            // Şifre varsa hash'le, yoksa sadece profil bilgilerini güncelle
            if (!string.IsNullOrWhiteSpace(newPassword) && newPassword.Length >= 4)
            {
                var hash = License.LicenseCrypto.HashPassword(newPassword);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE users SET password_hash = @h, role = @r, ad = @ad, soyad = @soyad, telefon = @telefon WHERE id = @id";
                cmd.AddWithValue("@h", hash);
                cmd.AddWithValue("@r", role.Trim());
                cmd.AddWithValue("@ad", adValue);
                cmd.AddWithValue("@soyad", soyadValue);
                cmd.AddWithValue("@telefon", telefonValue);
                cmd.AddWithValue("@id", id);
                var updated = cmd.ExecuteNonQuery() > 0;
                if (updated)
                {
                    var info = ElroVio.Services.RequestUserContext.GetForLogging();
                    if (info.HasValue && oldUser != null)
                    {
                        // The log gets the previous role and profile values next to the new ones,
                        // but never the password.
                        try { LogHelper.LogUpdate(info.Value.UserId, info.Value.Username, "USER", (int)id, oldUser.Username, new { role = oldUser.Role, ad = oldUser.Ad, soyad = oldUser.Soyad, telefon = oldUser.Telefon }, new { role, ad, soyad, telefon }, $"Kullanıcı güncellendi: {oldUser.Username}", null, null); } catch { }
                    }
                }
                return updated;
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE users SET role = @r, ad = @ad, soyad = @soyad, telefon = @telefon WHERE id = @id";
                cmd.AddWithValue("@r", role.Trim());
                cmd.AddWithValue("@ad", adValue);
                cmd.AddWithValue("@soyad", soyadValue);
                cmd.AddWithValue("@telefon", telefonValue);
                cmd.AddWithValue("@id", id);
                var updated = cmd.ExecuteNonQuery() > 0;
                if (updated)
                {
                    var info = ElroVio.Services.RequestUserContext.GetForLogging();
                    if (info.HasValue && oldUser != null)
                    {
                        try { LogHelper.LogUpdate(info.Value.UserId, info.Value.Username, "USER", (int)id, oldUser.Username, new { role = oldUser.Role, ad = oldUser.Ad, soyad = oldUser.Soyad, telefon = oldUser.Telefon }, new { role, ad, soyad, telefon }, $"Kullanıcı güncellendi: {oldUser.Username}", null, null); } catch { }
                    }
                }
                return updated;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>users tablosu boşsa, lisans Username ve PasswordHash ile Admin olarak ilk kullanıcıyı ekler.</summary>
    public static void EnsureSeededFromLicense()
    {
        try
        {
            // Seeding needs a valid license that carries both a username and a password hash; if
            // either is missing, nothing is written.
            if (!License.LicenseValidator.TryValidate(out var info, out _) || info == null)
                return;
            if (string.IsNullOrWhiteSpace(info.Username) || string.IsNullOrWhiteSpace(info.PasswordHash))
                return;

            using var conn = DatabaseContext.CreateConnection();
            conn.Open();
            using (var countCmd = conn.CreateCommand())
            {
                countCmd.CommandText = "SELECT COUNT(*) FROM users";
                // Seeding happens only into an empty table, so calling this on every start adds
                // the Admin once.
                if (Convert.ToInt64(countCmd.ExecuteScalar() ?? 0L) > 0L)
                    return;
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO users (username, password_hash, role, ad, soyad, telefon, created_at) VALUES (@u, @h, 'Admin', NULL, NULL, NULL, @created_at)";
                cmd.AddWithValue("@u", info.Username.Trim());
                // The license hash is stored as it is, so Validate accepts it only if it has the
                // same form that HashPassword produces.
                cmd.AddWithValue("@h", info.PasswordHash);
                cmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
                cmd.ExecuteNonQuery();
            }
        }
        catch { }
    }
}
