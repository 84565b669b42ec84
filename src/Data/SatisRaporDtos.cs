namespace ElroVio.Data;

/// <summary>
/// Satış raporundaki "Satış Yapan Kullanıcılar" tablosu için satır.
/// </summary>
public record SatisRaporKullaniciDto(int Sira, string KullaniciAdi, int SatisAdedi, double ToplamTutar);

/// <summary>
/// Satış raporundaki "Satılan Ürünler" tablosu için satır.
/// </summary>
public record SatisRaporUrunDto(int Sira, long ProductId, string Barkod, string UrunAdi, string Aciklama, double SatilanMiktar, double Ciro, double StokMiktar, string? ImagePathRelative);

/// <summary>
/// Satış raporundaki "Satış Yapılan Cari/Firmalar" tablosu için satır.
/// </summary>
public record SatisRaporCariDto(int Sira, long? CariId, string Unvan, int SatisAdedi, double ToplamTutar);
