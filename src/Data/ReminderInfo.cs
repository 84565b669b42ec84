/*
 * An immutable reminder record that derives its state and display text from its stored fields. It
 * counts as completed when CompletedAt is set, as due or expired by comparing RemindAt with local
 * DateTime.Now, and as recurring when any repeat count is positive. The formatted properties show
 * "-" for dates left at DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace ElroVio.Data;

public record ReminderInfo(
    long Id,
    string Title,
    string Description,
    DateTime RemindAt,
    DateTime CreatedAt,
    DateTime? CompletedAt = null,
    string? WhatsappPhoneDigits = null,
    DateTime? WhatsappNotifiedAt = null,
    bool WhatsappPermanentFail = false,
    int RepeatDays = 0,
    int RepeatMonths = 0,
    int RepeatYears = 0,
    string? WhatsappDisplayName = null)
{
    public bool IsCompleted => CompletedAt.HasValue;

    /// <summary>
    /// Uses strict &lt; while IsDue uses &lt;=, so at the exact instant RemindAt equals Now, IsDue
    /// is true and IsExpired is still false.
    /// </summary>
    public bool IsExpired => !IsCompleted && RemindAt < DateTime.Now;

    /// <summary>Tamamlanmamış ve vade geldi (uygulama içi uyarı).</summary>
    public bool IsDue => !IsCompleted && RemindAt <= DateTime.Now;

    public bool IsRecurring => RepeatDays > 0 || RepeatMonths > 0 || RepeatYears > 0;

    public string RemindAtFormatted => RemindAt == DateTime.MinValue ? "-" : RemindAt.ToString("dd.MM.yyyy HH:mm");
    public string CreatedAtFormatted => CreatedAt == DateTime.MinValue ? "-" : CreatedAt.ToString("dd.MM.yyyy HH:mm");
    public string CompletedAtFormatted => CompletedAt.HasValue ? CompletedAt.Value.ToString("dd.MM.yyyy HH:mm") : "-";

    public string Status
    {
        get
        {
            // Completion outranks everything else, then expiry, then recurrence. For example, an
            // uncompleted reminder with RepeatMonths = 1 and a past RemindAt gets the
            // recurring-overdue text, not the plain expired one.
            if (IsCompleted) return "Tamamlandı";

            if (IsExpired)
                return IsRecurring ? "Tekrarlı (vade geçti)" : "Süresi doldu";

            return IsRecurring ? "Tekrarlı" : "Yaklaşıyor";
        }
    }

    /// <summary>
    /// A blank phone gives "—" even if a display name is set; the name replaces the digits only
    /// when a phone exists.
    /// </summary>
    public string WhatsappTargetDisplay =>
        string.IsNullOrWhiteSpace(WhatsappPhoneDigits)
            ? "—"
            : !string.IsNullOrWhiteSpace(WhatsappDisplayName)
                ? WhatsappDisplayName!
                : WhatsappPhoneDigits!;

    public string RepeatDisplay
    {
        get
        {
            // Only positive parts are listed, in day, month, year order; RepeatDays = 3,
            // RepeatYears = 1 gives "3 gün, 1 yıl".
            if (!IsRecurring) return "—";
            var parts = new List<string>();
            if (RepeatDays > 0) parts.Add($"{RepeatDays} gün");
            if (RepeatMonths > 0) parts.Add($"{RepeatMonths} ay");
            if (RepeatYears > 0) parts.Add($"{RepeatYears} yıl");
            return string.Join(", ", parts);
        }
    }
}
