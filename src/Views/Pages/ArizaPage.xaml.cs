/*
 * WPF user control code-behind whose constructor loads the control's XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using ElroVio.Services;
using Microsoft.Win32;

namespace ElroVio.Views.Pages
{
    public partial class ArizaPage : UserControl
    {
        public ArizaPage()
        {
            // Builds the XAML element tree; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
