/*
 * Test helper holding every rule setting as a public field, so a test sets only the ones it needs
 * and the rest keep their defaults of false, 0 or null. Summary and Splitter feed these fields to
 * the SummaryViewModel and SplittingViewModel constructors, each with an empty file list.
 */
using System.Collections.ObjectModel;
using PstSplit.Models;
using PstSplit.ViewModels;

namespace PstSplit.Tests
{
    /// <summary>
    /// The options that the rules page hands on, passed to the summary and the split in the order
    /// that the program passes them.
    /// </summary>
    internal class SplitOptions
    {
        /// <summary>
        /// Rule flags; several may be set at once here, since nothing on this helper makes them
        /// exclude each other.
        /// </summary>
        public bool IsBySize, IsByDate, IsByYear, IsBySubject, IsBySender, IsByMailId, IsByFolder, IsByCategory;
        public long SplitSizeInBytes, FolderSplitSizeInBytes;
        public DateTime? StartDate, EndDate, SingleDate;
        public int FromYear, ToYear;
        public string SubjectText, SenderText, MailIdText;
        public bool IncludeMail, IncludeCalendar, IncludeContact, IncludeNote, IncludeTask, IncludeJournal;
        public bool SkipDeletedItems, SkipJunkFolder;
        public bool IsSeparatePstForEachFolder, IsSinglePstForAllFolders, IsFolderSplitBySize;

        /// <summary>
        /// The destination is the literal text destination, and the nodes are passed as given.
        /// </summary>
        public SummaryViewModel Summary(ObservableCollection<SourceNode> nodes) => new SummaryViewModel(
            new List<PstFile>(), nodes, IsBySize, SplitSizeInBytes, "destination",
            IsByDate, StartDate, EndDate, SingleDate, IsByYear, FromYear, ToYear, IsBySubject, SubjectText,
            IsByCategory, IncludeMail, IncludeCalendar, IncludeContact, IncludeNote, IncludeTask, IncludeJournal,
            SkipDeletedItems, SkipJunkFolder, IsBySender, SenderText, IsByMailId, MailIdText,
            IsByFolder, IsSeparatePstForEachFolder, IsSinglePstForAllFolders, IsFolderSplitBySize, FolderSplitSizeInBytes);

        /// <summary>
        /// With no nodes an empty collection is passed; the destination comes from the caller, and
        /// NavigationTests hands it a fresh folder.
        /// </summary>
        public SplittingViewModel Splitter(string destination, ObservableCollection<SourceNode> nodes = null) => new SplittingViewModel(
            new List<PstFile>(), nodes ?? new ObservableCollection<SourceNode>(), IsBySize, SplitSizeInBytes, destination,
            IsByDate, StartDate, EndDate, SingleDate, IsByYear, FromYear, ToYear, IsBySubject, SubjectText,
            IsByCategory, IncludeMail, IncludeCalendar, IncludeContact, IncludeNote, IncludeTask, IncludeJournal,
            SkipDeletedItems, SkipJunkFolder, IsBySender, SenderText, IsByMailId, MailIdText,
            IsByFolder, IsSeparatePstForEachFolder, IsSinglePstForAllFolders, IsFolderSplitBySize, FolderSplitSizeInBytes,
            false, null);
    }
}
