/*
 * Shows a borderless, click-through, topmost widget over the taskbar with today's mouse cursor
 * travel in pixels. Outside preview mode it registers for raw mouse input, and on each WM_INPUT it
 * reads the cursor position, feeds it to the DistanceCounter and hands the increment to
 * OnlineClient. A 250 ms timer drives the main loop: day rollover, visibility and taskbar
 * placement, theme polling, layered rendering, periodic saving, the tray tooltip, online sync and
 * update checks. The tray menu covers records, hiding, position offset, theme, updates, autostart
 * and launch settings. On close it saves, waits for the online shutdown when enrolled, then
 * releases events and resources.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MouseMileage
{
    /// <summary>
    /// The form is only a host for a layered bitmap: WinForms painting is suppressed and clicks
    /// pass through to the taskbar.
    /// </summary>
    internal sealed class MileageBar : Form
    {
        private readonly DistanceCounter counter = new DistanceCounter();
        private readonly DistanceStore store;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        private readonly Timer refresh = new Timer();
        /// <summary>
        /// Toggled from the tray menu. It is one of three conditions UpdateVisibility checks,
        /// alongside fullscreen cover and taskbar availability.
        /// </summary>
        private bool manuallyHidden;
        /// <summary>
        /// Recomputed by every Save call. It is shown in the tray tooltip and makes OpenUpdate
        /// refuse to launch the installer.
        /// </summary>
        private bool saveFailed;
        /// <summary>
        /// Counts timer ticks. At 250 ms, a check every 8 ticks is every 2 seconds and a check
        /// every 40 ticks is every 10 seconds.
        /// </summary>
        private int ticks;
        private readonly bool previewMode;
        private Icon appIcon;
        private bool lightTheme;
        private bool rendered;
        private readonly string settingsPath;
        /// <summary>
        /// Pixel offset passed to BarPlacement.Calculate. It is read from position.txt at startup
        /// and written by AdjustPosition.
        /// </summary>
        private int positionOffset;
        /// <summary>
        /// Guards AdjustPosition against reentry. It also stops UpdateVisibility from re-raising
        /// the z-order while the dialog is open.
        /// </summary>
        private bool adjusting;
        private readonly OnlineClient online;
        private RecordsForm records;
        private readonly UpdateClient updates;
        private readonly ToolStripMenuItem updateMenu;
        /// <summary>
        /// Last version that triggered the automatic update dialog, so each new version prompts
        /// only once.
        /// </summary>
        private string notifiedVersion;
        private bool updateDialogOpen;
        /// <summary>
        /// closingStarted and closingReady split an enrolled close into two passes through
        /// OnFormClosing; see there.
        /// </summary>
        private bool closingStarted;
        private bool closingReady;
        private readonly LaunchPreferences preferences;
        /// <summary>
        /// True only for a real run: not preview and no test directory. It gates the first-run
        /// dialog, automatic update checks and the autostart menu items.
        /// </summary>
        private readonly bool interactiveStartup;
        /// <summary>
        /// Taskbar DPI divided by 96, never below 1. It scales the 208×32 base size and the
        /// rendered frame.
        /// </summary>
        private float uiScale = 1;
        private bool taskbarAvailable = true;

        /// <summary>
        /// A non-null testDirectory redirects the settings, distance and online files into that
        /// folder.
        /// </summary>
        internal MileageBar(bool previewMode, string testDirectory = null)
        {
            this.previewMode = previewMode;
            settingsPath = Path.Combine(
                testDirectory ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MouseMileage"),
                "position.txt");
            interactiveStartup = !previewMode && testDirectory == null;
            preferences = LaunchPreferences.Load(Path.GetDirectoryName(settingsPath));
            Appearance.Load(Path.GetDirectoryName(settingsPath));
            if (!previewMode)
            {
                // A missing, unreadable or non-numeric file leaves the offset at 0, because
                // TryParse writes 0 on failure and exceptions are swallowed.
                try { int.TryParse(File.ReadAllText(settingsPath), out positionOffset); }
                catch { }
            }
            store = new DistanceStore(testDirectory == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MouseMileage", "distance.xml")
                : Path.Combine(testDirectory, "smoke-distance.xml"));
            // Preview mode never loads history, so its counter starts from zero.
            if (!previewMode) store.Load(counter);
            online = new OnlineClient(
                testDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MouseMileage"),
                counter);
            Text = "마우스 주행거리";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(208, 32);
            lightTheme = SystemAppearance.IsLight();
            appIcon = SystemAppearance.TrayIcon(lightTheme);
            Icon = appIcon;
            menu = new ContextMenuStrip { ShowImageMargin = false, RenderMode = ToolStripRenderMode.System, Font = Appearance.Font(9.5F, false) };
            // This item must stay at index 0, because ApplyAppearance renames menu.Items[0].
            menu.Items.Add(Appearance.Choose("주행거리 랭킹", "산책거리 랭킹"), null, delegate { OpenRecords(); });
            ToolStripMenuItem hide = new ToolStripMenuItem("위젯 숨기기");
            hide.Click += delegate
            {
                manuallyHidden = !manuallyHidden;
                hide.Text = manuallyHidden ? "위젯 보이기" : "위젯 숨기기";
                UpdateVisibility();
            };
            menu.Items.Add(hide);
            menu.Items.Add("위젯 위치 조정…", null, delegate { AdjustPosition(); });
            menu.Items.Add("테마 변경", null, delegate
            {
                try { Appearance.SetCute(!Appearance.Cute); }
                catch (Exception ex) { Ui.Message("테마 변경", ex.Message); }
            });
            updates = new UpdateClient();
            updateMenu = new ToolStripMenuItem("업데이트 확인");
            updateMenu.Click += async delegate { await OpenUpdate(); };
            menu.Items.Add(updateMenu);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("종료", null, delegate { Close(); });
            tray = new NotifyIcon { Icon = appIcon, Text = "마우스 주행거리", ContextMenuStrip = menu, Visible = !previewMode };
            tray.DoubleClick += delegate { OpenRecords(); };
            updates.Changed += UpdateMenu;
            tray.BalloonTipClicked += async delegate
            {
                if (updates.Available != null) await OpenUpdate();
            };
            Appearance.Changed += ApplyAppearance;
            ApplyAppearance();
            if (!previewMode)
            {
                // Usage page 1 with usage 2 is the generic-desktop mouse. Flag 0x100
                // (RIDEV_INPUTSINK) delivers input even when this window is not in the foreground,
                // which it never is.
                Native.RawDevice[] devices = new[]
                {
                    new Native.RawDevice { page = 1, usage = 2, flags = 0x00000100, target = Handle }
                };
                // Failing to register aborts construction, because without raw input nothing would
                // be measured.
                if (!Native.RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(Native.RawDevice))))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "마우스 측정을 시작하지 못했습니다.");
                // A session switch, display change or power mode change each calls
                // counter.BreakPath. These static handlers are removed again in OnFormClosed.
                SystemEvents.SessionSwitch += SessionChanged;
                SystemEvents.DisplaySettingsChanged += DisplayChanged;
                SystemEvents.PowerModeChanged += PowerChanged;
            }
            refresh.Interval = 250;
            // The order matters: day rollover first, then visibility (which also re-places the
            // bar), then theme, then rendering with the fresh state, then saving and the tooltip,
            // and finally the awaited network work.
            refresh.Tick += async delegate
            {
                counter.CheckDay(DateTime.Today);
                UpdateVisibility();
                if (ticks % 8 == 0) RefreshTheme();
                if (Visible) RenderOverlay();
                // The save runs on ticks 40, 80 and so on, every 10 seconds.
                if (++ticks % 40 == 0) Save();
                tray.Text = Appearance.Choose("오늘 주행 ", "오늘 산책 ") + online.LivePixels().ToString("N0") +
                    " px · " + online.TodayRankText +
                    (saveFailed ? " (저장 실패)" : online.LiveConnected ? " · 실시간 공유 중" : " · 마지막 수신 순위");
                await online.Tick();
                // Automatic update checks start only after first-run preferences are completed and
                // update checks were left enabled.
                if (!IsDisposed && interactiveStartup && preferences.Completed && preferences.CheckUpdates)
                    await updates.Tick();
            };
            if (!previewMode) refresh.Start();
            PlaceBar();
            // The autostart and launch-settings items exist only for real interactive runs.
            if (!previewMode && testDirectory == null)
            {
                ToolStripMenuItem startup = new ToolStripMenuItem();
                Action refreshStartup = delegate
                {
                    startup.Checked = online.IsAutoStartEnabled();
                    startup.Text = "로그인 시 자동 실행: " + (startup.Checked ? "켜짐" : "꺼짐");
                };
                refreshStartup();
                // Re-reading on each menu open keeps the label right if autostart was changed
                // elsewhere.
                menu.Opening += delegate { refreshStartup(); };
                startup.Click += delegate
                {
                    try
                    {
                        // This toggles against the current actual state rather than the Checked
                        // flag, which might be stale.
                        online.SetAutoStart(Application.ExecutablePath, !online.IsAutoStartEnabled());
                    }
                    catch (Exception ex) { Ui.Message("자동 실행", ex.Message); }
                    finally { refreshStartup(); }
                };
                // Insert at Count-2 places the item before the separator and Exit. The next
                // insert, at the new Count-2, lands just after it, giving "…update, autostart,
                // settings, separator, Exit".
                menu.Items.Insert(menu.Items.Count - 2, startup);
                menu.Items.Insert(menu.Items.Count - 2, new ToolStripMenuItem("시작 설정…", null,
                    delegate { ShowLaunchSettings(false); }));
            }
        }

        /// <summary>
        /// Handler for updates.Changed. It mirrors the client state into the menu item and may
        /// raise the update dialog once per new version.
        /// </summary>
        private void UpdateMenu()
        {
            if (IsDisposed) return;
            updateMenu.Enabled = !updates.Busy;
            updateMenu.Text = updates.Busy ? "새 버전 확인 중…"
                : updates.Available == null ? "업데이트 확인"
                : "새 버전 있음 · v" + updates.Available.version;
            if (updates.Available != null && notifiedVersion != updates.Available.version &&
                !updates.Busy && !updateDialogOpen && interactiveStartup && preferences.CheckUpdates)
            {
                notifiedVersion = updates.Available.version;
                // Deferred with BeginInvoke so the dialog opens after this Changed handler
                // returns. It passes check=false because the result is already known.
                BeginInvoke(new Action(async delegate
                {
                    if (IsDisposed || closingStarted) return;
                    await OpenUpdate(false);
                }));
            }
        }

        /// <summary>
        /// Shared by the menu, the balloon click and the automatic prompt. updateDialogOpen is set
        /// before any early return and cleared in finally, so only one of these runs at a time.
        /// </summary>
        private async Task OpenUpdate(bool check = true)
        {
            if (updateDialogOpen) return;
            updateDialogOpen = true;
            try
            {
                if (updates.Busy) return;
                if (check) await updates.Check();
                if (IsDisposed) return;
                if (updates.Available == null)
                {
                    Ui.Message("업데이트", "최신 버전입니다. · v" + UpdateClient.VersionText);
                    return;
                }
                notifiedVersion = updates.Available.version;
                using (UpdateForm dialog = new UpdateForm(updates))
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    refresh.Stop();
                    // The timer is stopped first so no tick saves concurrently. A failed save
                    // throws, so the installer never starts while data is unsaved.
                    Save();
                    if (saveFailed) throw new IOException("기록을 저장하지 못해 업데이트를 미뤘습니다. 잠시 후 다시 시도해 주세요.");
                    UpdateClient.LaunchInstaller(dialog.Package, dialog.Release);
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the deferred-save IOException or an installer launch
                // error, restarts the timer before reporting.
                if (!IsDisposed) refresh.Start();
                // Network failures and timeouts get a generic connectivity message. Other errors
                // show their own text.
                Ui.Message("업데이트", ex is HttpRequestException || ex is TaskCanceledException
                    ? "인터넷 연결을 확인하고 다시 시도해 주세요." : ex.Message);
            }
            finally { updateDialogOpen = false; }
        }

        /// <summary>
        /// Keeps a single records window. Only an already-open window is brought forward and asks
        /// OnlineClient for a forced sync.
        /// </summary>
        private void OpenRecords()
        {
            if (records == null || records.IsDisposed)
            {
                records = new RecordsForm(online, false);
                records.Show();
                return;
            }
            records.Show();
            records.Activate();
            online.Sync(true);
        }

        /// <summary>
        /// Polled from the timer. The icon is swapped only when the light/dark setting actually
        /// changed.
        /// </summary>
        private void RefreshTheme()
        {
            bool next = SystemAppearance.IsLight();
            if (next == lightTheme) return;
            lightTheme = next;
            Icon previous = appIcon;
            appIcon = SystemAppearance.TrayIcon(lightTheme);
            Icon = appIcon;
            tray.Icon = appIcon;
            // The old icon is disposed only after both the form and the tray refer to the new one.
            previous.Dispose();
        }

        /// <summary>
        /// Runs once from the constructor, while appIcon is still null (hence the null check), and
        /// again on every Appearance.Changed.
        /// </summary>
        private void ApplyAppearance()
        {
            Text = Appearance.Choose("마우스 주행거리", "마우스 산책거리");
            menu.Items[0].Text = Appearance.Choose("주행거리 랭킹", "산책거리 랭킹");
            menu.Font = Appearance.Font(9.5F, false);
            menu.BackColor = Appearance.Paper;
            menu.ForeColor = Appearance.Ink;
            Icon previous = appIcon;
            appIcon = SystemAppearance.TrayIcon(lightTheme);
            Icon = appIcon;
            tray.Icon = appIcon;
            if (previous != null) previous.Dispose();
            // The IsHandleCreated check keeps the constructor's call from forcing handle creation
            // just to render.
            if (IsHandleCreated) RenderOverlay();
        }

        /// <summary>
        /// Builds a frame from the live pixel total, theme, scale and rank text, and hands it to
        /// SystemAppearance.Present for this window at its current location. The bitmap is disposed
        /// right after.
        /// </summary>
        private void RenderOverlay()
        {
            using (Bitmap frame = SystemAppearance.Frame(online.LivePixels(), lightTheme, uiScale,
                                                         online.TodayRankText))
                SystemAppearance.Present(Handle, Location, frame);
            // Reported by SavePlacementReport as "Alpha rendered".
            rendered = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RenderOverlay();
            // The first-run settings dialog is queued so it opens after the widget has finished
            // showing.
            if (interactiveStartup && !preferences.Completed)
                BeginInvoke(new Action(delegate { ShowLaunchSettings(true); }));
        }

        private void ShowLaunchSettings(bool first)
        {
            // On first run the autostart box defaults to checked. Later it reflects the real
            // autostart state.
            using (LaunchSettingsForm dialog = new LaunchSettingsForm(
                       first, first || online.IsAutoStartEnabled(), preferences.CheckUpdates))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    if (first)
                    {
                        // Cancelling the first-run dialog still saves preferences with update
                        // checks off. Save errors are ignored.
                        try { preferences.Save(false); } catch { }
                    }
                    return;
                }
                try
                {
                    online.SetAutoStart(Application.ExecutablePath, dialog.AutoStart.Checked);
                    preferences.Save(dialog.CheckUpdates.Checked);
                }
                catch (Exception ex) { Ui.Message("시작 설정", ex.Message); }
            }
        }

        /// <summary>
        /// Floors the value and groups thousands with invariant separators, e.g. 12345.9 gives
        /// "12,345".
        /// </summary>
        private static string Compact(double value)
        {
            return Math.Floor(value).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void SessionChanged(object sender, SessionSwitchEventArgs e) { counter.BreakPath(); }
        private void DisplayChanged(object sender, EventArgs e) { counter.BreakPath(); }
        private void PowerChanged(object sender, PowerModeChangedEventArgs e) { counter.BreakPath(); }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Adds WS_EX_NOACTIVATE, WS_EX_LAYERED, WS_EX_TOOLWINDOW and WS_EX_TRANSPARENT:
                // never focused, drawn from a per-pixel bitmap, kept out of Alt+Tab, and
                // transparent to clicks.
                parameters.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020;
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_INPUT && !previewMode)
            {
                // Uses the two-call pattern. The first call with a null buffer only reports the
                // size, which must cover at least a header and stay within 1024 bytes. The second
                // call fills the buffer and must return that same size.
                uint size = 0;
                uint header = (uint)Marshal.SizeOf(typeof(Native.RawHeader));
                if (Native.GetRawInputData(m.LParam, Native.RID_INPUT, IntPtr.Zero, ref size, header) != uint.MaxValue &&
                    size >= header && size <= 1024)
                {
                    IntPtr buffer = Marshal.AllocHGlobal((int)size);
                    try
                    {
                        if (Native.GetRawInputData(m.LParam, Native.RID_INPUT, buffer, ref size, header) == size)
                        {
                            // Only the header is read. Distance comes from the absolute cursor
                            // position, not the raw deltas, so it measures on-screen cursor
                            // travel.
                            Native.RawHeader raw = (Native.RawHeader)Marshal.PtrToStructure(buffer, typeof(Native.RawHeader));
                            Point point;
                            if (raw.type == Native.RIM_TYPEMOUSE && Native.GetCursorPos(out point))
                            {
                                double before = counter.Total;
                                counter.Move(point.X, point.Y, DateTime.Today);
                                // Only the change in Total produced by this move is forwarded
                                // online.
                                online.Record(counter.Total - before);
                            }
                        }
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            }
            // HTTRANSPARENT and MA_NOACTIVATE let clicks fall through and keep the widget from
            // ever taking focus.
            if (m.Msg == Native.WM_NCHITTEST) { m.Result = (IntPtr)Native.HTTRANSPARENT; return; }
            if (m.Msg == Native.WM_MOUSEACTIVATE) { m.Result = (IntPtr)Native.MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Sizes and positions the bar over the taskbar. It clears taskbarAvailable when there is
        /// no visible taskbar or the scaled bar cannot fit inside it.
        /// </summary>
        private void PlaceBar()
        {
            IntPtr taskbar = Native.FindWindow("Shell_TrayWnd", null);
            Native.Rect tray;
            taskbarAvailable = taskbar != IntPtr.Zero && Native.IsWindowVisible(taskbar) &&
                Native.GetWindowRect(taskbar, out tray);
            if (!taskbarAvailable) return;
            Native.GetWindowRect(taskbar, out tray);
            // GetDpiForWindow is missing on older Windows, which raises
            // EntryPointNotFoundException, so the scale falls back to 1. For example, 144 DPI
            // gives 1.5 and a 312×48 bar.
            try { uiScale = Math.Max(1F, Native.GetDpiForWindow(taskbar) / 96F); }
            catch (EntryPointNotFoundException) { uiScale = 1F; }
            Size physical = new Size((int)Math.Round(208 * uiScale),
                                     (int)Math.Round(32 * uiScale));
            if (Size != physical) Size = physical;
            Rectangle bounds = Rectangle.FromLTRB(tray.Left, tray.Top, tray.Right, tray.Bottom);
            // Only the part of the taskbar on its own monitor counts. The bar must fit wholly
            // within it, or it is hidden.
            Rectangle visible = Rectangle.Intersect(bounds,
                Screen.FromHandle(taskbar).Bounds);
            taskbarAvailable = visible.Width >= Width && visible.Height >= Height;
            if (!taskbarAvailable) return;
            IntPtr notifications = Native.FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
            Native.Rect notice;
            // If the notification area cannot be found, its left edge is assumed to be 240 px from
            // the taskbar's right edge.
            int noticeLeft = bounds.Right - 240;
            if (notifications != IntPtr.Zero && Native.GetWindowRect(notifications, out notice))
                noticeLeft = notice.Left;
            Location = BarPlacement.Calculate(visible, noticeLeft, positionOffset, Size);
        }

        /// <summary>
        /// Each slider move updates the offset and re-places the bar live. The offset is persisted
        /// however the dialog is closed, since its result is not checked.
        /// </summary>
        private void AdjustPosition()
        {
            if (adjusting) return;
            adjusting = true;
            using (Form dialog = new AppWindow("위젯 위치 조정", 440, 194))
            {
                dialog.TopMost = true;
                dialog.Controls.Add(Ui.Label(Appearance.Choose("아이콘과 겹치지 않는 빈 곳에 놓으세요.", "친구가 쉴 빈자리를 골라 주세요."), 24, 20, 392, 28,
                    9.5F, false, false));
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // The slider spans plus or minus the primary screen width. A stored offset outside
                // that range is clamped only for display.
                int range = screen.Width;
                TrackBar slider = new TrackBar
                {
                    Minimum = -range,
                    Maximum = range,
                    Value = Math.Max(-range, Math.Min(range, positionOffset)),
                    Bounds = new Rectangle(22, 70, 396, 40),
                    TickStyle = TickStyle.None,
                    SmallChange = 4
                };
                slider.ValueChanged += delegate { positionOffset = slider.Value; PlaceBar(); };
                ThemeButton reset = Ui.Button("기본 위치", 24, 136, 110, 34, false);
                // Setting the value fires ValueChanged, which moves the bar back to offset 0.
                reset.Click += delegate { slider.Value = 0; };
                ThemeButton done = Ui.Button(
                    Appearance.Choose("완료", "여기가 좋아요"), 306, 136, 110, 34, true);
                done.DialogResult = DialogResult.OK;
                dialog.Controls.AddRange(new Control[] { slider, reset, done });
                dialog.AcceptButton = done;
                dialog.ShowDialog();
            }
            adjusting = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                File.WriteAllText(settingsPath, positionOffset.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { Ui.Message("위젯 위치", "위치는 바뀌었지만 저장하지 못했습니다."); }
        }

        /// <summary>
        /// Runs every tick. PlaceBar comes first so taskbarAvailable is current before the
        /// show/hide decision.
        /// </summary>
        private void UpdateVisibility()
        {
            PlaceBar();
            IntPtr foreground = Native.GetForegroundWindow();
            Native.Rect fullscreen;
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // A window counts as covering when it is neither this widget nor the desktop shell and
            // its rectangle spans the whole primary screen, as a fullscreen app does.
            bool covered = foreground != Handle && foreground != Native.GetShellWindow() &&
                Native.GetWindowRect(foreground, out fullscreen) &&
                fullscreen.Left <= screen.Left && fullscreen.Top <= screen.Top &&
                fullscreen.Right >= screen.Right && fullscreen.Bottom >= screen.Bottom;
            bool show = !manuallyHidden && !covered && taskbarAvailable;
            if (Visible != show)
            {
                if (show) base.Show(); else Hide();
            }
            // Re-asserts HWND_TOPMOST (-1) without moving, sizing or activating. This is skipped
            // while the tray menu is open or the position dialog runs.
            if (show && !menu.Visible && !adjusting)
                Native.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        /// <summary>
        /// All drawing comes from RenderOverlay's layered bitmap, so WinForms painting is
        /// suppressed.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { }
        protected override void OnPaintBackground(PaintEventArgs e) { }

        /// <summary>
        /// Preview mode never writes. saveFailed takes the store result first and is then set if
        /// the online save throws, so one success of both clears it.
        /// </summary>
        private void Save()
        {
            if (previewMode) return;
            saveFailed = !store.Save(counter);
            try { online.Save(); } catch { saveFailed = true; }
        }

        /// <summary>
        /// An enrolled close is cancelled on the first pass. The timer stops, data is saved and the
        /// online shutdown is awaited. Then closingReady is set and Close runs again, taking the
        /// normal path below. Windows shutdown and Task Manager skip the wait.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            if (!previewMode && online.State.Enrolled && !closingReady &&
                e.CloseReason != CloseReason.WindowsShutDown &&
                e.CloseReason != CloseReason.TaskManagerClosing)
            {
                e.Cancel = true;
                base.OnFormClosing(e);
                // Repeated close requests while the shutdown is pending do nothing.
                if (closingStarted) return;
                closingStarted = true;
                refresh.Stop();
                Save();
                try { await online.ShutdownAsync(); } catch { }
                finally
                {
                    closingReady = true;
                    if (!IsDisposed) Close();
                }
                return;
            }
            Save();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Tears down in order: stop ticks, unhook static and appearance events (these would
            // otherwise keep the form reachable), close records, save once more, then dispose
            // clients, tray, menu, timer and icon.
            refresh.Stop();
            Appearance.Changed -= ApplyAppearance;
            if (!previewMode)
            {
                SystemEvents.SessionSwitch -= SessionChanged;
                SystemEvents.DisplaySettingsChanged -= DisplayChanged;
                SystemEvents.PowerModeChanged -= PowerChanged;
            }
            if (records != null && !records.IsDisposed) records.Close();
            Save();
            online.Dispose();
            updates.Changed -= UpdateMenu;
            updates.Dispose();
            tray.Visible = false;
            tray.Dispose();
            menu.Dispose();
            refresh.Dispose();
            appIcon.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Writes a placement.txt diagnostic: taskbar rectangle, widget bounds, whether the widget
        /// lies inside the taskbar, visibility and whether a frame was rendered.
        /// </summary>
        internal void SavePlacementReport(string directory)
        {
            IntPtr taskbar = Native.FindWindow("Shell_TrayWnd", null);
            Native.Rect rect;
            Native.GetWindowRect(taskbar, out rect);
            Rectangle tray = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            File.WriteAllText(Path.Combine(directory, "placement.txt"),
                "Taskbar: " + tray + Environment.NewLine +
                "Mileage: " + Bounds + Environment.NewLine +
                "Inside taskbar: " + tray.Contains(Bounds) + Environment.NewLine +
                "Visible: " + Visible + Environment.NewLine + "Alpha rendered: " + rendered);
        }
    }
}
