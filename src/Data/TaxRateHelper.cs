/*
 * Reads and writes rows of tax_rates, opening a fresh connection from DatabaseContext on each
 * call. Add and Update trim the name, raise negative rates to zero and report failure as false
 * instead of throwing. Update and Delete first read the old row through GetAll, so the audit log
 * can record the previous values. Audit logging runs only when RequestUserContext supplies a user,
 * and a logging failure never changes the result.
 */
using ElroVio.Services;
using static System.Math;
using ElroVio.Helpers;

namespace ElroVio.Data;

/// <summary>Vergi Oranları CRUD — tax_rates tablosu.</summary>
public static class TaxRateHelper
{
    /// <summary>
    /// Rows come back sorted by rate, lowest first. Name and rate are read as non-null.
    /// </summary>
    public static List<TaxRateInfo> GetAll()
    {
        var list = new List<TaxRateInfo>();
        using (var conn = DatabaseContext.CreateConnection())
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name, rate FROM tax_rates ORDER BY rate";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new TaxRateInfo(r.GetInt64(0), r.GetString(1), r.GetDouble(2)));
            }
        }
        return list;
    }

    public static bool Add(string name, double rate)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO tax_rates (name, rate, created_at) VALUES (@n, @r, @created_at)";
                    cmd.AddWithValue("@n", name.Trim());
                    // Max raises negative input to zero, so a rate of -5 is stored as 0 while 18
                    // stays 18.
                    cmd.AddWithValue("@r", Max(0d, rate));
                    cmd.AddWithValue("@created_at", ElroVio.Helpers.DateTimeHelper.GetServerTimeSqlite());
                    cmd.ExecuteNonQuery();
                    // Logged only after the insert succeeds. The payload object carries the name
                    // and rate exactly as passed in, untrimmed and unclamped.
                    var userCtx = RequestUserContext.GetForLogging();
                    if (userCtx.HasValue)
                    {
                        try
                        {
                            LogHelper.LogCreate(userCtx.Value.UserId, userCtx.Value.Username, "TAX_RATE", null, name.Trim(), new { name, rate }, $"Vergi oranı oluşturuldu: {name}");
                        }
                        catch
                        {
                        }
                    }
                    return true;
                }
            }
        }
        catch
        {
            // ignored
        }

        // Reached when the insert throws, so a database error becomes false.
        return false;
    }

    public static bool Update(long id, string name, double rate)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(name)) return false;
        // Old values are read first, on a separate connection. An unknown id matches no row in the
        // UPDATE, so the method returns false.
        var eski = GetAll().FirstOrDefault(t => t.Id == id);
        try
        {
            using (var conn = DatabaseContext.CreateConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE tax_rates SET name = @n, rate = @r WHERE id = @id";
                    cmd.AddWithValue("@n", name.Trim());
                    cmd.AddWithValue("@r", Max(0d, rate));
                    cmd.AddWithValue("@id", id);
                    // ok is true only when a row with this id was changed.
                    bool ok = cmd.ExecuteNonQuery() > 0;
                    if (ok && eski != null)
                    {
                        var userCtx = RequestUserContext.GetForLogging();
                        if (userCtx.HasValue)
                        {
                            try
                            {
                                LogHelper.LogUpdate(userCtx.Value.UserId, userCtx.Value.Username, "TAX_RATE", (int)id, eski.Name,
                                    new { name = eski.Name, rate = eski.Rate }, new { name, rate }, $"Vergi oranı güncellendi: {eski.Name}");
                            }
                            catch { }
                        }
                    }
                    return ok;
                }
            }
        }
        catch
        {
            // ignored
        }

        return false;
    }

    public static bool Delete(long id)
    {
        // The id is not checked. An unknown id still commits and returns true; only the logging is
        // skipped.
        var eski = GetAll().FirstOrDefault(t => t.Id == id);
        using (var conn = DatabaseContext.CreateConnection())
        {
            // Opening the connection and starting the transaction sit outside the try, so a
            // failure there throws instead of returning false.
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                // Product references are set to NULL before the rate is removed, so no product
                // points at a deleted rate. Both steps share one transaction and commit or roll
                // back together.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE products SET vergi_orani_id = NULL WHERE vergi_orani_id = @id";
                    cmd.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM tax_rates WHERE id = @id";
                    cmd.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                if (eski != null)
                {
                    var userCtx = RequestUserContext.GetForLogging();
                    if (userCtx.HasValue)
                    {
                        try
                        {
                            LogHelper.LogDelete(userCtx.Value.UserId, userCtx.Value.Username, "TAX_RATE", (int)id, eski.Name,
                                new { Name = eski.Name, Rate = eski.Rate }, $"Vergi oranı silindi: {eski.Name}");
                        }
                        catch { }
                    }
                }
                return true;
            }
            catch
            {
                tx.Rollback();
                return false;
            }
        }
    }
}

public record TaxRateInfo(long Id, string Name, double Rate)
{
    /// <summary>
    /// N1 uses the current culture. Name KDV with Rate 18 shows as KDV (%18.0) under the invariant
    /// culture and as KDV (%18,0) under Turkish.
    /// </summary>
    public string DisplayText => $"{Name} (%{Rate:N1})";
}
