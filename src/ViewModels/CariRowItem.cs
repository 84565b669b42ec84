using ElroVio.Data;

namespace ElroVio.ViewModels;

/// <summary>Cari listesinde bir satır: sıra numarası ve sarılan cari bilgisi.</summary>
public sealed class CariRowItem : SecilebilirSatir
{
    public CariDisplayInfo Info { get; }
    public int Sira { get; }
    public long Id => Info.Id;
    public string Unvan => Info.Unvan;

    public CariRowItem(CariDisplayInfo info, int sira)
    {
        Info = info;
        Sira = sira;
    }
}
