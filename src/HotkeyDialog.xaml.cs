namespace ScreenOcr;

using System.Windows;
using System.Windows.Input;

/// <summary>
/// 캡처 단축키로 사용할 키 조합을 캡처하는 창.
/// 키를 누르면 조합을 즉시 덮어쓰지 않고 <see cref="Modifiers"/>/<see cref="VirtualKey"/>에
/// 보관합니다. 호출자가 OK/Cancel을 평가해 저장 여부를 결정합니다.
/// </summary>
public partial class HotkeyDialog : Window
{
    public HotkeyDialog()
    {
        InitializeComponent();
    }

    /// <summary>MOD_* 비트 조합. DialogResult=true인 경우에만 의미가 있습니다.</summary>
    public uint Modifiers { get; private set; }

    /// <summary>가상 키(VK) 코드. DialogResult=true인 경우에만 의미가 있습니다.</summary>
    public int VirtualKey { get; private set; }

    /// <summary>키 조합 표시 문자열(예: "Win + Shift + Z"). 성공 시에만 설정됩니다.</summary>
    public string DisplayText { get; private set; } = string.Empty;

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // 수식자 키 단독 입력은 무시하고 일반 키를 기다립니다.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        if (key == Key.Escape)
        {
            DialogResult = false;
            return;
        }

        // These are the MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN bit values. For example,
        // Win+Shift gives 0x0008 | 0x0004 = 0x000C.
        uint mods = 0;
        var parts = new List<string>();
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) { mods |= 0x0002; parts.Add("Ctrl"); }
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)     { mods |= 0x0001; parts.Add("Alt"); }
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)   { mods |= 0x0004; parts.Add("Shift"); }
        if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) { mods |= 0x0008; parts.Add("Win"); }

        // Escape was handled above, so a bare Escape cancels the dialog, while any other key
        // pressed without a modifier only shows a hint and the dialog stays open.
        if (mods == 0)
        {
            // 수식자 키가 없는 조합은 받지 않습니다.
            PressedText.Text = Localization.Get("ModifierRequired");
            return;
        }

        parts.Add(key.ToString());
        Modifiers = mods;
        // key is never Key.System at this point, so the conversion maps the key the user actually
        // pressed.
        VirtualKey = KeyInterop.VirtualKeyFromKey(key);
        DisplayText = string.Join(" + ", parts);

        PressedText.Text = DisplayText;
        e.Handled = true;
        // Setting DialogResult closes the modal dialog, so properties are assigned first and the
        // caller reads them only after a true result.
        DialogResult = true;
    }
}
