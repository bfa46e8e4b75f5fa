/*
 * Runs one split job over the selected mailbox files on a background task started by the
 * constructor, copying the items of selected folders into new output files in the destination
 * folder. StartSplitAsync covers the size, date, year, subject, sender, address and item-type
 * modes, and makes one pass per checked item type; StartFolderSplitAsync covers the folder modes.
 * Both hand each selected folder to CopyFolderRecursive, which filters, copies and recurses. The
 * current output file, its byte count, part number, active item type and copied count are fields
 * shared by these methods, and CopyFolderRecursive swaps the output file when a size limit is
 * crossed.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using LicenseApi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PstSplit.Core;
using PstSplit.Models;
using PstSplit.ToolDetails;
using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;

namespace PstSplit.ViewModels
{
    /// <summary>
    /// The split options are read-only fields fixed at construction; only the output-file state
    /// further down changes while a run is in progress.
    /// </summary>
    public class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Drives the outer loop of both split methods; each file is tied to the tree by comparing
        /// its FileName with the Name of a second-level node, ignoring case.
        /// </summary>
        private readonly List<PstFile> _selectedFiles;
        /// <summary>
        /// The selection tree: top-level nodes, then one node per mailbox file, then folder nodes
        /// whose FolderPath and IsSelected decide what gets copied; CountItems also sums ItemCount
        /// over it to get the progress total.
        /// </summary>
        private readonly ObservableCollection<SourceNode> _nodes;
        private readonly bool _isBySize;
        /// <summary>
        /// Byte limit for plain size mode; a value of 0 or less turns rotation off even when size
        /// mode is on, because CopyFolderRecursive only rotates while the active limit is positive.
        /// </summary>
        private readonly long _splitSizeInBytes;
        private readonly bool _isByDate;
        /// <summary>
        /// Inclusive bounds compared by calendar day only; they are used only when both have a
        /// value and no single date is set.
        /// </summary>
        private readonly DateTime? _startDate;
        private readonly DateTime? _endDate;
        /// <summary>
        /// When set, the date filter keeps only messages whose day equals this one, and the start
        /// and end range is ignored.
        /// </summary>
        private readonly DateTime? _singleDate;

        private readonly bool _isByYear;
        /// <summary>
        /// Inclusive year bounds that CopyFolderRecursive passes to IsMessageInYearRangeFilter for
        /// every message when year mode is on.
        /// </summary>
        private readonly int _fromYear;
        private readonly int _toYear;
        private int fromYear;
        private int toYear;
        public bool _isBySubject;
        /// <summary>
        /// Search terms separated by commas, semicolons or line breaks; blank text lets every
        /// message through the subject filter.
        /// </summary>
        public string? _subjectText;
        private readonly bool _isBySender;
        /// <summary>
        /// Sender terms in the same comma, semicolon or line-break form; each is matched as a
        /// substring of the sender address or of the display name.
        /// </summary>
        private readonly string _senderText;

        private readonly bool _isByMailId;
        /// <summary>
        /// Rules of the form type|address, separated by commas or semicolons, where type is From,
        /// To, CC or BCC; unlike the subject and sender text, line breaks are not treated as
        /// separators here.
        /// </summary>
        private readonly string _mailIdText;
        private readonly bool _isByCategory;
        /// <summary>
        /// The six include flags become the list of item-type outputs through
        /// GetSelectedCategories, always in the order Mail, Calendar, Contact, Note, Task, Journal.
        /// </summary>
        private readonly bool _includeMail;
        private readonly bool _includeCalendar;
        private readonly bool _includeContact;
        private readonly bool _includeNote;
        private readonly bool _includeTask;
        private readonly bool _includeJournal;
        /// <summary>
        /// When set, ShouldSkipFolder makes CopyFolderRecursive return before copying a matching
        /// folder, so all of its subfolders are left out too.
        /// </summary>
        private readonly bool _skipDeletedItems;
        private readonly bool _skipJunkFolder;

        private readonly bool _isByFolder;
        /// <summary>
        /// StartFolderSplitAsync tests the single-output flag first, so if both flags were set the
        /// single-output layout wins; if neither is set the file gets a row in the list but no
        /// output.
        /// </summary>
        private readonly bool _isSeparatePstForEachFolder;
        private readonly bool _isSinglePstForAllFolders;
        private readonly bool _isFolderSplitBySize;
        /// <summary>
        /// Byte limit used instead of _splitSizeInBytes when a folder mode also splits by size.
        /// </summary>
        private readonly long _folderSplitSizeInBytes;

        private string? _destinationPath;
        /// <summary>
        /// The output file being written now; CopyFolderRecursive may dispose and replace it
        /// partway through a copy, so code after an await must read this field again rather than
        /// rely on an earlier reference.
        /// </summary>
        private Aspose.Email.Storage.Pst.PersonalStorage _outputPst;
        /// <summary>
        /// Item type of the output being written, read by IsMessageInCategoryFilter to choose which
        /// items to keep and by size rotation to name the next part; null outside category mode.
        /// </summary>
        private string? _activeCategoryOutput = null;
        /// <summary>
        /// Name of the selected folder whose own output is being written in separate-output folder
        /// mode, read by size rotation to name the next part.
        /// </summary>
        private string? _activeFolderOutput = null;
        /// <summary>
        /// Bytes added to the current part as measured by GetMessageSize; reset to 0 whenever a new
        /// output file is started.
        /// </summary>
        private long _currentPstSize = 0;
        /// <summary>
        /// Part number put into the output name; it starts at 1 for each output and grows by one on
        /// each size rotation.
        /// </summary>
        private int _partNumber = 1;
        /// <summary>
        /// Count of messages copied across all files in the run, the numerator of Progress against
        /// the selected item total.
        /// </summary>
        private int _processedItems = 0;
        private string desPath;

        /// <summary>
        /// Stores the value and raises a change notification only when it differs from the current
        /// one, then returns whether it changed; assigning an equal value leaves listeners
        /// untouched.
        /// </summary>
        protected bool SetProperty<T>(ref T storage,
                              T value,
                              [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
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
        /// Unlike the properties that go through SetProperty, this setter raises a notification
        /// even when the same value is assigned.
        /// </summary>
        public string? DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }
        /// <summary>
        /// Read-only aliases over ProcessedCount, Status, Progress and the destination field,
        /// evaluated again on every read.
        /// </summary>
        public int CurrentItemCount => ProcessedCount;
        public string StatusMessage => Status;
        public double ProgressValue => Progress;
        public string DestinationFolder => _destinationPath;
        private string _currentFileName = "";
        public string CurrentFileName
        {
            get => _currentFileName;
            set => SetProperty(ref _currentFileName, value, nameof(CurrentFileName));
        }

        private int _processedCount;
        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value, nameof(ProcessedCount));
        }

        private ObservableCollection<string> _processedFiles = new ObservableCollection<string>();
        /// <summary>
        /// One row per source file, always added on the UI thread; the Status text of these rows is
        /// read at the end to choose between the success and failure messages.
        /// </summary>
        public ObservableCollection<ProcessedFileInfo> ProcessedFiles { get; set; } = new();
        private double _progress;
        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value, nameof(Progress));
        }
        private bool _setPasswordToPst;
        private string? _pstPassword;
        public bool setPasswordToPst;
        public string? pstPassword;
        public bool SetPasswordToPst
        {
            get => _setPasswordToPst;
            set => SetProperty(ref _setPasswordToPst, value, nameof(SetPasswordToPst));
        }
        public string? PstPassword
        {
            get => _pstPassword;
            set => SetProperty(ref _pstPassword, value, nameof(PstPassword));
        }
        private string _status = "Processing...";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value, nameof(Status));
        }
        /// <summary>
        /// Created once per view model and never replaced, so once Stop is confirmed every later
        /// check in this run sees cancellation.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Copies every option into fields, wires the two commands and then at once starts the
        /// split on a thread-pool task, so constructing the view model begins the run; the task is
        /// not awaited and no reference to it is kept.
        /// </summary>
        public SplittingViewModel(List<PstFile> selectedFiles,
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
                                    string? subjectText,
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
                                    string? mailIdText,

                                    bool isByFolder,
                                    bool isSeparatePstForEachFolder,
                                    bool isSinglePstForAllFolders,
                                    bool isFolderSplitBySize,
                                    long folderSplitSizeInBytes,
                                    bool setPasswordToPst,
                                    string? pstPassword)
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
            HomeCommand = new RelayCommand(o => MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage);
            // Asks for confirmation over the main window; only Yes cancels the shared token and
            // shows Stopping, and each loop notices the request at its next check.
            StopCommand = new RelayCommand((o) =>
            {
                var result = MessageBox.Show(
                    Application.Current.MainWindow,
                    "Are you sure you want to stop the current operation?",
                    CToolDetails.ToolTile,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );
                if (result == MessageBoxResult.Yes)
                {
                    _cts.Cancel();
                    Status = "Stopping...";
                }
            });
            Task.Run(async () =>
            {
                await StartSplitAsync();
            });
        }
        /// <summary>
        /// Checks the license, validates the destination and then walks each selected file. For
        /// every item-type output, or a single unnamed pass outside category mode, it creates a
        /// fresh output file and copies each selected top-level folder of that file through
        /// CopyFolderRecursive. Folder mode goes to StartFolderSplitAsync instead. Each loop level
        /// checks for cancellation and catches and logs its own failures, so one bad folder does
        /// not end the file.
        /// </summary>
        private async Task StartSplitAsync()
        {
            try
            {
                // A licensed copy whose module status is expired or still counting down days stops
                // here with a message and writes nothing; a trial copy only gets a notice and goes
                // on with a cap of 20 copied items per folder.
                LicenseController objlicense = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion objVersion = objlicense.GetLicenceStatus(150000);
                if (objVersion == ToolVersion.Licensed)
                {
                    ModuleStatus tresult = objlicense.GetModuleStatus(CToolDetails.ModuleId, CToolDetails.ModuleName);

                    if (tresult == ModuleStatus.LicenseExpired)
                    {
                        MessageBox.Show(
                            "Your Solrevo PST Split license is no longer valid. Please renew your license to continue using the Software.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                    if (tresult == ModuleStatus.DaysRemaining)
                    {
                        MessageBox.Show(
                           $"Renew now to restore full access and continue splitting PST file(s) without interruption.",
                           CToolDetails.ToolTile,
                           MessageBoxButton.OK,
                           MessageBoxImage.Information);
                        return;
                    }
                }
                if (objVersion == ToolVersion.DemoVerion)
                {
                    MessageBox.Show(
                            $"You are using trial mode of the Software. It will Split only 20 items per folder of PST file(s).",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                }
                // Resets the run state; _processedItems goes back to zero because it is the
                // numerator of every Progress value computed later.
                IsProcessing = true;
                IsCompleted = false;
                Status = "Processing...";
                Progress = 0;
                _processedItems = 0;

                // A blank destination and a missing directory both end the run as Failed before
                // any file is opened, so the path helpers that would create a missing folder are
                // never reached in these cases.
                if (string.IsNullOrWhiteSpace(_destinationPath))
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(
                            "Destination path is empty. Please select a valid destination path.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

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
                        MessageBox.Show(
                            "Destination path is not available. Please connect the drive or select a valid path.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    });
                    return;
                }
                // Computed once over the whole tree, so Progress is a share of all selected items
                // in every file, not of the current file.
                int totalItems = GetTotalSelectedItems();
                if (_isByFolder)
                {
                    if (_cts.IsCancellationRequested)
                    {
                        Status = "Stopped by user";
                        IsProcessing = false;
                        IsCompleted = true;
                        return;
                    }

                    // Folder mode runs its own per-file loop and final messages, so only the
                    // processing flags are set here afterwards.
                    await StartFolderSplitAsync(totalItems);
                    IsProcessing = false;
                    IsCompleted = true;
                    return;
                }
                foreach (var pstFile in _selectedFiles)
                {
                    if (_cts.IsCancellationRequested)
                    {
                        Status = "Stopped by user";
                        IsProcessing = false;
                        IsCompleted = true;
                        return;
                    }
                    // Null entries are skipped without a row, while a missing path still gets a
                    // row that is marked File Not Found.
                    if (pstFile == null)
                        continue;
                    var processedFile = new ProcessedFileInfo
                    {
                        FileName = pstFile.FileName,
                        ItemCount = 0,
                        Status = "Processing..."
                    };

                    // ProcessedFiles is bound to the view, and an ObservableCollection raises its
                    // change event on the thread that changes it, so the Add is run through the
                    // dispatcher instead of on this background task.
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

                        // Set before the file is opened, so the view shows the file name while the
                        // source loads.
                        CurrentFileName = pstFile.FileName;

                        // The source stays open across all item-type outputs for this file and is
                        // closed after the last one.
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
                            // Category mode yields one output per checked type; otherwise a single
                            // null entry makes the loop below run once with no type.
                            List<string?> categoryOutputs = _isByCategory ? GetSelectedCategories() : new List<string?> { null };

                            // With category mode on and no type checked, this file is marked
                            // Failed and skipped, which later turns the overall result into
                            // Failed.
                            if (_isByCategory && categoryOutputs.Count == 0)
                            {
                                processedFile.Status = "Failed";
                                MessageBox.Show(
                                    "Please select at least one category.",
                                    CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                continue;
                            }
                            bool hasFailedOutput = false;
                            foreach (var categoryName in categoryOutputs)
                            {
                                // Every cancellation exit disposes the current output before
                                // returning, so the part being written is closed; earlier parts
                                // were already closed during rotation.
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
                                // Each output starts at part 1 with an empty byte count, and
                                // _activeCategoryOutput has to be set before copying because the
                                // category filter and the rotation naming both read it.
                                _activeCategoryOutput = categoryName;
                                _partNumber = 1;
                                _currentPstSize = 0;
                                // Category outputs carry the type in their name, and a blank type
                                // falls back to the plain name; an empty path means the name
                                // helper failed, so this output is skipped.
                                string outputPath = _isByCategory && !string.IsNullOrWhiteSpace(categoryName)
                                                                    ? GetCategoryOutputPstPath(pstFile.Path, categoryName, _partNumber)
                                                                    : GetOutputPstPath(pstFile.Path, _partNumber);

                                if (string.IsNullOrWhiteSpace(outputPath))
                                {
                                    processedFile.Status = "Failed";
                                    hasFailedOutput = true;
                                    continue;
                                }
                                // Every output uses the Unicode format, and the password and
                                // display name are applied before any folder is added; rotation
                                // repeats the same three steps for later parts.
                                _outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
                                ApplyPstPassword(_outputPst);
                                string pstDisplayName = Path.GetFileNameWithoutExtension(outputPath);
                                _outputPst.Store.ChangeDisplayName(pstDisplayName);
                                // Only selected second-level nodes whose Name equals this file's
                                // name are walked, and under them only folder nodes that are
                                // selected or hold a selected descendant; each is located in the
                                // source by path and copied under the output root.
                                foreach (var rootNode in _nodes)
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
                                        foreach (var pstNode in rootNode.Children)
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
                                                if (pstNode == null || !pstNode.IsSelected)
                                                    continue;

                                                if (!pstNode.Name.Equals(pstFile.FileName, StringComparison.OrdinalIgnoreCase))
                                                    continue;


                                                foreach (var folderNode in pstNode.Children)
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
                                                        if (folderNode == null || (!folderNode.IsSelected && !HasSelectedChild(folderNode)))
                                                            continue;

                                                        // A folder node whose path does not resolve in the
                                                        // source is skipped without a log entry.
                                                        FolderInfo? sourceFolder = GetFolderByPath(sourcePst, pstFile.Path, folderNode.FolderPath);

                                                        if (sourceFolder == null)
                                                            continue;

                                                        // The output root is read from the field at each
                                                        // call, and it may belong to a later part than the
                                                        // one created above, because an earlier folder's
                                                        // copy can rotate the output.
                                                        await CopyFolderRecursive(
                                                            folderNode,
                                                            sourceFolder,
                                                            _outputPst.RootFolder,
                                                            sourcePst,
                                                            totalItems,
                                                            pstFile.Path, processedFile, desPath
                                                        );
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        loggers.CLogger.GetObject().WriteLog(ex.Message, 527, "StartSplitAsync");
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                loggers.CLogger.GetObject().WriteLog(ex.Message, 533, "StartSplitAsync");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        loggers.CLogger.GetObject().WriteLog(ex.Message, 539, "StartSplitAsync");
                                    }
                                }
                                // Disposes whichever part is current after all folders, which
                                // closes the last part of this output.
                                try
                                {
                                    _outputPst?.Dispose();
                                    _outputPst = null;
                                }
                                catch (Exception ex)
                                {
                                    loggers.CLogger.GetObject().WriteLog(ex.Message, 550, "StartSplitAsync");
                                }
                            }
                            // Cleared after the last type so no type filtering carries into the
                            // next file; the file is marked Completed even when single folders
                            // failed and were only logged, but stays Failed when an output could
                            // not be named.
                            _activeCategoryOutput = null;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                processedFile.Status = hasFailedOutput ? "Failed" : "Completed";
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while opening or reading this file marks its row Failed,
                        // shows a generic error and moves on to the next file.
                        loggers.CLogger.GetObject().WriteLog(ex.Message, 567, "StartSplitAsync");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            processedFile.Status = "Failed";
                            MessageBox.Show(
                               "Split Error",
                               CToolDetails.ToolTile,
                               MessageBoxButton.OK,
                               MessageBoxImage.Information);
                        });
                    }
                }
                // Checked again after the loop because a stop during the last folder of the last
                // file only unwinds the loops, which then fall through to here.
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
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only the exact status text Failed counts; rows ending as File Not Found or
                    // Stopped by user do not change the final message.
                    bool hasFailedFiles = ProcessedFiles.Any(
                        x => x.Status == "Failed");

                    if (hasFailedFiles)
                    {
                        Status = "Failed";

                        MessageBox.Show(
                            "PST Split failed. Please try again.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "PST Split Completed Successfully.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                });

            }
            catch (Exception ex)
            {
                // Anything the per-file handlers did not catch ends the run as Failed and shows
                // the raw exception text.
                loggers.CLogger.GetObject().WriteLog(ex.Message, 622, "StartSplitAsync");
                Status = "Failed";
                IsProcessing = false;
                IsCompleted = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }
        }
        /// <summary>
        /// Runs the folder modes: for each existing file it either writes all selected folders into
        /// one output, or gives each selected folder its own output named after that folder. In
        /// both layouts CopyFolderRecursive may rotate to further parts when the folder size limit
        /// is on. Missing files are skipped without a row, and a stop request is noticed inside
        /// CopyFolderRecursive's message loop and before each file and folder.
        /// </summary>
        private async Task StartFolderSplitAsync(int totalItems)
        {
            try
            {
                foreach (var pstFile in _selectedFiles)
                {
                    if (_cts.IsCancellationRequested)
                        break;
                    if (pstFile == null)
                        continue;
                    if (!File.Exists(pstFile.Path))
                        continue;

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
                        if (_isSinglePstForAllFolders)
                        {
                            // One output per file: numbering and byte count restart here, and
                            // every selected folder is copied under its source parent path in the
                            // same root, as rotation and the subfolders rebuild that path too.
                            _partNumber = 1;
                            _currentPstSize = 0;

                            string outputPath = GetOutputPstPath(pstFile.Path, _partNumber);

                            _outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
                            ApplyPstPassword(_outputPst);
                            _outputPst.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(outputPath));

                            // Only the highest selected folder on each branch is listed, since the
                            // subfolders of a selected folder are reached by recursion.
                            List<SourceNode> selectedFolders = GetSelectedFolderNodes(pstFile.FileName);

                            foreach (var selectedFolderNode in selectedFolders)
                            {
                                if (_cts.IsCancellationRequested)
                                    break;
                                try
                                {
                                    FolderInfo? sourceFolder = GetFolderByPath(sourcePst, pstFile.Path, selectedFolderNode.FolderPath);
                                    if (sourceFolder == null)
                                        continue;

                                    await CopyFolderRecursive(selectedFolderNode, sourceFolder, CreateFolderStructure(_outputPst, selectedFolderNode.FolderPath.Substring(0, selectedFolderNode.FolderPath.LastIndexOf('\\')), pstFile.Path), sourcePst, totalItems, pstFile.Path, processedFile, desPath);
                                }
                                catch (Exception ex)
                                {
                                    loggers.CLogger.GetObject().WriteLog(ex.Message, 705, "StartFolderSplitAsync");
                                }
                            }

                            try
                            {
                                // Disposes the field, which after any rotation is the last part
                                // and not the file created above.
                                _outputPst.Dispose();
                            }
                            catch (Exception ex)
                            {
                                loggers.CLogger.GetObject().WriteLog(ex.Message, 715, "StartFolderSplitAsync");
                            }
                        }
                        else if (_isSeparatePstForEachFolder)
                        {
                            List<SourceNode> selectedFolders = GetSelectedFolderNodes(pstFile.FileName);

                            foreach (var selectedFolderNode in selectedFolders)
                            {
                                if (_cts.IsCancellationRequested)
                                    break;
                                try
                                {
                                    // Numbering and byte count restart for every folder, and the
                                    // folder is resolved before its output is created, so a folder
                                    // that does not resolve leaves no empty file behind.
                                    _partNumber = 1;
                                    _currentPstSize = 0;
                                    _activeFolderOutput = selectedFolderNode.Name;

                                    FolderInfo? sourceFolder = GetFolderByPath(sourcePst, pstFile.Path, selectedFolderNode.FolderPath);
                                    if (sourceFolder == null)
                                        continue;

                                    // The folder node's Name is cleaned by MakeSafeFileName inside
                                    // the helper before it becomes part of the file name.
                                    string outputPath = GetFolderOutputPstPath(pstFile.Path, selectedFolderNode.Name, _partNumber);

                                    _outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
                                    ApplyPstPassword(_outputPst);
                                    _outputPst.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(outputPath));

                                    await CopyFolderRecursive(selectedFolderNode, sourceFolder, CreateFolderStructure(_outputPst, selectedFolderNode.FolderPath.Substring(0, selectedFolderNode.FolderPath.LastIndexOf('\\')), pstFile.Path), sourcePst, totalItems, pstFile.Path, processedFile, desPath);

                                    try
                                    {
                                        _outputPst.Dispose();
                                    }
                                    catch (Exception ex)
                                    {
                                        loggers.CLogger.GetObject().WriteLog(ex.Message, 765, "StartFolderSplitAsync");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    loggers.CLogger.GetObject().WriteLog(ex.Message, 770, "StartFolderSplitAsync");
                                }
                            }
                        }
                    }
                    // Each file's row is set to Completed after its folders, whether or not single
                    // folder copies were logged as failures, unless the run was stopped.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        processedFile.Status = _cts.IsCancellationRequested ? "Stopped by user" : "Completed";
                    });
                }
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
                Status = "Failed";
                IsProcessing = false;
                IsCompleted = true;
                loggers.CLogger.GetObject().WriteLog(ex.Message, 799, "StartFolderSplitAsync");
                MessageBox.Show(
                    "Folder Split Error",
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Copies one source folder into the current output and then its subfolders. The target
        /// folder is found or created by display name under targetParentFolder, then each message
        /// is filtered, copied and counted. When size splitting is on and the next message would
        /// push the part past the limit, the part is closed and a new one is opened with the same
        /// folder path rebuilt. Subfolders are matched to child nodes by name and copied under a
        /// parent looked up again in the current output, because the output may have changed during
        /// this folder's messages.
        /// </summary>
        private async Task CopyFolderRecursive(
            SourceNode node,
            FolderInfo sourceFolder,
            FolderInfo targetParentFolder,
            PersonalStorage sourcePst,
            int totalItems,
            string pstPath, ProcessedFileInfo processedFile, string desPath)
        {
            try
            {
                string currentDesPath = desPath + sourceFolder.DisplayName;
                // The license status is read again on each call so the trial cap can be applied
                // per folder.
                LicenseController objlicense = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion objVersion = objlicense.GetLicenceStatus(150000);
                if (targetParentFolder == null)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        $"Target parent folder is null for source folder: {sourceFolder.DisplayName}",
                        823,
                        "CopyFolderRecursive");
                    return;
                }

                if (sourceFolder == null)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        "Source folder is null.",
                        830,
                        "CopyFolderRecursive");
                    return;
                }

                if (node == null)
                    return;

                // A folder is visited if it or any node below it is selected, so a selected
                // subfolder under an unselected parent is still reached; the unselected parent is
                // only created to hold it, and its own messages are not copied.
                bool hasSelectedChild = node.Children != null &&
                                        node.Children.Any(x => x.IsSelected || HasSelectedChild(x));

                if (!node.IsSelected && !hasSelectedChild)
                    return;

                if (sourceFolder == null)
                    return;

                // A skipped folder returns before any target is created, so its subfolders are
                // left out as well.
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
                            loggers.CLogger.GetObject().WriteLog(
                                "Target parent folder is null for: " + sourceFolder.DisplayName,
                                859,
                                "CopyFolderRecursive");
                            return;
                        }
                    }

                    // An existing target folder with the same display name, ignoring case, is
                    // reused, so copying into a part that already has that folder merges into it
                    // instead of adding a second one.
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
                        loggers.CLogger.GetObject().WriteLog(
                            "Target folder not created: " + sourceFolder.DisplayName,
                            883, "CopyFolderRecursive");
                        return;
                    }
                    // Sets the target's container class from the source so the output folder has
                    // the same kind as the source folder.
                    ApplyFolderContainerClass(sourceFolder, targetFolder);
                }
                catch (Exception ex)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        $"Folder create/get failed: {sourceFolder.DisplayName} - {ex.Message}",
                        892,
                        "CopyFolderRecursive");
                    return;
                }

                try
                {
                    if (targetFolder != null)
                    {
                        ApplyFolderContainerClass(sourceFolder, targetFolder);
                    }
                    MessageInfoCollection messages = sourceFolder.GetContents();

                    if (messages != null && node.IsSelected)
                    {
                        // Counts only messages actually added, so in trial mode the loop for this
                        // folder ends after 20 copied items however many were filtered out first;
                        // subfolders are still processed afterwards.
                        int copiedInThisFolder = 0;

                        foreach (MessageInfo msgInfo in messages)
                        {
                            try
                            {
                                if (objVersion == ToolVersion.DemoVerion && copiedInThisFolder >= 20)
                                {
                                    break;
                                }
                                // A stop returns from this call only; the callers' loops see the
                                // same token and unwind from there.
                                if (_cts.IsCancellationRequested)
                                {
                                    Status = "Stopped by user";
                                    processedFile.Status = "Stopped by user";
                                    return;
                                }
                                // ExtractMessage loads the full message, and the using block
                                // disposes it once it is copied.
                                using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                                {
                                    if (msg == null)
                                        continue;

                                    // The filters are combined with AND and each runs only when
                                    // its mode is on; a message that fails any of them is neither
                                    // copied nor counted.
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
                                    // Sizes are measured only when a limit can apply, and the
                                    // folder mode's own limit takes the place of the general one
                                    // when it is on.
                                    bool needSizeCalculation = _isBySize || (_isByFolder && _isFolderSplitBySize);
                                    long activeSplitSize = _isByFolder && _isFolderSplitBySize
                                                                        ? _folderSplitSizeInBytes
                                                                        : _splitSizeInBytes;
                                    if (needSizeCalculation)
                                    {
                                        msgSize = GetMessageSize(msg);

                                        // Rotation needs a positive limit and a part that already
                                        // holds something. Example: with a limit of 1,000,000, a
                                        // part at 950,000 and a message of 80,000 the sum is
                                        // 1,030,000, so part 1 closes and this message starts part
                                        // 2. A first message of 2,000,000 bytes still goes into an
                                        // empty part, so one part can exceed the limit.
                                        if (activeSplitSize > 0 && _currentPstSize > 0 && (_currentPstSize + msgSize) > activeSplitSize)
                                        {
                                            try
                                            {
                                                _outputPst?.Dispose();
                                                _outputPst = null;
                                            }
                                            catch (Exception ex)
                                            {
                                                loggers.CLogger.GetObject().WriteLog(
                                                    ex.Message,
                                                    980,
                                                    "CopyFolderRecursive");
                                            }

                                            // Forces a collection and waits for finalizers after
                                            // the old part is disposed and before the next file is
                                            // created.
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();

                                            _partNumber++;

                                            string nextPst;

                                            if (_isByFolder && _isSeparatePstForEachFolder)
                                            {
                                                // SEPARATE PST EACH FOLDER:
                                                // folder name + date/time + part number
                                                nextPst = GetFolderOutputPstPath(pstPath, _activeFolderOutput, _partNumber);
                                            }
                                            else
                                            {
                                                // SINGLE PST OR NORMAL SIZE SPLIT:
                                                // category name + date/time + part number
                                                if (_isByCategory && !string.IsNullOrWhiteSpace(_activeCategoryOutput))
                                                {
                                                    nextPst = GetCategoryOutputPstPath(pstPath, _activeCategoryOutput, _partNumber);
                                                }
                                                else
                                                {
                                                    nextPst = GetOutputPstPath(pstPath, _partNumber);
                                                }
                                            }

                                            _outputPst = PersonalStorage.Create(nextPst, FileFormatVersion.Unicode);
                                            ApplyPstPassword(_outputPst);
                                            string pstDisplayName = Path.GetFileNameWithoutExtension(nextPst);
                                            _outputPst.Store.ChangeDisplayName(pstDisplayName);
                                            // The byte count resets before the message is added,
                                            // so the current message becomes the first bytes of
                                            // the new part.
                                            _currentPstSize = 0;

                                            targetParentFolder = _outputPst.RootFolder;
                                            // The whole source path is rebuilt in the new part, so
                                            // each part mirrors the folder hierarchy down to this
                                            // folder, and targetFolder now points into the new
                                            // part for the remaining messages.
                                            targetFolder = CreateFolderStructure(_outputPst, node.FolderPath, pstPath);
                                            if (targetFolder == null)
                                            {
                                                loggers.CLogger.GetObject().WriteLog(
                                                    "Target folder not created after size split: " + node.FolderPath,
                                                    1032,
                                                    "CopyFolderRecursive");
                                                // If no folder comes back, targetFolder stays null
                                                // and the check below skips this and every later
                                                // message of the folder.
                                                continue;
                                            }
                                            ApplyFolderContainerClass(sourceFolder, targetFolder);
                                        }
                                    }

                                    if (targetFolder == null)
                                        continue;

                                    // AddMessage writes the message into the target folder; the
                                    // byte count grows only when sizes are being measured.
                                    targetFolder.AddMessage(msg);
                                    copiedInThisFolder++;
                                    if (needSizeCalculation)
                                    {
                                        _currentPstSize += msgSize;
                                    }
                                    _processedItems++;
                                    // Example: 200 selected items and 50 copied give 25.0; a zero
                                    // total leaves Progress at 0, and Math.Min keeps the bar at
                                    // 100 if copies outnumber the counted total.
                                    double percent = totalItems > 0 ? (_processedItems * 100.0 / totalItems) : 0;

                                    // Invoke blocks this task until the UI thread has applied the
                                    // update, once per copied message.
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
                                loggers.CLogger.GetObject().WriteLog(
                                    "Message copy failed in folder: " + sourceFolder.DisplayName + " - " + ex.Message,
                                    1070,
                                    "CopyFolderRecursive");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        "GetContents failed for folder: " + sourceFolder.DisplayName + " - " + ex.Message,
                        1078,
                        "CopyFolderRecursive");
                }

                // Recursive subfolders
                try
                {
                    FolderInfoCollection subFolders = sourceFolder.GetSubFolders();
                    if (subFolders == null)
                        return;

                    foreach (FolderInfo subFolder in subFolders)
                    {
                        try
                        {
                            // Child nodes are matched by trimmed display name, ignoring case; a
                            // subfolder with no node in the tree gets a temporary node that takes
                            // the parent's selection and extends its path with a backslash and the
                            // subfolder name.
                            SourceNode? childNode = node.Children.FirstOrDefault(x =>
                                x.Name.Trim().Equals(subFolder.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase));

                            if (childNode == null)
                            {
                                childNode = new SourceNode
                                {
                                    Name = subFolder.DisplayName,
                                    FolderPath = node.FolderPath + "\\" + subFolder.DisplayName,
                                    IsSelected = node.IsSelected
                                };
                            }

                            // Important: parent/child selected handling.
                            // Even if parent is not selected, child can be selected.
                            bool parentSelected = node.IsSelected;
                            // A subfolder is copied when its parent is selected, or when it or one
                            // of its descendants is selected.
                            bool childSelected = childNode.IsSelected || HasSelectedChild(childNode);

                            if (!parentSelected && !childSelected)
                                continue;
                            // The parent target is looked up again by path in the current output
                            // instead of reusing targetFolder, because a rotation during this
                            // folder's messages replaced the output file and the old folder
                            // belongs to the closed part; CreateFolderStructure recreates the path
                            // when the new part lacks it.
                            FolderInfo? liveTargetParent = CreateFolderStructure(_outputPst, node.FolderPath, pstPath);

                            if (liveTargetParent == null)
                            {
                                loggers.CLogger.GetObject().WriteLog(
                                    "Live target parent folder not found: " + node.FolderPath,
                                    1124,
                                    "CopyFolderRecursive");
                                continue;
                            }
                            ApplyFolderContainerClass(sourceFolder, liveTargetParent);
                            await CopyFolderRecursive(
                                childNode,
                                subFolder,
                                liveTargetParent,
                                sourcePst,
                                totalItems,
                                pstPath, processedFile, desPath);
                        }
                        catch (Exception ex)
                        {
                            loggers.CLogger.GetObject().WriteLog(
                                "Subfolder copy failed: " + subFolder.DisplayName + " - " + ex.Message,
                                1143,
                                "CopyFolderRecursive");
                        }
                    }
                }
                catch (Exception ex)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        "GetSubFolders failed for folder: " + sourceFolder.DisplayName + " - " + ex.Message,
                        1150,
                        "CopyFolderRecursive");
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1159, "CopyFolderRecursive");
            }
        }

        /// <summary>
        /// Resolves a node's FolderPath to a source folder: it removes the mailbox path plus a
        /// backslash wherever it occurs, splits the rest on backslashes and walks down from the
        /// root, matching each segment to a subfolder display name ignoring case. Example: the file
        /// path followed by \Top\Inbox gives the segments Top and Inbox. Any missing segment
        /// returns null, and a path with no segments left returns the root.
        /// </summary>
        private FolderInfo? GetFolderByPath(
                                             PersonalStorage pst,
                                             string pstPath,
                                             string folderPath)
        {
            try
            {
                if (pst == null)
                    return null;

                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    return null;
                }

                string normalizedPath = folderPath.Replace(pstPath + "\\", "");
                string[] parts = normalizedPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                FolderInfo currentFolder = pst.RootFolder;

                foreach (var part in parts)
                {
                    bool found = false;

                    foreach (FolderInfo subFolder in currentFolder.GetSubFolders())
                    {
                        if (subFolder.DisplayName.Equals(part, StringComparison.OrdinalIgnoreCase))
                        {
                            currentFolder = subFolder;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        return null;
                }

                return currentFolder;
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1272, "GetFolderByPath");
                return null;
            }
        }
        /// <summary>
        /// Sums CountItems over all top-level nodes; any exception makes the total 0, which keeps
        /// Progress at 0 for the whole run.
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
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1294, "GetTotalSelectedItems");
                return 0;
            }
        }
        /// <summary>
        /// Adds a folder node's ItemCount when it is selected (the root and the file nodes have no
        /// FolderPath and add nothing) and always descends into its children, so a
        /// selected folder and a selected subfolder both count. Example: a selected folder of 100
        /// items holding a selected subfolder of 20 gives 120.
        /// </summary>
        private int CountItems(SourceNode node)
        {
            try
            {
                int total = 0;

                if (node.IsSelected && node.FolderPath != null)
                {
                    total += node.ItemCount;
                }

                foreach (var child in node.Children)
                {
                    total += CountItems(child);
                }

                return total;
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1320, "CountItems");
                return 0;
            }
        }
        /// <summary>
        /// Estimates a message's size as the length of its Unicode MSG serialization in memory; a
        /// failure returns 0, so that message adds nothing toward the split limit.
        /// </summary>
        private long GetMessageSize(MapiMessage msg)
        {
            if (msg == null)
                return 0;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    msg.Save(ms, Aspose.Email.SaveOptions.DefaultMsgUnicode);
                    return ms.Length;
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("GetMessageSize failed: " + ex.Message, 1374, "GetMessageSize");
                return 0;
            }
        }
        /// <summary>
        /// Builds the name from the source name followed directly by SplitFile_, a local timestamp
        /// to the second, _Part and the number; for a source named archive.pst, part 2 becomes
        /// archiveSplitFile_, then the timestamp, then _Part2.pst. The destination folder is
        /// created if missing, and any failure returns an empty string.
        /// </summary>
        private string GetOutputPstPath(string pstPath, int partNumber)
        {
            try
            {
                string folder = _destinationPath;

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                string originalName = Path.GetFileNameWithoutExtension(pstPath);

                string newFileName = originalName + $"SplitFile_{DateTime.Now:yyyyMMdd_HHmmss}_Part{partNumber}.pst";

                return Path.Combine(folder, newFileName);
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1400, "GetOutputPstPath");
                return "";
            }
        }

        /// <summary>
        /// Puts an underscore and the type name, with unusable characters replaced, after the
        /// source name and uses a timestamp with milliseconds; for source archive and type Mail the
        /// name is archive_Mail_SplitFile_, then the timestamp, then _Part1.pst. Failures return an
        /// empty string.
        /// </summary>
        private string GetCategoryOutputPstPath(string pstPath, string categoryName, int partNumber)
        {
            try
            {
                string folder = _destinationPath;
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                string originalName = Path.GetFileNameWithoutExtension(pstPath);
                string safeCategory = MakeSafeFileName(categoryName);
                string dateTimeWithMilliseconds = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                return Path.Combine(folder, $"{originalName}_{safeCategory}_SplitFile_{dateTimeWithMilliseconds}_Part{partNumber}.pst");
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 1452, "GetCategoryOutputPstPath");
                return "";
            }
        }

        /// <summary>
        /// The name is the source name, an underscore, the cleaned folder name, an underscore, a
        /// timestamp to the second, _Part and the number, with no SplitFile marker; failures return
        /// an empty string.
        /// </summary>
        private string GetFolderOutputPstPath(string pstPath, string folderName, int partNumber)
        {
            try
            {
                string folder = _destinationPath;

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                string originalPstName = Path.GetFileNameWithoutExtension(pstPath);
                string safeFolderName = MakeSafeFileName(folderName);
                string newFileName = $"{originalPstName}_{safeFolderName}_{DateTime.Now:yyyyMMdd_HHmmss}_Part{partNumber}.pst";

                return Path.Combine(folder, newFileName);
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1477, "GetFolderOutputPstPath");
                return "";
            }
        }
        /// <summary>
        /// Replaces every character the file system rejects in file names with an underscore, so a
        /// folder named Q1/Q2 becomes Q1_Q2; a blank name, or any failure, gives Folder.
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
        /// Walks the same tree shape as StartSplitAsync, selected second-level node for this file
        /// and then its folder nodes, and collects the selected folders; on an exception it returns
        /// whatever was collected so far.
        /// </summary>
        private List<SourceNode> GetSelectedFolderNodes(string pstFileName)
        {
            List<SourceNode> selectedFolders = new List<SourceNode>();

            try
            {
                foreach (var rootNode in _nodes)
                {
                    foreach (var pstNode in rootNode.Children)
                    {
                        if (pstNode == null || !pstNode.IsSelected)
                            continue;

                        if (!pstNode.Name.Equals(pstFileName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        foreach (var folderNode in pstNode.Children)
                        {
                            CollectSelectedFolders(folderNode, selectedFolders);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 1528, "GetSelectedFolderNodes");
            }

            return selectedFolders;
        }
        /// <summary>
        /// Stops at the first selected node on each branch, so with Inbox and its subfolder both
        /// selected only Inbox is listed, and the subfolder is copied later by recursion under it.
        /// </summary>
        private void CollectSelectedFolders(SourceNode node, List<SourceNode> selectedFolders)
        {
            try
            {
                if (node == null)
                    return;

                if (node.IsSelected)
                {
                    selectedFolders.Add(node);
                    return;
                }

                foreach (var child in node.Children)
                {
                    CollectSelectedFolders(child, selectedFolders);
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 1556, "CollectSelectedFolders");
            }
        }
        /// <summary>
        /// Prefers delivery time, then client submit time; a message with neither returns
        /// DateTime.MinValue.
        /// </summary>
        private DateTime GetMessageDate(MapiMessage msg)
        {
            if (msg == null)
                return DateTime.MinValue;

            if (msg.DeliveryTime != DateTime.MinValue)
                return msg.DeliveryTime;

            if (msg.ClientSubmitTime != DateTime.MinValue)
                return msg.ClientSubmitTime;

            return DateTime.MinValue;
        }
        /// <summary>
        /// Compares calendar days only, so an item at 23:59 on the end day still matches. A message
        /// with no date falls on the minimum day and fails a single-date or range filter. With no
        /// date set, or on an exception, the message is kept.
        /// </summary>
        private bool IsMessageInDateFilter(MapiMessage msg)
        {
            try
            {
                DateTime msgDate = GetMessageDate(msg).Date;

                if (_singleDate.HasValue)
                {
                    return msgDate == _singleDate.Value.Date;
                }
                if (_startDate.HasValue && _endDate.HasValue)
                {
                    return msgDate >= _startDate.Value.Date &&
                           msgDate <= _endDate.Value.Date;
                }
                return true;
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1595, "IsMessageInDateFilter");
                return true;
            }
        }
        /// <summary>
        /// Takes the year from delivery time, else from client submit time; 0 marks a message with
        /// no usable date.
        /// </summary>
        private int GetMessageYear(MapiMessage msg)
        {
            try
            {
                if (msg == null)
                    return 0;

                if (msg.DeliveryTime > DateTime.MinValue)
                    return msg.DeliveryTime.Year;

                if (msg.ClientSubmitTime > DateTime.MinValue)
                    return msg.ClientSubmitTime.Year;

                if (msg.DeliveryTime > DateTime.MinValue)
                    return msg.DeliveryTime.Year;

                return 0;
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1622, "GetMessageYear");
                return 0;
            }
        }
        /// <summary>
        /// Both bounds are inclusive, so equal bounds select a single year, and a message without a
        /// date is always excluded.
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
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 1645, "IsMessageInYearRangeFilter");
                return false;
            }
        }
        /// <summary>
        /// Lowercases the subject and strips any run of leading re:, fw: and fwd: prefixes, then
        /// keeps the message when any search term is a substring. Example: RE: Fwd: Budget Review
        /// becomes budget review and matches the terms invoice; budget.
        /// </summary>
        private bool IsMessageInSubjectFilter(MapiMessage msg)
        {
            try
            {
                if (msg == null)
                    return false;

                if (string.IsNullOrWhiteSpace(_subjectText))
                    return true;

                string subject = (msg.Subject ?? "").Trim().ToLowerInvariant();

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

                // Line breaks become commas so a multi-line entry splits into one term per line,
                // alongside comma and semicolon separators.
                string input = _subjectText.Replace("\r", "").Replace("\n", ",");

                string[] searchSubjects = input
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                return searchSubjects.Any(f => subject.Contains(f));
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 1691, "IsMessageInSubjectFilter");
                return false;
            }
        }
        /// <summary>
        /// Classifies the item by its message class prefix and, only when no prefix matches, by the
        /// folder's container class, then returns the flag for the active type; no active type, or
        /// a type not listed below, keeps everything.
        /// </summary>
        private bool IsMessageInCategoryFilter(MapiMessage msg, FolderInfo folder)
        {
            try
            {
                if (folder == null || msg == null)
                    return false;

                if (!_isByCategory)
                    return true;
                string folderContainerClass = folder.ContainerClass ?? "";
                string messageClass = msg.MessageClass ?? "";

                // Prefix matching covers derived classes, so IPM.Schedule.Meeting.Request counts
                // as calendar and IPM.Note.SMIME as mail, while IPM.StickyNote does not start with
                // IPM.Note and is not counted as mail.
                bool isMail =
                    messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase);

                bool isCalendar =
                    messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("IPM.Schedule", StringComparison.OrdinalIgnoreCase);

                bool isContact =
                    messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase);

                bool isNote =
                    messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase);

                bool isTask =
                    messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase);

                bool isJournal =
                    messageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("IPM.Journal", StringComparison.OrdinalIgnoreCase);

                // Example: an item of class IPM.Document in a folder whose container class is
                // IPF.Contact is treated as a contact.
                if (!isMail && !isCalendar && !isContact &&
                    !isNote && !isTask && !isJournal)
                {
                    isMail = folderContainerClass.StartsWith("IPF.Note", StringComparison.OrdinalIgnoreCase);
                    isCalendar = folderContainerClass.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase);
                    isContact = folderContainerClass.StartsWith("IPF.Contact", StringComparison.OrdinalIgnoreCase);
                    isNote = folderContainerClass.StartsWith("IPF.StickyNote", StringComparison.OrdinalIgnoreCase);
                    isTask = folderContainerClass.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase);
                    isJournal = folderContainerClass.StartsWith("IPF.Journal", StringComparison.OrdinalIgnoreCase);
                }
                // The active type is trimmed and lowercased, so the names from
                // GetSelectedCategories land on the cases below.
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
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.ToString(), 1832, "IsMessageInCategoryFilter");
                return false;
            }
        }

        private bool IsMessageInSenderFilter(MapiMessage msg, FolderInfo folder)
        {
            try
            {
                if (msg == null) return false;

                if (string.IsNullOrWhiteSpace(_senderText))
                    return true;

                // Terms are split like the subject terms, on commas, semicolons and line breaks,
                // then trimmed and lowercased; blank sender text keeps every message.
                string[] searchSenders = _senderText
                    .Replace("\r", "")
                    .Replace("\n", ",")
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();


                // A term matches when it is contained in the lowercased address from
                // GetSenderEmail or in the lowercased display name, so a partial term such as a
                // domain matches every sender that contains it.
                string senderEmail = GetSenderEmail(msg).Trim().ToLowerInvariant();
                string senderName = (msg.SenderName ?? "").Trim().ToLowerInvariant();

                return searchSenders.Any(f =>
                    senderEmail.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                    senderEmail.Contains(f) ||
                    senderName.Contains(f)
                );
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 1865, "IsMessageInSenderFilter");
                return false;
            }
        }
        /// <summary>
        /// Returns the first of the sender's address and SMTP address that contains an @ sign;
        /// only when neither does, or when reading one throws, is SenderEmailAddress returned, or
        /// an empty string if that is null.
        /// </summary>
        private string GetSenderEmail(MapiMessage msg)
        {
            string email = msg.SenderEmailAddress ?? "";

            try
            {
                foreach (string value in new[] { msg.SenderEmailAddress, msg.SenderSmtpAddress })
                {
                    if (!string.IsNullOrWhiteSpace(value) &&
                        value.Contains("@"))
                    {
                        return value;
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
                if (msg == null) return false;

                if (string.IsNullOrWhiteSpace(_mailIdText))
                    return true;

                string[] rules = _mailIdText
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                foreach (var rule in rules)
                {
                    // A rule needs exactly one | separator; anything else is ignored instead of
                    // failing the message.
                    string[] parts = rule.Split('|');

                    if (parts.Length != 2)
                        continue;

                    string type = parts[0].Trim();
                    string email = parts[1].Trim();

                    // From compares the rule address with the sender SMTP address, the sender
                    // address and the sender name; any other type is compared only with recipients
                    // of that kind. A CSV address carries no role: it is compared as From is, and
                    // with every To, CC and BCC recipient.
                    bool isCsv = type.Equals("CSV", StringComparison.OrdinalIgnoreCase);
                    if (isCsv || type.Equals("From", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsSameEmail(msg.SenderSmtpAddress, email) ||
                            IsSameEmail(msg.SenderEmailAddress, email) ||
                            IsSameEmail(msg.SenderName, email))
                        {
                            return true;
                        }
                    }
                    if (!type.Equals("From", StringComparison.OrdinalIgnoreCase))
                    {
                        if (msg.Recipients == null)
                            continue;

                        foreach (MapiRecipient recipient in msg.Recipients)
                        {
                            // Recipient kinds other than To, CC and BCC map to an empty label,
                            // which no rule type equals, so those recipients never match.
                            string recipientType = recipient.RecipientType switch
                            {
                                MapiRecipientType.MAPI_TO => "To",
                                MapiRecipientType.MAPI_CC => "CC",
                                MapiRecipientType.MAPI_BCC => "BCC",
                                _ => ""
                            };

                            if (isCsv ? recipientType == "" : !recipientType.Equals(type, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (IsSameEmail(recipient.EmailAddress, email) ||
                                IsSameEmail(recipient.DisplayName, email))
                            {
                                return true;
                            }
                        }
                    }
                }

                // The message passes as soon as any single rule matches, and fails when none does.
                return false;
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();

                objLogger.WriteLog(ex.Message, 1953, "IsMessageInMailIdFilter");
                return false;
            }
        }
        /// <summary>
        /// Creates the destination if it is missing and opens it through the shell, which lets a
        /// folder path open in the default file browser; failures are shown in a message box.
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
        /// <summary>
        /// Starts as true so the view shows the running state from construction, before the
        /// background task reaches its own assignment.
        /// </summary>
        private bool _isProcessing = true;
        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value, nameof(IsProcessing));
        }

        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value, nameof(IsCompleted));
        }
        /// <summary>
        /// Name keywords take precedence over the source class and are tested in order, so a folder
        /// named Task Notes becomes IPF.Task because task is checked before note. Without a keyword
        /// the source class is kept, and a blank class becomes IPF.Note.
        /// </summary>
        private void ApplyFolderContainerClass(FolderInfo sourceFolder, FolderInfo targetFolder)
        {
            try
            {
                if (sourceFolder == null || targetFolder == null)
                    return;

                string folderName = sourceFolder.DisplayName?.Trim().ToLower() ?? "";
                string containerClass = sourceFolder.ContainerClass;

                if (folderName.Contains("calendar") || folderName.Contains("appointment"))
                {
                    containerClass = "IPF.Appointment";
                }
                else if (folderName.Contains("contact"))
                {
                    containerClass = "IPF.Contact";
                }
                else if (folderName.Contains("task") || folderName.Contains("to-do"))
                {
                    containerClass = "IPF.Task";
                }
                else if (folderName.Contains("note"))
                {
                    containerClass = "IPF.StickyNote";
                }
                else if (folderName.Contains("journal"))
                {
                    containerClass = "IPF.Journal";
                }
                else if (string.IsNullOrWhiteSpace(containerClass))
                {
                    containerClass = "IPF.Note";
                }

                targetFolder.ChangeContainerClass(containerClass);
            }
            catch (Exception ex)
            {
                loggers.CLogger objLogger = loggers.CLogger.GetObject();
                objLogger.WriteLog(ex.Message, 2029, "ApplyFolderContainerClass");
            }
        }
        /// <summary>
        /// Recognizes deleted-items and junk folders by exact display name or by a matching path
        /// segment, so subfolders under them are recognized too; it returns true only when the
        /// matching skip option is on, and an exception keeps the folder.
        /// </summary>
        private bool ShouldSkipFolder(SourceNode node, FolderInfo folder)
        {
            try
            {
                string folderName = folder.DisplayName?.Trim().ToLowerInvariant() ?? "";
                string folderPath = node.FolderPath?.Trim().ToLowerInvariant() ?? "";

                bool isDeletedItems =
                    folderName == "deleted items" ||
                    folderPath.Contains(@"\deleted items\") ||
                    folderPath.EndsWith(@"\deleted items");

                bool isJunk =
                    folderName == "junk" ||
                    folderName == "junk email" ||
                    folderName == "junk e-mail" ||
                    folderPath.Contains(@"\junk\") ||
                    folderPath.EndsWith(@"\junk") ||
                    folderPath.Contains(@"\junk email\") ||
                    folderPath.EndsWith(@"\junk email") ||
                    folderPath.Contains(@"\junk e-mail\") ||
                    folderPath.EndsWith(@"\junk e-mail");

                if (_skipDeletedItems && isDeletedItems)
                    return true;

                if (_skipJunkFolder && isJunk)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 2072, "ShouldSkipFolder");
                return false;
            }
        }
        /// <summary>
        /// Applied to every new output file, rotated parts included, and only when the option is on
        /// and the password is not blank.
        /// </summary>
        private void ApplyPstPassword(PersonalStorage pst)
        {
            if (!SetPasswordToPst || string.IsNullOrWhiteSpace(PstPassword))
                return;

            pst.Store.ChangePassword(PstPassword);
        }
        /// <summary>
        /// True when any descendant at any depth is selected; the node's own selection is not
        /// considered.
        /// </summary>
        private bool HasSelectedChild(SourceNode node)
        {
            if (node == null || node.Children == null)
                return false;

            return node.Children.Any(x => x.IsSelected || HasSelectedChild(x));
        }
        /// <summary>
        /// Pulls every address-like token out of the value with the pattern and compares each one
        /// with the selected address ignoring case, then falls back to comparing the whole trimmed
        /// value; so a display string with the address in angle brackets matches that address, and
        /// a blank side never matches.
        /// </summary>
        private bool IsSameEmail(string? value, string selectedEmail)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                string.IsNullOrWhiteSpace(selectedEmail))
                return false;
            var emailMatches = Regex.Matches(
                            value,
                            @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}");

            foreach (Match match in emailMatches)
            {
                if (match.Value.Trim().Equals(
                        selectedEmail.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return value.Trim().Equals(
                selectedEmail.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The order of this list is the order in which the per-type outputs are written for each
        /// file.
        /// </summary>
        private List<string> GetSelectedCategories()
        {
            List<string> categoryOutput = new List<string>();

            if (_includeMail) categoryOutput.Add("Mail");
            if (_includeCalendar) categoryOutput.Add("Calendar");
            if (_includeContact) categoryOutput.Add("Contact");
            if (_includeNote) categoryOutput.Add("Note");
            if (_includeTask) categoryOutput.Add("Task");
            if (_includeJournal) categoryOutput.Add("Journal");

            return categoryOutput;
        }
        /// <summary>
        /// Works like GetFolderByPath but creates any missing segment, so it returns a folder for
        /// any non-null output. The mailbox path is removed with and then without a trailing
        /// backslash, and leading or trailing backslashes are trimmed. A blank path gives the root,
        /// and an exception also returns the root, so the caller then writes into the root.
        /// </summary>
        private FolderInfo? CreateFolderStructure(PersonalStorage pst, string folderPath, string pstPath)
        {
            try
            {
                if (pst == null)
                    return null;

                if (string.IsNullOrWhiteSpace(folderPath))
                    return pst.RootFolder;

                string normalizedPath = folderPath;

                if (!string.IsNullOrWhiteSpace(pstPath))
                {
                    normalizedPath = normalizedPath.Replace(pstPath + "\\", "");
                    normalizedPath = normalizedPath.Replace(pstPath, "");
                }

                normalizedPath = normalizedPath.Trim('\\');

                string[] parts = normalizedPath.Split(
                    new[] { '\\' },
                    StringSplitOptions.RemoveEmptyEntries);

                FolderInfo currentFolder = pst.RootFolder;

                foreach (var part in parts)
                {
                    FolderInfo? nextFolder = null;

                    foreach (FolderInfo subFolder in currentFolder.GetSubFolders())
                    {
                        if (subFolder.DisplayName.Equals(part, StringComparison.OrdinalIgnoreCase))
                        {
                            nextFolder = subFolder;
                            break;
                        }
                    }

                    if (nextFolder == null)
                        nextFolder = currentFolder.AddSubFolder(part);

                    currentFolder = nextFolder;
                }

                return currentFolder;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(
                    ex.Message,
                    2177,
                    "CreateFolderStructure");

                return pst.RootFolder;
            }
        }
        /// <summary>
        /// Decides from the container class and, for most types, the folder name whether a folder
        /// can hold the active type; mail relies on the class alone and note needs the exact name
        /// notes. Outside category mode, or with no active type, every folder is allowed.
        /// </summary>
        private bool CanFolderContainActiveCategory(FolderInfo folder)
        {
            if (!_isByCategory || string.IsNullOrWhiteSpace(_activeCategoryOutput))
                return true;

            string containerClass = folder.ContainerClass ?? "";
            string folderName = folder.DisplayName?.ToLowerInvariant() ?? "";

            switch (_activeCategoryOutput.ToLowerInvariant())
            {
                case "mail":
                    return containerClass.StartsWith("IPF.Note", StringComparison.OrdinalIgnoreCase);

                case "calendar":
                    return containerClass.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase)
                        || folderName.Contains("calendar");

                case "contact":
                    return containerClass.StartsWith("IPF.Contact", StringComparison.OrdinalIgnoreCase)
                        || folderName.Contains("contact");

                case "task":
                    return containerClass.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase)
                        || folderName.Contains("task")
                        || folderName.Contains("to-do");

                case "note":
                    return containerClass.StartsWith("IPF.StickyNote", StringComparison.OrdinalIgnoreCase)
                        || folderName == "notes";

                case "journal":
                    return containerClass.StartsWith("IPF.Journal", StringComparison.OrdinalIgnoreCase)
                        || folderName.Contains("journal");

                default:
                    return true;
            }
        }
    }
}
