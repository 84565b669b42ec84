/*
 * Single-line text prompt. The label gets a trailing colon, and the initial value starts selected
 * so typing replaces it. OK stores the trimmed text in Result, which may be empty; Cancel leaves
 * Result null.
 */
using System.Windows;

namespace ElroVio.Views
{
    public partial class InputBoxWindow : Window
    {
        public string? Result { get; private set; }

        public InputBoxWindow(string label, string initialValue = "")
        {
            InitializeComponent();
            TxtLabel.Text = label + ":";
            TxtValue.Text = initialValue;
            TxtValue.SelectAll();
            TxtValue.Focus();
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            Result = null;
            DialogResult = false;
            Close();
        }

        private void BtnTamam_Click(object sender, RoutedEventArgs e)
        {
            Result = TxtValue.Text?.Trim();
            DialogResult = true;
            Close();
        }
    }
}
