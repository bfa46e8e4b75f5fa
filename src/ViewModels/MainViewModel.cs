/*
 * Shell view model that owns navigation: CurrentView holds whichever page view model is shown,
 * starting with HomePage. The constructor publishes itself as the static Instance before building
 * HomePage, so pages can later switch views through it, and then loads the Aspose license from a
 * string. It also opens the About window and turns a license tier into a status message and
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.ToolDetails;
using PstSplit.Views;

namespace PstSplit.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Set by each construction, so it refers to the most recently created MainViewModel.
        /// </summary>
        public static MainViewModel Instance { get; private set; }

        public RelayCommand NavigateCommand { get; set; } = null;

        public RelayCommand NextCommand { get; set; } = null;

        public RelayCommand BackCommand { get; set; } = null;

        public RelayCommand AboutCommand { get; set; } = null;


        /// <summary>
        /// Raises a change on every assignment, which is how HomeViewModel's Next swaps the
        /// displayed page.
        /// </summary>
        public object CurrentView
        {
            get => _currentView;
            set
            {
                _currentView = value;

                OnPropertyChanged(nameof(CurrentView));
            }
        }

        object _currentView = null;

        int _currentIndex;
        List<object> _pages = null;

        private void About(object parameter)
        {
            // Modal and owned by the main window, so it stays above it and gets no taskbar button.
            var aboutWindow = new aboutus
            {
                Owner = Application.Current.MainWindow,
                ShowInTaskbar = false
            };
            aboutWindow.ShowDialog();
        }

        public HomeViewModel HomePage { get; private set; }

        public ViewPageViewModel ViewPage { get; set; }

        public SummaryViewModel SummaryPage { get; set; }

        public MainViewModel()
        {
            Instance = this;
            this.HomePage = new HomeViewModel();
            this._currentIndex = 0;
            this.CurrentView = this.HomePage;

            AboutCommand = new RelayCommand(About, null);
            this.setAsposeLic();
        }

        /// <summary>
        /// Turns the license text into UTF-8 bytes and feeds them to Aspose through a memory
        /// stream; any failure is only logged. PST files are opened only by command handlers, which
        /// run after this constructor has finished.
        /// </summary>
        private void setAsposeLic()
        {
            try
            {
                Aspose.Email.License lic = new Aspose.Email.License();
                string lic1 = Lib.AsposeLicense.Get();
                byte[] xmlLicense = System.Text.UTF8Encoding.UTF8.GetBytes(lic1);
                System.IO.MemoryStream memStream = new System.IO.MemoryStream(xmlLicense);
                lic.SetLicense(memStream);
            }
            catch (Exception ex)
            {
                CLogger logger = CLogger.GetObject();
                logger.WriteLog(ex.Message);
            }
        }

        private string _versionStatusText;
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                _versionStatusText = value;
                OnPropertyChanged(nameof(VersionStatusText));
            }
        }

        private Brush _versionStatusBrush;
        public Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                _versionStatusBrush = value;
                OnPropertyChanged(nameof(VersionStatusBrush));
            }
        }

        /// <summary>
        /// Professional shows green and Demo_Expired blue; every other value falls through to the
        /// demo message in red.
        /// </summary>
        public void SetVersionStatus(LicenseApi.ToolVersion toolVersion)
        {
            if (toolVersion == LicenseApi.ToolVersion.Professional)
            {
                VersionStatusText = "You are using Professional Version.";
                VersionStatusBrush = Brushes.Green;
            }
            else if (toolVersion == LicenseApi.ToolVersion.Demo_Expired)
            {
                VersionStatusText = "Your license has expired.";
                VersionStatusBrush = Brushes.Blue;
            }
            else
            {
                VersionStatusText = "You are using Demo Version.";
                VersionStatusBrush = Brushes.Red;
            }
        }
    }
}
