/*
 * Replaces the contents of the active PostgreSQL database with the tables of a SQLite backup file.
 * In one transaction it truncates the target tables, then copies each table the backup contains,
 * in TableImportOrder. Columns are matched by name, and rows are inserted one at a time with their
 * ids. After the commit, ResyncIdentitySequences moves each identity sequence past the imported
 * ids so that later inserts do not collide.
 */
using System.IO;
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace ElroVio.Data;

/// <summary>SQLite yedek dosyasını etkin PostgreSQL sunucusuna kopyalar (önce tablolar sıfırlanır).</summary>
public static class SqliteToPostgreSqlBackupImporter
{
    /// <summary>
    /// Parents come before the tables that point at them, for example products before
    /// product_serial_numbers and quotes before quote_lines. This lets foreign keys hold as rows
    /// arrive.
    /// </summary>
    private static readonly string[] TableImportOrder = new[]
    {
        "users", "settings", "app_calendar_anchor", "categories", "units", "tax_rates",
        "cariler", "products", "product_serial_numbers", "cari_ekstre_hareket", "reminders",
        "reminder_whatsapp_outbox", "activity_logs", "activity_log_details", "quotes", "quote_lines"
    };

    /// <summary>
    /// For these tables the INSERT uses OVERRIDING SYSTEM VALUE, which PostgreSQL requires to
    /// accept explicit identity ids. The same set drives the sequence resync.
    /// </summary>
    private static readonly HashSet<string> PgIdentityOverrideTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "users", "categories", "units", "tax_rates", "products", "product_serial_numbers",
        "cariler", "cari_ekstre_hareket", "reminders", "reminder_whatsapp_outbox",
        "activity_logs", "activity_log_details", "quotes", "quote_lines"
    };

    /// <summary>
    /// A single TRUNCATE over all tables with CASCADE, so foreign keys between them cannot block
    /// it. RESTART IDENTITY resets their sequences.
    /// </summary>
    private const string TruncateSql = """
        TRUNCATE TABLE
          quote_lines,
          quotes,
          activity_log_details,
          activity_logs,
          reminder_whatsapp_outbox,
          reminders,
          product_serial_numbers,
          products,
          cari_ekstre_hareket,
          cariler,
          categories,
          units,
          tax_rates,
          app_calendar_anchor,
          settings,
          users
        RESTART IDENTITY CASCADE;
        """;

    public static void ImportFromSqliteFile(string sqliteDbPath)
    {
        if (string.IsNullOrWhiteSpace(sqliteDbPath) || !File.Exists(sqliteDbPath))
            throw new FileNotFoundException("SQLite yedek dosyası bulunamadı.", sqliteDbPath);

        using DbConnection pg = DatabaseContext.CreateConnection();
        if (pg is not NpgsqlConnection)
            throw new InvalidOperationException("Aktif veritabanı PostgreSQL değil.");

        pg.Open();
        using DbTransaction tx = pg.BeginTransaction();
        try
        {
            using (DbCommand trunc = pg.CreateCommand())
            {
                trunc.Transaction = tx;
                trunc.CommandText = TruncateSql;
                trunc.ExecuteNonQuery();
            }

            // The backup is opened read-only, so the import cannot change it.
            using var sl = new Microsoft.Data.Sqlite.SqliteConnection(
                new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = sqliteDbPath,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
                }.ConnectionString);
            sl.Open();

            foreach (string table in TableImportOrder)
            {
                // A table missing from the backup is skipped and stays empty after the truncate.
                if (!SqliteTableExists(sl, table)) continue;
                CopyTable(sl, pg, tx, table);
            }

            tx.Commit();
        }
        catch
        {
            // A failed rollback is swallowed, so the error rethrown is the original one.
            try { tx.Rollback(); } catch { /* ignore */ }
            throw;
        }

        // Runs on the same connection after the commit, outside the transaction.
        ResyncIdentitySequences(pg);
    }

    private static bool SqliteTableExists(Microsoft.Data.Sqlite.SqliteConnection sl, string table)
    {
        using var c = sl.CreateCommand();
        c.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name = @n LIMIT 1";
        c.Parameters.AddWithValue("@n", table);
        return c.ExecuteScalar() != null;
    }

    private static List<string> GetSqliteColumnNames(Microsoft.Data.Sqlite.SqliteConnection sl, string table)
    {
        var list = new List<string>();
        using var cmd = sl.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + QuoteIdent(table) + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(r.GetString(1));
        return list;
    }

    private static void CopyTable(Microsoft.Data.Sqlite.SqliteConnection sl, DbConnection pg, DbTransaction tx, string table)
    {
        // Copies only columns present on both sides, in SQLite order and with PostgreSQL's
        // spelling. A table unknown to PostgreSQL, or one with no shared column, is skipped.
        HashSet<string> pgCols = DbCompatibility.GetColumnNames(pg, table);
        if (pgCols.Count == 0) return;
        List<string> sqlCols = GetSqliteColumnNames(sl, table);
        var cols = new List<string>();
        foreach (string c in sqlCols)
        {
            string? hit = pgCols.FirstOrDefault(p => string.Equals(p, c, StringComparison.OrdinalIgnoreCase));
            if (hit != null) cols.Add(hit);
        }
        if (cols.Count == 0) return;

        string qCols = string.Join(", ", cols.Select(QuoteIdent));
        string srcCols = string.Join(", ", cols.Select(QuoteIdent));

        using var sqCmd = sl.CreateCommand();
        // The SELECT and the placeholders use the same column list, so reader ordinal i fills
        // parameter @p{i}.
        sqCmd.CommandText = "SELECT " + srcCols + " FROM " + QuoteIdent(table);
        bool overrideSys = PgIdentityOverrideTables.Contains(table);
        string ph = string.Join(", ", cols.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)));
        string ins = overrideSys
            ? $"INSERT INTO public.{table} ({qCols}) OVERRIDING SYSTEM VALUE VALUES ({ph})"
            : $"INSERT INTO public.{table} ({qCols}) VALUES ({ph})";

        using var rdr = sqCmd.ExecuteReader();
        while (rdr.Read())
        {
            using var insCmd = pg.CreateCommand();
            insCmd.Transaction = tx;
            insCmd.CommandText = ins;
            for (int i = 0; i < cols.Count; i++)
            {
                // NULL cells are sent as DBNull.Value.
                object? v = rdr.IsDBNull(i) ? DBNull.Value : rdr.GetValue(i);
                insCmd.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), v);
            }
            insCmd.ExecuteNonQuery();
        }
    }

    private static string QuoteIdent(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static void ResyncIdentitySequences(DbConnection pg)
    {
        foreach (string table in PgIdentityOverrideTables)
        {
            // Each table is tried on its own; an error for one table is swallowed and the
            // remaining tables still run.
            try
            {
                using var c = pg.CreateCommand();
                // The third argument is true only when the table has rows. With a maximum id of 57
                // the next id is 58; an empty table gets setval(seq, 1, false), so its next id is
                // 1.
                c.CommandText =
                    $"SELECT setval(\n    pg_get_serial_sequence('public.{table}', 'id'),\n    GREATEST((SELECT COALESCE(MAX(id), 0) FROM public.{table}), 1),\n    (SELECT COALESCE(MAX(id), 0) FROM public.{table}) >= 1\n);";
                c.ExecuteNonQuery();
            }
            catch
            {
                /* identity dizisi yoksa atla */
            }
        }
    }
}
