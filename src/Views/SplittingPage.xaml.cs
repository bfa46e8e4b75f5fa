/*
 * Code-behind of the splitting page, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PstSplit.Views
{
    public partial class SplittingPage : UserControl
    {
        public SplittingPage()
        {
            InitializeComponent();
        }
    }
}
