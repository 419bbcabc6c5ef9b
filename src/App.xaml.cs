/*
 * Starts the app in one of two ways: it either runs an uninstall cleanup and exits, or it restores
 * a saved session and, if that fails, falls back to a login dialog before opening the main window.
 * Until the main window is shown, the app only exits through explicit Shutdown calls, which every
 * early exit path makes.
 */
using System.Windows;
using ScreenOcr.Services;

namespace ScreenOcr;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Without this, closing the login dialog as the last open window would end the app before
        // the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (e.Args.Any(arg => string.Equals(arg, "--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var cleanup = new AuthenticationService();
                await cleanup.CleanupForUninstallAsync();
            }
            finally
            {
                Shutdown();
            }
            return;
        }

        try
        {
            using var authentication = new AuthenticationService();
            var local = await authentication.RestoreAndValidateAsync();
            if (!local.Success)
            {
                // The message is shown only when the failure is flagged to exit, and the login
                // dialog still opens afterward.
                if (local.ShouldExit && !string.IsNullOrWhiteSpace(local.Message))
                {
                    MessageBox.Show(local.Message, "ScreenOCR 라이선스", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                var login = new LoginWindow();
                if (login.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }

                // The dialog's session replaces the failed result, and the empty message keeps the
                // offline notice below from appearing.
                local = AuthResult.Ok(login.Session, "");
            }

            var main = new MainWindow(local.Session ?? throw new InvalidOperationException("로그인 세션이 없습니다."));
            MainWindow = main;
            main.Show();
            // From here on, closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            if (!string.IsNullOrWhiteSpace(local.Message))
            {
                MessageBox.Show(local.Message, "ScreenOCR 오프라인 모드", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("ScreenOCR를 시작할 수 없습니다.\n\n" + ex.Message, "ScreenOCR", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}
