using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ScreenOcr;

/// <summary>
/// Shows a still of the whole virtual screen, so the selection is read from what was on screen
/// when capture began, not from this window.
/// </summary>
public partial class CaptureWindow : Window
{
    private readonly BitmapSource _screen;
    private Point _start;

    public CaptureWindow()
    {
        InitializeComponent();
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        _screen = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        ScreenImage.Source = _screen;
    }

    /// <summary>The selected screen pixels; set only when DialogResult is true.</summary>
    public BitmapSource? Selection { get; private set; }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(this);
        CaptureMouse();
        UpdateSelectionBox(_start);
        SelectionBox.Visibility = Visibility.Visible;
    }

    private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (IsMouseCaptured) UpdateSelectionBox(e.GetPosition(this));
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        ReleaseMouseCapture();

        // The window is sized in device-independent units and the still in pixels.
        var scaleX = _screen.PixelWidth / ActualWidth;
        var scaleY = _screen.PixelHeight / ActualHeight;
        var area = Rect.Intersect(new Rect(_start, e.GetPosition(this)), new Rect(RenderSize));
        var pixels = area.IsEmpty ? Int32Rect.Empty
            : new Int32Rect((int)(area.X * scaleX), (int)(area.Y * scaleY), (int)(area.Width * scaleX), (int)(area.Height * scaleY));
        if (pixels.Width < 1 || pixels.Height < 1)
        {
            // A click without a drag selects nothing; the user may drag again or press Esc.
            SelectionBox.Visibility = Visibility.Collapsed;
            return;
        }

        Selection = new CroppedBitmap(_screen, pixels);
        DialogResult = true;
    }

    private void UpdateSelectionBox(Point current)
    {
        var area = new Rect(_start, current);
        Canvas.SetLeft(SelectionBox, area.X);
        Canvas.SetTop(SelectionBox, area.Y);
        SelectionBox.Width = area.Width;
        SelectionBox.Height = area.Height;
    }
}
