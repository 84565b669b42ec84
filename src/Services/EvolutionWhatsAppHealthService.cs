/*
 * Keeps one shared WhatsApp health snapshot (level, title, tooltip) that is rebuilt from two
 * inputs: the last Evolution instance fetch done by RefreshAsync, and send outcomes pushed in
 * through NotifyDeliveryResult. Both entry points store their data under the Gate lock and then
 * call RecomputeSnapshot. That method checks license, configuration, fetch result, a recent
 * dead-session failure and finally the connection state string, in that order, to pick a message.
 * Changed fires only when the level or title differs from the previous snapshot, so tooltip-only
 * updates are stored silently.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElroVio.Data;
using ElroVio.License;

namespace ElroVio.Services;

/// <summary>
/// Level and Title decide whether Changed is raised; Tooltip carries the longer advice text and
/// never triggers a notification by itself.
/// </summary>
public readonly record struct WhatsAppHealthSnapshot(WhatsAppHealthLevel Level, string Title, string Tooltip);

/// <summary>
/// WhatsApp durum özetini gerçek Evolution durumu ve gönderim geçmişine göre günceller.
/// </summary>
public static class EvolutionWhatsAppHealthService
{
    /// <summary>
    /// Guards every mutable static field below; readers and writers all take this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static WhatsAppHealthSnapshot _snapshot = new(WhatsAppHealthLevel.Hidden, "", null);

    /// <summary>
    /// Result of the latest RefreshAsync call; cleared when WhatsApp is unlicensed or the API layer
    /// is not configured.
    /// </summary>
    private static bool _apiFetchOk;
    private static EvolutionInstanceInfo? _apiInfo;
    private static string? _apiError;

    /// <summary>
    /// Send history fed by NotifyDeliveryResult; RecomputeSnapshot compares these two times to
    /// decide whether the last send succeeded.
    /// </summary>
    private static DateTime? _lastSendFailUtc;
    private static bool _lastFailLooksLikeDeadSession;
    private static DateTime? _lastSendOkUtc;

    public static WhatsAppHealthSnapshot Snapshot
    {
        get
        {
            lock (Gate)
                return _snapshot;
        }
    }

    /// <summary>Gönderim sonucu (<see cref="EvolutionWhatsAppService.SendTestMessageAsync" />).</summary>
    public static void NotifyDeliveryResult(bool ok, string? error)
    {
        // A success clears the dead-session flag but keeps _lastSendFailUtc, so the Ok tooltip can
        // still compare the two timestamps.
        lock (Gate)
        {
            if (ok)
            {
                _lastSendOkUtc = DateTime.UtcNow;
                _lastFailLooksLikeDeadSession = false;
            }
            else
            {
                _lastSendFailUtc = DateTime.UtcNow;
                _lastFailLooksLikeDeadSession = error != null && DeadSessionLikely(error);
            }
        }

        RecomputeSnapshot();
    }

    /// <summary>
    /// Returns true when any of four case-insensitive substring checks matches, or when both words
    /// of a two-word pair appear anywhere in the text. Blank input returns false.
    /// </summary>
    private static bool DeadSessionLikely(string err)
    {
        if (string.IsNullOrWhiteSpace(err))
            return false;

        string t = err;
        return t.Contains("Connection Closed", StringComparison.OrdinalIgnoreCase)
               || t.Contains("connection closed", StringComparison.OrdinalIgnoreCase)
               || (t.Contains("oturum", StringComparison.OrdinalIgnoreCase) && t.Contains("kapalı", StringComparison.OrdinalIgnoreCase))
               || (t.Contains("session", StringComparison.OrdinalIgnoreCase) && t.Contains("closed", StringComparison.OrdinalIgnoreCase));
    }

    public static Task RefreshAsync(CancellationToken ct = default) => RefreshCoreAsync(ct);

    private static async Task RefreshCoreAsync(CancellationToken ct)
    {
        // Without license or API settings, no HTTP call is made and the fetch state is reset, so
        // the next recompute falls to the Hidden branches.
        if (!LicensePolicy.Current.CanUseWhatsApp || !EvolutionWhatsAppService.IsEvolutionApiLayerConfigured())
        {
            lock (Gate)
            {
                _apiFetchOk = false;
                _apiInfo = null;
                _apiError = null;
            }

            RecomputeSnapshot();
            return;
        }

        var baseUrl = EvolutionWhatsAppService.GetEffectiveBaseUrlForHttpCalls();
        var apiKey = SettingsHelper.Get(EvolutionWhatsAppService.KeyApiKey) ?? "";
        // A missing or blank instance setting falls back to "elrovio".
        var instance = (SettingsHelper.Get(EvolutionWhatsAppService.KeyInstance) ?? "elrovio").Trim();
        // Covers a setting that is all whitespace, which becomes empty after Trim.
        if (string.IsNullOrWhiteSpace(instance))
            instance = "elrovio";

        // A short 12-second timeout keeps a status probe from blocking for the shared sender
        // client's 90 seconds.
        var client = new EvolutionApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(12) }, baseUrl, apiKey);
        var (ok, info, err) = await client.FetchInstanceAsync(instance, ct).ConfigureAwait(false);

        lock (Gate)
        {
            _apiFetchOk = ok;
            _apiInfo = info;
            _apiError = err;
        }

        RecomputeSnapshot();
    }

    /// <summary>
    /// The snapshot is built inside one lock and swapped in under a second lock. Changed is invoked
    /// after both locks are released, so handlers can read Snapshot without deadlocking.
    /// </summary>
    private static void RecomputeSnapshot()
    {
        WhatsAppHealthSnapshot next;
        lock (Gate)
        {
            if (!LicensePolicy.Current.CanUseWhatsApp)
            {
                next = new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Hidden, "", null);
            }
            else if (!EvolutionWhatsAppService.IsEvolutionApiLayerConfigured())
            {
                next = new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Hidden, "", null);
            }
            else if (!_apiFetchOk)
            {
                // Falls back to a generic text when the fetch failed without an error message.
                string msg = string.IsNullOrWhiteSpace(_apiError) ? "Evolution API yanıt vermedi." : _apiError!;
                next = new WhatsAppHealthSnapshot(
                    WhatsAppHealthLevel.Error,
                    "WhatsApp: Evolution ulaşılamıyor",
                    msg + "\n\nAyarlardan «Evolution’u kur/çalıştır» ile WhatsApp servisini açın ve adresin doğru olduğunu kontrol edin.");
            }
            else if (_apiInfo == null)
            {
                next = new WhatsAppHealthSnapshot(
                    WhatsAppHealthLevel.Warning,
                    "WhatsApp: durum okunamadı",
                    "Ayarlar → Evolution bölümünden instance ve API anahtarını kontrol edin.");
            }
            else
            {
                string state = (_apiInfo.ConnectionStatus ?? "").Trim();
                string stateLower = state.ToLowerInvariant();
                bool ownerKnown = !string.IsNullOrWhiteSpace(_apiInfo.OwnerJid);

                // A dead-session send failure overrides an apparently healthy state for 25
                // minutes. For example, with a failure at 10:00 and state "open", a recompute at
                // 10:20 shows the warning and one at 10:30 shows Ok. The comparison uses UTC, so
                // clock zone changes do not matter.
                const int FailureHorizonMin = 25;
                if (_lastFailLooksLikeDeadSession
                    && _lastSendFailUtc.HasValue
                    && (DateTime.UtcNow - _lastSendFailUtc.Value).TotalMinutes <= FailureHorizonMin
                    && (stateLower.Contains("open") || ownerKnown))
                {
                    next = new WhatsAppHealthSnapshot(
                        WhatsAppHealthLevel.Warning,
                        "WhatsApp: gönderim kopuk olabilir",
                        "Sunucu bağlı görünse de son mesajlar iletilemedi. Ayarlar → «WhatsApp oturumunu kapat» ve ardından «QR üret / yenile».\n\n"
                        + "Telefon uzun süre internete bağlı olmayınca WhatsApp oturumu düşebilir; bu Meta/WhatsApp kısıtıdır.");
                }
                else if (stateLower.Contains("close") || stateLower.Contains("disconnected") || stateLower.Contains("logout"))
                {
                    next = new WhatsAppHealthSnapshot(
                        WhatsAppHealthLevel.Warning,
                        "WhatsApp bağlantısı kapalı",
                        "Ayarlar → Evolution → «QR üret / yenile» ile yeniden eşleştirin.");
                }
                else if (stateLower.Contains("connect"))
                {
                    next = new WhatsAppHealthSnapshot(
                        WhatsAppHealthLevel.Warning,
                        "WhatsApp bağlanıyor…",
                        "Bir süre sonra durum kendiliğinden güncellenir; takılırsa Evolution konteynerini yeniden başlatın.");
                }
                else if (stateLower.Contains("open") || ownerKnown)
                {
                    string tail = "Evolution oturumu görünürde hazır. Hatırlatma mesajları için telefonun zaman zaman internete bağlı olması gerekir; uzun süre çevrimdışı kalırsa oturum düşebilir.";
                    // Appended only when both timestamps exist and the success is newer. A success
                    // with no recorded failure adds nothing.
                    if (_lastSendOkUtc.HasValue && _lastSendFailUtc.HasValue && _lastSendOkUtc.GetValueOrDefault() > _lastSendFailUtc.GetValueOrDefault())
                        tail += " Son gönderim başarılı.";
                    next = new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Ok, "WhatsApp: bağlı", tail);
                }
                else if (string.IsNullOrEmpty(state))
                {
                    next = new WhatsAppHealthSnapshot(
                        WhatsAppHealthLevel.Warning,
                        "WhatsApp: durum belirsiz",
                        "Ayarlar → Evolution bölümünden bağlantıyı kontrol edin.");
                }
                else
                {
                    // Unrecognised non-empty states are shown verbatim in the title.
                    next = new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Warning, "WhatsApp: " + state, "Ayarlar → Evolution.");
                }
            }
        }

        bool changed;
        lock (Gate)
        {
            // Only Level and Title are compared, so a change to the tooltip alone raises no event.
            changed = _snapshot.Level != next.Level || _snapshot.Title != next.Title;
            _snapshot = next;
        }

        if (changed)
            Changed?.Invoke();
    }

    public static event Action? Changed;
}
