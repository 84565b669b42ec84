/*
 * Wraps the remote server's HTTP API for the desktop client. Each method builds a URL from
 * AppState.RemoteServerUrl and sends it through one shared HttpClient, with the bearer token read
 * from AppState.RemoteToken at send time. Every send goes through SendWithRetryAsync, which builds
 * a new request for each attempt and returns null once transient failures use up the attempts, so
 * callers read null as "unreachable". Most methods turn any failure into a false flag, null or
 * fixed text instead of throwing. GetMeAsync and CheckAuthAsync share one /api/me parser, and
 * SyncEvolutionSettingsFromRemoteAsync copies server settings into AppState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Media;
using ElroVio.Data;

namespace ElroVio.Services
{
    public static partial class RemoteApiService
    {
        /// <summary>
        /// The client's default headers are never changed. Per-request headers come from
        /// BuildRequest, so a token change in AppState takes effect on the next send.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient();

        /// <summary>
        /// Called once per attempt, because an HttpRequestMessage can be sent only once. The
        /// Authorization header is added only when a token is set, so calls made before login go
        /// out without it. Any content is attached as the same instance on every attempt.
        /// </summary>
        private static HttpRequestMessage BuildRequest(HttpMethod method, string url, HttpContent content = null)
        {
            var msg = new HttpRequestMessage(method, url);
            var token = AppState.RemoteToken;
            if (!string.IsNullOrEmpty(token))
            {
                msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            if (content != null)
                msg.Content = content;
            return msg;
        }

        /// <summary>
        /// Trailing slashes are trimmed so that appending "/api/..." does not produce a double
        /// slash; a URL ending in "/" or "//" loses them all. A null server URL becomes "", and
        /// each method that uses BaseUrl checks it with IsNullOrEmpty before sending.
        /// </summary>
        private static string BaseUrl => (AppState.RemoteServerUrl ?? "").TrimEnd('/');

        /// <summary>
        /// Uzak istemci: ağ veya ucada geçici TaskCanceledException — bir kez tekrarla (tekrarlı ankete gerek kalmasın).
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithRetryAsync(
            Func<HttpRequestMessage> buildRequest,
            int maxAttempts = 2)
        {
            var attempt = 1;
            // With the default of 2, a transient failure on the first attempt waits 600 ms and
            // tries once more, and a failure on the second returns null. Only HttpRequestException
            // and TaskCanceledException are retried, so other exceptions reach the caller's own
            // catch. An error status such as 401 or 500 is not an exception, so that response is
            // returned at once without a retry.
            for (; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using var req = buildRequest();
                    try
                    {
                        // The response goes back to the caller, which checks its status and reads
                        // the body.
                        return await SharedClient.SendAsync(req);
                    }
                    finally
                    {
                        // The content is shared by every attempt, so it is detached before the request is disposed.
                        req.Content = null;
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    // On the last attempt the exception is swallowed, so callers see a null
                    // response rather than an exception.
                    if (attempt >= maxAttempts)
                        return null;
                    // The pause is fixed and does not grow between attempts.
                    await Task.Delay(600);
                }
            }
            // Reached only when maxAttempts is below 1. For 1 or more, the last iteration either
            // returns a response, returns null from the catch or throws.
            return null;
        }

        /// <summary>
        /// Each verb helper passes a lambda, so every attempt gets a new message for the same URL.
        /// </summary>
        private static Task<HttpResponseMessage> GetWithRetryAsync(string url, int maxAttempts = 2)
            => SendWithRetryAsync(() => BuildRequest(HttpMethod.Get, url), maxAttempts);

        /// <summary>
        /// POST, PUT and PATCH pass one HttpContent instance to every attempt. This works because
        /// SendWithRetryAsync detaches the content before the request is disposed.
        /// </summary>
        private static Task<HttpResponseMessage> PostWithRetryAsync(string url, HttpContent content, int maxAttempts = 2)
            => SendWithRetryAsync(() => BuildRequest(HttpMethod.Post, url, content), maxAttempts);

        private static Task<HttpResponseMessage> PutWithRetryAsync(string url, HttpContent content, int maxAttempts = 2)
            => SendWithRetryAsync(() => BuildRequest(HttpMethod.Put, url, content), maxAttempts);

        private static Task<HttpResponseMessage> PatchWithRetryAsync(string url, HttpContent content, int maxAttempts = 2)
            => SendWithRetryAsync(() => BuildRequest(HttpMethod.Patch, url, content), maxAttempts);

        private static Task<HttpResponseMessage> DeleteWithRetryAsync(string url, int maxAttempts = 2)
            => SendWithRetryAsync(() => BuildRequest(HttpMethod.Delete, url), maxAttempts);

        /// <summary>
        /// Outputs start as null or false, so they are cleared whenever this returns false. The
        /// username counts only when it is a JSON string, and success means a non-blank username.
        /// Malformed JSON, a non-object root, or a role or flag of the wrong JSON type throws
        /// inside the try and gives false.
        /// </summary>
        private static bool TryParseMeResponseBody(string json, out string username, out string role, out bool canSeeUsers, out bool canSeeStok)
        {
            username = null;
            role = null;
            canSeeUsers = false;
            canSeeStok = false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("username", out var uEl) && uEl.ValueKind == JsonValueKind.String)
                    username = uEl.GetString();
                // A missing key gives null. A number or other non-string value makes GetString
                // throw, and that fails the whole parse.
                string Str(string k) => root.TryGetProperty(k, out var x) ? x.GetString() : null;
                role = Str("role");
                var hasSee = root.TryGetProperty("canSeeUsers", out var cuEl);
                var hasStok = root.TryGetProperty("canSeeStok", out var csEl);
                // A flag the server sends wins over the role. The role-based helpers are used only
                // when the key is absent. For example, {"username":"u1","role":"Depo"} yields
                // canSeeUsers false and canSeeStok true.
                canSeeUsers = hasSee ? cuEl.GetBoolean() : RemoteCanSeeUsersFromRole(role);
                canSeeStok = hasStok ? csEl.GetBoolean() : RemoteCanSeeStokFromRole(role);
                return !string.IsNullOrWhiteSpace(username);
            }
            catch { return false; }
        }

        /// <summary>
        /// The role is trimmed and compared case-insensitively, so " admin " qualifies. A null,
        /// empty or whitespace-only role gives false.
        /// </summary>
        private static bool RemoteCanSeeUsersFromRole(string role)
        {
            if (string.IsNullOrEmpty(role)) return false;
            var t = role.Trim();
            return string.Equals(t, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Patron", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same matching as the users check with five accepted roles; any other role, or
        /// an empty one, gives false.
        /// </summary>
        private static bool RemoteCanSeeStokFromRole(string role)
        {
            if (string.IsNullOrEmpty(role)) return false;
            var t = role.Trim();
            return string.Equals(t, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Patron", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Depo", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Muhasebe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Kullanıcı", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sunucu URL'ine GET /api/users ile kullanıcı listesini çeker. Başarılı olursa (true, liste), değilse (false, null).</summary>
        public static async Task<(bool success, List<UserInfo> list)> GetUsersAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl)) return (false, null);
            try
            {
                // Fetches up to 5000 users starting at row 0 in one request. Users past that count
                // are not fetched.
                var url = BaseUrl + "/api/users?skip=0&take=5000";
                var resp = await GetWithRetryAsync(url);
                if (resp == null) return (false, null);
                // A 403 ends the same way as any other non-success status: (false, null).
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) return (false, null);
                if (!resp.IsSuccessStatusCode) return (false, null);
                var json = await resp.Content.ReadAsStringAsync();
                // Matching is case-insensitive, so camelCase or PascalCase keys both map onto
                // JsonUser's properties.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var jsonUsers = JsonSerializer.Deserialize<List<JsonUser>>(json, opts);
                // A body of literal JSON null deserializes to null and is reported as success with
                // an empty list.
                if (jsonUsers == null) return (true, new List<UserInfo>());
                var rowNum = 1;
                // rowNum is captured and incremented as ToList runs the Select in order, so SiraNo
                // numbers rows 1, 2, 3 in server order. Null username, role and date become "",
                // while Ad, Soyad and Telefon pass through unchanged. IsLicenseUser marks the
                // entry whose Id is -1.
                var list = jsonUsers.Select(u => new UserInfo(u.Id, u.Username ?? "", u.Role ?? "", u.CreatedAtFormatted ?? "", u.Ad, u.Soyad, u.Telefon)
                {
                    SiraNo = rowNum++,
                    IsLicenseUser = u.Id == -1,
                }).ToList();
                return (true, list);
            }
            catch { return (false, null); }
        }

        /// <summary>Sunucudaki ayarlar tablosundaki şirket önizlemesi. Başarılı olursa (true, firmaAdi, yetkiliKisi, telefon, paraBirimi), değilse (false, ...).</summary>
        public static async Task<(bool success, string firmaAdi, string yetkiliKisi, string telefon, string paraBirimi)> GetSettingsAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl)) return (false, null, null, null, null);
            try
            {
                var url = BaseUrl + "/api/settings";
                var resp = await GetWithRetryAsync(url);
                if (resp == null || !resp.IsSuccessStatusCode) return (false, null, null, null, null);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing key gives null, but a non-string, non-null value throws, and the
                // method then returns the all-null failure tuple.
                string Str(string k) => root.TryGetProperty(k, out var v) ? v.GetString() : null;
                return (true, Str("firma_adi"), Str("yetkili_kisi"), Str("telefon"), Str("para_birimi"));
            }
            catch { return (false, null, null, null, null); }
        }

        /// <summary>Sunucu URL'ine POST /api/settings ile ayarları gönderir. Şirket önizlemesi dahil tüm alanlar gönderilebilir.</summary>
        public static async Task<bool> SaveSettingsAsync(string firmaAdi, string yetkiliKisi, string telefon, string paraBirimi,
            string firmaAdres, string firmaVergiDairesi, string firmaVergiNo, string firmaEposta,
            string firmaWeb, string firmaFax, string firmaIl, string firmaIlce)
        {
            if (string.IsNullOrEmpty(BaseUrl)) return false;
            try
            {
                // With no naming policy set, the anonymous members become JSON keys exactly as
                // written, in snake_case. Null arguments are sent as JSON null.
                var body = JsonSerializer.Serialize(new
                {
                    firma_adi = firmaAdi,
                    yetkili_kisi = yetkiliKisi,
                    telefon,
                    para_birimi = paraBirimi,
                    firma_adres = firmaAdres,
                    firma_vergi_dairesi = firmaVergiDairesi,
                    firma_vergi_no = firmaVergiNo,
                    firma_eposta = firmaEposta,
                    firma_web = firmaWeb,
                    firma_fax = firmaFax,
                    firma_il = firmaIl,
                    firma_ilce = firmaIlce
                });
                var stringContent = new StringContent(body, Encoding.UTF8, "application/json");
                var url = BaseUrl + "/api/settings";
                var resp = await PostWithRetryAsync(url, stringContent);
                if (resp == null || !resp.IsSuccessStatusCode) return false;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // A 2xx status is not enough: the body must contain "ok": true. A missing "ok"
                // gives false. A non-boolean "ok" or a non-JSON body throws and also gives false.
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch { return false; }
        }

        /// <summary>Sunucu URL'ine GET /api/settings ile tüm ayarları getirir. Başarılı olursa (JsonDocument, dispose çağıran) veya null.</summary>
        public static async Task<JsonDocument> GetSettingsRawAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl)) return null;
            try
            {
                var url = BaseUrl + "/api/settings";
                var resp = await GetWithRetryAsync(url);
                if (resp == null || !resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync();
                // The document is returned without being disposed. The caller owns it, as
                // SyncEvolutionSettingsFromRemoteAsync does with its finally.
                return JsonDocument.Parse(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Sunucu JSON anahtarları snake_case (firma_adi). Bazı middleware/reverse proxy camelCase'e çevirmiş olabilir;
        /// bu durumda firmaAdi benzeri alias deneriz.
        /// </summary>
        private static string SnakeKeyToCamelCaseAlias(string snakeKey)
        {
            // Example: "evolution_host_api_port" splits into evolution, host, api and port and
            // becomes "evolutionHostApiPort". The first part keeps its case. Empty parts from
            // doubled or edge underscores are dropped, so "_a__b" gives "aB". A key with no
            // underscore comes back unchanged, which TryGetJsonPropertyFlexible uses to skip a
            // second lookup.
            var parts = snakeKey.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1) return snakeKey;
            var sb = new StringBuilder(parts[0]);
            for (var i = 1; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p.Length == 0) continue;
                sb.Append(char.ToUpperInvariant(p[0]));
                if (p.Length > 1) sb.Append(p.AsSpan(1));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tries the exact snake key first and then the camelCase alias, so "firma_adi" also finds
        /// "firmaAdi". Both lookups are case-sensitive, so "FirmaAdi" is not found.
        /// </summary>
        private static bool TryGetJsonPropertyFlexible(JsonElement root, string snakeKey, out JsonElement el)
        {
            if (root.TryGetProperty(snakeKey, out el)) return true;
            var camel = SnakeKeyToCamelCaseAlias(snakeKey);
            if (string.Equals(snakeKey, camel, StringComparison.Ordinal)) return false;
            return root.TryGetProperty(camel, out el);
        }

        /// <summary>
        /// Always returns a non-null string. A missing key, JSON null, an object or an array all
        /// give "". Numbers keep their raw JSON text (8080 gives "8080", 1.50 gives "1.50"), and
        /// booleans become "true" or "false". Because a missing key and an empty value look the
        /// same here, callers that must tell them apart check presence separately.
        /// </summary>
        private static string GetJsonStrFlexible(JsonElement root, string snakeKey)
        {
            if (!TryGetJsonPropertyFlexible(root, snakeKey, out var v)) return "";
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => "",
            };
        }

        /// <summary>
        /// Uzak istemci açılışında / otomatik sync'te: WhatsApp Evolution alanlarını JSON ayarlarından AppState'e yazar.
        /// </summary>
        public static async Task SyncEvolutionSettingsFromRemoteAsync()
        {
            // Does nothing on a non-remote client or when the settings can't be fetched, leaving
            // AppState unchanged.
            if (!AppState.IsRemoteClient) return;
            var doc = await GetSettingsRawAsync();
            if (doc == null) return;
            try
            {
                var root = doc.RootElement;
                // The server sends every value as a string ("1", "8080"); numbers and booleans are
                // read the same way. Each field is overwritten only when its key is present, so a
                // missing key keeps the current value.
                string S(string k) => GetJsonStrFlexible(root, k).Trim();
                // "1", or "true" in any case, counts as true. Anything else, including "0", "yes"
                // and "", counts as false.
                bool B(string k) => S(k) is "1" || string.Equals(S(k), "true", StringComparison.OrdinalIgnoreCase);
                // A missing or non-integer value gives 0, so the port checks below treat an absent
                // value and a bad one the same way.
                int I(string k) => int.TryParse(S(k), out var n) ? n : 0;
                if (TryGetJsonPropertyFlexible(root, "evolution_whatsapp_enabled", out _)) AppState.EvolutionWhatsAppEnabled = B("evolution_whatsapp_enabled");
                if (TryGetJsonPropertyFlexible(root, "evolution_base_url", out _)) AppState.EvolutionBaseUrl = S("evolution_base_url");
                if (TryGetJsonPropertyFlexible(root, "evolution_api_key", out _)) AppState.EvolutionApiKey = S("evolution_api_key");
                if (TryGetJsonPropertyFlexible(root, "evolution_instance", out _)) AppState.EvolutionInstance = S("evolution_instance");
                if (TryGetJsonPropertyFlexible(root, "evolution_target_phone", out _)) AppState.EvolutionTargetPhone = S("evolution_target_phone");
                if (TryGetJsonPropertyFlexible(root, "evolution_local_enabled", out _)) AppState.EvolutionLocalEnabled = B("evolution_local_enabled");
                if (TryGetJsonPropertyFlexible(root, "evolution_local_workdir", out _)) AppState.EvolutionLocalWorkdir = S("evolution_local_workdir");
                // A zero, negative or unreadable port is ignored and the existing port is kept.
                if (I("evolution_host_api_port") > 0) AppState.EvolutionHostApiPort = I("evolution_host_api_port");
                if (I("evolution_host_frontend_port") > 0) AppState.EvolutionHostFrontendPort = I("evolution_host_frontend_port");
                if (TryGetJsonPropertyFlexible(root, "evolution_docker_frontend_enabled", out _)) AppState.EvolutionDockerFrontendEnabled = B("evolution_docker_frontend_enabled");

                // The WhatsApp code reads the evolution_* settings, so the host's values are kept
                // there too (as AyarlarPage's remote copy does).
                foreach (var key in new[] { "evolution_whatsapp_enabled", "evolution_base_url", "evolution_api_key", "evolution_instance",
                             "evolution_target_phone", "evolution_host_api_port" })
                    if (TryGetJsonPropertyFlexible(root, key, out _))
                        SettingsHelper.Set(key, S(key));
            }
            finally
            {
                // Disposed in finally so the document is released even if a setter or
                // SettingsHelper.Set throws.
                doc.Dispose();
            }
        }

        /// <summary>Şirket üzerindeki Evolution (WhatsApp) sunucu durumu. İstemci bu değeri göstermek için yerel ağa bakmaz.</summary>
        public static async Task<(bool success, WhatsAppHealthSnapshot snap)> GetWhatsAppHealthSnapshotAsync()
        {
            // With no server configured the result is Hidden with an empty title. A failed request
            // or parse gives Error with a fixed title. Both cases report success as false.
            if (string.IsNullOrEmpty(BaseUrl))
                return (false, new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Hidden, "", null));
            try
            {
                var url = BaseUrl + "/api/whatsapp-health";
                var resp = await GetWithRetryAsync(url);
                if (resp == null || !resp.IsSuccessStatusCode)
                    return (false, new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Error, "WhatsApp: okunamadı", null));
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var levelStr = GetJsonStrFlexible(root, "level");
                var title = GetJsonStrFlexible(root, "title");
                var tooltip = GetJsonStrFlexible(root, "tooltip");
                // Error is the default, so an empty or unrecognized "level" still shows as an
                // error even when the request succeeded. The parse ignores case.
                var level = WhatsAppHealthLevel.Error;
                if (Enum.TryParse(levelStr, true, out WhatsAppHealthLevel parsed))
                    level = parsed;
                // title is never null here because GetJsonStrFlexible returns "" for a missing
                // key. A blank tooltip becomes null.
                return (true, new WhatsAppHealthSnapshot(level, title ?? "", string.IsNullOrWhiteSpace(tooltip) ? null : tooltip));
            }
            catch
            {
                return (false, new WhatsAppHealthSnapshot(WhatsAppHealthLevel.Error, "WhatsApp: okunamadı", null));
            }
        }

        /// <summary>Sunucu URL'ine POST /api/settings ile tüm ayarları gönderir.</summary>
        public static async Task<bool> SaveSettingsRawAsync(object payload)
        {
            if (string.IsNullOrEmpty(BaseUrl)) return false;
            try
            {
                // The payload is serialized with default options, so its property names are sent
                // exactly as declared on the object. Success needs the same "ok": true body as
                // SaveSettingsAsync.
                var body = JsonSerializer.Serialize(payload);
                var stringContent = new StringContent(body, Encoding.UTF8, "application/json");
                var url = BaseUrl + "/api/settings";
                var resp = await PostWithRetryAsync(url, stringContent);
                if (resp == null || !resp.IsSuccessStatusCode) return false;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch { return false; }
        }

        /// <summary>Sunucu URL'ine GET /api/backup ile ZIP indirir. Başarılı olursa (true, bytes), değilse (false, null).</summary>
        public static async Task<(bool success, byte[] bytes)> DownloadBackupAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl)) return (false, null);
            try
            {
                var url = BaseUrl + "/api/backup";
                var resp = await GetWithRetryAsync(url);
                if (resp == null || !resp.IsSuccessStatusCode) return (false, null);
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                // An empty 2xx body counts as failure, but the empty array is still returned
                // instead of null.
                return (bytes.Length > 0, bytes);
            }
            catch { return (false, null); }
        }

        /// <summary>Sunucu URL'ine POST /api/backup ile ZIP gönderir. Başarılı olursa (true, yolMesaj), değilse (false, null).</summary>
        public static async Task<(bool success, string message)> UploadBackupAsync(byte[] zipBytes)
        {
            // Unlike the other methods, bad input returns a message instead of null.
            if (string.IsNullOrEmpty(BaseUrl) || zipBytes == null || zipBytes.Length == 0)
                return (false, "Geçersiz yükleme.");
            try
            {
                var url = BaseUrl + "/api/backup";
                using var ms = new MemoryStream(zipBytes);
                // The stream and content are disposed when the method returns, after the response
                // body has been read.
                using var content = new StreamContent(ms);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                var resp = await PostWithRetryAsync(url, content);
                if (resp == null || !resp.IsSuccessStatusCode)
                {
                    // With no response the body is "", so the generic text is used. A server body
                    // is returned as the message only when it contains the text "message"
                    // anywhere.
                    var body = resp != null ? await resp.Content.ReadAsStringAsync() : "";
                    return (false, body.Contains("message") ? body : "Sunucu hatası.");
                }
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // A missing "message" gives the fixed success text. A non-string "message" throws,
                // and the exception text becomes the failure message.
                var msg = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : "Veritabanı geri yüklendi.";
                return (true, msg);
            }
            catch (Exception ex)
            {
                // Exceptions surface as their message text here, not as a bare failure flag.
                return (false, ex.Message);
            }
        }

        /// <summary>Ürün resmi (BLOB) – GET /api/products/{id}/image. Yavaş / kopuk ağda kullanıcı tıklamaz; tekrar dene.</summary>
        public static async Task<(bool success, byte[] bytes)> GetProductImageBytesAsync(long productId)
        {
            // Ids of 0 or below are rejected without sending a request.
            if (string.IsNullOrEmpty(BaseUrl) || productId <= 0) return (false, null);
            try
            {
                var url = $"{BaseUrl}/api/products/{productId}/image";
                var resp = await GetWithRetryAsync(url);
                if (resp == null || !resp.IsSuccessStatusCode) return (false, null);
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                // As with backups, an empty image body counts as failure.
                return (bytes.Length > 0, bytes);
            }
            catch { return (false, null); }
        }

        /// <summary>Sunucudan çıkış yapar (token'ı geçersiz kılar).</summary>
        public static async Task LogoutAsync()
        {
            // Without a token there is nothing for the server to invalidate, so no request is
            // sent.
            if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(AppState.RemoteToken)) return;
            // The POST has no body. The response and any exception are ignored, so the caller gets
            // no sign of whether the server accepted it.
            try { await PostWithRetryAsync(BaseUrl + "/api/auth/logout", null); } catch { /* yoksayı */ }
        }

        /// <summary>
        /// Token ile giriş yapmış kullanıcı (kendi bilgileri). success ise (username, role, canSeeUsers, canSeeStok).
        /// Eski cevapta canSeeUsers olmasa role ile türetilir (uzak sekme sütunu gizlenmesin).
        /// </summary>
        public static async Task<(bool success, string username, string role, bool canSeeUsers, bool canSeeStok)> GetMeAsync()
        {
            if (string.IsNullOrEmpty(BaseUrl)) return (false, null, null, false, false);
            try
            {
                var url = BaseUrl + "/api/me";
                var resp = await GetWithRetryAsync(url);
                if (resp == null) return (false, null, null, false, false);
                if (!resp.IsSuccessStatusCode) return (false, null, null, false, false);
                var json = await resp.Content.ReadAsStringAsync();
                // A 2xx body that fails parsing or has no non-blank username is reported as
                // failure with every field cleared.
                if (!TryParseMeResponseBody(json, out var username, out var role, out var canSeeUsers, out var canSeeStok))
                    return (false, null, null, false, false);
                return (true, username, role, canSeeUsers, canSeeStok);
            }
            catch { return (false, null, null, false, false); }
        }

        /// <summary>Token geçerliliğini kontrol eder.</summary>
        public static async Task<RemoteAuthCheckResult> CheckAuthAsync()
        {
            // With no server or token, the result is Unauthorized and no request is sent.
            if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(AppState.RemoteToken))
                return RemoteAuthCheckResult.Unauthorized;
            try
            {
                var urlMe = BaseUrl + "/api/me";
                var resp = await GetWithRetryAsync(urlMe);
                // null means every attempt failed with a network error or timeout.
                if (resp == null) return RemoteAuthCheckResult.Unreachable;
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return RemoteAuthCheckResult.Unauthorized;
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) return RemoteAuthCheckResult.Forbidden;
                // Status codes other than 2xx, 401 and 403, such as 404 or 500, are treated as
                // Unreachable rather than as a token problem.
                if (!resp.IsSuccessStatusCode) return RemoteAuthCheckResult.Unreachable;
                var json = await resp.Content.ReadAsStringAsync();
                // A 2xx response whose body lacks a usable username counts as Unauthorized.
                if (!TryParseMeResponseBody(json, out _, out _, out _, out _))
                    return RemoteAuthCheckResult.Unauthorized;
                return RemoteAuthCheckResult.Ok;
            }
            catch { return RemoteAuthCheckResult.Unreachable; }
        }

        /// <summary>Sunucuda kullanıcı siler (kendi hesabınız hariç). Başarılı olursa true.</summary>
        public static async Task<bool> DeleteUserAsync(long id)
        {
            if (string.IsNullOrEmpty(BaseUrl)) return false;
            try
            {
                var url = $"{BaseUrl}/api/users/{id}";
                var resp = await DeleteWithRetryAsync(url);
                // As with settings, success needs both a 2xx status and "ok": true in the body.
                if (resp == null || !resp.IsSuccessStatusCode) return false;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch { return false; }
        }

        /// <summary>Sunucuda kullanıcının şifresini, rolünü ve isteğe bağlı profil alanlarını günceller (sadece Admin).</summary>
        public static async Task<bool> UpdateUserAsync(long id, string newPassword, string role, string ad = null, string soyad = null, string telefon = null)
        {
            if (string.IsNullOrEmpty(BaseUrl)) return false;
            try
            {
                // A null password, ad, soyad or telefon is sent as "". The role is sent as given,
                // so a null role becomes JSON null.
                var body = JsonSerializer.Serialize(new { password = newPassword ?? "", role, ad = ad ?? "", soyad = soyad ?? "", telefon = telefon ?? "" });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var url = $"{BaseUrl}/api/users/{id}";
                var resp = await PutWithRetryAsync(url, content);
                if (resp == null || !resp.IsSuccessStatusCode) return false;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch { return false; }
        }

        /// <summary>Sunucuda yeni kullanıcı ekler (sadece Admin). Başarılı olursa (true, null), değilse (false, hata mesajı).</summary>
        public static async Task<(bool success, string errorMessage)> AddUserAsync(string username, string password, string role, string ad = null, string soyad = null, string telefon = null)
        {
            if (string.IsNullOrEmpty(BaseUrl)) return (false, "Uzak sunucu tanımlı değil.");
            try
            {
                // username, password and role are sent as given, and the optional profile fields
                // default to "".
                var body = JsonSerializer.Serialize(new { username, password, role, ad = ad ?? "", soyad = soyad ?? "", telefon = telefon ?? "" });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var url = BaseUrl + "/api/users";
                var resp = await PostWithRetryAsync(url, content);
                if (resp == null) return (false, "Sunucuya bağlanılamadı.");
                // For a 403, the server's "error" text is used when the body is JSON with that
                // key. Otherwise the fixed hint is returned.
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    var forbiddenText = await resp.Content.ReadAsStringAsync();
                    string forbiddenDetail = null;
                    try
                    {
                        using var doc = JsonDocument.Parse(forbiddenText);
                        // A non-string "error" throws here and is caught by the inner catch, so
                        // forbiddenDetail stays null.
                        if (doc.RootElement.TryGetProperty("error", out var errEl)) forbiddenDetail = errEl.GetString();
                    }
                    catch { /* JSON olmayan cevap */ }
                    return (false, forbiddenDetail ?? "Bu işlem için yetkiniz yok? (Kullanıcı ekleme sadece Admin yapabilir.)");
                }
                // Any other status, including 4xx and 5xx, is parsed as JSON. "ok": true means
                // success; otherwise the server's "error" or the default text is returned. A
                // non-JSON body throws, and its exception message is returned.
                var json = await resp.Content.ReadAsStringAsync();
                using var doc2 = JsonDocument.Parse(json);
                var root = doc2.RootElement;
                if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                    return (true, null);
                var err = root.TryGetProperty("error", out var er) ? er.GetString() : "Kullanıcı eklenemedi.";
                return (false, err);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>Ağdaki <b>asıl DB</b> sunucusundan satış sepetlerini alır (tarih aralığı); sunucu listeyi /api/reports/sales-carts ile verir.</summary>
        public static async Task<(bool success, List<SatisSepetDto> list)> GetSatisSepetlerAsync(DateTime? baslangic, DateTime? bitis, int take = 250)
        {
            // Passes the dates and take through unchanged to GetSalesCartsAsync and returns its
            // tuple as is.
            var (ok, list) = await GetSalesCartsAsync(baslangic, bitis, take);
            return (ok, list);
        }

        /// <summary>GET /api/sales/{logId}/sepet — sunucudaki canlı sepet metni/Html. Bulunamazsa null.</summary>
        public static async Task<SatisSepetDto> GetSatisSepetByLogIdAsync(int logId)
        {
            // No server or a logId of 0 or below returns null without sending a request.
            if (string.IsNullOrEmpty(BaseUrl) || logId <= 0) return null;
            try
            {
                var path = $"{BaseUrl}/api/sales/{logId}/sepet";
                var resp = await GetWithRetryAsync(path);
                if (resp == null || !resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // The document is disposed when the method returns, after
                // ParseSatisSepetJsonElement has built its result from the root element.
                return ParseSatisSepetJsonElement(doc.RootElement);
            }
            catch { return null; }
        }
    }
}
