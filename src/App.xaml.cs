/*
 * Runs application startup in a fixed order. It first installs a handler that reports unhandled UI
 * exceptions and claims a named mutex so that only one instance runs. It can optionally reset the
 * database and exit. Otherwise it shows a splash while database migration, initialization and a
 * date check run on the UI thread. It then starts a 30-second reminder timer and two delayed
 * background tasks, and opens the login window once the splash has been visible for at least three
 * seconds.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.Services;
using ElroVio.Views;

namespace ElroVio;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for the life of the process.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    /// <summary>
    /// Its Tick runs on the UI dispatcher, but the reminder work itself is handed to the thread
    /// pool.
    /// </summary>
    private DispatcherTimer? _whatsappOutboxTimer;

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Marking the exception handled keeps the application running after the message box
        // instead of terminating.
        DispatcherUnhandledException += (_, exArgs) =>
        {
            MessageBox.Show(
                $"Beklenmeyen hata: {exArgs.Exception.Message}\n\n{exArgs.Exception.GetType().Name}\n\n{exArgs.Exception.StackTrace}",
                "M-Storage - Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            exArgs.Handled = true;
        };

        TabloSecimTemizleyici.Kaydet();

        // Created with initial ownership. If another process already holds this name,
        // isNewInstance is false, and this launch only activates the existing window and exits.
        _singleInstanceMutex = new Mutex(true, AppBranding.MutexName, out bool isNewInstance);
        if (!isNewInstance)
        {
            MessageBox.Show(
                "M-Storage zaten çalışıyor.",
                "M-Storage",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            BringExistingToFront();
            Shutdown();
            return;
        }

        // The reset switch exits after both success and failure, so no splash or login window
        // appears on this launch.
        if (e.Args.Contains("--reset-db"))
        {
            try
            {
                if (DatabaseContext.IsPostgreSQL)
                    DatabaseContext.EnsurePostgreSqlDatabaseExists();
                DatabaseContext.DeleteDatabaseFile();
                DatabaseContext.Initialize();
                MessageBox.Show(
                    "Veritabanı sıfırlandı. Şimdi uygulamayı normal şekilde başlatabilirsiniz.",
                    "M-Storage",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Veritabanı sıfırlanamadı: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown();
            return;
        }

        // Splash penceresi göster
        var splash = new ElroVio.Views.SplashWindow();
        var splashStarted = DateTime.UtcNow;
        splash.Show();
        // Invoking an empty action at Loaded priority waits until higher-priority queued work,
        // including rendering, has run. This means the splash is drawn before the database steps
        // below occupy the UI thread.
        Current.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(() => { }));

        try
        {
            // Legacy folder and file-name migrations run first, then the non-PostgreSQL restore
            // and exe-folder moves. Initialize runs last, after every file move.
            DatabaseContext.MigrateLegacyLocalAppFolderIfNeeded();
            DatabaseContext.MigrateLegacyDbFileNameIfNeeded();
            if (!DatabaseContext.IsPostgreSQL)
            {
                DatabaseContext.ApplyPendingRestoreIfNeeded();
                DatabaseContext.MigrateFromExeFolderIfNeeded();
            }
            if (DatabaseContext.IsPostgreSQL)
                DatabaseContext.EnsurePostgreSqlDatabaseExists();
            DatabaseContext.Initialize();
            // A failed date check stops startup. The splash is closed first so that the warning is
            // not hidden behind it.
            if (!CalendarTamperGuard.TryValidateAndAdvanceClock(out var tamperMessage))
            {
                splash.Close();
                MessageBox.Show(
                    tamperMessage,
                    "M-Storage - Tarih doğrulaması",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown();
                return;
            }
            // Each tick starts a fire-and-forget task. Errors are swallowed, so a temporary
            // network failure simply waits for the next tick.
            _whatsappOutboxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _whatsappOutboxTimer.Tick += (_, _) =>
            {
                _ = Task.Run(async () =>
                {
                    try { await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync().ConfigureAwait(false); }
                    catch { /* ağ/cloud geçici kesinti; bekleme süreci sürer */ }
                });
            };
            _whatsappOutboxTimer.Start();

            // Started on the thread pool after 2 seconds so that it does not hold up the splash.
            // Any exception is ignored.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                    await EvolutionLocalRunnerService.EnsurePersistentHostAsync().ConfigureAwait(false);
                }
                catch { }
            });

            // The timer's first tick comes only at 30 seconds, so this one-off run at 20 seconds
            // processes due reminders sooner after launch.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                    await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync().ConfigureAwait(false);
                }
                catch { /* Sunucu çalıştığında hazırlanmış cloud kuyruğunu açılışta boşalt */ }
            });
        }
        catch (Exception ex)
        {
            splash.Close();
            MessageBox.Show(
                $"Veritabanı başlatılamadı: {ex.Message}\n\nVeri klasörü: {DatabaseContext.DataDirectory}\n\n{AppBranding.DbFileName} dosyasını silip uygulamayı yeniden başlatmayı deneyin.",
                "M-Storage - Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Giriş penceresi — tam 3 saniye dolmadan açılamaz.
        var login = new Views.LoginWindow();
        // Login opens no earlier than 3000 ms after the splash appeared. If setup took 1200 ms,
        // the timer waits 1800 ms; if it took 4000 ms, the value clamps to 0 and the timer fires
        // at once.
        var remaining = Math.Max(0, 3000 - (int)(DateTime.UtcNow - splashStarted).TotalMilliseconds);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(remaining) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The login window is shown only after the closing animation completes and a further
            // 100 ms timer elapses.
            splash.AnimateOutAndClose(() =>
            {
                splash.Close();
                // Render'ın tamamlanması için kısa gecikme — giriş penceresi donmadan açılsın
                var loginTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                loginTimer.Tick += (_, _) =>
                {
                    loginTimer.Stop();
                    login.Show();
                };
                loginTimer.Start();
            });
        };
        timer.Start();
    }

    /// <summary>Zaten çalışan örneği öne getirir (tek pencere / başka bilgisayar değil).</summary>
    private static void BringExistingToFront()
    {
        // The current process has the same executable name, so it is skipped by id.
        var currentPid = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName(AppBranding.ExecutableBaseName))
        {
            if (p.Id == currentPid)
                continue;
            var hWnd = p.MainWindowHandle;
            if (hWnd != IntPtr.Zero)
            {
                ShowWindow(hWnd, SW_RESTORE);
                SetForegroundWindow(hWnd);
            }
            p.Dispose();
            // Stops after the first other matching process, whether or not it had a window to
            // restore.
            break;
        }
    }
}
