/*
 * Reads and writes the launch choices in an XML settings file, and builds the dialog that asks the
 * user for them. Load starts from defaults and then overrides them from the settings file when it
 * parses. It counts setup as done if either older data file already exists. Save writes through a
 * temporary file and then updates the in-memory properties.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MouseMileage {
public sealed class LaunchPreferences {
    string path;
    public bool Completed { get; private set; }
    public bool CheckUpdates { get; private set; }
    /// <summary>
    /// Any failure, such as a missing file, a missing element or text that is not a boolean, is
    /// swallowed. The defaults then stay: CheckUpdates true, and Completed true only if a data file
    /// exists.
    /// </summary>
    public static LaunchPreferences Load(string folder) {
        LaunchPreferences preferences = new LaunchPreferences {
            path = Path.Combine(folder, "launch-settings.xml"), CheckUpdates = true,
            Completed = File.Exists(Path.Combine(folder, "distance.xml")) ||
                        File.Exists(Path.Combine(folder, "online.xml"))
        };
        try {
            XElement root = XElement.Load(preferences.path);
            preferences.CheckUpdates = bool.Parse(root.Element("checkUpdates").Value);
            // Completed becomes true here only after the value parsed successfully.
            preferences.Completed = true;
        } catch {}
        return preferences;
    }
    public void Save(bool checkUpdates) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writing to a .tmp file first means a failed write leaves the existing settings file
        // untouched.
        new XElement("launch", new XElement("checkUpdates", checkUpdates)).Save(path + ".tmp");
        // File.Move throws when the destination exists, so an existing file is swapped in with
        // File.Replace instead.
        if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
        else File.Move(path + ".tmp", path);
        // Properties change only after the file is in place, so an exception above leaves them as
        // they were.
        CheckUpdates = checkUpdates; Completed = true;
    }
}
public sealed class LaunchSettingsForm : AppWindow {
    public readonly CheckBox AutoStart, CheckUpdates;
    public LaunchSettingsForm(bool first, bool autoStart, bool checkUpdates) : base(Appearance.Choose("시작 설정", "산책 준비"), 440, 300) {
        Controls.Add(Ui.Label(Appearance.Choose("시작 방식을 선택해 주세요", "산책을 시작하기 전에"), 24, 20, 392, 38, 16f, true, false));
        Controls.Add(Ui.Label(Appearance.Choose("나중에도 트레이의 시작 설정에서 바꿀 수 있습니다.", "나중에도 시작 설정에서 바꿀 수 있어요."), 24, 66, 392, 38, 10f, false, true));
        AutoStart = new CheckBox { Text = Appearance.Choose("컴퓨터를 켜면 자동으로 시작", "컴퓨터를 켜면 함께 산책 시작하기"), Checked = autoStart,
            Bounds = new System.Drawing.Rectangle(24, 116, 392, 32), Font = Appearance.Font(9.5f, false) };
        CheckUpdates = new CheckBox { Text = Appearance.Choose("새 업데이트 자동 확인", "새 소식이 있으면 알려주기"), Checked = checkUpdates,
            Bounds = new System.Drawing.Rectangle(24, 158, 392, 32), Font = Appearance.Font(9.5f, false) };
        Controls.Add(AutoStart); Controls.Add(CheckUpdates);
        Controls.Add(Ui.Label(Appearance.Choose("업데이트는 확인 후 버튼을 눌러야 설치됩니다.", "새 버전은 물어보고, 좋다고 하면 준비할게요."), 24, 202, 392, 32, 9f, false, true));
        var ok = Ui.Button(first ? Appearance.Choose("시작하기", "산책 시작") : "저장", 296, 248, 120, 34, true);
        // OK closes the dialog with DialogResult.OK, and AcceptButton lets Enter trigger it.
        ok.DialogResult = DialogResult.OK; Controls.Add(ok); AcceptButton = ok;
    }
}
}
