/*
 * Fetches current weather for a coordinate from a forecast endpoint, turns it into a
 * WeatherSnapshot, and supplies display helpers for a dashboard weather card. The GetAsync
 * overloads funnel into one method that builds the query, reads the JSON "current" object field by
 * field, and returns null on any failure. The card helpers pick a two-colour gradient from the
 * weather code and day flag, then shift it by local clock time. They also choose text contrast, a
 * compass label and a description. All members are static, and requests share one HttpClient.
 */
using ElroVio.Data;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ElroVio.Services
{
    /// <summary>
    /// Open-Meteo — ücretsiz, API anahtarı gerekmez (anlık hava).
    /// Dokümantasyon: https://open-meteo.com/en/docs
    /// </summary>
    public static class DashboardWeatherService
    {
        /// <summary>
        /// One client serves every request and is built once by CreateClient, so its timeout and
        /// header apply to all calls.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        public const string WeatherUrlSettingKey = "dashboard_weather_url";

        private static HttpClient CreateClient()
        {
            // A request slower than 20 seconds is cancelled, and the resulting exception lands in
            // GetAsync's catch and becomes null.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "M-Storage-Dashboard/1.0");
            return h;
        }

        public static async Task<WeatherSnapshot?> GetIstanbulAsync(CancellationToken ct = default)
            => await GetAsync(41.0082, 28.9784, "İstanbul", ct).ConfigureAwait(false);

        /// <summary>
        /// Callers that give only coordinates get the Europe/Istanbul time zone.
        /// </summary>
        public static Task<WeatherSnapshot?> GetAsync(double lat, double lon, string label, CancellationToken ct = default)
            => GetAsync(lat, lon, label, "Europe/Istanbul", ct);

        public static async Task<WeatherSnapshot?> GetAsync(
            double lat,
            double lon,
            string label,
            string timezoneId,
            CancellationToken ct = default)
        {
            // Anlık değerler `current` parametreleriyle istenir (`current_weather` yerine).
            var zone = Uri.EscapeDataString(string.IsNullOrWhiteSpace(timezoneId) ? "Europe/Istanbul" : timezoneId.Trim());
            // Invariant culture keeps a dot as the decimal separator, so 41.0082 is never written
            // as 41,0082 under a Turkish culture, which would break the query.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The forecast address is a setting (dashboard_weather_url); Open-Meteo when unset.
            var adres = SettingsHelper.Get(WeatherUrlSettingKey)?.Trim();
            // The zone is escaped, so Europe/Istanbul is sent as Europe%2FIstanbul, and wind speed
            // is requested in km/h to match WindSpeedKmh.
            var url =
                (string.IsNullOrEmpty(adres) ? "https://api.open-meteo.com/v1/forecast" : adres) +
                "?latitude=" + lat.ToString(inv) + "&longitude=" + lon.ToString(inv) +
                "&current=temperature_2m,relative_humidity_2m,apparent_temperature,weather_code,wind_speed_10m,wind_direction_10m,wind_gusts_10m,pressure_msl,precipitation,cloud_cover,is_day" +
                "&timezone=" + zone +
                "&windspeed_unit=kmh";
            try
            {
                // A non-success status makes GetStringAsync throw, and the catch below turns that
                // into null, as it does for cancellation through ct.
                var json = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("current", out var cur))
                    return null;
                // These fields fall back to 0 when absent, and apparent temperature falls back to
                // the air temperature. A present but non-numeric value makes GetDouble or GetInt32
                // throw, so the whole call returns null.
                var t = cur.TryGetProperty("temperature_2m", out var te) ? te.GetDouble() : 0;
                var tApp = cur.TryGetProperty("apparent_temperature", out var ap) ? ap.GetDouble() : t;
                var h = cur.TryGetProperty("relative_humidity_2m", out var he) ? he.GetInt32() : 0;
                var w = cur.TryGetProperty("wind_speed_10m", out var we) ? we.GetDouble() : 0;
                var code = cur.TryGetProperty("weather_code", out var ce) ? ce.GetInt32() : 0;
                int? winDir = null;
                // Optional fields are read only when numeric, so a JSON null leaves them null
                // (precipitation stays 0) instead of failing the call; direction and cloud cover
                // are rounded to whole numbers.
                if (cur.TryGetProperty("wind_direction_10m", out var wd) && wd.ValueKind == JsonValueKind.Number)
                    winDir = (int)Math.Round(wd.GetDouble());
                double? gust = null;
                if (cur.TryGetProperty("wind_gusts_10m", out var wg) && wg.ValueKind == JsonValueKind.Number)
                    gust = wg.GetDouble();
                double? pressure = null;
                if (cur.TryGetProperty("pressure_msl", out var pm) && pm.ValueKind == JsonValueKind.Number)
                    pressure = pm.GetDouble();
                double precip = 0;
                if (cur.TryGetProperty("precipitation", out var pr) && pr.ValueKind == JsonValueKind.Number)
                    precip = pr.GetDouble();
                int? cloud = null;
                if (cur.TryGetProperty("cloud_cover", out var cl) && cl.ValueKind == JsonValueKind.Number)
                    cloud = (int)Math.Round(cl.GetDouble());
                bool? isDay = null;
                if (cur.TryGetProperty("is_day", out var isd) && isd.ValueKind == JsonValueKind.Number)
                    isDay = isd.GetInt32() != 0;
                DateTimeOffset? obs = null;
                if (cur.TryGetProperty("time", out var tm) && tm.ValueKind == JsonValueKind.String)
                {
                    var ts = tm.GetString();
                    // Example: utc_offset_seconds 10800 gives +03:00, so a wall time of 14:00
                    // becomes 11:00 UTC; without the field the offset is zero.
                    var zoneOffset = root.TryGetProperty("utc_offset_seconds", out var uo) && uo.ValueKind == JsonValueKind.Number
                        ? TimeSpan.FromSeconds(uo.GetDouble())
                        : TimeSpan.Zero;
                    // A time with no offset is wall-clock time in the requested zone; it is
                    // placed at the zone's reported UTC offset and then converted to UTC.
                    if (!string.IsNullOrEmpty(ts) &&
                        DateTime.TryParse(ts,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None,
                            out var o))
                    {
                        // A string that carries its own offset parses with Local kind, so it goes
                        // through the machine's offset rather than zoneOffset before the UTC
                        // conversion.
                        obs = (o.Kind == DateTimeKind.Unspecified
                            ? new DateTimeOffset(o, zoneOffset)
                            : new DateTimeOffset(o)).ToUniversalTime();
                    }
                    else if (!string.IsNullOrEmpty(ts) &&
                        DateTimeOffset.TryParse(ts,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var o2))
                    {
                        // This fallback assumes UTC only when the string has no offset of its own.
                        obs = o2;
                    }
                }

                return new WeatherSnapshot
                {
                    LocationLabel = label,
                    Latitude = lat,
                    Longitude = lon,
                    TemperatureC = t,
                    ApparentTemperatureC = tApp,
                    RelativeHumidity = h,
                    WindSpeedKmh = w,
                    WindDirectionDegrees = winDir,
                    WindGustsKmh = gust,
                    PressureMslHpa = pressure,
                    PrecipitationMm = precip,
                    CloudCoverPercent = cloud,
                    IsDay = isDay,
                    ObservationTimeUtc = obs,
                    WeatherCode = code,
                };
            }
            catch { return null; }
        }

        public static string WindDirectionLabelTurkish(int degrees)
        {
            // Normalises any integer, negatives included, to 0–359: -30 gives 330.
            var d = (degrees % 360 + 360) % 360;
            // Adding 22.5 centres each of the eight 45-degree sectors on its compass point: 350
            // gives floor(372.5/45)=8, wrapped to 0, and 330 gives 7, the last arm.
            var idx = (int)Math.Floor((d + 22.5) / 45.0) % 8;
            return idx switch
            {
                0 => "K",
                1 => "KD",
                2 => "D",
                3 => "GD",
                4 => "G",
                5 => "GB",
                6 => "B",
                _ => "KB",
            };
        }

        /// <summary>
        /// Gökyüzü tonu: önce WMO kodu (fırtına/kar/yağmur/sis), sonra gece (is_day).
        /// Arka tam opak. Tonlar yerel saate göre hafifçe kaydırılır (şafak, akşam, gece).
        /// </summary>
        public static Brush CardBackgroundBrush(int weatherCode, bool? isDay, DateTime? localClock = null)
        {
            byte r1, g1, b1, r2, g2, b2;

            // Only an explicit false means night; a null day flag is treated as day.
            var night = isDay is false;
            // Codes 95, 96 and 99 are in both the rain and storm sets, but storm is tested first
            // in the chain below, so it wins.
            var rain = (weatherCode >= 51 && weatherCode <= 67) || (weatherCode >= 80 && weatherCode <= 82)
                       || weatherCode is 95 or 96 or 99;
            var snow = weatherCode is 71 or 72 or 73 or 74 or 75 or 76 or 77 or 85 or 86;
            var storm = weatherCode is 95 or 96 or 99;
            var fog = weatherCode is 45 or 48;

            // The first matching condition picks the top and bottom colours, so weather outranks
            // night and a rainy night still gets the rain palette; code 0 gets its own palette and
            // every other code the default.
            if (storm) (r1, g1, b1, r2, g2, b2) = (45, 55, 76, 26, 31, 46);
            else if (snow) (r1, g1, b1, r2, g2, b2) = (184, 201, 232, 139, 157, 196);
            else if (rain) (r1, g1, b1, r2, g2, b2) = (92, 124, 168, 61, 82, 120);
            else if (fog) (r1, g1, b1, r2, g2, b2) = (168, 176, 196, 122, 132, 156);
            else if (night) (r1, g1, b1, r2, g2, b2) = (54, 61, 92, 34, 38, 58);
            else if (weatherCode == 0) (r1, g1, b1, r2, g2, b2) = (107, 179, 255, 61, 139, 232);
            else (r1, g1, b1, r2, g2, b2) = (140, 180, 232, 90, 126, 196);

            var top = Color.FromRgb(r1, g1, b1);
            var bottom = Color.FromRgb(r2, g2, b2);
            // With no clock supplied the current local time is used, so the same inputs can give
            // different brushes through the day.
            ApplyLocalClockTint(ref top, ref bottom, localClock ?? DateTime.Now);

            var g = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
            };
            g.GradientStops.Add(new GradientStop(top, 0));
            g.GradientStops.Add(new GradientStop(bottom, 1));
            // Freezing makes the brush immutable, so it can be shared and used from threads other
            // than the one that created it.
            g.Freeze();
            return g;
        }

        private static void ApplyLocalClockTint(ref Color top, ref Color bottom, DateTime local)
        {
            // Clock time as fractional hours: 18:30 gives 18.5, inside the evening band.
            var fx = local.Hour + local.Minute / 60.0;
            // The bands leave 4:30–5:00, 8:30–17:30 and 20:30–21:00 untinted, and in this dawn
            // band the bottom stop is mixed more strongly than the top.
            if (fx >= 5.0 && fx < 8.5)
            {
                bottom = LerpRgb(bottom, Color.FromRgb(255, 196, 154), 0.14);
                top = LerpRgb(top, Color.FromRgb(255, 224, 200), 0.08);
            }
            else if (fx >= 17.5 && fx < 20.5)
            {
                top = LerpRgb(top, Color.FromRgb(255, 138, 92), 0.12);
                bottom = LerpRgb(bottom, Color.FromRgb(74, 56, 104), 0.18);
            }
            else if (fx >= 21.0 || fx < 4.5)
            {
                // The night band pulls both stops toward very dark blues.
                top = LerpRgb(top, Color.FromRgb(24, 28, 50), 0.22);
                bottom = LerpRgb(bottom, Color.FromRgb(12, 14, 24), 0.2);
            }
        }

        private static Color LerpRgb(Color a, Color b, double t)
        {
            // The cast truncates: mixing 61 toward 255 by 0.14 gives 61 + 27.16, stored as 88.
            static byte L(byte x, byte y, double u) => (byte)(x + (y - x) * u);
            // Clamping t keeps every mixed channel between the two input colours.
            if (t <= 0) return a;
            if (t >= 1) return b;
            return Color.FromRgb(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
        }

        /// <summary>Kar ve sis gradyanında koyu metin; diğer tüm durumlarda açık metin.</summary>
        public static bool PreferLightForeground(int weatherCode, bool? isDay)
        {
            // These are the same snow and fog code sets CardBackgroundBrush uses, so the text
            // choice follows the gradient picked there.
            bool snowy = weatherCode is 71 or 72 or 73 or 74 or 75 or 76 or 77 or 85 or 86;
            bool fog = weatherCode is 45 or 48;
            if (snowy || fog) return false;
            return true;
        }

        /// <summary>
        /// Only listed codes get a specific label; others, such as 56 or 72, get the default even
        /// though CardBackgroundBrush treats them as rain or snow.
        /// </summary>
        public static string DescribeWeatherCode(int code) => code switch
        {
            0 => "Açık",
            1 or 2 or 3 => "Parçalı bulutlu",
            45 or 48 => "Sis",
            51 or 53 or 55 => "Çisenti",
            61 or 63 or 65 => "Yağmurlu",
            71 or 73 or 75 => "Karlı",
            77 => "Kar taneleri",
            80 or 81 or 82 => "Sağanak",
            85 or 86 => "Kar sağanağı",
            95 => "Gök gürültülü",
            96 or 99 => "Dolu riski",
            _ => "Değişken"
        };
    }
}
