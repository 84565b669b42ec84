/*
 * Registers the web client's read-only JSON endpoints for dashboard widgets, reports and server
 * time on an ASP.NET Core app. Each handler checks the caller's web session first. Every route
 * except the server-time route then requires the stock permission from CanSeeStok. The handler
 * then calls a helper or service and reshapes its result into an anonymous object that
 * Results.Json serializes. The weather, exchange-rate, news and notification routes catch
 * exceptions and answer 500 with ok=false and the message. The report routes share one start/end
 * query parsing scheme and have no try/catch of their own.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ElroVio.Data;
using ElroVio.ViewModels;
using ElroVio.Views;
using WpfMessageBox = System.Windows.MessageBox;

#pragma warning disable CA1416

namespace ElroVio.Services
{
    public partial class ShareService
    {
        /// <summary>
        /// Adds the GET routes to the given app and holds no state of its own. Each lambda calls
        /// static helpers per request, so every response is computed fresh.
        /// </summary>
        private static void MapApiDashboardReportsAndServerTimeRoutes(WebApplication app)
        {
            app.MapGet("/api/dashboard", (HttpContext ctx) =>
            {
                // A request without a web user gets 401 with an empty object. A user without a
                // session gets 200 with all three counts at zero, not an error.
                if (!TryGetWebUser(ctx, out _)) return Results.Json(new { }, statusCode: 401);
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { stok = 0, teklif = 0, fatura = 0 });
                // Product and quote counts both depend on the same stock permission. A role
                // without it sees 0 rather than a 403.
                int productCount = CanSeeStok(role) ? ProductHelper.GetAll().Count : 0;
                int quoteCount = CanSeeStok(role) ? TeklifHelper.GetAll().Count : 0;
                int saleCount = 0;
                return Results.Json(new { stok = productCount, teklif = quoteCount, fatura = saleCount });
            });

            app.MapGet("/api/dashboard/weather", async (HttpContext ctx) =>
            {
                // This 401/403 pair repeats in most routes below. A missing session gives an empty
                // object with 401. A role that fails CanSeeStok gives 403 with a fixed error
                // message.
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                try
                {
                    string key = SettingsHelper.Get("dashboard_weather_place");
                    // The configured place key is resolved through DashboardWeatherPlaces. When
                    // FindByKey returns null, the Default place is used, so the route always has
                    // coordinates to query.
                    DashboardWeatherPlaces.Place place = DashboardWeatherPlaces.FindByKey(key) ?? DashboardWeatherPlaces.Default;
                    // ctx.RequestAborted is passed on so the weather fetch can observe a client
                    // disconnect.
                    var w = await DashboardWeatherService.GetAsync(place.Lat, place.Lon, place.Label, place.TimezoneId, ctx.RequestAborted).ConfigureAwait(false);
                    // A null result still answers 200, with ok=false and the chosen place's key
                    // and label, so the client can name the location while showing no data.
                    if (w == null)
                        return Results.Json(new { ok = false, place = new { place.Key, place.Label }, weather = (object?)null });

                    // The weather record is flattened into camelCase fields. The description is
                    // derived from the numeric weather code by
                    // DashboardWeatherService.DescribeWeatherCode.
                    return Results.Json(new
                    {
                        ok = true,
                        place = new { place.Key, place.Label, place.Lat, place.Lon, place.TimezoneId },
                        weather = new
                        {
                            locationLabel = w.LocationLabel,
                            latitude = w.Latitude,
                            longitude = w.Longitude,
                            temperatureC = w.TemperatureC,
                            apparentTemperatureC = w.ApparentTemperatureC,
                            relativeHumidity = w.RelativeHumidity,
                            windSpeedKmh = w.WindSpeedKmh,
                            windDirectionDegrees = w.WindDirectionDegrees,
                            windGustsKmh = w.WindGustsKmh,
                            pressureMslHpa = w.PressureMslHpa,
                            precipitationMm = w.PrecipitationMm,
                            cloudCoverPercent = w.CloudCoverPercent,
                            isDay = w.IsDay,
                            observationTimeUtc = w.ObservationTimeUtc,
                            weatherCode = w.WeatherCode,
                            description = DashboardWeatherService.DescribeWeatherCode(w.WeatherCode)
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Any failure, including one from the settings or place lookup, becomes a 500
                    // carrying ok=false and the exception text.
                    return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
                }
            });

            app.MapGet("/api/dashboard/tcmb", async (HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                try
                {
                    // The rows are projected with Select only when the JSON is serialized. Only
                    // code, name and the forex buying/selling values reach the client.
                    var rows = await DashboardTcmbService.GetRatesAsync(ctx.RequestAborted).ConfigureAwait(false);
                    return Results.Json(new
                    {
                        ok = true,
                        rates = rows.Select(r => new
                        {
                            code = r.Code,
                            name = r.Name,
                            forexBuying = r.ForexBuying,
                            forexSelling = r.ForexSelling
                        })
                    });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
                }
            });

            // take is bound from the query string and defaults to 28 when absent.
            app.MapGet("/api/dashboard/news", async (HttpContext ctx, int take = 28) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                // Clamping keeps take within 1 to 60 before the service call. For example, take=0
                // becomes 1, take=100 becomes 60 and take=28 stays 28.
                take = Math.Clamp(take, 1, 60);
                try
                {
                    var items = await DashboardNewsService.GetNewsAsync(take, ctx.RequestAborted).ConfigureAwait(false);
                    return Results.Json(new
                    {
                        ok = true,
                        items = items.Select(n => new
                        {
                            title = n.Title,
                            link = n.Link,
                            imageUrl = n.ImageUrl,
                            published = n.Published,
                            sourceHint = n.SourceHint
                        })
                    });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
                }
            });

            // take here defaults to 24.
            app.MapGet("/api/dashboard/notifications", async (HttpContext ctx, int take = 24) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);
                // This route allows a larger window, 1 to 80. For example, take=200 becomes 80.
                take = Math.Clamp(take, 1, 80);
                try
                {
                    // BuildAsync returns the full notification list and Take slices it in memory,
                    // keeping the service's order. With 30 notifications and take=24, the first 24
                    // are sent; with 10, all 10 are sent.
                    var all = await DashboardSmartNotificationsService.BuildAsync().ConfigureAwait(false);
                    var slice = all.Take(take).ToList();
                    // The accent brush is converted to a hex string with ColorToHex, so the JSON
                    // carries a colour value rather than a WPF brush object.
                    return Results.Json(new
                    {
                        ok = true,
                        items = slice.Select(it => new
                        {
                            key = it.Key,
                            createdAt = it.CreatedAt,
                            title = it.Title,
                            description = it.Description,
                            metaLine = it.MetaLine,
                            glyph = it.Glyph,
                            accent = ColorToHex(it.AccentBrush.Color),
                            isRead = it.IsRead,
                            isPinned = it.IsPinned,
                            isDismissed = it.IsDismissed,
                            relativeTime = it.RelativeTime
                        })
                    });
                }
                catch (Exception ex)
                {
                    return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
                }
            });

            app.MapGet("/api/reports/summary", (HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                // Both bounds start as null and stay null when their query value is missing or
                // unparseable. A missing parameter makes FirstOrDefault return null, which
                // TryParse rejects.
                DateTime? start = null, end = null;
                var q = ctx.Request.Query;
                // Parsing uses the invariant culture, so the format does not depend on the host's
                // regional settings. .Date drops any time of day, turning a value with a time into
                // midnight of that day.
                if (DateTime.TryParse(q["start"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sd)) start = sd.Date;
                if (DateTime.TryParse(q["end"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ed)) end = ed.Date;

                // Any exception from the report calculation is not caught here and propagates out
                // of the handler.
                GenelRaporOzet r = ReportHelper.HesaplaGenelRapor(start, end);
                // The summary's properties are renamed to snake_case keys one to one.
                return Results.Json(new
                {
                    toplam_teklif_tutar = r.ToplamTeklifTutar,
                    toplam_satis_tutar = r.ToplamSatisTutar,
                    toplam_alacak = r.ToplamAlacak,
                    toplam_borc = r.ToplamBorc,
                    stok_degeri_satis = r.StokDegeriSatis,
                    cari_sayisi = r.CariSayisi,
                    kritik_stok = r.KritikStok,
                    satis_adet = r.SatisAdet,
                    teklif_adet = r.TeklifAdet,
                    teklif_donusum_yuzde = r.TeklifDonusumYuzde,
                    teklif_onceki_yuzde_degisim = r.TeklifOncekiYuzdeDegisim,
                    satis_onceki_yuzde_degisim = r.SatisOncekiYuzdeDegisim
                });
            });

            app.MapGet("/api/reports/borc-alacak", (HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                DateTime? start = null, end = null;
                var q = ctx.Request.Query;
                // Uses the same start/end parsing as the summary route: invariant culture, date
                // only, null when missing or invalid.
                if (DateTime.TryParse(q["start"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sd)) start = sd.Date;
                if (DateTime.TryParse(q["end"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ed)) end = ed.Date;

                (BorcAlacakOzet ozet, List<BorcAlacakSatir> satirlar) = BorcAlacakRaporHelper.Hesapla(start, end);
                // The response holds an ozet summary and one satirlar entry per row. The overdue
                // threshold gecikme_gun_esigi is written as a fixed 7 here, not read from the
                // helper's result.
                return Results.Json(new
                {
                    ozet = new
                    {
                        toplam_alacak = ozet.ToplamAlacak,
                        toplam_borc = ozet.ToplamBorc,
                        geciken_alacak = ozet.GecikenAlacak,
                        geciken_borc = ozet.GecikenBorc,
                        alacakli_cari_sayisi = ozet.AlacakliCariSayisi,
                        borclu_cari_sayisi = ozet.BorcluCariSayisi,
                        geciken_alacak_sayisi = ozet.GecikenAlacakSayisi,
                        geciken_borc_sayisi = ozet.GecikenBorcSayisi,
                        gecikme_gun_esigi = 7
                    },
                    satirlar = satirlar.Select(s => new
                    {
                        cari_id = s.CariId,
                        cari_kodu = s.CariKodu,
                        unvan = s.Unvan,
                        cari_tipi = s.CariTipi,
                        telefon = s.Telefon,
                        alacak_kalan = s.AlacakKalan,
                        alacak_en_eski = s.AlacakEnEski,
                        alacak_gun = s.AlacakGun,
                        borc_kalan = s.BorcKalan,
                        borc_en_eski = s.BorcEnEski,
                        borc_gun = s.BorcGun,
                        alacak_kaynak = s.AlacakKaynak,
                        borc_kaynak = s.BorcKaynak
                    })
                });
            });

            app.MapGet("/api/reports/sales-leaders", (HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                DateTime? start = null, end = null;
                var q = ctx.Request.Query;
                if (DateTime.TryParse(q["start"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sd)) start = sd.Date;
                if (DateTime.TryParse(q["end"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ed)) end = ed.Date;

                // HesaplaSolPanel returns three ranked lists, for users, products and accounts,
                // over the same date range.
                var solPanel = SatisRaporHelper.HesaplaSolPanel(start, end);

                // These query-syntax projections are lazy and run only when Results.Json
                // serializes the response.
                var kullanicilar = from k in solPanel.Kullanicilar
                                   select new { sira = k.Sira, kullanici_adi = k.KullaniciAdi, satis_adedi = k.SatisAdedi, toplam_tutar = k.ToplamTutar };

                var urunler = from u in solPanel.Urunler
                              select new
                              {
                                  // image_path carries the product's relative image path exactly
                                  // as the helper supplies it.
                                  sira = u.Sira,
                                  product_id = u.ProductId,
                                  barkod = u.Barkod,
                                  urun_adi = u.UrunAdi,
                                  aciklama = u.Aciklama,
                                  satilan_miktar = u.SatilanMiktar,
                                  ciro = u.Ciro,
                                  stok_miktar = u.StokMiktar,
                                  image_path = u.ImagePathRelative
                              };

                var cariler = from c in solPanel.Cariler
                              select new { sira = c.Sira, cari_id = c.CariId, unvan = c.Unvan, satis_adedi = c.SatisAdedi, toplam_tutar = c.ToplamTutar };

                // The variable names become the JSON keys kullanicilar, urunler and cariler.
                return Results.Json(new { kullanicilar, urunler, cariler });
            });

            app.MapGet("/api/reports/quote-leaders", (HttpContext ctx) =>
            {
                if (!TryGetWebSession(ctx, out string role, out _)) return Results.Json(new { }, statusCode: 401);
                if (!CanSeeStok(role)) return Results.Json(new { error = "Yetkiniz yok" }, statusCode: 403);

                DateTime? start = null, end = null;
                var q = ctx.Request.Query;
                if (DateTime.TryParse(q["start"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sd)) start = sd.Date;
                if (DateTime.TryParse(q["end"].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ed)) end = ed.Date;

                // Mirrors sales-leaders but reads quote data from TeklifRaporHelper. The keys
                // reuse the same names, such as satis_adedi, satilan_miktar and ciro, so both
                // routes produce the same JSON shape.
                var solPanel = TeklifRaporHelper.HesaplaSolPanel(start, end);

                var kullanicilar = from k in solPanel.Kullanicilar
                                   select new { sira = k.Sira, kullanici_adi = k.KullaniciAdi, satis_adedi = k.SatisAdedi, toplam_tutar = k.ToplamTutar };

                var urunler = from u in solPanel.Urunler
                              select new
                              {
                                  sira = u.Sira,
                                  product_id = u.ProductId,
                                  barkod = u.Barkod,
                                  urun_adi = u.UrunAdi,
                                  aciklama = u.Aciklama,
                                  satilan_miktar = u.SatilanMiktar,
                                  ciro = u.Ciro,
                                  stok_miktar = u.StokMiktar,
                                  image_path = u.ImagePathRelative
                              };

                var cariler = from c in solPanel.Cariler
                              select new { sira = c.Sira, cari_id = c.CariId, unvan = c.Unvan, satis_adedi = c.SatisAdedi, toplam_tutar = c.ToplamTutar };

                return Results.Json(new { kullanicilar, urunler, cariler });
            });

            app.MapGet("/api/server-time", (HttpContext ctx) =>
            {
                // Only a valid session is required here. Role and the second out value are
                // discarded, so no permission check applies.
                if (!TryGetWebSession(ctx, out _, out _)) return Results.Json(new { }, statusCode: 401);
                // The time is the host's local clock, formatted to whole seconds with no offset or
                // zone suffix.
                return Results.Json(new { time = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") });
            });
        }
    }
}
