/*
 * Immutable data holders filled once through init setters: one weather reading for a place and one
 * currency rate line. Nullable properties are readings that may be absent. Non-nullable ones
 * default to 0, or to "" for strings, when not set.
 */
using System;

namespace ElroVio.Services;

/// <summary>Bir konumun anlık hava durumu (Open-Meteo "current" alanlarından).</summary>
public sealed class WeatherSnapshot
{
    public string LocationLabel { get; init; } = "";
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double TemperatureC { get; init; }
    public double ApparentTemperatureC { get; init; }
    public int RelativeHumidity { get; init; }
    public double WindSpeedKmh { get; init; }
    public int? WindDirectionDegrees { get; init; }
    public double? WindGustsKmh { get; init; }
    public double? PressureMslHpa { get; init; }
    public double PrecipitationMm { get; init; }
    public int? CloudCoverPercent { get; init; }
    public bool? IsDay { get; init; }
    public DateTimeOffset? ObservationTimeUtc { get; init; }
    public int WeatherCode { get; init; }
}

/// <summary>TCMB döviz kuru satırı (birim başına alış / satış).</summary>
public sealed class TcmbRateLine
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Decimal keeps buying and selling rates as exact decimal values instead of binary floating
    /// point.
    /// </summary>
    public decimal ForexBuying { get; init; }
    public decimal ForexSelling { get; init; }
}
