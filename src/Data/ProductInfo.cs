/*
 * Immutable product record: positional values hold stored fields and nullable reference ids;
 * init-only properties add display text and serial numbers.
 */
using System.Collections.Generic;

namespace ElroVio.Data;

public record ProductInfo(
    long Id,
    string Barkod,
    string Marka,
    string Model,
    string Aciklama,
    long? KategoriId,
    int? BirimId,
    long? TedarikciId,
    double Miktar,
    double MinStokSeviyesi,
    double AlisFiyati,
    double SatisFiyati,
    long? VergiOraniId,
    string CreatedAt,
    string? ImagePath = null)
{
    /// <summary>
    /// When an object initializer omits them, these extras default to empty strings and a fresh
    /// empty list rather than null.
    /// </summary>
    public string KategoriAdi { get; init; } = "";
    public string BirimAdi { get; init; } = "";
    public string VergiOraniAdi { get; init; } = "";
    public string TedarikciDisplay { get; init; } = "";
    public List<string> SeriNumaralari { get; init; } = new();
}
