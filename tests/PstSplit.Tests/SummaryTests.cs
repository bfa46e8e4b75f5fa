/*
 * Checks the summary that SplitOptions builds for display. One table-driven test checks which rule
 * the summary reports and how its value is formatted; another checks folder and item totals over a
 * tree of selected source nodes and compares them with the splitter's own total.
 */
using System.Collections.ObjectModel;
using PstSplit.Models;
using Xunit;

namespace PstSplit.Tests
{
    public class SummaryTests
    {
        [Fact]
        public void SummaryShowsTheFirstRuleThatIsSet()
        {
            var march5 = new DateTime(2024, 3, 5);
            // Several cases set two rules so that the reported one shows the priority order: Size
            // before Date, and Mail Id before Year.
            var cases = new (SplitOptions Options, string Type, string Value)[]
            {
                (new SplitOptions { IsBySize = true, SplitSizeInBytes = 1610612736, IsByDate = true, SingleDate = march5 }, "Size", "1.5 GB"),
                (new SplitOptions { IsBySize = true, SplitSizeInBytes = 524288 }, "Size", "0.5 MB"),
                (new SplitOptions { IsByDate = true, SingleDate = march5, StartDate = march5, EndDate = march5 }, "Date", "05/03/2024"),
                (new SplitOptions { IsByDate = true, StartDate = new DateTime(2024, 3, 1), EndDate = march5 }, "Date", "01/03/2024 - 05/03/2024"),
                (new SplitOptions { IsByMailId = true, IsByYear = true, FromYear = 2020, ToYear = 2022 }, "By Mail Id", "Split by Mail Id(s)"),
                (new SplitOptions { IsByYear = true, FromYear = 2020, ToYear = 2022 }, "Year", "2020 - 2022"),
                (new SplitOptions { IsBySubject = true, SubjectText = "budget" }, "Subject", "budget"),
                (new SplitOptions { IsBySender = true, SenderText = "ann@contoso.com" }, "Sender", "ann@contoso.com"),
                (new SplitOptions { IsByFolder = true, IsSeparatePstForEachFolder = true }, "Folder", "Separate PST for each selected folder"),
                (new SplitOptions { IsByFolder = true, IsSinglePstForAllFolders = true, IsFolderSplitBySize = true, FolderSplitSizeInBytes = 2L << 40 },
                    "Folder", "Single PST for all selected folders | Split Size: 2 TB"),
                (new SplitOptions { IsByCategory = true, IncludeMail = true, IncludeTask = true, IncludeJournal = true }, "Category", "Mail, Task, Journal"),
                (new SplitOptions(), "Other Split Option", ""),
            };

            foreach (var (options, type, value) in cases)
            {
                var summary = options.Summary(new ObservableCollection<SourceNode>());
                Assert.Equal((type, value), (summary.SplitType, summary.SplitValue));
            }
        }

        [Fact]
        public void TotalsCountEverySelectedFolderEvenUnderAnUnselectedParent()
        {
            // Inbox is not selected but its child Work is. The expected totals, 2 folders and 5 +
            // 3 = 8 items, count only Work and Sent Items, so the selected root and store nodes,
            // which have no FolderPath, add nothing.
            var inbox = new SourceNode { Name = "Inbox", FolderPath = @"a.pst\Inbox", ItemCount = 10 };
            inbox.Children.Add(new SourceNode { Name = "Work", FolderPath = @"a.pst\Inbox\Work", ItemCount = 5, IsSelected = true });
            var store = new SourceNode { Name = "a.pst", ItemCount = 18, IsSelected = true };
            store.Children.Add(inbox);
            store.Children.Add(new SourceNode { Name = "Sent Items", FolderPath = @"a.pst\Sent Items", ItemCount = 3, IsSelected = true });
            var root = new SourceNode { Name = "Root", IsSelected = true };
            root.Children.Add(store);
            var nodes = new ObservableCollection<SourceNode> { root };
            var options = new SplitOptions { IsBySize = true };

            var summary = options.Summary(nodes);

            Assert.Equal((2, 8), (summary.TotalFolders, summary.TotalItems));
            // The splitter's private total must agree with the summary for the same nodes.
            Assert.Equal(8, TestStores.Call<int>(options.Splitter(TestStores.NewFolder(), nodes), "GetTotalSelectedItems"));
        }
    }
}
