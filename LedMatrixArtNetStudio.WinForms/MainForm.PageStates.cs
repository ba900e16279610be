/*
 * Provides the main form's helper objects for adding manually entered nodes, pushing configuration
 * and firmware to nodes, editing effect colours and palettes, and managing the network, output,
 * show-list and schedule pages. Each helper holds references to its owning MainForm and its page
 * controls, and its handlers change the shared project or the live effect. After a structural
 * change, most handlers call the owner's ApplyAsync and then BuildPages, or just BuildPages, so
 * the pages are rebuilt from the updated project. PreviewSeparationProbe polls the engine's
 * preview frame until a condition holds or a timeout passes.
 */
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;


namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    private sealed partial class ManualNodeState
    {
        public NodeConfigurationPage nodePage = null!;
        public int outputs;

        internal async Task AddAsync()
        {
            // Finds the highest universe any controller occupies and adds one. Node-backed
            // controllers contribute every enabled output's span from StartPortAddress; others
            // contribute StartUniverse - DisplayBase for PortCount * UniversesPerPort universes.
            // For example, StartUniverse 1, DisplayBase 1, 2 ports and 4 universes per port cover
            // 0..7, so required is 8. With no controllers, DefaultIfEmpty gives 1.
            var required = nodePage.owner.project.Controllers.SelectMany(c => c.Node != null
                ? c.Node.Config.Outputs.Where(o => o.Enabled).Select(o => NodeConfiguration.Source(c.Node!.Config, o)).SelectMany(o => Enumerable.Range(o.StartPortAddress, o.UniverseCount))
                : Enumerable.Range(c.StartUniverse - c.DisplayBase, c.PortCount * c.UniversesPerPort)).DefaultIfEmpty(0).Max() + 1;
            var controller = NodeProfiles.Create(outputs, nodePage.ip.Text, required);
            controller.Node!.ManagementPort = (int)nodePage.port.Value;
            controller.Node.UseHttps = nodePage.https.Checked;
            // The controller must be in the project before NodeProjectIntegration.Apply runs, and
            // it is selected before ApplyAsync so the rebuilt pages show it.
            nodePage.owner.project.Controllers.Add(controller);
            NodeProjectIntegration.Apply(nodePage.owner.project, controller);
            nodePage.owner.selectedNode = controller.Id;
            await nodePage.owner.ApplyAsync();
            nodePage.owner.BuildPages();
        }
    }

    private sealed class FirmwareUpdateRequest
    {
        public string imagePath = "";
        public string checksumPath = "";
        public string signaturePath = "";
        public string keyPath = "";
        public NodeConfigurationPage owner = null!;

        internal Task<NodeApplyResult> UpdateAsync(NodeManagementClient client)
        {
            // Only the first space-separated token of the trimmed checksum file is sent, so a
            // "hash filename" line yields just the hash. The key file's whole text is passed,
            // while imagePath and signaturePath are passed as strings unchanged.
            return client.UpdateFirmwareAsync(owner.SelectedController().Node, imagePath, File.ReadAllText(checksumPath).Trim().Split(' ')[0], signaturePath, File.ReadAllText(keyPath), false);
        }
    }

    private sealed class OtherNodeMatch
    {
        public LedMatrixArtNetStudio.Core.Controller controller = null!;
        public NodeInfo info = null!;

        internal bool IsOtherWithSameNode(LedMatrixArtNetStudio.Core.Controller other)
        {
            // Matches controllers whose node reports the same NodeId as info, excluding controller itself
            // by Id.
            return other.Id != controller.Id && other.Node?.NodeId == info.NodeId;
        }
    }

    private sealed class ControllerIdMatch
    {
        public LedMatrixArtNetStudio.Core.Controller controller = null!;

        /// <summary>
        /// Matches by Id rather than by reference, so a separately loaded copy of the same
        /// controller still matches.
        /// </summary>
        internal bool Matches(LedMatrixArtNetStudio.Core.Controller o)
        {
            return o.Id == controller.Id;
        }
    }

    private sealed class SelectedControllerMatch
    {
        public LedMatrixArtNetStudio.Core.Controller controller = null!;

        internal bool Matches(LedMatrixArtNetStudio.Core.Controller o)
        {
            return o.Id == controller.Id;
        }
    }

    private sealed class NodePushRequest
    {
        public NodeBinding binding = null!;

        internal async Task<NodeApplyResult> PushAsync(NodeManagementClient client)
        {
            // Asks the node for its identity before pushing and throws if it differs from the
            // binding's NodeId, so no configuration is sent to the wrong device. The binding's
            // current config revision goes with the push.
            var nodeId = (await client.GetInfoAsync()).NodeId;
            if (nodeId != binding.NodeId) throw new InvalidOperationException("NodeId eltérés.");
            return await client.PushConfigAsync(binding, binding.Config.Revision);
        }
    }

    private sealed class EffectColorEditor
    {
        public MainForm owner = null!;
        public ListBox palette = null!;
        public Panel panel = null!;
        public Button primary = null!;
        public Button secondary = null!;
        public PropertyGrid properties = null!;

        /// <summary>
        /// Returns null when the dialog is cancelled, and every caller then leaves the colour
        /// unchanged. The stored colour text is converted both ways with AppColor and
        /// AppHex.
        /// </summary>
        internal string? PickColor(string old)
        {
            using var dialog = new ColorDialog { FullOpen = true, Color = AppColor(old) };
            return dialog.ShowDialog(owner) == DialogResult.OK ? AppHex(dialog.Color) : null;
        }

        internal void DrawPaletteItem(object? sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // A negative index means there is no item to draw, so only the background is painted.
            if (e.Index < 0) return;
            using var brush = new SolidBrush(AppColor((string)palette.Items[e.Index]));
            // Draws a 40x16 colour swatch, then a numbered label to its right, starting from 1.
            e.Graphics.FillRectangle(brush, e.Bounds.X + 4, e.Bounds.Y + 3, 40, 16);
            TextRenderer.DrawText(e.Graphics, $"{e.Index + 1}. palettaszín", owner.Font, new Point(e.Bounds.X + 52, e.Bounds.Y + 2), e.ForeColor);
            e.DrawFocusRectangle();
        }

        internal void RefreshColors()
        {
            // Can be reached after the editor's panel is disposed; in that case nothing is
            // updated.
            if (panel.IsDisposed) return;
            primary.BackColor = AppColor(owner.liveEffect.Parameters.PrimaryColor);
            secondary.BackColor = AppColor(owner.liveEffect.Parameters.SecondaryColor);
            // Picks contrasting text for each button: white on colours with brightness below 0.5,
            // black otherwise.
            primary.ForeColor = primary.BackColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
            secondary.ForeColor = secondary.BackColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
            // Rebuilds the list from the live palette and restores the previous selection, clamped
            // to the new range. If item 3 was selected and the list shrinks to 3 items, index 2 is
            // selected. A previous -1 becomes 0.
            var selected = palette.SelectedIndex;
            palette.Items.Clear();
            palette.Items.AddRange(owner.liveEffect.Parameters.Palette.Cast<object>().ToArray());
            if (palette.Items.Count > 0) palette.SelectedIndex = Math.Clamp(selected, 0, palette.Items.Count - 1);
            properties.Refresh();
            owner.EffectEdited(false);
        }

        internal void PrimaryClicked(object? sender, EventArgs e)
        {
            var color = PickColor(owner.liveEffect.Parameters.PrimaryColor);
            if (color != null)
            {
                owner.liveEffect.Parameters.PrimaryColor = color;
                RefreshColors();
            }
        }

        internal void SecondaryClicked(object? sender, EventArgs e)
        {
            var color = PickColor(owner.liveEffect.Parameters.SecondaryColor);
            if (color != null)
            {
                owner.liveEffect.Parameters.SecondaryColor = color;
                RefreshColors();
            }
        }

        internal Task AddPaletteColor()
        {
            // New palette colours start from this default in the dialog. Adding one also sets
            // UsePalette on.
            var color = PickColor("FF0000");
            if (color != null)
            {
                owner.liveEffect.Parameters.Palette.Add(color);
                owner.liveEffect.Parameters.UsePalette = true;
                RefreshColors();
            }
            return Task.CompletedTask;
        }

        internal Task EditPaletteColor()
        {
            var index = palette.SelectedIndex;
            if (index >= 0)
            {
                var color = PickColor(owner.liveEffect.Parameters.Palette[index]);
                if (color != null)
                {
                    owner.liveEffect.Parameters.Palette[index] = color;
                    RefreshColors();
                }
            }
            return Task.CompletedTask;
        }

        internal Task RemovePaletteColor()
        {
            var index = palette.SelectedIndex;
            if (index >= 0)
            {
                owner.liveEffect.Parameters.Palette.RemoveAt(index);
                RefreshColors();
            }
            return Task.CompletedTask;
        }

        internal Task MovePaletteColorUp()
        {
            var index = palette.SelectedIndex;
            if (index > 0)
            {
                var colors = owner.liveEffect.Parameters.Palette;
                (colors[index - 1], colors[index]) = (colors[index], colors[index - 1]);
                RefreshColors();
                palette.SelectedIndex = index - 1;
            }
            return Task.CompletedTask;
        }

        internal Task MovePaletteColorDown()
        {
            var index = palette.SelectedIndex;
            var colors = owner.liveEffect.Parameters.Palette;
            // The bounds check stops the last entry from moving down and makes an empty selection
            // do nothing.
            if (index >= 0 && index + 1 < colors.Count)
            {
                (colors[index + 1], colors[index]) = (colors[index], colors[index + 1]);
                RefreshColors();
                palette.SelectedIndex = index + 1;
            }
            return Task.CompletedTask;
        }
    }

    private sealed class NetworkPageState
    {
        public ComboBox adapters = null!;
        public MainForm owner = null!;
        public Label patch = null!;
        public ComboBox shows = null!;
        public NavigationPage page = null!;

        internal async Task ApplyAdapterAsync()
        {
            // If no adapter is selected, the existing network settings are kept, but the project
            // is still applied and the pages are rebuilt.
            if (adapters.SelectedItem is NetworkAdapter adapter)
            {
                owner.project.NetworkSettings = new NetworkSettings { AdapterName = adapter.Name, LocalIp = adapter.Address, SubnetMask = adapter.SubnetMask };
            }
            await owner.ApplyAsync();
            owner.BuildPages();
        }

        internal void UpdatePatchText()
        {
            var remote = owner.project.RemoteControl;
            // Builds the patch help from the current remote-control settings. It shows the wire
            // universe next to its 1-based console number, and four consecutive DMX channels from
            // StartChannel: cue high byte, cue low byte, trigger and blackout. It also shows
            // examples of cue values.
            patch.Text = $"FÉNYPULT → CUE-RÁCS • UDP {ArtNetPacket.Port}\nKapcsolja Igenre az Art-Net parancsfogadást, majd alkalmazza.\nWire universe: {remote.Universe} (1-től számozó pulton: {remote.Universe + 1})\nDMX {remote.StartChannel}: cue felső bájt • {remote.StartChannel + 1}: cue alsó bájt • {remote.StartChannel + 2}: trigger • {remote.StartChannel + 3}: blackout\n1. kocka: 0, 1, 1, 0 | 2. kocka: 0, 2, 2, 0 | Blackout: utolsó csatorna 128–255 BE, 0–127 KI\nÚj indításhoz változtassa a triggert (1–255). Cue 0: nincs indítás. A vezérlő universe nem lehet LED-kimeneti universe.";
        }

        internal void RemoteControlChanged(object? sender, PropertyValueChangedEventArgs e)
        {
            UpdatePatchText();
        }

        internal void ShowSelected(object? sender, EventArgs e)
        {
            // A selection of -1 (nothing selected) is stored as show 0.
            owner.showIndex = Math.Max(0, shows.SelectedIndex);
        }

        internal void FitPatchWidth()
        {
            // Width is the page width minus 20, but never below 200. Height 0 leaves the height
            // unbounded, so the label wraps to fit the page.
            patch.MaximumSize = new Size(Math.Max(200, page.ClientSize.Width - 20), 0);
        }

        internal void PageResized(object? sender, EventArgs e)
        {
            FitPatchWidth();
        }
    }

    private sealed class OutputPageState
    {
        public MainForm owner = null!;
        public PropertyGrid grid = null!;
        public Label note = null!;
        public NavigationPage page = null!;

        internal async Task ApplyOutputAsync()
        {
            await owner.ApplyAsync();
            owner.BuildPages();
        }

        internal void FitNoteWidth()
        {
            // Same sizing rule as the network patch label: page width minus 20 with a 200 floor,
            // and unbounded height.
            note.MaximumSize = new Size(Math.Max(200, page.ClientSize.Width - 20), 0);
        }

        internal void PageResized(object? sender, EventArgs e)
        {
            FitNoteWidth();
        }
    }

    private sealed class ResolutionPreset
    {
        public Size resolution;
        public OutputPageState outputPage = null!;

        internal Task Apply()
        {
            // Writes only the render size and refreshes the grid to show it. It does not call
            // ApplyAsync.
            outputPage.owner.project.OutputSettings.Display.RenderWidth = resolution.Width;
            outputPage.owner.project.OutputSettings.Display.RenderHeight = resolution.Height;
            outputPage.grid.Refresh();
            return Task.CompletedTask;
        }
    }

    private sealed class PreviewSeparationProbe
    {
        public MainForm owner = null!;
        public PixelColor[] frame = null!;

        internal async Task WaitForFrameAsync(Func<PixelColor, bool> condition)
        {
            // Polls the preview every 30 ms for about 5 seconds and tests only the first pixel.
            // The delay comes before each copy, so at least one frame is always checked. If the
            // deadline passes, it throws.
            var until = DateTime.UtcNow.AddSeconds(5);
            do
            {
                await Task.Delay(30);
                owner.engine.CopyPreview(frame);
                if (condition(frame[0])) return;
            }
            while (DateTime.UtcNow < until);
            throw new InvalidOperationException("Program/preview szétválasztási próba: hibás képkocka.");
        }

        internal bool IsUnbound(LayoutPreview preview)
        {
            // Compares by reference, so a preview bound to another engine instance counts as
            // unbound even if that engine is equivalent.
            return !ReferenceEquals(preview.BoundEngine, owner.engine);
        }

        internal PlaybackEngine Engine()
        {
            return owner.engine;
        }
    }

    private sealed partial class ShowsPageState
    {
        public MainForm owner = null!;
        public ComboBox shows = null!;
        public TextBox name = null!;
        public DataGridView grid = null!;
        public PropertyGrid props = null!;

        internal void SyncSelection(object? sender, EventArgs e)
        {
            // Only sets the combo box when the stored index is in range and differs, so it does
            // not raise a redundant selection change.
            if (owner.showIndex >= 0 && owner.showIndex < shows.Items.Count && shows.SelectedIndex != owner.showIndex)
            {
                shows.SelectedIndex = owner.showIndex;
            }
        }

        internal Task AddShow()
        {
            owner.project.Shows.Add(new Show { Name = name.Text });
            owner.showIndex = owner.project.Shows.Count - 1;
            owner.BuildPages();
            return Task.CompletedTask;
        }

        internal Task DuplicateShow()
        {
            if (shows.SelectedItem is Show show)
            {
                // The copy gets a fresh Id, so schedule entries that point at the original show
                // keep pointing there.
                var copy = Clone(show);
                copy.Id = Guid.NewGuid();
                copy.Name = show.Name + " másolat";
                owner.project.Shows.Add(copy);
                owner.showIndex = owner.project.Shows.Count - 1;
                owner.BuildPages();
            }
            return Task.CompletedTask;
        }

        internal Task RenameShow()
        {
            if (shows.SelectedItem is Show show)
            {
                show.Name = name.Text;
                owner.BuildPages();
            }
            return Task.CompletedTask;
        }

        internal Task OpenCueGrid()
        {
            owner.showIndex = Math.Max(0, shows.SelectedIndex);
            owner.BuildPages();
            owner.SelectPage("Cue rács");
            return Task.CompletedTask;
        }

        internal void FormatScheduleCell(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == 0 && e.RowIndex >= 0 && grid.Rows[e.RowIndex].DataBoundItem is ShowScheduleEntry entry)
            {
                // Column 0 shows the show's name, looked up by ShowId. Entries whose show no
                // longer exists show a placeholder text.
                e.Value = owner.project.Shows.Find(s => s.Id == entry.ShowId)?.Name ?? "Hiányzó lista";
            }
        }

        internal void ScheduleSelectionChanged(object? sender, EventArgs e)
        {
            if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry entry)
            {
                props.SelectedObject = entry;
            }
        }

        internal void ScheduleEntryChanged(object? sender, PropertyValueChangedEventArgs e)
        {
            // Every schedule edit disarms the schedule first, so the running schedule never uses
            // entries changed mid-edit.
            owner.DisarmSchedule();
            grid.Refresh();
        }

        internal Task AddScheduleEntry()
        {
            if (shows.SelectedItem is Show show)
            {
                owner.DisarmSchedule();
                owner.project.Schedule.Add(new ShowScheduleEntry { ShowId = show.Id });
                owner.BuildPages();
            }
            return Task.CompletedTask;
        }

        internal Task RemoveScheduleEntry()
        {
            if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry entry)
            {
                owner.DisarmSchedule();
                // The property grid and data binding are detached before the entry leaves the
                // list, so neither still refers to the removed row during the rebuild.
                props.SelectedObject = null;
                grid.DataSource = null;
                owner.project.Schedule.Remove(entry);
                owner.BuildPages();
            }
            return Task.CompletedTask;
        }

        internal void MoveScheduleEntry(int delta)
        {
            var index = grid.CurrentRow?.Index ?? -1;
            var target = index + delta;
            // Ignores moves past either end. For example, moving row 0 up gives target -1 and
            // returns without disarming.
            if (index < 0 || target < 0 || target >= owner.project.Schedule.Count) return;
            owner.DisarmSchedule();
            (owner.project.Schedule[index], owner.project.Schedule[target]) = (owner.project.Schedule[target], owner.project.Schedule[index]);
            owner.BuildPages();
        }

        internal Task MoveScheduleEntryUp()
        {
            MoveScheduleEntry(-1);
            return Task.CompletedTask;
        }

        internal Task MoveScheduleEntryDown()
        {
            MoveScheduleEntry(1);
            return Task.CompletedTask;
        }

        internal Task DisarmSchedule()
        {
            owner.DisarmSchedule();
            return Task.CompletedTask;
        }

        internal Task Stop()
        {
            owner.Stop();
            return Task.CompletedTask;
        }
    }
}
