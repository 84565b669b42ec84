using ElroVio.Data;

namespace ElroVio.ViewModels;

/// <summary>
/// Log tablosunda bir satır. Tablo sütunlarını kendisi üretir (AutoGenerateColumns): her public
/// özellik bir sütundur; kaydın kendisi bu yüzden internal.
/// </summary>
public sealed class LogRowItem
{
    internal ActivityLogInfo Log { get; }

    public LogRowItem(ActivityLogInfo log) => Log = log;

    public string Tarih => Log.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss");
    public string Kullanici => Log.Username;
    public string Islem => Log.ActionType;
    public string Varlik => ActivityEntityLabels.GetDisplayLabel(Log.EntityType);
    public string Aciklama => Log.Description;
}
