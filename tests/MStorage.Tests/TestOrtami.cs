using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElroVio.Tests;

/// <summary>
/// Testler programın statik durumunu (AppState, veritabanı) paylaşır. Veri klasörü, programın
/// herhangi bir sınıfı dokunmadan önce geçici bir klasöre yönlendirilir; kullanıcının klasörü kullanılmaz.
/// </summary>
internal static class TestOrtami
{
    public static readonly string Kok = Path.Combine(Path.GetTempPath(), "mstorage-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Hazirla()
    {
        // GetFolderPath answers "" for a folder that does not exist, so both are created first.
        Directory.CreateDirectory(Path.Combine(Kok, "data"));
        Directory.CreateDirectory(Path.Combine(Kok, "config"));
        Environment.SetEnvironmentVariable("HOME", Kok);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Kok, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Kok, "config"));
        ElroVio.Data.DatabaseContext.Initialize();
    }
}
