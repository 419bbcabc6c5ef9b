/*
 * Looks up UI text by key in a fixed table of Korean and English pairs. It picks Korean when the
 * current UI culture's two-letter language is "ko" and English for every other language.
 * TrExtension exposes the same lookup to XAML, so markup and code behind share one table.
 */
using System.Globalization;
using System.Windows.Markup;

namespace ScreenOcr;

public static class Localization
{
    /// <summary>
    /// Each key maps to a (Korean, English) tuple. Entries whose text contains {0} expect an
    /// argument passed to Get, and calling Get with some arguments but too few for the placeholders
    /// makes string.Format throw a FormatException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Korean, string English)> Strings =
        new Dictionary<string, (string, string)>
        {
            ["MainTitle"] = ("화면 OCR", "Screen OCR"),
            ["MainDescription"] = ("단축키를 누르고 화면 영역을 선택하면 텍스트를 읽습니다.", "Press the hotkey and select a screen area to read its text."),
            ["Settings"] = ("설정", "Settings"),
            ["HotkeySettings"] = ("단축키 설정", "Hotkey settings"),
            ["EmptyResult"] = ("캡처한 텍스트가 여기에 표시됩니다.", "Captured text will appear here."),
            ["Save"] = ("저장", "Save"),
            ["Cancel"] = ("취소", "Cancel"),
            ["CaptureHotkey"] = ("캡처 단축키", "Capture hotkey"),
            ["ActivateClipFinderOnHotkey"] = ("단축키 사용 시 ClipFinder도 실행/활성화", "Launch/activate ClipFinder when the hotkey is used"),
            ["ChangeHotkey"] = ("단축키 변경", "Change hotkey"),
            ["CaptureNow"] = ("지금 캡처", "Capture now"),
            ["RecognizedText"] = ("인식된 텍스트", "Recognized text"),
            ["ImageMode"] = ("이미지", "Image"),
            ["TextMode"] = ("텍스트", "Text"),
            ["CombinedMode"] = ("함께 보기", "Combined"),
            ["SaveImage"] = ("이미지 저장", "Save image"),
            ["CopyImage"] = ("이미지 복사", "Copy image"),
            ["CopyText"] = ("텍스트 복사", "Copy text"),
            ["ImageCapturedRecognizing"] = ("이미지를 캡처했습니다. 텍스트를 인식하는 중…", "Image captured. Recognizing text…"),
            ["PngFilter"] = ("PNG 이미지 (*.png)|*.png", "PNG image (*.png)|*.png"),
            ["ImageSaved"] = ("캡처 이미지를 저장했습니다.", "Captured image saved."),
            ["ImageCopied"] = ("캡처 이미지를 클립보드에 복사했습니다.", "Captured image copied to the clipboard."),
            ["Copy"] = ("복사", "Copy"),
            ["ClipFinderIntegration"] = ("ClipFinder 연동", "ClipFinder integration"),
            ["ClipFinderDescription"] = ("ClipFinder 실행 파일을 지정하면 함께 실행하거나 이미 실행 중인 창을 활성화합니다.", "Select the ClipFinder executable to launch it or activate its existing window."),
            ["ExecutablePath"] = ("실행 파일 경로", "Executable path"),
            ["Browse"] = ("찾아보기", "Browse"),
            ["LaunchActivate"] = ("실행 / 활성화", "Launch / Activate"),
            ["PathNotSet"] = ("경로를 지정하지 않았습니다.", "No executable path has been selected."),
            ["HowToUse"] = ("사용 방법", "How to use"),
            ["Instructions"] = ("1. 단축키 변경에서 원하는 키 조합 입력\n2. 단축키 또는 지금 캡처 클릭\n3. 마우스로 읽을 영역을 드래그\n4. Esc 키로 캡처 취소",
                "1. Choose a key combination under Change hotkey\n2. Press the hotkey or click Capture now\n3. Drag over the area you want to read\n4. Press Esc to cancel capture"),
            ["Ready"] = ("준비", "Ready"),
            ["HotkeyDialogTitle"] = ("단축키 설정", "Set hotkey"),
            ["PressCombination"] = ("사용할 키 조합을 눌러 주세요", "Press the key combination you want to use"),
            ["CombinationHelp"] = ("Ctrl, Alt, Shift, Windows 키 중 하나 이상과 일반 키를 함께 누르세요.", "Press a regular key together with Ctrl, Alt, Shift, or the Windows key."),
            ["WaitingForKeys"] = ("키 입력 대기 중…", "Waiting for keys…"),
            ["ModifierRequired"] = ("조합 키(Ctrl/Alt/Shift/Win)를 함께 눌러 주세요.", "Include Ctrl, Alt, Shift, or the Windows key."),
            ["SelectArea"] = ("읽을 화면 영역을 드래그하세요. Esc 키로 취소할 수 있습니다.", "Drag over the screen area to read. Press Esc to cancel."),
            ["CaptureCancelled"] = ("캡처를 취소했습니다.", "Capture cancelled."),
            ["Recognizing"] = ("텍스트를 인식하는 중…", "Recognizing text…"),
            ["NoTextFound"] = ("텍스트를 찾지 못했습니다. Windows 언어 팩과 이미지 선명도를 확인하세요.", "No text was found. Check your Windows language pack and image clarity."),
            ["RecognitionComplete"] = ("텍스트 인식이 완료되었습니다.", "Text recognition complete."),
            ["Error"] = ("오류: {0}", "Error: {0}"),
            ["HotkeyInUse"] = ("이 단축키는 다른 프로그램에서 사용 중입니다. 다른 조합을 선택하세요.", "This hotkey is already in use. Choose another combination."),
            ["HotkeySet"] = ("단축키를 {0}(으)로 설정했습니다.", "Hotkey set to {0}."),
            ["SelectClipFinder"] = ("ClipFinder 실행 파일 선택", "Select the ClipFinder executable"),
            ["ExecutableFilter"] = ("실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*", "Executable files (*.exe)|*.exe|All files (*.*)|*.*"),
            ["Copied"] = ("인식된 텍스트를 클립보드에 복사했습니다.", "Recognized text copied to the clipboard."),
            ["ReadyWithHotkey"] = ("준비 — {0} 키를 누르세요.", "Ready — press {0}."),
            ["HotkeyRegisterFailed"] = ("저장된 단축키를 등록하지 못했습니다. 단축키를 변경하세요.", "The saved hotkey could not be registered. Please change it."),
            ["OcrUnavailable"] = ("Windows OCR 언어 팩을 사용할 수 없습니다.", "No Windows OCR language pack is available."),
            ["ClipFinderPathInvalid"] = ("ClipFinder 실행 파일 경로를 확인해 주세요.", "Check the ClipFinder executable path."),
            ["ClipFinderLaunchFailed"] = ("ClipFinder를 실행하지 못했습니다.", "ClipFinder could not be launched."),
            ["ClipFinderActivated"] = ("ClipFinder가 실행/활성화되었습니다.", "ClipFinder has been launched/activated.")
        };

    /// <summary>
    /// Read on every call, so a culture change applies to the next lookup. For example, ko-KR
    /// yields Korean, while en-US or ja-JP yields English.
    /// </summary>
    public static bool IsKorean => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko";

    public static string Get(string key, params object[] args)
    {
        // An unknown key is returned unchanged, so a mistyped key shows up in the UI as its own
        // name instead of throwing.
        if (!Strings.TryGetValue(key, out var pair)) return key;
        var text = IsKorean ? pair.Korean : pair.English;
        // With no args the text is returned as is, so placeholders stay literal. With args,
        // Get("HotkeySet", "Ctrl + Z") yields "Hotkey set to Ctrl + Z." in English, formatted with
        // the current culture. Args beyond the placeholders are ignored.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}

/// <summary>
/// Markup extension that lets XAML produce a localized string by key, set either positionally or
/// through the Key property.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Used when XAML sets Key as a named property instead of passing it positionally.
    /// </summary>
    public TrExtension()
    {
    }

    /// <summary>
    /// Used by the positional form, where XAML passes the key directly.
    /// </summary>
    public TrExtension(string key)
    {
        Key = key;
    }

    /// <summary>
    /// Resolves once, when XAML loads the value, so already-loaded text does not follow a later
    /// culture change. The service provider is not consulted.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Localization.Get(Key);
}
