using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Graphics.Imaging;
using Poe2PriceHelperKR.Interop;

namespace Poe2PriceHelperKR.Capture;

/// <summary>
/// Copies the game's area of the screen and hands it to Windows OCR.
/// </summary>
public static class GameCapture
{
    /// <summary>
    /// The saved region when it is larger than 50×50 px, else the game window's client area in
    /// screen pixels, else the primary screen.
    /// </summary>
    public static Win32.RECT ResolveCaptureRect(IntPtr hwnd, int x, int y, int w, int h)
    {
        if (w > 50 && h > 50)
        {
            return new Win32.RECT { Left = x, Top = y, Right = x + w, Bottom = y + h };
        }

        if (hwnd != IntPtr.Zero && Win32.GetClientRect(hwnd, out var client) && client.Width > 0 && client.Height > 0)
        {
            // 클라이언트 좌표의 원점을 화면 좌표로 옮겨 제목 표시줄과 테두리를 뺀다
            var origin = new Win32.POINT();
            if (Win32.ClientToScreen(hwnd, ref origin))
            {
                return new Win32.RECT
                {
                    Left = origin.X,
                    Top = origin.Y,
                    Right = origin.X + client.Width,
                    Bottom = origin.Y + client.Height
                };
            }
        }

        var screen = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
        return new Win32.RECT { Left = screen.Left, Top = screen.Top, Right = screen.Right, Bottom = screen.Bottom };
    }

    /// <summary>
    /// Copies w×h screen pixels from (rect.Left + x, rect.Top + y) into a Format32bppArgb bitmap.
    /// Null for an empty size or when the copy fails.
    /// </summary>
    public static Bitmap? CaptureSubRegion(Win32.RECT rect, int x, int y, int w, int h)
    {
        if (w <= 0 || h <= 0) return null;

        var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(bitmap);
            g.CopyFromScreen(rect.Left + x, rect.Top + y, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Converts the capture to the Bgra8, premultiplied SoftwareBitmap that OcrEngine reads.
    /// Null when the conversion fails.
    /// </summary>
    public static async Task<SoftwareBitmap?> ToSoftwareBitmapAsync(Bitmap bitmap)
    {
        try
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Bmp);
            stream.Position = 0;
            var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }
        catch
        {
            return null;
        }
    }
}
