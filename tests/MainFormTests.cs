/*
 * Tests of the main window behind the licence gate: MainForm is created the way StudioStartupContext
 * creates it after a valid licence and run on the shared UI thread under Xvfb. The app-data folder is
 * pointed at a temporary folder for the run, so the demo project is written and loaded there.
 */
using System.Reflection;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

[CollectionDefinition(nameof(MainFormTests), DisableParallelization = true)]
public sealed class MainFormCollection;

[Collection(nameof(MainFormTests))]
public sealed class MainFormTests
{
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    [Fact]
    public void MainFormLoadsTheDemoAndBuildsEveryPage()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var home = Path.Combine(Path.GetTempPath(), "ledstudio-mainform-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        var progress = new List<int>();
        string? failed = null, projectName = null;
        string[] main = [], settings = [], issues = [];
        var ready = 0;
        var demoSaved = false;
        try
        {
            // UiThread (WinFormsStartTests.cs) runs every Form test on the process's first UI thread.
            UiThread.Run(() =>
            {
                MainForm? form = null;
                form = new MainForm(false, false, (percent, _) => progress.Add(percent), () =>
                {
                    ready++;
                    main = [.. Field<NavigationPages>(form!, "tabs").TabPages.Where(p => p.Controls.Count > 0).Select(p => p.Text)];
                    settings = [.. Field<NavigationPages>(form!, "settingsPages").TabPages.Where(p => p.Controls.Count > 0).Select(p => p.Text)];
                    projectName = Field<StudioProject>(form!, "project").Name;
                    issues = [.. Field<ListBox>(form!, "validation").Items.Cast<object>().Select(i => i.ToString()!).Where(i => i.StartsWith("Hiba"))];
                    form!.BeginInvoke(new Action(form.Close));
                }, message => { failed = message; form!.BeginInvoke(new Action(form.Close)); });
                Application.Run(form);
            }, 180);
            demoSaved = File.Exists(Path.Combine(home, "LedMatrixArtNetStudio", "Projects", "Demo.json"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
        Assert.Null(failed);
        Assert.Equal(1, ready);
        Assert.Equal(100, progress.Last());
        Assert.True(demoSaved);
        Assert.Equal(StudioProject.Demo().Name, projectName);
        Assert.Equal(["Cue rács", "Videó / Kamera", "Képek", "Effektek", "Cue-listák / Időzítés", "Cue / Show", "Teszt", "Tervező", "Napló"], main);
        Assert.Equal(["Projekt", "LED rendszer", "Layout", "Térbeli elrendezés", "Controllerek", "Node kezelő", "Címzés / Bekötés", "Hálózat", "Lejátszás / Vezérlés", "Art-Net bemenet", "Output monitor", "Webes kapcsolat"], settings);
        Assert.Empty(issues);
    }
}
