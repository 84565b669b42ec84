using System;
using System.Data.Common;

namespace ElroVio.Data;

/// <summary>Ayarlar tablosu ile deneme sona erme zamanı (ilk giriş) yönetimi.</summary>
public static class SettingsHelper
{
    private const string TrialStartKey = "trial_start";

    public static string? Get(string key)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = @key";
        cmd.AddWithValue("@key", key);
        // Returns null when the key has no row.
        return cmd.ExecuteScalar()?.ToString();
    }

    public static void Set(string key, string value)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.UpsertSetting(conn, key, value);
    }

    /// <summary>Deneme süresi başlangıcı; yoksa bugünü kaydeder.</summary>
    public static DateTime GetOrSetTrialStart()
    {
        // A stored value that does not parse is overwritten with today, which starts the trial
        // again.
        var raw = Get(TrialStartKey);
        if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(raw, out var parsed))
            return parsed;
        var today = DateTime.Today;
        // The first call on a fresh settings table stores today, so either trial check starts the
        // clock.
        Set(TrialStartKey, today.ToString("yyyy-MM-dd"));
        return today;
    }

    /// <summary>Bugün ile başlangıç arasındaki fark 10 günden azsa true (deneme açık).</summary>
    public static bool IsTrialValid()
    {
        var start = GetOrSetTrialStart();
        var diff = (DateTime.Today - start).TotalDays;
        // Valid on days 0 through 9 after the start, and false from day 10.
        return diff < 10;
    }

    /// <summary>10 gün kuralı: 0. gün = 10, 9. gün = 1, 10+ gün = 0. IsTrialValid fark &lt; 10 ile eşleşir.</summary>
    public static int GetTrialDaysRemaining()
    {
        var start = GetOrSetTrialStart();
        var diffDays = (DateTime.Today - start).TotalDays;
        // The start and today are both whole dates, so diffDays is a whole number. For example,
        // day 3 leaves 7. Any later day is clamped to 0.
        var remaining = 10 - (int)diffDays;
        return Math.Max(0, remaining);
    }
}
