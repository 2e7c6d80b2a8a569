/*
 * Checks that, after a reset, the app shows its main page with a Start button, that the sensors
 * button opens the devices page, and that back returns to the main page.
 */
using Xunit;

namespace loadpad.Tests
{
    [Collection("App")]
    public class StartTests
    {
        private readonly AppFixture _app;

        public StartTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        [Fact]
        public void TheMainPageOffersToStartAndOpensTheSensors()
        {
            var main = _app.Run("show");
            Assert.Contains("(MainPageSecondTry)", main);
            Assert.Contains("Button StartButton \"Start\"", main);

            Assert.Contains("(DevicesPage)", _app.Run("tap SensorsButton"));
            Assert.Contains("(MainPageSecondTry)", _app.Run("back"));
        }
    }
}
