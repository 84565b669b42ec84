/*
 * Code-behind for the depot page; it only builds the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using ElroVio.Data;
using ElroVio.ViewModels;

namespace ElroVio.Views.Pages
{
    public partial class DepoPage : UserControl
    {
        public DepoPage()
        {
            InitializeComponent();
        }
    }
}
