/*
 * Tests of the self-test runs, Help, About and the log, behind the licence gate: MainForm is created
 * in smoke mode the way StudioStartupContext creates it after a valid licence (the licence session
 * for the About text points at a closed loopback port and holds no key), and the self-test flags go
 * through Program.RunDiagnosticsAsync as the startup calls it. Results land beside the test
 * assembly, as they land beside the exe.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

[Collection(nameof(MainFormTests))]
public sealed class SmokeDiagnosticsTests
{
    static readonly string Base = AppContext.BaseDirectory;
    static readonly Assembly App = typeof(MainForm).Assembly;

    [Fact]
    public void SmokeTestWritesItsChecksAndCloses()
    {
        var (failed, error) = RunSmoke(false, 240);
        Assert.True(error is null, error);
        Assert.Null(failed);
        var dir = Path.Combine(Base, "smoke-test");
        Assert.StartsWith("GUI OK;", File.ReadAllText(Path.Combine(dir, "result.txt")));
        Assert.All(new[] { "gui.png", "about.png", "node-management.png", "Content-Lava.png" }, f => Assert.True(File.Exists(Path.Combine(dir, f)), f));
        using var shot = new System.Drawing.Bitmap(Path.Combine(dir, "gui.png"));
        var colours = from x in Enumerable.Range(0, shot.Width / 4) from y in Enumerable.Range(0, shot.Height / 4) select shot.GetPixel(x * 4, y * 4);
        Assert.True(colours.Distinct().Count() > 10, "gui.png is almost one colour");
    }

    [Fact]
    public void FeatureSmokeTestBuildsTheProjectAndDeletesEverything()
    {
        var (failed, error) = RunSmoke(true, 600);
        Assert.True(error is null, error);
        Assert.Null(failed);
        var dir = Path.Combine(Base, "feature-smoke-test");
        Assert.StartsWith("Feature GUI OK;", File.ReadAllText(Path.Combine(dir, "result.txt")));
        Assert.Contains("cues, including last item", File.ReadAllText(Path.Combine(dir, "deletion-test.txt")));
        Assert.All(new[] { "Tesztvideo-1.avi", "Tesztvideo-2.avi", "extended-test.txt", "runtime-test.txt", "Shape-generatorok.png", "Uj-szalageffektek.png", "Alakzatok.png", "Napló.png", "Nevjegy.png" },
            f => Assert.True(File.Exists(Path.Combine(dir, f)), f));
    }

    [Fact]
    public async Task PerformanceSelfTestWritesCpuAndIlgpuTimings()
    {
        var file = Path.Combine(Base, "performance-test", "gpu.json");
        File.Delete(file);
        Assert.True(await (Task<bool>)Call(null, "Program.RunDiagnosticsAsync", [new[] { "--performance-self-test" }]));
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        var rows = json.RootElement.GetProperty("Measurements").EnumerateArray().ToArray();
        Assert.Equal([2_400, 65_536, 1_048_576], rows.Select(r => r.GetProperty("Pixels").GetInt32()));
        Assert.All(rows, r => Assert.True(r.GetProperty("CpuMs").GetDouble() > 0));
        // The renderer declines ILGPU's CPU accelerator, the only one here, so no GPU timing is taken.
        if (json.RootElement.GetProperty("Available").GetBoolean())
            Assert.All(rows, r => Assert.InRange(r.GetProperty("MaxChannelError").GetInt32(), 0, 2));
        else
            Assert.All(rows, r => Assert.Equal((JsonValueKind.Null, -1), (r.GetProperty("GpuMs").ValueKind, r.GetProperty("MaxChannelError").GetInt32())));
    }

    [Fact]
    public void AboutShowsVersionAndLicenceDetailsAndHelpOpensOrReports() => WithForm(form =>
    {
        using var about = (Form)Call(form, "CreateAboutWindow", [null]);
        var texts = Descendants(about).Select(c => c.Text).ToArray();
        var version = (string)App.GetType("LedMatrixArtNetStudio.WinForms.AppVersion")!.GetProperty("Current")!.GetValue(null)!;
        Assert.Contains(texts, t => t.StartsWith("LedMatrix Art-Net Studio v" + version + "\n"));
        Assert.Contains(texts, t => t.StartsWith("Licenc: Még nincs ellenőrizve\nTípus: Nem közölt"));
        // A checked session (the closed port answers unavailable) shows the check time in Budapest time.
        var session = form.GetType().GetProperty("ActiveLicence", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        Task.Run(() => (Task)Call(session, "CheckAsync", ["kulcs", CancellationToken.None])).Wait();
        var checkedAt = (DateTimeOffset)session.GetType().GetProperty("CheckedAt", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(session)!;
        using var checkedAbout = (Form)Call(form, "CreateAboutWindow", [null]);
        Assert.Contains(Descendants(checkedAbout), c => c.Text.StartsWith("Licenc: Az ellenőrző szolgáltatás nem érhető el\n")
            && c.Text.Contains("Utolsó online ellenőrzés: " + TimeZoneInfo.ConvertTime(checkedAt, TimeZoneInfo.FindSystemTimeZoneById("Europe/Budapest")).ToString("yyyy.MM.dd. HH:mm:ss")));
        var messages = Field<ListBox>(form, "validation").Items;
        var before = messages.Count;
        Descendants(about).OfType<Button>().Single(b => b.Text == "Képes használati útmutató").PerformClick();
        // The desktop's handler opens it (Mono uses xdg-open), or the failure is reported; it is never missing.
        Assert.True(File.Exists(Path.Combine(Base, "Help", "index.html")));
        Assert.All(messages.Cast<object>().Skip(before), m => Assert.StartsWith("Hiba: A súgó nem nyitható meg: ", m.ToString()));
    });

    [Fact]
    public void LogPageShowsWrittenLinesAndCrashesAreLogged() => WithForm(form =>
    {
        Field<StudioLog>(form, "log").Write("Info", "naplópróba 42");
        var text = Field<TextBox>(form, "logText");
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!text.Text.Contains("[Info] naplópróba 42") && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Contains("[Info] naplópróba 42", text.Text);
        Call(null, "Program.HandleException", ["Task", new InvalidOperationException("összeomláspróba"), true]);
        Assert.Contains("[Task/FATAL] System.InvalidOperationException: összeomláspróba", File.ReadAllText(Path.Combine(ProjectStorage.Root, "Logs", "crash.log")));
    });

    /// <summary>Runs MainForm in smoke mode to its end; returns the failure callback text and smoke-error.txt.</summary>
    static (string? Failed, string? Error) RunSmoke(bool feature, int seconds)
    {
        var error = Path.Combine(Base, "smoke-error.txt");
        File.Delete(error);
        foreach (var dir in new[] { "smoke-test", "feature-smoke-test" })
            if (Directory.Exists(Path.Combine(Base, dir))) Directory.Delete(Path.Combine(Base, dir), true);
        string? failed = null;
        InTempHome(() => UiThread.Run(() =>
        {
            using var form = WithLicence(new MainForm(true, feature, null, null, m => failed = m));
            Application.Run(form);
        }, seconds));
        Environment.ExitCode = 0;
        return (failed, File.Exists(error) ? File.ReadAllText(error) : null);
    }

    /// <summary>Runs body on the loaded main window (normal mode), then closes it.</summary>
    static void WithForm(Action<MainForm> body) => InTempHome(() => UiThread.Run(() =>
    {
        MainForm? form = null;
        Exception? failure = null;
        // Posted, so it runs once InitializeAsync has also started the timers after the ready call.
        form = WithLicence(new MainForm(false, false, null, () => form!.BeginInvoke(new Action(() =>
        {
            try { body(form!); } catch (Exception ex) { failure = ex; }
            form!.Close();
        })), m => { failure = new InvalidOperationException(m); form!.BeginInvoke(new Action(form.Close)); }));
        Application.Run(form);
        if (failure != null) throw failure;
    }, 180));

    static void InTempHome(Action body) => TempAppData.Run(_ => body());

    /// <summary>Sets ActiveLicence, as the startup does, to a session that has checked nothing (closed loopback port, empty key store).</summary>
    static MainForm WithLicence(MainForm form)
    {
        object New(string type, params object[] args) => Activator.CreateInstance(App.GetType("LedMatrixArtNetStudio.WinForms." + type)!, BindingFlags.Instance | BindingFlags.NonPublic, null, args, null)!;
        var session = New("LicenceSession", new LicenceClient(new HttpClient(), new Uri("https://127.0.0.1:1/api/check-license.php")),
            New("RegistryLicenceStore", @"Software\LedMatrixArtNetStudio.Tests\" + Guid.NewGuid().ToString("N")));
        typeof(MainForm).GetProperty("ActiveLicence", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, session);
        return form;
    }

    /// <summary>Calls an internal member: an instance method of owner, or "Type.Method" statically.</summary>
    static object Call(object? owner, string name, object?[] args)
    {
        var type = owner?.GetType() ?? App.GetType("LedMatrixArtNetStudio.WinForms." + name.Split('.')[0])!;
        return type.GetMethod(name.Split('.').Last(), BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(owner, args)!;
    }

    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
}
