/*
 * Copies every row of a fixed list of tables from the PostgreSQL connection into a new SQLite
 * file, inside one SQLite transaction. The table order puts parent tables first. For each table,
 * the SQLite column list is read and the PostgreSQL table is checked for in the public schema, and
 * the table is skipped if either is missing. Each PostgreSQL row is then inserted using only the
 * columns whose names match case-insensitively. The transaction commits only when every table has
 * been copied.
 */
using Microsoft.Data.Sqlite;
using ElroVio.Data;
using Npgsql;

namespace ElroVio.Data;

/// <summary>
/// Sunucu PostgreSQL'deki güncel veriyi yeni bir SQLite dosyasına kopyalar.
/// </summary>
public static class PostgreSqlToSqliteSnapshotExporter
{
    /// <summary>Sırayla FK'leri bozarsa INSERT patlar; kısa sıra: ana tablolar önce.</summary>
    static readonly string[] TableCopyOrder =
    [
        "users", "settings", "app_calendar_anchor", "categories", "units", "tax_rates", "cariler", "products",
        "product_serial_numbers", "cari_ekstre_hareket", "reminders", "reminder_whatsapp_outbox",
        "activity_logs", "activity_log_details", "quotes", "quote_lines",
    ];

    /// <summary>Uzak PostgreSQL verisini hedef SQLite dosyasına kopyalar (dosya yeniden oluşturulur).</summary>
    public static void ExportCurrentPostgresToSqliteFile(string absoluteSqlitePath)
    {
        if (string.IsNullOrWhiteSpace(absoluteSqlitePath))
            throw new ArgumentException("Yol boş olamaz.", nameof(absoluteSqlitePath));
        using var pg = DatabaseContext.CreateConnection();
        // The exporter needs a PostgreSQL connection, so any other connection type is rejected
        // before anything is opened or written.
        if (pg is not NpgsqlConnection)
            throw new InvalidOperationException("PostgreSQL bağlantısı yok.");
        pg.Open();
        DatabaseContext.InitializeEmptySqliteMergeFile(absoluteSqlitePath);
        string csq = $"Data Source={absoluteSqlitePath}";
        using var sq = new SqliteConnection(csq);
        sq.Open();
        using var tx = sq.BeginTransaction();
        Exec(sq, tx, "PRAGMA foreign_keys=OFF");
        try
        {
            foreach (var t in TableCopyOrder)
                CopyTableFromPostgres(pg, sq, tx, t);
        }
        finally
        {
            Exec(sq, tx, "PRAGMA foreign_keys=ON");
        }
        // This is reached only if no table copy threw; otherwise disposing the uncommitted
        // transaction rolls the SQLite writes back.
        tx.Commit();
    }

    static void CopyTableFromPostgres(System.Data.Common.DbConnection pg, SqliteConnection sq, SqliteTransaction tx, string table)
    {
        var cols = GetSqliteColumnNames(sq, table);
        if (cols.Count == 0)
            return;
        using (var q = pg.CreateCommand())
        {
            q.CommandText = "SELECT 1 FROM information_schema.tables WHERE table_schema = 'public' AND table_name = @t";
            q.AddWithValue("@t", table);
            // ExecuteScalar returns null when no row matches, meaning the table is not in the
            // public schema.
            if (q.ExecuteScalar() == null)
                return;
        }

        using var sel = pg.CreateCommand();
        sel.CommandText = "SELECT * FROM public." + table;
        using var rd = sel.ExecuteReader();
        while (rd.Read())
        {
            var pgCols = new List<string>();
            var vals = new List<object?>();
            for (int i = 0; i < rd.FieldCount; i++)
            {
                string col = rd.GetName(i);
                // PostgreSQL columns with no SQLite counterpart are dropped, and SQLite columns
                // missing from PostgreSQL keep their defaults.
                if (!cols.Contains(col, StringComparer.OrdinalIgnoreCase))
                    continue;
                // Uses SQLite's spelling of the name, so PostgreSQL "Name" is written to SQLite
                // "name".
                string sqlName = cols.First(c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
                pgCols.Add(sqlName);
                vals.Add(rd.IsDBNull(i) ? DBNull.Value : rd.GetValue(i));
            }
            if (pgCols.Count == 0)
                continue;
            // Placeholders are positional, so three columns give "@p0, @p1, @p2", matched by index
            // to vals below.
            string ph = string.Join(", ", pgCols.Select((_, j) => "@p" + j.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            string cl = string.Join(", ", pgCols.Select(c => "\"" + c.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""));
            using var ins = sq.CreateCommand();
            ins.Transaction = tx;
            // If an incoming row has a key that already exists, it replaces the earlier row
            // instead of failing.
            ins.CommandText = $"INSERT OR REPLACE INTO {table} ({cl}) VALUES ({ph})";
            for (int i = 0; i < vals.Count; i++)
                ins.Parameters.AddWithValue("@p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), vals[i] ?? DBNull.Value);
            ins.ExecuteNonQuery();
        }
    }

    static List<string> GetSqliteColumnNames(SqliteConnection sl, string table)
    {
        var l = new List<string>();
        using var c = sl.CreateCommand();
        c.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"", StringComparison.Ordinal) + "\")";
        using var r = c.ExecuteReader();
        // Column 1 of the table_info result is the column name; a table absent from SQLite yields
        // an empty list.
        while (r.Read())
            l.Add(r.GetString(1));
        return l;
    }

    static void Exec(SqliteConnection c, SqliteTransaction tx, string sql)
    {
        using var x = c.CreateCommand();
        // Statements on this connection run under the open transaction, so each command must be
        // assigned to it.
        x.Transaction = tx;
        x.CommandText = sql;
        x.ExecuteNonQuery();
    }
}
