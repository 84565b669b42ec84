/*
 * Carries product values for an insert: the positional fields of ProductInfo except Id and
 * CreatedAt, with serial numbers required positionally and ImagePath optional.
 */
using System.Collections.Generic;

namespace ElroVio.Data;

public record ProductInsertDto(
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
    List<string> SeriNumaralari,
    string? ImagePath = null);
