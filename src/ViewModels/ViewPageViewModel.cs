/*
 * Backs a WPF page where the user picks one way to split the selected PST files, chooses folders
 * from a tree and gathers email addresses, then moves on to a summary view. The constructor wires
 * four commands and fills Nodes by opening each selected PST with Aspose and walking its folders.
 * The folder-selection dictionary passed in is read and written throughout, keyed by the file path
 * plus backslash-joined folder names. Address fetching scans the same folder paths on a worker
 * thread, skips folders marked false in that dictionary and fills EmailIdItems, which a CSV import
 * can also extend. The Next command checks the chosen filter's inputs and only then hands every
 * setting to SummaryViewModel.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Microsoft.Win32;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace PstSplit.ViewModels
{
    /// <summary>
    /// Holds the page state as bindable properties. The By* filter flags are kept mutually
    /// exclusive through ClearOtherFilters, and most setters go through SetProperty, so a change
    /// notification fires only when the value really changes.
    /// </summary>
    public class ViewPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Selected-file list from the previous page; only entries whose IsSelected is true and
        /// whose path exists on disk are loaded into the tree or scanned.
        /// </summary>
        private readonly List<PstFile> _selectedFiles;
        /// <summary>
        /// Folder selection by path key, owned by the caller and changed in place here. A missing
        /// key counts as selected and is then added as true, and tree checkbox changes overwrite
        /// the entry for a folder and every descendant. Keys look like
        /// C:\data\a.pst\Inbox\Projects.
        /// </summary>
        private readonly Dictionary<string, bool> _dictForFolderSelection;
        /// <summary>
        /// Output folder; this class only forwards it to SummaryViewModel.
        /// </summary>
        private readonly string _destinationPath;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs by Equals, which also
        /// handles null on either side. Setters use the bool result to run side effects, such as
        /// clearing other filters, only on real changes, and that also stops chained setters from
        /// looping.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #region Bindings

        private bool _selectAllEmailIds = true;
        private bool _fetchFrom;
        private bool _fetchTo;
        private bool _fetchCc;
        private bool _fetchBcc;

        public bool SelectAllEmailIds
        {
            get => _selectAllEmailIds;
            set
            {
                // When the value changes it is copied to every item already in EmailIdItems; rows
                // added later get IsSelected true from AddEmailId or AddEmailIdSafe whatever this
                // flag says.
                if (SetProperty(ref _selectAllEmailIds, value))
                {
                    foreach (var item in EmailIdItems)
                        item.IsSelected = value;
                }
            }
        }

        /// <summary>
        /// These four flags choose which address roles the fetch collects.
        /// FetchEmailIdsFromSelectedFilesAsync refuses to run when all four are false, and the
        /// worker thread reads them while scanning.
        /// </summary>
        public bool FetchFrom
        {
            get => _fetchFrom;
            set => SetProperty(ref _fetchFrom, value);
        }

        public bool FetchTo
        {
            get => _fetchTo;
            set => SetProperty(ref _fetchTo, value);
        }

        public bool FetchCc
        {
            get => _fetchCc;
            set => SetProperty(ref _fetchCc, value);
        }

        public bool FetchBcc
        {
            get => _fetchBcc;
            set => SetProperty(ref _fetchBcc, value);
        }

        string _mailIdText = "";
        public string MailIdText { get
            {
                return string.Join(",", EmailIdItems
                      .Where(x => x.IsSelected)
                      .Select(x => x.Source + "|" + x.Email)
                      .Distinct(StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Date is the filter selected when the page opens. Each By* setter calls ClearOtherFilters
        /// when switched on, so at most one filter stays true; switching one off clears nothing, so
        /// all can be false, which NextCommand rejects.
        /// </summary>
        bool _isByDate = true;
        public bool IsByDate
        {
            get => _isByDate;
            set
            {
                if (SetProperty(ref _isByDate, value) && value)
                    ClearOtherFilters(nameof(IsByDate));
            }
        }

        bool _isBySize;
        public bool IsBySize
        {
            get => _isBySize;
            set
            {
                if (SetProperty(ref _isBySize, value) && value)
                    ClearOtherFilters(nameof(IsBySize));
            }
        }

        bool _isByMailId;
        public bool IsByMailId
        {
            get => _isByMailId;
            set
            {
                if (SetProperty(ref _isByMailId, value) && value)
                    ClearOtherFilters(nameof(IsByMailId));
            }
        }

        bool _isBySubject;
        public bool IsBySubject
        {
            get => _isBySubject;
            set
            {
                if (SetProperty(ref _isBySubject, value) && value)
                    ClearOtherFilters(nameof(IsBySubject));
            }
        }
        /// <summary>
        /// Used only when IsBySubject is on; NextCommand requires it to be non-blank.
        /// </summary>
        string _subjectText = "";
        public string SubjectText
        {
            get => _subjectText;
            set => SetProperty(ref _subjectText, value);
        }
        bool _isByYear;
        public bool IsByYear
        {
            get => _isByYear;
            set
            {
                if (SetProperty(ref _isByYear, value) && value)
                    ClearOtherFilters(nameof(IsByYear));
            }
        }

        bool _isBySender;
        public bool IsBySender
        {
            get => _isBySender;
            set
            {
                if (SetProperty(ref _isBySender, value) && value)
                    ClearOtherFilters(nameof(IsBySender));
            }
        }
        /// <summary>
        /// A sender list separated by commas, semicolons or line breaks; NextCommand splits it and
        /// requires every part to be a bare address.
        /// </summary>
        string _senderText = "";
        public string SenderText
        {
            get => _senderText;
            set => SetProperty(ref _senderText, value);
        }

        bool _isByFolder;
        public bool IsByFolder
        {
            get => _isByFolder;
            set
            {
                if (SetProperty(ref _isByFolder, value) && value)
                    ClearOtherFilters(nameof(IsByFolder));
            }
        }

        bool _isByCategory;
        public bool IsByCategory
        {
            get => _isByCategory;
            set
            {
                if (SetProperty(ref _isByCategory, value) && value)
                    ClearOtherFilters(nameof(IsByCategory));
            }
        }

        bool _isStartEndEnabled;
        public bool IsStartEndEnabled
        {
            get => _isStartEndEnabled;
            set
            {
                // Range mode and single-date mode exclude each other. Turning the range on turns
                // single-date off, whose setter clears SingleDate; turning the range off clears
                // both range dates. The false branch leaves the other flag alone, so the two
                // setters cannot call each other forever.
                if (SetProperty(ref _isStartEndEnabled, value))
                {
                    if (value) IsSingleDateEnabled = false;
                    else { StartDate = null; EndDate = null; }
                }
            }
        }

        bool _isSingleDateEnabled;
        public bool IsSingleDateEnabled
        {
            get => _isSingleDateEnabled;
            set
            {
                // Mirror of the range switch: turning single-date on turns the range off, and that
                // setter nulls StartDate and EndDate.
                if (SetProperty(ref _isSingleDateEnabled, value))
                {
                    if (value) IsStartEndEnabled = false;
                    else SingleDate = null;
                }
            }
        }

        /// <summary>
        /// Item-type choices for the category filter; NextCommand needs at least one of these six
        /// when IsByCategory is on.
        /// </summary>
        bool _includeMail;
        public bool IncludeMail { get => _includeMail; set => SetProperty(ref _includeMail, value); }

        bool _includeCalendar;
        public bool IncludeCalendar { get => _includeCalendar; set => SetProperty(ref _includeCalendar, value); }

        bool _includeContact;
        public bool IncludeContact { get => _includeContact; set => SetProperty(ref _includeContact, value); }

        bool _includeNote;
        public bool IncludeNote { get => _includeNote; set => SetProperty(ref _includeNote, value); }

        bool _includeTask;
        public bool IncludeTask { get => _includeTask; set => SetProperty(ref _includeTask, value); }

        bool _includeJournal;
        public bool IncludeJournal { get => _includeJournal; set => SetProperty(ref _includeJournal, value); }

        /// <summary>
        /// Passed straight to SummaryViewModel; this class does not use them to filter the tree or
        /// the address fetch.
        /// </summary>
        bool _skipDeletedItems;
        public bool SkipDeletedItems { get => _skipDeletedItems; set => SetProperty(ref _skipDeletedItems, value); }

        bool _skipJunkFolder;
        public bool SkipJunkFolder { get => _skipJunkFolder; set => SetProperty(ref _skipJunkFolder, value); }

        /// <summary>
        /// Count of SelectedSizeUnit units; NextCommand enforces at least 50 for MB and at least 1
        /// for GB or TB.
        /// </summary>
        int _splitSize;
        public int SplitSize { get => _splitSize; set => SetProperty(ref _splitSize, value); }

        string _selectedSizeUnit = "MB";
        public string SelectedSizeUnit { get => _selectedSizeUnit; set => SetProperty(ref _selectedSizeUnit, value); }

        public long SplitSizeInBytes
        {
            get
            {
                try
                {
                    // Converts SplitSize to bytes with binary multiples and treats any unit other
                    // than GB or TB, null included, as MB. The cast to long comes before the
                    // multiplications, so 50 MB gives 50 × 1,048,576 = 52,428,800 and 2 GB gives
                    // 2,147,483,648, which would not fit in an int.
                    if (SelectedSizeUnit == "GB") return (long)SplitSize * 1024 * 1024 * 1024;
                    if (SelectedSizeUnit == "TB") return (long)SplitSize * 1024 * 1024 * 1024 * 1024;
                    return (long)SplitSize * 1024 * 1024;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 341, nameof(SplitSizeInBytes));
                    // If an exception is thrown, the size reads as 0 after it is logged.
                    return 0;
                }
            }
        }

        DateTime? _startDate;
        public DateTime? StartDate
        {
            get => _startDate;
            set { if (SetProperty(ref _startDate, value)) ValidateDateRange(); }
        }

        DateTime? _endDate;
        public DateTime? EndDate
        {
            get => _endDate;
            set { if (SetProperty(ref _endDate, value)) ValidateDateRange(); }
        }

        /// <summary>
        /// Compares calendar dates only and ignores time of day. The range counts as valid when
        /// either end is missing. ValidateDateRange raises its change notification.
        /// </summary>
        public bool IsDateRangeValid
        {
            get
            {
                if (StartDate.HasValue && EndDate.HasValue)
                    return EndDate.Value.Date >= StartDate.Value.Date;
                return true;
            }
        }

        DateTime? _singleDate;
        public DateTime? SingleDate { get => _singleDate; set => SetProperty(ref _singleDate, value); }

        /// <summary>
        /// Filled in the constructor with 61 years, 1990 through 2050 inclusive, for the year
        /// pickers.
        /// </summary>
        public List<int> Years { get; set; }

        /// <summary>
        /// Both years start at the current year; NextCommand requires positive values with fromYear
        /// not after toYear.
        /// </summary>
        int _fromYear = DateTime.Now.Year;
        public int fromYear { get => _fromYear; set => SetProperty(ref _fromYear, value); }

        int _toYear = DateTime.Now.Year;
        public int toYear { get => _toYear; set => SetProperty(ref _toYear, value); }

        private bool _isFetching;
        public bool IsFetching
        {
            get => _isFetching;
            set
            {
                // Set directly rather than through SetProperty, so every assignment raises a
                // notification even when the value is unchanged. The fetch sets it true before
                // scanning and false in its finally block.
                _isFetching = value;
                OnPropertyChanged(nameof(IsFetching));
            }
        }

        #endregion

        /// <summary>
        /// Holds a single Root node once loading finishes. The same collection instance is passed
        /// to SummaryViewModel, so the tree built here goes on with it.
        /// </summary>
        public ObservableCollection<SourceNode> Nodes { get; set; } = new ObservableCollection<SourceNode>();
        /// <summary>
        /// Address rows for the mail-id filter. A fetch replaces the whole list, while the CSV
        /// import only appends addresses not already present.
        /// </summary>
        public ObservableCollection<EmailIdItem> EmailIdItems { get; set; } = new ObservableCollection<EmailIdItem>();

        /// <summary>
        /// Display names hidden from the tree, left out of item totals and skipped by the fetch.
        /// The set ignores case, and IsUnwantedFolder trims names before the lookup, so " finder "
        /// also matches.
        /// </summary>
        private readonly HashSet<string> UnwantedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NON_IPM_SUBTREE",
            "~MAPISP",

            // Hidden / internal folders
            "Finder",
            "Views",
            "RSS Feeds",
            "Sync Issues",
        };

        #region Commands

        /// <summary>
        /// Assigned in the constructor; the null-forgiving initializers only satisfy nullable
        /// analysis until then.
        /// </summary>
        public RelayCommand FetchEmailIdsCommand { get; set; } = null!;
        public RelayCommand AddCsvCommand { get; set; } = null!;
        public RelayCommand BackCommand { get; set; } = null!;
        public RelayCommand NextCommand { get; set; } = null!;

        #endregion

        public ViewPageViewModel(List<PstFile> selectedFiles,
                                 Dictionary<string, bool> dictForFolderSelection,
                                 string destinationPath)
        {
            // The constructor stores the inputs, creates the commands, builds the folder tree and
            // then sets the date-mode defaults. The tree load opens every selected PST
            // synchronously, so creating this view model blocks the calling thread until all files
            // are read.
            _selectedFiles = selectedFiles;
            _dictForFolderSelection = dictForFolderSelection;
            _destinationPath = destinationPath;

            BackCommand = new RelayCommand(o =>
            {
                // Swaps the shared MainViewModel view back to its HomePage instance and clears
                // nothing that was set on this page.
                MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
            });

            FetchEmailIdsCommand = new RelayCommand(async o =>
            {
                // The async lambda awaits the fetch, which catches its own errors and shows its
                // own messages.
                await FetchEmailIdsFromSelectedFilesAsync();
            });

            AddCsvCommand = new RelayCommand(o =>
            {
                AddEmailIdsFromCsv();
            });

            NextCommand = new RelayCommand(o =>
            {
                // Checks run in a fixed order: size, folder split, at least one filter, then date,
                // year, subject, sender, mail id and category. The first failing check shows a
                // message and returns, so nothing navigates. Only when all pass is a
                // SummaryViewModel built and made the current view; any exception is logged and
                // shown instead.
                try
                {
                    #region SIZE

                    // Minimums depend on the unit: 50 for MB and 1 for GB or TB, so 40 MB is
                    // rejected while 1 GB passes these checks.
                    if (IsBySize)
                    {
                        if (string.IsNullOrWhiteSpace(SelectedSizeUnit))
                        {
                            MessageBox.Show("Please select MB, TB or GB.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        if (SplitSize <= 0)
                        {
                            MessageBox.Show("Please enter valid split size.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        if (SelectedSizeUnit == "MB" && SplitSize < 50)
                        {
                            MessageBox.Show("Minimum split size for MB is 50 MB.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        if (SelectedSizeUnit == "GB" && SplitSize < 1)
                        {
                            MessageBox.Show("Minimum split size for GB is 1 GB.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        if (SelectedSizeUnit == "TB" && SplitSize < 1)
                        {
                            MessageBox.Show("Minimum split size for TB is 1 TB.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        if (string.IsNullOrWhiteSpace(FolderSelectedSizeUnit))
                        {
                            MessageBox.Show("Please select MB, GB or TB for folder split size.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }

                    #endregion

                    #region FOLDER SPLIT

                    // One of the two folder modes must be chosen. Size limits apply only when
                    // IsFolderSplitBySize is on and use the same per-unit minimums as the main
                    // size split.
                    if (IsByFolder)
                    {
                        if (!IsSeparatePstForEachFolder && !IsSinglePstForAllFolders)
                        {
                            MessageBox.Show("Please select folder split option.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        if (IsFolderSplitBySize)
                        {
                            if (FolderSplitSize <= 0)
                            {
                                MessageBox.Show("Please enter valid folder split size.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }

                            if (FolderSelectedSizeUnit == "MB" && FolderSplitSize < 50)
                            {
                                MessageBox.Show("Minimum split size for MB is 50 MB.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }

                            if (FolderSelectedSizeUnit == "GB" && FolderSplitSize < 1)
                            {
                                MessageBox.Show("Minimum split size for GB is 1 GB.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }

                            if (FolderSelectedSizeUnit == "TB" && FolderSplitSize < 1)
                            {
                                MessageBox.Show("Minimum split size for TB is 1 TB.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }

                    #endregion

                    #region OPTION VALIDATION

                    // ClearOtherFilters keeps at most one filter on, so this check fails only when
                    // the user has switched every filter off.
                    if (!IsBySize &&
                        !IsByDate &&
                        !IsByYear &&
                        !IsBySubject &&
                        !IsByCategory &&
                        !IsBySender &&
                        !IsByMailId &&
                        !IsByFolder)
                    {
                        MessageBox.Show("Please select at least one split option.",
                            PstSplit.ToolDetails.CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    #endregion

                    #region DATE

                    // Single-date mode needs SingleDate. Range mode needs both ends and StartDate
                    // not after EndDate. With neither mode on, this step fails. The comparison
                    // here uses full DateTime values, while IsDateRangeValid compares dates only.
                    if (IsByDate)
                    {
                        if (IsSingleDateEnabled)
                        {
                            if (!SingleDate.HasValue)
                            {
                                MessageBox.Show("Please select a date.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }
                        }
                        else if (IsStartEndEnabled)
                        {
                            if (!StartDate.HasValue || !EndDate.HasValue)
                            {
                                MessageBox.Show("Please select date range.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }

                            if (StartDate > EndDate)
                            {
                                MessageBox.Show("Start date cannot be greater than end date.",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Please select either Single Date or Date Range.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }

                    #endregion

                    #region YEAR

                    // Both years must be positive and in order, so 2020 to 2018 is rejected while
                    // 2018 to 2018 passes.
                    if (IsByYear)
                    {
                        if (fromYear <= 0 || toYear <= 0)
                        {
                            MessageBox.Show("Please enter valid from year and to year.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        if (fromYear > toYear)
                        {
                            MessageBox.Show("From year cannot be greater than To year.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }

                    #endregion

                    #region SUBJECT

                    if (IsBySubject)
                    {
                        if (string.IsNullOrWhiteSpace(SubjectText))
                        {
                            MessageBox.Show("Please enter subject.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }

                    #endregion

                    #region SENDER

                    if (IsBySender)
                    {
                        if (string.IsNullOrWhiteSpace(SenderText))
                        {
                            MessageBox.Show("Please enter sender email.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        var senderEmails = SenderText
                                            .Replace("\r", "")
                                            .Replace("\n", ",")
                                            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                            .Select(x => x.Trim())
                                            .Where(x => !string.IsNullOrWhiteSpace(x))
                                            .ToArray();

                        foreach (var email in senderEmails)
                        {
                            if (!System.Net.Mail.MailAddress.TryCreate(email, out var mailAddress) ||
                                !string.Equals(mailAddress.Address, email, StringComparison.OrdinalIgnoreCase))
                            {
                                MessageBox.Show("Invalid sender email address",
                                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return;
                            }
                        }
                    }

                    #endregion

                    #region MAILID

                    // These checks run on the joined MailIdText. With no row selected the text is
                    // empty and the first check fails; any selected row from the fetch or the CSV
                    // already has @ and a dot.
                    if (IsByMailId)
                    {
                        if (string.IsNullOrWhiteSpace(MailIdText))
                        {
                            MessageBox.Show("Please enter mail id.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        if (!MailIdText.Contains("@") || !MailIdText.Contains("."))
                        {
                            MessageBox.Show("Please enter valid mail id.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }

                    #endregion

                    #region CATEGORY

                    if (IsByCategory)
                    {
                        if (!IncludeMail &&
                            !IncludeCalendar &&
                            !IncludeContact &&
                            !IncludeTask &&
                            !IncludeNote &&
                            !IncludeJournal)
                        {
                            MessageBox.Show("Please select at least one category.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }

                    #endregion

                    // The current values are passed as arguments at this moment; Nodes and the
                    // file list are passed as the same object instances this page holds.
                    MainViewModel.Instance.CurrentView =
                        new SummaryViewModel(
                            _selectedFiles,
                            Nodes,

                            IsBySize,
                            SplitSizeInBytes,
                            _destinationPath,

                            IsByDate,
                            StartDate,
                            EndDate,
                            SingleDate,

                            IsByYear,
                            fromYear,
                            toYear,

                            IsBySubject,
                            SubjectText,

                            IsByCategory,
                            IncludeMail,
                            IncludeCalendar,
                            IncludeContact,
                            IncludeNote,
                            IncludeTask,
                            IncludeJournal,

                            SkipDeletedItems,
                            SkipJunkFolder,

                            IsBySender,
                            SenderText,

                            IsByMailId,
                            MailIdText,

                            IsByFolder,
                            IsSeparatePstForEachFolder,
                            IsSinglePstForAllFolders,
                            IsFolderSplitBySize,
                            FolderSplitSizeInBytes
                        );
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 703, ".ctor");
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Tree loading comes after the commands exist and before the date-mode defaults.
            LoadSelectedFilesInTreeView();

            // Turning range mode on also sets single-date mode off through the setter pair; the
            // next line then changes nothing, since the flag is already false.
            IsStartEndEnabled = true;
            IsSingleDateEnabled = false;

            // Range(1990, 61) yields 1990 through 2050.
            Years = Enumerable.Range(1990, 61).ToList();
        }

        /// <summary>
        /// Clears other filter selections.
        /// </summary>
        /// <param name="current">Current selected filter.</param>
        private void ClearOtherFilters(string current)
        {
            // Each assignment goes through the target's setter. Setting false changes the flag and
            // raises its notification, but because the value is false it does not call back here,
            // so there is no recursion. Turning IsBySize on sets IsByDate and the other six flags
            // to false.
            if (current != nameof(IsByDate)) IsByDate = false;
            if (current != nameof(IsBySize)) IsBySize = false;
            if (current != nameof(IsByMailId)) IsByMailId = false;
            if (current != nameof(IsBySubject)) IsBySubject = false;
            if (current != nameof(IsByYear)) IsByYear = false;
            if (current != nameof(IsBySender)) IsBySender = false;
            if (current != nameof(IsByFolder)) IsByFolder = false;
            if (current != nameof(IsByCategory)) IsByCategory = false;
        }

        /// <summary>
        /// Validates selected start and end date range.
        /// </summary>
        private void ValidateDateRange()
        {
            // When EndDate falls on an earlier calendar day than StartDate, the user is warned and
            // the end date is cleared; a start on day 10 and an end on day 5 of the same month
            // leaves the end null. The backing field is written directly, which bypasses the
            // EndDate setter that would call this method again, and the notification is raised by
            // hand.
            try
            {
                if (StartDate.HasValue && EndDate.HasValue)
                {
                    if (EndDate.Value.Date < StartDate.Value.Date)
                    {
                        MessageBox.Show("End date must be greater than or equal to Start date.",
                                        PstSplit.ToolDetails.CToolDetails.ToolTile,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);

                        _endDate = null;
                        OnPropertyChanged(nameof(EndDate));
                    }
                }

                // Raised on every date change, even when nothing was cleared, so bindings on
                // IsDateRangeValid refresh.
                OnPropertyChanged(nameof(IsDateRangeValid));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 750, nameof(ValidateDateRange));
            }
        }

        /// <summary>
        /// Loads selected PST files into source tree.
        /// </summary>
        private void LoadSelectedFilesInTreeView()
        {
            try
            {
                // The tree is built apart from Nodes and Root is added only at the end, so if an
                // exception escapes the loops Nodes stays empty.
                Nodes.Clear();

                var rootNode = new SourceNode
                {
                    Name = "Root",
                    IsSelected = true,
                    ShowCount = false,
                    IconPath = "/assets/root.png",
                    IsExpanded = true
                };

                // Each selected file that exists becomes a node under Root. A file that cannot be
                // opened is logged and left out entirely, while a folder that fails is logged and
                // only that folder is left out.
                foreach (var file in _selectedFiles.Where(f => f.IsSelected))
                {
                    try
                    {
                        if (!File.Exists(file.Path))
                            continue;

                        var pstNode = new SourceNode
                        {
                            Name = file.FileName,
                            Path = file.Path,
                            IsSelected = true,
                            ItemCount = 0,
                            ShowCount = true,
                            IconPath = "/assets/pst.png",
                            IsExpanded = false
                        };

                        // The storage is disposed at the end of each file's iteration; the folder
                        // nodes keep the FolderInfo objects read from it.
                        using var pst = PersonalStorage.FromFile(file.Path);

                        foreach (var folder in GetSafeSubFolders(pst.RootFolder))
                        {
                            try
                            {
                                // Top-level keys join the file path and display name with a
                                // backslash; BuildFolderTree and the fetch extend the same
                                // pattern, so the keys from all three match. Sibling folders with
                                // the same display name get the same key and so share one
                                // selection entry.
                                var currentPath = file.Path + @"\" + folder.DisplayName;

                                if (IsUnwantedFolder(folder.DisplayName))
                                    continue;

                                // A folder node shows only its own item count, but the file node
                                // adds up each top-level folder's recursive total. Inbox with 10
                                // items and a subfolder with 5 shows 10 on Inbox and adds 15 to
                                // the file.
                                var count = GetFolderOwnItemCount(folder);
                                var totalCount = GetFolderTotalItemCount(folder);

                                var childNode = new SourceNode
                                {
                                    Name = folder.DisplayName,
                                    FolderPath = currentPath,
                                    FolderInfo = folder,
                                    IsSelected = _dictForFolderSelection.GetValueOrDefault(currentPath, true),
                                    ItemCount = count,
                                    ShowCount = true,
                                    IconPath = GetFolderIconPath(folder.DisplayName),
                                    IsExpanded = false
                                };

                                // A path not seen before is recorded as selected, so the
                                // dictionary ends up holding an entry for every visible folder.
                                if (!_dictForFolderSelection.ContainsKey(currentPath))
                                    _dictForFolderSelection[currentPath] = true;

                                // The callback captures this folder's key, stores the new value
                                // and cascades it to all descendant keys in the dictionary.
                                childNode.SelectionChanged = (node, isSelected) =>
                                {
                                    _dictForFolderSelection[currentPath] = isSelected;
                                    UpdateChildSelectionInDictionary(node, isSelected, currentPath);
                                };

                                pstNode.ItemCount += totalCount;
                                pstNode.Children.Add(childNode);

                                BuildFolderTree(folder, childNode, currentPath);
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message, 831, nameof(LoadSelectedFilesInTreeView));
                            }
                        }

                        rootNode.Children.Add(pstNode);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 840, nameof(LoadSelectedFilesInTreeView));
                    }
                }

                Nodes.Add(rootNode);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 848, nameof(LoadSelectedFilesInTreeView));
            }
        }

        /// <summary>
        /// Builds folder tree recursively.
        /// </summary>
        /// <param name="folder">Current folder.</param>
        /// <param name="parentNode">Parent node.</param>
        /// <param name="currentFolderPath">Current folder path.</param>
        private void BuildFolderTree(FolderInfo folder, SourceNode parentNode, string currentFolderPath)
        {
            // Recurses depth first through GetSafeSubFolders and creates one node per visible
            // subfolder, with the same key scheme, default selection and cascade callback as the
            // top level. An unwanted folder is skipped along with everything under it, and a
            // failure in one subfolder is logged without stopping its siblings.
            foreach (var subFolder in GetSafeSubFolders(folder))
            {
                try
                {
                    var childPath = currentFolderPath + @"\" + subFolder.DisplayName;

                    if (IsUnwantedFolder(subFolder.DisplayName))
                        continue;

                    var count = GetFolderOwnItemCount(subFolder);

                    var childNode = new SourceNode
                    {
                        Name = subFolder.DisplayName,
                        FolderInfo = subFolder,
                        FolderPath = childPath,
                        IsSelected = _dictForFolderSelection.GetValueOrDefault(childPath, true),
                        ItemCount = count,
                        IconPath = GetFolderIconPath(subFolder.DisplayName),
                        ShowCount = true,
                        IsExpanded = false
                    };

                    if (!_dictForFolderSelection.ContainsKey(childPath))
                        _dictForFolderSelection[childPath] = true;

                    childNode.SelectionChanged = (node, isSelected) =>
                    {
                        _dictForFolderSelection[childPath] = isSelected;
                        UpdateChildSelectionInDictionary(node, isSelected, childPath);
                    };

                    parentNode.Children.Add(childNode);

                    BuildFolderTree(subFolder, childNode, childPath);
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 943, nameof(BuildFolderTree));
                }
            }
        }

        /// <summary>
        /// Gets icon path based on folder name.
        /// </summary>
        /// <param name="folderName">Folder name.</param>
        /// <returns>Icon path.</returns>
        private string GetFolderIconPath(string folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return "/Assets/root.png";

                // The first matching substring wins on the lower-cased name, so the order matters.
                // Junk Email contains both junk and mail and gets folder.png, Sent Items gets
                // sent.png, and a name matching nothing, or a blank name, gets root.png.
                var name = folderName.Trim().ToLower();

                if (name.Contains("deleted")) return "/Assets/delete.png";
                if (name.Contains("junk")) return "/Assets/folder.png";
                if (name.Contains("inbox")) return "/Assets/inbox.png";
                if (name.Contains("sent")) return "/Assets/sent.png";
                if (name.Contains("calendar")) return "/Assets/calendar.png";
                if (name.Contains("contact")) return "/Assets/contacts.png";
                if (name.Contains("task")) return "/Assets/task.png";
                if (name.Contains("mail")) return "/Assets/mail.png";
                if (name.Contains("note")) return "/Assets/notes.png";

                return "/Assets/root.png";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 972, nameof(GetFolderIconPath));
                return "/Assets/root.png";
            }
        }

        /// <summary>
        /// Checks whether folder should be excluded.
        /// </summary>
        /// <param name="folderName">Folder name.</param>
        /// <returns>True when folder should be skipped.</returns>
        private bool IsUnwantedFolder(string folderName)
        {
            // Blank names count as unwanted, so nameless folders never appear. If an exception is
            // thrown the result is false, which keeps the folder.
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return true;

                return UnwantedFolders.Contains(folderName.Trim());
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 988, nameof(IsUnwantedFolder));
                return false;
            }
        }

        /// <summary>
        /// Gets direct item count of folder.
        /// </summary>
        /// <param name="folder">Folder.</param>
        /// <returns>Item count.</returns>
        private int GetFolderOwnItemCount(FolderInfo folder)
        {
            // Counts the items directly in the folder only; if reading ContentCount throws, 0 is
            // used after logging.
            try
            {
                return folder.ContentCount;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1001, nameof(GetFolderOwnItemCount));
                return 0;
            }
        }

        /// <summary>
        /// Gets total item count recursively.
        /// </summary>
        /// <param name="folder">Folder.</param>
        /// <returns>Total item count.</returns>
        private int GetFolderTotalItemCount(FolderInfo folder)
        {
            // Adds the folder's own count to the totals of all visible descendants and skips
            // unwanted subfolders with their subtrees. If the own count cannot be read it
            // contributes 0, but the subfolders are still summed. A folder of 10 with children of
            // 5 and 3, where the 5 has its own child of 2, totals 20.
            if (folder == null)
                return 0;

            int total = 0;

            try
            {
                total = folder.ContentCount;
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                        .WriteLog("Unable to read count: " + ex.Message,
                                  1042,
                                  nameof(GetFolderTotalItemCount));
            }

            foreach (var sub in GetSafeSubFolders(folder))
            {
                if (IsUnwantedFolder(sub.DisplayName))
                    continue;

                total += GetFolderTotalItemCount(sub);
            }

            return total;
        }

        /// <summary>
        /// Updates selected state for child folders.
        /// </summary>
        /// <param name="node">Source node.</param>
        /// <param name="isSelected">Selection value.</param>
        /// <param name="currentFolderPath">Current folder path.</param>
        private void UpdateChildSelectionInDictionary(SourceNode node, bool isSelected, string currentFolderPath)
        {
            // Writes the value for this key and then for each descendant, rebuilding each child's
            // key from its FolderInfo display name, or its Name when FolderInfo is null, just as
            // the tree built it. Only dictionary entries change here; the nodes' own IsSelected
            // values are left alone. A child with a blank name is skipped together with its
            // subtree.
            try
            {
                if (node == null)
                    return;

                _dictForFolderSelection[currentFolderPath] = isSelected;

                foreach (var child in node.Children)
                {
                    if (child == null)
                        continue;

                    var childFolderName = child.FolderInfo?.DisplayName ?? child.Name;

                    if (string.IsNullOrWhiteSpace(childFolderName))
                        continue;

                    var childPath = currentFolderPath + @"\" + childFolderName;

                    _dictForFolderSelection[childPath] = isSelected;

                    UpdateChildSelectionInDictionary(child, isSelected, childPath);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1106, nameof(UpdateChildSelectionInDictionary));
            }
        }

        /// <summary>
        /// Adds email ids from CSV file.
        /// </summary>
        private void AddEmailIdsFromCsv()
        {
            // The file is not parsed as columns. The whole text is scanned with an unanchored
            // pattern, so any address-shaped text in any column or header row is picked up.
            // Cancelling the dialog returns silently, and the success message appears even when no
            // address matched.
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "Select CSV File";
                dlg.Filter = "CSV Files (*.csv)|*.csv";
                dlg.Multiselect = false;

                if (dlg.ShowDialog() != true)
                    return;

                var csvText = File.ReadAllText(dlg.FileName);

                var regex = new Regex(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}");
                var matches = regex.Matches(csvText);

                foreach (Match match in matches)
                {
                    // Each match goes through AddEmailId, which checks the shape again and drops
                    // case-insensitive duplicates.
                    AddEmailId(match.Value, "CSV");
                }

                OnPropertyChanged(nameof(MailIdText));

                MessageBox.Show("CSV email IDs added successfully.",
                                PstSplit.ToolDetails.CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1141, nameof(AddEmailIdsFromCsv));
                MessageBox.Show(ex.Message, "CSV Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds one email id if valid and unique.
        /// </summary>
        /// <param name="email">Email address.</param>
        /// <param name="source">Email source.</param>
        private void AddEmailId(string email, string source)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                    return;

                email = email.Trim();

                var regex = @"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}$";

                if (!Regex.IsMatch(email, regex))
                    return;

                bool exists = EmailIdItems.Any(x =>
                                  x.Email.Equals(email,
                                  StringComparison.OrdinalIgnoreCase));

                if (exists)
                    return;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    EmailIdItems.Add(new EmailIdItem
                    {
                        IsSelected = true,
                        Email = email,
                        Source = source
                    });
                });

                OnPropertyChanged(nameof(MailIdText));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1186, nameof(AddEmailId));
            }
        }

        #region FOLDER SPLIT OPTIONS

        /// <summary>
        /// Defaults to one PST per folder. Choosing it turns off the single-PST mode and the folder
        /// size split, and choosing the single mode turns this one off. Turning either off does not
        /// turn the other on, so both can be false, which NextCommand rejects.
        /// </summary>
        bool _isSeparatePstForEachFolder = true;

        public bool IsSeparatePstForEachFolder
        {
            get => _isSeparatePstForEachFolder;
            set
            {
                if (SetProperty(ref _isSeparatePstForEachFolder, value))
                {
                    if (value)
                    {
                        IsSinglePstForAllFolders = false;
                        IsFolderSplitBySize = false;
                    }

                    // IsFolderSplitSizeEnabled is computed from IsSinglePstForAllFolders, so both
                    // setters raise its notification by name.
                    OnPropertyChanged(nameof(IsFolderSplitSizeEnabled));
                }
            }
        }

        bool _isSinglePstForAllFolders;

        public bool IsSinglePstForAllFolders
        {
            get => _isSinglePstForAllFolders;
            set
            {
                if (SetProperty(ref _isSinglePstForAllFolders, value))
                {
                    if (value)
                        IsSeparatePstForEachFolder = false;

                    OnPropertyChanged(nameof(IsFolderSplitSizeEnabled));
                }
            }
        }

        /// <summary>
        /// The folder size inputs follow the single-PST mode and are on only while it is chosen.
        /// </summary>
        public bool IsFolderSplitSizeEnabled => IsSinglePstForAllFolders;

        bool _isFolderSplitBySize;

        public bool IsFolderSplitBySize
        {
            get => _isFolderSplitBySize;
            set => SetProperty(ref _isFolderSplitBySize, value);
        }

        int _folderSplitSize;

        public int FolderSplitSize
        {
            get => _folderSplitSize;
            set => SetProperty(ref _folderSplitSize, value);
        }

        string _folderSelectedSizeUnit = "MB";

        public string FolderSelectedSizeUnit
        {
            get => _folderSelectedSizeUnit;
            set => SetProperty(ref _folderSelectedSizeUnit, value);
        }

        public long FolderSplitSizeInBytes
        {
            get
            {
                try
                {
                    // Same conversion as SplitSizeInBytes, using FolderSplitSize: 3 GB gives 3 ×
                    // 1,073,741,824 = 3,221,225,472 bytes, and any unit other than TB or GB counts
                    // as MB.
                    if (FolderSelectedSizeUnit == "TB")
                        return (long)FolderSplitSize * 1024 * 1024 * 1024 * 1024;

                    if (FolderSelectedSizeUnit == "GB")
                        return (long)FolderSplitSize * 1024 * 1024 * 1024;

                    return (long)FolderSplitSize * 1024 * 1024;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject()
                            .WriteLog(ex.Message,
                                      1267,
                                      nameof(FolderSplitSizeInBytes));

                    return 0;
                }
            }
        }
        #endregion

        #region FETCH EMAIL IDS

        /// <summary>
        /// Fetches email IDs from selected PST files.
        /// </summary>
        /// <param name="pst">Personal storage.</param>
        /// <param name="folder">Folder info.</param>
        /// <param name="fetchedEmails">Fetched email set.</param>
        /// <param name="currentPath">Current folder path.</param>
        /// <param name="tempItems">Temporary email item list.</param>
        private void FetchEmailIdsFromFolder(PersonalStorage pst,
                                             FolderInfo folder,
                                             HashSet<string> fetchedEmails,
                                             string currentPath,
                                             List<EmailIdItem> tempItems)
        {
            // Walks one folder and then its subfolders depth first, adding addresses to tempItems.
            // A folder that is unwanted or marked false in the selection dictionary returns before
            // its messages and its subfolders, so unticking a folder drops its whole subtree. A
            // key never seen counts as selected.
            if (pst == null ||
                folder == null ||
                fetchedEmails == null)
                return;

            try
            {
                if (IsUnwantedFolder(folder.DisplayName))
                    return;

                // The key passed for the root folder is the file path itself, and each level
                // appends a backslash and a display name, which gives the same keys the tree
                // wrote.
                if (_dictForFolderSelection.TryGetValue(currentPath, out var isFolderSelected) &&
                    !isFolderSelected)
                    return;

                MessageInfoCollection messages = null;

                try
                {
                    // If the message list cannot be read, the failure is logged and the subfolders
                    // are still visited.
                    messages = folder.GetContents();
                }
                catch (Exception ex)
                {
                    CLogger.GetObject()
                            .WriteLog("Unable to read contents: " +
                                      folder.DisplayName +
                                      " - " +
                                      ex,
                                      1298,
                                      nameof(FetchEmailIdsFromFolder));
                }

                if (messages != null)
                {
                    foreach (MessageInfo info in messages)
                    {
                        if (info == null)
                            continue;

                        // Each message is extracted and disposed inside its own try, so one
                        // unreadable message is logged and skipped and the rest of the folder is
                        // still read.
                        try
                        {
                            using MapiMessage msg = pst.ExtractMessage(info);

                            if (msg == null)
                                continue;

                            if (FetchFrom)
                                AddFromEmailSafe(msg,
                                                 fetchedEmails,
                                                 tempItems);

                            // Recipients are classified as To, CC or BCC. Any other type is
                            // ignored, and a type whose fetch flag is off is skipped.
                            if (msg.Recipients != null)
                            {
                                foreach (MapiRecipient recipient in msg.Recipients)
                                {
                                    if (recipient == null)
                                        continue;

                                    string source =
                                        recipient.RecipientType switch
                                        {
                                            MapiRecipientType.MAPI_TO => "To",
                                            MapiRecipientType.MAPI_CC => "CC",
                                            MapiRecipientType.MAPI_BCC => "BCC",
                                            _ => ""
                                        };

                                    if (string.IsNullOrWhiteSpace(source))
                                        continue;

                                    if ((source == "To" &&
                                         !FetchTo) ||

                                        (source == "CC" &&
                                         !FetchCc) ||

                                        (source == "BCC" &&
                                         !FetchBcc))
                                    {
                                        continue;
                                    }

                                    // Both the address and the display name are passed on, because
                                    // AddEmailIdSafe pulls any address-shaped text out of either;
                                    // a display name with no address in it adds nothing.
                                    AddEmailIdSafe(recipient.EmailAddress,
                                                   source,
                                                   fetchedEmails,
                                                   tempItems);

                                    AddEmailIdSafe(recipient.DisplayName,
                                                   source,
                                                   fetchedEmails,
                                                   tempItems);

                                    // The header lookups sit inside the recipient loop, so they
                                    // repeat for each recipient that gets this far and never run
                                    // for a message where none does. The repeats add nothing,
                                    // because the shared set rejects keys already seen.
                                    if (FetchTo)
                                        AddTransportHeaderEmail(msg,
                                                                "To",
                                                                fetchedEmails,
                                                                tempItems);

                                    if (FetchCc)
                                        AddTransportHeaderEmail(msg,
                                                                "CC",
                                                                fetchedEmails,
                                                                tempItems);

                                    if (FetchBcc)
                                        AddTransportHeaderEmail(msg,
                                                                "BCC",
                                                                fetchedEmails,
                                                                tempItems);

                                    // Two recipient properties are also read as further places
                                    // where an address may be stored.
                                    AddRecipientPropertyEmail(recipient,
                                                              MapiPropertyTag.PR_EMAIL_ADDRESS,
                                                              source,
                                                              fetchedEmails,
                                                              tempItems);

                                    AddRecipientPropertyEmail(recipient,
                                                              MapiPropertyTag.PR_SMTP_ADDRESS,
                                                              source,
                                                              fetchedEmails,
                                                              tempItems);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject()
                                    .WriteLog("Message skipped: " +
                                              folder.DisplayName +
                                              " - " +
                                              ex,
                                              1361,
                                              nameof(FetchEmailIdsFromFolder));
                        }
                    }
                }

                FolderInfoCollection subFolders = null;

                try
                {
                    // Subfolders are listed with GetSubFolders directly. If that throws, the
                    // addresses already collected from this folder are kept and recursion stops
                    // here.
                    subFolders = folder.GetSubFolders();
                }
                catch (Exception ex)
                {
                    CLogger.GetObject()
                            .WriteLog("Unable to read subfolders: " +
                                      folder.DisplayName +
                                      " - " +
                                      ex,
                                      1374,
                                      nameof(FetchEmailIdsFromFolder));
                }

                if (subFolders == null)
                    return;

                foreach (FolderInfo sub in subFolders)
                {
                    if (sub == null)
                        continue;

                    var childPath =
                        currentPath + @"\" + sub.DisplayName;

                    FetchEmailIdsFromFolder(pst,
                                            sub,
                                            fetchedEmails,
                                            childPath,
                                            tempItems);
                }
            }
            catch (Exception ex)
            {
                // Any other failure in this folder is logged, its remaining messages and
                // subfolders are skipped, and the caller carries on with the sibling folders.
                CLogger.GetObject()
                        .WriteLog("Folder skipped: " +
                                  folder.DisplayName +
                                  " - " +
                                  ex,
                                  1391,
                                  nameof(FetchEmailIdsFromFolder));
            }
        }

        /// <summary>
        /// Adds sender email safely.
        /// </summary>
        /// <param name="msg">Message object.</param>
        /// <param name="fetchedEmails">Fetched email set.</param>
        /// <param name="tempItems">Temporary email item list.</param>
        private void AddFromEmailSafe(MapiMessage msg,
                                      HashSet<string> fetchedEmails,
                                      List<EmailIdItem> tempItems)
        {
            // Collects the sender from six places on the message, all tagged From: three sender
            // properties, two raw MAPI properties and the From header line. The shared key set
            // drops duplicates among them, so a sender found in all six still gives one row.
            if (msg == null)
                return;

            AddEmailIdSafe(msg.SenderEmailAddress,
                           "From",
                           fetchedEmails,
                           tempItems);

            AddEmailIdSafe(msg.SenderSmtpAddress,
                           "From",
                           fetchedEmails,
                           tempItems);

            AddEmailIdSafe(msg.SenderName,
                           "From",
                           fetchedEmails,
                           tempItems);

            AddMapiPropertyEmail(msg,
                                 MapiPropertyTag.PR_SENDER_EMAIL_ADDRESS,
                                 "From",
                                 fetchedEmails,
                                 tempItems);

            AddMapiPropertyEmail(msg,
                                 MapiPropertyTag.PR_SENT_REPRESENTING_EMAIL_ADDRESS,
                                 "From",
                                 fetchedEmails,
                                 tempItems);

            AddTransportHeaderEmail(msg,
                                    "From",
                                    fetchedEmails,
                                    tempItems);
        }

        /// <summary>
        /// Adds email from message transport headers.
        /// </summary>
        /// <param name="msg">Message object.</param>
        /// <param name="source">Email source.</param>
        /// <param name="fetchedEmails">Fetched email set.</param>
        /// <param name="tempItems">Temporary email item list.</param>
        private void AddTransportHeaderEmail(MapiMessage msg,
                                             string source,
                                             HashSet<string> fetchedEmails,
                                             List<EmailIdItem> tempItems)
        {
            try
            {
                if (msg?.Properties == null)
                    return;

                string headers = null;

                if (msg.Properties.ContainsKey(8192031L))
                {
                    headers = msg.Properties[8192031L]?.GetString();
                }

                if (string.IsNullOrWhiteSpace(headers) &&
                    msg.Properties.ContainsKey(8192030L))
                {
                    headers = msg.Properties[8192030L]?.GetString();
                }

                if (string.IsNullOrWhiteSpace(headers))
                    return;

                // An unknown source maps to an empty pattern and returns without searching.
                string pattern = source switch
                {
                    "From" => @"^From:\s*(.+)$",
                    "To" => @"^To:\s*(.+)$",
                    "CC" => @"^Cc:\s*(.+)$",
                    "BCC" => @"^Bcc:\s*(.+)$",
                    _ => ""
                };

                if (string.IsNullOrWhiteSpace(pattern))
                    return;

                // Multiline makes ^ and $ apply to each line. The captured text may keep a
                // trailing carriage return, which the address pattern ignores.
                var match = Regex.Match(
                    headers,
                    pattern,
                    RegexOptions.Multiline |
                    RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    AddEmailIdSafe(match.Groups[1].Value,
                                   source,
                                   fetchedEmails,
                                   tempItems);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                        .WriteLog("Header email fetch failed: " + ex.Message,
                                  1448,
                                  nameof(AddTransportHeaderEmail));
            }
        }

        /// <summary>
        /// Adds email using MAPI property.
        /// </summary>
        /// <param name="msg">Message object.</param>
        /// <param name="propertyTag">Property tag.</param>
        /// <param name="source">Email source.</param>
        /// <param name="fetchedEmails">Fetched email set.</param>
        /// <param name="tempItems">Temporary email item list.</param>
        private void AddMapiPropertyEmail(MapiMessage msg,
                                          long propertyTag,
                                          string source,
                                          HashSet<string> fetchedEmails,
                                          List<EmailIdItem> tempItems)
        {
            // Looks the tag up in the message's property collection and reads it as a string. A
            // missing tag returns quietly, and a read failure is logged with the tag number.
            try
            {
                if (msg?.Properties == null)
                    return;

                if (!msg.Properties.ContainsKey(propertyTag))
                    return;

                string value =
                    msg.Properties[propertyTag]?.GetString();

                AddEmailIdSafe(value,
                               source,
                               fetchedEmails,
                               tempItems);
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                        .WriteLog("Mapi property fetch failed: " +
                                  propertyTag.ToString() +
                                  " - " +
                                  ex.Message,
                                  1471,
                                  nameof(AddMapiPropertyEmail));
            }
        }

        /// <summary>
        /// Adds recipient email property.
        /// </summary>
        /// <param name="recipient">Recipient object.</param>
        /// <param name="propertyTag">Property tag.</param>
        /// <param name="source">Email source.</param>
        /// <param name="fetchedEmails">Fetched email set.</param>
        /// <param name="tempItems">Temporary email item list.</param>
        private void AddRecipientPropertyEmail(MapiRecipient recipient,
                                               long propertyTag,
                                               string source,
                                               HashSet<string> fetchedEmails,
                                               List<EmailIdItem> tempItems)
        {
            // Same lookup as AddMapiPropertyEmail, done on a recipient's properties instead of the
            // message's.
            try
            {
                if (recipient?.Properties == null)
                    return;

                if (!recipient.Properties.ContainsKey(propertyTag))
                    return;

                string value =
                    recipient.Properties[propertyTag]?.GetString();

                AddEmailIdSafe(value,
                               source,
                               fetchedEmails,
                               tempItems);
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                        .WriteLog("Recipient property fetch failed: " +
                                  propertyTag.ToString() +
                                  " - " +
                                  ex.Message,
                                  1494,
                                  nameof(AddRecipientPropertyEmail));
            }
        }

        /// <summary>
        /// Adds email safely using regex.
        /// </summary>
        /// <param name="value">Raw email value.</param>
        /// <param name="source">Email source.</param>
        /// <param name="fetchedEmails">Fetched email set.</param>
        /// <param name="tempItems">Temporary email item list.</param>
        private void AddEmailIdSafe(string value,
                                    string source,
                                    HashSet<string> fetchedEmails,
                                    List<EmailIdItem> tempItems)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            var matches = Regex.Matches(
               value,
               @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}");

            foreach (Match match in matches)
            {
                string email =
                    match.Value.Trim().ToLower();

                string key =
                    source + "|" + email;

                if (!fetchedEmails.Add(key))
                    continue;

                // Runs on the worker thread. tempItems is a plain list touched only by that one
                // task, and the UI collection is filled from it later on the UI thread.
                tempItems.Add(new EmailIdItem
                {
                    IsSelected = true,
                    Email = email,
                    Source = source
                });
            }
        }

        /// <summary>
        /// Fetch email ids from selected pst files.
        /// </summary>
        private async Task FetchEmailIdsFromSelectedFilesAsync()
        {
            // Stops when no role is chosen, marks fetching, scans every selected existing PST on a
            // worker thread into a local list and set, then replaces EmailIdItems with the result
            // and reports the count. The finally block clears IsFetching on every path, including
            // the early return.
            try
            {
                if (!FetchFrom &&
                    !FetchTo &&
                    !FetchCc &&
                    !FetchBcc)
                {
                    MessageBox.Show(
                        "Please select at least one option: From, To, CC, or BCC.",
                        PstSplit.ToolDetails.CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                IsFetching = true;

                // Awaiting the short delay hands control back to the dispatcher, so it can process
                // the IsFetching change before the scan begins.
                await Task.Delay(100);

                // One set is shared by every file and folder in this run, so an address found in
                // several PSTs is added only once per source.
                HashSet<string> fetchedEmails =
                    new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);

                List<EmailIdItem> tempItems = new();

                // Files are opened one after another; a file that cannot be opened or scanned is
                // logged and the next file is tried.
                await Task.Run(() =>
                {
                    foreach (PstFile file in
                        _selectedFiles.Where(x => x.IsSelected))
                    {
                        try
                        {
                            if (file == null ||
                                string.IsNullOrWhiteSpace(file.Path) ||
                                !File.Exists(file.Path))
                            {
                                continue;
                            }

                            using var pst =
                                PersonalStorage.FromFile(file.Path);

                            FetchEmailIdsFromFolder(
                                pst,
                                pst.RootFolder,
                                fetchedEmails,
                                file.Path,
                                tempItems);
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject()
                                    .WriteLog("PST skipped: " +
                                              file?.Path +
                                              " - " +
                                              ex,
                                              1560,
                                              nameof(FetchEmailIdsFromSelectedFilesAsync));
                        }
                    }
                });

                // After the await, execution returns to the UI thread through the captured
                // synchronization context, so EmailIdItems is changed there. Clearing first means
                // rows added earlier, including CSV rows, are replaced by this fetch's results.
                EmailIdItems.Clear();

                foreach (var item in tempItems)
                    EmailIdItems.Add(item);

                OnPropertyChanged(nameof(MailIdText));

                MessageBox.Show(
                    EmailIdItems.Count > 0
                    ? $"Email IDs fetched successfully. Total: {EmailIdItems.Count}"
                    : "No email IDs found in selected PST file.",
                    PstSplit.ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                        .WriteLog(ex.ToString(),
                                  1582,
                                  nameof(FetchEmailIdsFromSelectedFilesAsync));

                MessageBox.Show(ex.Message,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
            finally
            {
                IsFetching = false;
            }
        }
        #endregion

        /// <summary>
        /// Returns safe subfolders without crashing.
        /// </summary>
        /// <param name="folder">Folder</param>
        /// <returns>Folder collection</returns>
        private IEnumerable<FolderInfo> GetSafeSubFolders(FolderInfo folder)
        {
            // An iterator, so none of this runs until the caller enumerates it. Null input, a
            // folder reporting no subfolders or a failure reading that flag all yield nothing, and
            // a failure listing the subfolders is logged with the folder's name and entry id and
            // also yields nothing. C# does not allow yield return inside a try block that has a
            // catch, so each risky call has its own try and the final loop stands outside them.
            if (folder == null)
                yield break;

            try
            {
                if (!folder.HasSubFolders)
                    yield break;
            }
            catch
            {
                yield break;
            }

            FolderInfoCollection subFolders;

            try
            {
                subFolders = folder.GetSubFolders();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                        .WriteLog($"Failed folder: {folder.DisplayName} | EntryId: {folder.EntryIdString} | {ex}",
                                  1614,
                                  nameof(GetSafeSubFolders));

                yield break;
            }

            if (subFolders == null)
                yield break;

            // Null entries are dropped. Errors thrown while moving through the collection are not
            // caught here and reach the caller's own try.
            foreach (FolderInfo subFolder in subFolders)
            {
                if (subFolder != null)
                    yield return subFolder;
            }
        }
    }
}
