/*
 * Dialog window whose button sets DialogResult to true, which closes it and reports acceptance to
 * a ShowDialog caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for AirportProperties.xaml
    /// </summary>
    public partial class AirportProperties : Window
    {
        public AirportProperties()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
