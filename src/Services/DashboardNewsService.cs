using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElroVio.Data;

namespace ElroVio.Services;

/// <summary>
/// Web sayfasının haber kutusu: ayarlardaki RSS adresinden (dashboard_news_rss_url) son haberler.
/// Adres girilmemişse liste boştur.
/// </summary>
public static class DashboardNewsService
{
    public const string RssUrlSettingKey = "dashboard_news_rss_url";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public sealed record Item(string Title, string Link, string? ImageUrl, DateTimeOffset? Published, string SourceHint);

    public static async Task<IEnumerable<Item>> GetNewsAsync(int take, CancellationToken ct)
    {
        var url = SettingsHelper.Get(RssUrlSettingKey)?.Trim();
        if (string.IsNullOrEmpty(url))
            return Array.Empty<Item>();

        // Network and XML errors reach the caller, as with the exchange rates.
        await using var stream = await Http.GetStreamAsync(url, ct).ConfigureAwait(false);
        var doc = XDocument.Load(stream);
        var kaynak = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "channel")?.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value.Trim();
        if (string.IsNullOrEmpty(kaynak))
            kaynak = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;

        return doc.Descendants()
            .Where(e => e.Name.LocalName == "item")
            .Select(e => new Item(
                Child(e, "title") ?? "",
                Child(e, "link") ?? "",
                ImageOf(e),
                DateTimeOffset.TryParse(Child(e, "pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
                kaynak))
            .Where(i => i.Title.Length > 0)
            .Take(take)
            .ToList();
    }

    private static string? Child(XElement e, string localName)
        => e.Elements().FirstOrDefault(c => c.Name.LocalName == localName)?.Value.Trim();

    /// <summary>enclosure, media:content veya media:thumbnail url'i.</summary>
    private static string? ImageOf(XElement e)
        => e.Elements()
            .Where(c => c.Name.LocalName is "enclosure" or "content" or "thumbnail")
            .Select(c => (string?)c.Attribute("url"))
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
}
