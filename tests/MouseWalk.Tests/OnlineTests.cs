/*
 * Drives OnlineClient against FakeServer. FakeServer's handler gets each request's path and parsed
 * JSON body and returns a reply; the server also keeps the requests in order for the assertions.
 * Time comes from the now field through the clock delegate handed to the client, so a test can
 * move it forward. The default handler answers /link with a fixed code and answers any other path
 * with a board. That board's today figure is the sum of the pixels sent for now's Korea day, and
 * it adds a team whenever the body carries an action. xUnit builds a new instance for each test,
 * so each test gets its own Temp.Folder() for the saved files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MouseMileage;
using Xunit;

namespace MouseWalk.Tests
{
    public class OnlineTests
    {
        // Noon in Korea, well outside the quiet window.
        DateTime now = new DateTime(2026, 12, 14, 3, 0, 0, DateTimeKind.Utc);
        readonly string folder = Temp.Folder();

        FakeServer Server()
        {
            return new FakeServer((path, body) =>
            {
                if (path == "/link") return FakeServer.Reply(new { ok = true, code = "482913" });
                var days = (ArrayList)body["days"];
                // DefaultIfEmpty(0) gives a today of 0 when no sent day matches now's Korea day.
                long today = days.Cast<Dictionary<string, object>>().Where(d => (string)d["day"] == SyncSchedule.Day(now)).Select(d => Convert.ToInt64(d["pixels"])).DefaultIfEmpty(0).Sum();
                if (body["action"] != null)
                {
                    var action = (Dictionary<string, object>)body["action"];
                    // The team in the reply echoes the action's id and name, with the sender as
                    // leader and one member.
                    var team = new { id = (string)action["id"], name = (string)action["name"], members = 1, leaderId = (string)body["id"], leaderNickname = "토끼" };
                    return FakeServer.Reply(FakeServer.Board((string)body["id"], now, today, team, new object[] { team }));
                }
                return FakeServer.Reply(FakeServer.Board((string)body["id"], now, today));
            });
        }

        OnlineClient Client(FakeServer server, Func<ILiveConnection> live = null)
        {
            // These figures produce the values checked below: today's 300.25 is sent as 300, and
            // the 700.25 walked before today is sent as first = 700.
            var counter = new DistanceCounter { Total = 1000.5, Today = 300.25, Day = SyncSchedule.Korea(now).Date };
            return new OnlineClient(folder, counter, server, new PlainProtection(), () => now, live);
        }

        [Fact]
        public async Task JoiningSyncsThePendingDaysAndShowsTheRank()
        {
            var server = Server();
            using (var client = Client(server))
            {
                Assert.Equal("—위", client.TodayRankText);
                // The padded nickname is expected to arrive trimmed.
                await client.JoinOrRename("  토끼  ");
                Assert.Null(client.LastError);
                // Joining is expected to send exactly one request.
                var sent = FakeServer.Json.Deserialize<Dictionary<string, object>>(server.Requests.Single().Value);
                Assert.Equal("토끼", sent["nickname"]);
                Assert.Equal(true, sent["replace"]);
                Assert.Equal(700, Convert.ToInt64(sent["first"]));
                var day = (Dictionary<string, object>)((ArrayList)sent["days"])[0];
                Assert.Equal(SyncSchedule.Day(now), day["day"]);
                Assert.Equal(300, Convert.ToInt64(day["pixels"]));
                // The rank text switches from the dash placeholder to the rank found in the
                // reply's board.
                Assert.Equal("2위", client.TodayRankText);
                // An accepted sync leaves no day pending.
                Assert.Empty(client.State.Pending());
            }
            // The saved state comes back enrolled, with the token only in protected form.
            string saved = File.ReadAllText(Path.Combine(folder, "online.xml"));
            var state = new OnlineStore(folder, new PlainProtection()).Load();
            Assert.True(state.Enrolled && state.Registered);
            Assert.DoesNotContain(state.Token, saved);
            // The board reply is also kept in leaderboard.json.
            Assert.True(File.Exists(Path.Combine(folder, "leaderboard.json")));
        }

        [Fact]
        public async Task ATeamActionIsSentAndABadTeamNameIsRefused()
        {
            var server = Server();
            using (var client = Client(server))
            {
                // Before joining there is no account to act for, so the change is refused with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.ChangeTeam("create", "t9", "산책단"));
                await client.JoinOrRename("토끼");
                await Assert.ThrowsAsync<ArgumentException>(() => client.ChangeTeam("create", "t9", "!"));
                // The padded team name is accepted and sent trimmed, as the last request shows.
                Assert.True(await client.ChangeTeam("create", "t9", " 산책단 "));
                var action = (Dictionary<string, object>)FakeServer.Json.Deserialize<Dictionary<string, object>>(server.Requests.Last().Value)["action"];
                Assert.Equal("create", action["kind"]);
                Assert.Equal("산책단", action["name"]);
                // myTeam comes from the board that the fake server built from the action.
                Assert.Equal("t9", client.Board.myTeam.id);
            }
        }

        [Fact]
        public async Task ALivePublishIsSentAndItsBoardApplied()
        {
            var live = new FakeLive();
            using (var client = Client(Server(), () => live))
            {
                await client.JoinOrRename("토끼");
                now = now.AddSeconds(10);
                // 50 more px on top of today's 300 should make the published day total 350.
                client.Record(50);
                await client.Tick();
                string published;
                // Waits up to 5 seconds for the client to hand a message to the live connection.
                Assert.True(live.Sent.TryTake(out published, 5000));
                Assert.Contains("\"type\":\"publish\"", published);
                Assert.Contains("\"pixels\":350", published);

                live.Push(FakeServer.Json.Serialize(FakeServer.Board(client.AccountId, now, 350)));
                // Polls for about 2 seconds, 100 rounds of 20 ms each, and ticks each round so the
                // client can take in the pushed board.
                for (int i = 0; i < 100 && !client.LiveConnected; i++) { await Task.Delay(20); await client.Tick(); }
                Assert.True(client.LiveConnected);
                Assert.Equal(350, client.LivePixels());

                // An error message from the server drops the link.
                live.Push("{\"type\":\"error\",\"code\":\"UNAUTHORIZED\",\"error\":\"인증 실패\"}");
                for (int i = 0; i < 100 && client.LastError == null; i++) { await Task.Delay(20); await client.Tick(); }
                // The error message's text becomes the status shown to the user.
                Assert.Equal("인증 실패", client.Status);
                Assert.False(client.LiveConnected);
            }
        }

        [Fact]
        public async Task ADeviceLinkReturnsTheServersCode()
        {
            var server = Server();
            using (var client = Client(server))
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.LinkDevice("create"));
                await client.JoinOrRename("토끼");
                Assert.Equal("482913", await client.LinkDevice("create"));
                // Join sends one /sync and LinkDevice wraps its /link between two more, so the
                // refused call before joining sent nothing.
                Assert.Equal(new[] { "/sync", "/sync", "/link", "/sync" }, server.Requests.Select(r => r.Key));
            }
        }

        [Fact]
        public async Task ARefusedSyncKeepsTheDaysPendingAndShowsTheServersMessage()
        {
            // This server refuses every request with 503 and an error text.
            var server = new FakeServer((path, body) => FakeServer.Reply(new { ok = false, error = "잠시 후 다시 시도해 주세요." }, HttpStatusCode.ServiceUnavailable));
            using (var client = Client(server))
            {
                await client.JoinOrRename("토끼");
                Assert.Equal("잠시 후 다시 시도해 주세요.", client.LastError);
                Assert.False(client.State.Registered);
                // Today's travel stays as the one pending day, so a later sync can still send it.
                Assert.Single(client.State.Pending());
            }
        }
    }
}
