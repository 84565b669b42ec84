using System.Windows;
using System.Windows.Controls;
using ElroVio.Services;
using ElroVio.Controllers;
using ElroVio.Models;
using ElroVio.Services.Ariza;
using Microsoft.Win32;
using ElroVio.Views.Dialogs;
using ElroVio.Services.NetmonOCR;

namespace ElroVio.Views.Pages
{
    public partial class ArizaPage : UserControl
    {
        public ArizaPage()
        {
            // Loads the layout from ArizaPage.xaml; without this call the page has no content.
            InitializeComponent();
        }
    }
}
