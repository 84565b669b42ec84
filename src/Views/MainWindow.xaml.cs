/*
 * Hosts one module page at a time in ContentArea, next to a column of tiles whose visibility comes
 * from the license policy and, for remote clients, from permissions the server reports. Every tile
 * click first offers to save a dirty settings page, then checks module access, then swaps the page
 * and repaints the tiles; a context menu can instead open a module in its own ModuleHostWindow,
 * with one tracked window per module key. Three DispatcherTimers drive the top bar: a one-second
 * clock, a 15-second reachability dot that starts a reconnect after three failures in a row, and a
 * two-minute WhatsApp health refresh, which the health service's Changed event also updates.
 * Session data is read from and written to AppState, and closing the window stops the timers,
 * detaches the event handler, records the logout and stops the share tunnel.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ElroVio.Data;
using ElroVio.Helpers;
using ElroVio.License;
using ElroVio.Services;
using ElroVio.Views.Pages;

namespace ElroVio.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the synchronous and the asynchronous status updates; canReach alone picks
        /// between the two brushes.
        /// </summary>
        private static readonly SolidColorBrush DbConnectedBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));   // yeşil
        private static readonly SolidColorBrush DbDisconnectedBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // kırmızı
        /// <summary>
        /// Text and background pairs for the Ok, Warning and Error health levels, picked in
        /// ApplyWhatsAppHealthToTopBar; each level's border brush is created there instead.
        /// </summary>
        private static readonly SolidColorBrush WaOkBrush = new SolidColorBrush(Color.FromRgb(22, 101, 52));
        private static readonly SolidColorBrush WaOkBgBrush = new SolidColorBrush(Color.FromRgb(220, 252, 231));
        private static readonly SolidColorBrush WaWarnBrush = new SolidColorBrush(Color.FromRgb(146, 64, 14));
        private static readonly SolidColorBrush WaWarnBgBrush = new SolidColorBrush(Color.FromRgb(254, 243, 199));
        private static readonly SolidColorBrush WaErrBrush = new SolidColorBrush(Color.FromRgb(153, 27, 27));
        private static readonly SolidColorBrush WaErrBgBrush = new SolidColorBrush(Color.FromRgb(254, 226, 226));

        /// <summary>
        /// Text brush that PaintTile puts on every tile, whether or not the tile is active.
        /// </summary>
        private static readonly SolidColorBrush NavTextBrush = Freeze(Color.FromRgb(26, 26, 46));
        /// <summary>
        /// One tone per navigation tile, each built by Tone from three 0xRRGGBB integers: resting
        /// background, active background, and an accent used for the border and the icon paths.
        /// These are static and frozen, so all window instances share them.
        /// </summary>
        private static readonly NavTone ToneAnasayfa = Tone(0x93C5FD, 0x60A5FA, 0x1D4ED8);
        private static readonly NavTone ToneKullanici = Tone(0xC4B5FD, 0xA78BFA, 0x6D28D9);
        private static readonly NavTone ToneStok = Tone(0x5EEAD4, 0x2DD4BF, 0x0F766E);
        private static readonly NavTone ToneDepo = Tone(0xFDBA74, 0xFB923C, 0xC2410C);
        private static readonly NavTone ToneAriza = Tone(0xFCA5A5, 0xF87171, 0xB91C1C);
        private static readonly NavTone ToneHatirlatici = Tone(0xFDE047, 0xFACC15, 0xA16207);
        private static readonly NavTone ToneCari = Tone(0x67E8F9, 0x22D3EE, 0x0E7490);
        private static readonly NavTone ToneTeklif = Tone(0xF9A8D4, 0xF472B6, 0xBE185D);
        private static readonly NavTone ToneSatis = Tone(0x86EFAC, 0x4ADE80, 0x15803D);
        private static readonly NavTone ToneRapor = Tone(0xE4C4A8, 0xD4A574, 0x7C4A2D);
        private static readonly NavTone ToneLogs = Tone(0xCBD5E1, 0x94A3B8, 0x334155);
        private static readonly NavTone ToneAyarlar = Tone(0xD6D3D1, 0xA8A29E, 0x44403C);

        /// <summary>
        /// PaintTile picks Rest or Active depending on whether the tile's page is showing, and
        /// always uses Accent for the border and the icons.
        /// </summary>
        private readonly record struct NavTone(SolidColorBrush Rest, SolidColorBrush Active, SolidColorBrush Accent);

        // Istege bagli acilan moduller: ayni modul zaten ayrı pencerede açıksa o pencereyi öne alir.
        private readonly Dictionary<ModuleKey, ModuleHostWindow> _openModuleWindows = new Dictionary<ModuleKey, ModuleHostWindow>();

        /// <summary>
        /// Clock timer with a one-second interval; in remote mode each tick asks for the server
        /// time.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _saatTimer;
        private readonly DispatcherTimer _dbStatusTimer;
        private readonly DispatcherTimer _whatsappHealthTimer;
        /// <summary>
        /// Counts failed reachability checks in a row in remote mode; any reachable check sets it
        /// back to 0, and reaching 3 starts TryReconnectAsync.
        /// </summary>
        private int _connectionFailureCount;
        /// <summary>
        /// Set while a reconnect or recovery is running, so later 15-second ticks don't start a
        /// second one on top of it.
        /// </summary>
        private bool _isReconnecting;
        /// <summary>
        /// Marks that a remote check failed, so the first success after it runs the session
        /// recovery once instead of only resetting the counter.
        /// </summary>
        private bool _remoteInfoWasUnreachable;
        /// <summary>
        /// Design minimum size, handed to WindowChromeFit on Loaded and whenever the DPI changes.
        /// </summary>
        private const double DesignMinWidth = 1200;
        private const double DesignMinHeight = 700;

        public MainWindow()
        {
            InitializeComponent();

            // Ekran degistiginde (DPI) pencerenin minimum boyutunu yeni ekrana gore yeniden sinirla.
            DpiChanged += (_, _) => WindowChromeFit.ClampMinSizeToPrimaryWorkArea(this, DesignMinWidth, DesignMinHeight);

            // Runs before the lines below, so the license-based visibility it gives TileKullanici
            // is then overwritten by GetKullaniciVisibility, which uses the role in remote mode.
            ApplyLicensePolicy();

            // A remote username of null falls back to a generic remote-user label; local sessions
            // show either a trial label or a generic user label.
            TxtKullanici.Text = AppState.IsRemoteClient
                ? AppState.RemoteUsername ?? "Uzak kullanıcı"
                : AppState.IsTrialMode ? "Deneme sürümü" : "Kullanıcı";
            TxtLisansSure.Text = GetLisansSureText();
            TileKullanici.Visibility = GetKullaniciVisibility();
            // Sharing is offered only to local sessions whose policy allows it; the Loaded handler
            // collapses the button again in remote mode.
            BtnPaylasim.Visibility = LicensePolicy.Current.CanUseSharing && !AppState.IsRemoteClient
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Deneme bitti overlay'i yalnizca bilgilendirme amaciyla gosteriliyor; kullanicinin modullere
            // erisim engeli ekranin ustunde degil, buton/sekme girisindeki lisans politikasi uzerinden oluyor.
            TrialOverlay.IsHitTestVisible = false;
            TrialOverlay.Visibility = Visibility.Collapsed;

            // Also paints every tile through SetActiveButton, so the home tile starts out active;
            // icon colouring waits for each tile's Loaded event.
            NavigateToAnasayfa();

            _saatTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Uzak modda sunucu saatini kullanarak senkronize et (lokal PC saati fark yaratabiliyordu).
            _saatTimer.Tick += async (_, _) =>
            {
                // Remote mode awaits the server time on every tick, while local mode uses the
                // synchronous formatted helper; both show minute precision, so most ticks write
                // the same text again.
                if (AppState.IsRemoteClient)
                {
                    var serverTime = await DateTimeHelper.GetServerTimeAsync();
                    TxtSaat.Text = serverTime.ToString("dd.MM.yyyy HH:mm");
                }
                else
                {
                    TxtSaat.Text = DateTimeHelper.GetServerTimeFormatted();
                }
            };

            // Saat degerini ilk tick'i beklemeden goster.
            if (AppState.IsRemoteClient)
            {
                // Fire-and-forget.
                _ = Task.Run(async () =>
                {
                    // Runs on a pool thread, so the TextBlock update has to be sent to the UI
                    // thread through Dispatcher.Invoke.
                    var serverTime = await DateTimeHelper.GetServerTimeAsync();
                    Dispatcher.Invoke(() => TxtSaat.Text = serverTime.ToString("dd.MM.yyyy HH:mm"));
                });
            }
            else
            {
                TxtSaat.Text = DateTimeHelper.GetServerTimeFormatted();
            }
            _saatTimer.Start();

            // DB baglati gostergesi (yesil/kirmizi nokta) - 15 saniyelik periyotla guncelle.
            // Uzak modda: remote sunucuya /api/info atilir.
            _dbStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // The tick discards the task so the handler stays synchronous; the first status was
            // already shown by UpdateDbStatusSync, which in remote mode makes no request, so the
            // first real remote check comes with the first tick.
            _dbStatusTimer.Tick += (_, _) => _ = UpdateDbStatusAsync();
            // İlk durum hemen gosterilir.
            UpdateDbStatusSync();
            _dbStatusTimer.Start();

            // The event is reached through the type name, so it is static; the Closed handler
            // removes this subscription so the service no longer calls into a closed window.
            EvolutionWhatsAppHealthService.Changed += OnWhatsAppHealthChanged;
            ApplyWhatsAppHealthToTopBar(EvolutionWhatsAppHealthService.Snapshot);
            // Refreshes health every two minutes; RefreshWhatsAppHealthDeferredAsync adds one
            // extra pass six seconds after startup.
            _whatsappHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            _whatsappHealthTimer.Tick += (_, _) => _ = RefreshWhatsAppHealthAsync();
            _whatsappHealthTimer.Start();
            _ = RefreshWhatsAppHealthDeferredAsync();

            // On close: remote sessions send a logout to the server without waiting, local
            // sessions with both a user id and a name write a logout log entry, and the share
            // tunnel is stopped in both modes.
            Closed += (_, _) =>
            {
                EvolutionWhatsAppHealthService.Changed -= OnWhatsAppHealthChanged;
                _saatTimer.Stop();
                _dbStatusTimer.Stop();
                _whatsappHealthTimer.Stop();
                if (AppState.IsRemoteClient)
                {
                    _ = RemoteApiService.LogoutAsync();
                }
                else if (AppState.CurrentUserId.HasValue && !string.IsNullOrWhiteSpace(AppState.CurrentUsername))
                {
                    LogHelper.LogLogout(AppState.CurrentUserId.Value, AppState.CurrentUsername);
                }
                ShareService.Instance.StopTunnel();
            };
            // Closing runs before Closed and can cancel it when the settings page has unsaved
            // changes.
            Closing += MainWindow_Closing;

            Loaded += async (_, _) =>
            {
                // Clamped again here, once the window is loaded, as well as on each DPI change.
                WindowChromeFit.ClampMinSizeToPrimaryWorkArea(this, DesignMinWidth, DesignMinHeight);
                if (!AppState.IsRemoteClient)
                {
                    // Web sunucusunu arka planda baslat; acilisi bloklama
                    _ = ShareService.Instance.StartWebServerAsync();
                }
                else
                {
                    // Uzak moddaysa izinleri sunucudan sorgula ve buna göre sınırla
                    var me = await RemoteApiService.GetMeAsync();
                    // On success the role and username go into AppState and the tiles follow the
                    // server flags, with Cari tied to the stock permission; on failure all three
                    // tiles are collapsed.
                    if (me.success)
                    {
                        AppState.RemoteRole = me.role;
                        if (!string.IsNullOrWhiteSpace(me.username))
                        {
                            AppState.RemoteUsername = me.username;
                        }

                        TxtKullanici.Text = AppState.RemoteUsername ?? "Uzak kullanıcı";
                        var canManageUsers = me.canSeeUsers ? Visibility.Visible : Visibility.Collapsed;
                        TileKullanici.Visibility = canManageUsers;
                        var canSeeStok = me.canSeeStok ? Visibility.Visible : Visibility.Collapsed;
                        TileStok.Visibility = canSeeStok;
                        TileCari.Visibility = canSeeStok; // cari modülü stok yetkisine bağlı
                    }
                    else
                    {
                        TileKullanici.Visibility = Visibility.Collapsed;
                        TileStok.Visibility = Visibility.Collapsed;
                        TileCari.Visibility = Visibility.Collapsed;
                    }

                    // Sharing is never offered to remote clients, whatever the license says.
                    BtnPaylasim.Visibility = Visibility.Collapsed;
                    // The settings sync runs before the health refresh so the refresh reads the
                    // server's values; if either fails, the local settings are kept.
                    try
                    {
                        await RemoteApiService.SyncEvolutionSettingsFromRemoteAsync();
                        await EvolutionWhatsAppHealthService.RefreshAsync();
                    }
                    catch { /* Sessizce tolere et - yerel Evolution ayarları korunur */ }
                }
            };
        }

        /// <summary>Aktif kullanıcı veya lisans katmanı değiştiğinde üst bar / paylaşım düğmesini günceller.</summary>
        public void RefreshLicenseDependentUi()
        {
            // In remote mode the method stops after reapplying the license visibility of all
            // tiles; the label, sharing and health updates below apply only to local sessions.
            ApplyLicensePolicy();
            if (AppState.IsRemoteClient)
            {
                return;
            }

            var policy = LicensePolicy.Current;
            BtnPaylasim.Visibility = policy.CanUseSharing ? Visibility.Visible : Visibility.Collapsed;
            TxtLisansSure.Text = GetLisansSureText();
            var visibility = GetKullaniciVisibility();
            TileKullanici.Visibility = visibility;
            // Asks for the web server start again when sharing is allowed, then notifies
            // ShareService and reapplies the health bar, since CanUseWhatsApp may have changed
            // with the license.
            if (policy.CanUseSharing)
            {
                _ = ShareService.Instance.StartWebServerAsync();
            }

            ShareService.Instance.NotifyStateChanged();
            ApplyWhatsAppHealthToTopBar(EvolutionWhatsAppHealthService.Snapshot);
            _ = EvolutionWhatsAppHealthService.RefreshAsync();
        }

        /// <summary>
        /// Sets all twelve tiles from CanSeeModule; seeing a tile is separate from opening its
        /// module, which EnsureModuleAccess checks through CanOpenModule at click time.
        /// </summary>
        private void ApplyLicensePolicy()
        {
            var policy = LicensePolicy.Current;
            SetModuleVisibility(TileAnasayfa, policy.CanSeeModule(ModuleKey.Anasayfa));
            SetModuleVisibility(TileKullanici, policy.CanSeeModule(ModuleKey.Kullanici));
            SetModuleVisibility(TileStok, policy.CanSeeModule(ModuleKey.Stok));
            SetModuleVisibility(TileDepo, policy.CanSeeModule(ModuleKey.Depo));
            SetModuleVisibility(TileAriza, policy.CanSeeModule(ModuleKey.Ariza));
            SetModuleVisibility(TileHatirlatici, policy.CanSeeModule(ModuleKey.Hatirlatici));
            SetModuleVisibility(TileCari, policy.CanSeeModule(ModuleKey.Cari));
            SetModuleVisibility(TileTeklif, policy.CanSeeModule(ModuleKey.Teklif));
            SetModuleVisibility(TileSatis, policy.CanSeeModule(ModuleKey.Satis));
            SetModuleVisibility(TileRapor, policy.CanSeeModule(ModuleKey.Rapor));
            SetModuleVisibility(TileLogs, policy.CanSeeModule(ModuleKey.Logs));
            SetModuleVisibility(TileAyarlar, policy.CanSeeModule(ModuleKey.Ayarlar));
        }

        /// <summary>
        /// Skips null elements; Collapsed rather than Hidden means a hidden tile takes up no layout
        /// space.
        /// </summary>
        private static void SetModuleVisibility(FrameworkElement? tileButton, bool canSee)
        {
            if (tileButton is not null)
            {
                tileButton.Visibility = canSee ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same choice as TryLeaveAyarlar, applied on window close: Cancel sets e.Cancel so the
        /// window stays open, Yes saves before closing, and No closes without saving.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ContentArea.Content is AyarlarPage ayarlarPage && ayarlarPage.IsDirty)
            {
                var r = MessageBox.Show("Kaydedilmemiş değişiklikler var. Kaydetmek ister misiniz?", "M-Storage", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                if (r == MessageBoxResult.Yes) ayarlarPage.SaveSettings();
            }
        }

        /// <summary>
        /// Used once at startup; see GetDbStatus for why remote mode only checks that a URL is set
        /// here.
        /// </summary>
        private void UpdateDbStatusSync()
        {
            var (canReach, status) = GetDbStatus();
            DbStatusIndicator.Fill = canReach ? DbConnectedBrush : DbDisconnectedBrush;
            DbStatusIndicator.ToolTip = status;
        }

        /// <summary>
        /// After updating the dot, remote mode keeps a small state machine: a failure sets the
        /// unreachable flag and counts up, and the first success after a failure runs recovery
        /// instead of only resetting the count.
        /// </summary>
        private async Task UpdateDbStatusAsync()
        {
            var (canReach, status) = await GetDbStatusAsync();
            DbStatusIndicator.Fill = canReach ? DbConnectedBrush : DbDisconnectedBrush;
            DbStatusIndicator.ToolTip = status;
            if (AppState.IsRemoteClient)
            {
                if (!canReach)
                {
                    // Once: "sunucu gerçekten erişilemedi" işareti; bir sonraki başarılı GetInfo bunu "yeniden bağlandı" sayar.
                    _remoteInfoWasUnreachable = true;
                    _connectionFailureCount++;
                    // Ticks failing at 0, 15 and 30 seconds give counts 1, 2 and 3, and the third
                    // starts a reconnect; if that is still running at the next tick, the count
                    // goes to 4 but no second attempt starts.
                    if (_connectionFailureCount >= 3 && !_isReconnecting)
                    {
                        _isReconnecting = true;
                        await TryReconnectAsync();
                        _isReconnecting = false;
                    }
                }
                else
                {
                    // The flag is cleared before the await, so one outage leads to only one
                    // recovery even if later ticks succeed while it runs.
                    if (_remoteInfoWasUnreachable && !_isReconnecting)
                    {
                        // Sunucu yeniden erisilebilir oldu; oturumu dogrula ve ayarları yenile.
                        _remoteInfoWasUnreachable = false;
                        _connectionFailureCount = 0;
                        await RecoverRemoteAfterReachabilityAsync();
                    }
                    else
                    {
                        _connectionFailureCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Changed may be raised off the UI thread; on the UI thread the snapshot is applied
        /// directly, otherwise BeginInvoke queues it without blocking the thread that raised the
        /// event.
        /// </summary>
        private void OnWhatsAppHealthChanged()
        {
            if (Dispatcher.CheckAccess())
            {
                ApplyWhatsAppHealthToTopBar(EvolutionWhatsAppHealthService.Snapshot);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => ApplyWhatsAppHealthToTopBar(EvolutionWhatsAppHealthService.Snapshot)));
            }
        }

        /// <summary>
        /// The bar is collapsed when the license lacks WhatsApp or the level is Hidden; the tooltip
        /// falls back to the title when blank; any other level collapses the border in the default
        /// branch after the text has already been set.
        /// </summary>
        private void ApplyWhatsAppHealthToTopBar(WhatsAppHealthSnapshot snap)
        {
            if (!LicensePolicy.Current.CanUseWhatsApp)
            {
                WhatsAppHealthBorder.Visibility = Visibility.Collapsed;
                return;
            }

            if (snap.Level == WhatsAppHealthLevel.Hidden)
            {
                WhatsAppHealthBorder.Visibility = Visibility.Collapsed;
                return;
            }

            WhatsAppHealthBorder.Visibility = Visibility.Visible;
            TxtWhatsAppHealth.Text = snap.Title;
            TxtWhatsAppHealth.ToolTip = string.IsNullOrWhiteSpace(snap.Tooltip) ? snap.Title : snap.Tooltip;

            switch (snap.Level)
            {
                case WhatsAppHealthLevel.Ok:
                    TxtWhatsAppHealth.Foreground = WaOkBrush;
                    WhatsAppHealthBorder.Background = WaOkBgBrush;
                    WhatsAppHealthBorder.BorderThickness = new Thickness(1);
                    WhatsAppHealthBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208));
                    break;
                case WhatsAppHealthLevel.Warning:
                    TxtWhatsAppHealth.Foreground = WaWarnBrush;
                    WhatsAppHealthBorder.Background = WaWarnBgBrush;
                    WhatsAppHealthBorder.BorderThickness = new Thickness(1);
                    WhatsAppHealthBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 224, 71));
                    break;
                case WhatsAppHealthLevel.Error:
                    TxtWhatsAppHealth.Foreground = WaErrBrush;
                    WhatsAppHealthBorder.Background = WaErrBgBrush;
                    WhatsAppHealthBorder.BorderThickness = new Thickness(1);
                    WhatsAppHealthBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                    break;
                default:
                    WhatsAppHealthBorder.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Remote mode takes the snapshot from the server and applies it directly, bypassing the
        /// local service, and a failed fetch leaves the bar as it was; the local branch applies
        /// nothing itself, so the bar changes only through the Changed subscription.
        /// </summary>
        private async Task RefreshWhatsAppHealthAsync()
        {
            try
            {
                if (AppState.IsRemoteClient)
                {
                    var (ok, remote) = await RemoteApiService.GetWhatsAppHealthSnapshotAsync();
                    if (ok)
                    {
                        // Invoke runs inline when already on the UI thread and marshals the call
                        // otherwise.
                        Dispatcher.Invoke(() => ApplyWhatsAppHealthToTopBar(remote));
                    }
                    return;
                }

                await EvolutionWhatsAppHealthService.RefreshAsync();
            }
            catch { /* sessiz */ }
        }

        /// <summary>Açılıştan kısa süre sonra (Ayarlar henüz yüklenmediyse) bir kez daha güncelle.</summary>
        private async Task RefreshWhatsAppHealthDeferredAsync()
        {
            try
            {
                // Waits six seconds once, then does the same work as RefreshWhatsAppHealthAsync;
                // exceptions, including any from the delay, are swallowed.
                await Task.Delay(TimeSpan.FromSeconds(6));
                if (AppState.IsRemoteClient)
                {
                    var (ok, remote) = await RemoteApiService.GetWhatsAppHealthSnapshotAsync();
                    if (ok)
                    {
                        Dispatcher.Invoke(() => ApplyWhatsAppHealthToTopBar(remote));
                    }
                    return;
                }

                await EvolutionWhatsAppHealthService.RefreshAsync();
            }
            catch { /* sessiz */ }
        }

        /// <summary>
        /// /api/info erişilebilir olsa bile /api/auth/check başarısız olabilir (süre dolmuş, sunucu yeniden başlatıldı).
        /// Önce token geçerliliğini doğrula, gerekirse yeniden bağlanmayı dene.
        /// </summary>
        private async Task RecoverRemoteAfterReachabilityAsync()
        {
            // With a valid token the method refreshes permissions, resyncs the WhatsApp settings
            // and reloads the current page; any other result goes through the reconnect dialog
            // flow, with the guard cleared in finally.
            var auth = await RemoteApiService.CheckAuthAsync();
            if (auth == RemoteApiService.RemoteAuthCheckResult.Ok)
            {
                await RefreshRemotePermissionsAsync();
                try
                {
                    await RemoteApiService.SyncEvolutionSettingsFromRemoteAsync();
                    await EvolutionWhatsAppHealthService.RefreshAsync();
                }
                catch { /* sessiz */ }

                Dispatcher.Invoke(ReloadCurrentPage);
                return;
            }

            _isReconnecting = true;
            try
            {
                await TryReconnectAsync();
            }
            finally
            {
                _isReconnecting = false;
            }
        }

        /// <summary>Uzak sunucuya yeniden bağlanmayı dener. Önce oturum kontrol edilir; başarısız olursa kullanıcıya sorulur.</summary>
        private async Task TryReconnectAsync()
        {
            // Does nothing for local sessions or when no server URL is set.
            if (!AppState.IsRemoteClient || string.IsNullOrEmpty(AppState.RemoteServerUrl)) return;
            try
            {
                // First, a silent check: if the session is still valid, the failure count is reset
                // and the page is refreshed without asking the user anything.
                var check = await RemoteApiService.CheckAuthAsync();
                if (check == RemoteApiService.RemoteAuthCheckResult.Ok)
                {
                    _connectionFailureCount = 0;
                    await RefreshRemotePermissionsAsync();
                    Dispatcher.Invoke(ReloadCurrentPage);
                    return;
                }

                // If the user declines, the count stays at 3 or more, so the next failed tick asks
                // again.
                var result = Dispatcher.Invoke(() => MessageBox.Show("Uzak sunucuya bağlantı koptu. Yeniden bağlanmak ister misiniz?", "M-Storage - Bağlantı Hatası", MessageBoxButton.YesNo, MessageBoxImage.Warning));
                if (result != MessageBoxResult.Yes) return;

                // Makes up to five checks; the first is immediate and the others come 2 seconds
                // apart, about 8 seconds of waiting in all. Unauthorized or Forbidden ends the
                // loop early, since only a new login changes that result.
                for (int i = 0; i < 5; i++)
                {
                    if (i > 0) await Task.Delay(2000);
                    check = await RemoteApiService.CheckAuthAsync();
                    if (check == RemoteApiService.RemoteAuthCheckResult.Ok)
                    {
                        _connectionFailureCount = 0;
                        Dispatcher.Invoke(() => MessageBox.Show("Bağlantı tekrar kuruldu.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information));
                        await RefreshRemotePermissionsAsync();
                        Dispatcher.Invoke(ReloadCurrentPage);
                        return;
                    }
                    if (check == RemoteApiService.RemoteAuthCheckResult.Unauthorized ||
                        check == RemoteApiService.RemoteAuthCheckResult.Forbidden)
                    {
                        break;
                    }
                }

                // check holds the last result here: an auth failure opens the code login dialog,
                // Unreachable shows a network warning, and any other result ends without a
                // message.
                if (check == RemoteApiService.RemoteAuthCheckResult.Unauthorized ||
                    check == RemoteApiService.RemoteAuthCheckResult.Forbidden)
                {
                    var yenilendi = false;
                    // Giriş penceresiyle oturumu yenile.
                    Dispatcher.Invoke(() =>
                    {
                        // ShowDialog blocks inside Invoke until the dialog closes, so yenilendi
                        // already holds the outcome when it is read after Invoke returns.
                        var codeLogin = new CodeLoginWindow { Owner = this };
                        if (codeLogin.ShowDialog() == true)
                        {
                            MessageBox.Show("Bağlantı başarıyla yenilendi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                            _connectionFailureCount = 0;
                            yenilendi = true;
                        }
                    });

                    if (yenilendi)
                    {
                        await RefreshRemotePermissionsAsync();
                        Dispatcher.Invoke(ReloadCurrentPage);
                        return;
                    }
                }
                else if (check == RemoteApiService.RemoteAuthCheckResult.Unreachable)
                {
                    Dispatcher.Invoke(() => MessageBox.Show("Sunucuya şu an ulaşılamıyor. İnternet veya yerel ağ bağlantınızı kontrol edip bir süre sonra tekrar deneyin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning));
                }
            }
            catch { }
        }

        /// <summary>Uzak oturumda sunucudan yetkileri çek ve menü göstergelerini güncelle.</summary>
        private async Task RefreshRemotePermissionsAsync()
        {
            // Uses the same permission mapping as the Loaded handler; a failed call or an
            // unsuccessful reply leaves the current visibility as it is.
            if (!AppState.IsRemoteClient) return;
            try
            {
                var me = await RemoteApiService.GetMeAsync();
                if (!me.success) return;

                AppState.RemoteRole = me.role;
                if (!string.IsNullOrWhiteSpace(me.username))
                {
                    AppState.RemoteUsername = me.username;
                }

                // The flags are copied into locals so the UI delegate does not hold on to the
                // response object.
                var canManageUsers = me.canSeeUsers;
                var canSeeStok = me.canSeeStok;
                Dispatcher.Invoke(() =>
                {
                    TxtKullanici.Text = AppState.RemoteUsername ?? "Uzak kullanıcı";
                    var kullaniciVisibility = canManageUsers ? Visibility.Visible : Visibility.Collapsed;
                    TileKullanici.Visibility = kullaniciVisibility;
                    var stokVisibility = canSeeStok ? Visibility.Visible : Visibility.Collapsed;
                    TileStok.Visibility = stokVisibility;
                    TileCari.Visibility = stokVisibility; // cari modülü stok yetkisine bağlı
                });
            }
            catch { }
        }

        /// <summary>Yeniden bağlanma başarılı olduktan sonra aktif sayfayı yenile (logo, kullanıcı/stok sayfaları vb.).</summary>
        private void ReloadCurrentPage()
        {
            // Replaces the page with a new instance of the same type so it loads its data again;
            // content of any other type stays, and the tile highlight is unchanged because the
            // page type is the same.
            var current = ContentArea.Content;
            if (current is AnasayfaPage) { ContentArea.Content = new AnasayfaPage(); return; }
            if (current is UsersPage) { ContentArea.Content = new UsersPage(); return; }
            if (current is StokPage) { ContentArea.Content = new StokPage(); return; }
            if (current is DepoPage) { ContentArea.Content = new DepoPage(); return; }
            if (current is ArizaPage) { ContentArea.Content = new ArizaPage(); return; }
            if (current is HatirlaticiPage) { ContentArea.Content = new HatirlaticiPage(); return; }
            if (current is CariPage) { ContentArea.Content = new CariPage(); return; }
            if (current is TeklifPage) { ContentArea.Content = new TeklifPage(); return; }
            if (current is SatisPage) { ContentArea.Content = new SatisPage(); return; }
            if (current is RaporPage) { ContentArea.Content = new RaporPage(); return; }
            if (current is LogsPage) { ContentArea.Content = new LogsPage(); return; }
            if (current is AyarlarPage) { ContentArea.Content = new AyarlarPage(); return; }
        }

        /// <summary>
        /// Remote mode only checks that a server URL is set and makes no request; local mode asks
        /// DatabaseContext whether it can connect.
        /// </summary>
        private static (bool canReach, string status) GetDbStatus()
        {
            if (AppState.IsRemoteClient)
            {
                return (AppState.RemoteServerUrl != null, "Uzak sunucu durumu");
            }
            var canReach = DatabaseContext.TryCanConnect();
            return canReach ? (true, "Veritabanı bağlı") : (false, "Veritabanı bağlantısı yok");
        }

        /// <summary>Uzak modda uzak sunucu erişilebilir mi kontrol eder. Sadece /api/info isteğiyle hızlı karar verir.</summary>
        private static async Task<(bool canReach, string status)> GetDbStatusAsync()
        {
            if (AppState.IsRemoteClient)
            {
                var remoteUrl = AppState.RemoteServerUrl;
                if (string.IsNullOrEmpty(remoteUrl))
                {
                    return (false, "Uzak sunucu adresi yok");
                }
                try
                {
                    // A three-second timeout keeps a dead server from holding up the tick for
                    // long; any exception, including a timeout, counts as unreachable, and a
                    // non-success status also counts as unreachable but with its own tooltip text.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                    // TrimEnd removes any trailing slashes from the base, so exactly one slash
                    // comes before api/info.
                    var resp = await client.GetAsync(remoteUrl.TrimEnd('/') + "/api/info");
                    return resp.IsSuccessStatusCode ? (true, "Uzak sunucuya bağlı") : (false, "Uzak sunucu yanıt vermiyor");
                }
                catch
                {
                    return (false, "Uzak sunucuya ulaşılamıyor");
                }
            }
            var canReach = DatabaseContext.TryCanConnect();
            return canReach ? (true, "Veritabanı bağlı") : (false, "Veritabanı bağlantısı yok");
        }

        private static Visibility GetKullaniciVisibility()
        {
            if (AppState.IsRemoteClient)
            {
                // Uzak kullanıcılarda kullanıcı yönetimini yalnızca Admin ve Patron rolleri görür.
                var role = AppState.RemoteRole;
                // Matches roles without regard to case; a null or empty role hides the tile.
                var canManageUsers = !string.IsNullOrEmpty(role) &&
                    (string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(role, "Patron", StringComparison.OrdinalIgnoreCase));
                return canManageUsers ? Visibility.Visible : Visibility.Collapsed;
            }

            var canSeeUsers = LicensePolicy.Current.CanSeeModule(ModuleKey.Kullanici);
            return canSeeUsers ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string GetLisansSureText()
        {
            if (AppState.IsRemoteClient)
            {
                return "Uzak sunucu";
            }

            if (AppState.IsTrialMode)
            {
                // An invalid trial, or one with 0 or fewer days left, shows the ended text;
                // otherwise the text shows the number of days left.
                var (isValid, remainingDays) = TrialStateStore.GetTrialStatus(DeviceId.Get());
                if (!isValid || remainingDays <= 0)
                {
                    return "Deneme bitti";
                }
                return $"{remainingDays} gün deneme";
            }
            if (LicenseValidator.TryValidate(out var info, out _) && info is not null)
            {
                if (!info.BitisTarihi.HasValue) return "Süresiz";
                // Compares dates only: an end date 10 days ahead gives 10, and an end date of
                // today gives 0, which shows the expired text. No valid license at all returns an
                // empty string.
                var kalan = (info.BitisTarihi.Value.Date - DateTime.Today).Days;
                if (kalan <= 0) return "Süre doldu";
                return $"{kalan} gün kaldı";
            }
            return "";
        }

        /// <summary>
        /// Every tile click runs in the same order: TryLeaveAyarlar first, so Cancel keeps the
        /// dirty settings page; then the access check; then a new page instance, even when that
        /// module is already showing; then a tile repaint.
        /// </summary>
        private void BtnAnasayfa_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Anasayfa)) return;
            NavigateToAnasayfa();
            SetActiveButton();
        }

        private void BtnKullanici_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Kullanici)) return;
            ContentArea.Content = new UsersPage();
            SetActiveButton();
        }

        private void BtnStok_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Stok)) return;
            ContentArea.Content = new StokPage();
            SetActiveButton();
        }

        private void BtnDepo_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Depo)) return;
            ContentArea.Content = new DepoPage();
            SetActiveButton();
        }
        private void BtnAriza_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Ariza)) return;
            ContentArea.Content = new ArizaPage();
            SetActiveButton();
        }
        private void BtnHatirlatici_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Hatirlatici)) return;
            ContentArea.Content = new HatirlaticiPage();
            SetActiveButton();
        }
        private void BtnCari_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Cari)) return;
            ContentArea.Content = new CariPage();
            SetActiveButton();
        }
        private void BtnTeklif_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Teklif)) return;
            ContentArea.Content = new TeklifPage();
            SetActiveButton();
        }
        private void BtnSatis_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Satis)) return;
            ContentArea.Content = new SatisPage();
            SetActiveButton();
        }
        private void BtnRapor_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Rapor)) return;
            ContentArea.Content = new RaporPage();
            SetActiveButton();
        }
        private void BtnLogs_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Logs)) return;
            ContentArea.Content = new LogsPage();
            SetActiveButton();
        }
        private void BtnAyarlar_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLeaveAyarlar()) return;
            if (!EnsureModuleAccess(ModuleKey.Ayarlar)) return;
            ContentArea.Content = new AyarlarPage();
            SetActiveButton();
        }

        /// <summary>Oturumu kapatıp <see cref="LoginWindow"/>dan giriş alır (ana pencere kapanır).</summary>
        public async Task LogoutToLoginAsync()
        {
            // The confirmation comes before the unsaved-settings prompt, and cancelling either one
            // returns before any state changes.
            if (MessageBox.Show(
                    "Oturumu kapatılsın mı? «Oturumu açık tut» kaydı silinir; giriş ekranına dönersiniz.",
                    "M-Storage",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            if (!TryLeaveAyarlar())
            {
                return;
            }

            try
            {
                // Called in both modes; ConfigureAwait(true) keeps the continuation on the UI
                // thread, which the window calls below need.
                await RemoteApiService.LogoutAsync().ConfigureAwait(true);
            }
            catch
            {
                /* sessiz */
            }

            if (!AppState.IsRemoteClient && AppState.CurrentUserId.HasValue && !string.IsNullOrWhiteSpace(AppState.CurrentUsername))
            {
                LogHelper.LogLogout(AppState.CurrentUserId.Value, AppState.CurrentUsername!);
            }

            // Clears the stored credentials and every session field in AppState; because
            // IsRemoteClient and CurrentUserId are cleared before Close, the Closed handler sends
            // no second logout and writes no second log entry.
            AutoLoginCredentialsStore.Clear();
            RemoteLoginCredentialsStore.Clear();
            AppState.IsRemoteClient = false;
            AppState.RemoteServerUrl = null;
            AppState.RemoteUsername = null;
            AppState.RemoteToken = null;
            AppState.RemoteRole = null;
            AppState.RemoteParaBirimi = null;
            AppState.CurrentUserId = null;
            AppState.CurrentUsername = null;
            DateTimeHelper.ClearCache();
            ShareService.Instance.StopTunnel();

            // Shows the login window first, then closes this one, whose Closed handler stops the
            // timers and stops the tunnel again.
            new LoginWindow().Show();
            Close();
        }

        /// <summary>
        /// Returns false only on Cancel; Yes saves and No discards before returning true, and a
        /// clean or non-settings page returns true without a prompt.
        /// </summary>
        private bool TryLeaveAyarlar()
        {
            if (ContentArea.Content is AyarlarPage ayarlarPage && ayarlarPage.IsDirty)
            {
                var r = MessageBox.Show("Kaydedilmemiş değişiklikler var. Kaydetmek ister misiniz?", "M-Storage", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel)
                {
                    return false;
                }

                if (r == MessageBoxResult.Yes)
                {
                    ayarlarPage.SaveSettings();
                }
            }
            return true;
        }

        /// <summary>Seçilmiş modüle giriş izni yoksa lisans durumuna göre uyarı verilir.</summary>
        private static bool EnsureModuleAccess(ModuleKey module)
        {
            // When access is denied, the message is picked in this order: no valid license, a
            // license with an explicit module list, a Basic tier, and a generic text as the last
            // case.
            var policy = LicensePolicy.Current;
            if (policy.CanOpenModule(module))
            {
                return true;
            }

            if (!LicenseValidator.TryValidate(out var info, out _))
            {
                MessageBox.Show(
                    "Geçerli bir lisans bulunamadı.\n\nAyarlar → Lisans bölümünden bu bilgisayar için üretilmiş license.lic dosyasını yükleyin.",
                    "Lisans gerekli",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // CanOpenModule has already said no, so a non-null module list means this module is
            // not in it.
            if (info?.EnabledModuleKeys is not null)
            {
                // Lisans modül listesi içeriyor ve bu modül listede yok.
                MessageBox.Show(
                    "Bu modül lisansınızda etkin değil.\n\nYeni modüller için yayıncınızdan güncellenmiş lisans dosyası isteyin.",
                    "Modül etkin değil",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            if (policy.Tier == LicenseTier.Basic)
            {
                MessageBox.Show(
                    "Bu modül Basic lisans paketinde yer almıyor.\n\nKullanmak için lisansınızı yükseltmeniz (Normal / Pro) gerekir.",
                    "Lisans yükseltmesi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            MessageBox.Show(
                "Bu modüle erişim için uygun bir lisans gerekir.",
                "Erişim engellendi",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Makes no access check of its own; the constructor calls it directly, and the home click
        /// handler checks access before calling it.
        /// </summary>
        private void NavigateToAnasayfa()
        {
            ContentArea.Content = new AnasayfaPage();
            SetActiveButton();
        }

        private void MenuItem_OpenModuleInNewWindow_Click(object sender, RoutedEventArgs e)
        {
            // Walks from the menu item to its context menu to the element that opened it; a
            // different structure does nothing.
            if (sender is not MenuItem mi
                || mi.Parent is not ContextMenu cm
                || cm.PlacementTarget is not FrameworkElement target)
            {
                return;
            }

            // The target's Tag is parsed as a ModuleKey without regard to case; a missing or
            // unparseable tag does nothing.
            if (target.Tag is string tag && Enum.TryParse(tag, ignoreCase: true, out ModuleKey key))
            {
                OpenModuleInNewWindow(key);
            }
        }

        private void OpenModuleInNewWindow(ModuleKey key)
        {
            if (!EnsureModuleAccess(key)) return;

            // Brings back the window already open for this key; if that throws, the entry is
            // dropped and a new window is created below.
            if (_openModuleWindows.TryGetValue(key, out var existing))
            {
                try
                {
                    if (existing.WindowState == WindowState.Minimized)
                    {
                        existing.WindowState = WindowState.Normal;
                    }

                    existing.Activate();
                    return;
                }
                catch
                {
                    _openModuleWindows.Remove(key);
                }
            }

            var page = CreateModulePage(key);
            var host = new ModuleHostWindow(key, page)
            {
                Owner = this
            };
            // Removing the entry on Closed lets the next request for this key create a new window.
            host.Closed += (_, _) => _openModuleWindows.Remove(key);
            _openModuleWindows[key] = host;
            host.Show();
        }

        /// <summary>
        /// Throws for any value outside the twelve module keys, which only happens when a parsed
        /// tag names a key that is not listed here.
        /// </summary>
        private static UserControl CreateModulePage(ModuleKey key) => key switch
        {
            ModuleKey.Anasayfa => new AnasayfaPage(),
            ModuleKey.Kullanici => new UsersPage(),
            ModuleKey.Stok => new StokPage(),
            ModuleKey.Depo => new DepoPage(),
            ModuleKey.Ariza => new ArizaPage(),
            ModuleKey.Hatirlatici => new HatirlaticiPage(),
            ModuleKey.Cari => new CariPage(),
            ModuleKey.Teklif => new TeklifPage(),
            ModuleKey.Satis => new SatisPage(),
            ModuleKey.Rapor => new RaporPage(),
            ModuleKey.Logs => new LogsPage(),
            ModuleKey.Ayarlar => new AyarlarPage(),
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, null)
        };

        /// <summary>
        /// Keeps the toggle and the popup in step: when the popup closes on its own, the toggle is
        /// unchecked, and its Unchecked handler then sets IsOpen to false on a popup that is
        /// already closed.
        /// </summary>
        private void BtnPaylasim_Checked(object sender, RoutedEventArgs e)
        {
            PaylasimPopup.IsOpen = true;
        }

        private void BtnPaylasim_Unchecked(object sender, RoutedEventArgs e)
        {
            PaylasimPopup.IsOpen = false;
        }

        private void PaylasimPopup_Closed(object? sender, EventArgs e)
        {
            BtnPaylasim.IsChecked = false;
        }

        /// <summary>
        /// Frozen brushes cannot be changed and can be shared across threads, which lets the static
        /// tones be shared by every window.
        /// </summary>
        private static SolidColorBrush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static NavTone Tone(int rest, int active, int accent)
            => new(Freeze(Rgb(rest)), Freeze(Rgb(active)), Freeze(Rgb(accent)));

        /// <summary>
        /// Splits 0xRRGGBB into bytes, for example 0x123456 gives 0x12, 0x34 and 0x56; bits above
        /// the lowest 24 are dropped.
        /// </summary>
        private static Color Rgb(int value) => Color.FromRgb(
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF));

        /// <summary>
        /// A tile is active only when its page type is in ContentArea; modules open in separate
        /// windows don't light up a tile.
        /// </summary>
        private void UpdateTileActiveState()
        {
            PaintTile(TileAnasayfa, ContentArea.Content is AnasayfaPage, ToneAnasayfa);
            PaintTile(TileKullanici, ContentArea.Content is UsersPage, ToneKullanici);
            PaintTile(TileStok, ContentArea.Content is StokPage, ToneStok);
            PaintTile(TileDepo, ContentArea.Content is DepoPage, ToneDepo);
            PaintTile(TileAriza, ContentArea.Content is ArizaPage, ToneAriza);
            PaintTile(TileHatirlatici, ContentArea.Content is HatirlaticiPage, ToneHatirlatici);
            PaintTile(TileCari, ContentArea.Content is CariPage, ToneCari);
            PaintTile(TileTeklif, ContentArea.Content is TeklifPage, ToneTeklif);
            PaintTile(TileSatis, ContentArea.Content is SatisPage, ToneSatis);
            PaintTile(TileRapor, ContentArea.Content is RaporPage, ToneRapor);
            PaintTile(TileLogs, ContentArea.Content is LogsPage, ToneLogs);
            PaintTile(TileAyarlar, ContentArea.Content is AyarlarPage, ToneAyarlar);
        }

        /// <summary>
        /// Only the background depends on the active state; the border, text and icons look the
        /// same either way.
        /// </summary>
        private static void PaintTile(Button tile, bool active, NavTone tone)
        {
            tile.Background = active ? tone.Active : tone.Rest;
            tile.BorderBrush = tone.Accent;
            tile.Foreground = NavTextBrush;
            // Ikonlar vurgu rengiyle boyanir.
            ColorIcons(tile, tone.Accent);
        }

        private void SetActiveButton()
        {
            UpdateTileActiveState();
        }

        /// <summary>
        /// Before Loaded, the button's template has not built its child visuals yet, so a one-shot
        /// handler waits for Loaded and removes itself. If the tile is painted several times before
        /// it loads, each call adds a handler; they run in order, so the last fill wins.
        /// </summary>
        private static void ColorIcons(Button button, Brush fill)
        {
            if (!button.IsLoaded)
            {
                RoutedEventHandler? handler = null;
                handler = (_, _) =>
                {
                    button.Loaded -= handler;
                    ApplyIconFill(button, fill);
                };
                button.Loaded += handler;
                return;
            }
            ApplyIconFill(button, fill);
        }

        /// <summary>
        /// Searches the visual tree depth first and gives every Path the fill; it does not look
        /// inside a Path it has already coloured.
        /// </summary>
        private static void ApplyIconFill(DependencyObject root, Brush fill)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is System.Windows.Shapes.Path p)
                {
                    p.Fill = fill;
                    continue;
                }
                ApplyIconFill(child, fill);
            }
        }
    }
}
