/*
 * Starts the studio with process-wide handlers that log exceptions from the UI thread, the app
 * domain and unobserved tasks, then runs the startup context. A separate method runs the
 * command-line self-tests. Crash text goes to a log under the project storage root and to a
 * temp-folder copy, with a throttled warning dialog. DrawWithChildren draws a window with its
 * children into a bitmap, for the screenshots. RedrawScope freezes a control's layout and
 * painting for bulk updates and restores both on dispose.
 */
using System.Runtime.InteropServices;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

internal static class Program
{
    static bool silent;
    static readonly object crashGate = new();
    static DateTime lastDialog = DateTime.MinValue;

    [STAThread]
    static void Main(string[] args)
    {
        // Smoke-test runs must not block on a dialog, so this flag suppresses dialogs in
        // HandleException.
        silent = args.Contains("--smoke-test") || args.Contains("--feature-smoke-test");
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => HandleException("UI-szál", e.Exception, false);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            HandleException("AppDomain", e.ExceptionObject as Exception, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) => { HandleException("Task", e.Exception, false); e.SetObserved(); };

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        StudioIcon.InitializeProcess();
        HungarianEnumConverter.Register();
        using var startup = new StudioStartupContext(args, null);
        Application.Run(startup);
    }

    /// <summary>
    /// Off Windows, WinForms and OpenCV's native part share one process: WinForms loads GTK 2 for
    /// desktop colours and GDI+ with the system libjpeg, OpenCV loads GTK 3 and carries its own
    /// libjpeg. WinForms is sent down its KDE colour path, which loads no GTK, and OpenCV is loaded
    /// after GDI+ with its own symbols first (RTLD_LAZY | RTLD_DEEPBIND), so neither calls the
    /// other's JPEG code. A module initializer, so it runs before any form or frame, in tests too.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SeparateNativeLibraries()
    {
        if (OperatingSystem.IsWindows()) return;
        Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
        new Bitmap(1, 1).Dispose();
        // AppContext.BaseDirectory is not set yet while Mono runs the entry module's initializer.
        dlopen(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location)!, "libOpenCvSharpExtern.so"), 1 | 8);
    }

    [DllImport("libdl.so.2")]
    static extern IntPtr dlopen(string file, int mode);

    /// <summary>
    /// DrawToBitmap with the children included. Windows' own does that; Mono's paints the control
    /// alone, so off Windows each visible child is drawn over it, back to front, at its client
    /// position and clipped to its parent's client area.
    /// </summary>
    internal static void DrawWithChildren(this System.Windows.Forms.Control control, Bitmap bitmap, Rectangle targetBounds)
    {
        control.DrawToBitmap(bitmap, targetBounds);
        if (OperatingSystem.IsWindows()) return;
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SetClip(targetBounds);
        DrawChildren(control, control, graphics, targetBounds.Location);
    }

    static void DrawChildren(System.Windows.Forms.Control root, System.Windows.Forms.Control parent, Graphics graphics, Point origin)
    {
        Point Position(System.Windows.Forms.Control control) => origin + (Size)root.PointToClient(control.PointToScreen(Point.Empty));
        using Region clip = graphics.Clip;
        graphics.IntersectClip(new Rectangle(Position(parent), parent.ClientSize));
        for (int i = parent.Controls.Count - 1; i >= 0; i--)
        {
            System.Windows.Forms.Control child = parent.Controls[i];
            if (!child.Visible || child.ClientSize.Width <= 0 || child.ClientSize.Height <= 0) continue;
            using (Bitmap own = new(child.ClientSize.Width, child.ClientSize.Height))
            {
                child.DrawToBitmap(own, new Rectangle(Point.Empty, own.Size));
                graphics.DrawImage(own, Position(child));
            }
            DrawChildren(root, child, graphics, origin);
        }
        graphics.Clip = clip;
    }

    /// <summary>
    /// Returns true when a self-test flag was handled and false otherwise; the two-argument forms
    /// need exactly the flag followed by one argument.
    /// </summary>
    internal static async Task<bool> RunDiagnosticsAsync(string[] args)
    {
        if (args.Length == 2 && args[0] == "--playback-performance-self-test")
        {
            await PerformanceProbe.RunPlaybackAsync(args[1]);
            return true;
        }

        if (args.Length == 2 && args[0] == "--video-performance-self-test")
        {
            await PerformanceProbe.RunVideoAsync(args[1]);
            return true;
        }

        if (args.Contains("--performance-self-test"))
        {
            await PerformanceProbe.RunGpuAsync();
            return true;
        }

        if (args.Contains("--camera-self-test"))
        {
            await CameraCaptureProbe.RunAsync();
            return true;
        }

        return false;
    }

    internal static void HandleException(string source, Exception? ex, bool fatal)
    {
        if (ex is null) return;
        string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}{(fatal ? "/FATAL" : "")}] {ex}{Environment.NewLine}";
        string path = Path.Combine(ProjectStorage.Root, "Logs", "crash.log");
        try
        {
            // The lock keeps appends from concurrent threads from interleaving; each log write has
            // its own try, so a failure in one still lets the other run.
            lock (crashGate) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.AppendAllText(path, text); }
        }
        catch { }
        try { lock (crashGate) File.AppendAllText(Path.Combine(Path.GetTempPath(), "LedMatrixArtNetStudio-crash.log"), text); } catch { }
        // Terminating errors and silent runs are logged only, with no dialog.
        if (fatal || silent) return;
        // At most one dialog per 10 seconds: errors at 0 s, 4 s and 12 s show a dialog at 0 s and
        // 12 s only.
        if ((DateTime.UtcNow - lastDialog).TotalSeconds < 10) return;
        lastDialog = DateTime.UtcNow;
        try { MessageBox.Show("Váratlan hiba történt, de az alkalmazás tovább fut.\n\n" + ex.Message +
            "\n\nRészletek a naplóban:\n" + path, "LedMatrix Art-Net Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
    }
}

/// <summary>Tömeges táblafrissítéshez: kikapcsolja a vezérlő újrarajzolását, hogy ne villogjon.</summary>
internal sealed class RedrawScope : IDisposable
{
    readonly System.Windows.Forms.Control control;
    readonly bool redrawSuspended;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

    public RedrawScope(System.Windows.Forms.Control control)
    {
        this.control = control;
        // Recorded once, so Dispose re-enables redraw only if it was disabled here, and no handle
        // is forced into existence. Off Windows there is no user32, so redraw is left alone.
        redrawSuspended = control.IsHandleCreated && OperatingSystem.IsWindows();
        control.SuspendLayout();
        if (redrawSuspended) SendMessage(control.Handle, 0x000B, IntPtr.Zero, IntPtr.Zero); // WM_SETREDRAW false
    }

    public void Dispose()
    {
        control.ResumeLayout(true);
        // The control may have been disposed during the scope, so its handle is left alone then.
        if (redrawSuspended && !control.IsDisposed)
        {
            SendMessage(control.Handle, 0x000B, (IntPtr)1, IntPtr.Zero); // WM_SETREDRAW true
            control.Invalidate(true);
        }
    }
}
