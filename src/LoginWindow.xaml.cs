/*
 * Collects a user ID and password, checks them with an authentication service, and on success
 * closes as an accepted dialog that exposes the session. Registration runs in a child dialog that
 * prefills the user ID. The window owns a single service instance and disposes it when it closes.
 */
using System.Windows;
using System.Windows.Input;
using ScreenOcr.Models;
using ScreenOcr.Services;

namespace ScreenOcr;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only on a successful login, right before DialogResult becomes true.
    /// </summary>
    public AuthSession? Session { get; private set; }
    private readonly AuthenticationService _authentication = new();

    public LoginWindow()
    {
        InitializeComponent();
        ComputerNameText.Text = "등록 PC: " + Environment.MachineName + " (계정당 최대 3대)";
        // Disposal is tied to Closed, so the service must not be used after the window closes.
        Closed += (_, _) => _authentication.Dispose();
        Loaded += (_, _) => UserIdBox.Focus();
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        var registration = new RegistrationWindow { Owner = this };
        if (registration.ShowDialog() == true)
        {
            UserIdBox.Text = registration.RegisteredUserId;
            PasswordBox.Clear();
            MessageText.Text = "회원가입과 14일 무료체험 등록이 완료되었습니다. 비밀번호를 입력해 로그인하세요.";
            PasswordBox.Focus();
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await LoginAsync();
        }
    }

    private async Task LoginAsync()
    {
        // A disabled button means a login is pending or the app is exiting, so Enter starts none.
        if (!LoginButton.IsEnabled)
        {
            return;
        }

        LoginButton.IsEnabled = false;
        MessageText.Text = "계정과 라이선스를 확인하고 있습니다.";

        var result = await _authentication.LoginAsync(
            UserIdBox.Text,
            PasswordBox.Password,
            false,
            string.Empty,
            string.Empty);
        // Cleared after every attempt, whether it succeeds or fails, so a retry needs the password
        // entered again.
        PasswordBox.Clear();

        if (result.Success && result.Session != null)
        {
            Session = result.Session;
            DialogResult = true;
            return;
        }

        // A failure flagged to exit shuts down the whole application and leaves the button
        // disabled, so no further login can start.
        if (result.ShouldExit)
        {
            MessageBox.Show(result.Message, "ScreenOCR 라이선스", MessageBoxButton.OK, MessageBoxImage.Error);
            System.Windows.Application.Current.Shutdown();
            return;
        }

        MessageText.Text = result.Message;
        // Only an ordinary failure re-enables the button for another attempt.
        LoginButton.IsEnabled = true;
        PasswordBox.Focus();
    }
}
