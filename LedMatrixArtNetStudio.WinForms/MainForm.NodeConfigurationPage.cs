/*
 * Two pages of the main form live here: one imports media files into the project's clip library
 * and picks the live clip, and the other edits and manages one networked LED controller node. On
 * the node page, the JSON text editor holds the working config. The output list and property grid
 * edit a deserialized draft of it, and every change is written back into the editor, which is what
 * the node actions read. Every node call goes through WithClientAsync, which first requires the
 * connection fields to match the saved controller and then hands the call to the owner's node
 * registry. Reboot, factory reset and firmware update are refused while live output is on, unless
 * dry run is checked.
 */
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LedMatrixArtNetStudio.WinForms;
public sealed partial class MainForm : Form
{
  /// <summary>
  /// Both overloads match an observation to a controller only by comparing ids.
  /// </summary>
  private static bool IsObservationOf(NodeObservation observation, Guid controllerId)
    => observation.ControllerId == controllerId;

  private static bool IsObservationOf(NodeObservation observation, Controller controller)
    => observation.ControllerId == controller.Id;

  private sealed partial class MediaLibraryPage
  {
    public MainForm owner = null!;
    public Label progress = null!;
    public PropertyGrid props = null!;
    public MediaLibraryPanel library = null!;

    internal async Task ImportFilesAsync(string[] files)
    {
      // Collects the library's file paths, leaving out generator clips, with a case-insensitive
      // set so the same file differing only in letter case is still treated as present.
      var existing = owner.project.Videos
        .Where(v => v.SourceKind != VideoSourceKind.Camera)
        .Select(v => v.Path)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
      // Each incoming name is normalized with Path.GetFullPath before the lookup, so files already
      // in the library are skipped rather than imported twice.
      var result = await MediaImporter.ImportAsync(
        files.Where(f => !existing.Contains(Path.GetFullPath(f))),
        owner.importMapping ?? VideoMapping.Stretch,
        new Progress<string>(s =>
        {
          // The progress label can be disposed before a late report arrives, for example after the
          // pages are rebuilt, so writes to it are skipped then.
          if (!progress.IsDisposed)
            progress.Text = "Import: " + s;
        }));
      owner.project.Videos.AddRange(result.Clips);
      foreach (var error in result.Errors)
      {
        owner.Report(error);
        owner.log.Write("Warning", error);
      }
      // The first imported clip becomes live; if nothing was imported, the current live clip is
      // kept.
      owner.liveVideo = result.Clips.FirstOrDefault() ?? owner.liveVideo;
      owner.log.Write("Info", $"Médiaimport: {result.Clips.Count} videó, {result.Errors.Count} hiba.");
      // Autosaves before rebuilding the pages, so the saved project already holds the new clips.
      await owner.AutosaveAsync();
      owner.BuildPages();
    }

    internal void SelectClip(VideoClip clip, ClipTile tile)
    {
      owner.liveVideo = clip;
      props.SelectedObject = MediaProperties(clip, clip.SourceKind == VideoSourceKind.Image);
      // Every control in the library is cast to ClipTile, so anything else placed there would
      // throw. Only the clicked tile ends up active, and every tile is repainted.
      foreach (ClipTile other in library.Controls)
      {
        other.Active = ReferenceEquals(other, tile);
        other.Invalidate();
      }
      owner.VideoEdited(true);
    }
  }

  private sealed partial class NodeConfigurationPage
  {
    public ListBox list;
    public TextBox editor;
    public TextBox result;
    public TabControl configTabs;
    public TabPage resultPage;
    public ListBox outputList;
    public PropertyGrid outputProperties;
    public NodeConfig? outputDraft;
    public MainForm owner;
    public Label logicalSummary;
    public TabPage outputPage;
    public TextBox ip;
    public NumericUpDown port;
    public CheckBox https;
    public Guid selected;
    public FlowLayoutPanel actions;
    public NumericUpDown testOutput;

    /// <summary>
    /// Throws when nothing is selected; every node action starts here, so a missing selection
    /// surfaces as that message.
    /// </summary>
    internal Controller SelectedController()
      => list.SelectedItem as Controller ?? throw new InvalidOperationException("Válasszon NODE4/NODE16 controllert.");

    /// <summary>
    /// Clones the saved binding so the draft never changes the stored controller, then swaps in the
    /// config parsed from the editor. A JSON null literal gives ArgumentException; malformed text
    /// gives JsonException.
    /// </summary>
    internal NodeBinding DraftBinding()
    {
      var binding = NodeJson.Clone(SelectedController().Node);
      binding.Config = JsonSerializer.Deserialize<NodeConfig>(editor.Text, NodeJson.Options) ?? throw new ArgumentException("Üres config.");
      return binding;
    }

    /// <summary>
    /// Strings are shown as they are, and any other value as indented JSON; the result tab is
    /// brought to the front.
    /// </summary>
    internal void ShowResult(object value)
    {
      result.Text = value as string ?? JsonSerializer.Serialize(value, NodeJson.Options);
      configTabs.SelectedTab = resultPage;
    }

    internal void LoadOutputs()
    {
      // Cleared first, so an empty editor or a parse failure leaves an empty list and grid.
      outputList.Items.Clear();
      outputProperties.SelectedObject = null;
      if (string.IsNullOrWhiteSpace(editor.Text))
        return;
      try
      {
        outputDraft = JsonSerializer.Deserialize<NodeConfig>(editor.Text, NodeJson.Options);
        if (outputDraft?.Outputs != null)
          outputList.Items.AddRange(outputDraft.Outputs.Cast<object>().ToArray());
        // Selects the first output so the grid and summary show something right away.
        if (outputList.Items.Count > 0)
          outputList.SelectedIndex = 0;
      }
      catch (JsonException ex)
      {
        owner.Report(ex.Message);
      }
    }

    internal void UpdateLogicalSummary()
    {
      // Updates only when an output is selected; otherwise the previous summary text stays.
      if (outputList.SelectedItem is NodeOutputConfig output)
        logicalSummary.Text = $"{output.PhysicalPixelCount} fizikai LED / {output.LedsPerLogicalPixel} = {output.LogicalPixelCount} logikai pixel; {output.UniverseCount} universe.\nA fizikai színsorrendet, fordítást és LED-ismétlést a node végzi.";
    }

    internal void OnOutputSelected(object? sender, EventArgs e)
    {
      outputProperties.SelectedObject = outputList.SelectedItem;
      UpdateLogicalSummary();
    }

    internal void OnOutputPropertyChanged(object? sender, PropertyValueChangedEventArgs e)
    {
      // Only a change to the strip length or density recomputes the LED count. For example, 5 m ×
      // 60 per metre gives 300, and 1.25 × 30 = 37.5 rounds away from zero to 38.
      if (outputList.SelectedItem is NodeOutputConfig output
          && e.ChangedItem?.PropertyDescriptor?.Name is "StripLengthMeters" or "PixelsPerMeter")
      {
        var pixels = decimal.Round(output.StripLengthMeters * output.PixelsPerMeter, 0, MidpointRounding.AwayFromZero);
        // Accepts 1 to 1020; a result of 0 or above 1020 leaves PhysicalPixelCount unchanged and
        // only reports.
        if (pixels > 0 && pixels <= 1020)
          output.PhysicalPixelCount = (int)pixels;
        else
          owner.Report("A méterből számított fizikai pixelszám 1–1020 között legyen.");
        outputProperties.Refresh();
      }
      // Writes the edited draft back into the editor, so grid edits reach DraftBinding and the
      // saved config.
      if (outputDraft != null)
        editor.Text = JsonSerializer.Serialize(outputDraft, NodeJson.Options);
      UpdateLogicalSummary();
      outputList.Refresh();
    }

    internal void OnConfigTabChanged(object? sender, EventArgs e)
    {
      // Re-parses on every switch to the output tab, so edits typed into the JSON appear in the
      // list.
      if (configTabs.SelectedTab == outputPage)
        LoadOutputs();
    }

    internal void LoadSelected()
    {
      // With no controller selected only the editor is cleared; the connection fields keep their
      // old values.
      if (list.SelectedItem is not Controller controller)
      {
        editor.Clear();
        return;
      }
      owner.selectedNode = controller.Id;
      ip.Text = controller.IpAddress;
      port.Value = controller.Node.ManagementPort;
      https.Checked = controller.Node.UseHttps;
      editor.Text = JsonSerializer.Serialize(controller.Node.Config, NodeJson.Options);
      LoadOutputs();
    }

    internal void OnControllerSelected(object? sender, EventArgs e)
    {
      LoadSelected();
    }

    internal bool IsSelected(Controller controller) => controller.Id == selected;

    internal async Task<T> WithClientAsync<T>(Func<NodeManagementClient, Task<T>> action)
    {
      var controller = SelectedController();
      // Refuses while the connection fields differ from the saved controller, so a call never
      // targets an address other than the one on screen.
      if (controller.IpAddress != ip.Text
          || controller.Node.ManagementPort != (int)port.Value
          || controller.Node.UseHttps != https.Checked)
        throw new InvalidOperationException("Előbb mentse a kapcsolatot a Kapcsolat alkalmazása gombbal.");
      return await (owner.nodeRegistry ?? throw new InvalidOperationException("A node registry nem fut.")).WithClientAsync(controller.Id, action);
    }

    internal void AddAction(string title, Func<Task> action)
    {
      actions.Controls.Add(owner.Button(title, action));
    }

    /// <summary>
    /// Copies the connection fields into the selected controller and then applies the project,
    /// after which WithClientAsync accepts calls again.
    /// </summary>
    internal async Task SaveConnectionAsync()
    {
      var controller = SelectedController();
      controller.IpAddress = ip.Text;
      controller.Node.ManagementPort = (int)port.Value;
      controller.Node.UseHttps = https.Checked;
      await owner.ApplyAsync();
      ShowResult("Kapcsolat mentve. A NodeId változatlan; a háttérfigyelés ellenőrzi a hardvert.");
    }

    internal async Task CompareAsync()
    {
      // Reads the node's config before parsing the draft, then shows revision and hash for both
      // side by side.
      var nodeConfig = await WithClientAsync(client => client.GetConfigAsync());
      var binding = DraftBinding();
      ShowResult($"Projekt revision: {binding.Config.Revision}\r\nNode revision: {nodeConfig.Revision}\r\nProjekt hash: {NodeConfiguration.Hash(binding.Config)}\r\nNode hash: {NodeConfiguration.Hash(nodeConfig)}\r\n\r\nNODE CONFIG:\r\n{JsonSerializer.Serialize(nodeConfig, NodeJson.Options)}");
    }

    /// <summary>
    /// Runs synchronously and returns a completed task so it fits the Func&lt;Task&gt; that
    /// AddAction expects.
    /// </summary>
    internal Task ValidateAsync()
    {
      ShowResult(NodeConfiguration.Validate(DraftBinding(), owner.project.OutputSettings.Fps, false));
      return Task.CompletedTask;
    }

    internal async Task IdentifyAsync()
    {
      ShowResult(await WithClientAsync(client => client.IdentifyAsync(5000)));
    }

    internal async Task TestOutputAsync()
    {
      // The numeric field gives the output number to test with the "solid" pattern.
      ShowResult(await WithClientAsync(client => client.TestAsync((int)testOutput.Value, "solid", 3000)));
    }

    internal async Task StatusAsync()
    {
      ShowResult(await WithClientAsync(client => client.GetStatusAsync()));
    }

    internal async Task LoginAsync()
    {
      var binding = SelectedController().Node;
      // Requires a login path from the node's extensions; an empty one stops before any dialog is
      // shown.
      if (binding.Extensions.LoginPath.Length == 0)
        throw new NotSupportedException("A firmware nem hirdetett login endpointot. Az API-bővítési szerződés szerinti firmware szükséges.");
      using var dialog = new StudioBrandForm
      {
        Icon = StudioIcon.Shared,
        Text = "Node admin jelszó",
        Size = new Size(420, 160),
        StartPosition = FormStartPosition.CenterParent
      };
      var password = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Top };
      var login = new Button { Text = "Bejelentkezés", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
      dialog.Controls.Add(password);
      dialog.Controls.Add(login);
      dialog.AcceptButton = login;
      if (dialog.ShowDialog(owner) != DialogResult.OK)
        return;
      try
      {
        // The lambda returns true only to satisfy the generic result type of WithClientAsync.
        await WithClientAsync(async client =>
        {
          await client.LoginAsync(binding.Extensions.LoginPath, password.Text);
          return true;
        });
        ShowResult("Bejelentkezve. A session csak memóriában él; projektben nincs jelszó.");
      }
      finally
      {
        // The password box is cleared whether login succeeds or throws.
        password.Clear();
      }
    }

    internal async Task LogoutAsync()
    {
      // Unlike login, the logout path is passed on without checking that it is set.
      var path = SelectedController().Node.Extensions.LogoutPath;
      await WithClientAsync(async client =>
      {
        await client.LogoutAsync(path);
        return true;
      });
      ShowResult("Kijelentkezve.");
    }

    internal async Task SyncTimeAsync()
    {
      var binding = SelectedController().Node;
      // Only nodes that report time-sync capability are sent the current UTC time.
      if (!binding.Capabilities.SupportsTimeSync)
        throw new NotSupportedException("A node nem támogat időszinkront.");
      ShowResult(await WithClientAsync(client => client.SetTimeAsync(binding.Extensions.TimePath, DateTimeOffset.UtcNow)));
    }

    internal async Task RebootAsync()
    {
      // Live output blocks the reboot; with dry run checked it is allowed.
      if (owner.output.Checked && !owner.dryRun.Checked)
        throw new InvalidOperationException("Reboot előtt kapcsolja ki a kimenetet.");
      if (MessageBox.Show(owner, "Újraindítja a kijelölt node-ot?", "Reboot", MessageBoxButtons.YesNo) == DialogResult.Yes)
      {
        ShowResult(await WithClientAsync(client => client.RebootAsync()));
      }
    }

    internal async Task FactoryResetAsync()
    {
      if (owner.output.Checked && !owner.dryRun.Checked)
        throw new InvalidOperationException("Factory reset előtt kapcsolja ki a kimenetet.");
      // The second button, No, is the default, so pressing Enter does not reset.
      if (MessageBox.Show(owner, "A node hálózati és outputbeállításai elvesznek. Biztosan gyári visszaállítást kér?", "Factory reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
      {
        ShowResult(await WithClientAsync(client => client.FactoryResetAsync()));
      }
    }

    internal async Task UpdateFirmwareAsync()
    {
      if (owner.output.Checked && !owner.dryRun.Checked)
        throw new InvalidOperationException("Firmware-frissítés előtt kapcsolja ki a kimenetet.");
      // The four files are picked in this order, and cancelling any picker aborts before anything
      // is sent.
      var image = PickFile("Firmware image", "Firmware|*.bin");
      if (image == null)
        return;
      var checksum = PickFile("Megbízható kiadás SHA-256 fájlja", "SHA-256|*.sha256;*.txt");
      if (checksum == null)
        return;
      var signature = PickFile("RSA-PSS/SHA-256 aláírás", "Aláírás|*.sig");
      if (signature == null)
        return;
      var key = PickFile("Megbízható kiadó nyilvános PEM kulcsa", "PEM|*.pem");
      if (key == null)
        return;
      if (MessageBox.Show(owner, "Telepíti az ellenőrzött firmware-t a kijelölt node-ra?", "Firmware-frissítés", MessageBoxButtons.YesNo) != DialogResult.Yes)
        return;
      // The node is marked as updating in the registry before the install starts.
      owner.nodeRegistry?.MarkUpdating(SelectedController().Id);
      ShowResult("Firmware ellenőrzése és feltöltése…");
      // The maintenance flag and the disabled output toggle are both restored in finally, even
      // when the install fails.
      owner.nodeMaintenance = true;
      owner.output.Enabled = false;
      try
      {
        ShowResult(await WithClientAsync(new FirmwareUpdateRequest { imagePath = image, checksumPath = checksum, signaturePath = signature, keyPath = key, owner = this }.UpdateAsync));
      }
      finally
      {
        owner.nodeMaintenance = false;
        owner.output.Enabled = true;
      }
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled.
    /// </summary>
    internal string? PickFile(string title, string filter)
    {
      using var dialog = new OpenFileDialog { Title = title, Filter = filter };
      return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }
  }
}
