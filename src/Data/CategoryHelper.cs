/*
 * Reads and changes rows of the categories table, opening a new connection from DatabaseContext
 * for each call. Add and Update trim the name and turn a unique-constraint error, meaning a
 * duplicate name, into a false result. Update and Delete first load the whole list through GetAll
 * to capture the old name for the audit entry. After a successful write, an entry goes through
 * LogHelper only when RequestUserContext supplies a user, and logging exceptions are swallowed so
 * they cannot change the returned result.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data;

public static class CategoryHelper
{
    public static List<CategoryInfo> GetAll()
    {
        var list = new List<CategoryInfo>();
        using var con = DatabaseContext.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        // Sorting by name gives callers an alphabetical list; an empty table yields an empty list,
        // not null.
        cmd.CommandText = "SELECT id, name FROM categories ORDER BY name";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new CategoryInfo(r.GetInt64(0), r.GetString(1)));
        return list;
    }

    public static bool Add(string name)
    {
        // Null, empty and whitespace-only names are rejected before any database work.
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            using var con = DatabaseContext.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO categories (name, created_at) VALUES (@n, @created_at)";
            cmd.AddWithValue("@n", name.Trim());
            cmd.AddWithValue("@created_at", Helpers.DateTimeHelper.GetServerTimeSqlite());
            cmd.ExecuteNonQuery();
            var logUser = RequestUserContext.GetForLogging();
            if (logUser.HasValue)
            {
                try
                {
                    // No entity id is passed because the new row's id is not read back after the
                    // insert.
                    LogHelper.LogCreate(logUser.Value.UserId, logUser.Value.Username, "CATEGORY", null, name.Trim(),
                        new { name }, $"Kategori oluşturuldu: {name}");
                }
                catch
                {
                }
            }

            return true;
        }
        catch (Exception ex) when (DbCompatibility.IsUniqueConstraint(ex))
        {
            // Only unique-constraint failures become false; any other database exception reaches
            // the caller.
            return false;
        }
    }

    public static bool Update(long id, string name)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(name)) return false;
        // The old name is read before the update so the log can show old → new; for an unknown id
        // it is null, which skips logging while the update still runs.
        var old = GetAll().FirstOrDefault(c => c.Id == id);
        try
        {
            using var con = DatabaseContext.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "UPDATE categories SET name = @n WHERE id = @id";
            cmd.AddWithValue("@n", name.Trim());
            cmd.AddWithValue("@id", id);
            // Zero affected rows, meaning no category has this id, gives false and writes no log
            // entry.
            var ok = cmd.ExecuteNonQuery() > 0;
            if (ok)
            {
                var logUser = RequestUserContext.GetForLogging();
                if (logUser.HasValue && old != null)
                {
                    try
                    {
                        LogHelper.LogUpdate(logUser.Value.UserId, logUser.Value.Username, "CATEGORY", (int)id,
                            old.Name, new { name = old.Name }, new { name }, $"Kategori güncellendi: {old.Name} → {name}");
                    }
                    catch
                    {
                    }
                }
            }

            return ok;
        }
        catch (Exception ex) when (DbCompatibility.IsUniqueConstraint(ex))
        {
            return false;
        }
    }

    public static bool Delete(long id)
    {
        // Captured before deletion because the name is gone afterwards; an unknown id leaves it
        // null and suppresses the log entry.
        var old = GetAll().FirstOrDefault(c => c.Id == id);
        using var con = DatabaseContext.CreateConnection();
        con.Open();
        // The transaction makes detaching products and deleting the category succeed or fail
        // together, so a failed delete leaves products with their category.
        using var tx = con.BeginTransaction();
        try
        {
            using (var u = con.CreateCommand())
            {
                u.Transaction = tx;
                // Products pointing at this category are cleared first so no product is left
                // referring to a missing category.
                u.CommandText = "UPDATE products SET kategori_id = NULL WHERE kategori_id = @id";
                u.AddWithValue("@id", id);
                u.ExecuteNonQuery();
            }

            using (var d = con.CreateCommand())
            {
                d.Transaction = tx;
                d.CommandText = "DELETE FROM categories WHERE id = @id";
                d.AddWithValue("@id", id);
                d.ExecuteNonQuery();
            }

            tx.Commit();
            var logUser = RequestUserContext.GetForLogging();
            if (logUser.HasValue && old != null)
            {
                try
                {
                    LogHelper.LogDelete(logUser.Value.UserId, logUser.Value.Username, "CATEGORY", (int)id, old.Name,
                        new { name = old.Name }, $"Kategori silindi: {old.Name}");
                }
                catch
                {
                }
            }

            // True is returned even when no category matched the id, since affected row counts are
            // not checked here.
            return true;
        }
        catch
        {
            // Any failure in the two statements or the commit undoes both changes and reports
            // false.
            tx.Rollback();
            return false;
        }
    }
}

public record CategoryInfo(long Id, string Name);
