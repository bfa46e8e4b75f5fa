/*
 * Checks that MainViewModel opens on a HomeViewModel and that a splitting page's HomeCommand puts
 * back that same HomePage instance, not a new one.
 */
using PstSplit.ViewModels;
using Xunit;

namespace PstSplit.Tests
{
    public class NavigationTests
    {
        [Fact]
        public void StartShowsTheHomePageAndHomeReturnsToItAfterASplit()
        {
            var main = new MainViewModel();
            Assert.IsType<HomeViewModel>(main.CurrentView);
            var split = new SplitOptions { IsBySize = true }.Splitter(TestStores.NewFolder());
            main.CurrentView = split;

            split.HomeCommand.Execute(null);

            Assert.Same(main.HomePage, main.CurrentView);
        }
    }
}
