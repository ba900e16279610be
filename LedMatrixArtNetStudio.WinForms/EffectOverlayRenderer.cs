/*
 * Composites an optional picture overlay and text overlay onto an effect frame that has already
 * been rendered. Render draws both overlays into a reusable premultiplied-ARGB canvas. The canvas
 * matches the frame size, or for content parameters it is 256–1080 pixels high with the content
 * aspect ratio. Render then samples that canvas at each frame pixel's centre and blends the sample
 * in by its alpha. The decoded picture and the rasterized text are cached in fields and rebuilt
 * only when their key changes, so one instance carries mutable state between calls. Draw places,
 * scales, rotates and fades either bitmap, and Wrap loops travelling overlays around the edges.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>
/// Effekt módban is kirajzolja a projektben közvetlenül megadott canvas-szöveget és képet.
/// A grafikát GDI+ simítással rasztereli, ezért kis színes szöveg is olvasható.
/// </summary>
public sealed class EffectOverlayRenderer : IDisposable
{
    private Bitmap? imageBitmap;
    private Bitmap? textBitmap;
    /// <summary>
    /// These are the cache keys: the picture's base64 string, and a text key built from every
    /// setting that changes the rasterized text. Empty text or image strings are skipped before any
    /// key is compared.
    /// </summary>
    private string imageKey = "", textKey = "";
    private Bitmap? canvas;
    /// <summary>
    /// Holds the raw canvas pixels, 4 bytes per pixel in B, G, R, A order. It is reallocated
    /// together with the canvas, so its length always equals canvasWidth*canvasHeight*4.
    /// </summary>
    private byte[] bytes = Array.Empty<byte>();
    public void Render(Span<PixelColor> frame, int width, int height, double seconds, EffectParameters parameters)
    {
        var text = parameters.TextOverlay; var imageOverlay = parameters.ImageOverlay;
        // With both overlays disabled, the frame is returned unchanged and no canvas is allocated.
        if (!text.Enabled && !imageOverlay.Enabled) return;
        int canvasWidth = width, canvasHeight = height;
        if (parameters is ContentParameters content)
        {
            // For example, a 64-pixel-high content frame gets a 256-pixel canvas height, and a
            // CanvasAspect of 16/9 then gives a width of round(455.1) = 455.
            canvasHeight = Math.Clamp(height, 256, 1080);
            canvasWidth = Math.Clamp((int)Math.Round(canvasHeight * content.CanvasAspect), 16, 3840);
        }
        if (canvas == null || canvas.Width != canvasWidth || canvas.Height != canvasHeight)
        {
            canvas?.Dispose();
            canvas = new Bitmap(canvasWidth, canvasHeight, PixelFormat.Format32bppPArgb);
            bytes = new byte[canvasWidth * canvasHeight * 4];
        }
        using (Graphics graphics = Graphics.FromImage(canvas))
        {
            // Clearing to transparent leaves uncovered canvas pixels at alpha 0, and the blend
            // loop below skips those pixels.
            graphics.Clear(Color.Transparent);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            double t = MotionField.AnimationTime(seconds, parameters);
            if (imageOverlay.Enabled && !string.IsNullOrEmpty(imageOverlay.PngBase64))
            { if (imageKey != imageOverlay.PngBase64) { imageBitmap?.Dispose(); imageBitmap = null; imageKey = imageOverlay.PngBase64;
                try { using var stream = new MemoryStream(Convert.FromBase64String(imageKey)); using var loaded = System.Drawing.Image.FromStream(stream); imageBitmap = new Bitmap(loaded); }
                catch (ArgumentException) { } catch (FormatException) { } }
              // A width%-os méret mindig a mindenkori canvashoz képest éri el a megadott fal-arányt.
              if (imageBitmap != null) Draw(graphics, imageBitmap, imageOverlay, canvasWidth, canvasHeight, t, canvasWidth * imageOverlay.Width); }
            if (text.Enabled && !string.IsNullOrEmpty(text.Text))
            {
                // The key includes canvasHeight because the font size is a fraction of the canvas
                // height, so a resized canvas forces a new text bitmap.
                string key = $"{text.Text}\0{text.FontFamily}\0{text.FontSize}\0{text.Bold}\0{text.Color}\0{canvasHeight}";
                if (key != textKey)
                {
                    textBitmap?.Dispose(); textBitmap = null; textKey = key;
                    // The font size is FontSize times the canvas height in pixels, clamped to
                    // 1–2048. For example, 0.1 on a 540-pixel canvas gives a 54-pixel font.
                    using var font = new Font(text.FontFamily, (float)Math.Clamp(canvasHeight * text.FontSize, 1, 2048), text.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                    using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    // All line breaks are normalized to a single \n before the text is measured
                    // and drawn, so CRLF and CR input produce the same layout.
                    string source = text.Text.Replace("\r\n", "\n").Replace('\r', '\n');
                    SizeF size = graphics.MeasureString(source, font, new SizeF(8192, 8192), format);
                    // The bitmap is 4 pixels larger than the measured text and the text is drawn
                    // at (2,2). This leaves a 2-pixel border for antialiased edges. Each side is
                    // limited to 8192.
                    textBitmap = new Bitmap(Math.Clamp((int)Math.Ceiling(size.Width) + 4, 1, 8192), Math.Clamp((int)Math.Ceiling(size.Height) + 4, 1, 8192), PixelFormat.Format32bppPArgb);
                    using var textGraphics = Graphics.FromImage(textBitmap);
                    textGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    var color = EffectLibrary.ParseColor(text.Color);
                    // Only R, G and B of the parsed colour are used, so the text is drawn fully
                    // opaque; its transparency comes solely from Opacity in Draw.
                    using var brush = new SolidBrush(Color.FromArgb(color.R, color.G, color.B));
                    textGraphics.DrawString(source, font, brush, new PointF(2, 2), format);
                }
                // The text's base width is its own bitmap width in canvas pixels, unlike the
                // picture, whose base width is a fraction of the canvas width.
                if (textBitmap != null) Draw(graphics, textBitmap, text, canvasWidth, canvasHeight, t, textBitmap.Width);
            }
        }
        var data = canvas.LockBits(new Rectangle(0, 0, canvasWidth, canvasHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            for (int index = 0; index < frame.Length; index++)
            {
                // Frame pixels are sampled at their centres with nearest-neighbour lookup. For
                // example, column 3 of a 10-wide frame on a 455-wide canvas gives (3.5*455)/10 =
                // 159.25, so canvas column 159 is used.
                int x = Math.Min(canvasWidth - 1, (int)(((index % width + 0.5) * canvasWidth) / width));
                // offset is the byte offset of the sampled canvas pixel: (row * canvasWidth + x) * 4.
                int offset = (Math.Min(canvasHeight - 1, (int)(((index / width + 0.5) * canvasHeight) / height)) * canvasWidth + x) * 4;
                double alpha = bytes[offset + 3] / 255d;
                if (alpha <= 0) continue;
                // The canvas is premultiplied, so the sample is divided by its alpha before it is
                // scaled by Brightness and mixed into the frame pixel with the alpha as the weight.
                frame[index] = PixelColor.Lerp(frame[index], new PixelColor(bytes[offset + 2], bytes[offset + 1], bytes[offset], 0).Scale(parameters.Brightness / alpha), alpha);
            }
        }
        finally { canvas.UnlockBits(data); }
    }

    /// <summary>
    /// Draws one bitmap centred at (X*width, Y*height) plus the animation offset, after applying
    /// scale, rotation and opacity. cycle is the phase in radians; one full turn takes
    /// CycleSeconds, with a minimum of 0.01 s.
    /// </summary>
    private static void Draw(Graphics graphics, Bitmap asset, OverlayTransform parameters, int width, int height, double t, double baseWidth)
    {
        double cycle = t * Math.PI * 2 / Math.Max(0.01, parameters.CycleSeconds);
        double angle = parameters.TravelAngle * Math.PI / 180;
        // PulseDepth is clamped to 0–0.95 so the scale never reaches zero. For example, Scale 1
        // with depth 0.5 swings between 0.5 and 1.5 times the base width.
        double scale = Math.Clamp(parameters.Scale, 0.01, 100) * (1 + Math.Clamp(parameters.PulseDepth, 0, .95) * Math.Sin(cycle));
        double w = baseWidth * scale, h = w * asset.Height / asset.Width;
        // margin is half the bitmap's diagonal, so a rotated overlay is fully outside the canvas
        // before Wrap moves it to the other side.
        double x = parameters.X * width, y = parameters.Y * height, margin = Math.Sqrt(w * w + h * h) / 2;
        // Scroll moves TravelSpeed canvas lengths per second along TravelAngle and wraps around.
        // Bounce swings along the same angle. Orbit traces an ellipse, because its amplitude is
        // scaled separately by width and height.
        if (parameters.Animation == OverlayMotion.Scroll)
        { x = Wrap(x + t * parameters.TravelSpeed * width * Math.Cos(angle), width, margin); y = Wrap(y + t * parameters.TravelSpeed * height * Math.Sin(angle), height, margin); }
        else if (parameters.Animation == OverlayMotion.Bounce) { x += Math.Sin(cycle) * parameters.Amplitude * width * Math.Cos(angle); y += Math.Sin(cycle) * parameters.Amplitude * height * Math.Sin(angle); }
        else if (parameters.Animation == OverlayMotion.Orbit) { x += Math.Cos(cycle + angle) * parameters.Amplitude * width; y += Math.Sin(cycle + angle) * parameters.Amplitude * height; }
        // The graphics state is saved and restored so that translation and rotation do not carry
        // over to the next overlay drawn on the same canvas.
        var state = graphics.Save();
        try
        {
            graphics.TranslateTransform((float)x, (float)y);
            graphics.RotateTransform((float)((parameters.Rotation + parameters.RotationSpeed * t) % 360));
            // Matrix33 scales the alpha channel, so Opacity, clamped to 0–1, fades the whole
            // bitmap.
            using var opacity = new ImageAttributes(); opacity.SetColorMatrix(new ColorMatrix { Matrix33 = (float)Math.Clamp(parameters.Opacity, 0, 1) });
            // The destination rectangle is centred on the translated and rotated origin and is at
            // least 1×1 pixel.
            graphics.DrawImage(asset, new Rectangle((int)Math.Round(-w / 2), (int)Math.Round(-h / 2), Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h))), 0, 0, asset.Width, asset.Height, GraphicsUnit.Pixel, opacity);
        }
        finally { graphics.Restore(state); }
    }
    /// <summary>
    /// Wraps a coordinate into the range −margin to length+margin; the double modulo handles
    /// negative values. For example, with length 100 and margin 10, a coordinate of 115 becomes −5,
    /// and −15 becomes 105.
    /// </summary>
    private static double Wrap(double coordinate, double length, double margin)
    { double range = length + 2 * margin, value = coordinate + margin; return ((value % range) + range) % range - margin; }

    /// <summary>
    /// Disposes the canvas and both cached bitmaps; a later Render call would recreate them.
    /// </summary>
    public void Dispose() { canvas?.Dispose(); textBitmap?.Dispose(); imageBitmap?.Dispose(); }
}
