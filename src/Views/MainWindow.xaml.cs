/*
 * Creates the main view model, gives it the licence status fetched with a 150000 timeout, then
 * makes it the window's data context.
 */
using System.Windows;
using LicenseApi;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;

namespace PstSplit.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var viewModel = new MainViewModel();
            viewModel.SetVersionStatus(new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName).GetLicenceStatus(150000));
            DataContext = viewModel;
        }
    }
}
