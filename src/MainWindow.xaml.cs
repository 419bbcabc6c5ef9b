/*
 * Owns the global hotkey, the capture-then-recognize flow and the result views. The hotkey is
 * registered against the window handle once SourceInitialized fires, and WndProc turns each
 * WM_HOTKEY for HotkeyId into an optional ClipFinder launch followed by CaptureAsync. CaptureAsync
 * hides the window, takes a selection from CaptureWindow, stores it in _image and passes it to
 * OcrService; ShowDocument then fills the image, text and word-box views, and ShowView picks which
 * are visible from the mode buttons. _settings is the saved state: the settings panel edits only
 * its controls until Save copies them back.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ScreenOcr.Models;
using ScreenOcr.Services;

namespace ScreenOcr;

public partial class MainWindow : Window
{
    /// <summary>
    /// Message number of WM_HOTKEY; WndProc compares it with each message the window receives.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// The one ID used by every RegisterHotKey and UnregisterHotKey call here, so a new
    /// registration replaces the old one and WndProc can match it against wParam.
    /// </summary>
    private const int HotkeyId = 1;
    private readonly SettingsService _settingsService = new();
    private readonly ClipFinderService _clipFinder = new();
    private readonly OcrService _ocr = new();
    /// <summary>The saved settings; the settings panel's controls hold the edits until Save.</summary>
    private readonly AppSettings _settings;
    private IntPtr _handle;
    /// <summary>
    /// The last captured selection; null until a capture succeeds, and ShowView shows the empty
    /// placeholder while it is null.
    /// </summary>
    private BitmapSource? _image;
    private OcrDocument _document = new();
    /// <summary>
    /// Set for the whole of CaptureAsync, including the awaited OCR, and cleared only in its
    /// finally block.
    /// </summary>
    private bool _capturing;

    public MainWindow(AuthSession session)
    {
        InitializeComponent();
        Title = $"{Localization.Get("MainTitle")} - {session.UserId} ({session.LicenseName})";
        // Loaded before ShowSettings and SourceInitialized, because both read their values from
        // _settings.
        _settings = _settingsService.Load();
        ShowSettings();
        StatusText.Text = Localization.Get("Ready");
        CombinedModeButton.IsChecked = true;

        // RegisterHotKey needs the window handle, which exists only from SourceInitialized.
        SourceInitialized += (_, _) =>
        {
            _handle = new WindowInteropHelper(this).Handle;
            // Routes this window's messages through WndProc, where WM_HOTKEY arrives.
            HwndSource.FromHwnd(_handle).AddHook(WndProc);
            // A failed registration is only reported; the app keeps running and a different
            // combination can be set from the settings panel.
            SetStatus(RegisterSavedHotkey() ? "ReadyWithHotkey" : "HotkeyRegisterFailed", _settings.HotkeyDisplay);
        };
        Closed += (_, _) => UnregisterHotKey(_handle, HotkeyId);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            // Marking the message handled stops WPF from processing it further. CaptureAsync is
            // not awaited because WndProc must return synchronously; its own try/catch reports
            // failures in the status bar.
            handled = true;
            if (_settings.ActivateClipFinderOnHotkey) SetStatus(_clipFinder.LaunchOrActivate(_settings.ClipFinderPath));
            _ = CaptureAsync();
        }
        return IntPtr.Zero;
    }

    private void ChangeHotkey_Click(object sender, RoutedEventArgs e)
    {
        // Unregistered while the dialog is open, so the current combination reaches the dialog.
        UnregisterHotKey(_handle, HotkeyId);
        var dialog = new HotkeyDialog { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            // The saved combination was unregistered above, so a cancelled dialog must register it
            // again.
            RegisterSavedHotkey();
            return;
        }
        // The new combination is registered before anything is saved; if Windows refuses it, the
        // saved one is restored and the settings stay unchanged.
        if (!RegisterHotKey(_handle, HotkeyId, dialog.Modifiers, (uint)dialog.VirtualKey))
        {
            RegisterSavedHotkey();
            SetStatus("HotkeyInUse");
            return;
        }

        // Saved only after registration succeeded, so the stored combination is one Windows
        // accepted.
        _settings.Modifiers = dialog.Modifiers;
        _settings.VirtualKey = dialog.VirtualKey;
        _settings.HotkeyDisplay = dialog.DisplayText;
        _settingsService.Save(_settings);
        HotkeyText.Text = dialog.DisplayText;
        SetStatus("HotkeySet", dialog.DisplayText);
    }

    private async void CaptureNow_Click(object sender, RoutedEventArgs e) => await CaptureAsync();

    private async Task CaptureAsync()
    {
        // The hotkey still arrives while the capture window is open.
        if (_capturing) return;
        _capturing = true;
        try
        {
            // This window is hidden first so the still of the screen does not show it.
            Hide();
            // Gives the hide time to take effect before CaptureWindow copies the screen.
            await Task.Delay(200);
            var capture = new CaptureWindow();
            // Selection is read only on a true result, since CaptureWindow sets it only then.
            var selection = capture.ShowDialog() == true ? capture.Selection : null;
            // Shown again as soon as the dialog closes, before OCR; the finally block also shows
            // it for the cancel and error paths.
            Show();
            if (selection is null)
            {
                SetStatus("CaptureCancelled");
                return;
            }

            _image = selection;
            // An empty document shows the new image at once and clears the previous text and boxes
            // while recognition runs.
            ShowDocument(new OcrDocument());
            SetStatus("ImageCapturedRecognizing");
            var document = await _ocr.RecognizeAsync(selection);
            // With no OCR language, _image stays the new selection, so it can still be copied or
            // saved.
            if (document is null)
            {
                SetStatus("OcrUnavailable");
                return;
            }
            ShowDocument(document);
            SetStatus(string.IsNullOrWhiteSpace(document.PlainText) ? "NoTextFound" : "RecognitionComplete");
        }
        catch (Exception ex)
        {
            SetStatus("Error", ex.Message);
        }
        finally
        {
            Show();
            _capturing = false;
        }
    }

    private void ShowDocument(OcrDocument document)
    {
        _document = document;
        ResultImage.Source = _image;
        // Sizing the grid in pixel counts puts the word rectangles, which OCR reports in bitmap
        // pixels, on the same scale as the image.
        ImageGrid.Width = _image?.PixelWidth ?? 0;
        ImageGrid.Height = _image?.PixelHeight ?? 0;
        ResultTextBox.Text = document.PlainText;
        WordCanvas.Children.Clear();
        foreach (var word in document.Words)
        {
            // Each word gets a red-outlined white box, about 75% opaque (alpha 0xC0 of 0xFF), at
            // its OCR position; the Viewbox scales the word's text to fill the box.
            var box = new Border
            {
                Width = word.Width,
                Height = word.Height,
                BorderBrush = Brushes.Red,
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)),
                Child = new Viewbox { Child = new TextBlock { Text = word.Text, Foreground = Brushes.Black } }
            };
            Canvas.SetLeft(box, word.X);
            Canvas.SetTop(box, word.Y);
            WordCanvas.Children.Add(box);
        }
        ShowView();
    }

    private void ViewMode_Checked(object sender, RoutedEventArgs e) => ShowView();

    private void ShowView()
    {
        // Text mode shows only the text box, while image and combined modes show the image;
        // WordCanvas follows the combined button alone, independent of _image.
        var textMode = TextModeButton.IsChecked == true;
        EmptyText.Visibility = _image is null ? Visibility.Visible : Visibility.Collapsed;
        ImageView.Visibility = _image is not null && !textMode ? Visibility.Visible : Visibility.Collapsed;
        ResultTextBox.Visibility = _image is not null && textMode ? Visibility.Visible : Visibility.Collapsed;
        WordCanvas.Visibility = CombinedModeButton.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied before recognition yields text, and the clipboard is left unchanged.
        if (_document.PlainText.Length == 0) return;
        Clipboard.SetText(_document.PlainText);
        SetStatus("Copied");
    }

    private void CopyImage_Click(object sender, RoutedEventArgs e)
    {
        if (_image is null) return;
        Clipboard.SetImage(_image);
        SetStatus("ImageCopied");
    }

    private void SaveImage_Click(object sender, RoutedEventArgs e)
    {
        if (_image is null) return;
        // The suggested name carries the local date and time to the second.
        var dialog = new SaveFileDialog { Filter = Localization.Get("PngFilter"), FileName = $"ScreenOcr_{DateTime.Now:yyyyMMdd_HHmmss}.png" };
        if (dialog.ShowDialog(this) != true) return;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(_image));
        using (var stream = File.Create(dialog.FileName))
        {
            encoder.Save(stream);
        }
        SetStatus("ImageSaved");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = Localization.Get("SelectClipFinder"), Filter = Localization.Get("ExecutableFilter") };
        if (dialog.ShowDialog(this) == true) ClipFinderPathBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Uses the path typed in the box, not the saved one, so a path can be tried before Save.
    /// </summary>
    private void LaunchClipFinder_Click(object sender, RoutedEventArgs e) => SetStatus(_clipFinder.LaunchOrActivate(ClipFinderPathBox.Text.Trim()));

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Hotkey values are not written here; ChangeHotkey_Click saves them as soon as a
        // combination registers.
        _settings.ClipFinderPath = ClipFinderPathBox.Text.Trim();
        _settings.ActivateClipFinderOnHotkey = ActivateClipFinderBox.IsChecked == true;
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Discards edits by reloading the controls from _settings, which only Save and
    /// ChangeHotkey_Click change.
    /// </summary>
    private void CancelSettings_Click(object sender, RoutedEventArgs e) => ShowSettings();

    private void ShowSettings()
    {
        HotkeyText.Text = _settings.HotkeyDisplay;
        ClipFinderPathBox.Text = _settings.ClipFinderPath;
        ActivateClipFinderBox.IsChecked = _settings.ActivateClipFinderOnHotkey;
    }

    private bool RegisterSavedHotkey() => RegisterHotKey(_handle, HotkeyId, _settings.Modifiers, (uint)_settings.VirtualKey);

    private void SetStatus(string key, params object[] args) => StatusText.Text = Localization.Get(key, args);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
