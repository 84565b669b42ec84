/*
 * Builds per-account receivable and payable report rows. Hesapla loads all accounts, all quotes
 * with totals and the sales baskets once. For each customer-type account it collects sale items
 * with SatisKalemleri and applies collected payments oldest-first through AcikKalemler. It then
 * keeps the open items inside the optional date range and sums them with Topla. Supplier-type
 * accounts sum their open manual-debt slices instead. KalanAlacak gives one account's remaining
 * receivable with no date filter.
 */
using System.Globalization;

namespace ElroVio.Data;

/// <summary>Dönemde açık kalemler için — aynı cari burada <b>aynı anda</b> hem alacak hem borç kalanı olabilir; ikisi de raporlanır.</summary>
public record BorcAlacakSatir(
    long CariId,
    string CariKodu,
    string Unvan,
    string CariTipi,
    string? Telefon,
    double AlacakKalan,
    DateTime? AlacakEnEski,
    int AlacakGun,
    double BorcKalan,
    DateTime? BorcEnEski,
    int BorcGun,
    string? AlacakKaynak,
    string? BorcKaynak,
    string? ParaBirimi = null);

/// <summary>Vadeli satış / manuel borç mantığı cari ekstresi ile uyumlu.</summary>
public static class CariAlacakHesap
{
    /// <summary>Satış sayılan teklif durumları.</summary>
    public static bool TeklifSatisaSayilir(TeklifInfo t)
    {
        // A null status becomes empty. The ordinal comparisons need the exact accented,
        // case-sensitive text.
        var durum = (t.Durum ?? "").Trim();
        if (string.Equals(durum, "Onaylandı", StringComparison.Ordinal)) return true;
        // A null TamamlanmaOdemeTuru also passes, because `is not 0` is true for null; only an
        // explicit 0 excludes a completed quote.
        if (string.Equals(durum, "Tamamlandı", StringComparison.Ordinal)
            && t.TamamlanmaOdemeTuru is not 0) return true;
        return false;
    }

    /// <summary>Satış kalemleri: yalnız vadeli ödeme türü olanlar alacak satırına girer.</summary>
    public static List<(DateTime Tarih, double Tutar)> SatisKalemleri(
        IEnumerable<(TeklifInfo Teklif, TeklifOzetBilgi Ozet)> cariTeklifleri,
        IEnumerable<SatisSepetDto> cariSatislari)
    {
        var kalemler = new List<(DateTime Tarih, double Tutar)>();
        // Collects sale log IDs already linked to quotes, so the second loop does not count the
        // same sale twice. This loop must therefore finish before the sales loop runs.
        var satisLogIds = new HashSet<long>();

        foreach (var (teklif, ozet) in cariTeklifleri)
        {
            // For a null SaleLogId the comparison is false, so the Value access only runs on a
            // positive ID.
            if (teklif.SaleLogId > 0)
                satisLogIds.Add(teklif.SaleLogId!.Value);

            if (!TeklifSatisaSayilir(teklif))
                continue;

            // Quotes are not filtered by payment type here; only the sales loop checks for
            // "Vadeli". The discounted total wins, and the grand total is used only when it is
            // null.
            kalemler.Add((
                ParseTarih(teklif.CreatedAt),
                ozet.IndirimliToplam ?? ozet.GenelToplam));
        }

        foreach (var s in cariSatislari)
        {
            if (satisLogIds.Contains(s.LogId))
                continue;
            // A case-insensitive substring match; a null payment type never matches, so that sale
            // is skipped.
            if (!(s.OdemeTuru ?? "").Contains("Vadeli", StringComparison.OrdinalIgnoreCase))
                continue;

            kalemler.Add((s.CreatedAt, s.IndirimliToplam));
        }

        return kalemler;
    }

    /// <summary>Müşteri carisi için yerel satış − ödeme cari kalan alacağı.</summary>
    public static double KalanAlacak(long cariId)
    {
        var c = TedarikciHelper.GetById(cariId);
        // An unknown account has no receivable.
        if (c is null) return 0;

        var cariTeklifleri = CariDetayHelper.GetTekliflerForCariLocal(cariId, c.CariKodu, c.Unvan);
        // Only SALE entries among at most 1500 fetched transactions feed the sum.
        var cariSatislari = CariDetayHelper.GetIslemlerForCariLocal(
                cariId, take: 1500)
            .Where(x => string.Equals(x.EntityType, "SALE", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Sepet);
        var kalemler = SatisKalemleri(cariTeklifleri, cariSatislari);
        var toplanan = kalemler.Sum(k => k.Tutar);
        var odemeToplam = CariEkstreHelper.GetTahsilatTotal(cariId);
        // Overpayment is clamped, never negative. For example, sales of 1000 + 250.5 with 1300
        // paid gives −49.5, which is returned as 0.
        return Math.Max(0d, Math.Round(toplanan - odemeToplam, 2));
    }

    /// <summary>Henüz alınmamış satış miktarının tarih sırasıyla açık kalemleri.</summary>
    public static List<(DateTime Tarih, double Tutar)> AcikKalemler(
        List<(DateTime Tarih, double Tutar)> kalemler, double alinanOdeme)
    {
        var acik = new List<(DateTime Tarih, double Tutar)>();
        var kalanOdeme = alinanOdeme;

        // Payments are consumed oldest item first. For example, items 100 then 200 with 150 paid:
        // the first is fully covered and 50 remains, so the second stays open at 150.
        foreach (var (tarih, tutar) in kalemler.OrderBy(k => k.Tarih))
        {
            var odulenen = Math.Min(kalanOdeme, tutar);
            kalanOdeme -= odulenen;
            var kalan = tutar - odulenen;
            // Remainders of 0.009 or less are treated as paid, which drops floating-point cent
            // fragments.
            if (kalan > 0.009)
                acik.Add((tarih, kalan));
        }

        return acik;
    }

    public static (double Tutar, DateTime? EnEskiVade) KalanVeEnEski(
        List<(DateTime Tarih, double Tutar)> kalemler, double alinanOdeme) =>
        Topla(AcikKalemler(kalemler, alinanOdeme));

    /// <summary>Rapor ve hesap akışı için tek toplama noktası.</summary>
    public static (double Tutar, DateTime? EnEskiVade) Topla(
        IEnumerable<(DateTime Tarih, double Tutar)> acikKalemler)
    {
        // Sorting makes liste[0] the oldest open date.
        var liste = acikKalemler.OrderBy(k => k.Tarih).ToList();
        var tutar = Math.Round(liste.Sum(k => k.Tutar), 2);
        // A total at or below 0.01 is reported as zero with no date. A positive total also implies
        // a non-empty list, so the index access below is reached only when there is at least one
        // item.
        if (tutar <= 0.01) return (0, null);
        return (tutar, liste[0].Tarih);
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture. A null or unparseable value
    /// becomes MinValue, which sorts as the oldest item.
    /// </summary>
    private static DateTime ParseTarih(string? createdAt) =>
        DateTime.TryParse(createdAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var d)
            ? d
            : DateTime.TryParse(createdAt, out d)
                ? d
                : DateTime.MinValue;
}

/// <summary>Cari kartlarından kalan alacak ve borç rapor satırları üretir.</summary>
public static class BorcAlacakRaporHelper
{
    /// <summary>Günden bu yana gecikmiş sayılan satır eşiği.</summary>
    public const int GecikmeGunEsigi = 7;

    public static (BorcAlacakOzet Ozet, List<BorcAlacakSatir> Satirlar) Hesapla(
        DateTime? baslangic = null, DateTime? bitis = null)
    {
        DateTime? aralikBas = null;
        DateTime? aralikBit = null;
        // The range applies only when at least one end is given. A missing end becomes today, and
        // a missing start equals the end. Reversed ends are swapped, and the end is stretched to
        // the last tick of its day so that whole day is included.
        if (baslangic.HasValue || bitis.HasValue)
        {
            var bit = bitis?.Date ?? DateTime.Today;
            var bas = baslangic?.Date ?? bit;
            if (bas > bit) (bas, bit) = (bit, bas);
            aralikBas = bas;
            aralikBit = bit.AddDays(1).AddTicks(-1);
        }

        var cariler = TedarikciHelper.GetAll(null);
        var tumTeklifler = TeklifHelper.GetAllWithTotals();
        // Baskets from the last 20 years, capped at 20,000, are grouped by account once, so the
        // loop does lookups instead of queries. Baskets without a positive CariId are dropped.
        var tumSatislar = SatisSepetRaporHelper
                .GetSepetler(DateTime.Today.AddYears(-20), DateTime.Today, take: 20_000)
                .Where(s => s.CariId is > 0)
                .GroupBy(s => s.CariId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

        var satirlar = new List<BorcAlacakSatir>();
        // One shared "now" keeps every row's day count on the same reference time.
        var now = DateTime.Now;

        foreach (var c in cariler)
        {
            double alacakKalan = 0;
            DateTime? alacakEnEski = null;
            // An account can match both customer and supplier checks, and then both sides are
            // computed.
            if (IsMusteriTipi(c.CariTipi))
            {
                var ck = (c.CariKodu ?? "").Trim();
                var uv = (c.Unvan ?? "").Trim();
                var cariTeklifleri = tumTeklifler
                    .Where(t => CariDetayHelper.TeklifCariEslesiyor(t.Teklif, c.Id, ck, uv));
                var cariSatislari = tumSatislar.TryGetValue(c.Id, out var sl)
                    ? sl
                    : new List<SatisSepetDto>();
                var kalemler = CariAlacakHesap.SatisKalemleri(cariTeklifleri, cariSatislari);
                // Payments are allocated across all items before the range filter. The range only
                // chooses which remaining open items are summed, so payments can settle items
                // dated outside it.
                var alinan = CariEkstreHelper.GetTahsilatTotal(c.Id);
                (alacakKalan, alacakEnEski) = CariAlacakHesap.Topla(
                    CariAlacakHesap.AcikKalemler(kalemler, alinan).Where(k =>
                        aralikBas == null && aralikBit == null
                        || (k.Tarih >= (aralikBas ?? DateTime.MinValue) && k.Tarih <= (aralikBit ?? DateTime.MaxValue))));
            }

            double borcKalan = 0;
            DateTime? borcEnEski = null;
            // Supplier debt comes from slices that are already open, so no payment allocation
            // happens here.
            if (IsTedarikciTipi(c.CariTipi))
            {
                (borcKalan, borcEnEski) = CariAlacakHesap.Topla(
                    CariEkstreHelper.GetManuelBorcAcikDilimler(c.Id)
                        .Where(d => aralikBas == null && aralikBit == null
                                    || (d.Tarih >= (aralikBas ?? DateTime.MinValue) && d.Tarih <= (aralikBit ?? DateTime.MaxValue)))
                        .Select(d => (d.Tarih, d.Kalan)));
            }

            // Accounts with nothing owed on either side produce no row.
            if (alacakKalan <= 0.01 && borcKalan <= 0.01) continue;

            var unvan = (c.Unvan ?? "").Trim();
            var kodu = (c.CariKodu ?? "").Trim();
            var tip = NormalizeCariTipi(c.CariTipi);
            // Day counts are floored whole days since the oldest open item. A future-dated item is
            // clamped to 0 days.
            satirlar.Add(new BorcAlacakSatir(
                c.Id,
                kodu,
                unvan,
                tip,
                string.IsNullOrWhiteSpace(c.Telefon) ? null : c.Telefon.Trim(),
                Math.Round(alacakKalan, 2),
                alacakEnEski,
                alacakEnEski is null ? 0 : Math.Max(0, (int)Math.Floor((now - alacakEnEski.Value).TotalDays)),
                Math.Round(borcKalan, 2),
                borcEnEski,
                borcEnEski is null ? 0 : Math.Max(0, (int)Math.Floor((now - borcEnEski.Value).TotalDays)),
                alacakKalan > 0.01 ? "Toplam satış − alınan ödemeler" : "—",
                borcKalan > 0.01 ? "Borç ekle − borç öde" : "—",
                c.ParaBirimi));
        }

        // Rows are sorted by the larger of the two balances, largest first, then by title,
        // ignoring case under the current culture.
        satirlar = satirlar
            .OrderByDescending(s => Math.Max(s.AlacakKalan, s.BorcKalan))
            .ThenBy(s => s.Unvan, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Overdue amounts and counts include only rows whose respective day count is at least
        // GecikmeGunEsigi (7).
        var ozet = new BorcAlacakOzet(
            Math.Round(satirlar.Sum(s => s.AlacakKalan), 2),
            Math.Round(satirlar.Sum(s => s.BorcKalan), 2),
            Math.Round(satirlar.Where(s => s.AlacakKalan > 0.01 && s.AlacakGun >= GecikmeGunEsigi)
                .Sum(s => s.AlacakKalan), 2),
            Math.Round(satirlar.Where(s => s.BorcKalan > 0.01 && s.BorcGun >= GecikmeGunEsigi)
                .Sum(s => s.BorcKalan), 2),
            satirlar.Count(s => s.AlacakKalan > 0.01),
            satirlar.Count(s => s.BorcKalan > 0.01),
            satirlar.Count(s => s.AlacakKalan > 0.01 && s.AlacakGun >= GecikmeGunEsigi),
            satirlar.Count(s => s.BorcKalan > 0.01 && s.BorcGun >= GecikmeGunEsigi));

        return (ozet, satirlar);
    }

    private static bool IsMusteriTipi(string? tip)
    {
        var t = (tip ?? "").Trim();
        // An empty type counts as a customer, and both the accented and unaccented spellings
        // match.
        if (t.Length == 0) return true;
        return t.Contains("Müşteri", StringComparison.OrdinalIgnoreCase)
               || t.Contains("Musteri", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTedarikciTipi(string? tip)
    {
        var t = (tip ?? "").Trim();
        // Any type containing "Tedarik", in any case, counts as a supplier. An empty type does
        // not.
        return t.Contains("Tedarik", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeCariTipi(string? tip)
    {
        var t = (tip ?? "").Trim();
        // An empty type is displayed as "Müşteri", matching IsMusteriTipi's treatment of empty
        // input.
        if (t.Length == 0) return "Müşteri";
        return t;
    }
}
