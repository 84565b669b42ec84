using System;
using System.Collections.Generic;

namespace ElroVio.License;

public enum LicenseTier
{
    Basic,
    Pro,
    Full
}

/// <summary>
/// Modül anahtarları: ana penceredeki kutucukların Tag değerleri ve lisans dosyasındaki modül listesi.
/// </summary>
public enum ModuleKey
{
    Anasayfa,
    Kullanici,
    Stok,
    Depo,
    Ariza,
    Hatirlatici,
    Cari,
    Teklif,
    Satis,
    Rapor,
    Logs,
    Ayarlar,
    CariHesap,
    FaturalandirmaSistemi,
    AlisVerisIslemleri,
    StokTakip,
    KasaIslemleri
}

/// <summary>Lisansın açtığı ek yetenekler; verilmeyen değer null kalır.</summary>
public sealed class LicenseCapabilities
{
    public bool? AllowSharing { get; set; }
    public bool? AllowRemoteClient { get; set; }
    public bool? AllowWhatsApp { get; set; }
}

/// <summary>Doğrulanmış lisansın içeriği (ve cihaz talebi dosyasının gövdesi).</summary>
public sealed class LicenseInfo
{
    public string DeviceId { get; set; } = "";
    public int Version { get; set; }
    public LicenseTier Tier { get; set; }
    public string? Username { get; set; }
    public string? PasswordHash { get; set; }
    public DateTime? BitisTarihi { get; set; }
    /// <summary>null: modül listesi yok (yetki kademeden gelir).</summary>
    public List<string>? EnabledModuleKeys { get; set; }
    public LicenseCapabilities? Capabilities { get; set; }
}
