/*
 * Shows a ranking window that lists personal or team boards from OnlineClient for today, this week
 * or all time, above a live counter of the user's own pixel distance. Mode tabs, period tabs,
 * client.Changed and ApplyTheme all funnel into RefreshData. RefreshData rebuilds the grid only
 * when the period, board object, day, week start or account id differ from the last rendered
 * values, then calls UpdateLive. A 100 ms timer drives UpdateLive, which redraws the counter, sync
 * status and refresh button, and calls RefreshData when the day or week rolls over. In preview
 * mode the timer is never started and the Shown handler skips positioning and syncing.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MouseMileage {
public sealed class RecordsForm : AppWindow {
  readonly OnlineClient client; readonly Label heading, subtitle, value, periodLabel, meters, status, empty;
  readonly DataGridView rows; readonly ThemeButton[] tabs; readonly ThemeButton personalTab, groupTab;
  readonly RefreshButton refresh; readonly ThemeButton join, teamManage; readonly ToolTip tips = new ToolTip();
  /// <summary>
  /// Each tick runs UpdateLive; while the client is busy that also turns the refresh icon 30
  /// degrees, so one full turn takes 1.2 s.
  /// </summary>
  readonly Timer localRefresh = new Timer { Interval = 100 };
  /// <summary>
  /// period indexes the three period tabs: 0 is today, 1 this week, 2 all time; groupMode picks the
  /// team boards instead of the personal ones.
  /// </summary>
  int period; bool groupMode;
  /// <summary>
  /// These hold the inputs of the last grid rebuild; renderedPeriod = -1 matches no real period and
  /// so forces the next RefreshData to rebuild.
  /// </summary>
  string renderedDay, renderedWeek, renderedId; int renderedPeriod = -1; BoardReply renderedBoard;
  readonly bool preview;
  public RecordsForm(OnlineClient client, bool preview = false) : base("주행거리 랭킹", 400, 540) {
    this.client = client; this.preview = preview;
    heading = Ui.Label("", 18, 13, 364, 32, 16, true); Controls.Add(heading);
    subtitle = Ui.Label("", 18, 49, 364, 22, 9.5f); Controls.Add(subtitle);
    personalTab = Ui.Button("개인 랭킹", 18, 80, 177, 29, false);
    groupTab = Ui.Button("팀 랭킹", 205, 80, 177, 29, false);
    // groupMode is not among the cached inputs, so switching modes must reset renderedPeriod or
    // the grid would keep the other mode's rows.
    personalTab.Click += delegate { groupMode = false; renderedPeriod = -1; RefreshData(); };
    groupTab.Click += delegate { groupMode = true; renderedPeriod = -1; RefreshData(); };
    Controls.Add(personalTab); Controls.Add(groupTab);
    var panel = new RabbitPanel { Bounds = new Rectangle(18, 121, 364, 104) };
    periodLabel = Ui.Label("", 14, 7, 284, 23, 9);
    value = Ui.Label("0 px", 13, 31, 286, 38, 22, true);
    meters = Ui.Label("", 14, 75, 340, 23, 9.5f);
    panel.Controls.Add(periodLabel); panel.Controls.Add(value); panel.Controls.Add(meters); Controls.Add(panel);
    string[] captions = { "오늘", "이번 주", "전체" };
    tabs = new ThemeButton[3];
    for (int i = 0; i < 3; i++) {
      // Each handler needs its own copy; capturing the shared loop variable i would make every tab
      // set period to 3.
      int index = i;
      tabs[i] = Ui.Button(captions[i], 18 + i * 125, 237, 114, 31, false);
      tabs[i].Click += delegate { period = index; RefreshData(); };
      Controls.Add(tabs[i]);
    }
    rows = new DataGridView {
      Bounds = new Rectangle(18, 280, 364, 170), ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
      AllowUserToResizeRows = false, AllowUserToResizeColumns = false,
      RowHeadersVisible = false, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
      ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, EnableHeadersVisualStyles = false,
      ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
      ColumnHeadersHeight = 26, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
      ScrollBars = ScrollBars.Vertical, TabStop = false };
    rows.RowTemplate.Height = 36;
    rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "rank", HeaderText = "순위", Width = 60, SortMode = DataGridViewColumnSortMode.NotSortable });
    rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "nickname", HeaderText = "닉네임", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
    var pixelsColumn = new DataGridViewTextBoxColumn { Name = "pixels", HeaderText = "거리 (px)", Width = 132, SortMode = DataGridViewColumnSortMode.NotSortable };
    pixelsColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
    pixelsColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
    rows.Columns.Add(pixelsColumn);
    Controls.Add(rows);
    // This label sits over the grid area and is brought to the front; RefreshData shows it only
    // when the grid has no rows.
    empty = Ui.Label("", 28, 318, 344, 100, 9.5f); empty.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(empty); empty.BringToFront();
    status = Ui.Label("", 18, 460, 364, 32, 9); Controls.Add(status);
    join = Ui.Button("", 18, 500, 124, 30, false); join.Click += delegate { ShowNickname(); }; Controls.Add(join);
    teamManage = Ui.Button("", 18, 500, 174, 30, false);
    // Unenrolled users get the nickname dialog instead of team management.
    teamManage.Click += delegate { if (!client.State.Enrolled) { ShowNickname(); return; } using (var manager = new TeamForm(client, false)) manager.ShowDialog(this); };
    Controls.Add(teamManage);
    refresh = new RefreshButton { Bounds = new Rectangle(342, 497, 40, 36) };
    refresh.Click += async delegate { await client.Sync(true); };
    Controls.Add(refresh);
    client.Changed += RefreshData;
    // Undoes the Changed subscription made just above and releases the timer and tooltip.
    FormClosed += delegate { client.Changed -= RefreshData; localRefresh.Dispose(); tips.Dispose(); };
    ApplyAppearance();
    localRefresh.Tick += delegate { UpdateLive(); };
    if (!preview) localRefresh.Start();
    // After sizing the table, this docks the window to the bottom-right of its screen's working
    // area; an unenrolled user is asked for a nickname instead of syncing.
    Shown += async delegate {
      ScaleTable();
      if (preview) return;
      var work = Screen.FromControl(this).WorkingArea;
      // For example, with a 0..1920 by 0..1040 working area and a 400x540 window the form lands at
      // (1500, 484); Math.Max keeps it from starting above or left of the area.
      Location = new Point(Math.Max(work.Left, work.Right - Width - 20), Math.Max(work.Top, work.Bottom - Height - 16));
      if (!client.State.Enrolled) { ShowNickname(); return; }
      await client.Sync(true);
    };
    DpiChanged += delegate { ScaleTable(); };
  }
  protected override void ApplyTheme() {
    Text = heading.Text = Appearance.Choose("주행거리 랭킹", "산책거리 랭킹");
    subtitle.Text = preview ? Appearance.Choose("디자인 미리보기 · 예시 순위입니다.", "미리보기 · 친구들의 실제 기록은 아니에요.") : Appearance.Choose("다른 사람들과 마우스 이동 거리를 비교하세요.", "마우스를 데리고, 오늘도 조금씩 산책해요.");
    rows.BackgroundColor = Appearance.Paper; rows.GridColor = Appearance.Line;
    rows.DefaultCellStyle = new DataGridViewCellStyle { Font = Appearance.Font(9.5f), ForeColor = Appearance.Ink, BackColor = Appearance.Paper, SelectionForeColor = Appearance.Ink, SelectionBackColor = Appearance.Paper, Padding = new Padding(8, 0, 8, 0) };
    rows.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Font = Appearance.Font(9f), ForeColor = Appearance.Muted, BackColor = Appearance.Soft, SelectionForeColor = Appearance.Muted, SelectionBackColor = Appearance.Soft, Padding = new Padding(8, 0, 8, 0), Alignment = DataGridViewContentAlignment.MiddleLeft };
    groupTab.Text = Appearance.Choose("팀 랭킹", "산책 모임"); rows.Columns[2].HeaderText = Appearance.Choose("거리 (px)", "산책 (px)");
    empty.BackColor = Appearance.Paper; renderedPeriod = -1; RefreshData();
  }
  /// <summary>
  /// At 144 DPI the scale is 1.5, giving widths 90 and 198, a 39 px header and 54 px rows; existing
  /// rows are resized too, since RowTemplate only affects rows added later.
  /// </summary>
  void ScaleTable() {
    float scale = DeviceDpi / 96f; rows.Columns[0].Width = (int)(60 * scale); rows.Columns[2].Width = (int)(132 * scale);
    rows.ColumnHeadersHeight = (int)(26 * scale); rows.RowTemplate.Height = (int)(36 * scale);
    foreach (DataGridViewRow row in rows.Rows) row.Height = rows.RowTemplate.Height;
  }
  /// <summary>
  /// Does nothing while a sync is running; after OK it joins or renames with the entered text, and
  /// any exception from that call is shown in a message box.
  /// </summary>
  async void ShowNickname() {
    if (client.Busy) return;
    using (var input = new NicknameForm(client.State.Nickname, client.State.Enrolled)) {
      if (input.ShowDialog(this) != DialogResult.OK) return;
      try { await client.JoinOrRename(input.Input.Text); }
      catch (Exception ex) { Ui.Message(Appearance.Choose("닉네임 확인", "별명을 확인해 주세요"), Ui.ErrorText(ex.Message)); }
    }
  }
  void UpdateLive() {
    if (IsDisposed) return;
    var now = client.CurrentUtc;
    long live = client.LivePixels(period);
    // The text is set only when it differs, so the 100 ms timer does not reassign an unchanged
    // label.
    string shown = live.ToString("N0") + " px"; if (value.Text != shown) value.Text = shown;
    periodLabel.Text = period == 0 ? Appearance.Choose("나의 오늘 주행거리 · 실시간", "나의 오늘 산책거리 · 실시간")
      : period == 1 ? Appearance.Choose("나의 이번 주 주행거리 · 실시간", "나의 이번 주 산책거리 · 실시간") : Appearance.Choose("나의 누적 주행거리 · 실시간", "지금까지 산책한 거리 · 실시간");
    // For example, 1,000,000 px becomes 1,000,000 × 0.6858 / 2202.9 ≈ 311.3 m.
    meters.Text = "약 " + DistanceUnits.Meters(live).ToString("N1")
      + Appearance.Choose(" m · 27인치 FHD 환산", " m 산책 · 27인치 FHD 기준");
    // In team mode the labels set above are overwritten with the team's server totals.
    if (groupMode) {
      var team = client.Board == null ? null : client.Board.myTeam;
      periodLabel.Text = Appearance.Choose("우리 팀 · ", "우리 모임 · ") + (period == 0 ? "오늘" : period == 1 ? "이번 주" : "전체") + " 합산";
      // A board whose day or week start no longer matches the current date belongs to a past
      // period, so the value shows a dash; the all-time period is never stale.
      bool stale = team != null && (period == 0 && client.Board.day != SyncSchedule.Day(now)
        || period == 1 && client.Board.weekStart != SyncSchedule.Monday(now));
      value.Text = team == null ? Appearance.Choose("참가한 팀 없음", "아직 모임이 없어요")
        : stale ? "— px"
        : (period == 0 ? team.today : period == 1 ? team.week : team.total).ToString("N0") + " px";
      meters.Text = stale ? Appearance.Choose("새 기간의 기록을 업데이트해 주세요.", "새로운 산책 기록을 가져와 볼까요?")
        : team == null ? Appearance.Choose("팀을 만들거나 목록에서 참가하세요.", "친구들과 함께 산책해 볼까요?")
        : team.name + " · " + team.members + Appearance.Choose("명 · 서버 기록 합산", "명 · 함께 걸은 기록");
    }
    status.Text = Ui.SyncCaption(client, now);
    // True only for the first 1.6 s after a successful sync with no error and no sync in progress.
    bool wasSynced = !client.Busy && client.LastError == null && client.LastSuccessUtc != DateTime.MinValue
      && (now - client.LastSuccessUtc).TotalSeconds < 1.6;
    // Comparing before assignment lets the idle button repaint only when its spinning or completed
    // state actually flips.
    bool changed = refresh.Spinning != client.Busy || refresh.Completed != wasSynced;
    refresh.Spinning = client.Busy; refresh.Completed = wasSynced;
    // Manual refresh needs an idle client, an enrolled user and no remaining cooldown.
    refresh.Enabled = !client.Busy && client.State.Enrolled && client.ManualCooldownSeconds == 0;
    join.Enabled = teamManage.Enabled = !client.Busy;
    if (client.Busy) { refresh.Angle = (refresh.Angle + 30f) % 360f; refresh.Invalidate(); }
    else if (changed) refresh.Invalidate();
    string action = client.Busy ? Appearance.Choose("지금 업데이트 중", "산책 기록을 가져오는 중")
      : wasSynced ? Appearance.Choose("업데이트 완료", "산책 기록을 가져왔어요") : Appearance.Choose("지금 업데이트", "산책 기록 새로고침");
    refresh.AccessibleName = action;
    tips.SetToolTip(refresh, action + (client.ManualCooldownSeconds > 0 && !client.Busy ? " · " + client.ManualCooldownSeconds
      + "초 후 다시 가능" : ""));
    // On a day or week rollover this rebuilds the grid; RefreshData then records the new day and
    // week, so the nested UpdateLive call does not trigger it again.
    if (renderedDay != SyncSchedule.Day(now) || renderedWeek != SyncSchedule.Monday(now)) RefreshData();
  }
  void RefreshData() {
    if (IsDisposed) return;
    var now = client.CurrentUtc; string day = SyncSchedule.Day(now), week = SyncSchedule.Monday(now);
    personalTab.Selected = !groupMode; groupTab.Selected = groupMode; personalTab.Invalidate(); groupTab.Invalidate();
    join.Visible = !groupMode; teamManage.Visible = groupMode;
    teamManage.Text = client.Board != null && client.Board.myTeam != null
      ? Appearance.Choose("내 팀", "우리 모임") : Appearance.Choose("팀 만들기 / 참가", "모임 만들기 / 참가");
    rows.Columns[1].HeaderText = groupMode ? Appearance.Choose("팀 · 인원", "모임 · 친구들") : Appearance.Choose("닉네임", "친구");
    for (int i = 0; i < 3; i++) { tabs[i].Selected = i == period; tabs[i].Invalidate(); }
    // Rebuilds only when one of the cached inputs changed; ReferenceEquals means a new board
    // object always counts as a change, even with equal contents.
    if (renderedPeriod != period || !ReferenceEquals(renderedBoard, client.Board) || renderedDay != day
        || renderedWeek != week || renderedId != client.State.Id) {
      // The scroll position is saved before clearing so the list does not jump to the top on every
      // rebuild.
      int savedTop = rows.FirstDisplayedScrollingRowIndex;
      rows.Rows.Clear();
      var board = client.Board;
      // Rows from a past day or week are not shown; the empty label asks for a refresh instead.
      bool stale = board != null && (period == 0 && board.day != day || period == 1 && board.weekStart != week);
      RankRow[] source = board == null ? null : groupMode
        ? (period == 0 ? board.teamToday : period == 1 ? board.teamWeek : board.teamTotal)
        : (period == 0 ? board.today : period == 1 ? board.week : board.total);
      if (!stale && source != null) {
        for (int i = 0; i < source.Length; i++) {
          RankRow row = source[i];
          // The user's own row is the team whose id matches myTeam in team mode, or the row whose
          // id equals AccountId otherwise; it gets highlight colors.
          bool mine = groupMode ? board.myTeam != null && row.id == board.myTeam.id : row.id == client.AccountId;
          // Rank comes from the position in the source array, so the third entry is shown as 3
          // whatever its pixel count.
          int at = rows.Rows.Add(new object[] { (i + 1).ToString(), row.nickname
            + (groupMode ? " · " + row.members + "명" : mine ? " · 나" : ""), row.pixels.ToString("N0") });
          if (mine) {
            var style = rows.Rows[at].DefaultCellStyle;
            style.BackColor = style.SelectionBackColor = Appearance.Highlight;
            style.ForeColor = style.SelectionForeColor = Appearance.Accent;
          }
        }
      }
      // The restored position is clamped, so a saved top of 12 with only 5 rows becomes 4.
      if (rows.Rows.Count > 0 && savedTop >= 0) rows.FirstDisplayedScrollingRowIndex = Math.Min(savedTop, rows.Rows.Count - 1);
      rows.ClearSelection();
      empty.Visible = rows.Rows.Count == 0;
      empty.Text = stale ? Appearance.Choose("새 기간의 랭킹을 새로고침하세요.", "새로운 산책 기록을 가져와 볼까요?")
        : groupMode ? Appearance.Choose("아직 팀 기록이 없습니다.\n팀을 만들거나 참가해 보세요.", "아직 모임의 산책 기록이 없어요.\n친구들을 모아 함께 걸어 볼까요?")
        : client.State.Enrolled ? Appearance.Choose("아직 불러온 랭킹이 없습니다.", "친구들의 산책 기록을 기다리고 있어요.")
        : Appearance.Choose("닉네임을 정하고 랭킹에 참여하세요.\n다른 사람들의 기록을 함께 볼 수 있습니다.", "별명을 정하고 함께 산책해요.\n친구들은 얼마나 걸었을까요?");
      // Records the inputs of this rebuild for the comparison above.
      renderedPeriod = period; renderedBoard = board; renderedDay = day; renderedWeek = week; renderedId = client.State.Id;
    }
    // Set on every call because it depends only on enrollment, which is not among the cached
    // inputs.
    join.Text = client.State.Enrolled ? Appearance.Choose("닉네임 변경", "별명 바꾸기") : Appearance.Choose("랭킹 참여", "함께 산책하기");
    UpdateLive();
  }
  /// <summary>
  /// Shows the form and pumps messages once so it can lay out and paint, draws it into a bitmap of
  /// the form's size, saves that to path and closes the form.
  /// </summary>
  public void RenderPreview(string path) {
    Show(); Application.DoEvents(); using (var image = new Bitmap(Width, Height)) { DrawToBitmap(image, new Rectangle(0, 0, Width, Height)); image.Save(path); } Close();
  }
}}
