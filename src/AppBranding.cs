using System.IO;

namespace ElroVio;

/// <summary>Yalnızca M-Storage kimliği (eski AlreTro artefaktları okuma/migrasyon için ayrı).</summary>
public static class AppBranding
{
    public const string DisplayName = "M-Storage";
    /// <summary>Çalışabilir dosya kökü (ElroVio.exe ile çakışmasın).</summary>
    public const string ExecutableBaseName = "MStorage";
    public const string ProductTitle = "M-Storage Muhasebe Programı";

    /// <summary>Yeni kurulumlarda PC'deki M-Storage profil klasörü.</summary>
    public const string LocalAppFolderName = "M-Storage";

    /// <summary>Eski veri kökü (yalnız okuma/migrasyon).</summary>
    public const string LegacyLocalAppFolderName = "AlreTro";

    public const string DbFileName = "M-Storage.db";

    /// <summary>Eski yedek/DB adı — zip içi geriye dönük uyumluluk.</summary>
    public const string LegacyDbFileName = "AlreTro.db";

    /// <summary>Open API oturum çerezi adı (eski buildlerle çakışmasın).</summary>
    public const string SessionCookieName = "MStorage_session";

    /// <summary>Open API üzerinden kullanılan uygulama kimliği.</summary>
    public const string ApiAppIdentifier = "M-Storage";

    /// <summary>
    /// A different name here would let copies that use different names run side by side.
    /// </summary>
    public const string MutexName = "MStorage.SingleInstance.Mutex";

    /// <summary>
    /// For example "M-Storage.db.restored".
    /// </summary>
    public static string PendingRestoreStem => DbFileName + ".restored";

    public static string LegacyPendingRestoreStem => LegacyDbFileName + ".restored";

    /// <summary>Açılmış yedek klasöründe bilinen adlardan ilk bulunan veritabanı dosyasını döndürür.</summary>
    public static bool TryFindExtractedDatabaseFile(string extractDir, out string dbPath)
    {
        // The first existing file in array order wins, so the current name beats legacy names when
        // several are present.
        foreach (var name in DbNamesInBackupZipOrder)
        {
            var candidate = Path.Combine(extractDir, name);
            if (File.Exists(candidate))
            {
                dbPath = candidate;
                return true;
            }
        }
        // On failure dbPath is empty; callers must check the return value.
        dbPath = "";
        return false;
    }

    /// <summary>Yedek zip içinde aranacak veritabanı adları, öncelik sırasıyla.</summary>
    public static readonly string[] DbNamesInBackupZipOrder = [DbFileName, LegacyDbFileName, "elrovio.db"];
}
