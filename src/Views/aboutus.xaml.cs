/*
 * About window that shows the running assembly's version number after the word Version and closes
 * from Close_Click.
 */
using System.Reflection;
using System.Windows;

namespace PstSplit.Views
{
    public partial class aboutus : Window
    {
        public aboutus()
        {
            InitializeComponent();
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
