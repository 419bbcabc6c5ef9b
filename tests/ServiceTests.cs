/*
 * Exercises the authentication, settings and ClipFinder services against a throwaway data folder
 * and, where a test needs it, a local HTTP server that refuses every request. Each test instance
 * points XDG_DATA_HOME at a fresh temp folder and SCREENOCR_SERVER at an unused port, so the
 * licence server is unreachable by default; UseStandIn replaces that address with a running
 * refusing server. Services are created after these variables are set, because
 * AuthenticationService reads the address when constructed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ScreenOcr.Models;
using ScreenOcr.Services;
using Xunit;

// The tests share environment variables and the data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenOcr.Tests;

public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder and sees no other
    /// test's files.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;
    private readonly string _sessionPath;
    private HttpListener? _standIn;

    public ServiceTests()
    {
        // LocalApplicationData is XDG_DATA_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // The same path AuthenticationService builds, so tests can seed or check the session file
        // directly.
        _sessionPath = Path.Combine(_data, "ScreenOcr", "session.json");
        // A port that nothing listens on: the server is unreachable unless a test starts the stand-in.
        Environment.SetEnvironmentVariable("SCREENOCR_SERVER", FreeAddress());
    }

    public void Dispose()
    {
        // Closing the listener ends its accept loop before the folder and its contents are
        // deleted.
        _standIn?.Close();
        Directory.Delete(_data, true);
    }

    [Fact]
    public async Task Login_EmptyFieldIsAnsweredWithoutRequest()
    {
        // A server is running so that, if validation let a request through, its refusal message
        // would come back and fail the last assert.
        UseStandIn();
        using var service = new AuthenticationService();
        foreach (var (id, password) in new[] { ("", "secret"), ("user", "") })
        {
            var result = await service.LoginAsync(id, password, false, "", "");
            Assert.False(result.Success);
            Assert.NotEqual("", result.Message);
            Assert.NotEqual(LicenseServer.Program.RefusalMessage, result.Message);
        }
    }

    [Fact]
    public async Task LoginAndRegistration_RefusedByStandIn_ReturnItsMessageAndSaveNoSession()
    {
        UseStandIn();
        using var service = new AuthenticationService();

        var login = await service.LoginAsync("user", "secret", false, "", "");
        // Registration goes through the same PostAsync refusal path as login.
        var registration = await service.LoginAsync("user", "secret", true, "Name", "user@example.com");

        Assert.Equal((false, false, LicenseServer.Program.RefusalMessage), (login.Success, login.ShouldExit, login.Message));
        Assert.Equal((false, LicenseServer.Program.RefusalMessage), (registration.Success, registration.Message));
        // A refusal must not leave a session file.
        Assert.False(File.Exists(_sessionPath));
    }

    [Fact]
    public async Task Restore_WithoutSavedSession_FailsWithoutMessage()
    {
        using var service = new AuthenticationService();
        var result = await service.RestoreAndValidateAsync();
        Assert.Equal((false, false, ""), (result.Success, result.ShouldExit, result.Message));
    }

    [Fact]
    public async Task Restore_RefusedByStandIn_DeletesSessionAndExits()
    {
        UseStandIn();
        WriteSession(new AuthSession { UserId = "user", SavedPassword = "secret", LastOnlineValidationUtc = DateTime.UtcNow });
        using var service = new AuthenticationService();

        var result = await service.RestoreAndValidateAsync();

        // The server sends shouldExit false, yet a refused restore forces ShouldExit to true.
        Assert.Equal((false, true, LicenseServer.Program.RefusalMessage), (result.Success, result.ShouldExit, result.Message));
        Assert.False(File.Exists(_sessionPath));
    }

    /// <summary>
    /// Rows of (expiresInDays, lastOnlineDaysAgo, lastObservedInDays) relative to now, each
    /// breaking one offline rule; in the second row the last observed time lies a day ahead, so now
    /// is earlier than LastObservedUtc.
    /// </summary>
    public static TheoryData<int, int, int> OfflineRefusals => new()
    {
        { -1, 0, 0 },  // licence expired
        { 1, 0, 1 },   // clock set back behind the last time seen
        { 30, 8, 0 },  // grace period over
    };

    [Theory]
    [MemberData(nameof(OfflineRefusals))]
    public async Task Restore_Unreachable_RefusesOutsideOfflineRules(int expiresInDays, int lastOnlineDaysAgo, int lastObservedInDays)
    {
        var now = DateTime.UtcNow;
        WriteSession(new AuthSession
        {
            UserId = "user",
            ExpiresAtUtc = now.AddDays(expiresInDays),
            LastOnlineValidationUtc = now.AddDays(-lastOnlineDaysAgo),
            LastObservedUtc = now.AddDays(lastObservedInDays),
        });
        using var service = new AuthenticationService();

        // No server is started, so the request fails on the unused port and the offline rules
        // decide.
        var result = await service.RestoreAndValidateAsync();

        Assert.Equal((false, true), (result.Success, result.ShouldExit));
        Assert.NotEqual("", result.Message);
    }

    [Fact]
    public async Task Cleanup_RemovesLocalFolderEvenWhenLogoutIsRefused()
    {
        UseStandIn();
        // The token makes cleanup send a logout, which the server refuses.
        WriteSession(new AuthSession { UserId = "user", AccessToken = "token" });
        new SettingsService().Save(new AppSettings());
        using var service = new AuthenticationService();

        await service.CleanupForUninstallAsync();

        // Session and settings must both be gone along with the whole data folder.
        Assert.False(Directory.Exists(Path.Combine(_data, "ScreenOcr")));
    }

    [Fact]
    public void Settings_SavedValuesLoadBack_CorruptFileLoadsDefaults()
    {
        var service = new SettingsService();
        // Values away from the defaults, so loading them back proves each was saved.
        service.Save(new AppSettings { Modifiers = 9, VirtualKey = 90, HotkeyDisplay = "Alt + Win + Z", ActivateClipFinderOnHotkey = true, ClipFinderPath = "/x/ClipFinder.exe" });
        var loaded = service.Load();
        Assert.Equal((9u, 90, "Alt + Win + Z", true, "/x/ClipFinder.exe"), (loaded.Modifiers, loaded.VirtualKey, loaded.HotkeyDisplay, loaded.ActivateClipFinderOnHotkey, loaded.ClipFinderPath));

        // A corrupt settings file loads the default hotkey text instead of throwing.
        File.WriteAllText(Path.Combine(_data, "ScreenOcr", "settings.json"), "{ not json");
        Assert.Equal("Ctrl + Shift + O", service.Load().HotkeyDisplay);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void ClipFinder_ChecksPathThenStartsExecutable()
    {
        var service = new ClipFinderService();
        Assert.Equal("PathNotSet", service.LaunchOrActivate(" "));
        Assert.Equal("ClipFinderPathInvalid", service.LaunchOrActivate(Path.Combine(_data, "missing.exe")));

        // A shell script with Unix file modes, a setup that needs a non-Windows host.
        var executable = Path.Combine(_data, "clipfinder-test");
        var marker = Path.Combine(_data, "started");
        File.WriteAllText(executable, $"#!/bin/sh\ntouch '{marker}'\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // No running process of this name has a main window, so the script is started; the marker
        // file proves it ran.
        Assert.Equal("ClipFinderActivated", service.LaunchOrActivate(executable));
        // Polls for up to ten seconds, since the started process runs independently of the call.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), TimeSpan.FromSeconds(10)));
    }

    private void UseStandIn()
    {
        // A fresh port each call, so the server never takes the unreachable address set in the
        // constructor.
        var address = FreeAddress();
        _standIn = LicenseServer.Program.Start(address);
        Environment.SetEnvironmentVariable("SCREENOCR_SERVER", address);
    }

    private void WriteSession(AuthSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        // Written with default options and PascalCase names; the service's case-insensitive web
        // options still read it.
        File.WriteAllText(_sessionPath, JsonSerializer.Serialize(session));
    }

    private static string FreeAddress()
    {
        // Port 0 lets the OS choose a free port; the probe stops at once, leaving the port unused
        // and unreachable until something binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://localhost:{port}/";
    }
}
