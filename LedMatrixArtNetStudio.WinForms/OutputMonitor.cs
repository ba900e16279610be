/*
 * Shows the engine's composited frame in a borderless, topmost, full-screen window with the cursor
 * hidden. A 16 ms WinForms timer calls RefreshOutput, which asks the engine for output and skips
 * the work when nothing has changed. Otherwise it copies pixels from the camera monitor, the
 * high-resolution buffer or the raw preview into a reused array and packs them into a 32-bit
 * bitmap. OnPaint draws that bitmap into the rectangle from TargetRectangle, using the engine's
 * scale mode and smoothing flag. The right-click menu moves the window to any connected screen or
 * closes it.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>
/// Fullscreen projector window showing exactly what the engine composited (the same frame the UI
/// preview shows), on a secondary display. Esc closes.
/// </summary>
public sealed class OutputMonitor : Form
{
    private readonly Func<PlaybackEngine?> source;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };
    private Bitmap? bitmap;
    private PlaybackEngine? lastEngine;
    private long lastFrame = -1;
    private bool lastHi;
    private PixelColor[] pixels = [];
    private bool smooth = true;
    /// <summary>
    /// A fully transparent 16×16 icon hides the pointer. If that icon cannot be built, the default
    /// cursor is used.
    /// </summary>
    private static readonly Cursor HiddenCursor = BuildHiddenCursor();
    private static Cursor BuildHiddenCursor()
    {
        try
        {
            using var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            return new Cursor(bmp.GetHicon());
        }
        catch { return Cursors.Default; }
    }

    public OutputMonitor(Func<PlaybackEngine?> source, Screen screen)
    {
        StudioIcon.Configure(this);
        this.source = source;
        Text = "LED Studio — Program output";
        BackColor = Color.Black;
        DoubleBuffered = true;
        KeyPreview = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = screen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = HiddenCursor;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        var menu = new ContextMenuStrip();
        foreach (var display in Screen.AllScreens)
            menu.Items.Add(display.DeviceName, null, (_, _) => Bounds = display.Bounds);
        menu.Items.Add("Bezárás (Esc)", null, (_, _) => Close());
        ContextMenuStrip = menu;
        // Exceptions during a refresh are swallowed, so one failed tick does not stop the ticks
        // after it.
        timer.Tick += (_, _) => { try { RefreshOutput(); } catch { } };
        timer.Start();
    }

    public void RefreshOutput()
    {
        var engine = source();
        if (engine is null)
        {
            bitmap?.Dispose(); bitmap = null; lastEngine = null; Invalidate(); return;
        }
        engine.RequestOutput();
        smooth = engine.OutputSmooth;
        bool cam = engine.HasCameraMonitor;
        bool hi = cam || engine.HasHiResOutput;
        long version = engine.FrameVersion;
        // The bitmap is rebuilt only when the engine instance, its frame version or the
        // high-resolution choice has changed since the last tick.
        if (lastEngine == engine && lastFrame == version && lastHi == hi) return;
        lastEngine = engine; lastFrame = version; lastHi = hi;

        int width = hi ? engine.HiResWidth : engine.Mapping.Width;
        int height = hi ? engine.HiResHeight : engine.Mapping.Height;
        if (width <= 0 || height <= 0) { bitmap?.Dispose(); bitmap = null; Invalidate(); return; }
        if (pixels.Length != width * height) pixels = new PixelColor[width * height];

        // If the camera copy reports failure, the buffer is cleared so that black is shown instead
        // of the previous frame.
        if (cam) { if (!engine.CopyCameraMonitor(pixels)) Array.Clear(pixels, 0, pixels.Length); }
        else if (hi) engine.CopyHiRes(pixels);
        else engine.CopyPreviewRaw(pixels);

        if (bitmap?.Width != width || bitmap.Height != height)
        {
            bitmap?.Dispose();
            bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            unsafe
            {
                for (int y = 0; y < height; y++)
                {
                    // Rows are addressed through Stride because bitmap rows may be padded beyond
                    // width × 4 bytes.
                    int* row = (int*)((byte*)data.Scan0 + y * data.Stride);
                    int offset = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        var p = pixels[offset + x];
                        // The white channel is added to each colour and clamped, then packed as
                        // opaque 0xAARRGGBB. For example, R 200, G 10, B 0, W 100 becomes
                        // 0xFFFF6E64.
                        row[x] = unchecked((int)0xFF000000u |
                                            (Math.Min(255, p.R + p.W) << 16) | (Math.Min(255, p.G + p.W) << 8) |
                                            Math.Min(255, p.B + p.W));
                    }
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        Invalidate();
    }

    private Rectangle TargetRectangle()
    {
        var mode = source()?.OutputScaleMode ?? OutputScaleMode.Stretch;
        var client = ClientRectangle;
        // With Stretch mode, or with no bitmap, the image stretches over the whole client area.
        // Otherwise Fill uses the larger ratio and crops, while other modes use the smaller ratio
        // and letterbox, both centred. On a 1920×1080 client, a 300×8 frame fits at 6.4× as
        // 1920×51 at y = 514, or fills at 135× as 40500×1080 at x = −19290.
        if (bitmap is null || mode == OutputScaleMode.Stretch || bitmap.Width == 0 || bitmap.Height == 0) return client;
        double xRatio = (double)client.Width / bitmap.Width;
        double yRatio = (double)client.Height / bitmap.Height;
        double ratio = mode == OutputScaleMode.Fill ? Math.Max(xRatio, yRatio) : Math.Min(xRatio, yRatio);
        int width = (int)Math.Round(bitmap.Width * ratio), height = (int)Math.Round(bitmap.Height * ratio);
        return new Rectangle((client.Width - width) / 2, (client.Height - height) / 2, width, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (bitmap is null) return;
        e.Graphics.InterpolationMode = smooth ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using var attributes = new ImageAttributes();
        // Mirrored wrapping gives the interpolation real edge pixels to sample beyond the bitmap
        // border, instead of blending the edges toward the background.
        attributes.SetWrapMode(WrapMode.TileFlipXY);
        e.Graphics.DrawImage(bitmap, TargetRectangle(), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); bitmap?.Dispose(); ContextMenuStrip?.Dispose(); }
        base.Dispose(disposing);
    }
}
