/*
 * Extracts each backup ZIP, in the given order, into its own folder under one temporary work
 * directory. From each it takes the SQLite database and any files in product_images, and it can
 * append a SQLite file exported from the current PostgreSQL database. A single database is used as
 * is. Otherwise the first is copied to merged.db and every later one is passed, in list order, to
 * SqliteBackupMerger.MergeAttachedIntoMain over one open connection. The result is compacted with
 * VACUUM INTO and zipped with the collected images, and the work directory is deleted afterwards
 * even on failure.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using ElroVio.Data;

namespace ElroVio.Views;

/// <summary>SQLite/PostgreSQL yedek ZIP'lerini sırayla birleştirip tek ZIP üretir (UI thread dışında çağrılmalı).</summary>
internal static class BackupMergeRunner
{
    public static void Run(IReadOnlyList<string> zipPathsOrdered, bool includePostgresSnapshot, string outputZipPath)
    {
        if (string.IsNullOrWhiteSpace(outputZipPath))
            throw new ArgumentException("Çıktı yolu boş.", nameof(outputZipPath));

        // The folder name is made unique with a GUID in "N" format (32 hex digits, no hyphens), so
        // separate runs never share files.
        var work = Path.Combine(Path.GetTempPath(), "M-Storage_merge_" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(work);
        try
        {
            // Keys are file names compared case-insensitively, and later ZIPs overwrite earlier
            // entries. If ZIP 0 and ZIP 1 both hold "a.jpg", ZIP 1's copy is the one zipped.
            var images = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var orderedSqlite = new List<string>();

            for (var i = 0; i < zipPathsOrdered.Count; i++)
            {
                // Each archive gets its own folder (z0, z1, ...), so identically named database
                // files from different ZIPs don't overwrite each other.
                var extractDir = Path.Combine(work, "z" + i.ToString(CultureInfo.InvariantCulture));
                Directory.CreateDirectory(extractDir);
                ZipFile.ExtractToDirectory(zipPathsOrdered[i], extractDir, true);

                if (!AppBranding.TryFindExtractedDatabaseFile(extractDir, out var dbPath))
                {
                    throw new InvalidOperationException(
                        "ZIP içinde veritabanı bulunamadı (M-Storage.db / AlreTro.db / elrovio.db): " +
                        Path.GetFileName(zipPathsOrdered[i]));
                }

                orderedSqlite.Add(dbPath);
                CollectProductImages(extractDir, images);
            }

            if (includePostgresSnapshot)
            {
                var snap = Path.Combine(work, "pg_snapshot.db");
                PostgreSqlToSqliteSnapshotExporter.ExportCurrentPostgresToSqliteFile(snap);
                orderedSqlite.Add(snap);
            }

            // This is reached when the ZIP list is empty and no snapshot was requested.
            if (orderedSqlite.Count == 0)
                throw new InvalidOperationException("Birleştirilecek veritabanı yolu oluşmadı.");

            string mergedSqlite;
            // A single database needs no merge and is vacuumed straight from where it was
            // extracted or exported.
            if (orderedSqlite.Count == 1)
            {
                mergedSqlite = orderedSqlite[0];
            }
            else
            {
                var target = Path.Combine(work, "merged.db");
                File.Copy(orderedSqlite[0], target, true);
                using var conn = new SqliteConnection("Data Source=" + target);
                conn.Open();
                for (var j = 1; j < orderedSqlite.Count; j++)
                    SqliteBackupMerger.MergeAttachedIntoMain(conn, orderedSqlite[j]);
                mergedSqlite = target;
            }

            VacuumIntoZip(mergedSqlite, outputZipPath, images);
        }
        finally
        {
            // Cleanup errors are swallowed so they neither hide an exception from the try block
            // nor fail a merge that already succeeded.
            try
            {
                if (Directory.Exists(work))
                    Directory.Delete(work, true);
            }
            catch
            {
                // yoksay
            }
        }
    }

    /// <summary>Tüm ZIP'lerdeki ürün görselleri; aynı dosya adı son ZIP'in dosyasını kullanır.</summary>
    private static void CollectProductImages(string extractRoot, IDictionary<string, string> fileNameToPath)
    {
        var dir = Path.Combine(extractRoot, "product_images");
        if (!Directory.Exists(dir))
            return;
        foreach (var f in Directory.GetFiles(dir))
            fileNameToPath[Path.GetFileName(f)] = f;
    }

    private static void VacuumIntoZip(string sourceSqlitePath, string outputZipPath,
        IReadOnlyDictionary<string, string> productImages)
    {
        // The compacted copy goes to its own temp file outside the work directory, and that file
        // is deleted in this method's finally block.
        var slim = Path.Combine(Path.GetTempPath(), "M-Storage_vac_" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".db");
        try
        {
            using (var conn = new SqliteConnection("Data Source=" + sourceSqlitePath))
            {
                conn.Open();
                // Single quotes are doubled so the path stays a valid SQL string literal inside
                // VACUUM INTO.
                var esc = slim.Replace("'", "''", StringComparison.Ordinal);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "VACUUM INTO '" + esc + "'";
                cmd.ExecuteNonQuery();
            }

            // ZipArchiveMode.Create opens the file as a new file and fails if it already exists,
            // so any earlier output at this path is removed first.
            if (File.Exists(outputZipPath))
                File.Delete(outputZipPath);

            using var zip = ZipFile.Open(outputZipPath, ZipArchiveMode.Create);
            // The database entry is always named M-Storage.db at the archive root, whatever its
            // source file was called.
            zip.CreateEntryFromFile(slim, "M-Storage.db", CompressionLevel.Optimal);
            foreach (var kv in productImages)
                zip.CreateEntryFromFile(kv.Value, "product_images/" + kv.Key, CompressionLevel.Optimal);
        }
        finally
        {
            try
            {
                if (File.Exists(slim))
                    File.Delete(slim);
            }
            catch
            {
                // yoksay
            }
        }
    }
}
