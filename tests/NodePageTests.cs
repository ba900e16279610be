/*
 * Tests of the "Node kezelő" page of the main window, driven through its own buttons against the
 * node API stand-in (stubs/NodeApiStub) on the loopback address: a NODE4 is added and bound, its
 * configuration is pushed (first refused on the stale revision, then accepted) and compared with
 * what the node reads back, and a command reaches the node. The forms run on the shared STA
 * thread (UiThread), with the app-data folder in a temporary folder, and the tests pump messages
 * while the page's async actions finish.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Stubs;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

[Collection(nameof(MainFormTests))]
public class NodePageTests
{
    [Fact]
    public void ConfigurationRoundTripsThroughTheNode() => WithBoundNode((page, stub) =>
    {
        page.Click("Push – mentett projekt küldése a node-ra");
        Assert.Contains("409 REVISION_CONFLICT", page.Result);
        var config = JsonNode.Parse(page.Editor.Text)!;
        config["revision"] = 1;
        page.Editor.Text = config.ToJsonString();
        page.Click("Konfiguráció alkalmazása a projektben");
        page.Click("Push – mentett projekt küldése a node-ra");
        Assert.Contains("revision: 2", page.Result);
        page.Click("Compare – projekt és node");
        var lines = page.Result.Split('\n').Select(l => l.Trim()).ToArray();
        Assert.Contains("Node revision: 2", lines);
        Assert.Equal(lines.Single(l => l.StartsWith("Projekt hash:")).Substring(14), lines.Single(l => l.StartsWith("Node hash:")).Substring(11));
    });

    [Fact]
    public void IdentifyIsAcceptedByTheNode() => WithBoundNode((page, stub) =>
    {
        page.Click("Identify – azonosítás");
        Assert.Contains("\"ok\":true", page.Result.Replace(" ", ""));
    });

    /// <summary>
    /// Starts the stand-in on a free loopback port, opens MainForm as the startup context would
    /// after a valid licence, adds a NODE4 at that address on the node page and binds it by Info.
    /// </summary>
    static void WithBoundNode(Action<NodePage, NodeApiStub> body) => UiThread.Run(() => TempAppData.Run(_ => WithForm(body)), 120);

    static void WithForm(Action<NodePage, NodeApiStub> body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var stub = new NodeApiStub(IPAddress.Loopback.ToString(), port);
        var ready = false; string? failed = null;
        var form = new MainForm(false, false, null, () => ready = true, message => failed = message);
        try
        {
            form.Show();
            Until(() => ready || failed != null);
            Assert.Null(failed);
            var page = new NodePage(form);
            page.Open();
            page.Connection(IPAddress.Loopback.ToString(), port);
            page.Click("NODE4 hozzáadása");
            page.Click("Info / összerendelés UUID alapján");
            Assert.Contains(stub.NodeId.ToString(), page.Result);
            body(page, stub);
        }
        finally { form.Close(); Until(() => form.IsDisposed); }
    }

    /// <summary>The page as a user sees it: found by control text in the settings window.</summary>
    sealed class NodePage(MainForm form)
    {
        Control Window => (Control)typeof(MainForm).GetField("settingsWindow", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
        Control Page => All(Window).OfType<NavigationPage>().Single(p => p.Text == "Node kezelő");
        public TextBox Editor => All(Page).OfType<TextBox>().Single(t => t.Name == "NodeConfigJson");
        public string Result => All(Page).OfType<TextBox>().Single(t => t.ReadOnly && t.Multiline).Text;
        public void Open() => typeof(MainForm).GetMethod("SelectPage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, ["Node kezelő"]);

        public void Connection(string ip, int port)
        {
            var toolbar = All(Page).OfType<Label>().Single(l => l.Text == "Node IP").Parent!;
            toolbar.Controls.OfType<TextBox>().Single().Text = ip;
            toolbar.Controls.OfType<NumericUpDown>().Single().Value = port;
        }

        /// <summary>
        /// Clicks the button and waits until it is enabled again (its action finished) or the
        /// page was rebuilt; an error the action reported fails the test.
        /// </summary>
        public void Click(string text)
        {
            var before = Errors();
            var button = All(Page).OfType<Button>().Single(b => b.Text == text);
            button.PerformClick();
            Until(() => button.IsDisposed || button.Enabled);
            Application.DoEvents();
            Assert.Empty(Errors().Except(before));
        }

        List<string> Errors() => ((ListBox)typeof(MainForm).GetField("validation", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!).Items.Cast<object>().Select(i => i.ToString()!).Where(i => i.StartsWith("Hiba:")).ToList();
    }

    static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
            Application.DoEvents(); Thread.Sleep(10);
        }
    }
}
