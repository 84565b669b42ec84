namespace ElroVio.Data;

/// <summary>
/// Fatura listesi için kullanılan bilgi kaydı.
/// </summary>
public record FaturaInfo(
    long Id,
    string FaturaNo,
    string FaturaTarihi,
    long? CariId,
    string MusteriAdi,
    double GenelIndirimTutar = 0.0,
    double GenelIndirimYuzde = 0.0,
    bool KdvDahil = false,
    string? OdemeTuru = null,
    string? WordPath = null,
    string? PdfPath = null,
    bool Iade = false,
    string? CariKodu = null
)
{
    /// <summary>
    /// Liste ve basılı çıktılarda gösterim: önce cari kodu, sonra unvan.
    /// </summary>
    public string MusteriDisplay =>
        string.IsNullOrWhiteSpace(CariKodu)
            ? MusteriAdi
            : $"{CariKodu} | {MusteriAdi}";
}
