/*
 * Tracks a 14-day trial in a JSON file under the per-user M-Storage folder. GetTrialStatus creates
 * the file with the current device hash and UTC start time on first call. It then counts whole
 * local calendar days since the start date and reports whether any days remain. The file is tied
 * to one device hash, and read or write failures are swallowed.
 */
using ElroVio.License;
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ElroVio.License;

public static class TrialStateStore
{
    private const int TrialDays = 14;

    private static string TrialPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M-Storage", "trial_state.json");

    public static (bool IsTrialActive, int RemainingDays) GetTrialStatus(string currentDeviceId)
    {
        var state = ReadState();
        if (state == null)
        {
            state = new TrialState
            {
                DeviceId = currentDeviceId,
                StartedAtUtc = DateTime.UtcNow.ToString("O")
            };
            WriteState(state);
        }

        // A file written for another device reads as (false, 0) and is left unchanged.
        if (!string.Equals(state.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
            return (false, 0);

        // An unparseable start time counts from now, which gives the full 14 days.
        if (!DateTime.TryParse(state.StartedAtUtc, null, DateTimeStyles.RoundtripKind, out var startedAtUtc))
            startedAtUtc = DateTime.UtcNow;

        // Deneme süresi yerel tarihe göre hesaplanır
        var startedAtLocal = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc).ToLocalTime();
        var startedDate = startedAtLocal.Date;
        var elapsedDays = (DateTime.Today - startedDate).TotalDays;
        // Example: started on the 3rd and today is the 10th, so 7 elapsed days leave 7; on the
        // 17th, 14 elapsed days leave 0 and the trial is inactive. The start day itself counts as
        // a full day.
        var remainingDays = TrialDays - (int)elapsedDays;
        remainingDays = Math.Max(0, remainingDays);
        return (remainingDays > 0, remainingDays);
    }

    private static TrialState? ReadState()
    {
        try
        {
            if (!File.Exists(TrialPath))
                return null;
            // Invalid JSON or an I/O error returns null, the same as a missing file.
            return JsonSerializer.Deserialize<TrialState>(File.ReadAllText(TrialPath));
        }
        catch
        {
            return null;
        }
    }

    private static void WriteState(TrialState state)
    {
        try
        {
            var directory = Path.GetDirectoryName(TrialPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            // If this write fails, nothing is stored and the next call will try to create the file
            // again.
            File.WriteAllText(TrialPath, json);
        }
        catch
        {
            // Trial durumu yazılamasa da uygulama çalışmalı.
        }
    }

    private sealed class TrialState
    {
        public string DeviceId { get; set; } = "";
        public string StartedAtUtc { get; set; } = "";
    }
}
