using System;

namespace ElroVio.Data;

/// <summary>Kullanıcı bilgileri (users tablosu). Id, Username, Role, CreatedAt; opsiyonel: Ad, Soyad, Telefon. IsLicenseUser true ise lisans kullanıcısı (Id=-1) satırıdır.</summary>
public record UserInfo(
    long Id,
    string Username,
    string Role,
    string CreatedAt,
    string? Ad = null,
    string? Soyad = null,
    string? Telefon = null)
{
    /// <summary>Görünecek metin: "username (role)" formatında</summary>
    public string DisplayText => $"{Username} ({Role})";
    /// <summary>Listede görünen sıra numarası (1'den başlar)</summary>
    public int SiraNo { get; init; }
    /// <summary>true ise lisans ile gelen kullanıcı satırı; düzenleme/silme kapalı olmalı</summary>
    public bool IsLicenseUser { get; init; }
    /// <summary>Sunucu tarihi (tarih ve saat)</summary>
    public string CreatedAtFormatted
    {
        get
        {
            // The license row has no real creation time.
            if (IsLicenseUser) return "—";
            // An unparseable value is shown unchanged instead of failing.
            if (!DateTime.TryParse(CreatedAt, out var dt)) return CreatedAt;
            // Parsing uses the current culture; output is day.month.year with 24-hour time.
            return dt.ToString("dd.MM.yyyy HH:mm");
        }
    }
}
