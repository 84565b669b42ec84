/*
 * Registers the settings, health, backup and restore HTTP routes on the WebApplication, and each
 * handler first calls TryGetWebUser and answers 401 when it fails. GET /api/settings merges stored
 * key-value settings, trial or license state and database connection details into one flat JSON
 * object, while POST /api/settings writes back only the keys present in the body. GET /api/backup
 * copies the database with VACUUM INTO into a temp folder and zips it in memory together with the
 * product_images files. POST /api/restore unpacks such a ZIP into a temp folder and then either
 * imports it into PostgreSQL or stages it in the data directory. Both backup and restore delete
 * their temp folder in a finally block, even when they return early.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using ElroVio.License;
using ElroVio.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ElroVio.Services
{
    /// <summary>
    /// Ağ/depo paylaşım servisi: HTTP sunucusu (Kestrel), URL prefix, sunucu yaşam döngüsü.
    /// </summary>
    public partial class ShareService
    {
        /// <summary>
        /// Each lambda reads the request straight from HttpContext and takes no bound parameters,
        /// so body parsing, form reading and error mapping all happen inside the handlers.
        /// </summary>
        private static void MapApiSettingsAndBackupRoutes(WebApplication app)
        {
            // GET /api/settings - Sistem ayarları (JSON). Yalnızca giriş yapmış web kullanıcısı.
            app.MapGet("/api/settings", (HttpContext ctx) =>
            {
                // The user value is discarded, so any signed-in web user can read every setting
                // returned below, including the stored API key and database connection fields.
                if (!TryGetWebUser(ctx, out _))
                    return Results.Json(new { }, statusCode: 401);
                // One of the branches below always overwrites all three of these defaults, so the
                // response reflects either trial or license state.
                string licenseStatus = "—";
                string licenseType = "—";
                string licenseEndDate = "—";

                // Trial mode is checked first, so in trial the license is never validated. The
                // trial state is looked up by this machine's DeviceId.
                if (AppState.IsTrialMode)
                {
                    int trialDaysRemaining = TrialStateStore.GetTrialStatus(DeviceId.Get()).RemainingDays;
                    licenseStatus = "Deneme";
                    licenseType = "—";
                    // For example, RemainingDays 5 gives "5 gün kaldı", while 0 or a negative
                    // count gives "Süre doldu".
                    licenseEndDate = trialDaysRemaining > 0
                        ? $"{trialDaysRemaining} gün kaldı"
                        : "Süre doldu";
                }
                else
                {
                    // Both a true return and a non-null result are required. A true return with a
                    // null result still falls to "Geçersiz". The second out value is ignored.
                    if (LicenseValidator.TryValidate(out var licenseValidation, out _) && licenseValidation != null)
                    {
                        licenseStatus = "Geçerli";
                        // A null BitisTarihi means an open-ended license, shown as "Süresiz" in
                        // both type and end date. Otherwise the date is formatted as dd.MM.yyyy.
                        licenseType = licenseValidation.BitisTarihi != null ? "Süreli" : "Süresiz";
                        licenseEndDate = licenseValidation.BitisTarihi?.ToString("dd.MM.yyyy") ?? "Süresiz";
                    }
                    else
                    {
                        licenseStatus = "Geçersiz";
                        licenseType = "Lisans bulunamadı veya uyumsuz";
                        licenseEndDate = "—";
                    }
                }

                // A missing PostgreSql section is replaced with default options, so the pg fields
                // below can be read without null checks.
                var dbCfg = DatabaseConnectionConfig.Load();
                var pg = dbCfg.PostgreSql ?? new PostgreSqlConnectionOptions();

                // Every value is sent as a string. A null from Get falls back to a default: most
                // keys fall back to "", para_birimi to "TRY", and some sablon sizes to numeric
                // strings such as "4" or "0.8". The column settings come from SablonTemplateHelper
                // rather than the raw key, while the company table columns are read raw with a
                // "[]" fallback. A pg port of 0 or less is sent as "", and any other port is
                // formatted with the invariant culture. The provider falls back to "sqlite".
                var settings = new
                {
                    firma_adi = SettingsHelper.Get("firma_adi") ?? "",
                    yetkili_kisi = SettingsHelper.Get("yetkili_kisi") ?? "",
                    telefon = SettingsHelper.Get("telefon") ?? "",
                    firma_adres = SettingsHelper.Get("firma_adres") ?? "",
                    firma_vergi_dairesi = SettingsHelper.Get("firma_vergi_dairesi") ?? "",
                    firma_vergi_no = SettingsHelper.Get("firma_vergi_no") ?? "",
                    firma_eposta = SettingsHelper.Get("firma_eposta") ?? "",
                    firma_web = SettingsHelper.Get("firma_web") ?? "",
                    firma_fax = SettingsHelper.Get("firma_fax") ?? "",
                    firma_il = SettingsHelper.Get("firma_il") ?? "",
                    firma_ilce = SettingsHelper.Get("firma_ilce") ?? "",
                    para_birimi = SettingsHelper.Get("para_birimi") ?? "TRY",
                    ag_ip = SettingsHelper.Get("ag_ip") ?? "",
                    ag_port = SettingsHelper.Get("ag_port") ?? "",
                    lisans_durum = licenseStatus,
                    lisans_tipi = licenseType,
                    bitis_tarihi = licenseEndDate,
                    cihaz_id = DeviceId.Get(),
                    sablon_logo_yolu = SettingsHelper.Get("sablon_logo_yolu") ?? "",
                    sablon_logo_genislik = SettingsHelper.Get("sablon_logo_genislik") ?? "4",
                    sablon_logo_yukseklik = SettingsHelper.Get("sablon_logo_yukseklik") ?? "2",
                    sablon_tablo_sutun_sayisi = SettingsHelper.Get("sablon_tablo_sutun_sayisi") ?? "1",
                    sablon_sutun_ayarlari = SablonTemplateHelper.ExportCanonicalSutunAyarlariJsonForApi(),
                    sablon_satir_min_yukseklik = SettingsHelper.Get("sablon_satir_min_yukseklik") ?? "0.8",
                    sablon_urun_gorsel_genislik = SettingsHelper.Get("sablon_urun_gorsel_genislik") ?? "2",
                    sablon_urun_gorsel_yukseklik = SettingsHelper.Get("sablon_urun_gorsel_yukseklik") ?? "2",
                    sablon_madde_1 = SettingsHelper.Get("sablon_madde_1") ?? "",
                    sablon_madde_2 = SettingsHelper.Get("sablon_madde_2") ?? "",
                    sablon_madde_3 = SettingsHelper.Get("sablon_madde_3") ?? "",
                    sablon_madde_4 = SettingsHelper.Get("sablon_madde_4") ?? "",
                    sablon_madde_5 = SettingsHelper.Get("sablon_madde_5") ?? "",
                    sablon_madde_6 = SettingsHelper.Get("sablon_madde_6") ?? "",
                    sablon_madde_7 = SettingsHelper.Get("sablon_madde_7") ?? "",
                    sablon_madde_8 = SettingsHelper.Get("sablon_madde_8") ?? "",
                    sablon_firma_tablo_sutun_sayisi = SettingsHelper.Get("sablon_firma_tablo_sutun_sayisi") ?? "1",
                    sablon_firma_tablo_font_boyutu = SettingsHelper.Get("sablon_firma_tablo_font_boyutu") ?? "9",
                    sablon_firma_tablo_kalin = SettingsHelper.Get("sablon_firma_tablo_kalin") ?? "1",
                    sablon_firma_tablo_sutun_ayarlari = SettingsHelper.Get("sablon_firma_tablo_sutun_ayarlari") ?? "[]",
                    evolution_whatsapp_enabled = SettingsHelper.Get("evolution_whatsapp_enabled") ?? "",
                    evolution_base_url = SettingsHelper.Get("evolution_base_url") ?? "",
                    evolution_api_key = SettingsHelper.Get("evolution_api_key") ?? "",
                    evolution_instance = SettingsHelper.Get("evolution_instance") ?? "",
                    evolution_target_phone = SettingsHelper.Get("evolution_target_phone") ?? "",
                    evolution_local_enabled = SettingsHelper.Get("evolution_local_enabled") ?? "",
                    evolution_local_workdir = SettingsHelper.Get("evolution_local_workdir") ?? "",
                    evolution_host_api_port = SettingsHelper.Get("evolution_host_api_port") ?? "",
                    evolution_host_frontend_port = SettingsHelper.Get("evolution_host_frontend_port") ?? "",
                    evolution_docker_frontend_enabled = SettingsHelper.Get("evolution_docker_frontend_enabled") ?? "",
                    database_provider = dbCfg.Provider ?? "sqlite",
                    database_pg_host = pg.Host ?? "",
                    database_pg_port = pg.Port > 0
                        ? pg.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "",
                    database_pg_database = pg.Database ?? "",
                    database_pg_username = pg.Username ?? ""
                };
                return Results.Json(settings);
            });

            // GET /api/whatsapp-health — Evolution kabul sonrası konteyner/API (arka plan yoklama önbelleği)
            app.MapGet("/api/whatsapp-health", async (HttpContext ctx) =>
            {
                if (!TryGetWebUser(ctx, out _))
                    return Results.Json(new { }, statusCode: 401);
                try
                {
                    // Snapshot is read only after RefreshAsync has completed, so the values come
                    // from after the refresh ran.
                    await EvolutionWhatsAppHealthService.RefreshAsync();
                    var o = EvolutionWhatsAppHealthService.Snapshot;
                    // Level is sent as its enum name, and a null Tooltip becomes an empty string.
                    return Results.Json(new
                    {
                        level = o.Level.ToString(),
                        title = o.Title,
                        tooltip = o.Tooltip ?? string.Empty
                    });
                }
                catch
                {
                    // An exception from either the refresh or the snapshot still returns HTTP 200
                    // with level "Error", so the client always receives the same three fields.
                    return Results.Json(new
                    {
                        level = "Error",
                        title = "WhatsApp: okunamadı",
                        tooltip = string.Empty
                    });
                }
            });

            // POST /api/settings - Ayarları kaydet
            app.MapPost("/api/settings", async (HttpContext ctx) =>
            {
                if (!TryGetWebUser(ctx, out _))
                    return Results.Json(new { ok = false }, statusCode: 401);
                try
                {
                    // The whole body is read as text and then parsed. Malformed JSON throws, and
                    // the catch turns that into ok=false with status 200.
                    using var reader = new StreamReader(ctx.Request.Body);
                    var json = await reader.ReadToEndAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // A JSON null is stored as "". A present value that is not a JSON string makes
                    // GetString throw, which stops the remaining writes, while keys already
                    // written stay written.
                    string GetString(string key) =>
                        root.TryGetProperty(key, out var el) ? (el.GetString() ?? "") : "";
                    // Only the keys the client sent are written; the others keep their value.
                    void SetIfSent(string key)
                    {
                        if (root.TryGetProperty(key, out _)) SettingsHelper.Set(key, GetString(key));
                    }

                    // Keys are written one at a time in this order, with no transaction in this
                    // handler. ag_ip, ag_port and the database fields are never written here, even
                    // when they are sent.
                    SetIfSent("firma_adi");
                    SetIfSent("yetkili_kisi");
                    SetIfSent("telefon");
                    SetIfSent("firma_adres");
                    SetIfSent("firma_vergi_dairesi");
                    SetIfSent("firma_vergi_no");
                    SetIfSent("firma_eposta");
                    SetIfSent("firma_web");
                    SetIfSent("firma_fax");
                    SetIfSent("firma_il");
                    SetIfSent("firma_ilce");
                    SetIfSent("para_birimi");
                    SetIfSent("sablon_logo_yolu");
                    SetIfSent("sablon_logo_genislik");
                    SetIfSent("sablon_logo_yukseklik");
                    SetIfSent("sablon_tablo_sutun_sayisi");
                    SetIfSent("sablon_sutun_ayarlari");
                    SetIfSent("sablon_satir_min_yukseklik");
                    SetIfSent("sablon_urun_gorsel_genislik");
                    SetIfSent("sablon_urun_gorsel_yukseklik");
                    // k runs from 1 through 6, so any sablon_madde_7 or sablon_madde_8 in the body
                    // is ignored.
                    for (int k = 1; k <= 6; k++)
                        SetIfSent("sablon_madde_" + k);
                    SetIfSent("sablon_firma_tablo_sutun_sayisi");
                    SetIfSent("sablon_firma_tablo_font_boyutu");
                    SetIfSent("sablon_firma_tablo_kalin");
                    SetIfSent("sablon_firma_tablo_sutun_ayarlari");
                    SetIfSent("evolution_whatsapp_enabled");
                    SetIfSent("evolution_base_url");
                    SetIfSent("evolution_api_key");
                    SetIfSent("evolution_instance");
                    SetIfSent("evolution_target_phone");
                    SetIfSent("evolution_local_enabled");
                    SetIfSent("evolution_local_workdir");
                    SetIfSent("evolution_host_api_port");
                    SetIfSent("evolution_host_frontend_port");
                    SetIfSent("evolution_docker_frontend_enabled");
                    // ok=true means that every SetIfSent call returned without throwing.
                    return Results.Json(new { ok = true });
                }
                catch
                {
                    return Results.Json(new { ok = false });
                }
            });

            // GET /api/backup - Paylaşım elemanı iptal etmişse 401
            app.MapGet("/api/backup", (HttpContext ctx) =>
            {
                if (!TryGetWebUser(ctx, out _))
                    return Results.Json(new { ok = false }, statusCode: 401);
                try
                {
                    var dataDir = DatabaseContext.DataDirectory;
                    // A fresh GUID-named folder under the temp directory gives each backup request
                    // its own output path.
                    var vacuumPath = Path.Combine(
                        Path.GetTempPath(),
                        $"M-Storage_yedek_{Guid.NewGuid():N}");
                    var vacuumDb = Path.Combine(vacuumPath, "M-Storage.db");
                    Directory.CreateDirectory(vacuumPath);

                    try
                    {
                        // The connection is disposed before zipping starts. VACUUM INTO writes a
                        // standalone copy of the database, so only that copy is read into the
                        // archive.
                        using (var conn = DatabaseContext.CreateConnection())
                        {
                            conn.Open();
                            // The target path is embedded as an SQL string literal, so single
                            // quotes are doubled. For example, a folder named a'b becomes a''b.
                            var escaped = vacuumDb.Replace("'", "''");
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = "VACUUM INTO '" + escaped + "'";
                            cmd.ExecuteNonQuery();
                        }

                        var productImagesDir = Path.Combine(dataDir, "product_images");
                        var ms = new MemoryStream();
                        // leaveOpen keeps ms usable after the archive is disposed. The archive
                        // must be disposed before ms is read, because the ZIP central directory is
                        // written on dispose.
                        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
                        {
                            using (var src = zip.CreateEntry("M-Storage.db").Open())
                            using (var dbStream = File.OpenRead(vacuumDb))
                                dbStream.CopyTo(src);
                            if (Directory.Exists(productImagesDir))
                            {
                                // Only top-level files are added, and subfolders of product_images
                                // are left out. Entry names use "/" on every platform.
                                foreach (var f in Directory.GetFiles(productImagesDir))
                                {
                                    using (var src = zip.CreateEntry("product_images/" + Path.GetFileName(f)).Open())
                                    using (var imgStream = File.OpenRead(f))
                                        imgStream.CopyTo(src);
                                }
                            }
                        }
                        ms.Position = 0;
                        // The download name is stamped with the server's local time, down to the
                        // second.
                        var fileName = $"M-Storage_yedek_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
                        // Returning inside the try still runs the finally below, so the temp copy
                        // is deleted after its bytes are already in the array.
                        return Results.File(ms.ToArray(), "application/zip", fileName);
                    }
                    finally
                    {
                        // Cleanup errors are swallowed so they cannot replace the response.
                        // Directory.Delete without recursion removes the folder only once the file
                        // inside is gone.
                        try
                        {
                            if (File.Exists(vacuumDb)) File.Delete(vacuumDb);
                            if (Directory.Exists(vacuumPath)) Directory.Delete(vacuumPath);
                        }
                        catch { }
                    }
                }
                catch
                {
                    // Any failure while copying or zipping returns 500 with no detail.
                    return Results.Json(new { ok = false }, statusCode: 500);
                }
            });

            // POST /api/restore - Paylaşım elemanı iptal etmişse 401
            app.MapPost("/api/restore", async (HttpContext ctx) =>
            {
                if (!TryGetWebUser(ctx, out _))
                    return Results.Json(new { ok = false }, statusCode: 401);
                try
                {
                    // Reading Form throws when the request has no form content type, and the outer
                    // catch then returns 500 with the exception message.
                    var form = ctx.Request.Form;
                    var file = form.Files.GetFile("file");
                    // An empty or missing file part is answered with status 200 and ok=false,
                    // before any temp folder is created.
                    if (file == null || file.Length == 0)
                        return Results.Json(new { ok = false, error = "Dosya seçilmedi" });

                    var dataDir = DatabaseContext.DataDirectory;
                    var tempPath = Path.Combine(Path.GetTempPath(), $"M-Storage_restore_{Guid.NewGuid():N}");
                    Directory.CreateDirectory(tempPath);

                    try
                    {
                        using (var uploadStream = file.OpenReadStream())
                        using (var zip = new System.IO.Compression.ZipArchive(uploadStream, System.IO.Compression.ZipArchiveMode.Read))
                        {
                            // The extraction target is a new, empty folder. An upload that is not
                            // a valid ZIP throws here, and after the finally cleanup the outer
                            // catch returns 500.
                            zip.ExtractToDirectory(tempPath);
                        }

                        // A ZIP without a recognised database file gets ok=false with status 200.
                        // The finally block still clears tempPath.
                        if (!AppBranding.TryFindExtractedDatabaseFile(tempPath, out var backupMain))
                        {
                            return Results.Json(new
                            {
                                ok = false,
                                error = "ZIP içinde veritabanı dosyası bulunamadı (M-Storage.db veya eski yedek adı)"
                            });
                        }

                        // With PostgreSQL active, the extracted file is passed to the
                        // SQLite-to-PostgreSQL importer instead of being copied into the data
                        // directory.
                        if (DatabaseContext.IsPostgreSQL)
                        {
                            try
                            {
                                SqliteToPostgreSqlBackupImporter.ImportFromSqliteFile(backupMain);
                            }
                            catch (Exception ex)
                            {
                                // An import failure returns 500 with the exception text, and in
                                // that case the product images are not copied.
                                return Results.Json(new
                                {
                                    ok = false,
                                    error = "SQLite → PostgreSQL aktarımı başarısız: " + ex.Message
                                }, statusCode: 500);
                            }
                        }
                        else
                        {
                            // The live database file is not overwritten. The backup is staged as
                            // M-Storage.db.restored in the data directory.
                            var dbPath = Path.Combine(dataDir, "M-Storage.db.restored");
                            File.Copy(backupMain, dbPath, overwrite: true);
                            var mainName = Path.GetFileName(backupMain);
                            // The -wal and -shm companions are copied only if they exist, and are
                            // renamed to follow dbPath. For example, X.db-wal becomes
                            // M-Storage.db.restored-wal, whatever the name of the database inside
                            // the backup.
                            foreach (var suffix in new[] { "-wal", "-shm" })
                            {
                                var src = Path.Combine(tempPath, mainName + suffix);
                                if (File.Exists(src)) File.Copy(src, dbPath + suffix, overwrite: true);
                            }
                        }

                        // Images are merged: files with the same name are overwritten, and images
                        // that exist only in the data directory are kept. Only top-level files are
                        // copied.
                        var productImagesSrc = Path.Combine(tempPath, "product_images");
                        var productImagesDst = Path.Combine(dataDir, "product_images");
                        if (Directory.Exists(productImagesSrc))
                        {
                            Directory.CreateDirectory(productImagesDst);
                            foreach (var f in Directory.GetFiles(productImagesSrc))
                                File.Copy(f, Path.Combine(productImagesDst, Path.GetFileName(f)), overwrite: true);
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Files and subfolders are removed first, because the final
                            // Directory.Delete call is not recursive.
                            foreach (var f in Directory.GetFiles(tempPath)) File.Delete(f);
                            foreach (var d in Directory.GetDirectories(tempPath)) Directory.Delete(d, true);
                            if (Directory.Exists(tempPath)) Directory.Delete(tempPath);
                        }
                        catch { }
                    }

                    // Both provider branches reach this point on success, and the message asks for
                    // a server restart before the changes take effect.
                    return Results.Json(new { ok = true, message = "Yedek yüklendi. Değişikliklerin uygulanması için sunucu yeniden başlatılmalıdır." });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
                }
            });
        }
    }
}
