/*
 * Runs one PST split on a background task. It reads the selected folders of each source PST
 * through Aspose.Email, filters messages by date, year, subject, sender, address or item category,
 * and writes them into new Unicode PST files in the destination folder. StartSplitAsync checks the
 * license and the destination, then either hands off to StartFolderSplitAsync or opens one output
 * per category and walks the source tree; both paths feed CopyFolderRecursive. That recursion
 * shares mutable state with its callers (the current output store, its running size and the part
 * number) and replaces the store when a size limit rolls output over into a new part.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using LicenseApi;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PstSplit.ToolDetails;

#pragma warning disable CA1416 // Validate platform compatibility

namespace PstSplit.ViewModels
{
    /// <summary>
    /// Holds the split options fixed at construction together with the run state that the copy
    /// methods change. One instance performs one run, which its constructor starts. Its
    /// cancellation source is created once and never replaced, so a stopped run cannot be started
    /// again on the same instance.
    /// </summary>
    public class SplittingViewModel : ViewModelBase
    {
        private readonly List<PstFile> _selectedFiles;
        private readonly ObservableCollection<SourceNode> _nodes;
        private readonly bool _isBySize;
        /// <summary>
        /// Size limit for one output part when splitting by size. CopyFolderRecursive only rolls
        /// over when the active limit is above zero, so zero or a negative value means every
        /// message of a series goes into Part1.
        /// </summary>
        private readonly long _splitSizeInBytes;
        private readonly bool _isByDate;
        /// <summary>
        /// When _singleDate has a value, IsMessageInDateFilter uses it and ignores the range. The
        /// start/end range applies only when both ends are set.
        /// </summary>
        private readonly DateTime? _startDate;
        private readonly DateTime? _endDate;
        private readonly DateTime? _singleDate;
        private readonly bool _isByYear;
        /// <summary>
        /// Inclusive year bounds handed to IsMessageInYearRangeFilter. For example, 2019 and 2021
        /// keep messages from all three years.
        /// </summary>
        private readonly int _fromYear;
        private readonly int _toYear;
        private readonly bool _isBySender;
        private readonly string _senderText;
        private readonly bool _isByMailId;
        /// <summary>
        /// Holds entries of the form Type|address, separated by commas or semicolons, where Type is
        /// From, To, CC or BCC. IsMessageInMailIdFilter parses the text again for every message.
        /// </summary>
        private readonly string _mailIdText;
        private readonly bool _isByCategory;
        private readonly bool _includeMail;
        private readonly bool _includeCalendar;
        private readonly bool _includeContact;
        private readonly bool _includeNote;
        private readonly bool _includeTask;
        private readonly bool _includeJournal;
        /// <summary>
        /// Both skip flags are checked in ShouldSkipFolder against folder names and node paths. A
        /// folder that is skipped is left out together with its whole subtree.
        /// </summary>
        private readonly bool _skipDeletedItems;
        private readonly bool _skipJunkFolder;
        private readonly bool _isByFolder;
        /// <summary>
        /// These two flags choose the StartFolderSplitAsync mode. The single-PST mode is tested
        /// first, so it wins when both are set.
        /// </summary>
        private readonly bool _isSeparatePstForEachFolder;
        private readonly bool _isSinglePstForAllFolders;
        /// <summary>
        /// _folderSplitSizeInBytes replaces _splitSizeInBytes as the rollover limit only in folder
        /// mode with _isFolderSplitBySize set.
        /// </summary>
        private readonly bool _isFolderSplitBySize;
        private readonly long _folderSplitSizeInBytes;

        private int fromYear;
        private int toYear;
        public bool _isBySubject;
        public string _subjectText;
        private string _destinationPath;
        /// <summary>
        /// The output store currently being written. CopyFolderRecursive disposes and replaces it
        /// when a size limit is reached, so callers read this field again after each copy instead
        /// of keeping their own reference. It is null between output series.
        /// </summary>
        private PersonalStorage _outputPst;

        private int _processedCount;
        private double _progress;

        /// <summary>
        /// Backing fields of the notifying properties that ApplyPstPassword reads each time an
        /// output store is created.
        /// </summary>
        private bool _setPasswordToPst;
        private string _pstPassword;

        public bool setPasswordToPst;
        public string pstPassword;

        /// <summary>
        /// Assigns the value and raises a change notification only when it differs by Equals. For
        /// example, setting Status to its current text raises nothing. Returns whether a change
        /// happened.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value,
       [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public RelayCommand HomeCommand { get; set; }
        public RelayCommand OpenDestinationPathCommand { get; set; }

        /// <summary>
        /// Unlike the SetProperty-based properties, this setter raises a notification even when the
        /// value is unchanged.
        /// </summary>
        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }

        /// <summary>
        /// Read-only aliases that read the backing members each time they are read.
        /// </summary>
        public int CurrentItemCount => ProcessedCount;
        public string StatusMessage => Status;
        public double ProgressValue => Progress;
        public string DestinationFolder => _destinationPath;

        public string CurrentFileName
        {
            get => _currentFileName;
            set => SetProperty(ref _currentFileName, value);
        }

        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        /// <summary>
        /// Holds one row per source file attempted. Rows are added through the dispatcher because
        /// the run executes off the UI thread. The final verdict in StartSplitAsync scans these
        /// rows for the status Failed.
        /// </summary>
        public ObservableCollection<ProcessedFileInfo> ProcessedFiles { get; set; }
            = new ObservableCollection<ProcessedFileInfo>();

        private ObservableCollection<string> _processedFiles
            = new ObservableCollection<string>();
        /// <summary>
        /// _activeCategoryOutput names the category of the series being written and is null outside
        /// category mode. _activeFolderOutput names the folder of the current separate-folder
        /// series. CopyFolderRecursive uses both to name rollover parts, and the category filter
        /// switches on the first one.
        /// </summary>
        private string _activeCategoryOutput = null;
        private string _activeFolderOutput = null;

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

        /// <summary>
        /// _currentPstSize adds up the serialized sizes of messages written to the current part,
        /// and _partNumber numbers the parts of the current series; both are reset whenever a new
        /// series starts. _processedItems counts messages written across the whole run and drives
        /// the percentage.
        /// </summary>
        private long _currentPstSize = 0;
        private int _partNumber = 1;
        private int _processedItems = 0;
        private string _currentFileName = "";
        private string _status = "Processing...";

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// StopCommand cancels this source, and the copy loops poll it. A stop therefore takes
        /// effect at the next check between files, categories, folders or messages, never in the
        /// middle of writing a message.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _isProcessing = true;
        private bool _isCompleted = false;
        private string desPath;

        /// <summary>
        /// Copies every option into fields and then immediately starts StartSplitAsync on the
        /// thread pool; nothing else triggers the run. The view model must therefore be fully
        /// configured by these arguments. The password settings go through the notifying properties
        /// rather than straight into fields.
        /// </summary>
        public SplittingViewModel(
        List<PstFile> selectedFiles,
        ObservableCollection<SourceNode> nodes,
        bool isBySize,
        long splitSizeInBytes,
        string destinationPath,
        bool isByDate,
        DateTime? startDate,
        DateTime? endDate,
        DateTime? singleDate,
        bool isByYear,
        int fromYear,
        int toYear,
        bool isBySubject,
        string subjectText,
        bool isByCategory,
        bool includeMail,
        bool includeCalendar,
        bool includeContact,
        bool includeNote,
        bool includeTask,
        bool includeJournal,
        bool skipDeletedItems,
        bool skipJunkFolder,
        bool isBySender,
        string senderText,
        bool isByMailId,
        string mailIdText,
        bool isByFolder,
        bool isSeparatePstForEachFolder,
        bool isSinglePstForAllFolders,
        bool isFolderSplitBySize,
        long folderSplitSizeInBytes,
        bool setPasswordToPst,
        string pstPassword)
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
            _isByCategory = isByCategory;
            _includeMail = includeMail;
            _includeCalendar = includeCalendar;
            _includeContact = includeContact;
            _includeNote = includeNote;
            _includeTask = includeTask;
            _includeJournal = includeJournal;
            _skipDeletedItems = skipDeletedItems;
            _skipJunkFolder = skipJunkFolder;
            _isBySender = isBySender;
            _senderText = senderText;
            _isByMailId = isByMailId;
            _mailIdText = mailIdText;
            _isByFolder = isByFolder;
            _isSeparatePstForEachFolder = isSeparatePstForEachFolder;
            _isSinglePstForAllFolders = isSinglePstForAllFolders;
            _isFolderSplitBySize = isFolderSplitBySize;
            _folderSplitSizeInBytes = folderSplitSizeInBytes;
            SetPasswordToPst = setPasswordToPst;
            PstPassword = pstPassword;

            OpenDestinationPathCommand = new RelayCommand(OpenDestinationPath);
            // Asks for confirmation over the main window. Only a Yes answer cancels the token. The
            // status then reads Stopping... until a loop notices the token and writes Stopped by
            // user.
            StopCommand = new RelayCommand(_ =>
            {
                var result = MessageBox.Show(
                    Application.Current.MainWindow,
                    "Are you sure you want to stop the current operation?",
                    CToolDetails.ToolTile,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    _cts.Cancel();
                    Status = "Stopping...";
                }
            });
            // The returned task is discarded. StartSplitAsync catches its own exceptions and
            // reports them through Status and a message box.
            _ = Task.Run(async () =>
            {
                await StartSplitAsync();
            });
        }

        /// <summary>
        /// Runs the whole split: license checks, destination checks, then either folder mode or the
        /// per-file, per-category copy. Status ends as Completed, Failed or Stopped by user.
        /// Per-file outcomes are kept in the ProcessedFiles rows.
        /// </summary>
        private async Task StartSplitAsync()
        {
            try
            {
                LicenseController objLicenseController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion ToolVersion = objLicenseController.GetLicenceStatus(150000);

                // With a paid license, a module that has expired or is in its renewal grace period
                // stops the run before anything is written. A trial license only shows a warning;
                // the 20-item cap itself is applied per folder inside CopyFolderRecursive.
                if (ToolVersion == ToolVersion.Paid)
                {
                    ModuleStatus ModuleStatus = objLicenseController.GetModuleStatus(CToolDetails.ModuleId, CToolDetails.ModuleName);
                    if (ModuleStatus == ModuleStatus.Expired)
                    {
                        MessageBox.Show($"Your Solrevo PST Split license is no longer valid. Please renew your license to continue using the Software.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    else if (ModuleStatus == ModuleStatus.RenewalGracePeriod)
                    {
                        MessageBox.Show($"Renew now to restore full access and continue splitting PST file(s) without interruption.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                else if (ToolVersion == ToolVersion.Trial)
                {
                    MessageBox.Show($"You are using trial mode of the Software. It will Split only 20 items per folder of PST file(s).", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The run state is reset only after the license checks have passed.
                IsProcessing = true;
                IsCompleted = false;
                Status = "Processing...";
                Progress = 0;
                _processedItems = 0;

                // The destination is validated once, up front. The path builders later create the
                // folder again if it is missing at that point.
                if (string.IsNullOrWhiteSpace(_destinationPath))
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Destination path is empty. Please select a valid destination path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    return;
                }

                if (!Directory.Exists(_destinationPath))
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Destination path is not available. Please connect the drive or select a valid path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    return;
                }

                // The total is the sum of ItemCount over all selected nodes and is computed before
                // any filtering. With filters active, the live percentage can stay below 100 until
                // the final assignment sets it.
                int totalItems = GetTotalSelectedItems();

                // Folder mode is handled entirely by StartFolderSplitAsync, which shows its own
                // completion message. This method only closes the state flags afterwards.
                if (_isByFolder)
                {
                    if (_cts.IsCancellationRequested)
                    {
                        Status = "Stopped by user";
                        IsProcessing = false;
                        IsCompleted = true;
                        return;
                    }

                    await StartFolderSplitAsync(totalItems);
                    IsProcessing = false;
                    IsCompleted = true;
                    return;
                }

                foreach (var pstFile in _selectedFiles)
                {
                    // With a paid license, each source file is registered with the license
                    // controller before it is opened. A Limited answer shows the returned remark
                    // and ends the file loop. The run then continues to the normal completion
                    // report for the files already processed.
                    if (ToolVersion == ToolVersion.Paid)
                    {
                        string ItemRemarks = "License Limit Exceeded";
                        ItemStatus ItemStatus = objLicenseController.GetItemStatusOnAddItem(CToolDetails.ModuleId, CToolDetails.ModuleName, pstFile.Path, out ItemRemarks);
                        if (ItemStatus == ItemStatus.Limited)
                        {
                            MessageBox.Show(ItemRemarks, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                            break;
                        }
                        ItemRemarks = default;
                    }
                    if (_cts.IsCancellationRequested)
                    {
                        Status = "Stopped by user";
                        IsProcessing = false;
                        IsCompleted = true;
                        return;
                    }
                    if (pstFile == null) continue;
                    // The row is created before the source file is checked or opened, so a missing
                    // or failing file still appears in the list with its own status.
                    var processedFile = new ProcessedFileInfo
                    {
                        FileName = pstFile.FileName,
                        ItemCount = 0,
                        Status = "Processing..."
                    };
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProcessedFiles.Add(processedFile);
                    });
                    try
                    {
                        if (!File.Exists(pstFile.Path))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                processedFile.Status = "File Not Found";
                            });
                            continue;
                        }
                        CurrentFileName = pstFile.FileName;

                        // The source store stays open across every category pass for this file and
                        // is disposed once the file is done.
                        using (PersonalStorage sourcePst = PersonalStorage.FromFile(pstFile.Path))
                        {
                            if (_cts.IsCancellationRequested)
                            {
                                processedFile.Status = "Stopped by user";
                                Status = "Stopped by user";
                                IsProcessing = false;
                                IsCompleted = true;
                                return;
                            }

                            // Outside category mode the list holds a single null entry. That gives
                            // exactly one pass, with a plain output name and no category
                            // filtering. In category mode, each ticked category gets its own pass
                            // and its own output series. For example, ticking Mail and Task gives
                            // two passes, writing files named with _Mail_ and _Task_.
                            List<string> selectedCategories;
                            if (!_isByCategory)
                            {
                                selectedCategories = new List<string> { null };
                            }
                            else
                            {
                                selectedCategories = GetSelectedCategories();
                            }

                            // When category mode is on but no category is ticked, the file is
                            // marked Failed and skipped. This message box appears once for every
                            // source file.
                            if (_isByCategory && selectedCategories.Count == 0)
                            {
                                processedFile.Status = "Failed";
                                MessageBox.Show("Please select at least one category.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                                continue;
                            }

                            bool hasFailedOutput = false;
                            foreach (var categoryOutput in selectedCategories)
                            {
                                // On cancellation the open output is disposed so the partial part
                                // is closed. Errors from the dispose are ignored because the run
                                // is ending anyway.
                                if (_cts.IsCancellationRequested)
                                {
                                    processedFile.Status = "Stopped by user";
                                    Status = "Stopped by user";
                                    try
                                    {
                                        _outputPst?.Dispose();
                                        _outputPst = null;
                                    }
                                    catch { }

                                    IsProcessing = false;
                                    IsCompleted = true;
                                    return;
                                }

                                // Each category starts a new series. Part numbering restarts at 1,
                                // the size counter at 0, and the category is published for the
                                // filter and for rollover naming.
                                _activeCategoryOutput = categoryOutput;
                                _partNumber = 1;
                                _currentPstSize = 0;

                                string outputPath = _isByCategory && !string.IsNullOrWhiteSpace(categoryOutput)
                                    ? GetCategoryOutputPstPath(pstFile.Path, categoryOutput, _partNumber)
                                    : GetOutputPstPath(pstFile.Path, _partNumber);

                                // The path builders return an empty string when they fail. That
                                // marks this file Failed but still lets the remaining categories
                                // run.
                                if (string.IsNullOrWhiteSpace(outputPath))
                                {
                                    processedFile.Status = "Failed";
                                    hasFailedOutput = true;
                                    continue;
                                }

                                // Each output is a Unicode PST, password-protected when requested.
                                // Its store display name is set to the file name without the
                                // extension.
                                _outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
                                ApplyPstPassword(_outputPst);
                                string pstDisplayName = Path.GetFileNameWithoutExtension(outputPath);
                                _outputPst.Store.ChangeDisplayName(pstDisplayName);

                                // The tree is read as three levels. Each root node's children are
                                // per-file nodes, matched to this source by file name without
                                // regard to case, and their children are the top-level folders
                                // passed to CopyFolderRecursive. Nodes belonging to other source
                                // files are skipped here, so the tree is walked once for every
                                // file and category.
                                foreach (var node in _nodes)
                                {
                                    if (_cts.IsCancellationRequested)
                                    {
                                        processedFile.Status = "Stopped by user";
                                        Status = "Stopped by user";
                                        try
                                        {
                                            _outputPst?.Dispose();
                                            _outputPst = null;
                                        }
                                        catch { }
                                        IsProcessing = false;
                                        IsCompleted = true;
                                        return;
                                    }

                                    try
                                    {
                                        foreach (var child in node.Children)
                                        {
                                            if (_cts.IsCancellationRequested)
                                            {
                                                processedFile.Status = "Stopped by user";
                                                Status = "Stopped by user";
                                                try
                                                {
                                                    _outputPst?.Dispose();
                                                    _outputPst = null;
                                                }
                                                catch { }

                                                IsProcessing = false;
                                                IsCompleted = true;
                                                return;
                                            }

                                            try
                                            {
                                                if (child == null) continue;
                                                if (!child.IsSelected) continue;
                                                if (!child.Name.Equals(
                                                        pstFile.FileName,
                                                        StringComparison.OrdinalIgnoreCase))
                                                    continue;
                                                foreach (var folders in child.Children)
                                                {
                                                    if (_cts.IsCancellationRequested)
                                                    {
                                                        processedFile.Status = "Stopped by user";
                                                        Status = "Stopped by user";
                                                        try
                                                        {
                                                            _outputPst?.Dispose();
                                                            _outputPst = null;
                                                        }
                                                        catch { }

                                                        IsProcessing = false;
                                                        IsCompleted = true;
                                                        return;
                                                    }

                                                    try
                                                    {
                                                        // A folder is entered when it is selected or has a
                                                        // selected descendant. Its path is then resolved in
                                                        // the source store, and a path that does not resolve
                                                        // is skipped without marking the file.
                                                        if (folders == null || (!folders.IsSelected && !HasSelectedChild(folders))) continue;
                                                        var sourceFolder = GetFolderByPath(sourcePst, pstFile.Path, folders.FolderPath);
                                                        if (sourceFolder == null)
                                                            continue;

                                                        // Copies go under the output root. The root is read
                                                        // from _outputPst on each call, because an earlier
                                                        // call may have rolled the field over to a new part.
                                                        await CopyFolderRecursive(
                                                        folders,
                                                        sourceFolder,
                                                        _outputPst.RootFolder,
                                                        sourcePst,
                                                        totalItems,
                                                        pstFile.Path,
                                                        processedFile,
                                                        desPath);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failure in one folder is logged, and the next
                                                        // folder is tried.
                                                        CLogger.GetObject().WriteLog(ex.Message, 546, nameof(StartSplitAsync));
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                CLogger.GetObject().WriteLog(ex.Message, 552, nameof(StartSplitAsync));
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CLogger.GetObject().WriteLog(ex.Message, 558, nameof(StartSplitAsync));
                                    }
                                }

                                // After all folders are copied, container classes are applied
                                // again from the source tree onto the store held in _outputPst.
                                // After any rollover that is the last part; earlier parts received
                                // their classes as their folders were created. The output is then
                                // disposed and the field cleared before the next category.
                                try
                                {
                                    if (_outputPst != null)
                                    {
                                        ApplyOutputFolderClassesRecursively(
                                            sourcePst.RootFolder,
                                            _outputPst.RootFolder,
                                            true);
                                        _outputPst.Dispose();
                                        _outputPst = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(ex.Message, 585, nameof(StartSplitAsync));
                                }
                            }

                            // Cleared once the file is finished, so that later filtering and
                            // rollover naming no longer see the last category.
                            _activeCategoryOutput = null;

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                processedFile.Status = hasFailedOutput ? "Failed" : "Completed";
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 602, nameof(StartSplitAsync));

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            processedFile.Status = "Failed";
                            MessageBox.Show("Split Error", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        });
                    }
                }
                // Catches a stop requested during the last file; otherwise the run goes on to
                // report completion.
                if (_cts.IsCancellationRequested)
                {
                    Status = "Stopped by user";
                    IsProcessing = false;
                    IsCompleted = true;
                    return;
                }
                Progress = 100;
                Status = "Completed";
                IsProcessing = false;
                IsCompleted = true;
                // The final verdict is taken on the UI thread from the row statuses. Any Failed
                // row switches the overall status to Failed, overriding the Completed set just
                // before.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    bool hasFailed = ProcessedFiles.Any(x => x.Status == "Failed");
                    if (hasFailed)
                    {
                        Status = "Failed";
                        MessageBox.Show("PST Split failed. Please try again.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("PST Split Completed Successfully.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception not handled further down ends the run as Failed and shows the raw
                // exception message.
                CLogger.GetObject().WriteLog(ex.Message, 657, nameof(StartSplitAsync));
                Status = "Failed";
                IsProcessing = false;
                IsCompleted = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Folder mode. For each existing source file, it copies the selected folders either into
        /// one output series for the whole file or into one series per selected folder. Source
        /// files that do not exist are skipped without adding a row. If neither mode flag is set,
        /// the file is opened and marked Completed with no output written.
        /// </summary>
        private async Task StartFolderSplitAsync(int totalItems)
        {
            try
            {
                foreach (var pstFile in _selectedFiles)
                {
                    // Cancellation here breaks out of the loops instead of returning, so the row
                    // of the current file still receives its final Stopped by user status below.
                    if (_cts.IsCancellationRequested) break;
                    if (pstFile == null) continue;
                    if (!File.Exists(pstFile.Path))
                    {
                        continue;
                    }

                    CurrentFileName = pstFile.FileName;

                    var processedFile = new ProcessedFileInfo
                    {
                        FileName = pstFile.FileName,
                        ItemCount = 0,
                        Status = "Processing..."
                    };

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProcessedFiles.Add(processedFile);
                    });

                    using (PersonalStorage sourcePst = PersonalStorage.FromFile(pstFile.Path))
                    {
                        // Single mode: one series per source file, named like the by-size output.
                        // Every selected folder is placed in it under its original parent path.
                        if (_isSinglePstForAllFolders)
                        {
                            _partNumber = 1;
                            _currentPstSize = 0;

                            string outputPath = GetOutputPstPath(pstFile.Path, _partNumber);

                            _outputPst = PersonalStorage.Create(
                                outputPath,
                                FileFormatVersion.Unicode);

                            ApplyPstPassword(_outputPst);

                            _outputPst.Store.ChangeDisplayName(
                                Path.GetFileNameWithoutExtension(outputPath));

                            // Only the highest selected node on each branch is returned. Selected
                            // nodes below it are reached through CopyFolderRecursive.
                            var selectedFolders = GetSelectedFolderNodes(pstFile.FileName);

                            foreach (var selectedFolderNode in selectedFolders)
                            {
                                if (_cts.IsCancellationRequested) break;
                                try
                                {
                                    var sourceFolder = GetFolderByPath(
                                        sourcePst,
                                        pstFile.Path,
                                        selectedFolderNode.FolderPath);

                                    // A folder that does not resolve in the source store is
                                    // skipped, and the file is not marked as failed.
                                    if (sourceFolder == null)
                                        continue;

                                    // The folder is copied under its source parent path, which
                                    // rollover and the subfolders rebuild as well.
                                    await CopyFolderRecursive(
                                        selectedFolderNode,
                                        sourceFolder,
                                        CreateFolderStructure(_outputPst, selectedFolderNode.FolderPath.Substring(0, selectedFolderNode.FolderPath.LastIndexOf('\\')), pstFile.Path),
                                        sourcePst,
                                        totalItems,
                                        pstFile.Path,
                                        processedFile,
                                        desPath);
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(ex.Message, 743, nameof(StartFolderSplitAsync));
                                }
                            }

                            try
                            {
                                if (_outputPst != null)
                                {
                                    ApplyOutputFolderClassesRecursively(
                                        sourcePst.RootFolder,
                                        _outputPst.RootFolder,
                                        true);
                                    _outputPst.Dispose();
                                    _outputPst = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message, 769, nameof(StartFolderSplitAsync));
                            }
                        }

                        else if (_isSeparatePstForEachFolder)
                        {
                            // Separate mode: each selected folder opens its own series. The node
                            // name is stored in _activeFolderOutput so that rollover parts keep
                            // the same folder name. For example, Inbox and Sent from box.pst give
                            // files starting box_Inbox_ and box_Sent_, each numbered from Part1.
                            var selectedFolders = GetSelectedFolderNodes(pstFile.FileName);

                            foreach (var selectedFolderNode in selectedFolders)
                            {
                                if (_cts.IsCancellationRequested) break;
                                try
                                {
                                    // Part number and size are reset for each folder before its
                                    // source folder is resolved. An unresolved folder therefore
                                    // opens no file.
                                    _partNumber = 1;
                                    _currentPstSize = 0;
                                    _activeFolderOutput = selectedFolderNode.Name;

                                    var sourceFolder = GetFolderByPath(
                                        sourcePst,
                                        pstFile.Path,
                                        selectedFolderNode.FolderPath);

                                    if (sourceFolder == null)
                                        continue;

                                    // The first part of this folder's series is always Part1,
                                    // because _partNumber was reset just above.
                                    string outputPath = GetFolderOutputPstPath(
                                        pstFile.Path,
                                        selectedFolderNode.Name,
                                        _partNumber);

                                    _outputPst = PersonalStorage.Create(
                                        outputPath,
                                        FileFormatVersion.Unicode);

                                    ApplyPstPassword(_outputPst);
                                    _outputPst.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(outputPath));

                                    // The folder is copied under its source parent path, which
                                    // rollover and the subfolders rebuild as well.
                                    await CopyFolderRecursive(
                                        selectedFolderNode,
                                        sourceFolder,
                                        CreateFolderStructure(_outputPst, selectedFolderNode.FolderPath.Substring(0, selectedFolderNode.FolderPath.LastIndexOf('\\')), pstFile.Path),
                                        sourcePst,
                                        totalItems,
                                        pstFile.Path,
                                        processedFile,
                                        desPath);

                                    try
                                    {
                                        if (_outputPst != null)
                                        {
                                            // The output holds the copied folder under its source
                                            // path, so classes are applied from the source root.
                                            ApplyOutputFolderClassesRecursively(
                                                sourcePst.RootFolder,
                                                _outputPst.RootFolder,
                                                true);
                                            _outputPst.Dispose();
                                            _outputPst = null;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CLogger.GetObject().WriteLog(ex.Message, 836, nameof(StartFolderSplitAsync));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(ex.Message, 841, nameof(StartFolderSplitAsync));
                                }
                            }


                        }

                    }

                    // The row ends as Completed or, if a stop was requested at any point during
                    // this file, as Stopped by user. Folder mode never sets a row to Failed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        processedFile.Status = _cts.IsCancellationRequested ? "Stopped by user" : "Completed";
                    });
                }

                // On a stop, only the status text is set here. StartSplitAsync sets the completion
                // flags after this method returns.
                if (_cts.IsCancellationRequested)
                {
                    Status = "Stopped by user";
                    return;
                }
                Progress = 100;
                Status = "Completed";
                IsProcessing = false;
                IsCompleted = true;
                MessageBox.Show(
                    "PST Folder Split Completed Successfully.",
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // An exception outside the per-folder catches ends folder mode as Failed.
                Status = "Failed";
                IsProcessing = false;
                IsCompleted = true;
                CLogger.GetObject().WriteLog(ex.Message, 870, nameof(StartFolderSplitAsync));
                MessageBox.Show("Folder Split Error", CToolDetails.ToolTile, MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Creates or reuses the target folder for sourceFolder under targetParentFolder. When the
        /// node is selected, it copies the folder's messages that pass every active filter, then
        /// recurses into subfolders. It writes through _outputPst and may replace it partway
        /// through a folder when the size limit is hit, updating _partNumber, _currentPstSize and
        /// progress as it goes. Each step logs and continues on failure, so one bad message or
        /// subfolder does not stop the rest.
        /// </summary>
        private async Task CopyFolderRecursive(
            SourceNode node,
            FolderInfo sourceFolder,
            FolderInfo targetParentFolder,
            PersonalStorage sourcePst,
            int totalItems,
            string pstPath,
            ProcessedFileInfo processedFile,
            string desPath)
        {
            try
            {
                string CurrentDesPath = desPath + sourceFolder.DisplayName;
                // The license status is read again for every folder visited. In trial mode it caps
                // the number of messages copied in each folder.
                LicenseController LicenseController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion ToolVersion = LicenseController.GetLicenceStatus(150000);


                if(targetParentFolder == null)
                {
                    CLogger.GetObject().WriteLog("Target parent folder is null for source folder: " + sourceFolder.DisplayName, 894, nameof(CopyFolderRecursive));
                    return;
                }

                if (sourceFolder == null)
                {
                    CLogger.GetObject().WriteLog("Source folder is null.", 901, nameof(CopyFolderRecursive));
                    return;
                }
                if (node == null) return;
                // A folder that is not selected itself is still walked when a descendant is
                // selected, so that the selected descendant keeps its place in the hierarchy; its
                // own messages are not copied.
                bool hasSelectedChild =
    node.Children != null &&
    node.Children.Any(x => x.IsSelected || HasSelectedChild(x));

                if (!node.IsSelected && !hasSelectedChild)
                    return;

                if (sourceFolder == null)
                    return;

                // Deleted Items and Junk folders are dropped here, before any target folder
                // exists, when the matching skip flag is set.
                if (ShouldSkipFolder(node, sourceFolder))
                    return;

                FolderInfo targetFolder = null;
                try
                {
                    if (targetParentFolder == null)
                    {
                        targetParentFolder = _outputPst?.RootFolder;
                        if (targetParentFolder == null)
                        {
                            CLogger.GetObject().WriteLog(
                                "Target parent folder is null for: " + sourceFolder.DisplayName, 930, nameof(CopyFolderRecursive));
                            return;
                        }
                    }
                    // An existing target subfolder with the same name, compared without case, is
                    // reused. A second visit to the same path therefore adds to the existing
                    // folder instead of creating a duplicate.
                    foreach (FolderInfo sub in targetParentFolder.GetSubFolders())
                    {
                        if (sub.DisplayName.Equals(sourceFolder.DisplayName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetFolder = sub;
                            break;
                        }
                    }

                    if (targetFolder == null)
                    {
                        targetFolder = targetParentFolder.AddSubFolder(sourceFolder.DisplayName);
                    }
                    if (targetFolder == null)
                    {
                        CLogger.GetObject().WriteLog(
                            "Target folder not created: " + sourceFolder.DisplayName, 954, nameof(CopyFolderRecursive));
                        return;
                    }
                    ApplyFolderContainerClass(sourceFolder, targetFolder);
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "Folder create/get failed: " +
                        sourceFolder.DisplayName +
                        " - " + ex.Message, 963, nameof(CopyFolderRecursive));
                    return;
                }

                try
                {
                    if (targetFolder != null)
                    {
                        ApplyFolderContainerClass(sourceFolder, targetFolder);
                    }
                    var messages = sourceFolder.GetContents();

                    // Messages are copied only when the node itself is selected. A folder entered
                    // only for a descendant is created but left empty.
                    if (messages != null && node.IsSelected)
                    {
                        int copiedInThisFolder = 0;
                        foreach (MessageInfo msgInfo in messages)
                        {
                            try
                            {
                                // copiedInThisFolder counts only messages actually written in this
                                // one folder. Filtered-out messages do not use up the 20, and each
                                // subfolder call starts its own count.
                                if (ToolVersion == ToolVersion.Trial)
                                {
                                    if (copiedInThisFolder >= 20)
                                    {
                                        break;
                                    }
                                }
                                // A stop inside the message loop returns from this call at once.
                                // The open output stays in _outputPst, and the caller's
                                // cancellation or cleanup code disposes it.
                                if (_cts.IsCancellationRequested)
                                {
                                    Status = "Stopped by user";
                                    processedFile.Status = "Stopped by user";
                                    return;
                                }
                                // Each message is extracted, checked and disposed after use. The
                                // filters run in order, and the first one that rejects the message
                                // skips it, so a message must pass every active filter.
                                using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                                {
                                    if (msg == null) continue;
                                    if (_isByDate && !IsMessageInDateFilter(msg))
                                        continue;
                                    if (_isByYear && !IsMessageInYearRangeFilter(msg, _fromYear, _toYear))
                                        continue;
                                    if (_isBySubject && !IsMessageInSubjectFilter(msg))
                                        continue;
                                    if (_isByMailId && !IsMessageInMailIdFilter(msg))
                                        continue;
                                    if (_isBySender && !IsMessageInSenderFilter(msg, sourceFolder))
                                        continue;
                                    if (_isByCategory && !IsMessageInCategoryFilter(msg, sourceFolder))
                                        continue;

                                    long msgSize = 0;
                                    // Sizes are measured only when some size limit is active.
                                    // Folder mode with its own size option uses the folder limit;
                                    // every other case uses the general limit.
                                    bool needSizeCalculation =
    _isBySize || (_isByFolder && _isFolderSplitBySize);

                                    long activeSplitSize =
                                        _isByFolder && _isFolderSplitBySize
                                        ? _folderSplitSizeInBytes
                                        : _splitSizeInBytes;
                                    if (needSizeCalculation)
                                    {
                                        msgSize = GetMessageSize(msg);

                                        // For example, with a limit of 1,000,000 bytes, a part at
                                        // 900,000 and a 150,000-byte message, the sum of 1,050,000
                                        // exceeds the limit, so a new part is opened before
                                        // writing. The _currentPstSize > 0 test means an empty
                                        // part always takes its first message, even one larger
                                        // than the limit.
                                        if (activeSplitSize > 0 &&
    _currentPstSize > 0 &&
    (_currentPstSize + msgSize) > activeSplitSize)
                                        {
                                            try
                                            {
                                                // The full part is disposed before the next one is
                                                // created. A collection with pending finalizers then
                                                // runs before the new file is opened.
                                                _outputPst?.Dispose();
                                                _outputPst = null;
                                            }
                                            catch (Exception ex)
                                            {
                                                CLogger.GetObject().WriteLog(ex.Message, 1052, nameof(CopyFolderRecursive));
                                            }

                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();

                                            // Rollover names follow the current series.
                                            // Separate-folder mode uses per-folder names, an
                                            // active category uses per-category names, and every
                                            // other case uses the plain split name, each with the
                                            // incremented part number.
                                            _partNumber++;
                                            string nextPst;

                                            if (_isByFolder && _isSeparatePstForEachFolder)
                                            {
                                                nextPst = GetFolderOutputPstPath(
                                                    pstPath,
                                                    _activeFolderOutput,
                                                    _partNumber);
                                            }
                                            else
                                            {
                                                if (_isByCategory && !string.IsNullOrWhiteSpace(_activeCategoryOutput))
                                                {
                                                    nextPst = GetCategoryOutputPstPath(
                                                        pstPath,
                                                        _activeCategoryOutput,
                                                        _partNumber);
                                                }
                                                else
                                                {
                                                    nextPst = GetOutputPstPath(
                                                        pstPath,
                                                        _partNumber);
                                                }
                                            }

                                            _outputPst = PersonalStorage.Create(
                                                nextPst,
                                                FileFormatVersion.Unicode);

                                            ApplyPstPassword(_outputPst);

                                            string pstDisplayName = Path.GetFileNameWithoutExtension(nextPst);
                                            _outputPst.Store.ChangeDisplayName(pstDisplayName);

                                            // The new part starts empty and gets the same password
                                            // and display-name treatment as Part1.
                                            _currentPstSize = 0;

                                            targetParentFolder = _outputPst.RootFolder;

                                            // This node's folder path is rebuilt from the new
                                            // root, creating missing levels, so the remaining
                                            // messages land at the same place in the hierarchy.
                                            // The returned folder replaces targetFolder for the
                                            // rest of this loop. If it cannot be built, the
                                            // current message is skipped.
                                            targetFolder = CreateFolderStructure(
                                                _outputPst,
                                                node.FolderPath,
                                                pstPath);

                                            if (targetFolder == null)
                                            {
                                                CLogger.GetObject().WriteLog(
                                                    "Target folder not created after size split: " + node.FolderPath,
                                                    1104,
                                                    nameof(CopyFolderRecursive));
                                                continue;
                                            }

                                            ApplyFolderContainerClass(sourceFolder, targetFolder);
                                        }
                                    }

                                    if (targetFolder == null)
                                    {
                                        continue;
                                    }

                                    // The trial count, part size and run count are advanced only
                                    // after the write, so a failed AddMessage counts nowhere.
                                    targetFolder.AddMessage(msg);
                                    copiedInThisFolder++;

                                    if (needSizeCalculation)
                                    {
                                        _currentPstSize += msgSize;
                                    }

                                    _processedItems++;

                                    // For example, totalItems 200 and the 50th written message
                                    // give 25. The value is capped at 100 before it is shown, and
                                    // with totalItems 0 it stays at 0.
                                    double percent =
                                        totalItems > 0
                                        ? (_processedItems * 100.0 / totalItems)
                                        : 0;

                                    // Progress and the per-file count are updated synchronously on
                                    // the UI thread for every written message.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        Progress = Math.Min(100, percent);
                                        processedFile.ItemCount++;
                                        processedFile.Status = "Processing";
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Message copy failed in folder: " + sourceFolder.DisplayName +
                                    " - " + ex.Message, 1142, nameof(CopyFolderRecursive));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "GetContents failed for folder: "
                        + sourceFolder.DisplayName
                        + " - " + ex.Message, 1150, nameof(CopyFolderRecursive));
                }
                try
                {
                    // Subfolders are visited even when this node's own messages were not copied,
                    // because a selected descendant may sit below.
                    var subFolders = sourceFolder.GetSubFolders();
                    if (subFolders == null)
                        return;

                    foreach (FolderInfo subFolder in subFolders)
                    {
                        try
                        {
                            // The tree node for each subfolder is found by trimmed,
                            // case-insensitive name. When none exists, a node is created here that
                            // takes this node's selection state and extends its path. A selected
                            // parent thus carries all its subfolders, including ones not present
                            // in the tree.
                            SourceNode childNode =
                                node.Children?.FirstOrDefault(x =>
                                    x.Name.Trim().Equals(
                                        subFolder.DisplayName.Trim(),
                                        StringComparison.OrdinalIgnoreCase));

                            if (childNode == null)
                            {
                                childNode = new SourceNode
                                {
                                    Name = subFolder.DisplayName,
                                    FolderPath = node.FolderPath + @"\" + subFolder.DisplayName,
                                    IsSelected = node.IsSelected
                                };
                            }
                            // A subfolder is entered when this node is selected, or when the child
                            // or any of its descendants is selected.
                            bool parentSelected = node.IsSelected;

                            bool childSelected =
                                childNode.IsSelected || HasSelectedChild(childNode);

                            if (!parentSelected && !childSelected)
                                continue;

                            // The parent is resolved again by path in the current _outputPst for
                            // every subfolder. A rollover during this call or during an earlier
                            // sibling may have replaced the store that targetFolder belongs to.
                            var liveTargetParent = CreateFolderStructure(_outputPst, node.FolderPath, pstPath);
                            if (liveTargetParent == null)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Live target parent folder not found: " + node.FolderPath, 1196, nameof(CopyFolderRecursive));
                                continue;
                            }

                            ApplyFolderContainerClass(sourceFolder, liveTargetParent);

                            await CopyFolderRecursive(
                                childNode,
                                subFolder,
                                liveTargetParent,
                                sourcePst,
                                totalItems,
                                pstPath,
                                processedFile,
                                desPath);

                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "Subfolder copy failed: " +
                                subFolder.DisplayName +
                                " - " + ex.Message, 1215, nameof(CopyFolderRecursive));
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "GetSubFolders failed for folder: " + sourceFolder.DisplayName + " - " + ex.Message, 1222, nameof(CopyFolderRecursive));
                }
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1231, nameof(CopyFolderRecursive));
            }
        }

        /// <summary>
        /// Resolves a tree path in the source store by removing the source file path plus a
        /// backslash and walking the remaining segments from the root, matching names without case.
        /// For example, pstPath C:\Data\box.pst and folderPath C:\Data\box.pst\Inbox\Projects give
        /// the segments Inbox and Projects. Returns null for a blank path, a missing segment or any
        /// exception, and never creates folders.
        /// </summary>
        private FolderInfo GetFolderByPath(
            PersonalStorage pst,
            string pstPath,
            string folderPath)
        {
            try
            {
                if (pst == null) return null;
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    return null;
                }

                string relPath = folderPath.Replace(pstPath + @"\", "");

                string[] parts =
                    relPath.Split(
                        new[] { '\\' },
                        StringSplitOptions.RemoveEmptyEntries);

                FolderInfo folder = pst.RootFolder;

                foreach (string part in parts)
                {
                    bool found = false;

                    foreach (FolderInfo sub in folder.GetSubFolders())
                    {
                        if (sub.DisplayName.Equals(
                            part,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            folder = sub;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        return null;
                }

                return folder;
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1279, nameof(GetFolderByPath));
                return null;
            }
        }

        /// <summary>
        /// Sums CountItems over every root, which covers all source files in the tree. A failure at
        /// the root level gives 0, which keeps the percentage at 0.
        /// </summary>
        private int GetTotalSelectedItems()
        {
            try
            {
                int total = 0;
                foreach (var node in _nodes)
                {
                    total += CountItems(node);
                }
                return total;
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1301, nameof(GetTotalSelectedItems));
                return 0;
            }
        }

        /// <summary>
        /// Adds ItemCount for each selected node at any depth, so a selected parent and a selected
        /// child both count. For example, a selected parent with 10 items and a selected child with
        /// 5 give 15. An exception in a subtree makes that subtree count 0.
        /// </summary>
        private int CountItems(SourceNode node)
        {
            try
            {
                int count = 0;

                if (node.IsSelected)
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
                CLogger.GetObject().WriteLog(ex.Message, 1327, nameof(CountItems));
                return 0;
            }
        }

        /// <summary>
        /// Measures a message by saving it as a Unicode MSG into a memory stream and taking the
        /// stream length. On failure it returns 0, so that message adds nothing to the running part
        /// size.
        /// </summary>
        private long GetMessageSize(MapiMessage msg)
        {
            if (msg == null) return 0;
            try
            {
                using (var ms = new MemoryStream())
                {
                    msg.Save(ms, Aspose.Email.SaveOptions.DefaultMsgUnicode);
                    return ms.Length;
                }
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog("GetMessageSize failed: " + ex.Message, 1347, nameof(GetMessageSize));
                return 0;
            }
        }

        /// <summary>
        /// Builds &lt;source name&gt;SplitFile_&lt;yyyyMMdd_HHmmss&gt;_Part&lt;n&gt;.pst in the
        /// destination, with no separator before SplitFile, and creates the destination folder if
        /// it is missing. The timestamp is taken at each call, so a rollover part can carry a later
        /// time than Part1. Returns an empty string on failure.
        /// </summary>
        private string GetOutputPstPath(string pstPath, int partNumber)
        {
            try
            {
                string folderPath = _destinationPath;

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string originalName =
                    Path.GetFileNameWithoutExtension(pstPath);
                return Path.Combine(
                    folderPath,
                    $"{originalName}" +
                    $"SplitFile_{DateTime.Now:yyyyMMdd_HHmmss}" +
                    $"_Part{partNumber}.pst"
                );
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1373, nameof(GetOutputPstPath));
                return "";
            }
        }

        /// <summary>
        /// Uses the same scheme with the category inserted and milliseconds added to the timestamp:
        /// &lt;source&gt;_&lt;category&gt;_SplitFile_&lt;yyyyMMdd_HHmmss_fff&gt;_Part&lt;n&gt;.pst.
        /// The category is passed through MakeSafeFileName first.
        /// </summary>
        private string GetCategoryOutputPstPath(string pstPath, string categoryName, int partNumber)
        {
            try
            {
                string folderPath = _destinationPath;
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                string originalName = Path.GetFileNameWithoutExtension(pstPath);
                string safeCategory = MakeSafeFileName(categoryName);
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

                return Path.Combine(
                    folderPath,
                    $"{originalName}_{safeCategory}_SplitFile_{timestamp}_Part{partNumber}.pst"
                );
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1399, nameof(GetCategoryOutputPstPath));
                return "";
            }
        }

        /// <summary>
        /// Builds &lt;source&gt;_&lt;folder&gt;_&lt;yyyyMMdd_HHmmss&gt;_Part&lt;n&gt;.pst from a
        /// safe folder name. It is used for the first part and for every rollover part in
        /// separate-folder mode.
        /// </summary>
        private string GetFolderOutputPstPath(string pstPath, string folderName, int partNumber)
        {
            try
            {
                string folderPath = _destinationPath;

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string originalName = Path.GetFileNameWithoutExtension(pstPath);
                string safeFolder = MakeSafeFileName(folderName);

                return Path.Combine(
                    folderPath,
                    $"{originalName}" +
                    $"_{safeFolder}" +
                    $"_{DateTime.Now:yyyyMMdd_HHmmss}" +
                    $"_Part{partNumber}.pst"
                );
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1424, nameof(GetFolderOutputPstPath));
                return "";
            }
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with an underscore; for example,
        /// Q1:Q2 becomes Q1_Q2. A blank name, or an error, gives Folder.
        /// </summary>
        private string MakeSafeFileName(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                    return "Folder";

                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(c, '_');
                }

                return name;
            }
            catch
            {
                return "Folder";
            }
        }

        /// <summary>
        /// Reads the same three-level tree as StartSplitAsync, but only per-file nodes that are
        /// themselves selected count. Below them it collects the topmost selected folder on each
        /// branch. The list is empty when the file node is not selected or nothing below it is.
        /// </summary>
        private List<SourceNode> GetSelectedFolderNodes(string pstFileName)
        {
            List<SourceNode> selectedFolders = new List<SourceNode>();

            try
            {
                foreach (SourceNode rootNode in _nodes)
                {
                    foreach (SourceNode pstNode in rootNode.Children)
                    {
                        if (pstNode == null || !pstNode.IsSelected)
                            continue;

                        if (!pstNode.Name.Equals(pstFileName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        foreach (SourceNode folderNode in pstNode.Children)
                        {
                            CollectSelectedFolders(folderNode, selectedFolders);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1475, nameof(GetSelectedFolderNodes));
            }

            return selectedFolders;
        }

        /// <summary>
        /// Stops at the first selected node on a branch. For example, a selected Inbox with a
        /// selected Inbox\Projects yields only Inbox, while an unselected Inbox with a selected
        /// Projects yields Projects.
        /// </summary>
        private void CollectSelectedFolders(SourceNode node, List<SourceNode> selectedFolders)
        {
            try
            {
                if (node == null) return;

                if (node.IsSelected)
                {
                    selectedFolders.Add(node);
                    return;
                }

                foreach (SourceNode child in node.Children)
                {
                    CollectSelectedFolders(child, selectedFolders);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1503, nameof(CollectSelectedFolders));
            }
        }

        /// <summary>
        /// Prefers the delivery time, then the submit time, and returns MinValue when neither is
        /// set.
        /// </summary>
        private DateTime GetMessageDate(MapiMessage msg)
        {
            if (msg == null) return DateTime.MinValue;

            if (msg.DeliveryTime != DateTime.MinValue)
                return msg.DeliveryTime;

            if (msg.ClientSubmitTime != DateTime.MinValue)
                return msg.ClientSubmitTime;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Compares calendar dates only, so a single date matches any time on that day and the
        /// range includes both ends. With neither a single date nor a full range, every message
        /// passes. A message without a date gets MinValue and fails any date that is set. Errors
        /// keep the message.
        /// </summary>
        private bool IsMessageInDateFilter(MapiMessage msg)
        {
            try
            {
                DateTime msgDate = GetMessageDate(msg).Date;

                if (_singleDate.HasValue)
                    return msgDate == _singleDate.Value.Date;

                if (_startDate.HasValue && _endDate.HasValue)
                {
                    return msgDate >= _startDate.Value.Date &&
                           msgDate <= _endDate.Value.Date;
                }

                return true;
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1542, nameof(IsMessageInDateFilter));
                return true;
            }
        }

        /// <summary>
        /// Returns 0 when the message has no usable date, or on error.
        /// </summary>
        private int GetMessageYear(MapiMessage msg)
        {
            try
            {
                if (msg == null)
                    return 0;

                if (msg.DeliveryTime != DateTime.MinValue)
                    return msg.DeliveryTime.Year;
                if (msg.ClientSubmitTime != DateTime.MinValue)
                    return msg.ClientSubmitTime.Year;

                return 0;
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1569, nameof(GetMessageYear));
                return 0;
            }
        }

        /// <summary>
        /// Messages without a date are always excluded when filtering by year. For example, 2019 to
        /// 2021 keeps a message delivered in 2020 and rejects one from 2018.
        /// </summary>
        private bool IsMessageInYearRangeFilter(MapiMessage msg, int fromYear, int toYear)
        {
            try
            {
                int msgYear = GetMessageYear(msg);

                if (msgYear == 0)
                    return false;

                return msgYear >= fromYear && msgYear <= toYear;
            }
            catch (Exception ex)
            {
                CLogger objLogger = CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1592, nameof(IsMessageInYearRangeFilter));
                return false;
            }
        }

        /// <summary>
        /// Passes when any keyword occurs, without regard to case, in the subject after reply and
        /// forward prefixes are removed. For example, the subject RE: Fwd: Invoice 42 becomes
        /// invoice 42, which the keyword invoice matches. A blank keyword text passes every
        /// message.
        /// </summary>
        private bool IsMessageInSubjectFilter(MapiMessage msg)
        {
            try
            {
                if (msg == null) return false;
                if (string.IsNullOrWhiteSpace(_subjectText)) return true;

                string subject = (msg.Subject ?? "").Trim().ToLowerInvariant();

                // Removes repeated prefixes in any order, one per pass with a trim after each, so
                // re: fw: re: x ends as x.
                while (subject.StartsWith("re:") ||
                       subject.StartsWith("fw:") ||
                       subject.StartsWith("fwd:"))
                {
                    if (subject.StartsWith("re:"))
                        subject = subject.Substring(3).Trim();
                    else if (subject.StartsWith("fw:"))
                        subject = subject.Substring(3).Trim();
                    else if (subject.StartsWith("fwd:"))
                        subject = subject.Substring(4).Trim();
                }

                // Line breaks become commas, so a keyword per line works like a comma-separated
                // list; carriage returns are dropped first.
                string inputText = _subjectText.Replace("\r", "").Replace("\n", ",");

                string[] keywords = inputText
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                return keywords.Any(k => subject.Contains(k));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1638, nameof(IsMessageInSubjectFilter));
                return false;
            }
        }
        /// <summary>
        /// Classifies the message by its message class prefix and, when no prefix matches, by the
        /// folder's container class, then returns whether it belongs to the active category. For
        /// example, IPM.Note.SMIME counts as mail, and a message with an unrecognized class in an
        /// IPF.Appointment folder counts as calendar. An unknown active category lets everything
        /// through; errors reject the message.
        /// </summary>
        private bool IsMessageInCategoryFilter(MapiMessage msg, FolderInfo folder)
        {
            try
            {
                if (folder == null || msg == null) return false;

                if (!_isByCategory) return true;

                string folderContainerClass = folder.ContainerClass ?? "";
                string messageClass = msg.MessageClass ?? "";

                bool isMail = messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) ||
                              messageClass.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase) ||
                              messageClass.StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase);

                bool isCalendar = messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ||
                                  messageClass.StartsWith("IPM.Schedule", StringComparison.OrdinalIgnoreCase);

                bool isContact = messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ||
                                 messageClass.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase);

                bool isNote = messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase);

                bool isTask = messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase);

                bool isJournal = messageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase) ||
                                 messageClass.StartsWith("IPM.Journal", StringComparison.OrdinalIgnoreCase);

                if (!isMail && !isCalendar && !isContact && !isNote && !isTask && !isJournal)
                {
                    isMail = folderContainerClass.StartsWith("IPF.Note", StringComparison.OrdinalIgnoreCase);
                    isCalendar = folderContainerClass.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase);
                    isContact = folderContainerClass.StartsWith("IPF.Contact", StringComparison.OrdinalIgnoreCase);
                    isNote = folderContainerClass.StartsWith("IPF.StickyNote", StringComparison.OrdinalIgnoreCase);
                    isTask = folderContainerClass.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase);
                    isJournal = folderContainerClass.StartsWith("IPF.Journal", StringComparison.OrdinalIgnoreCase);
                }

                switch (_activeCategoryOutput?.Trim().ToLowerInvariant())
                {
                    case "mail":
                        return isMail;

                    case "calendar":
                        return isCalendar;

                    case "contact":
                        return isContact;

                    case "note":
                        return isNote;

                    case "task":
                        return isTask;

                    case "journal":
                        return isJournal;

                    default:
                        return true;
                }

            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString(), 1703, nameof(IsMessageInCategoryFilter));
                return false;
            }
        }

        /// <summary>
        /// Passes when any keyword occurs in the sender address or the sender name, both
        /// lower-cased. Keywords are split on commas, semicolons and line breaks. For example, the
        /// keyword billing matches an address starting billing@ or the name Billing Team.
        /// </summary>
        private bool IsMessageInSenderFilter(MapiMessage msg, FolderInfo folder)
        {
            try
            {
                if (msg == null)
                    return false;

                if (string.IsNullOrWhiteSpace(_senderText))
                    return true;

                string[] keywords = _senderText
                    .Replace("\r", "")
                    .Replace("\n", ",")
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                string senderEmail = GetSenderEmail(msg).Trim().ToLowerInvariant();
                string senderName = (msg.SenderName ?? "").Trim().ToLowerInvariant();

                return keywords.Any(f =>
                    senderEmail.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                    senderEmail.Contains(f) ||
                    senderName.Contains(f)
                );
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1736, nameof(IsMessageInSenderFilter));
                return false;
            }
        }

        private string GetSenderEmail(MapiMessage msg)
        {
            // This value is returned when neither property contains an @. It is the raw sender
            // address, or an empty string when that is null, so callers can trim the result.
            string email = msg.SenderEmailAddress ?? "";
            try
            {
                // The first of the sender's address and SMTP address that holds "@" is used as
                // the sender address.
                foreach (string propertyValue in new[] { msg.SenderEmailAddress, msg.SenderSmtpAddress })
                {
                    if (!string.IsNullOrWhiteSpace(propertyValue) &&
                        propertyValue.Contains("@"))
                    {
                        return propertyValue;
                    }
                }
            }
            catch
            {
            }
            return email;
        }

        private bool IsMessageInMailIdFilter(MapiMessage msg)
        {
            try
            {
                if (msg == null)
                    return false;

                if (string.IsNullOrWhiteSpace(_mailIdText))
                    return true;

                string[] selectedItems = _mailIdText
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                foreach (string item in selectedItems)
                {
                    string[] parts = item.Split('|');

                    if (parts.Length != 2)
                        continue;

                    string selectedRecipientType = parts[0].Trim();
                    string selectedEmail = parts[1].Trim();

                    if (selectedRecipientType.Equals("From", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsSameEmail(msg.SenderSmtpAddress, selectedEmail) ||
                            IsSameEmail(msg.SenderEmailAddress, selectedEmail) ||
                            IsSameEmail(msg.SenderName, selectedEmail))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (msg.Recipients == null)
                            continue;

                        foreach (MapiRecipient recipient in msg.Recipients)
                        {
                            // Recipient types other than To, CC and BCC map to an empty string and
                            // never match an entry.
                            string currentRecipientType =
                                recipient.RecipientType == MapiRecipientType.MAPI_TO
                                    ? "To"
                                    : recipient.RecipientType == MapiRecipientType.MAPI_CC
                                        ? "CC"
                                        : recipient.RecipientType == MapiRecipientType.MAPI_BCC
                                            ? "BCC"
                                            : "";

                            if (!currentRecipientType.Equals(selectedRecipientType, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (IsSameEmail(recipient.EmailAddress, selectedEmail) ||
                                IsSameEmail(recipient.DisplayName, selectedEmail))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1824, nameof(IsMessageInMailIdFilter));
                return false;
            }
        }

        /// <summary>
        /// Creates the destination folder if it does not exist and opens it through the shell. Any
        /// error is shown to the user, not logged.
        /// </summary>
        private void OpenDestinationPath(object obj)
        {
            try
            {
                if (!Directory.Exists(DestinationPath))
                {
                    Directory.CreateDirectory(DestinationPath);
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = DestinationPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to open destination path.\n" + ex.Message,
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        public RelayCommand StopCommand { get; set; }
        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing,
            value); }

        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted,
            value); }

        /// <summary>
        /// Sets the target's container class. Name keywords take precedence over the source's own
        /// class, checked in the order calendar or appointment, contact, task or to-do, note,
        /// journal. Otherwise the source class is kept, or IPF.Note is used when it is blank. For
        /// example, a folder named Contact Notes becomes IPF.Contact because contact is checked
        /// before note. Errors are logged and leave the class unchanged.
        /// </summary>
        private void ApplyFolderContainerClass(FolderInfo sourceFolder, FolderInfo targetFolder)
        {
            try
            {
                if (sourceFolder == null || targetFolder == null) return;

                string folderName = sourceFolder.DisplayName?.Trim().ToLower() ?? "";
                string containerClass = sourceFolder.ContainerClass;

                if (folderName.Contains("calendar") || folderName.Contains("appointment"))
                    containerClass = "IPF.Appointment";
                else if (folderName.Contains("contact"))
                    containerClass = "IPF.Contact";
                else if (folderName.Contains("task") || folderName.Contains("to-do"))
                    containerClass = "IPF.Task";
                else if (folderName.Contains("note"))
                    containerClass = "IPF.StickyNote";
                else if (folderName.Contains("journal"))
                    containerClass = "IPF.Journal";
                else if (string.IsNullOrWhiteSpace(containerClass))
                    containerClass = "IPF.Note";

                targetFolder.ChangeContainerClass(containerClass);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1900, nameof(ApplyFolderContainerClass));
            }
        }

        /// <summary>
        /// Walks the source and output trees together, pairing subfolders by case-insensitive name,
        /// and applies ApplyFolderContainerClass to each pair below the root. Source folders with
        /// no counterpart in the output are skipped along with their subtrees, so only folders that
        /// were actually created are touched.
        /// </summary>
        private void ApplyOutputFolderClassesRecursively(
            FolderInfo sourceFolder,
            FolderInfo targetFolder,
            bool isRoot = true)
        {
            try
            {
                if (sourceFolder == null || targetFolder == null) return;
                if (!isRoot)
                {
                    ApplyFolderContainerClass(sourceFolder, targetFolder);
                }

                FolderInfoCollection sourceSubFolders = sourceFolder.GetSubFolders();
                FolderInfoCollection targetSubFolders = targetFolder.GetSubFolders();

                foreach (FolderInfo sourceSub in sourceSubFolders)
                {
                    FolderInfo targetSub = null;

                    foreach (FolderInfo target in targetSubFolders)
                    {
                        if (target.DisplayName.Equals(sourceSub.DisplayName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetSub = target;
                            break;
                        }
                    }

                    if (targetSub != null)
                    {
                        ApplyOutputFolderClassesRecursively(sourceSub, targetSub, false);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("ApplyOutputFolderClassesRecursively failed: " + ex.Message, 1949, nameof(ApplyOutputFolderClassesRecursively));
            }
        }

        /// <summary>
        /// Recognizes Deleted Items and the Junk names either as the folder's own name or as a
        /// segment of the lower-cased node path, so folders beneath them are caught too. For
        /// example, a path ending \deleted items\old matches. Returns false on error, which keeps
        /// the folder.
        /// </summary>
        private bool ShouldSkipFolder(SourceNode node, FolderInfo folder)
        {
            try
            {
                string name = folder.DisplayName?.Trim().ToLowerInvariant() ?? "";
                string path = node.FolderPath?.Trim().ToLowerInvariant() ?? "";

                bool isDeleted =
                    name == "deleted items" ||
                    path.Contains(@"\deleted items\") ||
                    path.EndsWith(@"\deleted items");

                bool isJunk =
                    name == "junk" ||
                    name == "junk email" ||
                    name == "junk e-mail" ||
                    path.Contains(@"\junk\") ||
                    path.EndsWith(@"\junk") ||
                    path.Contains(@"\junk email\") ||
                    path.EndsWith(@"\junk email") ||
                    path.Contains(@"\junk e-mail\") ||
                    path.EndsWith(@"\junk e-mail");

                if (_skipDeletedItems && isDeleted)
                    return true;

                if (_skipJunkFolder && isJunk)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1993, nameof(ShouldSkipFolder));
                return false;
            }
        }

        /// <summary>
        /// Called right after each output store is created, including rollover parts, so every part
        /// gets the same password. A blank password leaves the store without one.
        /// </summary>
        private void ApplyPstPassword(PersonalStorage pst)
        {
            if (!SetPasswordToPst || string.IsNullOrWhiteSpace(PstPassword))
                return;

            pst.Store.ChangePassword(PstPassword);
        }

        /// <summary>
        /// Recursively checks for any selected descendant. A null node or a null child list gives
        /// false.
        /// </summary>
        private bool HasSelectedChild(SourceNode node)
        {
            if (node == null || node.Children == null)
                return false;

            return node.Children.Any(x => x.IsSelected || HasSelectedChild(x));
        }

        private bool IsSameEmail(string value, string selectedEmail)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                string.IsNullOrWhiteSpace(selectedEmail))
                return false;

            MatchCollection matches = Regex.Matches(value, @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}");

            foreach (Match match in matches)
            {
                if (match.Value.Trim().Equals(selectedEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return value.Trim().Equals(selectedEmail.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the ticked categories in a fixed order. Their names, lower-cased, are the cases
        /// the category switches test.
        /// </summary>
        private List<string> GetSelectedCategories()
        {
            var categories = new List<string>();

            if (_includeMail) categories.Add("Mail");
            if (_includeCalendar) categories.Add("Calendar");
            if (_includeContact) categories.Add("Contact");
            if (_includeNote) categories.Add("Note");
            if (_includeTask) categories.Add("Task");
            if (_includeJournal) categories.Add("Journal");

            return categories;
        }

        /// <summary>
        /// Works like GetFolderByPath but creates missing levels. It also removes a bare source
        /// path and trims backslashes, so a path equal to the source file itself resolves to the
        /// root. For example, C:\Data\box.pst\Inbox with pstPath C:\Data\box.pst gives Inbox under
        /// the root, created if needed. A blank path returns the root, and an exception is logged
        /// and also returns the root.
        /// </summary>
        private FolderInfo CreateFolderStructure(PersonalStorage pst, string folderPath, string pstPath)
        {
            try
            {
                if (pst == null) return null;
                if (string.IsNullOrWhiteSpace(folderPath))
                    return pst.RootFolder;

                string relativePath = folderPath;

                if (!string.IsNullOrWhiteSpace(pstPath))
                {
                    relativePath = relativePath.Replace(pstPath + @"\", "");
                    relativePath = relativePath.Replace(pstPath, "");
                }

                relativePath = relativePath.Trim('\\');

                string[] parts = relativePath.Split(
                    new[] { '\\' },
                    StringSplitOptions.RemoveEmptyEntries);

                FolderInfo current = pst.RootFolder;

                foreach (string part in parts)
                {
                    FolderInfo child = null;

                    foreach (FolderInfo sub in current.GetSubFolders())
                    {
                        if (sub.DisplayName.Equals(part, StringComparison.OrdinalIgnoreCase))
                        {
                            child = sub;
                            break;
                        }
                    }

                    if (child == null)
                        child = current.AddSubFolder(part);

                    current = child;
                }

                return current;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2098, nameof(CreateFolderStructure));
                return pst.RootFolder;
            }
        }

        /// <summary>
        /// Judges from the container class and the name whether a folder can hold the active
        /// category. Outside category mode, with no active category, or for an unknown category, it
        /// returns true. Mail requires an IPF.Note class, while notes also accept a folder named
        /// exactly notes.
        /// </summary>
        private bool CanFolderContainActiveCategory(FolderInfo folder)
        {
            if (!_isByCategory || string.IsNullOrWhiteSpace(_activeCategoryOutput))
                return true;

            string cls = folder.ContainerClass ?? "";
            string name = folder.DisplayName?.ToLowerInvariant() ?? "";

            switch (_activeCategoryOutput.ToLowerInvariant())
            {
                case "mail":
                    return cls.StartsWith("IPF.Note", StringComparison.OrdinalIgnoreCase);

                case "calendar":
                    return cls.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase) ||
                           name.Contains("calendar");

                case "contact":
                    return cls.StartsWith("IPF.Contact", StringComparison.OrdinalIgnoreCase) ||
                           name.Contains("contact");

                case "task":
                    return cls.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase) ||
                           name.Contains("task") ||
                           name.Contains("to-do");

                case "note":
                    return cls.StartsWith("IPF.StickyNote", StringComparison.OrdinalIgnoreCase) ||
                           name == "notes";

                case "journal":
                    return cls.StartsWith("IPF.Journal", StringComparison.OrdinalIgnoreCase) ||
                           name.Contains("journal");
            }

            return true;
        }
    }
}
