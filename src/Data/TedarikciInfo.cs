/*
 * Holds one supplier or account record and builds the text shown for it in dropdowns, then checks
 * whether text typed or selected in a dropdown refers back to this record.
 */
namespace ElroVio.Data;

/// <summary>
/// Immutable tedarikci projection.
/// </summary>
public record TedarikciInfo(
    long Id,
    string Unvan,
    string Adres,
    string Telefon,
    string? CariKodu = null,
    string? CariTipi = null,
    string? KisaAd = null,
    string? Email = null,
    string? CreatedAtFormatted = null,
    string? ParaBirimi = null)
{
    /// <summary>Notlar; liste sorgusu doldurmaz, uzak cari listesi doldurur.</summary>
    public string? Notlar { get; init; }
    public string DisplayText => string.IsNullOrWhiteSpace(KisaAd) ? Unvan : KisaAd!;
    /// <summary>
    /// Blank parts are dropped so no empty separators appear, e.g. CariKodu null, KisaAd "ABC",
    /// Telefon "555" gives "ABC | 555".
    /// </summary>
    public string TedarikciDropdownDisplay =>
        string.Join(" | ", new[] { CariKodu, DisplayText, Telefon }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string CariDropdownDisplay =>
        string.Join(" | ", new[] { CariKodu, Unvan, Telefon }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public bool MatchesDropdownText(string? text)
    {
        // Null or whitespace input never matches.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var normalized = text.Trim();
        // Trimmed text is compared case-insensitively with the title, the short name, the full
        // account display, and the code plus title without the phone.
        return string.Equals(Unvan, normalized, StringComparison.OrdinalIgnoreCase)
               || string.Equals(KisaAd ?? "", normalized, StringComparison.OrdinalIgnoreCase)
               || string.Equals(CariDropdownDisplay, normalized, StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrWhiteSpace(CariKodu) && string.Equals(CariKodu + " | " + Unvan, normalized, StringComparison.OrdinalIgnoreCase));
    }
}
