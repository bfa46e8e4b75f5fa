/*
 * Checks the private filtering and naming rules of the splitting view model one rule at a time, by
 * building a splitter from a SplitOptions and calling its non-public methods through reflection.
 * Each test sets only the option flags its rule reads, gives the view model a fresh temporary
 * folder as destination, and passes MapiMessage or FolderInfo values built in memory. The
 * item-type and folder-skip tests also create a real store so that the rules can read folder names
 * and container classes. The naming test asserts file-name patterns rather than exact names,
 * because the expected names carry a timestamp.
 */
using System.Text.RegularExpressions;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PstSplit.Models;
using PstSplit.ViewModels;
using Xunit;
using static PstSplit.Tests.TestStores;

namespace PstSplit.Tests
{
    public class SplitRulesTests
    {
        /// <summary>
        /// Prepends the message to any further arguments so that the array matches the private
        /// rule's parameter order (message first, then years or a folder), and unboxes the rule's
        /// bool result.
        /// </summary>
        private static bool Keeps(SplittingViewModel split, string rule, MapiMessage message, params object[] more) =>
            Call<bool>(split, rule, new object[] { message }.Concat(more).ToArray());

        [Fact]
        public void DateAndYearRulesCompareWholeDaysAndInclusiveYears()
        {
            // The 23:59 delivery time on March 5 shows that the single-date rule compares calendar
            // days, not instants. This message sets only DeliveryTime, while the next one sets
            // only ClientSubmitTime, so together they cover both date sources.
            var lateOnMarch5 = new MapiMessage { DeliveryTime = new DateTime(2024, 3, 5, 23, 59, 0) };
            var submittedMarch6 = new MapiMessage { ClientSubmitTime = new DateTime(2024, 3, 6, 8, 0, 0) };
            var undated = new MapiMessage();

            var oneDay = new SplitOptions { IsByDate = true, SingleDate = new DateTime(2024, 3, 5) }.Splitter(NewFolder());
            Assert.True(Keeps(oneDay, "IsMessageInDateFilter", lateOnMarch5));
            Assert.False(Keeps(oneDay, "IsMessageInDateFilter", submittedMarch6));
            // A message with neither time set is expected to be dropped rather than to throw.
            Assert.False(Keeps(oneDay, "IsMessageInDateFilter", undated));

            // The range starts at noon on March 6, yet the 08:00 submission on that day is kept,
            // so the expected behaviour is that the start bound is compared by date only.
            var range = new SplitOptions { IsByDate = true, StartDate = new DateTime(2024, 3, 6, 12, 0, 0), EndDate = new DateTime(2024, 3, 7) }.Splitter(NewFolder());
            Assert.True(Keeps(range, "IsMessageInDateFilter", submittedMarch6));
            Assert.False(Keeps(range, "IsMessageInDateFilter", lateOnMarch5));

            var years = new SplitOptions { IsByYear = true, FromYear = 2023, ToYear = 2024 }.Splitter(NewFolder());
            // The year bounds are passed to the rule as arguments as well as set in the options;
            // both ends are inclusive, since 2024 falls in 2023–2024 but not in 2020–2023.
            Assert.True(Keeps(years, "IsMessageInYearRangeFilter", lateOnMarch5, 2023, 2024));
            Assert.False(Keeps(years, "IsMessageInYearRangeFilter", lateOnMarch5, 2020, 2023));
            // Even the widest range of 1 to 9999 rejects an undated message.
            Assert.False(Keeps(years, "IsMessageInYearRangeFilter", undated, 1, 9999));
        }

        [Fact]
        public void SubjectAndSenderRulesMatchAnyTerm()
        {
            // Terms are split on semicolons and line breaks and trimmed, so this text gives
            // "invoice" and "budget review". Both test subjects differ in case from their terms,
            // so matching is expected to ignore case.
            var subject = new SplitOptions { IsBySubject = true, SubjectText = "invoice;\r\nbudget review" }.Splitter(NewFolder());
            Assert.True(Keeps(subject, "IsMessageInSubjectFilter", new MapiMessage { Subject = "RE: Fwd: FW: Budget Review" }));
            Assert.True(Keeps(subject, "IsMessageInSubjectFilter", new MapiMessage { Subject = "Invoice 42" }));
            Assert.False(Keeps(subject, "IsMessageInSubjectFilter", new MapiMessage { Subject = "Lunch" }));

            var sender = new SplitOptions { IsBySender = true, SenderText = "contoso.com, lee" }.Splitter(NewFolder());
            Assert.True(Keeps(sender, "IsMessageInSenderFilter", new MapiMessage { SenderEmailAddress = "ann@Contoso.com" }, (FolderInfo)null));
            Assert.True(Keeps(sender, "IsMessageInSenderFilter", new MapiMessage { SenderName = "Ann Lee", SenderEmailAddress = "ann@example.com" }, (FolderInfo)null));
            Assert.False(Keeps(sender, "IsMessageInSenderFilter", new MapiMessage { SenderName = "Bob", SenderEmailAddress = "bob@example.com" }, (FolderInfo)null));
            // A term that appears only in the subject does not count as a sender match.
            Assert.False(Keeps(sender, "IsMessageInSenderFilter", new MapiMessage { Subject = "For lee@example.com", SenderName = "Bob", SenderEmailAddress = "bob@example.com" }, (FolderInfo)null));
            // The sender address here is an Exchange-style value, so this match can only come from
            // SenderSmtpAddress.
            Assert.True(Keeps(sender, "IsMessageInSenderFilter", new MapiMessage { Subject = "Hi", SenderEmailAddress = "/O=CONTOSO/CN=ANN", SenderSmtpAddress = "ann@contoso.com" }, (FolderInfo)null));
        }

        [Fact]
        public void MailIdRulesMatchTheSenderOrRecipientsOfTheirKindAndCsvAddressesEither()
        {
            var message = new MapiMessage { SenderSmtpAddress = "ann@contoso.com" };
            message.Recipients.Add(Recipient(MapiRecipientType.MAPI_TO, "bob@example.com"));
            // The CC recipient has no EmailAddress, only a display name in "Name <address>" form,
            // so the test expects the address to be read from inside the angle brackets.
            message.Recipients.Add(Recipient(MapiRecipientType.MAPI_CC, null, "Carol <carol@example.com>"));
            message.Recipients.Add(Recipient(MapiRecipientType.MAPI_BCC, "dave@example.com"));

            // Builds a fresh splitter for each rule string, so no state carries over between
            // assertions.
            bool Matches(string rules) => Keeps(new SplitOptions { IsByMailId = true, MailIdText = rules }.Splitter(NewFolder()), "IsMessageInMailIdFilter", message);

            Assert.True(Matches("From|ANN@contoso.com"));
            Assert.True(Matches("To|bob@example.com"));
            Assert.True(Matches("CC|carol@example.com"));
            Assert.True(Matches("BCC|dave@example.com"));
            // Entries separated by ";" are alternatives: the failing From entry does not stop the
            // matching To entry.
            Assert.True(Matches("From|zed@example.com; To|bob@example.com"));
            Assert.False(Matches("To|carol@example.com"));
            Assert.False(Matches("From|bob@example.com"));
            // An entry without a "Kind|" prefix matches nothing, even though bob is a To
            // recipient.
            Assert.False(Matches("bob@example.com"));
            // CSV entries match the sender or a recipient of any type, so carol (CC) and ann
            // (sender) both match, while an address absent from the message does not.
            Assert.True(Matches("CSV|frank@example.org, CSV|carol@example.com"));
            Assert.True(Matches("CSV|ann@contoso.com"));
            Assert.False(Matches("CSV|frank@example.org"));
        }

        [Fact]
        public void ItemTypeRuleUsesTheMessageClassThenTheFolderClass()
        {
            string dir = NewFolder();
            using var pst = PersonalStorage.Create(Path.Combine(dir, "a.pst"), FileFormatVersion.Unicode);
            FolderInfo contacts = pst.RootFolder.AddSubFolder("People");
            contacts.ChangeContainerClass("IPF.Contact");
            var split = new SplitOptions { IsByCategory = true, IncludeMail = true, IncludeCalendar = true, IncludeContact = true }.Splitter(dir);

            bool KeptAs(string type, string messageClass)
            {
                // The category rule reads the category currently being written from this private
                // field. Setting it here stands in for the loop that would normally assign it for
                // each output file.
                SetField(split, "_activeCategoryOutput", type);
                return Keeps(split, "IsMessageInCategoryFilter", new MapiMessage { MessageClass = messageClass }, contacts);
            }

            // Meeting requests count as Calendar, not as Mail, and a suffixed class such as
            // IPM.Note.SMIME still counts as Mail.
            Assert.True(KeptAs("Calendar", "IPM.Schedule.Meeting.Request"));
            Assert.False(KeptAs("Mail", "IPM.Appointment"));
            Assert.True(KeptAs("Mail", "IPM.Note.SMIME"));
            Assert.False(KeptAs("Mail", "IPM.StickyNote"));
            // IPM.Document has no class of its own, so the type comes from the folder's
            // IPF.Contact container class: Contact is kept and Mail is not.
            Assert.True(KeptAs("Contact", "IPM.Document"));
            Assert.False(KeptAs("Mail", "IPM.Document"));
        }

        [Fact]
        public void DeletedAndJunkFoldersAreSkippedByNameOrPathOnlyWhenAsked()
        {
            string dir = NewFolder();
            using var pst = PersonalStorage.Create(Path.Combine(dir, "a.pst"), FileFormatVersion.Unicode);
            FolderInfo deleted = pst.RootFolder.AddSubFolder("Deleted Items");
            FolderInfo underDeleted = deleted.AddSubFolder("Old");
            FolderInfo junk = pst.RootFolder.AddSubFolder("Junk E-mail");
            FolderInfo inbox = pst.RootFolder.AddSubFolder("Inbox");
            // The node paths start with the store file name, so the expected skip does not depend
            // on the store's display name.
            var deletedNode = new SourceNode { FolderPath = @"a.pst\Deleted Items" };
            var oldNode = new SourceNode { FolderPath = @"a.pst\Deleted Items\Old" };
            var junkNode = new SourceNode { FolderPath = @"a.pst\Junk E-mail" };
            var inboxNode = new SourceNode { FolderPath = @"a.pst\Inbox" };

            var skipBoth = new SplitOptions { SkipDeletedItems = true, SkipJunkFolder = true }.Splitter(dir);
            Assert.True(Call<bool>(skipBoth, "ShouldSkipFolder", deletedNode, deleted));
            // A folder below Deleted Items is also skipped, which the expected result ties to its
            // path rather than its own name, "Old".
            Assert.True(Call<bool>(skipBoth, "ShouldSkipFolder", oldNode, underDeleted));
            Assert.True(Call<bool>(skipBoth, "ShouldSkipFolder", junkNode, junk));
            Assert.False(Call<bool>(skipBoth, "ShouldSkipFolder", inboxNode, inbox));

            var skipDeleted = new SplitOptions { SkipDeletedItems = true }.Splitter(dir);
            // Junk is kept when only SkipDeletedItems is set, so each folder kind is skipped only
            // by its own flag.
            Assert.False(Call<bool>(skipDeleted, "ShouldSkipFolder", junkNode, junk));
            Assert.True(Call<bool>(skipDeleted, "ShouldSkipFolder", oldNode, underDeleted));
        }

        [Fact]
        public void OutputNamesCarryTheSourceTheTypeOrFolderAndThePart()
        {
            // Only the parent exists at this point; the later Directory.Exists check expects the
            // splitter or the path methods to create "out".
            string destination = Path.Combine(NewFolder(), "out");
            var split = new SplitOptions().Splitter(destination);
            string source = Path.Combine(NewFolder(), "archive.pst");

            string plain = Call<string>(split, "GetOutputPstPath", source, 2);
            string typed = Call<string>(split, "GetCategoryOutputPstPath", source, "Mail", 1);
            string folder = Call<string>(split, "GetFolderOutputPstPath", source, "Q1/Q2", 3);

            Assert.True(Directory.Exists(destination));
            Assert.All(new[] { plain, typed, folder }, p => Assert.Equal(destination, Path.GetDirectoryName(p)));
            // The names expected below are the source name without its extension, then a label, an
            // eight-digit and a six-digit group, and "_PartN" taken from the last argument.
            Assert.Matches(@"^archiveSplitFile_\d{8}_\d{6}_Part2\.pst$", Path.GetFileName(plain));
            // The typed name places the type between underscores and expects one more three-digit
            // group before the part number.
            Assert.Matches(@"^archive_Mail_SplitFile_\d{8}_\d{6}_\d{3}_Part1\.pst$", Path.GetFileName(typed));
            // The slash in "Q1/Q2" is expected to become an underscore, so a nested folder name
            // yields one valid file name.
            Assert.Matches(@"^archive_Q1_Q2_\d{8}_\d{6}_Part3\.pst$", Path.GetFileName(folder));
        }
    }
}
