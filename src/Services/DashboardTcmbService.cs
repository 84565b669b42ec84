/*
 * Downloads the TCMB daily exchange-rate XML and turns it into TcmbRateLine entries for seven
 * currencies. GetRatesAsync fetches through one shared HttpClient, scans Currency elements, reads
 * their fields with LocalChild, parses them with ParseInt and ParseDecimal, scales each rate to a
 * single unit, and sorts the result into a fixed currency order.
 */
using ElroVio.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ElroVio.Services;

public static class DashboardTcmbService
{
    /// <summary>
    /// One client shared by all calls, set up once by CreateClient with a 20-second timeout and a
    /// fixed User-Agent.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    public const string TcmbUrlSettingKey = "dashboard_tcmb_url";

    private static HttpClient CreateClient()
    {
        var c = new HttpClient();
        c.Timeout = TimeSpan.FromSeconds(20);
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "M-Storage-Dashboard/1.0");
        return c;
    }

    public static async Task<IReadOnlyList<TcmbRateLine>> GetRatesAsync(CancellationToken ct = default)
    {
        // Network and XML errors are not caught here and reach the caller.
        // The address is a setting (dashboard_tcmb_url); TCMB's own when unset.
        var adres = SettingsHelper.Get(TcmbUrlSettingKey)?.Trim();
        // A blank or missing setting falls back to the built-in address.
        await using var stream = await Http.GetStreamAsync(string.IsNullOrEmpty(adres) ? "https://www.tcmb.gov.tr/kurlar/today.xml" : adres, ct).ConfigureAwait(false);
        var doc = XDocument.Load(stream);
        var root = doc.Root;
        if (root == null) return Array.Empty<TcmbRateLine>();
        var want = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "USD", "EUR", "GBP", "CHF", "JPY", "SAR", "AED",
        };
        var list = new List<TcmbRateLine>();
        // Matches Currency elements at any depth by local name, ignoring namespace and case.
        foreach (var cur in root.Descendants().Where(e => e.Name.LocalName.Equals("Currency", StringComparison.OrdinalIgnoreCase)))
        {
            // The code comes from the Kod attribute, else CurrencyCode; a missing code becomes ""
            // and the filter skips it.
            var code = (string?)cur.Attribute("Kod") ?? (string?)cur.Attribute("CurrencyCode") ?? "";
            if (!want.Contains(code)) continue;
            var unitS = LocalChild(cur, "Unit");
            var nameS = LocalChild(cur, "Isim");
            var buyS = LocalChild(cur, "ForexBuying");
            var sellS = LocalChild(cur, "ForexSelling");
            // A missing Unit element counts as 1.
            var unit = ParseInt(unitS ?? "1");
            var name = nameS ?? code;
            var buy = ParseDecimal(buyS);
            var sell = ParseDecimal(sellS);
            // Rates become per single unit: a Unit of 100 with a buying rate of 25 gives 0.25.
            if (unit > 1) { buy /= unit; sell /= unit; }
            list.Add(new TcmbRateLine { Code = code, Name = name.Trim(), ForexBuying = buy, ForexSelling = sell });
        }

        var order = new[] { "USD", "EUR", "GBP", "CHF", "JPY", "SAR", "AED" };
        // Fixed display order; a code that matched want only case-insensitively, such as "usd", is
        // not found by the case-sensitive IndexOf and goes last with 99.
        list.Sort((a, b) =>
        {
            var i1 = Array.IndexOf(order, a.Code);
            var i2 = Array.IndexOf(order, b.Code);
            if (i1 < 0) i1 = 99;
            if (i2 < 0) i2 = 99;
            return i1.CompareTo(i2);
        });
        return list;
    }

    private static int ParseInt(string s)
    {
        // Blank, unparsable, zero or negative units all become 1, so the division in GetRatesAsync
        // never divides by zero.
        if (string.IsNullOrWhiteSpace(s)) return 1;
        if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return 1;
        return Math.Max(1, v);
    }

    private static decimal ParseDecimal(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Commas become dots and the text is parsed invariantly, so "32,5" reads as 32.5; blank or
        // unparsable text gives 0.
        return decimal.TryParse(s.Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Value of the first direct child with that local name, case-insensitive; null when none
    /// exists, which lets callers put in defaults.
    /// </summary>
    private static string? LocalChild(XElement cur, string local)
        => cur.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(local, StringComparison.OrdinalIgnoreCase))?.Value;
}
