/*
 * Plain data types with no behaviour of their own: an OCR result (text, word boxes and page size),
 * user hotkey and launch settings, and an authentication session holding tokens, a license period,
 * timestamps, an offline flag and queued audit events.
 */
namespace ScreenOcr.Models;

public sealed record OcrWordPosition(string Text, double X, double Y, double Width, double Height);
public sealed class OcrDocument
{
    public string PlainText { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a document built without words still enumerates safely.
    /// </summary>
    public IReadOnlyList<OcrWordPosition> Words { get; init; } = Array.Empty<OcrWordPosition>();
    public double Width { get; init; }
    public double Height { get; init; }
}
public sealed class AppSettings
{
    /// <summary>
    /// Kept apart from HotkeyDisplay, which is a separate stored string, so changing the modifiers
    /// or key here does not update the displayed text.
    /// </summary>
    public uint Modifiers { get; set; } = 6;
    /// <summary>
    /// The key is stored as the character code of uppercase 'O'.
    /// </summary>
    public int VirtualKey { get; set; } = (int)'O';
    public string HotkeyDisplay { get; set; } = "Ctrl + Shift + O";
    public bool ActivateClipFinderOnHotkey { get; set; }
    public string ClipFinderPath { get; set; } = string.Empty;
}
public sealed class ClientAuditEvent { public string Type { get; set; } = string.Empty; public DateTime ClientTime { get; set; } }
public sealed class AuthSession
{
    public int UserPk { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string SavedPassword { get; set; } = string.Empty;
    public string ProgramName { get; set; } = "ScreenOCR";
    public string LicenseType { get; set; } = "";
    public string LicenseName { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the token and validation times below, which default to DateTime.MinValue
    /// when unset.
    /// </summary>
    public DateTime? StartsAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime TokenExpiresAtUtc { get; set; }
    public DateTime LastOnlineValidationUtc { get; set; }
    public DateTime LastServerTimeUtc { get; set; }
    public DateTime LastObservedUtc { get; set; }
    public bool IsOffline { get; set; }
    public List<ClientAuditEvent> PendingEvents { get; set; } = new();
}
