using System.Net.Http;
using System.Text.Json;
using ElroVio.Data;

namespace ElroVio.Services;

/// <summary>Ana ekranda WhatsApp Boost satır/sütun durum noktası: Hidden (ok=true veya bilinmiyor), Ok (ok=false), Warning, Error (504/timeout/proxy down).</summary>
public enum WhatsAppHealthLevel
{
    /// <summary>Gizle: ok=true veya henüz kontrol edilmedi.</summary>
    Hidden,
    /// <summary>Ok=false: kırmızı.</summary>
    Ok,
    /// <summary>Kota/yavaş istek: sarı.</summary>
    Warning,
    /// <summary>504, bağlantı hatası, timeout; proxy veya env değişkeni eksik: mavi.</summary>
    Error,
}
