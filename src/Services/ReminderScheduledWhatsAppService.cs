using ElroVio.Data;
using ElroVio.License;

namespace ElroVio.Services;

/// <summary>Zamanı gelmiş hatırlatıcılar için arka planda WhatsApp kuyruğu doldurur.</summary>
public static class ReminderScheduledWhatsAppService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task ProcessDueRemindersAsync()
    {
        // A zero timeout makes an overlapping call return at once instead of waiting, so runs
        // never overlap.
        if (!await Gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            if (!LicensePolicy.Current.CanUseWhatsApp) return;
            EvolutionWhatsAppService.EnsureWhatsAppEnabledWhenApiConfigured();
            if (!EvolutionWhatsAppService.IsMessagingConfigured()) return;

            var batch = ReminderHelper.GetPendingWhatsappNotifications(40);
            foreach (var r in batch)
            {
                var to = EvolutionWhatsAppService.NormalizeRecipient(r.WhatsappPhoneDigits);
                var body = (r.Description ?? "").Trim();
                // Reminders lacking a usable number or text are not queued, and one already waiting
                // in the outbox is not queued again.
                if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(body) || ReminderWhatsAppOutboxHelper.HasPendingForReminder(r.Id)) continue;
                ReminderWhatsAppOutboxHelper.Enqueue(r.Id, to, body);
            }

            await EvolutionWhatsAppService.ProcessOutboxAsync().ConfigureAwait(false);
            // Recurring reminders advance only after the outbox has been processed.
            ReminderHelper.ProcessDueRecurringReminders();
        }
        finally
        {
            Gate.Release();
        }
    }
}
