/*
 * Wraps a ProductInfo with its display order as a selectable stock list row; neither value changes
 * after construction.
 */
using ElroVio.Data;

namespace ElroVio.ViewModels;

/// <summary>Stok listesinde bir ürün satırı.</summary>
public sealed class StokRowItem : SecilebilirSatir
{
    public ProductInfo Product { get; }
    public int Sira { get; }

    public StokRowItem(ProductInfo p, int sira)
    {
        Product = p;
        Sira = sira;
    }
}
