/*
 * Holds a fixed table of places the dashboard can offer, each with a lookup key, display label,
 * coordinates and time zone. Default is the first entry, and FindByKey and FindByLabelExact
 * resolve a stored or typed value back to an entry, returning null for blank or unknown input.
 * Both lookups scan the array in order.
 */
namespace ElroVio.Services;

/// <summary>
/// Dashboard hava kartında seçilebilen önemli şehirler — listeye yeni şehir eklemek için buraya satır açın.
/// </summary>
public static class DashboardWeatherPlaces
{
    /// <summary>
    /// Value type with value equality; TimezoneId defaults to Europe/Istanbul, so only entries that
    /// pass another zone differ.
    /// </summary>
    public readonly record struct Place(string Key, string Label, double Lat, double Lon, string TimezoneId = "Europe/Istanbul");

    /// <summary>
    /// Order matters: the first entry is Default and the lookups return the first match. Keys here
    /// are plain ASCII and unique.
    /// </summary>
    public static readonly Place[] Places =
    {
        new("istanbul", "İstanbul", 41.0082, 28.9784),
        new("ankara", "Ankara", 39.9334, 32.8597),
        new("izmir", "İzmir", 38.4237, 27.1428),
        new("bursa", "Bursa", 40.1826, 29.0665),
        new("antalya", "Antalya", 36.8969, 30.7133),
        new("adana", "Adana", 37.0000, 35.3213),
        new("konya", "Konya", 37.8667, 32.4833),
        new("gaziantep", "Gaziantep", 37.0662, 37.3833),
        new("mersin", "Mersin", 36.8121, 34.6415),
        new("eskisehir", "Eskişehir", 39.7767, 30.5206),
        new("trabzon", "Trabzon", 41.0015, 39.7178),
        new("kayseri", "Kayseri", 38.7312, 35.4787),
        new("diyarbakir", "Diyarbakır", 37.9144, 40.2306),
        new("samsun", "Samsun", 41.2867, 36.3300),
        new("denizli", "Denizli", 37.7765, 29.0864),
        new("sanliurfa", "Şanlıurfa", 37.1674, 38.7955),
        new("malatya", "Malatya", 38.3552, 38.3095),
        new("erzurum", "Erzurum", 39.9043, 41.2678),
        new("van", "Van", 38.4891, 43.4089),
        new("bodrum", "Bodrum", 37.0344, 27.4305),
        new("alanya", "Alanya", 36.5436, 31.9998),

        // KKTC / Kuzey Kıbrıs (enlem/boylam yaklaşık; farklı saat dilimi)
        new("kktc_lefkosa", "Lefkoşa (KKTC)", 35.1856, 33.3823, TimezoneId: "Asia/Nicosia"),
        new("kktc_girne", "Girne (KKTC)", 35.3369, 33.3192, TimezoneId: "Asia/Nicosia"),
        new("kktc_magusa", "Gazimağusa / Mağusa (KKTC)", 35.1249, 33.9388, TimezoneId: "Asia/Nicosia"),
        new("kktc_guzelyurt", "Güzelyurt (KKTC)", 35.1833, 32.9833, TimezoneId: "Asia/Nicosia"),
        new("kktc_iskele", "İskele (KKTC)", 35.2756, 33.8925, TimezoneId: "Asia/Nicosia"),
        new("kktc_lefke", "Lefke (KKTC)", 35.1167, 32.8333, TimezoneId: "Asia/Nicosia"),
        new("kktc_yedikonuk", "Yedikonuk / Dipkarpaz (KKTC)", 35.3333, 34.2833, TimezoneId: "Asia/Nicosia"),
        new("kktc_alsancak", "Alsancak (KKTC)", 35.3333, 33.1667, TimezoneId: "Asia/Nicosia"),
    };

    /// <summary>
    /// The Istanbul entry as things stand; reordering the table changes the default.
    /// </summary>
    public static Place Default => Places[0];

    public static Place? FindByKey(string? key)
    {
        // Blank input gives null; otherwise the trimmed key is compared ordinally, ignoring case.
        if (string.IsNullOrWhiteSpace(key)) return null;
        foreach (var p in Places)
        {
            if (string.Equals(p.Key, key.Trim(), System.StringComparison.OrdinalIgnoreCase))
                return p;
        }
        return null;
    }

    /// <summary>
    /// Matches the whole trimmed label with ordinal case folding, not Turkish rules, so "istanbul"
    /// does not equal "İstanbul"; FindByKey suits ASCII input.
    /// </summary>
    public static Place? FindByLabelExact(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        var t = label.Trim();
        foreach (var p in Places)
        {
            if (string.Equals(p.Label, t, System.StringComparison.OrdinalIgnoreCase))
                return p;
        }
        return null;
    }

    /// <summary>
    /// Public name of the setting for the place choice.
    /// </summary>
    public const string SettingsKey = "dashboard_weather_place";
}
