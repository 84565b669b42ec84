/*
 * Holds three immutable records for quote data: the quote header, its line items and a summary of
 * totals for the preview. Each record has an explicit constructor that sets its init-only
 * properties, so C# generates no parameterless constructor and instances are built through that
 * constructor. Each record also has a hand-written Deconstruct whose outputs follow the
 * constructor's parameter order. TeklifLineInfo works out its line totals on every read instead of
 * storing them, so they always match the current quantity, price and discount.
 */
using System.Text.Json.Serialization;

namespace ElroVio.Data
{
    /// <summary>
    /// Teklif liste/detay verisi icin model.
    /// </summary>
    public record TeklifInfo
    {
        public long Id { get; init; }
        public long? CariId { get; init; }
        public string MusteriAdi { get; init; }
        public string CreatedAt { get; init; }
        public string Durum { get; init; }
        public double GenelIndirimTutar { get; init; }
        public double GenelIndirimYuzde { get; init; }
        public bool KdvDahil { get; init; }
        public string? CariKodu { get; init; }
        public int? TamamlanmaOdemeTuru { get; init; }
        public long? SaleLogId { get; init; }

        /// <summary>
        /// Only the first five values are required; the discounts default to zero, KdvDahil to
        /// false and the remaining fields to null.
        /// </summary>
        public TeklifInfo(long Id, long? CariId, string MusteriAdi, string CreatedAt, string Durum,
            double GenelIndirimTutar = 0, double GenelIndirimYuzde = 0, bool KdvDahil = false, string? CariKodu = null,
            int? TamamlanmaOdemeTuru = null, long? SaleLogId = null)
        {
            this.Id = Id;
            this.CariId = CariId;
            this.MusteriAdi = MusteriAdi;
            this.CreatedAt = CreatedAt;
            this.Durum = Durum;
            this.GenelIndirimTutar = GenelIndirimTutar;
            this.GenelIndirimYuzde = GenelIndirimYuzde;
            this.KdvDahil = KdvDahil;
            this.CariKodu = CariKodu;
            this.TamamlanmaOdemeTuru = TamamlanmaOdemeTuru;
            this.SaleLogId = SaleLogId;
        }

        /// <summary>
        /// Musteri name display: "CARI_KODU | Unvani" veya sadece "Unvani"
        /// </summary>
        public string MusteriDisplay
        {
            get
            {
                // A code that is null, empty or only whitespace counts as missing. For example,
                // CariKodu "C001" with MusteriAdi "Depo" gives "C001 | Depo", while CariKodu "  "
                // gives just "Depo".
                if (!string.IsNullOrWhiteSpace(CariKodu))
                    return $"{CariKodu} | {MusteriAdi}";
                return MusteriAdi;
            }
        }

        /// <summary>
        /// Outputs follow the constructor's parameter order, so positional deconstruction yields
        /// all eleven values in that order. If a field is added, add it to the constructor and here
        /// in the same position.
        /// </summary>
        public void Deconstruct(out long Id, out long? CariId, out string MusteriAdi, out string CreatedAt, out string Durum,
            out double GenelIndirimTutar, out double GenelIndirimYuzde, out bool KdvDahil, out string? CariKodu,
            out int? TamamlanmaOdemeTuru, out long? SaleLogId)
        {
            Id = this.Id;
            CariId = this.CariId;
            MusteriAdi = this.MusteriAdi;
            CreatedAt = this.CreatedAt;
            Durum = this.Durum;
            GenelIndirimTutar = this.GenelIndirimTutar;
            GenelIndirimYuzde = this.GenelIndirimYuzde;
            KdvDahil = this.KdvDahil;
            CariKodu = this.CariKodu;
            TamamlanmaOdemeTuru = this.TamamlanmaOdemeTuru;
            SaleLogId = this.SaleLogId;
        }
    }

    /// <summary>
    /// Teklif line item modeli. Urun bilgisi dahil.
    /// </summary>
    public record TeklifLineInfo
    {
        public long Id { get; init; }
        public long QuoteId { get; init; }
        public long ProductId { get; init; }
        public double Miktar { get; init; }
        public double BirimFiyat { get; init; }
        public double IndirimYuzde { get; init; }

        // Urun bilgisi
        public string Barkod { get; init; }
        public string UrunAdi { get; init; }
        public string BirimAdi { get; init; }
        public string? ImagePath { get; init; }

        // Hesaplanan alanlar
        public double AraToplam => Miktar * BirimFiyat;
        /// <summary>
        /// IndirimYuzde is on a 0–100 scale. For example, Miktar 3, BirimFiyat 20 and IndirimYuzde
        /// 10 give AraToplam 60, IndirimTutar 6 and SatirToplam 54. These values are computed on
        /// every read, so a copy made with `with` and a changed quantity gets fresh totals.
        /// </summary>
        public double IndirimTutar => AraToplam * (IndirimYuzde / 100.0);
        public double SatirToplam => AraToplam - IndirimTutar;

        /// <summary>
        /// The product display fields start as empty strings and ImagePath as null. Callers can
        /// fill them with an object initializer after this constructor call, because their setters
        /// are init-only.
        /// </summary>
        public TeklifLineInfo(long Id, long QuoteId, long ProductId, double Miktar, double BirimFiyat, double IndirimYuzde)
        {
            this.Id = Id;
            this.QuoteId = QuoteId;
            this.ProductId = ProductId;
            this.Miktar = Miktar;
            this.BirimFiyat = BirimFiyat;
            this.IndirimYuzde = IndirimYuzde;
            Barkod = "";
            UrunAdi = "";
            BirimAdi = "";
            ImagePath = null;
        }

        /// <summary>
        /// Returns only the six stored line values; it leaves out the product display fields and
        /// the computed totals.
        /// </summary>
        public void Deconstruct(out long Id, out long QuoteId, out long ProductId, out double Miktar, out double BirimFiyat, out double IndirimYuzde)
        {
            Id = this.Id;
            QuoteId = this.QuoteId;
            ProductId = this.ProductId;
            Miktar = this.Miktar;
            BirimFiyat = this.BirimFiyat;
            IndirimYuzde = this.IndirimYuzde;
        }
    }

    /// <summary>
    /// Teklif preview icin ozet bilgi modeli.
    /// </summary>
    public record TeklifOzetBilgi
    {
        public double AraToplam { get; init; }
        public double KdvToplam { get; init; }
        public double GenelToplam { get; init; }
        public double? IndirimMiktari { get; init; }
        public double? IndirimliToplam { get; init; }
        public bool KdvSatirlariGoster { get; init; }

        /// <summary>
        /// The two discount values default to null rather than zero, so a missing discount can be
        /// told apart from a zero amount. KdvSatirlariGoster defaults to true.
        /// </summary>
        public TeklifOzetBilgi(
            double AraToplam,
            double KdvToplam,
            double GenelToplam,
            double? IndirimMiktari = null,
            double? IndirimliToplam = null,
            bool KdvSatirlariGoster = true)
        {
            this.AraToplam = AraToplam;
            this.KdvToplam = KdvToplam;
            this.GenelToplam = GenelToplam;
            this.IndirimMiktari = IndirimMiktari;
            this.IndirimliToplam = IndirimliToplam;
            this.KdvSatirlariGoster = KdvSatirlariGoster;
        }

        /// <summary>
        /// Outputs follow the constructor's parameter order, including the nullable discount
        /// values.
        /// </summary>
        public void Deconstruct(out double AraToplam, out double KdvToplam, out double GenelToplam,
            out double? IndirimMiktari, out double? IndirimliToplam, out bool KdvSatirlariGoster)
        {
            AraToplam = this.AraToplam;
            KdvToplam = this.KdvToplam;
            GenelToplam = this.GenelToplam;
            IndirimMiktari = this.IndirimMiktari;
            IndirimliToplam = this.IndirimliToplam;
            KdvSatirlariGoster = this.KdvSatirlariGoster;
        }
    }
}
