/*
 * Runs startup behind a boot window: it loads the saved licence key, checks it online, asks for
 * activation when needed, then runs diagnostics or builds the main window, reporting progress
 * throughout. StartAsync runs when the boot window is first shown and again on each retry, and the
 * starting flag stops runs from overlapping. Closing the boot window while ready is false counts
 * as an aborted start, so every successful path sets ready before closing it. Headless runs
 * (any command-line flag) never wait for a click: where a person would be asked, they end with
 * exit code 1.
 */
using System.Drawing;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

internal sealed class StudioStartupContext : ApplicationContext
{
    private readonly string[] args;
    private readonly LicenceSession licenceSession;
    private readonly BootForm boot = new();
    private readonly CancellationTokenSource cancellation = new();
    private readonly List<string> phases = [];
    private bool starting, ready, disposed;

    internal StudioStartupContext(string[] args, LicenceSession? licenceSession = null)
    {
        this.args = args;
        this.licenceSession = licenceSession ?? LicenceSession.Current;
        // Mono raises Shown inside boot.Show(), before Application.Run; the yield moves the start
        // into the message loop, so ExitThread there can end it.
        boot.Shown += async (_, _) => { await Task.Yield(); await StartAsync(); };
        boot.RetryRequested += async (_, _) => await StartAsync();
        // Cancels pending work, sets exit code 1 and ends the message loop. Dismissing the
        // activation dialog also lands here, because that path closes the boot window.
        boot.FormClosed += (_, _) =>
        {
            if (ready) return;
            cancellation.Cancel();
            Environment.ExitCode = 1;
            ExitThread();
        };
        boot.Show();
    }

    private async Task StartAsync()
    {
        // starting is cleared in the finally block, so a retry after an error runs the whole
        // sequence again.
        if (starting || cancellation.IsCancellationRequested) return;
        starting = true;
        try
        {
            ReportProgress(10, "Mentett licenc betöltése…");
            string? activationMessage = null;
            string? key;
            try
            {
                key = licenceSession.LoadKey();
            }
            catch (Exception exception) when (LicenceSession.IsStorageError(exception))
            {
                key = null;
                activationMessage = "A mentett licenc nem olvasható. Adja meg újra a licenckulcsot.";
            }
            if (key is not null)
            {
                ReportProgress(25, "Licenc online ellenőrzése…");
                LicenceCheckResult validation = await licenceSession.CheckAsync(key, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // An unreachable or unexpectedly answering service stops here with a retry button
                // rather than asking for a new key. An Invalid result falls through to activation
                // instead.
                if (validation.State is LicenceState.Unavailable or LicenceState.ProtocolError)
                {
                    Fail(validation.State == LicenceState.Unavailable
                        ? "A licencszolgáltatás nem érhető el. Ellenőrizze az internetkapcsolatot."
                        : "A licencszolgáltatás váratlan választ adott.", showRetry: true);
                    return;
                }
                if (validation.State == LicenceState.Invalid)
                {
                    activationMessage = LicenceActivationForm.MessageFor(validation);
                    key = null;
                }
            }
            if (key is null)
            {
                if (Headless) { Fail(activationMessage ?? "Nincs aktivált licenc; felügyelet nélküli futásban az aktiválás nem kérhető.", false); return; }
                boot.Hide();
                using var licence = new LicenceActivationForm(activationMessage, licenceSession);
                if (licence.ShowDialog() != DialogResult.OK) { boot.Close(); return; }
                boot.Show();
            }

            ReportProgress(40, "Licenc érvényes. Főablak létrehozása…");
            // Lets queued window messages run before the main window is built.
            await Task.Yield();
            cancellation.Token.ThrowIfCancellationRequested();
            // When diagnostics handle the run, ready is set first, so closing the boot window
            // leaves the exit code alone.
            if (await Program.RunDiagnosticsAsync(args))
            {
                ready = true;
                boot.Close();
                ExitThread();
                return;
            }
            bool featureSmoke = args.Contains("--feature-smoke-test");
            // The main window reports progress through ReportProgress and calls the ready callback
            // once it has loaded; the error callback shows a message with no retry button. In
            // smoke-test modes, the ready callback also writes every recorded phase to
            // startup-phases.txt.
            var application = new MainForm(args.Contains("--smoke-test") || featureSmoke,
                featureSmoke,
                ReportProgress,
                () =>
            {
                if (args.Contains("--smoke-test") || featureSmoke)
                {
                    string directory = Path.Combine(AppContext.BaseDirectory, "smoke-test");
                    Directory.CreateDirectory(directory);
                    File.WriteAllLines(Path.Combine(directory, "startup-phases.txt"),
                        phases);
                }
                ready = true;
                boot.Close();
            },
                message => Fail("A főablak betöltése sikertelen.\n" + message, false))
            {
                ActiveLicence = licenceSession
            };
            // Assigning MainForm makes the message loop end when the main window closes.
            MainForm = application;
            application.Show();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Program.HandleException("Indítás", exception, true);
            if (!boot.IsDisposed)
                Fail(
                    "Az indítás sikertelen. Ellenőrizze, hogy a teljes programcsomag rendelkezésre áll.",
                    showRetry: false);
        }
        finally { starting = false; }
    }

    /// <summary>
    /// Every command-line flag starts a run with no one at the screen (smoke and self-tests).
    /// </summary>
    private bool Headless => args.Any(a => a.StartsWith("--", StringComparison.Ordinal));

    /// <summary>
    /// Shows the error on the boot window. A headless run cannot click, so it prints the text and
    /// closes the boot window, which ends the start with exit code 1.
    /// </summary>
    private void Fail(string text, bool showRetry)
    {
        boot.ShowError(text, showRetry);
        if (!Headless) return;
        Console.Error.WriteLine(text);
        boot.Close();
    }

    private void ReportProgress(int percent, string text)
    {
        boot.SetProgress(percent, text);
        phases.Add($"{percent}% {text}");
        // At the 25% phase, smoke-test runs save a screenshot of the boot window as boot.png.
        if (percent == 25 && (args.Contains("--smoke-test") || args.Contains("--feature-smoke-test")))
        {
            string directory = Path.Combine(AppContext.BaseDirectory, "smoke-test");
            Directory.CreateDirectory(directory);
            using var bitmap = new Bitmap(boot.Width, boot.Height);
            boot.DrawWithChildren(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(Path.Combine(directory, "boot.png"));
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            cancellation.Cancel();
            cancellation.Dispose();
            boot.Dispose();
        }
        base.Dispose(disposing);
    }
}
