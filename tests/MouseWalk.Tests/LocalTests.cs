/*
 * Exercises the distance counter and its XML store, the bar's placement against the taskbar, the
 * saved theme and the launch preferences, with files in folders from Temp.Folder().
 * TheThemeChoiceIsKept changes static Appearance state. Its finally block detaches the handler,
 * loads a new folder and sets the plain theme, so later tests do not inherit its choice.
 */
using System;
using System.Drawing;
using System.IO;
using MouseMileage;
using Xunit;

namespace MouseWalk.Tests
{
    public class LocalTests
    {
        [Fact]
        public void TravelIsCountedSavedAndRestored()
        {
            var counter = new DistanceCounter();
            counter.Move(0, 0, DateTime.Today);
            counter.Move(3, 4, DateTime.Today);
            counter.BreakPath();
            counter.Move(100, 100, DateTime.Today);
            counter.Move(106, 108, DateTime.Today);
            // The expected 15 is 5 for the 3-4-5 step from (0,0) to (3,4), nothing for the jump
            // after BreakPath, and 10 for (100,100) to (106,108).
            Assert.Equal(15, counter.Total, 6);

            string path = Path.Combine(Temp.Folder(), "distance.xml");
            var store = new DistanceStore(path);
            // The second save leaves the first save's state as the backup, which the broken-file
            // check below depends on.
            Assert.True(store.Save(counter));
            // The step from (106,108) to (116,108) adds 10, giving the 25 expected after loading.
            counter.Move(116, 108, DateTime.Today);
            Assert.True(store.Save(counter));
            var restored = new DistanceCounter();
            store.Load(restored);
            Assert.Equal(25, restored.Total, 6);
            // Today matches Total because every Move was dated DateTime.Today.
            Assert.Equal(25, restored.Today, 6);

            // A broken main file falls back to the backup that the second save left.
            File.WriteAllText(path, "<mileage><total>-1</total>");
            var fallback = new DistanceCounter();
            store.Load(fallback);
            // The backup holds the first save's 15, not the latest 25.
            Assert.Equal(15, fallback.Total, 6);
        }

        [Fact]
        public void AFileFromAnEarlierDayKeepsTheTotalAndClearsToday()
        {
            string path = Path.Combine(Temp.Folder(), "distance.xml");
            var counter = new DistanceCounter { Total = 50, Today = 20, Day = DateTime.Today.AddDays(-1) };
            new DistanceStore(path).Save(counter);
            var restored = new DistanceCounter();
            new DistanceStore(path).Load(restored);
            Assert.Equal(50, restored.Total);
            // A file saved with yesterday's date is expected to load with the total kept, Today
            // cleared and Day moved to today.
            Assert.Equal(0, restored.Today);
            Assert.Equal(DateTime.Today, restored.Day);

            restored.Move(0, 0, DateTime.Today);
            // This move is 10 px. Today starts at 0, so it ends at 10 whether or not the later
            // date resets it first, and Total is 50 + 10 = 60.
            restored.Move(0, 10, DateTime.Today.AddDays(1));
            Assert.Equal(10, restored.Today);
            Assert.Equal(60, restored.Total);
        }

        [Fact]
        public void TheBarSitsLeftOfTheTrayInsideTheTaskbar()
        {
            var taskbar = new Rectangle(0, 1040, 1920, 40);
            Point at = BarPlacement.Calculate(taskbar, 1700, 0, new Size(208, 32));
            // The expected X is the tray edge 1700 minus the 208 px width minus an 8 px gap, which
            // is 1484. The expected Y of 1044 equals 1040 + (40 − 32) / 2, which centres the bar
            // in the taskbar.
            Assert.Equal(new Point(1700 - 208 - 8, 1044), at);
            // An offset that would push it off the screen stops 4 px inside the taskbar.
            Assert.Equal(4, BarPlacement.Calculate(taskbar, 1700, -5000, new Size(208, 32)).X);
            // The right-hand clamp gives 1920 − 208 − 4 = 1708.
            Assert.Equal(1920 - 208 - 4, BarPlacement.Calculate(taskbar, 1700, 5000, new Size(208, 32)).X);
        }

        [Fact]
        public void TheThemeChoiceIsKept()
        {
            string folder = Temp.Folder();
            Appearance.Load(folder);
            // A folder without a saved choice is expected to give the cute theme.
            Assert.True(Appearance.Cute);
            int raised = 0;
            Action counted = () => raised++;
            Appearance.Changed += counted;
            try
            {
                Appearance.SetCute(false);
                Appearance.SetCute(false);
                // Setting the value it already has must not raise Changed again, so two calls
                // count one event.
                Assert.Equal(1, raised);
                Appearance.Load(folder);
                Assert.False(Appearance.Cute);
                // An unreadable file falls back to the backup written by the next change.
                Appearance.SetCute(true);
                File.WriteAllText(Path.Combine(folder, "appearance.xml"), "broken");
                Appearance.Load(folder);
                // The backup holds the choice from before SetCute(true), which is the plain theme.
                Assert.False(Appearance.Cute);
            }
            finally { Appearance.Changed -= counted; Appearance.Load(Temp.Folder()); Appearance.SetCute(false); }
        }

        [Fact]
        public void LaunchSettingsAreKept()
        {
            string folder = Temp.Folder();
            var first = LaunchPreferences.Load(folder);
            Assert.False(first.Completed);
            Assert.True(first.CheckUpdates);
            first.Save(false);
            first.Save(false);
            var again = LaunchPreferences.Load(folder);
            // Once saved, preferences load as completed, with the update check off as chosen.
            Assert.True(again.Completed);
            Assert.False(again.CheckUpdates);

            // An earlier install with only its distance file skips the first-run dialog.
            string earlier = Temp.Folder();
            File.WriteAllText(Path.Combine(earlier, "distance.xml"), "");
            // Even an empty distance.xml counts as an earlier install.
            Assert.True(LaunchPreferences.Load(earlier).Completed);
        }
    }
}
