/*
 * Talks to an Evolution API server over HTTP to send WhatsApp text messages, fetch instance state,
 * create or pair an instance by QR, log out and list chats. Each public method first checks
 * IsValid, builds its request through Create (trimmed base URL plus endpoint path, with the apikey
 * header), sends it through the shared HttpClient and reports the outcome as a tuple with an ok
 * flag and an error text. Failed HTTP responses are usually turned into readable text by
 * FormatEvolutionHttpError. QR responses pass through ParseBestQrPayload. ConnectQrAsync can call
 * LogoutInstanceAsync and then retry once.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElroVio.Services;

/// <summary>Evolution API v2 (Baileys) ile metin gönderimi — resmi REST yolları ve body şekillerine uyumlu.</summary>
public sealed class EvolutionApiClient
{
    /// <summary>
    /// Supplied by the caller and used for every request; this class never creates or replaces it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _apiKey;

    /// <param name="http">Önceden yapılandırılmış HTTP istemcisi.</param>
    public EvolutionApiClient(HttpClient http, string? baseUrl, string? apiKey)
    {
        _http = http;
        // Trailing slashes are trimmed because every endpoint path starts with '/', so " base/ "
        // becomes "base" and joins as "base/message/..." with no double slash.
        _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        _apiKey = apiKey ?? "";
    }

    /// <summary>
    /// Both base URL and key must be non-empty; every public request method returns its "settings
    /// missing" error when this is false.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrEmpty(_baseUrl) && !string.IsNullOrEmpty(_apiKey);

    /// <summary>
    /// The key travels in a custom apikey header, added without header-format validation. The
    /// caller owns the returned message and disposes it with using.
    /// </summary>
    private HttpRequestMessage Create(HttpMethod method, string path)
    {
        var r = new HttpRequestMessage(method, _baseUrl + path);
        r.Headers.TryAddWithoutValidation("apikey", _apiKey);
        return r;
    }

    /// <summary>Örnek: POST /message/sendText/{instance} + zorunlu: number (QR / bağlı telefon ile aynı format).</summary>
    public async Task<(bool ok, string? err)> SendTextAsync(
        string instance,
        string numberDigits,
        string text,
        CancellationToken ct = default)
    {
        // Checks run in a fixed order, so with bad settings and an empty text the settings error
        // is the one returned.
        if (!IsValid)
            return (false, "Evolution API ayarları eksik.");
        if (string.IsNullOrWhiteSpace(instance))
            return (false, "Instance adı boş.");
        if (string.IsNullOrWhiteSpace(numberDigits))
            return (false, "Alıcı numara boş.");
        if (string.IsNullOrWhiteSpace(text))
            return (false, "Mesaj boş.");

        // The instance name is trimmed and URL-escaped so that spaces or slashes in it stay inside
        // one path segment.
        using var req = Create(HttpMethod.Post, "/message/sendText/" + Uri.EscapeDataString(instance.Trim()));
        // The text is sent twice: as a top-level "text" field and inside a nested "textMessage"
        // object. The number is sent trimmed but otherwise as given.
        var body = new Dictionary<string, object?>
        {
            ["number"] = numberDigits.Trim(),
            ["text"] = text,
            ["textMessage"] = new Dictionary<string, string?> { ["text"] = text },
        };
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, which derives from
            // OperationCanceledException, so both timeouts and caller cancellation land here.
            return (false,
                "Evolution API yanıt vermedi (istek iptal / süre doldu). Sunucu takılı, ağ kesik veya WhatsApp oturumu kopmuş olabilir.\n\n" +
                "Ayarlardan «Evolution’u kur/çalıştır» ile WhatsApp servisini yeniden açın; telefonda bağlı cihazları kontrol edip «QR üret / yenile» ile tekrar eşleştirin.");
        }
        catch (HttpRequestException Hex)
        {
            return (false, "Ağ hatası (Evolution’a ulaşılamıyor olabilir): " + Hex.Message);
        }
        catch (Exception Ex)
        {
            // Other exceptions are classified by their message text. A message containing
            // "timeout", "canceled" or "iptal" in any case gets the timeout advice, and anything
            // else is passed through unchanged.
            var m = Ex.Message ?? "";
            if (m.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                || m.Contains("canceled", StringComparison.OrdinalIgnoreCase)
                || m.Contains("iptal", StringComparison.OrdinalIgnoreCase))
            {
                return (false,
                    "Evolution API yanıt vermedi (zaman aşımı veya iptal). Bağlantı kopmuş veya sunucu yanıt vermiyor olabilir; Evolution’ı yeniden başlatıp QR ile tekrar bağlanın.");
            }

            return (false, Ex.Message);
        }

        // The body is read before the status check because the error formatter needs it. On
        // success its content is ignored.
        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
            return (true, null);
        return (false, FormatEvolutionHttpError(resp.StatusCode, txt));
    }

    /// <summary>Evolution / WhatsApp tarafından dönen hataları mesaj ekranında okunaklı gösterir.</summary>
    internal static string FormatEvolutionHttpError(HttpStatusCode status, string body)
    {
        // Null or blank bodies become "", which makes JsonDocument.Parse throw; the catch below
        // absorbs that, so msg stays null.
        var source = string.IsNullOrWhiteSpace(body) ? "" : body.Trim();
        // Only the fallback message uses the shortened body. For example, a 500-character body
        // becomes its first 380 characters plus "…", while the regex checks below still see the
        // full text.
        var shortBody = source.Length > 380 ? source[..380] + "…" : source;
        string? msg = null;
        // The message is taken from response.message when response is an object, or from response
        // itself when it is a string. The top-level message is used only if neither gives
        // non-blank text.
        try
        {
            using var doc = JsonDocument.Parse(source);
            var root = doc.RootElement;
            if (root.TryGetProperty("response", out var resp))
            {
                if (resp.ValueKind == JsonValueKind.Object && resp.TryGetProperty("message", out var m))
                    msg = m.GetString();
                else if (resp.ValueKind == JsonValueKind.String)
                    msg = resp.GetString();
            }

            if (string.IsNullOrWhiteSpace(msg) && root.TryGetProperty("message", out var m2))
                msg = m2.GetString();
        }
        catch
        {
            // ignore parse errors
        }

        // A null msg still leaves " " plus the raw body, so the patterns below also match text
        // that appears only in unparsed JSON.
        var combined = msg + " " + source;
        if (Regex.IsMatch(combined, "connection\\s*closed", RegexOptions.IgnoreCase))
        {
            return
                "WhatsApp oturumu Evolution tarafında kapalı (Connection Closed). Bu genelde telefonda oturum düştüğünde veya Evolution yeniden başladığında olur.\n\n" +
                "Telefonda WhatsApp’ı açıp interneti kontrol edin; Ayarlar’daki durum bazen «open» görünse de gönderim için QR ile yeniden bağlanmayı deneyin veya Evolution konteynerini yeniden başlatın.\n\n" +
                $"Teknik: HTTP {(int)status}";
        }

        // Matches phrases such as "not logged in", any "logout", or "session ... closed". It runs
        // after the connection-closed check, so that check wins when both match.
        if (Regex.IsMatch(combined, "not.*logged|logout|session.*closed", RegexOptions.IgnoreCase))
        {
            return
                "WhatsApp oturumu geçersiz veya çıkış yapılmış görünüyor. QR ile yeniden bağlanın.\n\n" +
                $"Teknik: HTTP {(int)status}";
        }

        // Example: status 400 with body {"error":"x"} yields "HTTP 400: {"error":"x"}".
        return $"HTTP {(int)status}: {shortBody}";
    }

    public async Task<(bool ok, EvolutionInstanceInfo? info, string? err)> FetchInstanceAsync(
        string instanceName,
        CancellationToken ct = default)
    {
        if (!IsValid)
            return (false, null, "Evolution API ayarları eksik.");

        // The whole instance list is fetched, and the matching instance is chosen from it on the
        // client side.
        using var req = Create(HttpMethod.Get, "/instance/fetchInstances");
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception Ex)
        {
            return (false, null, Ex.Message);
        }

        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return (false, null, $"HTTP {(int)resp.StatusCode}: {txt}");

        try
        {
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            JsonElement item;
            if (root.ValueKind == JsonValueKind.Array)
            {
                // Scans for an object whose name equals instanceName ignoring case. The first
                // object seen is kept as a fallback, so with [A, B] and name "b" the result is B,
                // and with name "c" it is A. Non-object entries are skipped, and an array with no
                // objects gives "not found".
                var found = false;
                item = default;
                foreach (var el in root.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object)
                        continue;
                    var n = el.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
                    if (string.Equals(n, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        item = el;
                        found = true;
                        break;
                    }

                    if (!found)
                    {
                        item = el;
                        found = true;
                    }
                }

                if (!found)
                    return (false, null, "Instance bulunamadı.");
            }
            else if (root.ValueKind == JsonValueKind.Object)
                item = root;
            else
                return (false, null, "Geçersiz yanıt (instance).");

            // A single-object response is used as is, with no name check.
            return (true, EvolutionInstanceInfo.FromJson(item), null);
        }
        catch (Exception Ex)
        {
            return (false, null, Ex.Message);
        }
    }

    // Evolution createInstance accepts qrcode in body and can return the pairing code in the create response itself.
    public async Task<(bool ok, EvolutionQrInfo? qr, string? err)> CreateInstanceWithQrAsync(
        string instanceName,
        CancellationToken ct = default)
    {
        if (!IsValid)
            return (false, null, "Evolution API ayarları eksik.");

        using var req = Create(HttpMethod.Post, "/instance/create");
        // Asks the server to create a Baileys instance with QR generation enabled, so the pairing
        // data can come back in this same response.
        var createBody = new
        {
            instanceName = instanceName,
            qrcode = true,
            integration = "WHATSAPP-BAILEYS",
        };
        req.Content = new StringContent(JsonSerializer.Serialize(createBody), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (false, null, "Evolution «create» isteği zaman aşımına uğradı.");
        }
        catch (Exception Ex)
        {
            return (false, null, Ex.Message);
        }

        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return (false, null, FormatEvolutionHttpError(resp.StatusCode, txt));

        try
        {
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            // A nested qrcode object with a payload is preferred. Otherwise ParseBestQrPayload
            // tries that object again and then falls back to reading the root itself.
            if (root.TryGetProperty("qrcode", out var qrEl) && qrEl.ValueKind == JsonValueKind.Object)
            {
                var topQr = EvolutionQrInfo.FromJson(qrEl);
                if (topQr.HasAnyPayload)
                    return (true, topQr, null);
            }

            var qr0 = ParseBestQrPayload(root);
            return qr0.HasAnyPayload
                ? (true, qr0, null)
                : (false, null, "QR bulunamadı (yanıtta base64 / kod yok).");
        }
        catch (Exception Ex)
        {
            return (false, null, Ex.Message);
        }
    }

    /// <summary>
    /// Public entry point; attempt 0 allows the single logout-and-retry pass below.
    /// </summary>
    public Task<(bool ok, EvolutionQrInfo? qr, string? err)> ConnectQrAsync(string instanceName, CancellationToken ct = default)
        => ConnectQrInnerAsync(instanceName, ct, attempt: 0);

    private async Task<(bool ok, EvolutionQrInfo? qr, string? err)> ConnectQrInnerAsync(
        string instanceName,
        CancellationToken ct,
        int attempt)
    {
        if (!IsValid)
            return (false, null, "Evolution API ayarları eksik.");

        // Unlike the send, logout and chat methods, this path escapes the name without trimming
        // it.
        using var req = Create(HttpMethod.Get, "/instance/connect/" + Uri.EscapeDataString(instanceName));
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (false, null, "WhatsApp servisi «connect» isteğine yanıt vermedi. «Evolution’u kur/çalıştır» ile servisin açık olduğunu kontrol edin.");
        }
        catch (Exception Ex)
        {
            return (false, null, Ex.Message);
        }

        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return (false, null, FormatEvolutionHttpError(resp.StatusCode, txt));

        try
        {
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            var qr = ParseBestQrPayload(root);
            if (qr.HasAnyPayload)
                return (true, qr, null);

            // Instance still "open" but no QR material: logout + retry once.
            if (attempt == 0 && InstanceReportsOpenWithoutPairing(root))
            {
                await LogoutInstanceAsync(instanceName, ct).ConfigureAwait(false);
                await Task.Delay(1500, ct).ConfigureAwait(false);
                return await ConnectQrInnerAsync(instanceName, ct, attempt: 1).ConfigureAwait(false);
            }

            // Second pass with the session still open: the user is asked to close the session
            // manually instead of retrying again.
            if (attempt >= 1 && InstanceReportsOpenWithoutPairing(root))
            {
                return (false, null,
                    "Oturum hâlâ açık görünüyor; QR üretmiyor. «WhatsApp oturumunu kapat»a basın, sonra «QR üret / yenile»yi deneyin.");
            }

            // Raw responses longer than 220 characters are cut to 220 plus "…" for the message.
            var clip = txt.Length > 220 ? txt[..220] + "…" : txt;
            return (false, null,
                "Yanıtta QR / eşleştirme verisi yok.\n\n" +
                "Bağlı bir oturum varsa önce «WhatsApp oturumunu kapat» ile kesin, sonra «QR üret / yenile» deneyin.\n\n" +
                "Sunucu özeti: " + clip);
        }
        catch (Exception Ex)
        {
            return (false, null, Ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when root.instance is an object whose string state is "open" or
    /// "connected", ignoring case. Any missing or differently typed field gives false.
    /// </summary>
    private static bool InstanceReportsOpenWithoutPairing(JsonElement root)
    {
        if (!root.TryGetProperty("instance", out var inst) || inst.ValueKind != JsonValueKind.Object)
            return false;
        if (!inst.TryGetProperty("state", out var stEl) || stEl.ValueKind != JsonValueKind.String)
            return false;
        var st = stEl.GetString() ?? "";
        return st.Equals("open", StringComparison.OrdinalIgnoreCase)
               || st.Equals("connected", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also called internally by ConnectQrInnerAsync between connect attempts.
    /// </summary>
    public async Task<(bool ok, string? err)> LogoutInstanceAsync(string instanceName, CancellationToken ct = default)
    {
        if (!IsValid)
            return (false, "Evolution API ayarları eksik.");
        if (string.IsNullOrWhiteSpace(instanceName))
            return (false, "Instance adı boş.");

        using var req = Create(HttpMethod.Delete, "/instance/logout/" + Uri.EscapeDataString(instanceName.Trim()));
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (false, "Logout isteği zaman aşımına uğradı.");
        }
        catch (Exception Ex)
        {
            return (false, Ex.Message);
        }

        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
            return (true, null);
        // A 404 also counts as success, so logging out an instance the server does not know
        // reports ok.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return (true, null);
        return (false, FormatEvolutionHttpError(resp.StatusCode, txt));
    }

    /// <summary>
    /// Bağlı instance'ın sohbet listesini döner (kişiler + gruplar). Evolution v2.
    /// alanlar: id (örn. <c>905xxxx@s.whatsapp.net</c> veya <c>xxx@g.us</c>), name, isGroup.
    /// </summary>
    public async Task<(bool ok, List<EvolutionChatInfo> items, string? err)> ListChatsAsync(
        string instance,
        CancellationToken ct = default)
    {
        // On every failure path the same empty list is returned instead of null, so callers can
        // enumerate items without a null check.
        var empty = new List<EvolutionChatInfo>();
        if (!IsValid)
            return (false, empty, "Evolution API ayarları eksik.");
        if (string.IsNullOrWhiteSpace(instance))
            return (false, empty, "Instance adı boş.");

        using var req = Create(HttpMethod.Get, "/chat/findChats/" + Uri.EscapeDataString(instance.Trim()));
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception Ex)
        {
            return (false, empty, Ex.Message);
        }

        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return (false, empty, FormatEvolutionHttpError(resp.StatusCode, txt));

        try
        {
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            JsonElement arr;
            // Accepts either a bare array or an object with a "chats" array. Any other shape is
            // treated as success with no chats.
            if (root.ValueKind == JsonValueKind.Array)
                arr = root;
            else if (root.TryGetProperty("chats", out var chatsEl) && chatsEl.ValueKind == JsonValueKind.Array)
                arr = chatsEl;
            else
                return (true, empty, null);

            var list = new List<EvolutionChatInfo>();
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                    continue;
                // Entries that are not objects, or that have a missing or blank id, are skipped.
                var id = el.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "").Trim() : "";
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                var name = el.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "").Trim() : "";
                // A chat is a group if isGroup is the JSON literal true or its id ends with
                // "@g.us". A string "true" does not count, but the suffix check can still mark it
                // as a group.
                var isGroup = el.TryGetProperty("isGroup", out var grEl) && grEl.ValueKind == JsonValueKind.True;
                if (!isGroup)
                    isGroup = id.EndsWith("@g.us", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(name))
                    name = id.Contains('@') ? id.Split('@')[0] : id;
                list.Add(new EvolutionChatInfo(id, name, isGroup));
            }

            return (true, list, null);
        }
        catch (Exception Ex)
        {
            return (false, empty, Ex.Message);
        }
    }

    /// <summary>
    /// Prefers a nested qrcode object that yields a payload. Otherwise the root element is read
    /// with the same FromJson, so flat responses are covered too.
    /// </summary>
    private static EvolutionQrInfo ParseBestQrPayload(JsonElement root)
    {
        if (root.TryGetProperty("qrcode", out var qrEl) && qrEl.ValueKind == JsonValueKind.Object)
        {
            var nested = EvolutionQrInfo.FromJson(qrEl);
            if (nested.HasAnyPayload)
                return nested;
        }

        return EvolutionQrInfo.FromJson(root);
    }
}

/// <summary>Bir WhatsApp sohbeti veya grubu özeti — UI listesinde gruplar &quot;Grup · …&quot; önekiyle gösterilir.</summary>
public sealed record EvolutionChatInfo(string Id, string Name, bool IsGroup)
{
    /// <summary>
    /// Example: a group named "Aile" displays as "Grup · Aile", and a person's chat shows the name
    /// alone.
    /// </summary>
    public string DisplayText => IsGroup ? "Grup · " + Name : Name;

    /// <summary>
    /// Joins name, id and a type keyword so one text search can match any of them. Person chats
    /// carry both "kisi" and "kişi", so either spelling matches.
    /// </summary>
    public string SearchText => $"{Name} {Id} {(IsGroup ? "grup" : "kisi kişi")}";
}
