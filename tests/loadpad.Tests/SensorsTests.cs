/*
 * Drives the sensors page against simulated insoles named SimLeft, SimRight and SimSix: scanning,
 * selecting, connecting, configuring, renaming, losing and regaining insoles, zeroing, and the
 * background inactivity timeout. ScanAnew brings the page to a freshly scanned list, and Setting
 * changes one value on a settings tab and returns. Tests that change an insole's name, power or
 * data file, or a setting, put it back in a finally block so later tests in the collection meet
 * the same simulators.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace loadpad.Tests
{
    [Collection("App")]
    public class SensorsTests
    {
        private readonly AppFixture _app;

        public SensorsTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        // The sensors page with a list made by a new scan: SimLeft, SimRight, SimSix, none selected.
        private string ScanAnew(bool open = true)
        {
            // Callers already on the sensors page pass false, so the button is not tapped again.
            if (open)
            {
                _app.Run("tap SensorsButton");
            }
            // Remove all stops a running scan (the first open's), but an insole that scan heard meanwhile can still be
            // added after the list was cleared, ahead of the others: it is removed again, the scan being stopped by then.
            if (_app.Run("tap Remove all", "tap Ok", "wait 1").Contains("Row "))
            {
                _app.Run("tap Remove all", "tap Ok", "wait 1");
            }
            return _app.Run("tap Scan", "wait 1");
        }

        private void Setting(string tab, string command, string check = null)
        {
            // The tab is read first so that, given a check, the command runs only when that text
            // is absent: with "UsePressureSwitch on" the switch is flipped only when it is off,
            // and without a check the command always runs.
            var page = _app.Run("tap SettingsButton", "tap " + tab);
            if (check == null || !page.Contains(check))
            {
                _app.Run(command);
            }
            _app.Run("back");
        }

        [Fact]
        public void ScanConnectTwoInsolesAndGoLive()
        {
            // The first open scans by itself; each scan is stopped before the list is cleared, so that no insole it
            // heard meanwhile is added after the removal.
            _app.Run("tap SensorsButton", "tap Scan", "wait 1");
            Assert.DoesNotContain("Row ", _app.Run("tap Remove all", "tap Ok", "wait 1"));
            // The list comes from a scan tapped twice with a second between; nothing is selected
            // yet, so Connect is disabled.
            var list = _app.Run("tap Scan", "wait 1", "tap Scan", "wait 1");
            Assert.Contains("Row \"SimLeft\"", list);
            Assert.Contains("Row \"SimSix\"", list);
            Assert.Contains("Button \"Connect\" (disabled)", list);
            // A selected insole removed with the others leaves nothing to connect.
            Assert.Contains("Button \"Connect\" (disabled)", _app.Run("tap unchecked.png", "tap Remove all", "tap Ok", "wait 1"));
            _app.Run("tap Scan", "wait 1");

            // Two taps on unchecked.png select two rows, which connect as SimLeft and SimRight;
            // SimSix stays unselected and has no force label on the main page.
            var connected = _app.Run("tap unchecked.png", "tap unchecked.png", "tap Connect", "wait 3");
            Assert.Contains("Row \"SimLeft (Left) | connected\"", connected);
            Assert.Contains("Row \"SimRight (Right) | connected\"", connected);
            Assert.Contains("BusyIndicator idle", connected);

            var main = _app.Run("tap Start");
            Assert.Contains("(MainPageSecondTry)", main);
            Assert.Contains("Label SimLeftForce", main);
            Assert.Contains("Label SimRightForce", main);
            Assert.DoesNotContain("SimSixForce", main);
        }

        [Fact]
        public void TheConfigurationAndTheConnectionAreBackAfterARestart()
        {
            Setting("Basic", "toggle UsePressureSwitch", "UsePressureSwitch on");
            ScanAnew();
            // The colour box tap and Label#9 choose the colour the screen shows as #FF00FF66,
            // which has to survive the restart along with the area name Heel and value 12.5.
            var config = _app.Run("tap unchecked.png", "tap unchecked.png", "tap Connect", "wait 3", "tap Configure", "tap TotalColorBoxView", "tap Label#9", "back");
            Assert.Contains("BoxView TotalColorBoxView #FF00FF66", config);
            _app.Run("tap AreasButton", "type Entry#1 Heel", "type Entry#2 12.5", "tap 1", "tap Label#5", "back", "back", "back", "tap Start");

            // A new process starts with its statics fresh.
            MainPageSecondTry.FirstAppRun = true;
            var start = _app.Restart();
            Assert.Contains("StackLayout AutoconnectLayout", start);
            Assert.Contains("Label \"SimRight\"", start);
            // After the restart, one Connect on the autoconnect layout brings both insoles back
            // live.
            var live = _app.Run("tap Connect", "wait 3");
            Assert.Contains("Label SimLeftForce", live);
            Assert.Contains("Label SimRightForce", live);

            Assert.Contains("BoxView TotalColorBoxView #FF00FF66", _app.Run("tap SensorsButton", "tap Configure"));
            var areas = _app.Run("tap AreasButton");
            Assert.Contains("Entry \"Heel\"", areas);
            Assert.Contains("Entry \"12.5\"", areas);
            Assert.Contains("BoxView #FFCCFF00", areas);
            _app.Run("back", "back", "back");
            // Switches pressure back off for the tests that follow.
            Setting("Basic", "toggle UsePressureSwitch", "UsePressureSwitch off");
        }

        [Fact]
        public void RenamingReachesTheInsole()
        {
            ScanAnew();
            // "#3" picks the third row, SimSix.
            _app.Run("tap unchecked.png#3", "tap Connect", "wait 3", "tap Configure#3", "tap Rename", "type NewInsoleName SixRenamed", "tap Save", "back");
            try
            {
                Assert.Contains("Row \"SixRenamed\"", ScanAnew(false));
            }
            finally
            {
                // Renames the insole back to SimSix even when the assert fails, since other tests
                // find rows by that name.
                _app.Run("tap unchecked.png#3", "tap Connect", "wait 3", "tap Configure#3", "tap Rename", "type NewInsoleName SimSix", "tap Save", "back", "back");
            }
        }

        [Fact]
        public void AnInsoleThatIsOffIsTriedUntilItIsOnAndALostOneReconnects()
        {
            ScanAnew();
            try
            {
                // With SimRight off, SimLeft connects while SimRight and SimSix stay unconnected
                // and the busy indicator stays busy.
                var s = _app.Run("insole SimRight off", "tap unchecked.png", "tap unchecked.png", "tap unchecked.png", "tap Connect", "wait 5");
                Assert.Contains("Row \"SimLeft (Left) | connected\"", s);
                Assert.Contains("Row \"SimRight\"", s);
                Assert.Contains("Row \"SimSix\"", s);
                Assert.Contains("BusyIndicator busy", s);

                // Once SimRight is on, both remaining insoles connect and the indicator goes idle.
                s = _app.Run("insole SimRight on", "wait 5");
                Assert.Contains("Row \"SimRight (Right) | connected\"", s);
                Assert.Contains("Row \"SimSix | connected\"", s);
                Assert.Contains("BusyIndicator idle", s);

                // One switched off after connecting is tried again, and connects once it is on.
                Assert.DoesNotContain("SimSix | connected", _app.Run("insole SimSix off", "wait 1"));
                Assert.Contains("Row \"SimSix | connected\"", _app.Run("insole SimSix on", "wait 3"));
            }
            finally
            {
                // Powers both insoles on again whatever the outcome.
                _app.Run("insole SimRight on", "insole SimSix on", "back");
            }
        }

        [Fact]
        public void ZeroTakesTheUnloadedForcesOffOrFails()
        {
            // SimLeft stands unloaded at first (20/30/40 N), then loaded (100/110/127 N).
            var data = Path.Combine(Path.GetDirectoryName(_app.Devices), "walk-left.txt");
            // One unloaded line of 20, 30 and 40 N followed by 600 loaded lines; the fixture is
            // reset after the file is written.
            File.WriteAllLines(data, Enumerable.Repeat("100 110 127", 600).Prepend("20 30 40"));
            try
            {
                _app.Reset();
                ScanAnew();
                _app.Run("tap unchecked.png", "tap Connect", "wait 3", "tap Start");
                var zeroed = _app.Run("tap ZeroButton", "tap Ok", "wait 1");
                // A successful zero leaves the main page at its Start button and raises no alert.
                Assert.Contains("Button StartButton \"Start\"\n", zeroed);
                Assert.DoesNotContain("alert", zeroed);
                Assert.Contains("Label \"247.3 N\"", _app.Run("tap StartButton", "tap Start stream", "wait 2"));

                _app.Run("tap StartButton", "wait 1", "tap No");
                // Switching the insole off right after tapping Zero makes the unloading fail, and
                // the wait leaves time for the app to report it.
                Assert.Contains("Unloading failed", _app.Run("tap ZeroButton", "insole SimLeft off", "tap Ok", "wait 6"));
            }
            finally
            {
                // Dismisses the failure alert, powers the insole on and copies the example data
                // file back for other tests.
                _app.Run("answer Ok", "insole SimLeft on");
                File.Copy(Path.Combine(AppContext.BaseDirectory, "example", "walk-left.txt"), data, true);
            }
        }

        [Fact]
        public void InactivityInTheBackgroundDisconnects()
        {
            // The time is in minutes: a short while in the background keeps the insoles, with 0 they go at once.
            Setting("Advanced", "type InactivityTimeBox 1");
            try
            {
                ScanAnew();
                // pause and resume send the app to the background and back; 2 s is under the 1
                // minute limit, so SimLeft stays connected.
                _app.Run("tap unchecked.png", "tap Connect", "wait 3", "tap Start", "pause", "wait 2", "resume", "wait 1");
                Assert.Contains("Row \"SimLeft (Left) | connected\"", _app.Run("tap SensorsButton"));
                _app.Run("back");
                Setting("Advanced", "type InactivityTimeBox 0");
                _app.Run("pause", "wait 1", "resume");
                Assert.DoesNotContain("Row \"SimLeft (Left) | connected\"", _app.Run("tap SensorsButton"));
                _app.Run("back");
            }
            finally
            {
                // Restores the 60 minute timeout even when an assert fails.
                Setting("Advanced", "type InactivityTimeBox 60");
            }
        }
    }
}
