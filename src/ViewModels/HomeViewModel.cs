/*
 * Backs the first screen, where the user gathers PST files and picks an output folder. Files come
 * from a multi-select file dialog or a recursive folder scan. Each one is de-duplicated by path
 * and test-opened with Aspose, and a password-protected store is kept only with a password it
 * accepts. Checkboxes stay in step both ways: IsAllSelected writes its value to every file, each
 * file's IsSelected change recomputes it, and _isUpdatingSelection stops the two from feeding back
 * into each other. Next passes the checked files and the destination to a new ViewPageViewModel
 * and makes it MainViewModel's current view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;

using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.Models;
using PstSplit.ToolDetails;

using static PstSplit.ToolDetails.CToolDetails;

namespace PstSplit.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Re-entrancy guard shared by RefreshIsAllSelected and the IsAllSelected setter. While it
        /// is true, neither one reacts to changes the other is making.
        /// </summary>
        private bool _isUpdatingSelection;
        private bool _isAllSelected;

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged, so callers can skip side
        /// effects. IsAllSelected relies on this to push its value to the files only on a real
        /// change.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// The constructor assigns a fresh collection before subscribing to CollectionChanged, so
        /// the handler is attached to that one, not to the instance created here.
        /// </summary>
        public ObservableCollection<PstSplit.Models.PstFile> PstFiles { get; set; } =
    new ObservableCollection<PstSplit.Models.PstFile>();


        /// <summary>
        /// Computed with no backing field, so it raises no change of its own. The CollectionChanged
        /// handler in the constructor notifies it whenever files are added, removed or cleared.
        /// </summary>
        public bool IsFilesEmpty => (PstFiles == null || PstFiles.Count == 0);

        /// <summary>
        /// Handed as-is to ViewPageViewModel by Next, along with the selected files.
        /// </summary>
        public Dictionary<string, bool> m_dictForFolderSelection = new Dictionary<string, bool>();

        public RelayCommand AddFilesCommand { get; set; } = null;

        public RelayCommand AddFolderCommand { get; set; } = null;

        public RelayCommand RemoveCommand { get; set; } = null;

        public RelayCommand RemoveAllCommand { get; set; } = null;

        public RelayCommand BrowseCommand { get; set; } = null;

        public RelayCommand NextCommand { get; set; } = null;

        private string _destinationPath = string.Empty;

        public HomeViewModel()
        {
            PstFiles = new ObservableCollection<PstFile>();
            // The Desktop is the starting destination; Path.Combine with a single argument returns
            // that path unchanged.
            DestinationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

            // For each picked file, duplicates are skipped with a notice using a case-insensitive
            // path match. The size and time are then read, files Aspose cannot open are rejected,
            // and a password is asked for if the store needs one. An exception on one file is
            // logged and the loop moves to the next file; the outer catch covers the dialog
            // itself.
            AddFilesCommand = new RelayCommand(o =>
            {
                try
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = "Select PST Files",
                        Filter = "PST Files (*.pst)|*.pst",
                        Multiselect = true
                    };

                    if (dlg.ShowDialog() == true)
                    {
                        foreach (var fileName in dlg.FileNames)
                        {
                            try
                            {
                                if (PstFiles.Any(x => x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    MessageBox.Show("This PST file is already added:\n" + System.IO.Path.GetFileName(fileName), CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                                    continue;
                                }

                                var info = new System.IO.FileInfo(fileName);

                                // Built before the checks so the password step can fill
                                // IsPasswordProtected and Password. It is only added to the list
                                // if every check passes.
                                var newFile = new PstSplit.Models.PstFile
                                {
                                    Path = fileName,
                                    FileName = info.Name,
                                    Size = FormatFileSize(info.Length),
                                    ModificationDate = info.LastWriteTime.ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    IsSelected = false
                                };

                                if (!IsValidPstFile(fileName))
                                {
                                    MessageBox.Show("This PST file is corrupted or open in another platform:\n" + System.IO.Path.GetFileName(fileName), CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Warning);
                                    continue;
                                }

                                using (Aspose.Email.Storage.Pst.PersonalStorage pst =
                                       Aspose.Email.Storage.Pst.PersonalStorage.FromFile(fileName))
                                {
                                    if (pst.Store.IsPasswordProtected)
                                    {
                                        newFile.IsPasswordProtected = true;
                                        string enteredPassword = AskPstPassword(System.IO.Path.GetFileName(fileName));

                                        // AskPstPassword returns null when the prompt is closed
                                        // without confirming, so cancelling lands here and the
                                        // file is skipped.
                                        if (string.IsNullOrWhiteSpace(enteredPassword))
                                        {
                                            MessageBox.Show("Password is required for this PST file.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                                            continue;
                                        }

                                        // A wrong password skips the file rather than asking
                                        // again; the user must add the file once more to retry.
                                        if (!pst.Store.IsPasswordValid(enteredPassword))
                                        {
                                            MessageBox.Show("Invalid PST password. Please enter correct password.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                                            continue;
                                        }

                                        newFile.Password = enteredPassword;
                                    }

                                    // Reached only after any password has been checked. The
                                    // subscription keeps the header checkbox in step with this
                                    // file. The refresh clears the header because the new file
                                    // starts unchecked: two checked files plus this one gives
                                    // false.
                                    PstFiles.Add(newFile);
                                    SubscribeFileSelection(newFile);
                                    this.RefreshIsAllSelected();
                                }
                            }
                            catch (Exception ex)
                            {
                                var logger = CLogger.GetObject();
                                logger.WriteLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    var logger = CLogger.GetObject();
                    logger.WriteLog(ex.Message);
                    MessageBox.Show("Unable to read PST file. It may be corrupted or already open.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });

            // Runs the same checks as AddFilesCommand over every .pst file under the chosen folder
            // and its subfolders. Here duplicates are skipped silently, and an empty or wrong
            // password shares one message.
            AddFolderCommand = new RelayCommand(o =>
            {
                try
                {
                    var dlg = new OpenFolderDialog();
                    if (dlg.ShowDialog() == true)
                    {
                        string folderPath = dlg.FolderName;
                        // If enumeration throws, for example on a subfolder that cannot be read,
                        // no file from this folder is added and the outer catch shows its message.
                        string[] pstFiles = System.IO.Directory.GetFiles(folderPath, "*.pst", System.IO.SearchOption.AllDirectories);

                        foreach (string fileName in pstFiles)
                        {
                            try
                            {
                                if (PstFiles.Any(x => x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    continue;
                                }

                                var info = new System.IO.FileInfo(fileName);

                                var newFile = new PstFile
                                {
                                    Path = fileName,
                                    FileName = info.Name,
                                    Size = FormatFileSize(info.Length),
                                    ModificationDate = info.LastWriteTime.ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    IsSelected = false
                                };

                                // Files found in a folder get the same corruption and password
                                // checks as files added one by one.
                                if (!IsValidPstFile(fileName))
                                {
                                    MessageBox.Show("This PST file is corrupted or open in another platform:\n" + info.Name, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Warning);
                                    continue;
                                }

                                using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(fileName))
                                {
                                    if (pst.Store.IsPasswordProtected)
                                    {
                                        newFile.IsPasswordProtected = true;
                                        string enteredPassword = AskPstPassword(info.Name);

                                        if (string.IsNullOrWhiteSpace(enteredPassword) || !pst.Store.IsPasswordValid(enteredPassword))
                                        {
                                            MessageBox.Show("Invalid PST password. Please enter correct password.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                                            continue;
                                        }

                                        newFile.Password = enteredPassword;
                                    }
                                }

                                PstFiles.Add(newFile);
                                SubscribeFileSelection(newFile);
                                this.RefreshIsAllSelected();
                            }
                            catch (Exception ex)
                            {
                                var logger = CLogger.GetObject();
                                logger.WriteLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    var logger = CLogger.GetObject();
                    logger.WriteLog(ex.Message);
                    MessageBox.Show("Unable to read PST files from folder.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });

            // Remove is enabled only while some file is checked; RemoveAll needs at least one file
            // in the list.
            RemoveCommand = new RelayCommand(o => this.Remove(), o => PstFiles.Any(x => x.IsSelected));

            RemoveAllCommand = new RelayCommand(o => this.RemoveAll(), o => PstFiles.Any());

            BrowseCommand = new RelayCommand(o =>
            {
                try
                {
                    var dialog = new Microsoft.Win32.OpenFolderDialog
                    {
                        Title = "Select Destination Folder"
                    };

                    // Opens in the current destination when it still exists, otherwise on the
                    // Desktop.
                    dialog.InitialDirectory = Directory.Exists(DestinationPath)
                        ? DestinationPath
                        : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                    if (dialog.ShowDialog() == true)
                    {
                        var path = dialog.FolderName;

                        // Drive roots, Windows, system, Program Files and ProgramData folders, and
                        // folders that do not exist are refused, leaving DestinationPath
                        // unchanged.
                        if (IsInvalidDestinationPath(path, true))
                        {
                            MessageBox.Show("The selected destination folder is not valid. Please choose another folder.",CToolDetails.ToolTile,MessageBoxButton.OK,MessageBoxImage.Information);
                            return;
                        }

                        DestinationPath = path;
                    }
                }
                catch (Exception ex)
                {
                    var logger = CLogger.GetObject();
                    logger.WriteLog(ex.Message);
                }

            }, o => true);

            NextCommand = new RelayCommand(o =>
            {
                try
                {
                    // Snapshot of the checked files in list order. This list, not the live
                    // collection, is what the next page receives.
                    var filesToLoad = PstFiles.Where(x => x.IsSelected).ToList();

                    if (filesToLoad.Count == 0)
                    {
                        MessageBox.Show("Please select at least one PST file.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(DestinationPath))
                    {
                        MessageBox.Show("Please select destination path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Checked again because a destination picked earlier may have been on a drive
                    // that has since gone away.
                    if (!Directory.Exists(DestinationPath))
                    {
                        MessageBox.Show("Destination path is not available. Please connect the drive or select a valid path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // MainViewModel sets Instance before it builds this view model, so Instance is
                    // available by the time the command runs. The new page is stored on ViewPage
                    // and also made the current view.
                    MainViewModel.Instance.ViewPage = new ViewPageViewModel(filesToLoad, this.m_dictForFolderSelection, this.DestinationPath);
                    MainViewModel.Instance.CurrentView = MainViewModel.Instance.ViewPage;
                }
                catch (Exception ex)
                {
                    var logger = CLogger.GetObject();
                    logger.WriteLog(ex.Message);
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Notifies the computed IsFilesEmpty and asks WPF to re-evaluate CanExecute, so Remove
            // and Remove All enable or disable as the list changes.
            this.PstFiles.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsFilesEmpty));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            };
        }

        private void Remove()
        {
            try
            {
                // ToList takes a snapshot first, because removing from PstFiles while enumerating
                // a query over it would throw.
                var selected = PstFiles.Where(x => x.IsSelected).ToList();
                foreach (var item in selected)
                {
                    PstFiles.Remove(item);
                }
                // Recomputes the header: an emptied list gives false, and removing the only
                // unchecked files gives true.
                this.RefreshIsAllSelected();
            }
            catch (Exception ex)
            {
                var logger = CLogger.GetObject();
                logger.WriteLog(ex.Message);
            }
        }

        private void RemoveAll()
        {
            try
            {
                var result = System.Windows.MessageBox.Show("Do you want to remove all files?", CToolDetails.ToolTile, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    this.PstFiles.Clear();
                    // The list is already empty, so the setter's loop touches no file and only the
                    // header resets.
                    IsAllSelected = false;
                }
            }
            catch (Exception ex)
            {
                var logger = CLogger.GetObject();
                logger.WriteLog(ex.Message);
            }
        }

        public string DestinationPath
        {
            get => _destinationPath;
            // Raises a change on every assignment, even when the value is the same.
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024, then prints up to two decimals with
        /// trailing zeros dropped. So 1023 gives 1023 Bytes, 1536 gives 1.5 KB and 1048576 gives 1
        /// MB. Anything of 1024 GB or more is shown in TB.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} Bytes";
            double kb = bytes / 1024.0;
            if (kb < 1024) return $"{kb:0.##} KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return $"{mb:0.##} MB";
            double gb = mb / 1024.0;
            if (gb < 1024) return $"{gb:0.##} GB";
            double tb = gb / 1024.0;
            return $"{tb:0.##} TB";
        }

        /// <summary>
        /// Sets the header to true only when the list is non-empty and every file is checked. The
        /// guard makes the IsAllSelected setter return after its change notification without
        /// writing back to the files, so checking one file only updates the header.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            if (_isUpdatingSelection)
                return;

            _isUpdatingSelection = true;
            IsAllSelected = PstFiles.Count > 0 && PstFiles.All(f => f.IsSelected);
            _isUpdatingSelection = false;
        }

        /// <summary>
        /// Each file gets its own handler, which reacts only to IsSelected changes; a null item is
        /// ignored.
        /// </summary>
        private void SubscribeFileSelection(PstFile fileItem)
        {
            try
            {
                if (fileItem == null)
                    return;

                fileItem.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(PstFile.IsSelected))
                    {
                        RefreshIsAllSelected();
                    }
                };
            }
            catch (Exception ex)
            {
                var logger = CLogger.GetObject();
                logger.WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Setting the header from the UI writes the same value into every file. The guard is
        /// raised before the loop so each file's IsSelected change does not call
        /// RefreshIsAllSelected mid-loop. Without it, checking the header over three unchecked
        /// files would recompute the header after the first file and briefly set it back to false.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value))
                {
                    if (_isUpdatingSelection)
                        return;

                    _isUpdatingSelection = true;

                    foreach (var file in PstFiles)
                    {
                        file.IsSelected = value;
                    }

                    _isUpdatingSelection = false;
                }
            }
        }

        /// <summary>
        /// Opens and immediately disposes the store. Any exception from Aspose, such as for a
        /// damaged or locked file, is reported as false rather than thrown.
        /// </summary>
        private bool IsValidPstFile(string filePath)
        {
            try
            {
                using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(filePath))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the modal password prompt and returns the typed password only when the dialog
        /// result is true; otherwise it returns null.
        /// </summary>
        private string AskPstPassword(string fileName)
        {
            var dlg = new Views.PasswordWindow(fileName);

            if (dlg.ShowDialog() == true)
                return dlg.Password;

            return null;
        }

        /// <summary>
        /// Returns true for anything that should not be written to: blank input, a drive root, the
        /// Windows, system, either Program Files or the ProgramData folder or anything beneath
        /// them, and a path that does not exist. Trailing separators are trimmed so C:\ becomes C:
        /// and matches its own root. With isFolder false it instead requires an existing file
        /// ending in .pst. Any exception, such as from a malformed path, counts as invalid.
        /// </summary>
        private bool IsInvalidDestinationPath(string path, bool isFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return true;

                string fullPath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                string rootPath = System.IO.Path.GetPathRoot(fullPath)?.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

                if (string.Equals(fullPath, rootPath, StringComparison.OrdinalIgnoreCase))
                    return true;

                string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string systemPath = Environment.SystemDirectory;
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (IsSameOrSubPath(fullPath, windowsPath) ||
                    IsSameOrSubPath(fullPath, systemPath) ||
                    IsSameOrSubPath(fullPath, programFiles) ||
                    IsSameOrSubPath(fullPath, programFilesX86) ||
                    IsSameOrSubPath(fullPath, programData))
                {
                    return true;
                }

                if (isFolder)
                {
                    return !Directory.Exists(fullPath);
                }
                else
                {
                    return !File.Exists(fullPath) || !fullPath.EndsWith(".pst", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators. They then match
        /// case-insensitively either exactly or as a prefix followed by a separator, so
        /// C:\Windows\Temp is under C:\Windows but C:\WindowsApps is not. A blank restricted path
        /// never matches.
        /// </summary>
        private bool IsSameOrSubPath(string path, string restrictedPath)
        {
            if (string.IsNullOrWhiteSpace(restrictedPath))
                return false;

            path = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            restrictedPath = System.IO.Path.GetFullPath(restrictedPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            return string.Equals(path, restrictedPath, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(restrictedPath + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
