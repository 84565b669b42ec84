/*
 * Merges a SQLite backup file into the open main database. It attaches the file under the alias
 * src, copies one table at a time, and detaches it again. Most tables are copied by position and
 * keep their backup ids. Units, tax rates, products and serial numbers are matched on natural keys
 * and get new ids from the main database. The product merge must run before the serial-number
 * step, because serial numbers find their live product through the backup product's barkod.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace ElroVio.Data;

/// <summary>SQLite yedek dosyasındaki tabloları ana SQLite veritabanına birleştirir. PostgreSQL için <see cref="SqliteToPostgreSqlBackupImporter"/> kullanılır.</summary>
public static class SqliteBackupMerger
{
    /// <summary>Ana bağlantıda <paramref name="attachedFilePath"/> src takma adı altında açılır; tablolar birleştirilir, ek veritabanı ayrılır.</summary>
    public static void MergeAttachedIntoMain(SqliteConnection main, string attachedFilePath)
    {
        // An empty, blank or nonexistent path throws before anything is attached, so the main
        // database is not touched.
        if (string.IsNullOrWhiteSpace(attachedFilePath) || !File.Exists(attachedFilePath))
            throw new FileNotFoundException("Ek SQLite dosyası bulunamadı.", attachedFilePath);

        using (var att = main.CreateCommand())
        {
            att.CommandText = "ATTACH DATABASE @p AS src";
            att.Parameters.AddWithValue("@p", attachedFilePath);
            att.ExecuteNonQuery();
        }

        try
        {
            // Foreign keys are off while rows are copied, so tables can be written in any order.
            // They are switched back on only after every copy succeeds.
            Exec(main, "PRAGMA foreign_keys=OFF");
            // SELECT * copies columns by position, so the backup table must have the same column
            // count and order as the main table. OR REPLACE lets a backup row overwrite a live row
            // that shares a primary or unique key.
            Exec(main, "INSERT OR REPLACE INTO settings SELECT * FROM src.settings");
            Exec(main, "INSERT OR REPLACE INTO users SELECT * FROM src.users");
            // Keeps the later of the two anchor dates for row 1. MAX skips NULL, so a date present
            // on only one side wins. If neither side has a row, the current date is stored.
            Exec(main, """
                INSERT OR REPLACE INTO app_calendar_anchor (id, last_local_date)
                SELECT 1, COALESCE((
                  SELECT MAX(d) FROM (
                    SELECT last_local_date AS d FROM app_calendar_anchor WHERE id = 1
                    UNION ALL
                    SELECT last_local_date AS d FROM src.app_calendar_anchor WHERE id = 1
                  )
                ), date('now'))
                """);
            // OR IGNORE keeps the live category when a key clashes, so only categories with new
            // keys are added.
            Exec(main, "INSERT OR IGNORE INTO categories SELECT * FROM src.categories");

            // Vergi/Birim: yedeğin id değerleri aktif DB ile farklı olabilir;
            // ham satır aktarımı INSERT OR REPLACE id ile eşleştiğinde canlı satırı silip yerine yedek satırı koyardı.
            Exec(main, """
                INSERT INTO units (name, symbol, created_at)
                SELECT s.name, s.symbol, s.created_at FROM src.units s
                WHERE NOT EXISTS (
                  SELECT 1 FROM units m
                  WHERE lower(trim(m.name)) = lower(trim(s.name))
                    AND coalesce(m.symbol,'') = coalesce(s.symbol,''))
                """);
            // Tax rates are matched only by their trimmed, lower-cased name; units above also
            // compare the symbol, with NULL read as empty. A backup rate named ' KDV ' is skipped
            // when the live table has 'kdv'.
            Exec(main, """
                INSERT INTO tax_rates (name, rate, created_at)
                SELECT s.name, s.rate, s.created_at FROM src.tax_rates s
                WHERE NOT EXISTS (SELECT 1 FROM tax_rates m WHERE lower(trim(m.name)) = lower(trim(s.name)))
                """);

            // Cari: Ad birbirini tutuyorsa TCKN,Ad / VKN,Ad UNIQUE hatası; yeni yedek canlı satırı güncelleyebilsin.
            Exec(main, "INSERT OR REPLACE INTO cariler SELECT * FROM src.cariler");

            // Stok Takip kuralı: id kopyalanmaz; ürünler barkod ile eşleştirilir.
            MergeProductsWithBarkodKey(main);

            // Each backup serial is mapped to a live product through the backup product's barkod.
            // It is inserted unless that product already has the same seri_no. Serials with no
            // live barkod match are dropped by the joins.
            Exec(main, """
                INSERT INTO product_serial_numbers (product_id, seri_no, created_at)
                SELECT m.id, s.seri_no, s.created_at
                FROM src.product_serial_numbers s
                JOIN src.products sp ON sp.id = s.product_id
                JOIN products m ON m.barkod = sp.barkod
                WHERE NOT EXISTS (
                  SELECT 1 FROM product_serial_numbers x
                  WHERE x.product_id = m.id AND x.seri_no = s.seri_no)
                """);

            Exec(main, "INSERT OR REPLACE INTO cari_ekstre_hareket SELECT * FROM src.cari_ekstre_hareket");
            Exec(main, "INSERT OR REPLACE INTO reminders SELECT * FROM src.reminders");
            Exec(main, "INSERT OR REPLACE INTO reminder_whatsapp_outbox SELECT * FROM src.reminder_whatsapp_outbox");
            Exec(main, "INSERT OR REPLACE INTO activity_logs SELECT * FROM src.activity_logs");
            Exec(main, "INSERT OR REPLACE INTO activity_log_details SELECT * FROM src.activity_log_details");
            Exec(main, "INSERT OR REPLACE INTO quotes SELECT * FROM src.quotes");
            Exec(main, "INSERT OR REPLACE INTO quote_lines SELECT * FROM src.quote_lines");

            Exec(main, "PRAGMA foreign_keys=ON");
        }
        finally
        {
            // Runs even when a copy fails, so the src alias is freed and a later merge can attach
            // again.
            using var cmd = main.CreateCommand();
            cmd.CommandText = "DETACH DATABASE src";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Example: main has the columns id, barkod and Marka, and the backup has ID, barkod and marka.
    /// The shared list keeps main's spelling and drops id. The UPDATE then sets "Marka" = s."Marka"
    /// on rows with a matching barkod, and the INSERT lists barkod and Marka.
    /// </summary>
    private static void MergeProductsWithBarkodKey(SqliteConnection main)
    {
        List<string> mainCols = GetColumnNames(main, "products");
        List<string> srcCols = GetColumnNamesAttached(main, "src", "products");
        List<string> storeCols = mainCols.Where(c => srcCols.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        if (storeCols.Count == 0) return;

        List<string> bareCols = storeCols.Select(c => mainCols.First(m => string.Equals(m, c, StringComparison.OrdinalIgnoreCase)))
            .Where(c => !c.Equals("id", StringComparison.OrdinalIgnoreCase)).ToList();
        if (bareCols.Count == 0) return;

        var sets = new List<string>();
        foreach (string col in bareCols)
        {
            // barkod is the match key, so it is never overwritten. If barkod is the only shared
            // non-id column, no UPDATE is issued.
            if (col.Equals("barkod", StringComparison.OrdinalIgnoreCase)) continue;
            sets.Add($"{QuoteIdent(col)} = s.{QuoteIdent(col)}");
        }

        if (sets.Count > 0)
        {
            string upd = "UPDATE products SET " + string.Join(", ", sets) +
                " FROM src.products s WHERE products.barkod = s.barkod";
            Exec(main, upd);
        }

        string collist = string.Join(", ", bareCols.Select(QuoteIdent));
        string selcollist = string.Join(", ", bareCols.Select(c => "s." + QuoteIdent(c)));
        // A NULL barkod matches nothing, so such a backup row is inserted as a new product.
        Exec(main,
            $"INSERT INTO products ({collist})\n" +
            $"SELECT {selcollist} FROM src.products s\n" +
            "WHERE NOT EXISTS (SELECT 1 FROM products m WHERE m.barkod = s.barkod)");
    }

    private static List<string> GetColumnNames(SqliteConnection db, string table)
    {
        var list = new List<string>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + QuoteIdent(table) + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(r.GetString(1));
        return list;
    }

    private static List<string> GetColumnNamesAttached(SqliteConnection db, string alias, string table)
    {
        var list = new List<string>();
        using var cmd = db.CreateCommand();
        string tableQuoted = table.Replace("'", "''", StringComparison.Ordinal);
        // The alias goes in unquoted, while the table name becomes a string literal with its
        // single quotes doubled.
        cmd.CommandText = $"PRAGMA {alias}.table_info('{tableQuoted}')";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(r.GetString(1));
        return list;
    }

    /// <summary>
    /// Doubles any inner double quote and wraps the name in quotes, so a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdent(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
