/*
 * Provides a team window that creates, joins, leaves or deletes a team through an OnlineClient,
 * plus a confirmation dialog for deletion. TeamForm reads client.Board for the team list and the
 * user's own team. RefreshState recomputes labels and button states and runs on client Changed
 * events, on a 200 ms timer, on list selection changes and after each team change. The list itself
 * is rebuilt only when the Board reference differs from the one last shown. Every button action
 * goes through Mutate, except refresh, and delete first requires an OK from TeamDeleteForm shown
 * modally.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MouseMileage {
    public sealed class TeamForm : AppWindow {
        private readonly OnlineClient client;
        private readonly Label heading, current, nameLabel, listLabel, rules, error;
        private readonly TextBox name;
        private readonly ListBox list;
        private readonly ThemeButton create, join, leave, delete;
        private readonly RefreshButton refresh;
        /// <summary>
        /// Ticking every 200 ms keeps the spinner turning and the refresh button's cooldown state
        /// current even when the client raises no Changed event.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 200 };
        /// <summary>
        /// Holds the Board object last copied into the list. It is compared by reference, so
        /// replacing the board triggers a rebuild, and setting this to null forces one.
        /// </summary>
        private BoardReply shownBoard;
        /// <summary>
        /// Holds the message from the last failed team change. It takes precedence over
        /// client.LastError in the error label and is cleared when a change starts or the user
        /// refreshes manually.
        /// </summary>
        private string localError;
        /// <summary>
        /// Lets the ListBox show name and member count through ToString while keeping the TeamInfo,
        /// whose id the join handler sends.
        /// </summary>
        private sealed class TeamItem {
            public TeamInfo Info;
            public override string ToString() { return Info.name + "  ·  " + Info.members + "명"; }
        }
        /// <summary>
        /// In preview mode the timer is not started and no sync runs on Shown, so the window only
        /// renders the client's current state.
        /// </summary>
        public TeamForm(OnlineClient client, bool preview = false) : base("팀", 440, 564) {
            this.client = client;
            heading = Ui.Label("", 24, 19, 328, 32, 16, true); Controls.Add(heading);
            current = Ui.Label("", 24, 61, 392, 57, 9.5F, false, true); Controls.Add(current);
            nameLabel = Ui.Label("", 24, 129, 392, 25, 9.5F); Controls.Add(nameLabel);
            name = new TextBox { Bounds = new Rectangle(24, 161, 264, 31), MaxLength = 20 }; Controls.Add(name);
            create = Ui.Button("", 304, 159, 112, 36, true); create.Click += async delegate {
                // A new team gets a fresh GUID in "N" format (32 hex digits, no hyphens) as its
                // id, along with the typed name.
                await Mutate("create", Guid.NewGuid().ToString("N"), name.Text);
            }; Controls.Add(create);
            listLabel = Ui.Label("", 24, 215, 392, 25, 9.5F); Controls.Add(listLabel);
            list = new ListBox { Bounds = new Rectangle(24, 248, 392, 124), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            list.SelectedIndexChanged += delegate { RefreshState(); }; Controls.Add(list);
            rules = Ui.Label("", 24, 387, 392, 65, 9f, false, true); Controls.Add(rules);
            error = Ui.Label("", 24, 457, 392, 38, 9F, false, true); Controls.Add(error);
            leave = Ui.Button("", 24, 512, 118, 34); leave.Click += async delegate {
                TeamInfo mine = client.Board == null ? null : client.Board.myTeam;
                if (mine != null) await Mutate("leave", mine.id, null);
            }; Controls.Add(leave);
            delete = Ui.Button("", 154, 512, 118, 34); delete.Click += async delegate {
                TeamInfo mine = client.Board == null ? null : client.Board.myTeam;
                // Checking Busy and leadership here keeps the prompt from appearing when Mutate
                // would ignore the request or the user cannot delete the team.
                if (client.Busy || mine == null || mine.leaderId != client.AccountId) return;
                using (TeamDeleteForm prompt = new TeamDeleteForm(mine.name)) {
                    if (prompt.ShowDialog(this) != DialogResult.OK) return;
                    await Mutate("delete", mine.id, null);
                }
            }; Controls.Add(delete);
            join = Ui.Button("", 282, 512, 134, 34, true); join.Click += async delegate {
                TeamItem t = list.SelectedItem as TeamItem;
                if (t != null) await Mutate("join", t.Info.id, null);
            }; Controls.Add(join);
            refresh = new RefreshButton { Bounds = new Rectangle(370, 18, 46, 38), AccessibleName = "목록 새로고침" };
            refresh.Click += async delegate { localError = null; await client.Sync(true); }; Controls.Add(refresh);
            // The handler is removed on close so the client no longer calls RefreshState on a
            // closed form; the timer is disposed there too.
            this.client.Changed += RefreshState;
            FormClosed += delegate { this.client.Changed -= RefreshState; timer.Dispose(); };
            timer.Tick += delegate { RefreshState(); };
            if (!preview) timer.Start();
            Shown += async delegate { if (!preview) await client.Sync(true); };
            ApplyAppearance();
        }

        protected override void ApplyTheme() {
            Text = heading.Text = Appearance.Choose("팀 만들기 / 참가", "산책 모임");
            nameLabel.Text = Appearance.Choose("새 팀 이름", "새 모임 이름");
            listLabel.Text = Appearance.Choose("참가할 팀 선택", "함께 걸을 모임을 골라요");
            create.Text = Appearance.Choose("팀 만들기", "모임 만들기");
            join.Text = Appearance.Choose("선택한 팀 참가", "모임 참가하기");
            leave.Text = Appearance.Choose("팀 나가기", "모임 나가기");
            delete.Text = Appearance.Choose("팀 삭제", "모임 삭제");
            rules.Text = Appearance.Choose(
                "참가 이후 늘어난 거리만 합산하며, 개인 기록은 유지됩니다.\n방장이 나가면 먼저 가입한 멤버에게 방장이 넘어갑니다.\n마지막 멤버가 나가면 팀도 삭제됩니다.",
                "모임에 온 뒤 걸은 거리만 모아요. 내 기록은 늘 남아요.\n방장이 나가면 먼저 온 친구가 새 방장이 돼요.\n마지막 친구가 떠나면 모임도 사라져요.");
            list.BackColor = Appearance.Paper;
            // Clearing shownBoard makes the following RefreshState rebuild the list even if the
            // board has not changed.
            shownBoard = null;
            RefreshState();
        }

        /// <summary>
        /// Returns at once while the client is busy, so repeated clicks do not start overlapping
        /// requests. A false result takes the client's LastError, and a thrown exception takes its
        /// message; success clears the name box.
        /// </summary>
        private async Task Mutate(string kind, string id, string teamName) {
            if (client.Busy) return;
            localError = null;
            try {
                bool ok = await client.ChangeTeam(kind, id, teamName);
                if (ok) name.Clear(); else localError = client.LastError;
            } catch (Exception exception) { localError = exception.Message; }
            // The form can close while the request is awaited, so state is refreshed only if it
            // still exists.
            if (!IsDisposed) RefreshState();
        }
        private void RefreshState() {
            if (IsDisposed) return;
            BoardReply board = client.Board;
            TeamInfo mine = board == null ? null : board.myTeam;
            if (!ReferenceEquals(shownBoard, board)) {
                // The selection is remembered by team id so it survives the rebuild; if that team
                // is no longer listed, nothing is selected.
                string selected = list.SelectedItem is TeamItem ? ((TeamItem)list.SelectedItem).Info.id : null;
                shownBoard = board; list.BeginUpdate(); list.Items.Clear();
                if (board != null && board.teams != null)
                    foreach (TeamInfo team in board.teams) {
                        int index = list.Items.Add(new TeamItem { Info = team });
                        if (team.id == selected) list.SelectedIndex = index;
                    }
                list.EndUpdate();
            }
            current.Text = mine == null ? Appearance.Choose("현재 참가한 팀이 없습니다.", "아직 함께 걷는 모임이 없어요.") : Appearance.Choose("내 팀: ", "우리 모임: ") + mine.name + " · " + mine.members + "명";
            // The leader line is added only when a leader id exists, and " · 나" is appended when
            // the leader is the current account.
            if (mine != null && !string.IsNullOrEmpty(mine.leaderId)) current.Text += "\n방장: " + mine.leaderNickname + (mine.leaderId == client.AccountId ? " · 나" : "");
            // Actions need an idle client, an enrolled state and a loaded team list; a missing
            // list leaves every team action disabled.
            bool usable = !client.Busy && client.State.Enrolled && board != null && board.teams != null;
            name.Enabled = create.Enabled = usable && mine == null;
            join.Enabled = usable && mine == null && list.SelectedItem != null;
            // Delete is shown only to the team's leader and enabled only when actions are usable.
            leave.Enabled = usable && mine != null; delete.Visible = mine != null && mine.leaderId == client.AccountId;
            delete.Enabled = usable && delete.Visible;
            refresh.Enabled = !client.Busy && client.ManualCooldownSeconds == 0; refresh.Spinning = client.Busy;
            // Each refresh during a busy period turns the icon 40 degrees. The modulo wraps it, so
            // 320 + 40 gives 0, and nine 200 ms ticks make about one turn.
            if (client.Busy) { refresh.Angle = (refresh.Angle + 40F) % 360F; refresh.Invalidate(); }
            // Priority runs busy notice, then the local or client error, then a prompt to refresh
            // when no list exists, then a hint to leave the current team first, else an empty
            // label.
            error.Text = client.Busy ? Appearance.Choose("팀 정보를 업데이트하는 중…", "모임 소식을 가져오는 중이에요…")
                                     : !string.IsNullOrEmpty(localError ?? client.LastError) ? Ui.ErrorText(localError ?? client.LastError)
                                     : board == null || board.teams == null ? Appearance.Choose("목록을 새로고침해 주세요.", "모임 목록을 새로 가져와 주세요.")
                                     : mine != null ? Appearance.Choose("다른 팀에 참가하려면 먼저 현재 팀에서 나가세요.", "다른 모임으로 가려면 지금 모임에서 먼저 나와 주세요.") : "";
        }
    }

    public sealed class TeamDeleteForm : AppWindow {
        private readonly string teamName;
        private readonly Label heading, description;
        private readonly ThemeButton cancel, confirm;
        /// <summary>
        /// The buttons set DialogResult before closing. TeamForm deletes only when ShowDialog
        /// returns OK.
        /// </summary>
        public TeamDeleteForm(string teamName) : base("삭제 확인", 410, 242) {
            this.teamName = teamName;
            heading = Ui.Label("", 24, 22, 362, 32, 15F, true);
            description = Ui.Label("", 24, 66, 362, 99, 9.5F, false, true);
            Controls.Add(heading); Controls.Add(description);
            cancel = Ui.Button("", 24, 186, 116, 34);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            confirm = Ui.Button("", 264, 186, 122, 34, true);
            confirm.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(cancel); Controls.Add(confirm);
            // Focus starts on cancel, so keyboard focus begins on the choice that does not delete.
            Shown += delegate { cancel.Focus(); };
            ApplyAppearance();
        }
        protected override void ApplyTheme() {
            Text = heading.Text = Appearance.Choose("팀을 삭제할까요?", "모임을 삭제할까요?");
            // Shows the team name in quotes above the warning so the user can see which team will
            // be removed.
            description.Text = "‘" + teamName + "’\n" + Appearance.Choose(
                "모든 멤버가 팀에서 나가고 팀은 삭제됩니다.\n각자의 개인 기록은 그대로 남습니다.\n삭제한 팀은 되돌릴 수 없습니다.",
                "친구들이 모두 나가고 모임은 사라져요.\n각자의 산책 기록은 그대로 남아요.\n사라진 모임은 되돌릴 수 없어요.");
            cancel.Text = Appearance.Choose("취소", "그대로 둘래요");
            confirm.Text = Appearance.Choose("팀 삭제", "모임 삭제");
        }
    }
}
