using seltevan.ViewModel;
using Xunit;

namespace seltevan.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Locator()
        {
            using (var home = new TempHome())
            {
                var locator = new ViewModelLocator();
                Assert.NotNull(locator.Eula);
                Assert.NotNull(locator.Navigation);
            }
        }
    }
}
