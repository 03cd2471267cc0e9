using System;
using System.Drawing;
using System.Windows.Forms;

namespace MouseMileage {
/// <summary>
/// Asks for the nickname when joining the ranking or renaming; OnlineClient.JoinOrRename checks it.
/// </summary>
public sealed class NicknameForm : AppWindow {
    public readonly TextBox Input;
    public NicknameForm(string nickname, bool enrolled) : base(enrolled ? Appearance.Choose("닉네임 변경", "별명 바꾸기") : Appearance.Choose("랭킹 참여", "함께 산책하기"), 400, 218) {
        Controls.Add(Ui.Label(enrolled ? Appearance.Choose("새 닉네임을 입력하세요", "새 별명을 알려 주세요")
            : Appearance.Choose("랭킹에 표시할 닉네임을 정하세요", "친구들이 부를 별명을 정해 주세요"), 24, 20, 352, 32, 14f, true));
        Controls.Add(Ui.Label(Appearance.Choose("글자·숫자·공백·_ . - 로 2~16자", "글자·숫자·공백·_ . - 로 2~16자까지 괜찮아요"), 24, 58, 352, 26, 9f, false, true));
        Input = new TextBox { Text = nickname ?? "", MaxLength = 16, Bounds = new Rectangle(24, 96, 352, 30), Font = Appearance.Font(10.5f) };
        Controls.Add(Input);
        var cancel = Ui.Button("취소", 144, 162, 110, 34);
        cancel.DialogResult = DialogResult.Cancel;
        var ok = Ui.Button(enrolled ? "변경" : Appearance.Choose("참여하기", "함께 걷기"), 266, 162, 110, 34, true);
        ok.DialogResult = DialogResult.OK;
        Controls.Add(cancel); Controls.Add(ok);
        AcceptButton = ok; CancelButton = cancel;
        Shown += delegate { Input.Focus(); Input.SelectAll(); };
    }
}
}
