/*
 * A notification card view model whose read, pinned and dismissed flags raise change notifications
 * when toggled by the user; all other values are fixed at construction.
 */
using System;
using System.Windows.Media;

namespace ElroVio.ViewModels;

/// <summary>
/// Ana sayfa bildirim kartı. Okundu / sabitlendi / kapatıldı durumu kullanıcı işlemiyle değişir.
/// </summary>
public sealed class DashboardNotificationRowItem : GozlenebilirNesne
{
    private bool _isRead;
    private bool _isPinned;
    private bool _isDismissed;

    public string Key { get; }
    public DateTime CreatedAt { get; }
    public string Title { get; }
    public string Description { get; }
    public string MetaLine { get; }
    public string Glyph { get; }
    public SolidColorBrush AccentBrush { get; }
    public bool IsLoading { get; }
    public bool AllowDismiss { get; }

    public bool IsRead
    {
        get => _isRead;
        // The event is raised only on a real change, so setting the same value twice does not
        // refresh bindings.
        set { if (_isRead != value) { _isRead = value; OnPropertyChanged(); } }
    }

    public bool IsPinned
    {
        get => _isPinned;
        set { if (_isPinned != value) { _isPinned = value; OnPropertyChanged(); } }
    }

    public bool IsDismissed
    {
        get => _isDismissed;
        set { if (_isDismissed != value) { _isDismissed = value; OnPropertyChanged(); } }
    }

    /// <summary>"az önce", "5 dk önce", "3 sa önce", "2 gün önce" ya da tarih.</summary>
    public string RelativeTime
    {
        get
        {
            // The age is measured against local DateTime.Now, so CreatedAt is expected in local
            // time. A future CreatedAt gives a negative difference and shows "az önce".
            var fark = DateTime.Now - CreatedAt;
            if (fark.TotalMinutes < 1) return "az önce";
            if (fark.TotalHours < 1) return $"{(int)fark.TotalMinutes} dk önce";
            // For example, 90 minutes gives TotalHours 1.5, which passes the day check and prints
            // "1 sa önce" after truncation.
            if (fark.TotalDays < 1) return $"{(int)fark.TotalHours} sa önce";
            if (fark.TotalDays < 7) return $"{(int)fark.TotalDays} gün önce";
            // Seven days or older shows the plain date.
            return CreatedAt.ToString("dd.MM.yyyy");
        }
    }

    public DashboardNotificationRowItem(string key, DateTime createdAt, string title, string description, string metaLine,
        string glyph, Color accent, bool isUnread, bool isLoading, bool allowDismiss)
    {
        Key = key;
        CreatedAt = createdAt;
        Title = title;
        Description = description;
        MetaLine = metaLine;
        Glyph = glyph;
        var brush = new SolidColorBrush(accent);
        // Freezing makes the brush read-only, so WPF lets it be used from threads other than the
        // one that created it.
        brush.Freeze();
        AccentBrush = brush;
        // The constructor takes unread, while the state is stored as read, so the flag is
        // inverted.
        _isRead = !isUnread;
        IsLoading = isLoading;
        AllowDismiss = allowDismiss;
    }
}
