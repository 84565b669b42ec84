/*
 * Hosts an embedded ASP.NET Core web server so the program can be used from a browser, and exposes
 * the addresses, tunnel state and share code the UI displays. StartWebServerAsync builds the app
 * once under a lock, starts timers for sweeping idle sessions and processing reminders, adds
 * middleware that resolves the caller's session, maps the routes, then runs the server in the
 * background. TryGetWebSession resolves a caller from a session cookie or, failing that, a bearer
 * token. Expired cookie sessions are removed and logged as logouts, both when a request touches
 * them and on the periodic sweep. Role helpers decide menu visibility, and login checks a license
 * account before database users.
 */
using ElroVio.Data;
using ElroVio.License;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElroVio.Services
{
    public partial class ShareService
    {
        /// <summary>
        /// Fallback port used whenever the ag_port setting is missing or invalid.
        /// </summary>
        public const int WebPort = 5150;
        private WebApplication? _webApp;
        private Process? _cloudflaredProcess;
        private string? _tunnelUrl;
        private System.Threading.Timer? _webSessionSweepTimer;
        private System.Threading.Timer? _reminderWhatsAppTimer;
        private int _prepareGate;

        private const string CloudflaredDownloadUrl = "https://github.com/cloudflare/cloudflared/releases/latest/download/cloudflared-windows-amd64.exe";

        /// <summary>
        /// Settings are read again on every access, so a changed port affects the next server start
        /// and the URLs shown.
        /// </summary>
        public int EffectivePort => GetEffectivePort();

        /// <summary>Ayarlardan port okunur (ag_port). Yoksa WebPort kullanılır.</summary>
        private static int GetEffectivePort()
        {
            var s = ElroVio.Data.SettingsHelper.Get("ag_port");
            // Example: "8080 " trims to 8080 and is used, while "0", "70000", "abc" or an empty
            // value all fall back to 5150.
            if (string.IsNullOrWhiteSpace(s) || !int.TryParse(s.Trim(), out int p) || p <= 0 || p > 65535)
                return WebPort;
            return p;
        }

        /// <summary>Ayarlarda belirlenen IP (ag_ip). Boşsa otomatik adres listesi kullanılır.</summary>
        private static string? GetConfiguredIp()
        {
            var s = ElroVio.Data.SettingsHelper.Get("ag_ip");
            // A whitespace-only value counts as unset; any other value is returned trimmed but not
            // checked as an IP.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        public IReadOnlyList<string> LocalUrls => GetLocalUrls();
        public string? TunnelUrl => _tunnelUrl;
        public string? ShareCode
        {
            get
            {
                // The code is derived from the tunnel URL on every read, so it is null until a
                // tunnel URL exists.
                if (_tunnelUrl == null)
                    return null;
                return ExtractShareCode(_tunnelUrl);
            }
        }
        public bool IsWebServerRunning => _webApp != null;
        /// <summary>
        /// A process object that is still held after the process exits reports the tunnel as
        /// inactive.
        /// </summary>
        public bool IsTunnelActive => _cloudflaredProcess != null && !_cloudflaredProcess.HasExited;
        public bool IsCloudflaredBusy { get; private set; }
        public string? CloudflaredStatus { get; private set; }

        public event Action? OnStateChanged;

        public void NotifyStateChanged() => OnStateChanged?.Invoke();

        private static string? ExtractShareCode(string url)
        {
            var match = Regex.Match(url, @"https?://([^./]+)\.trycloudflare\.com", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        public static IReadOnlyList<string> GetLocalAddresses(int port)
        {
            var list = new List<string>();
            try
            {
                // Only IPv4 addresses starting with the listed prefixes are kept; a failed lookup
                // is swallowed, leaving whatever was collected.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var addr in host.AddressList)
                {
                    if (addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var s = addr.ToString();
                    if (s.StartsWith("192.168.") || s.StartsWith("10.") || s.StartsWith("172."))
                        list.Add($"http://{s}:{port}");
                }
            }
            catch { }
            // Falls back to localhost so callers always receive at least one URL.
            if (list.Count == 0)
                list.Add($"http://localhost:{port}");
            return list;
        }

        private IReadOnlyList<string> GetLocalUrls()
        {
            var port = EffectivePort;
            var configuredIp = GetConfiguredIp();
            // A configured IP replaces auto-detection entirely and yields exactly one URL.
            if (!string.IsNullOrEmpty(configuredIp))
                return new[] { $"http://{configuredIp}:{port}" };
            return GetLocalAddresses(port);
        }

        public Task StartWebServerAsync()
        {
            // Without the sharing license the method returns without starting anything and without
            // raising OnStateChanged.
            if (!License.LicensePolicy.Current.CanUseSharing)
                return Task.CompletedTask;
            // Double-checked start: the cheap check skips the lock, and the recheck inside it
            // ensures concurrent callers build only one app.
            if (_webApp != null)
                return Task.CompletedTask;
            lock (_lock)
            {
                if (_webApp != null)
                    return Task.CompletedTask;
                var port = EffectivePort;
                var builder = WebApplication.CreateBuilder();
                builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
                var app = builder.Build();
                // Earlier timers are disposed before being replaced, so restarting after a fault
                // does not leave duplicate timers running. Both timers first fire after one full
                // interval.
                _webSessionSweepTimer?.Dispose();
                _webSessionSweepTimer = new System.Threading.Timer(
                    _ => SweepIdleWebSessions(),
                    null,
                    WebIdleSweepInterval,
                    WebIdleSweepInterval);

                _reminderWhatsAppTimer?.Dispose();
                _reminderWhatsAppTimer = new System.Threading.Timer(
                    _ =>
                    {
                        // Each tick starts a new background task whether or not the previous one
                        // finished. Exceptions are swallowed so a failed run does not surface from
                        // the timer.
                        _ = Task.Run(async () =>
                        {
                            try { await ReminderScheduledWhatsAppService.ProcessDueRemindersAsync().ConfigureAwait(false); }
                            catch { }
                        });
                    },
                    null,
                    ReminderWhatsAppPollInterval,
                    ReminderWhatsAppPollInterval);

                // Runs before every route. A valid session puts the username on the request
                // context, and the lookup also refreshes the session's last-seen time.
                app.Use(async (ctx, next) =>
                {
                    if (TryGetWebSession(ctx, out _, out var username))
                        RequestUserContext.SetFromSession(username);
                    await next();
                });

                MapWebApplicationRoutes(app);

                // The field is assigned only after the routes are mapped, so IsWebServerRunning
                // turns true only for a fully built app.
                _webApp = app;
            }
            // The captured instance lets the fault handler clear _webApp only if it still refers
            // to this app, so a newer server started since then is not erased.
            var started = _webApp;
            _ = started.RunAsync().ContinueWith(t =>
            {
                // Reading Exception marks the fault as observed, so it is not reported as an
                // unobserved task exception.
                _ = t.Exception;
                lock (_lock)
                {
                    if (ReferenceEquals(_webApp, started))
                        _webApp = null;
                }
                OnStateChanged?.Invoke();
            }, TaskContinuationOptions.OnlyOnFaulted);
            // RunAsync is not awaited, so this fires once the server is launched, and the method
            // returns while the server keeps running.
            OnStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>Web isteğinde oturumdaki kullanıcı.</summary>
        private static bool TryGetWebUser(HttpContext ctx, out string? username)
        {
            username = null;
            if (!TryGetWebSession(ctx, out _, out username))
                return false;
            // Succeeds only when the session resolves to a non-empty username.
            return !string.IsNullOrEmpty(username);
        }

        /// <summary>Web isteğinde oturumdaki rol ve kullanıcı adı.</summary>
        private static bool TryGetWebSession(HttpContext ctx, out string? role, out string? username)
        {
            role = null;
            username = null;
            // The cookie session is tried first; the bearer token is only consulted if the cookie
            // path does not succeed.
            if (ctx.Request.Cookies.TryGetValue("MStorage_session", out var sessionId) && !string.IsNullOrEmpty(sessionId) &&
                SessionStore.TryGetValue(sessionId, out var info))
            {
                // An idle session is removed and logged with its stored IP and user agent. The
                // request is then rejected outright without trying a bearer token.
                if (DateTime.UtcNow - info.LastSeenUtc > WebIdleTimeout)
                {
                    SessionStore.TryRemove(sessionId, out _);
                    if (!string.IsNullOrWhiteSpace(info.Username))
                        Data.LogHelper.LogLogout(info.UserId, info.Username!, info.IpAddress, info.UserAgent);
                    return false;
                }

                // Sliding expiry: every successful lookup resets the idle clock. IP and user agent
                // are filled in only the first time they are missing.
                info.LastSeenUtc = DateTime.UtcNow;
                if (info.IpAddress == null)
                    info.IpAddress = ctx.Connection.RemoteIpAddress?.ToString();
                if (string.IsNullOrEmpty(info.UserAgent))
                    info.UserAgent = ctx.Request.Headers.UserAgent;
                username = info.Username;
                // A session with no role is treated as Kullanıcı.
                role = info.Role ?? "Kullanıcı";
                // A cookie session with an empty username falls through to the bearer-token check.
                if (!string.IsNullOrEmpty(username))
                    return true;
            }
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = auth["Bearer ".Length..].Trim();
                if (!string.IsNullOrEmpty(token) && TokenStore.TryGetValue(token, out var s) && !string.IsNullOrEmpty(s))
                {
                    // The token value holds "username|role". Example: "ali|Depo" gives ali and
                    // Depo, while "ali" gives ali and the default role Kullanıcı; anything after a
                    // second pipe is ignored.
                    var parts = s.Split('|');
                    username = parts.Length > 0 ? parts[0] : null;
                    role = parts.Length > 1 ? parts[1] : "Kullanıcı";
                    return !string.IsNullOrEmpty(username);
                }
            }
            return false;
        }

        /// <summary>Web session'ı kaldırıp giriş sayfasına yönlendirir.</summary>
        private static IResult DoLogout(HttpContext ctx)
        {
            if (ctx.Request.Cookies.TryGetValue("MStorage_session", out var sid) && !string.IsNullOrEmpty(sid))
            {
                // A logout is logged only when this call actually removed the session, so one
                // already swept is not logged twice; the current request's IP and user agent are
                // recorded.
                if (SessionStore.TryRemove(sid, out var removed) && !string.IsNullOrWhiteSpace(removed.Username))
                    Data.LogHelper.LogLogout(removed.UserId, removed.Username!, ctx.Connection.RemoteIpAddress?.ToString(), ctx.Request.Headers.UserAgent);
            }
            // The cookie is cleared by overwriting it with an empty value that expired at the Unix
            // epoch, scoped to the root path.
            ctx.Response.Cookies.Append("MStorage_session", "", new CookieOptions { Path = "/", Expires = DateTimeOffset.UnixEpoch });
            // permanent is false, so the browser receives a temporary redirect to the start page.
            return Results.Redirect("/", false, false);
        }

        private static void SweepIdleWebSessions()
        {
            try
            {
                var now = DateTime.UtcNow;
                foreach (var kv in SessionStore)
                {
                    var id = kv.Key;
                    var info = kv.Value;
                    // Sessions still within WebIdleTimeout of their last request are left
                    // untouched.
                    if (now - info.LastSeenUtc <= WebIdleTimeout)
                        continue;
                    // A failed removal means another path already removed this session and logged
                    // it, so it is skipped here.
                    if (!SessionStore.TryRemove(id, out var removed))
                        continue;
                    if (!string.IsNullOrWhiteSpace(removed.Username))
                        Data.LogHelper.LogLogout(removed.UserId, removed.Username!, removed.IpAddress, removed.UserAgent);
                }
            }
            catch { }
        }

        /// <summary>Kullanıcı listesini Admin/Patron görsün.</summary>
        private static bool CanSeeUsers(string? role)
        {
            if (string.IsNullOrEmpty(role)) return false;
            // The role is trimmed and compared case-insensitively, so " admin " qualifies.
            var r = role.Trim();
            return string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, "Patron", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Stok menüsünü Admin, Patron, Depo, Muhasebe ve Kullanıcı rolleri görebilir.</summary>
        private static bool CanSeeStok(string? role)
        {
            if (string.IsNullOrEmpty(role)) return false;
            var r = role.Trim();
            // Any role other than these five, including an empty one, hides the stock menu.
            return string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, "Patron", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, "Depo", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, "Muhasebe", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, "Kullanıcı", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Önce lisans dosyasındaki otomatik kullanıcı, sonra DB'deki kullanıcılar (DB'ye kaydedilmeden de giriş çalışır).</summary>
        private static bool ValidateWebCredentials(string username, string password)
        {
            // The license account is checked first; database users are consulted only if the
            // license fails to load or its credentials do not match.
            if (LicenseValidator.TryValidate(out var lic, out _) && lic != null && LicenseValidator.ValidateCredentials(lic, username, password))
                return true;
            return UserHelper.Validate(username, password);
        }

        /// <summary>Login sayfası HTML'i.</summary>
        private static string GetLoginHtml(string? errorMsg = null)
        {
            // The error paragraph is rendered only when a message is supplied.
            var errHtml = string.IsNullOrEmpty(errorMsg) ? "" : "<p class=\"err\">" + errorMsg + "</p>";
            var title = "M-Storage";
            // The form posts username and password fields to /login, which the login handler must
            // read under those names.
            return "<!DOCTYPE html>\n"
                + "<html lang=\"tr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no\">\n"
                + "<title>" + title + " - Giriş</title>\n"
                + "<style>\n"
                + "*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}\n"
                + "body{font-family:Segoe UI,sans-serif;margin:0;padding:16px;background:#f5f6f8;min-height:100vh;display:flex;align-items:center;justify-content:center}\n"
                + ".card{background:#fff;border:1px solid #ddd;padding:28px;width:100%;max-width:360px;box-shadow:0 1px 3px rgba(0,0,0,.06);border-radius:6px}\n"
                + "h1{font-size:20px;color:#1a1a2e;margin:0 0 8px}\n"
                + ".sub{font-size:13px;color:#6b6b7b;margin-bottom:24px}\n"
                + "label{display:block;font-size:12px;color:#6b6b7b;margin-bottom:4px}\n"
                + "input{width:100%;padding:12px 14px;border:1px solid #ddd;font-size:16px;margin-bottom:16px;border-radius:4px}\n"
                + "button{width:100%;padding:14px;background:#1a1a2e;color:#fff;border:0;font-size:15px;font-weight:600;cursor:pointer;border-radius:4px;min-height:48px}\n"
                + "button:hover{opacity:.9}\n"
                + ".err{color:#c43030;font-size:13px;margin-bottom:12px}\n"
                + "</style></head>\n"
                + "<body><div class=\"card\">\n"
                + "<h1>" + title + "</h1>\n"
                + "<p class=\"sub\">Muhasebe / Stok programı</p>\n"
                + "<form method=\"post\" action=\"/login\">\n"
                + "<label>Kullanıcı adı</label><input name=\"username\" type=\"text\" required autocomplete=\"username\">\n"
                + "<label>Şifre</label><input name=\"password\" type=\"password\" required autocomplete=\"current-password\">\n"
                + errHtml + "\n"
                + "<button type=\"submit\">Giriş</button>\n"
                + "</form></div></body></html>";
        }
    }
}
