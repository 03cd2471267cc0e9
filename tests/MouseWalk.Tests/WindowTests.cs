/*
 * Tests the ranking and team windows using a client whose state comes from files. Enrolled saves
 * an OnlineState through OnlineStore, writes a Board payload to leaderboard.json and builds an
 * OnlineClient whose HTTP handler returns null for any request. Each test shows a form and finds
 * its controls by type and button text. The last test checks Ui.ErrorText: Korean text passes
 * through as it is, while an English system message and null both become the same connection hint.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MouseMileage;
using Xunit;

namespace MouseWalk.Tests
{
    public class WindowTests
    {
        static OnlineClient Enrolled(string folder, object board)
        {
            // Id "me" matches the accountId each test passes to Board, which is how the window
            // finds the user's own row.
            var state = new OnlineState { Id = "me", Token = "secret", Nickname = "토끼", Registered = true };
            new OnlineStore(folder, new PlainProtection()).Save(state);
            // Written into the same folder the client is built on, with the shared serializer.
            File.WriteAllText(Path.Combine(folder, "leaderboard.json"), FakeServer.Json.Serialize(board));
            // Any request the client makes gets a null response, so what the windows show depends
            // on the files written above.
            return new OnlineClient(folder, new DistanceCounter(), new FakeServer((p, b) => null), new PlainProtection());
        }

        [Fact]
        public void TheRankingWindowListsTheBoardMarksTheUserAndSwitchesToTeams()
        {
            var client = Enrolled(Temp.Folder(), FakeServer.Board("me", DateTime.UtcNow, 1234));
            using (var form = new RecordsForm(client, true))
            {
                form.Show();
                var grid = form.Controls.OfType<DataGridView>().Single();
                // The other account leads by 500, so it fills row 0; the user's row 1 shows the
                // nickname with " · 나" added and the highlight colour.
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal("다람쥐", grid.Rows[0].Cells[1].Value);
                Assert.Equal("토끼 · 나", grid.Rows[1].Cells[1].Value);
                Assert.Equal(MouseMileage.Appearance.Highlight, grid.Rows[1].DefaultCellStyle.BackColor);

                form.Controls.OfType<ThemeButton>().Single(b => b.Text == "팀 랭킹").PerformClick();
                // After switching, the grid holds the single teamToday entry, its name joined with
                // its member count.
                Assert.Equal("산책단 · 2명", grid.Rows.Cast<DataGridViewRow>().Single().Cells[1].Value);
            }
        }

        [Fact]
        public void TheTeamWindowOffersWhatTheBoardAllows()
        {
            var team = new { id = "t1", name = "산책단", members = 2, leaderId = "me", leaderNickname = "토끼" };
            // The listed team names "me" as leader but myTeam is null, so the user is outside it:
            // create is open, join waits for a selection and leave stays off.
            var outside = Enrolled(Temp.Folder(), FakeServer.Board("me", DateTime.UtcNow, 10, null, new object[] { team }));
            using (var form = new TeamForm(outside, true))
            {
                form.Show();
                Func<string, ThemeButton> button = text => form.Controls.OfType<ThemeButton>().Single(b => b.Text == text);
                Assert.True(button("팀 만들기").Enabled);
                Assert.False(button("선택한 팀 참가").Enabled);
                Assert.False(button("팀 나가기").Enabled);
                form.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                Assert.True(button("선택한 팀 참가").Enabled);
            }
            // With myTeam set to that team, the user is its member and leader, so create turns off
            // and leave and delete turn on.
            var leader = Enrolled(Temp.Folder(), FakeServer.Board("me", DateTime.UtcNow, 10, team, new object[] { team }));
            using (var form = new TeamForm(leader, true))
            {
                form.Show();
                // Delete is enabled only once the window is visible; any refresh after that shows it.
                form.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                Func<string, ThemeButton> button = text => form.Controls.OfType<ThemeButton>().Single(b => b.Text == text);
                Assert.False(button("팀 만들기").Enabled);
                Assert.True(button("팀 나가기").Enabled);
                Assert.True(button("팀 삭제").Enabled);
            }
        }

        [Fact]
        public void ErrorsShowKoreanTextAsItIsAndSystemTextAsTheConnectionHint()
        {
            Assert.Equal("팀을 찾지 못했어요.", Ui.ErrorText("팀을 찾지 못했어요."));
            // The English system message and null, below, both map to the same connection hint.
            Assert.Equal("인터넷 연결을 확인하고 다시 시도해 주세요.", Ui.ErrorText("An error occurred while sending the request."));
            Assert.Equal("인터넷 연결을 확인하고 다시 시도해 주세요.", Ui.ErrorText(null));
        }
    }
}
