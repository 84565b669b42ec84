/*
 * Supplies the current time: for a remote client it comes from the server's /api/server-time
 * endpoint, and otherwise from the local clock. The async method fetches the server value and
 * caches it together with the UTC instant it arrived. Both the async and sync readers then add the
 * UTC time elapsed since that instant, so the cached value keeps advancing without new requests.
 * The sync readers and format helpers never fetch, so they return local time until the async
 * method has succeeded once, and ClearCache makes the next async call fetch again.
 */
using ElroVio.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ElroVio.Helpers;

/// <summary>
/// Tarih/saat işlemleri için yardımcı sınıf.
/// Remote modda sunucu zamanını kullanır — istemci sistem saatinden etkilenmez.
/// </summary>
public static class DateTimeHelper
{
    /// <summary>
    /// Server time as last received, paired with _cacheTime, the UTC instant it arrived; null means
    /// nothing has been cached yet.
    /// </summary>
    private static DateTime? _cachedServerTime;
    private static DateTime _cacheTime;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    /// <summary>Remote modda sunucudan zaman alır. 30 saniye cache'lenir; cache dolunca sunucuya istek atar.</summary>
    public static async Task<DateTime> GetServerTimeAsync()
    {
        if (AppState.IsRemoteClient && _cachedServerTime.HasValue && (DateTime.UtcNow - _cacheTime) < CacheDuration)
        {
            // Example: a cached 10:00:00 fetched 12 seconds ago yields 10:00:12; the 30-second
            // window only limits how long this extrapolation is used before the server is asked
            // again.
            var elapsed = DateTime.UtcNow - _cacheTime;
            return _cachedServerTime.Value.Add(elapsed);
        }

        // Local mode never touches the cache or the network.
        if (!AppState.IsRemoteClient)
            return DateTime.Now;

        try
        {
            // A new client is created per call with a 5-second timeout; a timeout, network error
            // or malformed JSON lands in the empty catch and falls through to local time.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var token = AppState.RemoteToken;
            if (!string.IsNullOrEmpty(token))
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // A trailing slash on the configured URL is removed so the path joins with exactly one
            // slash; a null URL leaves only the relative path.
            var baseUrl = (AppState.RemoteServerUrl ?? "").TrimEnd('/');
            var response = await client.GetAsync($"{baseUrl}/api/server-time");
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                // The "time" value must be a JSON string that parses as a date; RoundtripKind
                // keeps a UTC or offset marker in the result's Kind instead of dropping it.
                if (doc.RootElement.TryGetProperty("time", out var prop) &&
                    prop.ValueKind == System.Text.Json.JsonValueKind.String &&
                    DateTime.TryParse(prop.GetString(), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var serverTime))
                {
                    _cachedServerTime = serverTime;
                    _cacheTime = DateTime.UtcNow;
                    return serverTime;
                }
            }
        }
        catch { }

        // Failed fetches are not cached, so every call after a failure tries the server again, and
        // a remote client meanwhile gets local time.
        return DateTime.Now;
    }

    /// <summary>Senkron versiyon — Remote modda cache'lenmiş sunucu zamanını döndürür. Cache yoksa yerel saat.</summary>
    public static DateTime GetServerTime()
    {
        // Unlike the async version there is no 30-second limit here, so a cached value keeps being
        // extrapolated however old it is.
        if (AppState.IsRemoteClient && _cachedServerTime.HasValue)
        {
            var elapsed = DateTime.UtcNow - _cacheTime;
            return _cachedServerTime.Value.Add(elapsed);
        }
        return DateTime.Now;
    }

    /// <summary>SQLite tarih formatı: "yyyy-MM-dd HH:mm:ss"</summary>
    public static string GetServerTimeSqlite() =>
        GetServerTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Görünüm formatı: "dd.MM.yyyy HH:mm"</summary>
    public static string GetServerTimeFormatted() =>
        GetServerTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>Görünüm formatı: "dd.MM.yyyy"</summary>
    public static string GetServerDateFormatted() =>
        GetServerTime().ToString("dd.MM.yyyy");

    /// <summary>Cache'i temizler.</summary>
    public static void ClearCache()
    {
        _cachedServerTime = null;
        _cacheTime = DateTime.MinValue;
    }
}
