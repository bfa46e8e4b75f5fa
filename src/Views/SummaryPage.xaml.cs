using System.Windows;
using System.Windows.Controls;
using PstSplit.ViewModels;

namespace PstSplit.Views
{
    /// <summary>
    /// A PasswordBox's password can't be bound, so its changes are handed to the view model here.
    /// </summary>
    public partial class SummaryPage : UserControl
    {
        public SummaryPage()
        {
            InitializeComponent();
        }

        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((SummaryViewModel)DataContext).PstPassword = ((PasswordBox)sender).Password;
        }

        private void ConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((SummaryViewModel)DataContext).ConfirmPstPassword = ((PasswordBox)sender).Password;
        }
    }
}
