/*
 * Checks three HomeViewModel helpers, called by name: which destination folders are rejected, how
 * byte counts are written in 1024-based units, and which files open as stores.
 */
using PstSplit.ViewModels;
using Xunit;
using static PstSplit.Tests.TestStores;

namespace PstSplit.Tests
{
    public class HomeRulesTests
    {
        [Fact]
        public void OnlyAnExistingFolderBelowTheRootIsAValidDestination()
        {
            var home = new HomeViewModel();
            string folder = NewFolder();

            Assert.True(Call<bool>(home, "IsInvalidDestinationPath", Path.GetPathRoot(folder), true));
            Assert.True(Call<bool>(home, "IsInvalidDestinationPath", Path.Combine(folder, "missing"), true));
            Assert.False(Call<bool>(home, "IsInvalidDestinationPath", folder, true));
        }

        [Fact]
        public void FileSizesReadInBinaryUnits()
        {
            var home = new HomeViewModel();

            // 1536 / 1024 = 1.5 KB, 1,048,576 is exactly 1 MB, 2,415,919,104 / 1,073,741,824 =
            // 2.25 GB; under 1024 the count stays in Bytes, and whole values show no decimals.
            Assert.Equal(
                new[] { "500 Bytes", "1.5 KB", "1 MB", "2.25 GB" },
                new long[] { 500, 1536, 1048576, 2415919104 }.Select(n => Call<string>(home, "FormatFileSize", n)));
        }

        [Fact]
        public void AStoreIsValidAndAnyOtherFileIsNot()
        {
            var home = new HomeViewModel();
            string folder = NewFolder();
            string store = Create(folder, "a.pst", root => root.Folder("Inbox", 1));
            string other = Path.Combine(folder, "b.pst");
            System.IO.File.WriteAllText(other, "not a store");

            Assert.True(Call<bool>(home, "IsValidPstFile", store));
            Assert.False(Call<bool>(home, "IsValidPstFile", other));
        }
    }
}
