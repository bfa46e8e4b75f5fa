/*
 * Checks the rules page view model built from a file list, a shared dictionary and a folder: which
 * stores and folders its tree shows, how ticking a node feeds the dictionary and reaches child
 * nodes, how the split rules exclude each other and turn sizes into bytes, and which addresses the
 * mail-id fetch collects. The dictionary is the state that outlives a view model, so a second one
 * built with it must show the same ticks. Stores are written to a fresh folder with the TestStores
 * helpers.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PstSplit.Models;
using PstSplit.ViewModels;
using Xunit;
using static PstSplit.Tests.TestStores;

namespace PstSplit.Tests
{
    public class FolderTreeTests
    {
        [Fact]
        public void TreeShowsEachSelectedStoreWithItsWantedFolders()
        {
            string dir = NewFolder();
            // The counts expected below match each folder's second argument.
            string a = Create(dir, "a.pst", root =>
            {
                root.Folder("Inbox", 2).Folder("Work", 1);
                root.Folder("Sync Issues", 3);
                root.Folder("Sent Items", 1);
            });
            string b = Create(dir, "b.pst", root => root.Folder("Calendar", 1));
            // Besides two good stores the list holds a text file that is no store, a path that
            // doesn't exist and an unticked store; the tree must show none of them.
            string corrupt = Path.Combine(dir, "bad.pst");
            System.IO.File.WriteAllText(corrupt, "not a store");
            var unselected = File(Create(dir, "c.pst", root => root.Folder("Inbox", 1)));
            unselected.IsSelected = false;
            var files = new List<PstFile> { File(a), File(Path.Combine(dir, "gone.pst")), File(corrupt), File(b), unselected };
            var dict = new Dictionary<string, bool>();

            var page = new ViewPageViewModel(files, dict, dir);

            // One Root node holds a node per good, ticked store, in list order.
            SourceNode root = Assert.Single(page.Nodes);
            Assert.Equal("Root", root.Name);
            Assert.Equal(new[] { "a.pst", "b.pst" }, root.Children.Select(n => n.Name));
            SourceNode storeA = root.Children[0];
            // 4 = Inbox 2 + Work 1 + Sent Items 1: Sync Issues and its 3 items are left out of
            // both the children and the store's count.
            Assert.Equal(4, storeA.ItemCount);
            Assert.Equal(new[] { "Inbox:2", "Sent Items:1" }, storeA.Children.Select(n => n.Name + ":" + n.ItemCount));
            SourceNode inbox = storeA.Children[0];
            Assert.Equal("Work:1", inbox.Children.Single().Name + ":" + inbox.Children.Single().ItemCount);
            // Each shown folder gets a key of its store path, a backslash and its folder path, and
            // all start ticked; Sync Issues gets no key.
            Assert.Equal(new[] { a + @"\Inbox", a + @"\Inbox\Work", a + @"\Sent Items", b + @"\Calendar" }, dict.Keys.OrderBy(k => k));
            Assert.All(dict.Values, Assert.True);

            // Unticking a folder unticks its subfolder in the dictionary too and leaves its
            // sibling alone.
            inbox.IsSelected = false;

            Assert.False(dict[a + @"\Inbox"]);
            Assert.False(dict[a + @"\Inbox\Work"]);
            Assert.True(dict[a + @"\Sent Items"]);

            // A view model rebuilt from the same dictionary restores these ticks rather than
            // resetting them to true.
            SourceNode rebuilt = new ViewPageViewModel(files, dict, dir).Nodes[0].Children[0];
            Assert.Equal(new[] { false, false, true },
                new[] { rebuilt.Children[0].IsSelected, rebuilt.Children[0].Children[0].IsSelected, rebuilt.Children[1].IsSelected });
        }

        [Fact]
        public void ChoosingOneRuleTurnsTheOthersOffAndSizesCountInBinaryUnits()
        {
            // With nothing chosen the date rule is on; the rule flags act as one group where
            // setting one clears the rest.
            var page = new ViewPageViewModel(new List<PstFile>(), new Dictionary<string, bool>(), NewFolder());
            Assert.True(page.IsByDate);

            page.IsBySize = true;
            Assert.False(page.IsByDate);
            // The unit starts as MB: 50 × 1,048,576 = 52,428,800 bytes; GB and TB shift the number
            // left by 30 and 40 bits.
            page.SplitSize = 50;
            Assert.Equal(52428800L, page.SplitSizeInBytes);
            page.SelectedSizeUnit = "GB";
            Assert.Equal(50L << 30, page.SplitSizeInBytes);
            page.SelectedSizeUnit = "TB";
            Assert.Equal(50L << 40, page.SplitSizeInBytes);

            page.IsByFolder = true;
            Assert.False(page.IsBySize);
            // Flags in order: date, size, year, subject, sender, mail id, folder, category; only
            // folder stays on.
            Assert.Equal(new[] { false, false, false, false, false, false, true, false },
                new[] { page.IsByDate, page.IsBySize, page.IsByYear, page.IsBySubject, page.IsBySender, page.IsByMailId, page.IsByFolder, page.IsByCategory });
            // The folder rule has its own size and unit: 2 GB = 2,147,483,648 bytes, 2 MB =
            // 2,097,152.
            page.FolderSplitSize = 2;
            page.FolderSelectedSizeUnit = "GB";
            Assert.Equal(2L << 30, page.FolderSplitSizeInBytes);
            page.FolderSelectedSizeUnit = "MB";
            Assert.Equal(2L << 20, page.FolderSplitSizeInBytes);
            page.FolderSelectedSizeUnit = "TB";
            Assert.Equal(2L << 40, page.FolderSplitSizeInBytes);

            // Single PST and separate PST per folder exclude each other; splitting by size is
            // allowed with the single option and cleared on switching to separate.
            page.IsSinglePstForAllFolders = true;
            page.IsFolderSplitBySize = true;
            Assert.False(page.IsSeparatePstForEachFolder);
            Assert.True(page.IsFolderSplitSizeEnabled);
            page.IsSeparatePstForEachFolder = true;
            Assert.False(page.IsSinglePstForAllFolders);
            Assert.False(page.IsFolderSplitBySize);
        }

        [Fact]
        public void FetchGivesTheAskedAddressesOnceEachFromTheTickedFolders()
        {
            string dir = NewFolder();
            // Inbox holds two identical messages, so each address occurs twice; Archive holds one
            // more sender.
            string path = Create(dir, "a.pst", root =>
            {
                FolderInfo inbox = root.AddSubFolder("Inbox");
                for (int i = 0; i < 2; i++)
                {
                    var message = new MapiMessage { SenderName = "Ann", SenderEmailAddress = "Ann@Contoso.com" };
                    message.Recipients.Add(Recipient(MapiRecipientType.MAPI_TO, "bob@example.com"));
                    // Carol has no address field, only one inside the angle brackets of her
                    // display name, and is still expected.
                    message.Recipients.Add(Recipient(MapiRecipientType.MAPI_CC, null, "Carol <carol@example.com>"));
                    message.Recipients.Add(Recipient(MapiRecipientType.MAPI_BCC, "dave@example.com"));
                    // A property under a bare tag number holds header lines; erin appears only
                    // there, so the fetch must read that text too.
                    message.Properties[8192031L] = new MapiProperty("From: ann@contoso.com\r\nTo: bob@example.com, erin@example.com\r\n");
                    inbox.AddMessage(message);
                }
                var other = new MapiMessage { SenderEmailAddress = "zed@example.com" };
                root.AddSubFolder("Archive").AddMessage(other);
            });
            var dict = new Dictionary<string, bool>();
            var page = new ViewPageViewModel(new List<PstFile> { File(path) }, dict, dir);
            page.Nodes[0].Children[0].Children.Single(n => n.Name == "Archive").IsSelected = false;
            page.FetchFrom = true;
            page.FetchTo = true;
            page.FetchCc = true;
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<EmailIdItem>();

            // Starts at the store's root, so the method has to walk down into Inbox and Archive
            // itself.
            using (var pst = PersonalStorage.FromFile(path))
                Call<object>(page, "FetchEmailIdsFromFolder", pst, pst.RootFolder, found, path, items);

            // Sorted ordinally for a fixed order; each address comes once and the sender is kept
            // in lower case.
            Assert.Equal(
                new[] { "CC|carol@example.com", "From|ann@contoso.com", "To|bob@example.com", "To|erin@example.com" },
                items.Select(i => i.Source + "|" + i.Email).OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
