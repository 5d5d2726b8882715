using System.Windows;
using System.Windows.Controls;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for Help.xaml
    /// </summary>
    public partial class Help : Window
    {
        /// <summary>
        /// Window with no content beyond its empty grid.
        /// </summary>
        public Help()
        {
            InitializeComponent();
        }
    }
}
