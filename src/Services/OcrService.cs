/*
 * Runs Windows OCR on a WPF bitmap and turns the result into an OcrDocument. RecognizeAsync picks
 * an engine from the user's profile languages, converts the image with ToSoftwareBitmapAsync,
 * joins the line texts into PlainText and flattens every word with its bounding box in bitmap
 * pixels.
 */
using System.IO;
using System.Windows.Media.Imaging;
using ScreenOcr.Models;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using WinRtBitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;

namespace ScreenOcr.Services;

public sealed class OcrService
{
    /// <summary>
    /// Returns null when Windows has no OCR language for the user's profile languages.
    /// </summary>
    public async Task<OcrDocument?> RecognizeAsync(BitmapSource image)
    {
        // Null when none of the profile languages has an OCR recognizer available; MainWindow
        // reports it as OcrUnavailable.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null) return null;

        using var bitmap = await ToSoftwareBitmapAsync(image);
        var result = await engine.RecognizeAsync(bitmap);
        return new OcrDocument
        {
            PlainText = string.Join(Environment.NewLine, result.Lines.Select(line => line.Text)),
            Words = result.Lines.SelectMany(line => line.Words)
                .Select(word => new OcrWordPosition(word.Text, word.BoundingRect.X, word.BoundingRect.Y, word.BoundingRect.Width, word.BoundingRect.Height))
                .ToList(),
            Width = bitmap.PixelWidth,
            Height = bitmap.PixelHeight
        };
    }

    /// <summary>
    /// A PNG round trip gives the BGRA8 SoftwareBitmap that OcrEngine accepts, whatever the
    /// source's pixel format.
    /// </summary>
    private static async Task<SoftwareBitmap> ToSoftwareBitmapAsync(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // Rewound so the decoder reads the PNG from its start.
        stream.Position = 0;
        var decoder = await WinRtBitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        // BGRA8 with premultiplied alpha is requested as the format the engine reads.
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }
}
