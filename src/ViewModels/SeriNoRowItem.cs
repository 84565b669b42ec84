/*
 * Pairs a serial number string with its display order as a selectable table row; both are set once
 * at construction.
 */
namespace ElroVio.ViewModels;

/// <summary>Seri numarası tablolarında bir satır.</summary>
public sealed class SeriNoRowItem : SecilebilirSatir
{
    public string Value { get; }
    public int Sira { get; }

    public SeriNoRowItem(string value, int sira)
    {
        Value = value;
        Sira = sira;
    }
}
