/*
 * A read-only window that shows a ReminderInfo's fields in text blocks, with a button that just
 * closes it.
 */
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views
{
    public partial class HatirlaticiDetayWindow : Window
    {
        public HatirlaticiDetayWindow(ReminderInfo info)
        {
            InitializeComponent();

            TxtBaslik.Text = info.Title;
            // A null description is shown as empty text.
            TxtAciklama.Text = info.Description ?? "";
            TxtHatirlatmaTarihi.Text = info.RemindAtFormatted;
            TxtDurum.Text = info.Status;
            TxtTamamlanmaTarihi.Text = info.CompletedAtFormatted;
            // Non-recurring reminders show a fixed label instead of the repeat text.
            TxtTekrar.Text = info.IsRecurring ? info.RepeatDisplay : "Tek seferlik";
            TxtWhatsApp.Text = info.WhatsappTargetDisplay;
        }

        private void BtnKapat_Click(object sender, RoutedEventArgs e) => Close();
    }
}
