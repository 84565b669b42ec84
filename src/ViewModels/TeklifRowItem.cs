using ElroVio.Data;

namespace ElroVio.ViewModels;

/// <summary>Teklif listesinde bir satır: teklif ve toplam özeti.</summary>
public sealed class TeklifRowItem : SecilebilirSatir
{
    public TeklifInfo Teklif { get; }
    public int Sira { get; }
    public TeklifOzetBilgi Ozet { get; }

    public TeklifRowItem(TeklifInfo t, int sira, TeklifOzetBilgi o)
    {
        Teklif = t;
        Sira = sira;
        Ozet = o;
    }
}
