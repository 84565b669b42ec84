/*
 * Serves the browser side of the embedded web server: a login form, a session cookie, the /app
 * page, logout, and the user-management JSON API. It also opens and closes the background tunnel
 * process that exposes that server. A successful login stores a WebSessionInfo in SessionStore
 * under a random id and writes that id to a cookie. Every API handler then resolves the cookie
 * through TryGetWebSession before checking role rights. Opening the tunnel runs on a worker task
 * that _prepareGate limits to one run at a time, and StopTunnel clears the stored process and
 * address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElroVio.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ElroVio.Services
{
    public partial class ShareService
    {
        /// <summary>Tüm web rotaları: tarayıcı girişi (/, /login, /app, /logout) ve JSON API grupları.</summary>
        private static void MapWebApplicationRoutes(WebApplication app)
        {
            // Browsers that already hold a valid web session go straight to /app; all others get
            // the login page.
            app.MapGet("/", (HttpContext ctx) => TryGetWebUser(ctx, out _)
                ? Results.Redirect("/app")
                : Results.Content(GetLoginHtml(), "text/html; charset=utf-8"));

            app.MapPost("/login", async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                // The username is trimmed but the password is used exactly as typed, so leading or
                // trailing spaces in it count.
                var username = form["username"].ToString().Trim();
                var password = form["password"].ToString();
                // Because || short-circuits, ValidateWebCredentials is only reached when both
                // fields are non-blank.
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password) || !ValidateWebCredentials(username, password))
                    return Results.Content(GetLoginHtml("Kullanıcı adı veya şifre hatalı"), "text/html; charset=utf-8");

                // If the credentials validate but no user record is found, the session is still
                // created with UserId set to -1.
                var user = UserHelper.GetByUsername(username);
                var info = new WebSessionInfo
                {
                    UserId = user != null ? (int)user.Id : -1,
                    Username = username,
                    Role = UserHelper.GetRole(username),
                    CreatedAtUtc = DateTime.UtcNow,
                    LastSeenUtc = DateTime.UtcNow,
                    IpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
                    UserAgent = ctx.Request.Headers.UserAgent
                };
                // The "N" format gives 32 hex digits with no dashes; the same string is both the
                // SessionStore key and the cookie value.
                var sessionId = Guid.NewGuid().ToString("N");
                SessionStore[sessionId] = info;
                // With no expiry set, this cookie lasts for the browser session. HttpOnly hides it
                // from page script, and path "/" makes both /app and every /api route receive it.
                ctx.Response.Cookies.Append(AppBranding.SessionCookieName, sessionId, new CookieOptions { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Lax });
                // The login is logged only after the session is stored and the cookie is set.
                LogHelper.LogLogin(info.UserId, username, info.IpAddress, info.UserAgent);
                return Results.Redirect("/app");
            });

            app.MapGet("/api/me", (HttpContext ctx) =>
            {
                // An empty object with status 401 tells the page there is no session; otherwise
                // the two flags tell it whether to show users and stock.
                if (!TryGetWebSession(ctx, out var role, out var username))
                    return Results.Json(new { }, statusCode: 401);
                return Results.Json(new { username, role, canSeeUsers = CanSeeUsers(role), canSeeStok = CanSeeStok(role) });
            });

            app.MapGet("/app", ServeWebSpaOrRedirect);
            // Logout answers both GET, for the header link, and POST through the same handler.
            app.MapGet("/logout", DoLogout);
            app.MapPost("/logout", DoLogout);

            // The remaining API groups are registered here; each of their handlers does its own
            // session and role check.
            MapApiSettingsAndBackupRoutes(app);
            MapApiDashboardReportsAndServerTimeRoutes(app);
            MapApiStockProductRoutes(app);
            MapApiCategoriesUnitsTaxRoutes(app);
            MapApiCarilerRoutes(app);
            MapApiRemindersRoutes(app);
            MapApiQuotesRoutes(app);
            MapApiLogsInfoAuthRoutes(app);
            MapApiUsersRoutes(app);
        }

        /// <summary>Kullanıcı yönetimi (Admin ve Patron): liste, ekle, güncelle, sil; UserHelper üzerinden.</summary>
        private static void MapApiUsersRoutes(WebApplication app)
        {
            // A negative skip or take is clamped to 0, and take defaults to 5000. For example,
            // skip=-3 with take=10 returns the first 10 users. Only the projected fields below are
            // sent.
            app.MapGet("/api/users", (HttpContext ctx, int skip = 0, int take = 5000) =>
            {
                // An unauthenticated caller gets an empty array with status 401, so clients
                // expecting a list can still parse the body.
                if (!TryGetWebSession(ctx, out var role, out _))
                    return Results.Json(new List<object>(), statusCode: 401);
                if (!CanSeeUsers(role))
                    return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                return Results.Json(UserHelper.GetAll().Skip(Math.Max(0, skip)).Take(Math.Max(0, take)).Select(u => new
                {
                    id = u.Id,
                    username = u.Username,
                    role = u.Role,
                    createdAtFormatted = u.CreatedAtFormatted,
                    ad = u.Ad,
                    soyad = u.Soyad,
                    telefon = u.Telefon
                }).ToList());
            });

            app.MapPost("/api/users", async (HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out var role, out _))
                    return Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeUsers(role))
                    return Results.Json(new { ok = false, error = "Kullanıcı ekleme yetkiniz yok." }, statusCode: 403);
                try
                {
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    // Str returns "" for a missing or non-string property and trims strings, the
                    // password included. For example, {"role":5} yields "", so the role falls back
                    // to "Kullanıcı".
                    string Str(string k) => doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
                    if (Str("username").Length == 0 || Str("password").Length == 0)
                        return Results.Json(new { ok = false, error = "Kullanıcı adı ve şifre girin" });
                    var ok = UserHelper.Add(Str("username"), Str("password"), Str("role").Length > 0 ? Str("role") : "Kullanıcı", Str("ad"), Str("soyad"), Str("telefon"));
                    // A false result from Add is always reported as a duplicate username.
                    return Results.Json(new { ok, error = ok ? null : "Bu kullanıcı adı zaten var" });
                }
                catch { return Results.Json(new { ok = false, error = "Hata" }); }
            });

            app.MapPut("/api/users/{id:long}", async (HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var role, out _))
                    return Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeUsers(role))
                    return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                try
                {
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    // Fields absent from the body reach Update as empty strings.
                    string Str(string k) => doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
                    return Results.Json(new { ok = UserHelper.Update(id, Str("password"), Str("role"), Str("ad"), Str("soyad"), Str("telefon")) });
                }
                catch { return Results.Json(new { ok = false }); }
            });

            // The signed-in account cannot delete itself.
            app.MapDelete("/api/users/{id:long}", (HttpContext ctx, long id) =>
            {
                if (!TryGetWebSession(ctx, out var role, out var username))
                    return Results.Json(new { ok = false }, statusCode: 401);
                if (!CanSeeUsers(role))
                    return Results.Json(new { ok = false, error = "Yetkiniz yok" }, statusCode: 403);
                // If username is null, "" is looked up. If no user matches, the comparison is null
                // == id, which is false, so the delete goes ahead.
                if (UserHelper.GetByUsername(username ?? "")?.Id == id)
                    return Results.Json(new { ok = false, error = "Kendi hesabınızı silemezsiniz" });
                return Results.Json(new { ok = UserHelper.Delete(id) });
            });
        }

        /// <summary>
        /// Giriş yapmış tarayıcının sayfası: özet, hava durumu, döviz kurları, haberler ve bildirimler
        /// (/api/dashboard/*), oturum çerezi ile aynı sunucudan okunur.
        /// </summary>
        private static string GetAppHtml()
        {
            // Builds a self-contained page whose script fills five tables from the /api/dashboard
            // endpoints using the session cookie. esc escapes &, <, > and " before any value goes
            // into innerHTML. get sends the browser to / on 401 and then throws, so that panel's
            // then step is skipped. Each panel has its own catch, so one failing endpoint leaves
            // the others filled.
            return "<!DOCTYPE html>\n"
                + "<html lang=\"tr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n"
                + "<title>" + AppBranding.DisplayName + "</title>\n"
                + "<style>\n"
                + "body{font-family:Segoe UI,sans-serif;margin:0;background:#f5f6f8;color:#1a1a2e}\n"
                + "header{background:#1a1a2e;color:#fff;padding:12px 16px;display:flex;justify-content:space-between;align-items:center}\n"
                + "header a{color:#fff}\n"
                + "main{padding:16px;display:grid;gap:16px;grid-template-columns:repeat(auto-fit,minmax(280px,1fr))}\n"
                + "section{background:#fff;border:1px solid #ddd;border-radius:6px;padding:16px}\n"
                + "h2{font-size:16px;margin:0 0 12px}table{width:100%;border-collapse:collapse;font-size:13px}td{padding:4px 0;border-bottom:1px solid #eee}\n"
                + "td:last-child{text-align:right}\n"
                + "</style></head>\n"
                + "<body><header><strong>" + AppBranding.DisplayName + "</strong><a href=\"/logout\">Çıkış</a></header>\n"
                + "<main><section><h2>Özet</h2><table id=\"ozet\"></table></section>\n"
                + "<section><h2>Hava durumu</h2><table id=\"hava\"></table></section>\n"
                + "<section><h2>Döviz kurları</h2><table id=\"kur\"></table></section>\n"
                + "<section><h2>Bildirimler</h2><table id=\"bildirim\"></table></section>\n"
                + "<section><h2>Haberler</h2><table id=\"haber\"></table></section></main>\n"
                + "<script>\n"
                + "function esc(s){return String(s==null?'':s).replace(/[&<>\"]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;'}[c]));}\n"
                + "function rows(id,list){document.getElementById(id).innerHTML=list.map(r=>'<tr><td>'+esc(r[0])+'</td><td>'+esc(r[1])+'</td></tr>').join('')||'<tr><td>—</td></tr>';}\n"
                + "async function get(u){const r=await fetch(u,{credentials:'same-origin'});if(r.status==401){location.href='/';throw 0;}return r.json();}\n"
                + "get('/api/dashboard').then(d=>rows('ozet',Object.keys(d).map(k=>[k,d[k]]))).catch(()=>{});\n"
                + "get('/api/dashboard/tcmb').then(d=>rows('kur',(d.rates||[]).map(r=>[r.code+' '+r.name,r.forexBuying+' / '+r.forexSelling]))).catch(()=>{});\n"
                + "get('/api/dashboard/weather').then(d=>{const w=d.weather;rows('hava',w?[[d.place.label,w.temperatureC+' °C'],['Durum',w.description],['Nem','%'+w.relativeHumidity],['Rüzgâr',w.windSpeedKmh+' km/s']]:[]);}).catch(()=>{});\n"
                + "get('/api/dashboard/news').then(d=>{document.getElementById('haber').innerHTML=(d.items||[]).map(n=>'<tr><td><a href=\"'+esc(n.link)+'\" target=\"_blank\" rel=\"noopener\">'+esc(n.title)+'</a></td><td>'+esc(n.sourceHint)+'</td></tr>').join('')||'<tr><td>—</td></tr>';}).catch(()=>{});\n"
                + "get('/api/dashboard/notifications').then(d=>rows('bildirim',(d.items||[]).map(n=>[n.title,n.metaLine]))).catch(()=>{});\n"
                + "</script></body></html>";
        }

        /// <summary>Teklifin Word ve PDF kopyasını teklif klasörlerine yazar (masaüstündeki kayıt gibi); hata kaydı etkilemez.</summary>
        private static void OlusturTeklifWordVePdf(long teklifId, string musteriAdi)
        {
            // Any exception is swallowed, so if the .docx write succeeds and the .pdf write fails,
            // the .docx file stays in place.
            try
            {
                // Invalid file-name characters split the name and the pieces are joined with "_".
                // For example, "A/B:C" becomes "A_B_C", and runs of invalid characters collapse
                // because empty pieces are dropped. A null name gives "", so the base name starts
                // with "Teklif__".
                var safeName = string.Join("_", (musteriAdi ?? "").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                // The server time is formatted down to the second.
                var baseName = $"Teklif_{safeName}_{Helpers.DateTimeHelper.GetServerTime():yyyyMMdd_HHmmss}";
                var (wordKlasor, pdfKlasor) = TeklifWordService.GetTeklifKlasorleri();
                // Both calls use the same quote id and base name, differing only in target folder
                // and extension.
                QuoteExportHelper.GenerateToPath(teklifId, Path.Combine(wordKlasor, baseName + ".docx"));
                QuoteExportHelper.GenerateToPath(teklifId, Path.Combine(pdfKlasor, baseName + ".pdf"));
            }
            catch
            {
                // Word/PDF üretimi teklif kaydının başarısını etkilemesin
            }
        }

        /// <summary>cloudflared'in bu bilgisayardaki yeri (yoksa ilk açılışta indirilir).</summary>
        private static string CloudflaredPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppBranding.LocalAppFolderName, "cloudflared", OperatingSystem.IsWindows() ? "cloudflared.exe" : "cloudflared");

        /// <summary>
        /// Tüneli arka planda açar: web sunucusunu başlatır, cloudflared yoksa indirir, sonra yerel
        /// sunucuya tünel başlatır.
        /// Adres, cloudflared çıktısında görünce TunnelUrl / ShareCode olur.
        /// </summary>
        public void BeginOpenTunnel()
        {
            // The method returns early if a tunnel is already up. Otherwise CompareExchange sets
            // the gate from 0 to 1 atomically, so a second caller seeing 1 returns while a
            // preparation is running.
            if (IsTunnelActive || Interlocked.CompareExchange(ref _prepareGate, 1, 0) != 0)
                return;
            // The work runs as a discarded task, so the caller returns at once and progress
            // reaches the UI only through NotifyStateChanged.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The web server is started first so the local port is listening before the
                    // tunnel points at it.
                    await StartWebServerAsync().ConfigureAwait(false);
                    var exe = CloudflaredPath;
                    // The download happens only when the file is missing; an existing file is used
                    // without checking its contents.
                    if (!File.Exists(exe))
                    {
                        IsCloudflaredBusy = true;
                        CloudflaredStatus = "cloudflared indiriliyor...";
                        NotifyStateChanged();
                        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
                        // The five-minute timeout bounds the whole download; a timeout lands in
                        // the catch below as a status message.
                        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                        var bytes = await http.GetByteArrayAsync(CloudflaredDownloadUrl).ConfigureAwait(false);
                        await File.WriteAllBytesAsync(exe, bytes).ConfigureAwait(false);
                    }

                    // The old address is cleared before the new process starts, so it is not shown
                    // while the new one is being parsed from output.
                    _tunnelUrl = null;
                    var psi = new ProcessStartInfo(exe, $"tunnel --no-autoupdate --url http://localhost:{EffectivePort}")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                    // Output lines come in on thread-pool threads, so _lock serializes
                    // ParseTunnelUrl. Both stdout and stderr are parsed, and the null Data sent at
                    // end of stream becomes "".
                    process.OutputDataReceived += (_, a) => { lock (_lock) ParseTunnelUrl(a.Data ?? ""); };
                    process.ErrorDataReceived += (_, a) => { lock (_lock) ParseTunnelUrl(a.Data ?? ""); };
                    // Exited is raised only because EnableRaisingEvents is true; it lets the UI
                    // refresh when the process ends by itself.
                    process.Exited += (_, _) => NotifyStateChanged();
                    process.Start();
                    // The asynchronous line reads can start only after Start, because the
                    // redirected streams exist only once the process is running.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The process is stored only after it has started, so a failed start leaves
                    // _cloudflaredProcess unchanged.
                    _cloudflaredProcess = process;
                    CloudflaredStatus = null;
                }
                catch (Exception ex)
                {
                    CloudflaredStatus = "Tünel açılamadı: " + ex.Message;
                }
                finally
                {
                    IsCloudflaredBusy = false;
                    // The gate is reset in finally, so a failed download or start still allows a
                    // later retry.
                    Interlocked.Exchange(ref _prepareGate, 0);
                    NotifyStateChanged();
                }
            });
        }

        /// <summary>Tüneli kapatır; adres ve paylaşım kodu silinir.</summary>
        public void StopTunnel()
        {
            // The field is read and cleared first, so other code sees no tunnel while the old
            // process is being killed.
            var process = _cloudflaredProcess;
            _cloudflaredProcess = null;
            _tunnelUrl = null;
            try
            {
                // The whole process tree is killed; exceptions, such as the process exiting
                // between the check and the kill, are ignored.
                if (process != null && !process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch { }
            // Dispose runs even when the kill threw.
            process?.Dispose();
            NotifyStateChanged();
        }
    }
}
