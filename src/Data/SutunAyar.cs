namespace ElroVio.Data;

/// <summary>Kullanıcı arayüzünde tablo sütun genişlik/başlık ayarı.</summary>
/// <param name="GenislikCm">Sütun genişliği (santimetre)</param>
/// <param name="Baslik">Görünen başlık</param>
/// <param name="BaglantiTipi">Binding FieldName karşılığı (ör. urunAdi, stokMiktari)</param>
public record SutunAyar(double GenislikCm, string Baslik, string BaglantiTipi);
