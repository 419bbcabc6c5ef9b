/*
 * Sends the typed account details to AuthenticationService as a registration; on success the typed
 * ID is handed back through RegisteredUserId and the dialog closes with true, otherwise the
 * returned message is shown and the button enabled again.
 */
using System.Windows;
using ScreenOcr.Services;

namespace ScreenOcr;

public partial class RegistrationWindow : Window
{
    /// <summary>Set only when the dialog closes with a true result.</summary>
    public string RegisteredUserId { get; private set; } = string.Empty;
    private readonly AuthenticationService _authentication = new();

    public RegistrationWindow()
    {
        InitializeComponent();
        // The service owns an HttpClient, released when the window closes whatever the result.
        Closed += (_, _) => _authentication.Dispose();
        Loaded += (_, _) => UserIdBox.Focus();
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so another click cannot send a second request while one is awaited.
        RegisterButton.IsEnabled = false;
        MessageText.Text = "회원가입을 요청하고 있습니다.";

        var result = await _authentication.LoginAsync(UserIdBox.Text, PasswordBox.Password, true, NameBox.Text, EmailBox.Text);
        if (result.Success)
        {
            RegisteredUserId = UserIdBox.Text;
            DialogResult = true;
            return;
        }

        MessageText.Text = result.Message;
        RegisterButton.IsEnabled = true;
    }
}
