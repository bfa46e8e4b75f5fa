using System.Windows;

namespace PstSplit.Views
{
    /// <summary>
    /// Asks for the password of a protected PST file.
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public PasswordWindow(string fileName)
        {
            InitializeComponent();
            PromptText.Text = "Enter the password of " + fileName + ":";
            PasswordInput.Focus();
        }

        public string Password => PasswordInput.Password;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
