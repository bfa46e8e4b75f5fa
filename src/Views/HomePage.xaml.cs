/*
 * Code-behind of the home page, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PstSplit.Views
{
    public partial class HomePage : UserControl
    {
        public HomePage()
        {
            InitializeComponent();
        }
    }
}
