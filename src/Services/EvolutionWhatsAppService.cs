/*
 * Sends WhatsApp text messages through an Evolution API server whose address, key, instance and
 * default recipient come from settings. Every send goes through SendTextInternalAsync, which uses
 * one shared HttpClient and checks the license and settings. If the connection fails and a local
 * server is expected, it starts the local runner and retries once. Every attempt that reaches the
 * API is reported to EvolutionWhatsAppHealthService. ProcessOutboxAsync drains queued reminder
 * messages one at a time. ListChatsAsync fetches chats and, on a not-found style error, restarts
 * the local server and polls again. In remote-client mode, GetEffectiveBaseUrlForHttpCalls
 * rewrites a loopback address to the central server's host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElroVio.Data;
using ElroVio.License;

namespace ElroVio.Services;

/// <summary>Evolution API üzerinden WhatsApp (metin) gönderimi.</summary>
public static class EvolutionWhatsAppService
{
    /// <summary>
    /// Setting keys read through SettingsHelper; the health service reads KeyApiKey and KeyInstance
    /// directly as well.
    /// </summary>
    public const string KeyEnabled = "evolution_whatsapp_enabled";
    public const string KeyBaseUrl = "evolution_base_url";
    public const string KeyApiKey = "evolution_api_key";
    public const string KeyInstance = "evolution_instance";
    public const string KeyTargetPhone = "evolution_target_phone";

    /// <summary>
    /// Reused for all sends and chat listing. The 5-minute pooled connection lifetime makes
    /// SocketsHttpHandler open fresh connections periodically, and the 90-second timeout covers
    /// slow sends.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });
        client.Timeout = TimeSpan.FromSeconds(90);
        return client;
    }

    /// <summary>
    /// Stricter than IsEvolutionApiLayerConfigured: it also requires a target phone that still has
    /// digits after normalization.
    /// </summary>
    public static bool IsConfigured()
    {
        string baseUrl = TrimBaseUrl(SettingsHelper.Get(KeyBaseUrl));
        string inst = (SettingsHelper.Get(KeyInstance) ?? "").Trim();
        string phone = NormalizePhoneDigits(SettingsHelper.Get(KeyTargetPhone));
        string apiKey = SettingsHelper.Get(KeyApiKey) ?? "";
        return !string.IsNullOrEmpty(baseUrl) && !string.IsNullOrEmpty(inst) && !string.IsNullOrEmpty(phone)
               && !string.IsNullOrEmpty(apiKey);
    }

    /// <summary>Kaydedilmiş sunucu adresi + anahtar + oturum adı (telefon şart değil; toplu / grup sohbeti için).</summary>
    public static bool IsEvolutionApiLayerConfigured()
    {
        string baseUrl = TrimBaseUrl(SettingsHelper.Get(KeyBaseUrl));
        string inst = (SettingsHelper.Get(KeyInstance) ?? "").Trim();
        string apiKey = SettingsHelper.Get(KeyApiKey) ?? "";
        return !string.IsNullOrEmpty(baseUrl) && !string.IsNullOrEmpty(inst) && !string.IsNullOrEmpty(apiKey);
    }

    /// <summary>
    /// Needs no default phone, because outbox rows carry their own recipient.
    /// </summary>
    public static bool IsMessagingConfigured()
    {
        return IsEvolutionApiLayerConfigured();
    }

    /// <summary>
    /// Only the exact string "1" counts as enabled.
    /// </summary>
    public static bool IsEnabled()
        => string.Equals(SettingsHelper.Get(KeyEnabled), "1", StringComparison.Ordinal);

    /// <summary>
    /// Sunucu, anahtar ve instance kayıtlıysa <c>evolution_whatsapp_enabled</c> ayarını açar.
    /// </summary>
    public static void EnsureWhatsAppEnabledWhenApiConfigured()
    {
        // Only ever switches the flag on; it never clears it when settings are incomplete.
        if (!IsEvolutionApiLayerConfigured())
            return;
        SettingsHelper.Set(KeyEnabled, "1");
    }

    /// <summary>
    /// Bu hatırlatma için WhatsApp gönderiminin lisansa ve ayarlara göre durumunu açıklar.
    /// Gerçek gönderim <see cref="ProcessOutboxAsync"/> kuyruğunda yapılır.
    /// </summary>
    /// <returns>Kullanıcıya; nedeni açıklayan tek paragraf, gerekmiyorsa <c>null</c>.</returns>
    public static string? GetReminderWhatsAppScheduleHint(string targetPhoneDigits, string description)
    {
        // Returns null when there is no usable recipient or the description is blank, so the
        // caller shows no hint for reminders without WhatsApp.
        string digits = NormalizeRecipient(targetPhoneDigits);
        string safeDesc = (description ?? "").Trim();
        if (string.IsNullOrEmpty(digits) || string.IsNullOrEmpty(safeDesc))
            return null;

        if (!LicensePolicy.Current.CanUseWhatsApp)
            return "Bu lisans WhatsApp (Evolution) özelliğini içermiyor; hatırlatma zamanı gelince mesaj gönderilmez.\n\nYeni bir lisans dosyasında «WhatsApp» seçeneği açılmalıdır.";

        // May persist the enabled flag as a side effect of asking for a hint.
        EnsureWhatsAppEnabledWhenApiConfigured();

        if (!IsEvolutionApiLayerConfigured())
        {
            return "WhatsApp için Evolution sunucu bilgileri eksik görünüyor; hatırlatma zamanı gelince mesaj gönderilemez.\n\nAyarlar → Evolution bölümünden sunucu adresi, API anahtarı ve instance adını kontrol edin.";
        }

        return "Hatırlatma zamanı geldiğinde (uygulama açıkken ve Evolution hazırken) WhatsApp mesajı gönderilir. " +
               "Başka ekranda çalışırken de arka planda denenir.";
    }

    /// <summary>Kuyruğu işler: başarıda kayıt silinir ve hatırlatma bildirildi olarak işaretlenir; başarısızlık kaydedilir, vazgeçildiğinde hatırlatma da işaretlenir.</summary>
    public static async Task ProcessOutboxAsync()
    {
        // Without a license or settings the queue is left untouched for a later call.
        if (!LicensePolicy.Current.CanUseWhatsApp)
            return;
        if (!IsMessagingConfigured())
            return;

        var pending = ReminderWhatsAppOutboxHelper.ListPending(40);
        // Rows are sent sequentially, each awaited before the next, so one slow send delays the
        // rest of the batch.
        foreach (var row in pending)
        {
            try
            {
                var (ok, err) = await SendTextInternalAsync(row.MessageBody, row.PhoneDigits).ConfigureAwait(false);
                if (ok)
                {
                    // The row is deleted before the reminder is marked. Rows without a reminder id
                    // are simply removed.
                    ReminderWhatsAppOutboxHelper.Delete(row.Id);
                    if (!row.ReminderId.HasValue)
                        continue;
                    ReminderHelper.MarkWhatsappNotified(row.ReminderId.Value);
                }
                else
                {
                    // The linked reminder is marked as given up only when RecordFailure returns
                    // true; otherwise nothing more happens to the row here.
                    if (ReminderWhatsAppOutboxHelper.RecordFailure(row.Id, err))
                    {
                        if (row.ReminderId.HasValue)
                            ReminderHelper.MarkWhatsAppGiveUp(row.ReminderId.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is handled like a failed send, using its message, so one bad row
                // does not stop the loop.
                if (ReminderWhatsAppOutboxHelper.RecordFailure(row.Id, ex.Message))
                {
                    if (row.ReminderId.HasValue)
                        ReminderHelper.MarkWhatsAppGiveUp(row.ReminderId.Value);
                }
            }
        }
    }

    public static async Task<(bool Ok, string? Error)> SendTestMessageAsync()
    {
        // Uses local time, formatted as day.month.year hours:minutes:seconds.
        string msg = $"M-Storage test mesajı — {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
        // A null override makes the send use the target phone from settings.
        return await SendTextInternalAsync(msg, overridePhoneDigits: null).ConfigureAwait(false);
    }

    /// <param name="overridePhoneDigits">Verilirse ayarlardaki hedef numara yerine kullanılır.</param>
    private static async Task<(bool Ok, string? Error)> SendTextInternalAsync(string messageText, string? overridePhoneDigits)
    {
        if (!LicensePolicy.Current.CanUseWhatsApp)
            return (false, "Bu lisans WhatsApp (Evolution) özelliğini içermiyor.");

        string baseUrl = GetEffectiveBaseUrlForHttpCalls();
        string instance = (SettingsHelper.Get(KeyInstance) ?? "").Trim();
        string apiKey = SettingsHelper.Get(KeyApiKey) ?? "";
        // Only null falls back to the setting. An empty override is normalized to "" and fails the
        // recipient check below.
        string phone = NormalizeRecipient(overridePhoneDigits ?? SettingsHelper.Get(KeyTargetPhone));
        // The first missing value is reported. These early returns do not notify the health
        // service.
        if (string.IsNullOrEmpty(baseUrl))
            return (false, "Sunucu adresi boş.");
        if (string.IsNullOrEmpty(instance))
            return (false, "Instance adı boş.");
        if (string.IsNullOrEmpty(apiKey))
            return (false, "API anahtarı kayıtlı değil.");
        if (string.IsNullOrEmpty(phone))
            return (false, "Alıcı telefon / sohbet boş veya geçersiz.");

        var client = new EvolutionApiClient(Http, baseUrl, apiKey);
        var (ok, err) = await client.SendTextAsync(instance, phone, messageText).ConfigureAwait(false);

        // Recovery happens only on the main machine, only when the error text looks like a
        // connection failure, and only when the local service is expected. After a successful
        // start, the base URL is resolved again and the send is retried once.
        if (!ok && !AppState.IsRemoteClient && BaglantiKurulamadi(err) && EvolutionLocalRunnerService.YerelServisBekleniyor())
        {
            var (started, startErr) = await EvolutionLocalRunnerService.StartAsync().ConfigureAwait(false);
            if (started)
            {
                var clientAfter = new EvolutionApiClient(Http, GetEffectiveBaseUrlForHttpCalls(), apiKey);
                (ok, err) = await clientAfter.SendTextAsync(instance, phone, messageText).ConfigureAwait(false);
            }
            else
            {
                // Replaces the original connection error; the start error, if any, is appended
                // after a blank line.
                err = "WhatsApp servisi bu bilgisayarda çalışmıyor ve otomatik başlatılamadı. Ayarlar > WhatsApp bölümünden «Evolution’u kur/çalıştır» butonuna basıp QR kodu okutun." +
                      (string.IsNullOrWhiteSpace(startErr) ? "" : "\n\n" + startErr);
            }
        }

        // Reached by the first attempt and by any retry, so the health view sees the final
        // outcome.
        EvolutionWhatsAppHealthService.NotifyDeliveryResult(ok, err);
        return (ok, err);
    }

    /// <summary>
    /// Case-insensitive match on any of four substrings. Null or empty input returns false.
    /// </summary>
    private static bool BaglantiKurulamadi(string? err)
    {
        if (string.IsNullOrEmpty(err)) return false;
        return err.Contains("reddett", StringComparison.OrdinalIgnoreCase)
            || err.Contains("refused", StringComparison.OrdinalIgnoreCase)
            || err.Contains("bağlantı kurulamadı", StringComparison.OrdinalIgnoreCase)
            || err.Contains("No connection", StringComparison.OrdinalIgnoreCase);
    }

    internal static string TrimBaseUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        string s = raw.Trim();
        return s.TrimEnd('/');
    }

    /// <summary>İstemci modunda kayıtlı localhost adresini ana sunucu IP'si ile değiştirir.</summary>
    public static string GetEffectiveBaseUrlForHttpCalls()
    {
        string raw = TrimBaseUrl(SettingsHelper.Get(KeyBaseUrl));
        // Outside remote-client mode, or with no server URL, the saved address is used unchanged.
        if (!AppState.IsRemoteClient || string.IsNullOrWhiteSpace(AppState.RemoteServerUrl))
            return raw;

        try
        {
            // The trailing slash only ensures the URL parses; just the host is taken from it.
            var serverUri = new Uri(AppState.RemoteServerUrl.TrimEnd('/') + "/");
            string serverHost = serverUri.Host;
            // With no saved address, the central server's host is combined with the configured
            // runner port.
            if (string.IsNullOrWhiteSpace(raw))
                return $"http://{serverHost}:{EvolutionLocalRunnerService.GetConfiguredHostApiPort()}";

            var configured = new Uri(raw.Contains("://", StringComparison.Ordinal) ? raw : "http://" + raw);
            if (!configured.IsLoopback)
                return TrimBaseUrl(raw); // zaten yerel olmayan adres → olduğu gibi kullan

            // Localhost adresi → merkez IP'si ile değiştir
            int port = configured.Port > 0 ? configured.Port : EvolutionLocalRunnerService.GetConfiguredHostApiPort();
            return $"http://{serverHost}:{port}";
        }
        catch
        {
            // Any parse failure falls back to the saved address.
            return raw;
        }
    }

    public static string NormalizePhoneDigits(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Keeps digits only. "0532 123 45 67" gives "05321234567" (11 digits, leading 0), which
        // becomes "905321234567". "532 123 4567" (10 digits starting with 5) gets the same result.
        // Other lengths are returned as bare digits, for example "+90 532 123 4567" gives
        // "905321234567" unchanged.
        string d = new string(raw.Where(char.IsDigit).ToArray());
        if (d.Length == 0) return "";
        if (d.Length == 11 && d.StartsWith('0'))              // 0 5xxx → 90 5xxx
            d = "90" + d[1..];
        else if (d.Length == 10 && d[0] == '5')               // 5xxx → 90 5xxx
            d = "90" + d;
        return d;
    }

    public static string NormalizeRecipient(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        string t = raw.Trim();
        // Anything containing '@' is treated as a full chat id and passed through trimmed, without
        // digit normalization.
        if (t.Contains('@'))
            return t;
        return NormalizePhoneDigits(t);
    }

    public static async Task<(bool Ok, List<EvolutionChatInfo> Chats, string? Error)> ListChatsAsync(CancellationToken ct = default)
    {
        var empty = new List<EvolutionChatInfo>();
        if (!LicensePolicy.Current.CanUseWhatsApp)
            return (false, empty, "Bu lisans WhatsApp özelliğini içermiyor.");

        EnsureWhatsAppEnabledWhenApiConfigured();

        if (!IsEvolutionApiLayerConfigured())
            return (false, empty,
                "WhatsApp / Evolution ayarları eksik. Ayarlar > WhatsApp bölümünden bağlanın.");

        // The start result is ignored; if it failed, the list request below produces the error.
        if (!AppState.IsRemoteClient && EvolutionLocalRunnerService.YerelServisBekleniyor())
        {
            await EvolutionLocalRunnerService.StartAsync().ConfigureAwait(false); // hata olursa aşağıdaki istek kendi hatasını gösterir
        }

        var baseUrl = GetEffectiveBaseUrlForHttpCalls();
        string instance = (SettingsHelper.Get(KeyInstance) ?? "").Trim();
        string apiKey = SettingsHelper.Get(KeyApiKey) ?? "";
        var client = new EvolutionApiClient(Http, baseUrl, apiKey);
        var (ok, chats, err) = await client.ListChatsAsync(instance, ct).ConfigureAwait(false);
        if (ok)
            return (true, chats, null);
        // Only a local, expected server that answers with a 404, "Cannot GET" or "not found" style
        // error triggers the restart path.
        if (!AppState.IsRemoteClient && EvolutionLocalRunnerService.YerelServisBekleniyor()
            && (err?.Contains("404", StringComparison.Ordinal) == true
                || err?.Contains("Cannot GET", StringComparison.OrdinalIgnoreCase) == true
                || err?.Contains("not found", StringComparison.OrdinalIgnoreCase) == true))
        {
            // Eski sunucu süreçleri route'u bilmeyebilir; uyumluluk için bir kez Evolution sürecini yeniden başlat.
            var (restarted, restartErr) = await EvolutionLocalRunnerService.StartAsync(null, true).ConfigureAwait(false);
            if (restarted)
            {
                // Polls up to 12 times, 500 ms apart (about 6 seconds). It stops early on success
                // or when the error is no longer a 404, "Connection Closed" or "kapalı" one, since
                // those are treated as the server still starting. Cancelling ct throws out of
                // Task.Delay.
                for (int i = 0; i < 12; i++)
                {
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    var a2 = new EvolutionApiClient(Http, GetEffectiveBaseUrlForHttpCalls(), apiKey);
                    var (ok2, chats2, err2) = await a2.ListChatsAsync(instance, ct).ConfigureAwait(false);
                    if (ok2)
                        return (true, chats2, null);
                    err = err2;
                    if (err2?.Contains("404", StringComparison.Ordinal) != true
                        && err2?.Contains("Connection Closed", StringComparison.OrdinalIgnoreCase) != true
                        && err2?.Contains("kapalı", StringComparison.OrdinalIgnoreCase) != true)
                        break;
                }
            }
            else if (!string.IsNullOrWhiteSpace(restartErr))
            {
                // A failed restart's message replaces the list error only when it is non-blank.
                err = restartErr;
            }
        }

        // The generic text is used only when no error message was captured.
        return (false, empty, err ?? "Sohbet listesi alınamadı.");
    }
}
