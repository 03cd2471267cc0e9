/*
 * Checks the rules under online ranking without a server. It covers which day totals OnlineState
 * still owes the server, how Korea's day and week follow from UTC, the quiet window around Korea's
 * midnight, and OnlineStore's fall back to its backup file.
 */
using System;
using System.IO;
using System.Linq;
using MouseMileage;
using Xunit;

namespace MouseWalk.Tests
{
    public class RuleTests
    {
        [Fact]
        public void PendingDaysAreTheChangedOnesOldestFirstAtMostSixty()
        {
            var start = new DateTime(2026, 10, 1, 3, 0, 0, DateTimeKind.Utc);
            var state = new OnlineState { Legacy = 5 };
            // Seventy days with 10.7 each, one day apart.
            for (int i = 0; i < 70; i++) state.Add(10.7, start.AddDays(i));
            var pending = state.Pending();
            // Only the 60 oldest are pending, and each day's 10.7 is sent as 10.
            Assert.Equal(60, pending.Length);
            Assert.Equal("2026-10-01", pending[0].day);
            Assert.Equal(10, pending[0].pixels);
            state.Accept(pending);
            // Accepting the first 60 leaves the other 10 pending.
            Assert.Equal(10, state.Pending().Length);
            state.Accept(state.Pending());
            Assert.Empty(state.Pending());

            // More travel on an accepted day sends that day's whole total again.
            state.Add(0.5, start);
            // The first day now holds 11.2, so its whole total of 11 is pending again, not just
            // the 0.5 added.
            Assert.Equal(new[] { 11L }, state.Pending().Select(p => p.pixels));
            // The 0.5 inside Floor is the extra travel added above, not a rounding term: the total
            // is legacy 5 plus the floored sum of all travel.
            Assert.Equal(5 + (long)Math.Floor(70 * 10.7 + 0.5), state.Total);
        }

        [Fact]
        public void TheRankingDayAndWeekAreKoreas()
        {
            // Sunday 15:30 UTC is Monday 00:30 in Korea.
            var utc = new DateTime(2026, 12, 13, 15, 30, 0, DateTimeKind.Utc);
            // Adding 9 hours to 15:30 UTC gives 00:30 on a Monday in Korea, so the day and the
            // week start are the same date. Thirty-one minutes earlier it is still Sunday there,
            // and the week start is a week before.
            Assert.Equal("2026-12-14", SyncSchedule.Day(utc));
            Assert.Equal("2026-12-14", SyncSchedule.Monday(utc));
            Assert.Equal("2026-12-07", SyncSchedule.Monday(utc.AddMinutes(-31)));

            var state = new OnlineState();
            state.Add(100, utc.AddDays(-1));
            state.Add(40, utc);
            Assert.Equal(40, state.Today(utc));
            Assert.Equal(40, state.Week(utc));
            // The 100 belongs to the earlier week; adding today's 40 gives the 140 walked in the
            // two days.
            Assert.Equal(140, state.Week(utc.AddMinutes(-31)) + state.Today(utc));
        }

        [Fact]
        public void AutomaticSyncsWaitOutTheQuietMinutesAroundKoreasMidnight()
        {
            var midnight = new DateTime(2026, 12, 13, 15, 0, 0, DateTimeKind.Utc);
            // Midnight in Korea is 15:00 UTC. Automatic syncs are blocked from 60 s before it up
            // to 59 s after it: −61 s and +60 s are allowed, while −60 s and +59 s are not.
            Assert.True(SyncSchedule.AutomaticAllowed(midnight.AddSeconds(-61)));
            Assert.False(SyncSchedule.AutomaticAllowed(midnight.AddSeconds(-60)));
            Assert.False(SyncSchedule.AutomaticAllowed(midnight.AddSeconds(59)));
            Assert.True(SyncSchedule.AutomaticAllowed(midnight.AddSeconds(60)));
            // Inside the window the next allowed time is one minute past midnight; outside it, the
            // time is returned unchanged.
            Assert.Equal(midnight.AddMinutes(1), SyncSchedule.NextAllowed(midnight.AddSeconds(-30)));
            Assert.Equal(midnight.AddMinutes(1), SyncSchedule.NextAllowed(midnight.AddSeconds(30)));
            Assert.Equal(midnight.AddHours(1), SyncSchedule.NextAllowed(midnight.AddHours(1)));
        }

        [Fact]
        public void TheStoreRefusesABrokenFileAndFallsBackToItsBackup()
        {
            string folder = Temp.Folder();
            var store = new OnlineStore(folder, new PlainProtection());
            // An empty folder loads as null.
            Assert.Null(store.Load());
            var state = new OnlineState { Id = "a", Token = "t", Nickname = "토끼", Legacy = 7 };
            state.Add(12.5, DateTime.UtcNow);
            store.Save(state);
            state.Nickname = "다람쥐";
            // The second save leaves the state with the first nickname as the backup.
            store.Save(state);
            File.WriteAllText(Path.Combine(folder, "online.xml"), "<online><legacy>x</legacy></online>");
            var loaded = store.Load();
            // The non-numeric legacy makes the main file unreadable, so the backup's nickname
            // comes back.
            Assert.Equal("토끼", loaded.Nickname);
            Assert.Equal("t", loaded.Token);
            // The day's 12.5 comes back without rounding.
            Assert.Equal(12.5, loaded.Days.Values.Single());
            File.WriteAllText(Path.Combine(folder, "online.xml.bak"), "");
            // With both files unreadable, Load gives null.
            Assert.Null(store.Load());
        }
    }
}
