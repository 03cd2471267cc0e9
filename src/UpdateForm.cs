/*
 * Builds the offer from updates.Available, read once in the constructor: the new and running
 * versions, the release notes, a progress bar and a status line. The install button's handler
 * captures that same release and awaits Download. Download feeds progress into the bar and, on
 * success, sets Package before Release. Package and Release stay null unless a download has
 * succeeded, so a caller should read them only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MouseMileage {
/// <summary>
/// Offers the update that UpdateClient found; the button downloads and verifies it, then the
/// dialog closes with OK and hands Package and Release to the caller. A failed download can be
/// tried again.
/// </summary>
public sealed class UpdateForm : AppWindow {
    /// <summary>
    /// Holds the string that updates.Download returned; it is assigned only when that call
    /// completes without throwing.
    /// </summary>
    public string Package { get; private set; }
    public UpdateRelease Release { get; private set; }
    readonly UpdateClient updates;
    readonly ProgressBar progress;
    readonly Label status;
    readonly ThemeButton install, cancel;
    public UpdateForm(UpdateClient updates) : base(Appearance.Choose("업데이트", "새 소식"), 440, 330) {
        this.updates = updates;
        // Read once here: the click handler's closure keeps this object, so the text shown and the
        // release downloaded are the same one.
        UpdateRelease release = updates.Available;
        Controls.Add(Ui.Label(Appearance.Choose("새 버전이 있습니다", "새 버전이 도착했어요") + " · v" + release.version, 24, 20, 392, 32, 14f, true));
        Controls.Add(Ui.Label(Appearance.Choose("현재 버전", "지금 버전") + " v" + UpdateClient.VersionText, 24, 56, 392, 24, 9f, false, true));
        // Notes may be null. CRLF is first folded to LF and every LF is then widened to CRLF, so
        // mixed text such as "a\r\nb\nc" becomes "a\r\nb\r\nc"; a multiline TextBox breaks lines
        // only at CRLF.
        var notes = new TextBox { Text = (release.notes ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical,
            Bounds = new Rectangle(24, 88, 392, 116), BackColor = Appearance.Paper, ForeColor = Appearance.Ink, Font = Appearance.Font(9f), BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(notes);
        progress = new ProgressBar { Bounds = new Rectangle(24, 216, 392, 14), Minimum = 0, Maximum = 100 };
        Controls.Add(progress);
        status = Ui.Label(Appearance.Choose("설치하면 앱이 잠시 닫혔다가 다시 열립니다.", "설치하면 잠깐 쉬었다가 다시 돌아올게요."), 24, 236, 392, 40, 9f, false, true);
        Controls.Add(status);
        cancel = Ui.Button("나중에", 160, 280, 110, 34);
        cancel.DialogResult = DialogResult.Cancel;
        install = Ui.Button(Appearance.Choose("다운로드 및 설치", "받아서 설치하기"), 282, 280, 134, 34, true);
        // The handler is async void, so Download catches the download's failures and shows them in
        // the status label instead of letting them escape the handler.
        install.Click += async delegate { await Download(release); };
        Controls.Add(cancel); Controls.Add(install);
        CancelButton = cancel;
    }
    async System.Threading.Tasks.Task Download(UpdateRelease release) {
        // Both buttons stay off while the download runs; otherwise a second click could start a
        // parallel Download of the same release.
        install.Enabled = cancel.Enabled = false;
        status.Text = Appearance.Choose("다운로드 중…", "새 버전을 받아 오는 중이에요…");
        try {
            // A Progress<int> created on the UI thread posts each report back to that thread, so
            // the lambda may touch the bar. Values are clamped because a Value outside 0–100
            // throws ArgumentOutOfRangeException: 130 becomes 100 and -5 becomes 0.
            Package = await updates.Download(release, new Progress<int>(p => progress.Value = Math.Max(0, Math.Min(100, p))));
            Release = release;
            // Forces a full bar even if the last report was below 100.
            progress.Value = 100;
            DialogResult = DialogResult.OK;
            Close();
        } catch (Exception ex) {
            // If the form was disposed while the download was awaited, touching its controls would
            // throw ObjectDisposedException, so the failure is dropped.
            if (IsDisposed) return;
            progress.Value = 0;
            status.Text = Ui.ErrorText(ex.Message);
            // The next click runs the same handler again with the same release.
            install.Text = "다시 시도";
            install.Enabled = cancel.Enabled = true;
        }
    }
}
}
