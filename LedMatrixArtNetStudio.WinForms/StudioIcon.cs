/*
 * Loads the app icon from the Assets folder beside the executable at 32 and 16 pixels, and sets a
 * process-wide AppUserModelID. Configure gives a form the shared icon and sends both sizes to its
 * window now, on handle creation and when the form is shown, because the handle can appear or be
 * recreated after Configure runs.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace LedMatrixArtNetStudio.WinForms;

internal static class StudioIcon
{
    internal const string AppId = "CalriVia.LEDStudio";
    private static readonly string PathToIcon = Path.Combine(
        AppContext.BaseDirectory, "Assets", "ledstudio.ico");
    internal static Icon Shared { get; } = new(PathToIcon, new Size(32, 32));
    private static readonly Icon Small = new(PathToIcon, new Size(16, 16));
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, uint message, nint parameter, nint value);

    internal static void InitializeProcess() { if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID(AppId); }
    internal static void Configure(Form form)
    {
        form.Icon = Shared;
        form.HandleCreated += (_, _) => Refresh(form);
        form.Shown += (_, _) => Refresh(form);
        Refresh(form);
    }
    internal static void Refresh(Form form)
    {
        // With no live handle there is nothing to send to; the handle-created event repeats this
        // call later. Off Windows there is no user32 to send to.
        if (form.IsDisposed || !form.IsHandleCreated || !OperatingSystem.IsWindows()) return;
        SendMessage(form.Handle, 0x80u, 0, Small.Handle);
        SendMessage(form.Handle, 0x80u, 1, Shared.Handle);
    }
}

internal sealed class StudioBrandForm : Form
{
    internal StudioBrandForm() => StudioIcon.Configure(this);
}
