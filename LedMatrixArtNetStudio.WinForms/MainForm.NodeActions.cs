/*
 * Binds a node's identity to the selected controller, writes the project's node configuration to
 * the node, pulls the node's configuration or the editor's mapping into the project, and finds the
 * node's current IP by discovery. Every operation starts from nodePage.SelectedController(). Project changes
 * are made on a clone from ProjectStorage.Clone, and that clone only becomes `project` once
 * NodeProjectIntegration.Apply has run, followed by ApplyAsync and BuildPages. Config writes
 * require output to be off or a dry run. Discovery turns output off itself and rebuilds the
 * runtime afterwards.
 */
using System.Text.Json;
using Button = System.Windows.Forms.Button;
using DataGridView = System.Windows.Forms.DataGridView;
using Label = System.Windows.Forms.Label;
using TextBox = System.Windows.Forms.TextBox;
using TrackBar = System.Windows.Forms.TrackBar;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using Microsoft.Win32;
using Application = System.Windows.Forms.Application;
using ProgressBar = System.Windows.Forms.ProgressBar;
using DrawingSize = System.Drawing.Size;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    private async Task AssignNodeAsync()
    {
        var c = nodePage.SelectedController();
        // All three checks run before any field is written, so a rejected node leaves the existing
        // binding untouched.
        var info = await nodePage.WithClientAsync(client => client.GetInfoAsync());
        // An unbound controller (null NodeId) accepts any node, while a bound one only accepts the
        // same NodeId again.
        if (c.Node.NodeId is Guid expected && expected != info.NodeId)
            throw new InvalidOperationException("Másik NodeId ezen az IP-n; az összerendelés nem írható felül.");
        if (c.Node.ExpectedModel != info.Model || c.PortCount != info.OutputCount)
            throw new InvalidOperationException("Eltérő node modell. A megfelelő NODE4/NODE16 profilt használja.");
        // The current controller is excluded, so re-assigning its own node passes and a NodeId
        // used by any other controller is refused.
        if (project.Controllers.Any(o => o.Id != c.Id && o.Node?.NodeId == info.NodeId))
            throw new InvalidOperationException("Ez a NodeId már másik controllerhez tartozik.");
        c.Node.NodeId = info.NodeId;
        c.MacAddress = info.Mac;
        // When the node reports null capabilities or extensions, the previous values are kept
        // rather than cleared.
        if (info.Capabilities is not null)
            c.Node.Capabilities = info.Capabilities;
        if (info.Extensions is not null)
            c.Node.Extensions = info.Extensions;
        await RestartNodeRegistryAsync();
        nodePage.ShowResult(info);
    }

    private async Task ApplyConfigAsync()
    {
        if (output.Checked && !dryRun.Checked)
            throw new InvalidOperationException("Konfigurációírás előtt kapcsolja ki a kimenetet.");
        var c = nodePage.SelectedController();
        var binding = c.Node;
        if (binding.NodeId is null)
            throw new InvalidOperationException("Előbb olvassa be az Info/NodeId adatokat.");
        // Comparing hashes ensures the editor JSON equals the applied config, so the node never
        // receives something other than what the project holds.
        if (NodeConfiguration.Hash(nodePage.DraftBinding().Config) != NodeConfiguration.Hash(binding.Config))
            throw new InvalidOperationException("Előbb alkalmazza a JSON-t a projektben.");
        try
        {
            // The stored revision goes with the config so the node can reject a stale write.
            var result = await nodePage.WithClientAsync(
                client => client.PushConfigAsync(binding, binding.Config.Revision));
            // The revision the node returns is stored so that the next write is based on it.
            binding.Config.Revision = result.Revision;
            await RestartNodeRegistryAsync();
            // The editor is re-serialized so it shows the new revision.
            nodePage.editor.Text = JsonSerializer.Serialize(binding.Config, NodeJson.Options);
            nodePage.ShowResult(result.RestartRequired
                ? "Konfiguráció mentve. Reboot szükséges; utána Újrafelderítés (UUID) vagy a mentett új IP alkalmazása."
                : $"Konfiguráció mentve; revision: {result.Revision}");
        }
        catch (NodeApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // On a conflict the local config and revision stay as they were.
            nodePage.ShowResult("409 REVISION_CONFLICT: a node frissebb konfigurációt tartalmaz. Compare / Pull szükséges; automatikus felülírás nem történt.");
        }
    }

    private async Task PullRemoteAsync()
    {
        var c = nodePage.SelectedController();
        var result = await nodePage.WithClientAsync(client => client.GetConfigAsync());
        // The remote config is fetched before confirmation, and answering No discards it without
        // changing the project.
        if (MessageBox.Show(
                this,
                "A node konfigurációja lecseréli a projekt ezen node-hoz tartozó outputbeállításait és logikai mappingjét. Folytatja?",
                "Pull",
                MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        // If Apply throws on the clone, `project` is never replaced.
        var updatedProject = ProjectStorage.Clone(project);
        var targetController = updatedProject.Controllers
            .Single(o => o.Id == c.Id);
        targetController.Node.Config = result;
        NodeProjectIntegration.Apply(updatedProject, targetController);
        project = updatedProject;
        await ApplyAsync();
        BuildPages();
    }
    private async Task UseMappingAsync()
    {
        var c = nodePage.SelectedController();
        var binding = nodePage.DraftBinding();
        var updatedProject = ProjectStorage.Clone(project);
        var target = updatedProject.Controllers.Single(o => o.Id == c.Id);
        // The whole parsed binding replaces the controller's node, including its NodeId and
        // config.
        target.Node = binding;
        NodeProjectIntegration.Apply(updatedProject, target);
        project = updatedProject;
        await ApplyAsync();
        BuildPages();
    }
    private async Task DiscoverIpAsync()
    {
        var c = nodePage.SelectedController();
        if (c.Node.NodeId is null) throw new InvalidOperationException("Előbb UUID összerendelés szükséges.");
        // Output is switched off and the engine and remote input are disposed before probing, and
        // the finally block's ApplyAsync rebuilds them even if discovery throws.
        output.Checked = false; PublishCommand();
        if (engine is not null) { await engine.DisposeAsync(); engine = null; }
        if (remoteInput is not null) { await remoteInput.DisposeAsync(); remoteInput = null; }
        string? discovered = null;
        try
        {
            var devices = await ArtNetDiscovery.DiscoverAsync(
                project.NetworkSettings, TimeSpan.FromSeconds(3), CancellationToken.None);
            // Each IP is probed once, and the first device whose info reports the bound NodeId
            // wins.
            foreach (var device in devices.DistinctBy(d => d.Ip))
            {
                using var client = new NodeManagementClient(
                    device.Ip, c.Node.ManagementPort, c.Node.UseHttps);
                try
                {
                    var info = await client.GetInfoAsync();
                    if (c.Node.NodeId == info.NodeId) { discovered = device.Ip; break; }
                }
                catch
                    (Exception ex) when (ex is System.Net.Http.HttpRequestException
                        or IOException or InvalidDataException
                        or System.Text.Json.JsonException or OperationCanceledException)
                {
                    // Best-effort probe: a failing peer is simply not the node being searched for.
                }
            }
            // The IP changes only on a match; otherwise the old address is kept.
            if (discovered is not null) c.IpAddress = discovered;
        }
        finally
        {
            await ApplyAsync();
        }
        nodePage.ip.Text = c.IpAddress;
        nodePage.ShowResult(discovered is null
            ? "Az UUID nem található. Ellenőrizze az adaptert/alhálózatot és a management portot."
            : $"Új IP UUID alapján: {discovered}");
    }
}
