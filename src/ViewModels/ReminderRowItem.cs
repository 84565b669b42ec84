/*
 * Wraps a ReminderInfo as a selectable table row with a fixed display order number, reading Id and
 * Title straight from the wrapped record.
 */
using ElroVio.Data;

namespace ElroVio.ViewModels;

/// <summary>Hatırlatıcı tablolarında bir satır.</summary>
public sealed class ReminderRowItem : SecilebilirSatir
{
    public ReminderInfo Info { get; }
    public int Sira { get; }
    public long Id => Info.Id;
    public string Title => Info.Title;

    public ReminderRowItem(ReminderInfo info, int sira)
    {
        Info = info;
        Sira = sira;
    }
}
