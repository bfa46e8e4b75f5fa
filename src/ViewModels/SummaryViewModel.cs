/*
 * Shows a read-only summary of a configured PST split job and then passes that same configuration
 * on to the screen that runs it. The constructor stores every option unchanged and calls
 * LoadSummary. LoadSummary fills the bound display properties: file count, folder and item totals
 * from a recursive walk of the source node tree, and a split type and value chosen from the first
 * split flag that is set. BackCommand returns to the page stored on the shared MainViewModel.
 * SplitCommand checks the optional password and then replaces the current view with a
 * SplittingViewModel built from the stored options plus the password choice.
 */
using PstSplit.Core;
using PstSplit.Models;
using PstSplit.loggers;
using PstSplit.ToolDetails;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PstSplit.ViewModels
{
    /// <summary>
    /// Holds two kinds of state: options captured once in the constructor and forwarded untouched,
    /// and bindable properties raised through SetProperty for the summary view.
    /// </summary>
    public class SummaryViewModel : ViewModelBase
    {
        private readonly List<PstFile> _selectedFiles;
        /// <summary>
        /// This tree is walked by GetTotalFolders and GetTotalItems, which read each node's
        /// IsSelected, FolderPath, ItemCount and Children.
        /// </summary>
        private readonly ObservableCollection<SourceNode> _nodes;

        private readonly bool _isBySize;
        private readonly bool _isByDate;
        private readonly DateTime? _startDate;
        private readonly DateTime? _endDate;
        private readonly DateTime? _singleDate;

        private readonly bool _isByYear;
        private readonly int _fromYear;
        private readonly int _toYear;

        public bool _isBySubject = false;
        public string _subjectText;
        private bool _isBySender = false;
        private string _senderText;
        private bool _isByMailId = false;
        private readonly string _mailIdText;
        private readonly bool _isByFolder;
        private readonly bool _isSeparatePstForEachFolder;
        private readonly bool _isSinglePstForAllFolders;
        private readonly bool _isFolderSplitBySize;
        private readonly long _folderSplitSizeInBytes;
        private readonly bool _isByCategory;
        private readonly bool _includeMail;
        private readonly bool _includeCalendar;
        private readonly bool _includeContact;
        private readonly bool _includeNote;
        private readonly bool _includeTask;
        private readonly bool _includeJournal;
        private readonly bool _skipDeletedItems;
        private readonly bool _skipJunkFolder;
        /// <summary>
        /// Used only when _isBySize wins the precedence in LoadSummary; folder splits use
        /// _folderSplitSizeInBytes instead.
        /// </summary>
        private readonly long _splitSizeInBytes;
        private readonly string _destinationPath;

        private string _status = "Ready to Start";

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        private string _splitType = "", _splitSize = "";
        public string _splitDate = "";
        private string _destinationFolder = "";
        private string _splitValue = "";
        private int _totalFiles;
        private int _totalFolders;
        private int _totalItems;

        public int TotalFiles
        {
            get => _totalFiles;
            set => SetProperty(ref _totalFiles, value);
        }

        public int TotalFolders
        {
            get => _totalFolders;
            set => SetProperty(ref _totalFolders, value);
        }

        public int TotalItems
        {
            get => _totalItems;
            set => SetProperty(ref _totalItems, value);
        }

        public string SplitType
        {
            get => _splitType;
            set => SetProperty(ref _splitType, value);
        }

        public string SplitSize
        {
            get => _splitSize;
            set => SetProperty(ref _splitSize, value);
        }

        public string SplitDate
        {
            get => _splitDate;
            set => SetProperty(ref _splitDate, value);
        }

        public string DestinationFolder
        {
            get => _destinationFolder;
            set => SetProperty(ref _destinationFolder, value);
        }

        /// <summary>
        /// These three are the only user-editable inputs on this screen, and SplitCommand checks
        /// them before moving on.
        /// </summary>
        private bool _setPasswordToPst = false;
        private string _pstPassword;
        private string _confirmPstPassword;

        public bool SetPasswordToPst
        {
            get => _setPasswordToPst;
            set => SetProperty(ref _setPasswordToPst, value);
        }

        public string PstPassword
        {
            get => _pstPassword;
            set => SetProperty(ref _pstPassword, value);
        }

        public string ConfirmPstPassword
        {
            get => _confirmPstPassword;
            set => SetProperty(ref _confirmPstPassword, value);
        }
        public RelayCommand BackCommand { get; set; } = null;
        public RelayCommand SplitCommand { get; set; } = null;

        /// <summary>
        /// Each argument is copied to its field in declaration order, and the same order is
        /// repeated in the SplittingViewModel call. When adding an option, keep both lists in step,
        /// because many neighbours share the types bool, string and DateTime?, and a swap would
        /// still compile.
        /// </summary>
        public SummaryViewModel(List<PstFile> selectedFiles, ObservableCollection<SourceNode> nodes,
                                bool isBySize, long splitSizeInBytes, string destinationPath,
                                bool isByDate, DateTime? startDate, DateTime? endDate, DateTime? singleDate,
                                bool isByYear, int fromYear, int toYear, bool isBySubject, string subjectText, 
                                bool isByCategory, bool includeMail, bool includeCalendar, bool includeContact, bool includeNote,
                                bool includeTask, bool includeJournal, bool skipDeletedItems, bool skipJunkFolder,
                                bool isBySender, string senderText, bool isByMailId, string mailIdText, bool isByFolder, bool isSeparatePstForEachFolder, bool isSinglePstForAllFolders, bool isFolderSplitBySize, long folderSplitSizeInBytes)
        {
            _selectedFiles = selectedFiles;
            _nodes = nodes;
            _isBySize = isBySize;
            _splitSizeInBytes = splitSizeInBytes;
            _destinationPath = destinationPath;
            _isByDate = isByDate;
            _startDate = startDate;
            _endDate = endDate;
            _singleDate = singleDate;
            _isByYear = isByYear;
            _fromYear = fromYear;
            _toYear = toYear;
            _isBySubject = isBySubject;
            _subjectText = subjectText;
            _isBySender = isBySender;
            _senderText = senderText;
            _isByMailId = isByMailId;
            _mailIdText = mailIdText;
            _isByCategory = isByCategory;
            _includeMail = includeMail;
            _includeCalendar = includeCalendar;
            _includeContact = includeContact;
            _includeNote = includeNote;
            _includeTask = includeTask;
            _includeJournal = includeJournal;
            _skipDeletedItems = skipDeletedItems;
            _skipJunkFolder = skipJunkFolder;
            _isByFolder = isByFolder;
            _isSeparatePstForEachFolder = isSeparatePstForEachFolder;
            _isSinglePstForAllFolders = isSinglePstForAllFolders;
            _isFolderSplitBySize = isFolderSplitBySize;
            _folderSplitSizeInBytes = folderSplitSizeInBytes;

            // Runs before the commands exist and depends only on fields set above, so the summary
            // is ready as soon as the view binds.
            LoadSummary();
            BackCommand = new RelayCommand(o => {
                try
                {
                    // When no previous page is recorded, the command does nothing and the view
                    // stays as it is.
                    if (MainViewModel.Instance.ViewPage != null)
                    {
                        MainViewModel.Instance.CurrentView = MainViewModel.Instance.ViewPage;
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 201, ".ctor");
                    MessageBox.Show("Error", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }, null);

            SplitCommand = new RelayCommand(o => 
            {
                try
                {
                    // Passwords are checked only when protection is requested; otherwise any typed
                    // text is ignored by the check, yet still forwarded.
                    if (SetPasswordToPst)
                    {
                        // Empty, null or whitespace-only passwords are rejected before the match
                        // check, so two blank boxes cannot pass as a match.
                        if (string.IsNullOrWhiteSpace(PstPassword))
                        {
                            MessageBox.Show("Please enter password.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                        // This is an ordinal string comparison, so case and trailing spaces count.
                        // A null confirmation against a non-empty password is a mismatch.
                        if (PstPassword != ConfirmPstPassword)
                        {
                            MessageBox.Show("Password and Confirm Password do not match.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                    }

                    // Swapping CurrentView is the navigation step, and it hands every stored
                    // option to the next screen in the order its parameters expect.
                    MainViewModel.Instance.CurrentView = new SplittingViewModel(
                        _selectedFiles,
                        _nodes,
                        _isBySize,
                        _splitSizeInBytes,
                        _destinationPath,
                        _isByDate,
                        _startDate,
                        _endDate,
                        _singleDate,
                        _isByYear,
                        _fromYear,
                        _toYear,
                        _isBySubject,
                        _subjectText,
                        _isByCategory,
                        _includeMail,
                        _includeCalendar,
                        _includeContact,
                        _includeNote,
                        _includeTask,
                        _includeJournal,
                        _skipDeletedItems,
                        _skipJunkFolder,
                        _isBySender,
                        _senderText,
                        _isByMailId,
                        _mailIdText,
                        _isByFolder,
                        _isSeparatePstForEachFolder,
                        _isSinglePstForAllFolders,
                        _isFolderSplitBySize,
                        _folderSplitSizeInBytes,
                        SetPasswordToPst,
                        PstPassword
                    );
                }
                catch (Exception ex)
                {
                    var logger = CLogger.GetObject();
                    logger.WriteLog(ex.Message, 256, ".ctor");
                    MessageBox.Show("Error", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Error); 
                }
            }, null);
        }

        /// <summary>
        /// Any exception stops the remaining assignments and is only logged. Properties not yet set
        /// keep their defaults: zero counts and empty strings.
        /// </summary>
        private void LoadSummary()
        {
            try
            {
                // If _selectedFiles is null this throws, and the catch below leaves every display
                // property at its default.
                TotalFiles = _selectedFiles.Count;
                TotalFolders = GetTotalFolders();
                TotalItems = GetTotalItems();
                DestinationFolder = _destinationPath;

                // Only the first true flag in this chain is described: size, date, mail id, year,
                // subject, sender, folder, category. For example, with both _isBySize and
                // _isByCategory set, only "Size" appears.
                if (_isBySize)
                {
                    SplitType = "Size";
                    SplitValue = FormatBytes(_splitSizeInBytes);
                }
                else if (_isByDate)
                {
                    SplitType = "Date";
                    // A single date takes priority over a range. If neither a single date nor both
                    // range ends are set, SplitValue keeps its previous value, which is empty on a
                    // fresh instance.
                    if (_singleDate.HasValue)
                    {
                        SplitValue = _singleDate.Value.ToString("dd/MM/yyyy");
                    }
                    else if (_startDate.HasValue && _endDate.HasValue)
                    {
                        // For example, 1 March 2023 to 31 March 2023 shows as "01/03/2023 -
                        // 31/03/2023".
                        SplitValue = $"{_startDate.Value:dd/MM/yyyy} - {_endDate.Value:dd/MM/yyyy}";
                    }
                }
                else if (_isByMailId)
                {
                    SplitType = "By Mail Id";
                    SplitValue = "Split by Mail Id(s)";
                }
                else if (_isByYear)
                {
                    SplitType = "Year";
                    SplitValue = $"{_fromYear} - {_toYear}";
                }
                else if (_isBySubject)
                {
                    SplitType = "Subject";
                    SplitValue = _subjectText;
                }
                else if (_isBySender)
                {
                    SplitType = "Sender";
                    SplitValue = _senderText;
                }
                else if (_isByFolder)
                {
                    SplitType = "Folder";
                    // Any value other than separate falls to the single-PST text, whether or not
                    // _isSinglePstForAllFolders is set.
                    if (_isSeparatePstForEachFolder)
                        SplitValue = "Separate PST for each selected folder";
                    else
                        SplitValue = "Single PST for all selected folders";

                    // The size note is appended to the folder text, as in "Separate PST for each
                    // selected folder | Split Size: 2 GB".
                    if (_isFolderSplitBySize)
                        SplitValue += " | Split Size: " + FormatBytes(_folderSplitSizeInBytes);
                }
                else if (_isByCategory)
                {
                    SplitType = "Category";
                    // Categories are listed in a fixed order, whatever the order in which they
                    // were chosen.
                    List<string> list = new List<string>();
                    if (_includeMail) list.Add("Mail"); 
                    if (_includeCalendar) list.Add("Calendar");
                    if (_includeContact) list.Add("Contact"); 
                    if (_includeNote) list.Add("Note");
                    if (_includeTask) list.Add("Task");
                    if (_includeJournal) list.Add("Journal");
                    // With no category included, this gives an empty string, and with mail and
                    // task it gives "Mail, Task".
                    SplitValue = string.Join(", ", list);
                }
                else
                {
                    // Reached when no split flag is set; the summary then has a generic label and
                    // no value.
                    SplitType = "Other Split Option";
                    SplitValue = "";
                }

                Status = "Ready to Start";
            }
            catch (Exception ex)
            {
                CLogger logger = CLogger.GetObject();
                logger.WriteLog(ex.Message, 367, nameof(LoadSummary));
            }
        }

        /// <summary>
        /// Sums CountFolders over each root node. An exception in the loop itself is logged and
        /// reported as 0 folders.
        /// </summary>
        private int GetTotalFolders()
        {
            try
            {
                int count = 0;
                foreach (var node in _nodes)
                {
                    count += CountFolders(node);
                }
                return count;
            }
            catch (Exception ex)
            {
                CLogger logger = CLogger.GetObject(); logger.WriteLog(ex.Message, 386, nameof(GetTotalFolders));
                return 0;
            }
        }

        /// <summary>
        /// Counts selected folder nodes in this subtree, recursing through all children regardless
        /// of the parent's selection. If any error occurs, 0 is returned for the whole subtree.
        /// </summary>
        private int CountFolders(SourceNode node)
        {
            try
            {
                int count = 0;
                // A node counts only if it is selected and has a folder path. For example, an
                // unselected root with two selected folder children gives 2.
                if (node.IsSelected && node.FolderPath != null)
                {
                    count++;
                }
                // Each child is counted by its own CountFolders call, which has its own catch, so
                // a failure under one child gives 0 for that child while its siblings are still
                // added.
                foreach (var child in node.Children)
                {
                    count += CountFolders(child);
                }
                return count;
            }
            catch (Exception ex)
            {
                // The error is logged with the method name and the subtree contributes 0.
                CLogger logger = CLogger.GetObject(); logger.WriteLog(ex.Message, 412, nameof(CountFolders));
                return 0;
            }
        }

        /// <summary>
        /// Works like GetTotalFolders but adds item counts; the total is an int and is not checked
        /// for overflow.
        /// </summary>
        private int GetTotalItems()
        {
            try
            {
                int count = 0;
                foreach (var node in _nodes)
                {
                    count += CountItems(node);
                }
                return count;
            }
            catch (Exception ex)
            {
                CLogger logger = CLogger.GetObject(); logger.WriteLog(ex.Message, 433, nameof(GetTotalItems));
                return 0;
            }
        }

        /// <summary>
        /// Adds the ItemCount of every selected folder node in this subtree; the root and the file
        /// nodes, built without a FolderPath, are not folders. Children are visited even
        /// when the parent is not selected, so a selected child under an unselected parent still
        /// counts. For example, an unselected root with selected children holding 10 and 5 items
        /// gives 15.
        /// </summary>
        private int CountItems(SourceNode node)
        {
            try
            {
                int count = 0;
                // Uses the same selection test as CountFolders, so the folder and item totals
                // describe the same set of nodes.
                if (node.IsSelected && node.FolderPath != null)
                {
                    count += node.ItemCount;
                }
                foreach (var child in node.Children)
                {
                    count += CountItems(child);
                }
                return count;
            }
            catch (Exception ex)
            {
                // A logged failure here drops only this subtree's items from the total.
                CLogger logger = CLogger.GetObject(); logger.WriteLog(ex.Message, 459, nameof(CountItems));
                return 0;
            }
        }

        /// <summary>
        /// Bound text for the chosen split parameter, filled once by LoadSummary.
        /// </summary>
        public string SplitValue {
            get => _splitValue;
            set => SetProperty(ref _splitValue, value);
        }

        /// <summary>
        /// Picks the largest binary unit the value reaches and shows at most two decimals, with
        /// trailing zeros dropped by the "0.##" format.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            try
            {
                // The thresholds are 2^40 and 2^30 bytes. For example, 5368709120 bytes is under
                // 2^40 but at least 2^30, so it becomes 5368709120 / 1073741824 = "5 GB".
                if (bytes >= 1099511627776) return $"{bytes / 1099511627776.0:0.##} TB";
                if (bytes >= 1073741824) return $"{bytes / 1073741824.0:0.##} GB";
                // Anything below 1 GB is shown in MB even when it is tiny, so 524288 bytes gives
                // "0.5 MB" and 0 gives "0 MB".
                return $"{bytes / 1048576.0:0.##} MB";
            }
            catch (Exception ex)
            {
                // A formatting failure falls back to a fixed "0 MB" text, so the summary still
                // shows a value.
                CLogger logger = CLogger.GetObject(); logger.WriteLog(ex.Message, 486, nameof(FormatBytes));
                return "0 MB";
            }
        }
    }
}
