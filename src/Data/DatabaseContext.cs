/*
 * Chooses between a local SQLite file and a PostgreSQL server from a lazily loaded connection
 * config, hands out connections for either engine, and builds or upgrades the schema on each. The
 * file-level steps rename legacy folders and files, apply a pending restore, or copy an older
 * database into the data folder. They work on file paths under DataDirectory and the fixed primary
 * file name, and they open no connection. Initialize creates tables with IF NOT EXISTS and adds
 * missing columns, so it can run on every start. One-time data changes record a marker row in
 * settings. The reset helpers either empty the rows or remove the file or the public tables, so
 * that a later Initialize rebuilds the schema.
 */
using System.IO;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace ElroVio.Data;

/// <summary>
/// Static class, so the cached directory, path and config below are process-wide and shared by
/// every caller. Nothing here takes a lock around them.
/// </summary>
public static class DatabaseContext
{
    /// <summary>
    /// Cached data folder. It is null until the DataDirectory getter computes the default or
    /// SetDataDirectory stores a configured path.
    /// </summary>
    private static string? _dataDirectory;
    /// <summary>
    /// Cached full path of the SQLite file. It is cleared whenever the folder changes or the file
    /// is deleted, so DbPath rebuilds it from the current DataDirectory.
    /// </summary>
    private static string? _dbPath;
    /// <summary>
    /// Filled on the first use of ActiveConfig. ReloadConnectionConfig sets it back to null so the
    /// next access reads the config again.
    /// </summary>
    private static DatabaseConnectionConfig? _connectionConfig;
    /// <summary>
    /// Same text as the created_at default that is written inline in each PostgreSQL CREATE TABLE
    /// statement below.
    /// </summary>
    private const string PgTimestampDefault = "(to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))";

    /// <summary>Veritabanı motoru değiştirildiğinde (PostgreSQL seçimi) üst katmandan çağrılır.</summary>
    public static void ReloadConnectionConfig() => _connectionConfig = null;

    /// <summary>
    /// ??= runs Load only while the cache is null. After ReloadConnectionConfig, the next read of
    /// IsPostgreSQL or of the connection string loads a fresh config.
    /// </summary>
    private static DatabaseConnectionConfig ActiveConfig => _connectionConfig ??= DatabaseConnectionConfig.Load();

    /// <summary>
    /// Evaluated on every call rather than stored. A switch of engine through
    /// ReloadConnectionConfig therefore affects the next CreateConnection, Initialize or reset
    /// call.
    /// </summary>
    public static bool IsPostgreSQL => ActiveConfig.IsPostgreSql;

    /// <summary>
    /// Turns the PostgreSQL options into an Npgsql connection string and fills any blank or unset
    /// field with a default.
    /// </summary>
    private static string BuildPostgreSqlConnectionString()
    {
        // If the config has no PostgreSql section, an empty options object is used, so every field
        // below falls back to its default.
        var p = ActiveConfig.PostgreSql ?? new PostgreSqlConnectionOptions();
        // Blank or whitespace values count as unset, and given values are trimmed. For example, '
        // db1 ' becomes 'db1' and an empty host becomes localhost.
        var host = string.IsNullOrWhiteSpace(p.Host) ? "localhost" : p.Host.Trim();
        var db = string.IsNullOrWhiteSpace(p.Database) ? "postgres" : p.Database.Trim();
        var user = string.IsNullOrWhiteSpace(p.Username) ? "postgres" : p.Username.Trim();
        // A zero or negative port counts as unset. Port = 0 gives 5432, while Port = 6543 is kept.
        var port = p.Port > 0 ? p.Port : 5432;
        // The connect timeout is 15 seconds and each command may run for 120 seconds. A null
        // password is sent as an empty string rather than left out.
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = db,
            Username = user,
            Password = p.Password ?? "",
            Timeout = 15,
            CommandTimeout = 120
        };
        return csb.ConnectionString;
    }

    /// <summary>Config'deki yol veya varsayılan: %LocalAppData%\M-Storage\Data</summary>
    public static string DataDirectory
    {
        // Falls back to the per-user local application data folder and creates it on the first
        // read, so callers can write into the returned folder without checking it first.
        get
        {
            // Once a value is set here or by SetDataDirectory, it is returned without touching the
            // disk again.
            if (_dataDirectory != null)
                return _dataDirectory;
            var baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M-Storage", "Data");
            // CreateDirectory does nothing if the folder already exists, and it also creates any
            // missing parent folders.
            Directory.CreateDirectory(baseFolder);
            _dataDirectory = baseFolder;
            return baseFolder;
        }
    }

    /// <summary>Config'den yüklendiğinde kullanıcı dizini ayarlanır.</summary>
    public static void SetDataDirectory(string? path)
    {
        // Blank input is ignored and the current folder stays in place. A config with no path
        // therefore leaves the default folder in use.
        if (string.IsNullOrWhiteSpace(path))
            return;
        _dataDirectory = path.Trim();
        // Drops the cached file path so DbPath is rebuilt under the new folder on its next use.
        _dbPath = null;
        Directory.CreateDirectory(_dataDirectory);
    }

    /// <summary>
    /// Built lazily from DataDirectory. Because SetDataDirectory clears the cache, reading this
    /// after that call gives a path under the new folder.
    /// </summary>
    public static string DbPath => _dbPath ??= Path.Combine(DataDirectory, "M-Storage.db");

    /// <summary>
    /// Eski %LocalAppData%\MtSoft klasörünü %LocalAppData%\M-Storage olarak yeniden adlandırır.
    /// M-Storage klasörü zaten varsa dokunmaz.
    /// </summary>
    public static void MigrateLegacyLocalAppFolderIfNeeded()
    {
        // Any failure, such as the old folder being in use by another process, is swallowed.
        // Startup then continues with whatever folders exist.
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var oldFolder = Path.Combine(local, "MtSoft");
            var newFolder = Path.Combine(local, "M-Storage");
            // If both folders exist, the new one wins and the old one is left untouched.
            if (Directory.Exists(newFolder))
                return;
            if (!Directory.Exists(oldFolder))
                return;
            // Directory.Move renames the whole tree in one step, so its subfolders and files come
            // along unchanged.
            Directory.Move(oldFolder, newFolder);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>DataDirectory içinde eski MtSoft.db varsa ve M-Storage.db yoksa dosya adını değiştirir (-wal/-shm dosyalarıyla birlikte).</summary>
    public static void MigrateLegacyDbFileNameIfNeeded()
    {
        try
        {
            // Reads DataDirectory. Any SetDataDirectory call has to come first, or the rename
            // takes place in the default folder.
            var dir = DataDirectory;
            var newPath = Path.Combine(dir, "M-Storage.db");
            // An existing file with the new name is never overwritten. In that case the old file
            // stays where it is.
            if (File.Exists(newPath))
                return;
            var oldPath = Path.Combine(dir, "MtSoft.db");
            if (!File.Exists(oldPath))
                return;
            // The main file is moved first. If that throws, the sidecar files are not touched. If
            // a sidecar move throws, the rest are skipped and the error is swallowed.
            File.Move(oldPath, newPath);
            // SQLite finds its write-ahead log and shared-memory files by the database name plus
            // these suffixes. Without this rename, committed pages still held in the log would no
            // longer be beside the renamed file.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var oldSide = oldPath + suffix;
                var newSide = newPath + suffix;
                if (File.Exists(oldSide))
                    File.Move(oldSide, newSide);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Bekleyen geri yükleme dosyası varsa mevcut M-Storage.db (ve -wal/-shm) silinir,
    /// bekleyen dosya M-Storage.db olarak taşınır. İlk bulunan dosya işlenir.
    /// </summary>
    public static void ApplyPendingRestoreIfNeeded()
    {
        // Reads DataDirectory, so the data folder must already be final when this runs.
        var dir = DataDirectory;
        var primaryPath = Path.Combine(dir, "M-Storage.db");
        // The current pending-restore name is checked first, then the legacy one. The break at the
        // end means at most one pending file is applied per call, even when both exist.
        foreach (var stem in new[] { AppBranding.PendingRestoreStem, AppBranding.LegacyPendingRestoreStem })
        {
            var pendingPath = Path.Combine(dir, stem);
            // A missing candidate just moves the loop on to the next name.
            if (!File.Exists(pendingPath))
                continue;
            try
            {
                // The current database and its sidecars are deleted before the move, so no -wal or
                // -shm file from the old database is left beside the restored file.
                if (File.Exists(primaryPath))
                    File.Delete(primaryPath);
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var side = primaryPath + suffix;
                    if (File.Exists(side))
                        File.Delete(side);
                }
                // File.Move throws if the target already exists. That is why the primary file is
                // deleted above before this move.
                File.Move(pendingPath, primaryPath);
                // Bekleyen dosyanın -wal/-shm dosyaları varsa birincil dosyanın yanına taşınır
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var pendingSide = pendingPath + suffix;
                    if (File.Exists(pendingSide))
                        File.Move(pendingSide, primaryPath + suffix);
                }
            }
            catch
            {
                // ignore
            }
            // This is reached both after success and after a swallowed failure. A failed restore
            // therefore does not fall through to the second name.
            break;
        }
    }

    /// <summary>Eski kurulumlardan (veri klasörü veya EXE klasörü) veritabanını M-Storage.db olarak taşır/kopyalar.</summary>
    public static void MigrateFromExeFolderIfNeeded()
    {
        // Sources are tried in a fixed order and the first one found wins. The order is a legacy
        // file in the data folder, then two legacy file names next to the executable.
        var exeFolder = AppContext.BaseDirectory;
        var dataDir = DataDirectory;
        var primaryDb = Path.Combine(dataDir, "M-Storage.db");
        // Nothing happens once the primary file exists, so on every start after the first
        // successful move or copy this returns at once.
        if (File.Exists(primaryDb)) return;

        try
        {
            // This flag gates the later sources, so at most one of the three is used.
            var copied = false;
            var oldInLocal = Path.Combine(dataDir, "elrovio.db");
            if (File.Exists(oldInLocal))
            {
                // A elrovio.db inside the data folder is moved away. The EXE-folder sources below
                // are copied and stay in place.
                File.Move(oldInLocal, primaryDb);
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var src = oldInLocal + suffix;
                    if (File.Exists(src))
                        File.Move(src, primaryDb + suffix);
                }
                copied = true;
            }
            if (!copied)
            {
                var exeMtSoft = Path.Combine(exeFolder, "MtSoft.db");
                if (File.Exists(exeMtSoft))
                {
                    // CopyFile creates or truncates its target. The primary file cannot exist here
                    // because of the early return, but sidecar files with the primary's name would
                    // be replaced.
                    CopyFile(exeMtSoft, primaryDb);
                    foreach (var suffix in new[] { "-wal", "-shm" })
                    {
                        var sidecar = exeMtSoft + suffix;
                        if (File.Exists(sidecar))
                            CopyFile(sidecar, primaryDb + suffix);
                    }
                    copied = true;
                }
            }
            if (!copied)
            {
                var exeOldMsd = Path.Combine(exeFolder, "elrovio.db");
                if (File.Exists(exeOldMsd))
                {
                    CopyFile(exeOldMsd, primaryDb);
                    foreach (var suffix in new[] { "-wal", "-shm" })
                    {
                        var sidecar = exeOldMsd + suffix;
                        if (File.Exists(sidecar))
                            CopyFile(sidecar, primaryDb + suffix);
                    }
                    // Product images are brought over only with the EXE-folder elrovio.db, not
                    // with the other two sources. Files of the same name in the data folder are
                    // overwritten.
                    var exeImages = Path.Combine(exeFolder, "product_images");
                    // A missing images folder is skipped, and the database copy still stands.
                    if (Directory.Exists(exeImages))
                    {
                        var dataImages = Path.Combine(dataDir, "product_images");
                        Directory.CreateDirectory(dataImages);
                        // Directory.GetFiles without options lists only the top level. Files
                        // inside subfolders of the images folder are not copied.
                        foreach (var f in Directory.GetFiles(exeImages))
                            CopyFile(f, Path.Combine(dataImages, Path.GetFileName(f)));
                    }
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Malzeme/ürün görsel yolu: göreli ise veri klasörüne göre mutlak hale getirir. Null ise null.</summary>
    public static string? ResolveProductImagePath(string? path)
    {
        // Blank or whitespace input returns null rather than the data folder itself.
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Path.IsPathRooted(path)) return path;
        // Rooted paths were returned unchanged above. A relative value such as
        // product_images\p1.png is joined to the data folder, which matches the form written by
        // MigrateProductImagePathsToRelative.
        return Path.Combine(DataDirectory, path);
    }

    /// <summary>
    /// Streams the source into a newly created or truncated target, overwriting any existing file.
    /// Both streams are closed by the using declarations even when the copy throws.
    /// </summary>
    private static void CopyFile(string source, string dest)
    {
        using var src = File.OpenRead(source);
        using var dst = File.Create(dest);
        src.CopyTo(dst);
    }

    /// <summary>
    /// Returns an unopened connection, and the caller opens and disposes it. On SQLite the
    /// provider's default mode creates the file on the first Open if it is missing.
    /// </summary>
    public static DbConnection CreateConnection()
        => IsPostgreSQL
            ? new NpgsqlConnection(BuildPostgreSqlConnectionString())
            : new SqliteConnection($"Data Source={DbPath}");

    /// <summary>Config bağlantısına kısa süreli bağlantı denemesi (veritabanı yoksa false).</summary>
    public static bool TryCanConnect()
    {
        // Any exception maps to false, whether it comes from a missing database, bad credentials
        // or an unreachable host. The cause is not reported.
        try
        {
            using var conn = CreateConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            // A trivial query confirms that the server actually answers commands, not only that
            // Open returned.
            cmd.CommandText = "SELECT 1";
            cmd.ExecuteScalar();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens one connection, runs the engine-specific schema setup on it, and then calls the user
    /// seeding step. On both branches the seeding runs after the schema is in place.
    /// </summary>
    public static void Initialize()
    {
        using var conn = CreateConnection();
        conn.Open();
        if (IsPostgreSQL)
        {
            InitializePostgreSqlCore(conn);
            UserHelper.EnsureSeededFromLicense();
            return;
        }

        InitializeSqliteSchemaAndAuxiliary(conn);
        UserHelper.EnsureSeededFromLicense();
    }

    /// <summary>SQLite sürümünde boş şemayı kurar (migrasyon buraya dahil).</summary>
    internal static void InitializeSqliteSchemaAndAuxiliary(DbConnection conn)
    {
        // Order matters here. users, settings and the calendar anchor are created first, and
        // settings has to exist before the later steps read their one-time marker rows from it.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS users (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    username TEXT NOT NULL UNIQUE,
                    password_hash TEXT NOT NULL,
                    role TEXT NOT NULL DEFAULT 'user',
                    ad TEXT,
                    soyad TEXT,
                    telefon TEXT,
                    created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
                );
                """;
            cmd.ExecuteNonQuery();
        }
        // Adds ad, soyad and telefon to a users table that was created before those columns
        // existed. CREATE TABLE IF NOT EXISTS never alters a table that already exists.
        MigrateAddUserColumns(conn);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS settings (
                    key TEXT PRIMARY KEY,
                    value TEXT
                );
                """;
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            // CHECK (id = 1) limits the table to a single row.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS app_calendar_anchor (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    last_local_date TEXT NOT NULL
                );
                """;
            cmd.ExecuteNonQuery();
        }
        // Guarded by connection type because these are SQLite statements. journal_mode=WAL is
        // stored in the file and stays for later connections, while foreign_keys=ON applies to
        // this connection only.
        if (conn is SqliteConnection)
        {
            using var pragma = conn.CreateCommand();
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
            pragma.ExecuteNonQuery();
        }
        // Runs before MigrateStokTables creates the stock tables. On a fresh file each UPDATE
        // below fails on a missing table and is skipped, yet the marker is still stored, so the
        // conversion does not run later.
        MigrateDatetimeToLocal(conn);
        MigrateStokTables(conn);
    }

    /// <summary>Birleştirme için boş SQLite dosyası: hedef dosyayı siler ve şemayı yeniden oluşturur.</summary>
    public static void InitializeEmptySqliteMergeFile(string absoluteDbPath)
    {
        // Blank paths are rejected before any file is touched.
        if (string.IsNullOrWhiteSpace(absoluteDbPath))
            throw new ArgumentException("Yol boş olamaz.", nameof(absoluteDbPath));
        // GetDirectoryName returns an empty string for a bare file name. In that case no folder is
        // created and the relative path is used as given.
        var dir = Path.GetDirectoryName(absoluteDbPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        try
        {
            // The old file is deleted so the schema is built on an empty database. A file locked
            // by another process surfaces as an IOException that carries the path.
            if (File.Exists(absoluteDbPath))
                File.Delete(absoluteDbPath);
        }
        catch (IOException ioEx)
        {
            throw new IOException("Hedef SQLite dosyası silinemedi: " + absoluteDbPath, ioEx);
        }
        // Uses its own SqliteConnection, which is independent of the configured engine and of
        // DbPath.
        using var conn = new SqliteConnection($"Data Source={absoluteDbPath}");
        conn.Open();
        InitializeSqliteSchemaAndAuxiliary(conn);
    }

    /// <summary>
    /// SQLite migration: created_at eski kayıtlarda UTC kaydedilmişti; uygulama artık
    /// yerel saat gösteriyor. Bu geçiş bir kerelik tüm tarihleri yerel saate çevirir.
    /// </summary>
    private static void MigrateDatetimeToLocal(DbConnection conn)
    {
        // Guarded by the 'datetime_local_v1' settings row. No row, or any value other than '1',
        // means the conversion still has to run.
        try
        {
            // Yapıldı mı?
            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT value FROM settings WHERE key = 'datetime_local_v1'";
                var executed = q.ExecuteScalar() as string;
                if (executed == "1") return;
            }

            // Each table is updated on its own, so one missing table does not stop the rest.
            var tables = new[] { "activity_logs", "activity_log_details", "categories",
                "units", "tax_rates", "products", "product_serial_numbers", "cariler" };
            foreach (var t in tables)
            {
                try
                {
                    using var u = conn.CreateCommand();
                    // datetime(x, 'localtime') reads x as UTC and shifts it by the machine's
                    // current offset. At UTC+3, a stored 10:00:00 becomes 13:00:00. A second run
                    // would shift the values again, and the marker prevents that.
                    u.CommandText = $"UPDATE {t} SET created_at = datetime(created_at, 'localtime')";
                    u.ExecuteNonQuery();
                }
                catch { /* tablo yoksa atla */ }
            }

            // Stored even when some tables were skipped, so those tables are not converted on a
            // later start.
            DbCompatibility.UpsertSetting(conn, "datetime_local_v1", "1");
        }
        catch { /* hata olursa uygulama normal çalışsın */ }
    }

    /// <summary>
    /// Creates the stock tables with parents before children: products refers to categories, units
    /// and tax_rates, and serial numbers refer to products. The remaining feature steps follow,
    /// with cariler created before quotes, which refers to it.
    /// </summary>
    private static void MigrateStokTables(DbConnection conn)
    {
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS categories (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL UNIQUE,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS units (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                symbol TEXT,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS tax_rates (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                rate REAL NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);
        // barkod is UNIQUE, so inserting a second product with the same barcode fails.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS products (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                barkod TEXT NOT NULL UNIQUE,
                marka TEXT,
                model TEXT,
                aciklama TEXT,
                kategori_id INTEGER REFERENCES categories(id),
                birim_id INTEGER REFERENCES units(id),
                tedarikci_id INTEGER,
                miktar REAL NOT NULL DEFAULT 0,
                min_stok_seviyesi REAL NOT NULL DEFAULT 0,
                alis_fiyati REAL NOT NULL DEFAULT 0,
                satis_fiyati REAL NOT NULL DEFAULT 0,
                vergi_orani_id INTEGER REFERENCES tax_rates(id),
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);
        // ON DELETE CASCADE removes a product's serials only on connections where foreign keys are
        // on. UNIQUE(product_id, seri_no) still lets the same serial appear under different
        // products.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS product_serial_numbers (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                product_id INTEGER NOT NULL REFERENCES products(id) ON DELETE CASCADE,
                seri_no TEXT NOT NULL,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                UNIQUE(product_id, seri_no)
            );
            """);
        MigrateCariler(conn);
        MigrateProductImage(conn);
        MigrateTeklifTables(conn);
        MigrateLogTables(conn);
        MigrateHatirlaticiTables(conn);
    }

    /// <summary>
    /// quotes.created_at has no default, so every insert must supply the quote time.
    /// </summary>
    private static void MigrateTeklifTables(DbConnection conn)
    {
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS quotes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                cari_id INTEGER REFERENCES cariler(id),
                musteri_adi TEXT NOT NULL,
                created_at TEXT NOT NULL,
                durum TEXT NOT NULL DEFAULT 'Taslak',
                genel_indirim_tutar REAL NOT NULL DEFAULT 0,
                genel_indirim_yuzde REAL NOT NULL DEFAULT 0,
                kdv_dahil INTEGER NOT NULL DEFAULT 0
            );
            """);
        // Deleting a quote cascades to its lines. The product reference has no ON DELETE action,
        // so a product used by a line cannot be deleted while foreign keys are enforced.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS quote_lines (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                quote_id INTEGER NOT NULL REFERENCES quotes(id) ON DELETE CASCADE,
                product_id INTEGER NOT NULL REFERENCES products(id),
                miktar REAL NOT NULL DEFAULT 1,
                birim_fiyat REAL NOT NULL DEFAULT 0,
                indirim_yuzde REAL NOT NULL DEFAULT 0
            );
            """);
        // Runs even when the table was just created, because tamamlanma_odeme_turu and sale_log_id
        // are not in the CREATE text above.
        MigrateTeklifGenelIndirim(conn);
    }

    /// <summary>
    /// Reads the column list once and adds each missing column. The ALTER TABLE text is valid on
    /// both engines. NOT NULL columns carry a DEFAULT so they can be added to a table that already
    /// has rows, which are filled with 0.
    /// </summary>
    private static void MigrateTeklifGenelIndirim(DbConnection conn)
    {
        var names = DbCompatibility.GetColumnNames(conn, "quotes");
        if (!names.Contains("genel_indirim_tutar"))
            ExecuteNonQuery(conn, "ALTER TABLE quotes ADD COLUMN genel_indirim_tutar REAL NOT NULL DEFAULT 0");
        if (!names.Contains("genel_indirim_yuzde"))
            ExecuteNonQuery(conn, "ALTER TABLE quotes ADD COLUMN genel_indirim_yuzde REAL NOT NULL DEFAULT 0");
        if (!names.Contains("kdv_dahil"))
            ExecuteNonQuery(conn, "ALTER TABLE quotes ADD COLUMN kdv_dahil INTEGER NOT NULL DEFAULT 0");
        // On PostgreSQL the quotes table is created with this column already present, so there
        // only sale_log_id is added by this method.
        if (!names.Contains("tamamlanma_odeme_turu"))
            ExecuteNonQuery(conn, "ALTER TABLE quotes ADD COLUMN tamamlanma_odeme_turu INTEGER");
        if (!names.Contains("sale_log_id"))
            ExecuteNonQuery(conn, "ALTER TABLE quotes ADD COLUMN sale_log_id INTEGER");
    }

    private static void MigrateCariler(DbConnection conn)
    {
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS cariler (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                unvan TEXT NOT NULL,
                adres TEXT,
                telefon TEXT,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);
        MigrateCarilerColumns(conn);
    }

    /// <summary>
    /// Used by both engines. It adds any missing optional customer columns, backfills cari_kodu,
    /// and then creates the statement table.
    /// </summary>
    private static void MigrateCarilerColumns(DbConnection conn)
    {
        var names = DbCompatibility.GetColumnNames(conn, "cariler");
        if (!names.Contains("cari_kodu")) ExecuteNonQuery(conn, "ALTER TABLE cariler ADD COLUMN cari_kodu TEXT");
        // When the column is added, existing rows receive the default 'Müşteri'.
        if (!names.Contains("cari_tipi")) ExecuteNonQuery(conn, "ALTER TABLE cariler ADD COLUMN cari_tipi TEXT DEFAULT 'Müşteri'");
        if (!names.Contains("kisa_ad")) ExecuteNonQuery(conn, "ALTER TABLE cariler ADD COLUMN kisa_ad TEXT");
        if (!names.Contains("email")) ExecuteNonQuery(conn, "ALTER TABLE cariler ADD COLUMN email TEXT");
        if (!names.Contains("notlar")) ExecuteNonQuery(conn, "ALTER TABLE cariler ADD COLUMN notlar TEXT");
        if (!names.Contains("para_birimi")) ExecuteNonQuery(conn, "ALTER TABLE cariler ADD COLUMN para_birimi TEXT");
        using (var u = conn.CreateCommand())
        {
            // Backfills only rows with a null or empty code, zero-padded to four digits, so id 7
            // gives 'CARI0007'. Rows that already have a code keep it, so a rerun changes nothing
            // once every row has one.
            u.CommandText = DbCompatibility.IsPostgreSql(conn)
                ? "UPDATE cariler SET cari_kodu = 'CARI' || LPAD(id::text, 4, '0') WHERE cari_kodu IS NULL OR cari_kodu = ''"
                : "UPDATE cariler SET cari_kodu = 'CARI' || printf('%04d', id) WHERE cari_kodu IS NULL OR cari_kodu = ''";
            u.ExecuteNonQuery();
        }
        MigrateCariEkstreHareket(conn);
    }

    /// <summary>
    /// Chooses DDL by engine because identity and floating-point types differ. It is reached from
    /// MigrateCarilerColumns on both initialization paths.
    /// </summary>
    private static void MigrateCariEkstreHareket(DbConnection conn)
    {
        if (DbCompatibility.IsPostgreSql(conn))
        {
            ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS cari_ekstre_hareket (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    cari_id INTEGER NOT NULL,
                    ref_sale_log_id INTEGER,
                    hareket_tipi TEXT NOT NULL,
                    miktar DOUBLE PRECISION NOT NULL,
                    odeme_tipi TEXT,
                    aciklama TEXT,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
        }
        else
        {
            ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS cari_ekstre_hareket (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    cari_id INTEGER NOT NULL,
                    ref_sale_log_id INTEGER,
                    hareket_tipi TEXT NOT NULL,
                    miktar REAL NOT NULL,
                    odeme_tipi TEXT,
                    aciklama TEXT,
                    created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
                );
                """);
        }
        // Index names are the same on both engines, and IF NOT EXISTS lets these run again on
        // every start without error.
        ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS idx_cari_ekstre_cari ON cari_ekstre_hareket(cari_id)");
        ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS idx_cari_ekstre_sale ON cari_ekstre_hareket(ref_sale_log_id)");
    }

    /// <summary>Malzeme/ürün görseli: products.image_path — mevcut veritabanlarında kolon yoksa eklenir.</summary>
    private static void MigrateProductImage(DbConnection conn)
    {
        // Only a missing column triggers the ALTER. A failure there is swallowed, and the path
        // rewrite below still runs.
        var names = DbCompatibility.GetColumnNames(conn, "products");
        if (!names.Contains("image_path"))
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE products ADD COLUMN image_path TEXT";
                cmd.ExecuteNonQuery();
            }
            catch { /* Zaten varsa veya desteklenmiyorsa devam et */ }
        }
        // Called on every start. The rewrite decides from its own settings marker whether it has
        // already been done.
        MigrateProductImagePathsToRelative(conn);
    }

    /// <summary>Mevcut mutlak yolları "product_images\dosyaadı" formatına çevirir (bir kez).</summary>
    private static void MigrateProductImagePathsToRelative(DbConnection conn)
    {
        try
        {
            using (var q = conn.CreateCommand())
            {
                // Any 'image_path_relative_v1' row ends the method, whatever its value. The other
                // markers in this class are compared against '1' instead.
                q.CommandText = "SELECT value FROM settings WHERE key = 'image_path_relative_v1'";
                if (q.ExecuteScalar() != null)
                    return;
            }
            using var sel = conn.CreateCommand();
            sel.CommandText = "SELECT id, image_path FROM products WHERE image_path IS NOT NULL AND image_path != ''";
            using var reader = sel.ExecuteReader();
            var rows = new List<(long Id, string RelativePath)>();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                var path = reader.GetString(1);
                // Relative paths are left alone, so rows already in product_images\name form are
                // not rewritten.
                if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
                    continue;
                // Mutlak yolu göreli yap: product_images\dosyaadı
                var fileName = Path.GetFileName(path);
                if (string.IsNullOrEmpty(fileName))
                    continue;
                // Only rooted paths that contain 'product_images', compared case-insensitively,
                // are converted. C:\App\product_images\p1.png becomes product_images\p1.png with
                // the platform separator, while D:\pics\p1.png stays absolute.
                if (!path.Contains("product_images", StringComparison.OrdinalIgnoreCase))
                    continue;
                rows.Add((id, Path.Combine("product_images", fileName)));
            }
            // Npgsql does not allow a second command while a reader is open on the same
            // connection. The ids are therefore collected first and the reader is closed before
            // the updates run.
            reader.Close();
            foreach (var (id, relativePath) in rows)
            {
                using var up = conn.CreateCommand();
                up.CommandText = "UPDATE products SET image_path = @p WHERE id = @id";
                up.AddWithValue("@p", relativePath);
                up.AddWithValue("@id", id);
                up.ExecuteNonQuery();
            }
            // The marker is written only if at least one row was converted. With no matching
            // absolute paths, the scan runs again on the next start.
            if (rows.Count > 0)
                DbCompatibility.UpsertSetting(conn, "image_path_relative_v1", "1");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Runs one SQL string as a single command. Several callers pass strings with more than one
    /// statement, such as the index batches.
    /// </summary>
    private static void ExecuteNonQuery(DbConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void MigrateHatirlaticiTables(DbConnection conn)
    {
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS reminders (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                title TEXT NOT NULL,
                description TEXT,
                remind_at TEXT NOT NULL,
                completed_at TEXT,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);
        // Each column is checked separately to cover tables created before it existed.
        // completed_at is already in the CREATE text, so its call matters only for older tables.
        AddColumnIfMissing(conn, "reminders", "completed_at", "TEXT");
        AddColumnIfMissing(conn, "reminders", "whatsapp_phone_digits", "TEXT");
        AddColumnIfMissing(conn, "reminders", "whatsapp_display_name", "TEXT");
        AddColumnIfMissing(conn, "reminders", "whatsapp_notified_at", "TEXT");
        AddColumnIfMissing(conn, "reminders", "whatsapp_permanent_fail", "INTEGER");
        // The repeat intervals default to 0. Rows that exist when the column is added receive 0.
        AddColumnIfMissing(conn, "reminders", "repeat_days", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(conn, "reminders", "repeat_months", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(conn, "reminders", "repeat_years", "INTEGER NOT NULL DEFAULT 0");

        ExecuteNonQuery(conn, """
            CREATE INDEX IF NOT EXISTS idx_reminders_remind_at ON reminders(remind_at);
            CREATE INDEX IF NOT EXISTS idx_reminders_title ON reminders(title);
            """);

        // WhatsApp gönderim kuyruğu
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS reminder_whatsapp_outbox (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                reminder_id INTEGER,
                phone_digits TEXT NOT NULL,
                message_body TEXT NOT NULL,
                created_at TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_attempt_at TEXT,
                last_error TEXT
            );
            """);
    }

    /// <summary>
    /// The shared helper takes two definition strings, and both receive the same text here.
    /// </summary>
    private static void AddColumnIfMissing(DbConnection conn, string table, string column, string definition)
    {
        DbCompatibility.AddColumnIfMissing(conn, table, column, definition, definition);
    }

    /// <summary>
    /// Empties the tables but keeps the schema, unlike DeleteDatabaseFile.
    /// </summary>
    public static void ClearAllData()
    {
        using var conn = CreateConnection();
        conn.Open();
        if (IsPostgreSQL)
        {
            using var trunc = conn.CreateCommand();
            // RESTART IDENTITY resets each identity counter so new rows start from 1 again.
            // CASCADE also empties any other table that references one of these.
            trunc.CommandText = """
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
            // This is a single statement. If any listed table is missing, the whole TRUNCATE
            // fails, nothing is cleared, and the error is swallowed.
            try
            {
                trunc.ExecuteNonQuery();
            }
            catch
            {
                // Eski şemada eksik tablo olabilir; sessizce geç
            }
            return;
        }

        using var pragma = conn.CreateCommand();
        // Foreign keys are turned off so child and parent tables can be emptied in any order
        // without constraint errors. They are turned back on at the end.
        pragma.CommandText = "PRAGMA foreign_keys=OFF";
        pragma.ExecuteNonQuery();
        // Each table is deleted separately, so a missing table only skips itself. Unlike TRUNCATE,
        // DELETE leaves the AUTOINCREMENT counters in sqlite_sequence, so new ids continue after
        // the old ones.
        var tables = new[] { "reminder_whatsapp_outbox", "reminders", "product_serial_numbers", "products", "categories", "units", "tax_rates", "cari_ekstre_hareket", "cariler", "settings", "users" };
        foreach (var t in tables)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"DELETE FROM {t}";
                cmd.ExecuteNonQuery();
            }
            catch { /* tablo yoksa atla */ }
        }
        using var pragma2 = conn.CreateCommand();
        pragma2.CommandText = "PRAGMA foreign_keys=ON";
        pragma2.ExecuteNonQuery();
    }

    /// <summary>Yerel: veritabanı dosyasını (-wal/-shm ile) siler; PG: public şemasındaki tüm tabloları kaldırır — sonraki Initialize şemayı yeniden kurar.</summary>
    public static void DeleteDatabaseFile()
    {
        // Every error on the PostgreSQL branch is swallowed, so callers cannot tell whether the
        // tables were dropped.
        if (IsPostgreSQL)
        {
            try
            {
                using var conn = CreateConnection();
                conn.Open();
                DropAllPublicTablesForReset(conn);
            }
            catch { /* sessiz */ }
            return;
        }
        var target = DbPath;
        // The cached path is cleared so the next DbPath read rebuilds it from DataDirectory.
        _dbPath = null;
        // Each file is deleted in its own try, so a locked main file does not stop the sidecars
        // from being tried.
        try { if (File.Exists(target)) File.Delete(target); } catch { /* ignore */ }
        try { if (File.Exists(target + "-wal")) File.Delete(target + "-wal"); } catch { /* ignore */ }
        try { if (File.Exists(target + "-shm")) File.Delete(target + "-shm"); } catch { /* ignore */ }
    }

    /// <summary>public şemasındaki tüm tabloları kaldırır.</summary>
    private static void DropAllPublicTablesForReset(DbConnection conn)
    {
        // Runs a server-side anonymous block that loops over the public schema's tables and drops
        // each one. quote_ident keeps mixed-case or reserved names valid, and CASCADE removes
        // dependent constraints, so the drop order does not matter.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            DO $$
            DECLARE r RECORD;
            BEGIN
              FOR r IN (SELECT tablename FROM pg_tables WHERE schemaname = 'public') LOOP
                EXECUTE 'DROP TABLE IF EXISTS ' || quote_ident(r.tablename) || ' CASCADE';
              END LOOP;
            END $$;
            """;
        cmd.ExecuteNonQuery();
    }

    private static void MigrateLogTables(DbConnection conn)
    {
        // On the first run after the 'log_tables_v2' change, both log tables are dropped and
        // recreated, which discards any earlier log rows. Errors here, such as a failing settings
        // query, are swallowed, and the CREATE statements below still run.
        try
        {
            // Migration v2: Eski kolon yapısını kaldırmak için tabloları yeniden oluştur
            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT value FROM settings WHERE key = 'log_tables_v2'";
                var v2done = q.ExecuteScalar() as string;
                if (v2done != "1")
                {
                    // The details table is dropped first because it references activity_logs.
                    ExecuteNonQuery(conn, "DROP TABLE IF EXISTS activity_log_details");
                    ExecuteNonQuery(conn, "DROP TABLE IF EXISTS activity_logs");
                    DbCompatibility.UpsertSetting(conn, "log_tables_v2", "1");
                }
            }
        }
        catch { /* İlk çalıştırma, tablo yok */ }

        // After the drop this creates the table fresh with the current column set. On later starts
        // IF NOT EXISTS keeps the existing table.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS activity_logs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                user_id INTEGER NOT NULL,
                username TEXT NOT NULL,
                action_type TEXT NOT NULL,
                entity_type TEXT NOT NULL,
                entity_id INTEGER,
                entity_name TEXT,
                description TEXT NOT NULL,
                old_values TEXT,
                new_values TEXT,
                changes_summary TEXT,
                ip_address TEXT,
                user_agent TEXT,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);

        // log_id cascades, so deleting a log entry removes its details when foreign keys are on.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS activity_log_details (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                log_id INTEGER NOT NULL REFERENCES activity_logs(id) ON DELETE CASCADE,
                detail_key TEXT NOT NULL,
                detail_value TEXT NOT NULL,
                created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
            """);

        // One batch of indexes for both log tables. IF NOT EXISTS makes each statement a no-op
        // when the index is already there.
        ExecuteNonQuery(conn, """
            CREATE INDEX IF NOT EXISTS idx_activity_logs_user_id ON activity_logs(user_id);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_action_type ON activity_logs(action_type);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_entity_type ON activity_logs(entity_type);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_entity_id ON activity_logs(entity_id);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_created_at ON activity_logs(created_at);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_username ON activity_logs(username);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_entity_name ON activity_logs(entity_name);
            CREATE INDEX IF NOT EXISTS idx_activity_log_details_log_id ON activity_log_details(log_id);
            """);

    }

    /// <summary>
    /// Used by both engines. It compares against the current column list and adds each missing name
    /// as a TEXT column.
    /// </summary>
    private static void MigrateAddUserColumns(DbConnection conn)
    {
        var addColumns = new[] { "ad", "soyad", "telefon" };
        var names = DbCompatibility.GetColumnNames(conn, "users");
        foreach (var col in addColumns)
        {
            if (names.Contains(col))
                continue;
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"ALTER TABLE users ADD COLUMN {col} TEXT";
                cmd.ExecuteNonQuery();
            }
            catch { /* çift ekleme vs. sessiz */ }
        }
    }

    /// <summary>PostgreSQL sunucusu: SQLite ile aynı isimle tablo/index oluşturur, SQLite PRAGMA/datetime göndermez.</summary>
    internal static void InitializePostgreSqlCore(DbConnection conn)
    {
        // The base schema runs first so the column steps find their tables. MigrateCarilerColumns
        // also creates the customer statement table through its PostgreSQL branch.
        ApplyPostgreSqlBaseSchema(conn);
        MigrateAddUserColumns(conn);
        MigrateCarilerColumns(conn);
        MigrateProductImage(conn);
        // Runs after the base schema because quotes refers to cariler and quote_lines refers to
        // products. PostgreSQL rejects a REFERENCES clause that names a table which does not exist
        // yet.
        ApplyPostgreSqlQuotesSchema(conn);
        MigrateTeklifGenelIndirim(conn);
        MigrateLogTablesPostgreSql(conn);
        MigrateHatirlaticiTablesPostgreSql(conn);
        MigrateProductImagePathsToRelative(conn);
    }

    /// <summary>
    /// Mirrors the SQLite tables with PostgreSQL types: identity columns instead of AUTOINCREMENT
    /// and DOUBLE PRECISION instead of REAL. created_at is kept as text in the 'YYYY-MM-DD
    /// HH24:MI:SS' form so both engines store the same string shape.
    /// </summary>
    private static void ApplyPostgreSqlBaseSchema(DbConnection conn)
    {
        // GENERATED BY DEFAULT accepts explicit ids on insert. PostgreSQL does not advance the
        // identity sequence for such inserts.
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS users (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    username TEXT NOT NULL UNIQUE,
                    password_hash TEXT NOT NULL,
                    role TEXT NOT NULL DEFAULT 'user',
                    ad TEXT,
                    soyad TEXT,
                    telefon TEXT,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS settings (
                    key TEXT PRIMARY KEY,
                    value TEXT
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS app_calendar_anchor (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    last_local_date TEXT NOT NULL
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS categories (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    name TEXT NOT NULL UNIQUE,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS units (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    name TEXT NOT NULL,
                    symbol TEXT,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS tax_rates (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    name TEXT NOT NULL,
                    rate DOUBLE PRECISION NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS products (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    barkod TEXT NOT NULL UNIQUE,
                    marka TEXT,
                    model TEXT,
                    aciklama TEXT,
                    kategori_id INTEGER REFERENCES categories(id),
                    birim_id INTEGER REFERENCES units(id),
                    tedarikci_id INTEGER,
                    miktar DOUBLE PRECISION NOT NULL DEFAULT 0,
                    min_stok_seviyesi DOUBLE PRECISION NOT NULL DEFAULT 0,
                    alis_fiyati DOUBLE PRECISION NOT NULL DEFAULT 0,
                    satis_fiyati DOUBLE PRECISION NOT NULL DEFAULT 0,
                    vergi_orani_id INTEGER REFERENCES tax_rates(id),
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS product_serial_numbers (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    product_id INTEGER NOT NULL REFERENCES products(id) ON DELETE CASCADE,
                    seri_no TEXT NOT NULL,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS')),
                    UNIQUE(product_id, seri_no)
                );
                """);
        // cariler is created with the newer columns already present, so on PostgreSQL
        // MigrateCarilerColumns mainly backfills codes and creates the statement table.
        ExecuteNonQuery(conn, """
                CREATE TABLE IF NOT EXISTS cariler (
                    id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                    unvan TEXT NOT NULL,
                    adres TEXT,
                    telefon TEXT,
                    cari_kodu TEXT,
                    cari_tipi TEXT DEFAULT 'Müşteri',
                    kisa_ad TEXT,
                    email TEXT,
                    notlar TEXT,
                    para_birimi TEXT,
                    created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
                );
                """);
    }

    private static void ApplyPostgreSqlQuotesSchema(DbConnection conn)
    {
        // created_at has no default here either, so the quote time must come from the insert.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS quotes (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                cari_id INTEGER REFERENCES cariler(id),
                musteri_adi TEXT NOT NULL,
                created_at TEXT NOT NULL,
                durum TEXT NOT NULL DEFAULT 'Taslak',
                genel_indirim_tutar DOUBLE PRECISION NOT NULL DEFAULT 0,
                genel_indirim_yuzde DOUBLE PRECISION NOT NULL DEFAULT 0,
                kdv_dahil INTEGER NOT NULL DEFAULT 0,
                tamamlanma_odeme_turu INTEGER
            );
            """);
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS quote_lines (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                quote_id INTEGER NOT NULL REFERENCES quotes(id) ON DELETE CASCADE,
                product_id INTEGER NOT NULL REFERENCES products(id),
                miktar DOUBLE PRECISION NOT NULL DEFAULT 1,
                birim_fiyat DOUBLE PRECISION NOT NULL DEFAULT 0,
                indirim_yuzde DOUBLE PRECISION NOT NULL DEFAULT 0
            );
            """);
    }

    /// <summary>
    /// The one-time drop uses CASCADE, so objects that depend on the log tables are removed with
    /// them. Errors are swallowed, and the CREATE statements below still run.
    /// </summary>
    private static void MigrateLogTablesPostgreSql(DbConnection conn)
    {
        try
        {
            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT value FROM settings WHERE key = 'log_tables_v2'";
                if (q.ExecuteScalar() as string != "1")
                {
                    ExecuteNonQuery(conn, "DROP TABLE IF EXISTS activity_log_details CASCADE");
                    ExecuteNonQuery(conn, "DROP TABLE IF EXISTS activity_logs CASCADE");
                    DbCompatibility.UpsertSetting(conn, "log_tables_v2", "1");
                }
            }
        }
        catch { }

        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS activity_logs (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                user_id INTEGER NOT NULL,
                username TEXT NOT NULL,
                action_type TEXT NOT NULL,
                entity_type TEXT NOT NULL,
                entity_id INTEGER,
                entity_name TEXT,
                description TEXT NOT NULL,
                old_values TEXT,
                new_values TEXT,
                changes_summary TEXT,
                ip_address TEXT,
                user_agent TEXT,
                created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
            );
            """);

        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS activity_log_details (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                log_id INTEGER NOT NULL REFERENCES activity_logs(id) ON DELETE CASCADE,
                detail_key TEXT NOT NULL,
                detail_value TEXT NOT NULL,
                created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS'))
            );
            """);

        ExecuteNonQuery(conn, """
            CREATE INDEX IF NOT EXISTS idx_activity_logs_user_id ON activity_logs(user_id);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_action_type ON activity_logs(action_type);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_entity_type ON activity_logs(entity_type);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_entity_id ON activity_logs(entity_id);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_created_at ON activity_logs(created_at);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_username ON activity_logs(username);
            CREATE INDEX IF NOT EXISTS idx_activity_logs_entity_name ON activity_logs(entity_name);
            CREATE INDEX IF NOT EXISTS idx_activity_log_details_log_id ON activity_log_details(log_id);
            """);
    }

    private static void MigrateHatirlaticiTablesPostgreSql(DbConnection conn)
    {
        // The CREATE text already lists most reminder columns. whatsapp_display_name and the three
        // repeat columns come only from the AddColumnIfMissing calls below, which also cover
        // tables created before any of these existed.
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS reminders (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                title TEXT NOT NULL,
                description TEXT,
                remind_at TEXT NOT NULL,
                completed_at TEXT,
                created_at TEXT NOT NULL DEFAULT (to_char(CURRENT_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS')),
                whatsapp_phone_digits TEXT,
                whatsapp_notified_at TEXT,
                whatsapp_permanent_fail INTEGER
            );
            """);
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "completed_at", "TEXT", "TEXT");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "whatsapp_phone_digits", "TEXT", "TEXT");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "whatsapp_display_name", "TEXT", "TEXT");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "whatsapp_notified_at", "TEXT", "TEXT");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "whatsapp_permanent_fail", "INTEGER", "INTEGER");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "repeat_days", "INTEGER NOT NULL DEFAULT 0", "INTEGER NOT NULL DEFAULT 0");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "repeat_months", "INTEGER NOT NULL DEFAULT 0", "INTEGER NOT NULL DEFAULT 0");
        DbCompatibility.AddColumnIfMissing(conn, "reminders", "repeat_years", "INTEGER NOT NULL DEFAULT 0", "INTEGER NOT NULL DEFAULT 0");
        ExecuteNonQuery(conn, """
            CREATE INDEX IF NOT EXISTS idx_reminders_remind_at ON reminders(remind_at);
            CREATE INDEX IF NOT EXISTS idx_reminders_title ON reminders(title);
            """);
        ExecuteNonQuery(conn, """
            CREATE TABLE IF NOT EXISTS reminder_whatsapp_outbox (
                id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
                reminder_id INTEGER,
                phone_digits TEXT NOT NULL,
                message_body TEXT NOT NULL,
                created_at TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_attempt_at TEXT,
                last_error TEXT
            );
            """);
    }

    /// <summary>Hedef DB yoksa postgres üzerinden oluşturur.</summary>
    public static void EnsurePostgreSqlDatabaseExists()
    {
        // Uses the configured connection settings as the target database.
        var csb = new NpgsqlConnectionStringBuilder(BuildPostgreSqlConnectionString());
        EnsurePostgreSqlDatabaseExists(csb);
    }

    public static void EnsurePostgreSqlDatabaseExists(NpgsqlConnectionStringBuilder targetCsb)
    {
        // A null name counts as 'postgres'. That maintenance database is never created here,
        // because the admin connection below has to connect to it.
        var targetName = (targetCsb.Database ?? "postgres").Trim();
        if (string.Equals(targetName, "postgres", StringComparison.OrdinalIgnoreCase))
            return;

        // A trial connection to the target, where success means the database exists. SQLSTATE
        // 3D000 (invalid_catalog_name) means it does not exist and falls through. Any other error,
        // such as bad credentials, propagates to the caller.
        try
        {
            using var test = new NpgsqlConnection(targetCsb.ConnectionString);
            test.Open();
            return;
        }
        catch (PostgresException ex) when (ex.SqlState == "3D000")
        {
        }

        // Keeps the same host and credentials but connects to 'postgres', because a connection
        // must name a database that already exists.
        var send = new NpgsqlConnectionStringBuilder(targetCsb.ConnectionString)
        {
            Database = "postgres"
        };
        using var admin = new NpgsqlConnection(send.ConnectionString);
        admin.Open();
        using var cmd = admin.CreateCommand();
        // CREATE DATABASE cannot take a parameter, so the name is quoted as an identifier. Quoting
        // also keeps its case, so MyShop is not folded to myshop.
        cmd.CommandText = $"CREATE DATABASE {QuotePgIdent(targetName)}";
        try
        {
            // SQLSTATE 42P04 (duplicate_database) is treated as success, for instance when the
            // database was created after the trial connection failed.
            cmd.ExecuteNonQuery();
        }
        catch (PostgresException ex) when (ex.SqlState == "42P04")
        {
            // duplicate_database: zaten var
        }
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, so ab"c becomes "ab""c". A
    /// blank name yields the quoted postgres identifier.
    /// </summary>
    private static string QuotePgIdent(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "\"postgres\"";
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
