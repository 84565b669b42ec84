/*
 * Checks the home page data services against a local stub feed server instead of the live sources.
 * YedekAsync starts the stub on its own port and points the exchange rate, weather and news URL
 * settings at it. Each test then reads through the normal service calls. Each test holds the
 * server in a using declaration so it is disposed when the test ends.
 */
using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Ana sayfa kaynakları (kurlar, hava, haberler) stubs/dashboard-feeds yedeğinden.</summary>
public class AnasayfaTests
{
    private static async Task<NodeSureci> YedekAsync()
    {
        var s = new NodeSureci();
        // The server script receives its port through the PORT variable, and the URLs below use
        // the same port.
        await s.BaslatAsync(Path.Combine("dashboard-feeds", "server.js"), new Dictionary<string, string> { ["PORT"] = s.Port.ToString() });
        SettingsHelper.Set(DashboardTcmbService.TcmbUrlSettingKey, $"http://127.0.0.1:{s.Port}/kurlar/today.xml");
        SettingsHelper.Set(DashboardWeatherService.WeatherUrlSettingKey, $"http://127.0.0.1:{s.Port}/v1/forecast");
        SettingsHelper.Set(DashboardNewsService.RssUrlSettingKey, $"http://127.0.0.1:{s.Port}/rss.xml");
        return s;
    }

    [Fact]
    public async Task Yedi_doviz_birim_basina_gelir_digerleri_gelmez()
    {
        using var yedek = await YedekAsync();
        var kurlar = await DashboardTcmbService.GetRatesAsync();
        // The stub feed may hold more currencies, but only these seven may come back, in this
        // order.
        Assert.Equal(new[] { "USD", "EUR", "GBP", "CHF", "JPY", "SAR", "AED" }, kurlar.Select(k => k.Code));
        var jpy = kurlar.Single(k => k.Code == "JPY");
        // The test name says these JPY values are per single unit.
        Assert.Equal((0.231002m, 0.232531m), (jpy.ForexBuying, jpy.ForexSelling));
        Assert.Equal(("ABD DOLARI", 35.6420m), (kurlar[0].Name, kurlar[0].ForexBuying));
    }

    [Fact]
    public async Task Hava_durumu_okumasinin_uyeleri()
    {
        using var yedek = await YedekAsync();
        // The coordinates and label passed in must come back unchanged on the result, as the next
        // assertion shows.
        var w = await DashboardWeatherService.GetAsync(41.0082, 28.9784, "İstanbul", "Europe/Istanbul");
        Assert.NotNull(w);
        Assert.Equal(("İstanbul", 41.0082, 28.9784), (w!.LocationLabel, w.Latitude, w.Longitude));
        Assert.Equal((11.4, 9.8, 76, 61, 18.7), (w.TemperatureC, w.ApparentTemperatureC, w.RelativeHumidity, w.WeatherCode, w.WindSpeedKmh));
        Assert.Equal((215, 35.3, 1012.6, 0.4, 88, true), (w.WindDirectionDegrees, w.WindGustsKmh, w.PressureMslHpa, w.PrecipitationMm, w.CloudCoverPercent, w.IsDay));
        Assert.NotNull(w.ObservationTimeUtc);
    }

    [Fact]
    public async Task Haberler_rss_akisindan_gelir()
    {
        using var yedek = await YedekAsync();
        var haberler = (await DashboardNewsService.GetNewsAsync(10, CancellationToken.None)).ToList();
        // The limit of 10 is above the feed size, so both stub items come back.
        Assert.Equal(2, haberler.Count);
        Assert.Equal(("Merkez Bankası faiz kararını açıkladı", "https://haber.example/ekonomi/faiz", "https://haber.example/img/faiz.jpg", "Yerel Haber Akışı"),
            (haberler[0].Title, haberler[0].Link, haberler[0].ImageUrl, haberler[0].SourceHint));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 9, 30, 0, TimeSpan.Zero), haberler[0].Published);
        // The second item has no image, and its ImageUrl must stay null rather than become an
        // empty string.
        Assert.Null(haberler[1].ImageUrl);
        // A limit of 1 returns exactly one item.
        Assert.Single(await DashboardNewsService.GetNewsAsync(1, CancellationToken.None));
    }
}
