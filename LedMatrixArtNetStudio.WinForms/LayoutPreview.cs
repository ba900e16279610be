/*
 * Draws a flat preview of the playback engine's virtual pixel matrix, labels each strip with its
 * number and data direction, draws one cable arrow per port segment, and shows a pixel's routing
 * in a tooltip on hover. It also hosts a 3D child view that a button toggles. Bind must run first:
 * it sizes the frame buffer and bitmap and groups port mappings by strip. RefreshFrame then copies
 * a frame into the bitmap only when the engine's frame version changes, and OnPaint stretches that
 * bitmap. Painting and hit-testing share zoom, rowAspect, panX and panY, so the mouse mapping is
 * the exact inverse of the paint transform.
 */
using LedMatrixArtNetStudio.Core;
using System.Drawing.Drawing2D;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class LayoutPreview : Control
{
    private StudioProject? project;
    private PlaybackEngine? engine;
    internal PlaybackEngine? BoundEngine => engine;
    /// <summary>
    /// Capped at 2048×1024. Each bitmap pixel samples one matrix pixel, so large matrices are
    /// downsampled rather than averaged.
    /// </summary>
    private Bitmap? bitmap;
    private readonly SpatialPreview spatial = new();
    private readonly Button spatialToggle = new()
    {
        Text = "3D / Bekötés",
        AutoSize = true,
        Top = 4,
        Left = 8,
        Anchor = AnchorStyles.Top | AnchorStyles.Left
    };
    /// <summary>
    /// Holds one entry per matrix pixel; Bind resizes it to Width×Height and CopyPreview fills it.
    /// </summary>
    private PixelColor[] pixels = [];
    /// <summary>
    /// A value of -1 never equals a real frame version, so the first RefreshFrame after Bind always
    /// redraws.
    /// </summary>
    private long lastFrame = -1;
    /// <summary>
    /// Screen position is panX + column×zoom horizontally and panY + row×zoom×rowAspect vertically.
    /// rowAspect stretches rows so a matrix with few rows still fills the height. Fit replaces
    /// these starting values.
    /// </summary>
    private float zoom = 1, rowAspect = 12, panX = 70, panY = 45;
    private Point lastMouse;
    private bool panning;
    private readonly ToolTip tooltip = new();
    private string lastTip = "";
    private Dictionary<Guid, PortMapping[]> segments = [];

    public LayoutPreview()
    {
        Controls.Add(spatial);
        Controls.Add(spatialToggle);
        // Width is recomputed in OnSizeChanged, so the button is repositioned whenever the control
        // is resized.
        spatialToggle.Left = Math.Max(0, Width - spatialToggle.Width - 10);
        spatialToggle.BringToFront();
        spatialToggle.Click += (_,_) => { spatial.Visible = !spatial.Visible; Invalidate(); };
        DoubleBuffered = true;
        BackColor = Color.FromArgb(15, 20, 29);
        ForeColor = Color.White;
        Dock = DockStyle.Fill;
        SetStyle(ControlStyles.ResizeRedraw, true);
        MouseWheel += (_, e) =>
        {
            float old = zoom;
            // Each wheel notch multiplies or divides zoom by 1.2, kept between 0.0001 and 100.
            zoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.2f : 1 / 1.2f), 0.0001f, 100f);
            // Keeps the matrix point under the cursor fixed. Example: panX 70, cursor at 270, zoom
            // going from 1 to 1.2 gives panX = 270 − 200×1.2 = 30, and the point 200 units from
            // the origin now lands at 30 + 240 = 270.
            panX = e.X - (e.X - panX) * zoom / old;
            panY = e.Y - (e.Y - panY) * zoom / old;
            Invalidate();
        };
        // Focus is taken so that later wheel events reach this control. Capture keeps a
        // middle-button drag going when the pointer leaves the control.
        MouseDown += (_, e) => { Focus(); if (e.Button == MouseButtons.Middle) { panning = true; lastMouse = e.Location; Capture = true; } };
        MouseUp += (_, _) => { panning = false; Capture = false; };
        MouseMove += OnMouseMoved;
    }

    public void Bind(StudioProject p, PlaybackEngine playback)
    {
        // The 3D view and its toggle exist only when the engine has spatial data; otherwise the 3D
        // view is bound with a null engine and hidden.
        spatial.Bind(p, playback.Spatial is null ? null : playback);
        spatial.Visible = playback.Spatial is not null;
        spatialToggle.Visible = playback.Spatial is not null;
        spatialToggle.BringToFront();
        lastFrame = -1;
        project = p; engine = playback;
        pixels = new PixelColor[playback.Mapping.Width * playback.Mapping.Height];
        // Groups port segments by strip so OnPaint can look up a strip's cables without scanning
        // all mappings.
        segments = p.Mappings.GroupBy(m => m.StripId).ToDictionary(g => g.Key, g => g.ToArray());
        bitmap?.Dispose();
        bitmap = new Bitmap(Math.Min(2048, playback.Mapping.Width), Math.Min(1024, playback.Mapping.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        Fit();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        spatialToggle.Left = Math.Max(0, Width - spatialToggle.Width - 8);
        Fit();
    }

    public void Fit()
    {
        if (engine == null) return;
        spatial.Fit();
        // Fits the matrix width into Width − 110, leaving room for the labels left of panX 75.
        // Example: Width 1210 and 550 columns give zoom 2.
        zoom = Math.Clamp(Math.Max(1, Width - 110) / (float)engine.Mapping.Width, 0.0001f, 100f);
        // A row's screen height is min(60, (Height − 90) / rows). Dividing by zoom makes
        // zoom×rowAspect equal that height. Example: Height 690 and 20 rows give 30 px per row, so
        // rowAspect is 15 at zoom 2.
        rowAspect = Math.Min(60, Math.Max(1, Height - 90) / (float)engine.Mapping.Height) / zoom;
        panX = 75; panY = 45;
        Invalidate();
    }

    public unsafe void RefreshFrame()
    {
        if (engine is null || bitmap is null || !Visible) return;
        // While the 3D view is showing, it receives the frame and the flat bitmap is left
        // untouched.
        if (spatial.Visible) { spatial.RefreshFrame(); return; }
        long version = engine.FrameVersion;
        if (version == lastFrame) return;
        lastFrame = version;
        engine.CopyPreview(pixels);
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
        try
        {
            for (int y = 0; y < bitmap.Height; y++)
            {
                int* row = (int*)((byte*)data.Scan0 + y * data.Stride);
                // Nearest-neighbour row pick. Example: 3000 matrix rows into 1024 bitmap rows maps
                // y = 1 to source row 2.
                int sourceY = y * engine.Mapping.Height / bitmap.Height;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    var p = pixels[sourceY * engine.Mapping.Width + x * engine.Mapping.Width / bitmap.Width];
                    // The white channel is added onto R, G and B and each result is clamped to
                    // 255, so RGBW pixels appear brighter rather than gaining a separate white
                    // component.
                    row[x] = Color.FromArgb(Math.Min(255, p.R + p.W), Math.Min(255, p.G + p.W), Math.Min(255, p.B + p.W)).ToArgb();
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (engine is null || project is null || bitmap is null) return;
        var g = e.Graphics;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        var m = engine.Mapping;
        g.DrawImage(bitmap, new RectangleF(panX, panY, m.Width * zoom, m.Height * zoom * rowAspect));
        using Pen cable = new(Color.FromArgb(220, 225, 238), 1.5f) { CustomEndCap = new AdjustableArrowCap(3, 4) };
        foreach (var s in project.Strips)
        {
            var layout = project.Layout.Find(l => l.StripId == s.Id); if (layout == null) continue;
            float x = panX + layout.X * zoom, y = panY + layout.Y * zoom * rowAspect;
            // Skips strips that lie wholly off-screen. PixelCount is used for both the horizontal
            // and vertical extent.
            if (x > Width || y > Height || x + s.PixelCount * zoom < 0 || y + s.PixelCount * zoom * rowAspect < 0) continue;
            string direction = layout.Orientation == StripOrientation.Horizontal
                ? layout.Direction == PixelDirection.Forward ? "→" : "←"
                : layout.Direction == PixelDirection.Forward ? "↓" : "↑";
            var portsForStrip = segments.GetValueOrDefault(s.Id, Array.Empty<PortMapping>());
            // If any segment of the strip runs in reverse, the single arrow is replaced by the
            // mixed-direction symbol.
            if (portsForStrip.Any(m => m.Direction == PixelDirection.Reverse)) direction = "⇄";
            // Thins labels on dense horizontal rows. With row height h < 16, only every n-th strip
            // is labelled, where n = ceil(16 / h) and Number % n == 1. Example: h = 4 gives n = 4,
            // so strips 1, 5, 9… are labelled.
            bool drawLabel = layout.Orientation == StripOrientation.Vertical || zoom * rowAspect >= 16 || s.Number % (int)Math.Ceiling(16 / Math.Max(0.001f, zoom * rowAspect)) == 1;
            if (drawLabel)
                g.DrawString($"S{s.Number} {direction}", Font, Brushes.White, Math.Max(0, x - 65), y);
            foreach (var seg in portsForStrip)
            {
                // first and last follow the data flow, so for a reversed segment the arrowhead
                // points toward the lower strip pixel.
                int first = seg.Direction == PixelDirection.Reverse ? seg.StripPixelStart + seg.PixelCount - 1 : seg.StripPixelStart;
                int last = seg.Direction == PixelDirection.Reverse ? seg.StripPixelStart : seg.StripPixelStart + seg.PixelCount - 1;
                var start = layout.Position(first, s.PixelCount); var end = layout.Position(last, s.PixelCount);
                float x1 = panX + (start.X + .5F) * zoom, y1 = panY + (start.Y + .5F) * zoom * rowAspect;
                float x2 = panX + (end.X + .5F) * zoom, y2 = panY + (end.Y + .5F) * zoom * rowAspect;
                if (layout.Orientation == StripOrientation.Horizontal)
                {
                    y1 = y2 = y - 5;
                    // Minden szegmenshez saját kábelt rajzolunk, így több portos
                    // sorban az adatáramlás vizuálisan is követhető marad.
                    if (drawLabel) g.DrawLine(cable, x1, y1, x2, y2);
                    // A tick at the segment's leftmost pixel marks port boundaries even when the
                    // cable arrow is suppressed.
                    g.DrawLine(Pens.LightSlateGray, panX + Math.Min(start.X, end.X) * zoom, y - 2, panX + Math.Min(start.X, end.X) * zoom, y + Math.Max(3, zoom * rowAspect));
                }
                else { x1 = x2 = x - 5; g.DrawLine(cable, x1, y1, x2, y2); }
                // Port labels appear only when a strip is split across more than one port.
                if (portsForStrip.Length > 1 && drawLabel)
                    g.DrawString($"P{seg.Port}", Font, Brushes.White, Math.Min(x1, x2) + 3, Math.Min(y1, y2) + 7);
            }
        }
        g.DrawString("Görgő: zoom  •  Középső gomb: mozgatás  •  Rámutatás: pixelcím", Font, Brushes.LightSlateGray, 10, Height - 25);
    }

    private void OnMouseMoved(object? sender, MouseEventArgs e)
    {
        if (panning) { panX += e.X - lastMouse.X; panY += e.Y - lastMouse.Y; lastMouse = e.Location; Invalidate(); return; }
        if (engine is null || project is null) return;
        // Inverts the paint transform to get the matrix column and row under the cursor.
        int x = (int)Math.Floor((e.X - panX) / zoom);
        int y = (int)Math.Floor((e.Y - panY) / (zoom * rowAspect));
        string text = "";
        if (x >= 0 && y >= 0 && x < engine.Mapping.Width && y < engine.Mapping.Height)
        {
            int index = y * engine.Mapping.Width + x;
            // Linear scan over all routes; the first route whose virtual index matches supplies
            // the tooltip.
            foreach (var route in engine.Mapping.Routes)
                if (route.VirtualIndex == index)
                {
                    var universe = engine.Mapping.Universes[route.UniverseIndex];
                    var strip = project.Strips.Find(s => s.Id == route.StripId);
                    // The shown universe is the wire universe plus the controller's display base;
                    // pixel and DMX channel are shown 1-based.
                    text = $"{strip?.Name} • Pixel {route.LogicalPixel + 1}\n{universe.Controller.Name} • Port {route.Port}\nUniverse {universe.WireUniverse + universe.Controller.DisplayBase} / wire {universe.WireUniverse} • DMX {route.ChannelOffset + 1}";
                    break;
                }
        }
        // The tooltip is reset only when the text changes, so it does not flicker on every mouse
        // move.
        if (text != lastTip) { tooltip.SetToolTip(this, text); lastTip = text; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { bitmap?.Dispose(); tooltip.Dispose(); }
        base.Dispose(disposing);
    }
}
