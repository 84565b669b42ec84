/*
 * Reads and changes the units table, with each call on its own connection. GetAll returns every
 * unit sorted by name; Add and Update trim the input and store a blank symbol as NULL. Delete
 * clears birim_id on products that use the unit and then removes the unit, both in one
 * transaction. Successful changes are logged for the current user when one is known, and a logging
 * failure never changes the result.
 */
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data;

public static class UnitHelper
{
    /// <summary>
    /// A NULL symbol is read back as an empty string, so callers see no difference between a
    /// missing symbol and an empty one.
    /// </summary>
    public static List<UnitInfo> GetAll()
    {
        var list = new List<UnitInfo>();
        using var connection = DatabaseContext.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, symbol FROM units ORDER BY name";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(new UnitInfo
            {
                Id = reader.GetInt32(0),
                Name = reader.GetString(1),
                Symbol = reader.IsDBNull(2) ? "" : reader.GetString(2)
            });
        return list;
    }

    /// <summary>
    /// Returns false for a blank name or any database error, and true once the insert has run,
    /// whether or not the log entry was written.
    /// </summary>
    public static bool Add(string name, string? symbol = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            using var connection = DatabaseContext.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO units (name, symbol, created_at) VALUES (@n, @s, @created_at)";
            command.AddWithValue("@n", name.Trim());
            command.AddWithValue("@s", string.IsNullOrWhiteSpace(symbol) ? DBNull.Value : symbol.Trim());
            command.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
            command.ExecuteNonQuery();
            var currentUserLog = RequestUserContext.GetForLogging();
            if (currentUserLog.HasValue)
            {
                try
                {
                    LogHelper.LogCreate(
                        currentUserLog.Value.UserId,
                        currentUserLog.Value.Username,
                        "UNIT",
                        null,
                        name.Trim(),
                        new { name, symbol },
                        "Birim oluşturuldu: " + name);
                }
                catch { }
            }
            return true;
        }
        catch { return false; }
    }

    public static bool Update(int id, string name, string? symbol = null)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(name)) return false;
        // The old row is read before the update so the log can record before-and-after values;
        // when no unit has this id, nothing is logged and the update matches no row, so the method
        // returns false.
        var old = GetAll().FirstOrDefault(u => u.Id == id);
        try
        {
            using var connection = DatabaseContext.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE units SET name = @n, symbol = @s WHERE id = @id";
            command.AddWithValue("@n", name.Trim());
            command.AddWithValue("@s", string.IsNullOrWhiteSpace(symbol) ? DBNull.Value : symbol.Trim());
            command.AddWithValue("@id", id);
            // ok is true only when a row with this id was actually changed.
            bool ok = command.ExecuteNonQuery() > 0;
            if (ok && old != null)
            {
                var currentUserLog = RequestUserContext.GetForLogging();
                if (currentUserLog.HasValue)
                {
                    try
                    {
                        LogHelper.LogUpdate(
                            currentUserLog.Value.UserId,
                            currentUserLog.Value.Username,
                            "UNIT",
                            id,
                            old.Name,
                            new { name = old.Name, symbol = old.Symbol },
                            new { name, symbol },
                            "Birim güncellendi: " + old.Name);
                    }
                    catch { }
                }
            }
            return ok;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true whenever the transaction commits, even when no unit had this id, and false
    /// after an error rolls both statements back.
    /// </summary>
    public static bool Delete(int id)
    {
        var old = GetAll().FirstOrDefault(u => u.Id == id);
        using var connection = DatabaseContext.CreateConnection();
        connection.Open();
        using var tx = connection.BeginTransaction();
        try
        {
            // Products are detached first so that no product keeps a birim_id for the removed
            // unit; this step and the delete commit or roll back together.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE products SET birim_id = NULL WHERE birim_id = @id";
                cmd.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM units WHERE id = @id";
                cmd.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            // The log entry is written only after the commit, and only when the unit existed
            // before the delete.
            if (old != null)
            {
                var currentUserLog = RequestUserContext.GetForLogging();
                if (currentUserLog.HasValue)
                {
                    try
                    {
                        LogHelper.LogDelete(
                            currentUserLog.Value.UserId,
                            currentUserLog.Value.Username,
                            "UNIT",
                            id,
                            old.Name,
                            new { old.Name, old.Symbol },
                            "Birim silindi: " + old.Name);
                    }
                    catch { }
                }
            }
            return true;
        }
        catch { tx.Rollback(); return false; }
    }
}

/// <summary>
/// Birim (ürün ölçü birimi) kartı.
/// </summary>
public class UnitInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "";
}
