/*
 * WPF dialog window that exposes a list of strings through the Map dependency property; its button
 * accepts the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace OSM2Airport
{
    /// <summary>
    /// Interaction logic for OSMFilter.xaml
    /// </summary>
    public partial class OSMFilter : Window
    {
        public static readonly DependencyProperty MapProperty = DependencyProperty.Register("Map", typeof(List<String>), typeof(OSMFilter), new PropertyMetadata(new List<String>()));
        public List<String> Map
        {
            get { return (List<String>)GetValue(MapProperty); }
            set { SetValue(MapProperty, value); }
        }

        public OSMFilter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting DialogResult closes the window and is only allowed when it was opened with
        /// ShowDialog.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
