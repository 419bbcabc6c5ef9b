/*
 * Signs users in against the licence server and keeps the granted session in a JSON file under
 * LocalApplicationData so the next start can revalidate without asking. LoginAsync and
 * RestoreAndValidateAsync both end in SignInAsync, which posts the credentials with any audit
 * events queued offline and saves the returned session with the password and machine name.
 * PostAsync turns a non-success answer into RefusedException, while network failures, timeouts and
 * malformed JSON count as unreachable; only a restore then falls back to the saved session, under
 * the offline rules.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ScreenOcr.Models;

namespace ScreenOcr.Services;

/// <summary>
/// Outcome for the login UI: ShouldExit asks the caller to quit rather than retry, and Session is
/// null after a registration or a failure.
/// </summary>
public sealed class AuthResult
{
    public bool Success { get; init; }
    public bool ShouldExit { get; init; }
    public string Message { get; init; } = string.Empty;
    public AuthSession? Session { get; init; }

    public static AuthResult Ok(AuthSession? session, string message) => new() { Success = true, Session = session, Message = message };
    public static AuthResult Fail(string message, bool shouldExit = false) => new() { Message = message, ShouldExit = shouldExit };
}

public sealed class AuthenticationService : IDisposable
{
    private const string ProgramName = "ScreenOCR";
    /// <summary>
    /// How long a saved session may be used offline after its last successful online sign-in.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for both server bodies and
    /// the session file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenOcr", "session.json");
    /// <summary>
    /// The address is read from SCREENOCR_SERVER when the instance is built, so changing the
    /// variable affects only services created afterwards; relative paths such as api/login resolve
    /// against it.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("SCREENOCR_SERVER") ?? "http://localhost:5080/"),
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// With register set, the server makes the account and its trial and the result carries no
    /// session; otherwise the granted session is saved for the next start.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string userId, string password, bool register, string name, string email)
    {
        // Checked before any request, so blank input costs no network call; a password of spaces
        // passes, an ID of spaces does not.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrEmpty(password))
        {
            return AuthResult.Fail("아이디와 비밀번호를 입력하세요.");
        }

        try
        {
            // The response body is discarded and no session is granted; the user signs in
            // afterwards.
            if (register)
            {
                (await PostAsync("api/register", new { userId, password, name, email, programName = ProgramName, computerName = Environment.MachineName })).Dispose();
                return AuthResult.Ok(null, "");
            }

            // Events queued during earlier offline runs are sent with this login, read from any
            // saved session.
            return AuthResult.Ok(await SignInAsync(userId, password, LoadSession()?.PendingEvents ?? new()), "");
        }
        catch (RefusedException ex)
        {
            return AuthResult.Fail(ex.Message, ex.ShouldExit);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            return AuthResult.Fail("라이선스 서버에 연결할 수 없습니다. 인터넷 연결을 확인하세요.");
        }
    }

    public async Task<AuthResult> RestoreAndValidateAsync()
    {
        var saved = LoadSession();
        if (saved is null)
        {
            // An empty message tells the caller there was nothing to restore, as opposed to a
            // refusal.
            return AuthResult.Fail("");
        }

        try
        {
            // The saved password is sent again, so each start with a connection revalidates online
            // and replaces the saved session with the server's answer.
            return AuthResult.Ok(await SignInAsync(saved.UserId, saved.SavedPassword, saved.PendingEvents), "");
        }
        catch (RefusedException ex)
        {
            // A refusal ends the saved login: the file is removed and the caller told to exit, so
            // the next start needs credentials again.
            File.Delete(_path);
            return AuthResult.Fail(ex.Message, true);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            // Offline use is allowed only within the grace period and only while the clock has not
            // been set back past a time this PC or the server has already seen.
            var now = DateTime.UtcNow;
            // Example: if the last run observed 10:00 and the clock now reads 09:00, now is
            // earlier than LastObservedUtc and offline use is refused.
            if (now < saved.LastObservedUtc || now < saved.LastServerTimeUtc)
            {
                return AuthResult.Fail("PC의 시간이 변경되었습니다. 인터넷에 연결한 뒤 다시 로그인하세요.", true);
            }
            if (saved.ExpiresAtUtc < now)
            {
                return AuthResult.Fail("라이선스가 만료되었습니다.", true);
            }
            // Example: a last online check 8 days ago exceeds 7 days and is refused; exactly 7
            // days still passes, since the comparison is strict.
            if (now - saved.LastOnlineValidationUtc > OfflineGrace)
            {
                return AuthResult.Fail("오프라인 사용 기간(7일)이 지났습니다. 인터넷에 연결한 뒤 다시 로그인하세요.", true);
            }

            // Storing now as the latest observed time moves the rollback check forward with each
            // offline start, and the queued event goes out with the next online sign-in.
            saved.IsOffline = true;
            saved.LastObservedUtc = now;
            saved.PendingEvents.Add(new ClientAuditEvent { Type = "offline", ClientTime = now });
            SaveSession(saved);
            return AuthResult.Ok(saved, $"라이선스 서버에 연결할 수 없어 오프라인 모드로 실행합니다.\n마지막 온라인 확인: {saved.LastOnlineValidationUtc.ToLocalTime():yyyy-MM-dd HH:mm}");
        }
    }

    public async Task CleanupForUninstallAsync()
    {
        var saved = LoadSession();
        if (saved is not null)
        {
            // Freeing this PC on the server is best effort; the local data goes either way.
            try { (await PostAsync("api/logout", new { computerName = saved.ComputerName }, saved.AccessToken)).Dispose(); } catch { }
        }
        // Settings are cleared whatever the logout result.
        new SettingsService().Clear();
    }

    public void Dispose() => _http.Dispose();

    private async Task<AuthSession> SignInAsync(string userId, string password, List<ClientAuditEvent> pendingEvents)
    {
        using var response = await PostAsync("api/login", new { userId, password, programName = ProgramName, computerName = Environment.MachineName, pendingEvents });
        // A success with a null body becomes a JsonException, which IsUnreachable counts as no
        // answer.
        var session = await response.Content.ReadFromJsonAsync<AuthSession>(Json) ?? throw new JsonException("빈 세션 응답");
        session.SavedPassword = password;
        session.ComputerName = Environment.MachineName;
        // Both timestamps come from the local clock at a successful online check; the offline
        // rules compare against them later.
        session.LastOnlineValidationUtc = session.LastObservedUtc = DateTime.UtcNow;
        session.IsOffline = false;
        // The pending events went with this request.
        session.PendingEvents = new();
        SaveSession(session);
        return session;
    }

    /// <summary>
    /// Returns the 2xx response, or throws RefusedException with the server's message; no answer
    /// at all throws HttpRequestException or TaskCanceledException.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string path, object body, string accessToken = "")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        // An empty token means no Authorization header; only logout passes one.
        if (accessToken != "") request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _http.SendAsync(request);
        // The caller owns the returned response and must dispose it; every caller here does so.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            ServerError? error = null;
            // A refusal body that is not JSON falls back to a generic message with the status code
            // and ShouldExit false.
            try { error = await response.Content.ReadFromJsonAsync<ServerError>(Json); } catch (JsonException) { }
            throw new RefusedException(error?.Message ?? $"서버가 요청을 거부했습니다. ({(int)response.StatusCode})", error?.ShouldExit ?? false);
        }
    }

    /// <summary>No answer, a timeout, or an answer that is not a session.</summary>
    private static bool IsUnreachable(Exception ex) => ex is HttpRequestException or TaskCanceledException or JsonException;

    private AuthSession? LoadSession()
    {
        // A missing or unreadable file is treated as no saved session.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(_path), Json) : null; } catch { return null; }
    }

    private void SaveSession(AuthSession session)
    {
        // Creates the folder on the first save; later calls find it already there.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(session, Json));
    }

    private sealed record ServerError(string? Message, bool ShouldExit);

    /// <summary>
    /// Carries the server's refusal out of PostAsync so callers can tell it apart from a network
    /// failure.
    /// </summary>
    private sealed class RefusedException(string message, bool shouldExit) : Exception(message)
    {
        public bool ShouldExit { get; } = shouldExit;
    }
}
