/*
 * Edits the selected LED strip's address sections, manages the cue list and its shows, and arms or
 * drops the show schedule. Section editing works on rows, a grid-bound list in which each row
 * closes a section at its EndPixel. The split helpers rebuild or extend that list from a meter
 * position turned into a whole pixel, and ApplyMappingAsync commits it into a cloned project,
 * which is validated, auto-mapped and applied. Cue commands change project.Cues and keep each
 * show's CueIndices pointing at the same cues. The methods share project, rows, showIndex,
 * scheduler and armedSchedule.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    // Controls of the address-section and cue-list pages that these helpers read.
    private ComboBox strips = null!, scope = null!, shows = null!, cueSources = null!;
    private DataGridView grid = null!;
    private NumericUpDown meter = null!;
    private Label info = null!;
    private BindingList<StripAddressSection> rows = new();
    private HashSet<Guid> managedStripIds = [];
    private CheckBox applyToAll = null!;
    private PropertyGrid props = null!;
    private TextBox showName = null!;
    private bool syncingWebShows;

    /// <summary>
    /// Throws ArgumentException before any state changes if no schedule entry is enabled.
    /// </summary>
    private async Task ApplySchedule()
    {
        if (!project.Schedule.Any((ShowScheduleEntry e) => e.Enabled))
        {
            throw new ArgumentException("Adjon legalább egy engedélyezett sort az időzítéshez.");
        }
        // armedSchedule holds the result of Clone on each entry, and the scheduler is built from
        // that array rather than from project.Schedule.
        armedSchedule = project.Schedule.Select(Clone).ToArray();
        // The current local time and scheduleClock's elapsed seconds are read together here,
        // giving the scheduler a matching pair of starting points.
        var scheduler = new ShowScheduler(
            armedSchedule,
            project.Shows,
            project.Cues,
            DateTime.Now,
            scheduleClock.Elapsed.TotalSeconds);
        await RefreshShowContentAsync();
        // The field is set only after the refresh completes, so if RefreshShowContentAsync throws,
        // the previous scheduler value stays in place.
        this.scheduler = scheduler;
        log.Write("Info", "Cue-lista időzítő bekapcsolva.");
    }

    /// <summary>
    /// Does nothing unless the list selection is a Show.
    /// </summary>
    private async Task DeleteSelectedShow()
    {
        Show? show = shows.SelectedItem as Show;
        if (!(show == null))
        {
            // Disarming and stopping come before removal, so neither the running playback nor the
            // armed schedule keeps using the deleted show.
            DisarmSchedule();
            Stop();
            project.Shows.Remove(show);
            // Schedule entries that point at the deleted show's Id are removed with it.
            project.Schedule.RemoveAll(e => e.ShowId == show.Id);
            // The project always keeps at least one show, so an empty list gets a fresh default
            // one.
            if (project.Shows.Count == 0)
            {
                project.Shows.Add(new LedMatrixArtNetStudio.Core.Show());
            }
            // The selection is reset to the first show, because the old index may now be past the
            // end.
            showIndex = 0;
            await RefreshShowContentAsync();
            BuildPages();
        }
    }

    /// <summary>
    /// True only when a controller has the mapping's ControllerId and a non-null Node.
    /// </summary>
    private bool MappingHasNodeController(PortMapping m)
    {
        return project.Controllers.Any(c => c.Id == m.ControllerId && c.Node != null);
    }

    /// <summary>
    /// A strip counts as unmanaged when its Id is not in managedStripIds.
    /// </summary>
    private bool IsUnmanagedStrip(LedStrip s)
    {
        return !managedStripIds.Contains(s.Id);
    }

    /// <summary>
    /// Loads the selected strip into the section grid. A strip with no sections shows as one
    /// section ending at PixelCount. The grid edits the result of Clone, and the strip's own list
    /// is replaced only in ApplyMappingAsync.
    /// </summary>
    private void UpdateMappingEditor()
    {
        if (strips.SelectedItem is not LedStrip strip)
        {
            return;
        }
        List<StripAddressSection> sections = strip.AddressSections.Count != 0
            ? Clone(strip.AddressSections)
            : new List<StripAddressSection> { new StripAddressSection { EndPixel = strip.PixelCount } };
        rows = new BindingList<StripAddressSection>(sections);
        grid.DataSource = rows;
        // The meter starts at half the strip's length in metres, clamped to its range. For
        // example, 300 pixels at 60 LED/m is 5 m, so the meter starts at 2.5. Math.Max keeps a
        // density of 0 from dividing by zero.
        meter.Value = Math.Clamp((decimal)strip.PixelCount / (new decimal(2) * Math.Max(1, strip.LedDensityPerMeter)), meter.Minimum, meter.Maximum);
        // The length is printed with three decimals, so 300 pixels at 60 LED/m shows as 5.000 m.
        info.Text = string.Format("{0}: {1} pixel • {2} LED/m • {3:F3} m\n", strip.Name, strip.PixelCount, strip.LedDensityPerMeter, (decimal)strip.PixelCount / Math.Max(1, strip.LedDensityPerMeter)) + "Minden sor egy külön címzési szakaszt zár le. A szakasz új outputon kezdődik; kapacitás felett további portokra bontódik. Az utolsó végpont a teljes pixelszám. A fordított szakasz a megadott tartomány magasabb pixelszámú végéről indul.";
    }

    private void StripSelectionChanged(object? sender, EventArgs e)
    {
        UpdateMappingEditor();
    }

    /// <summary>
    /// Column 2 shows each section's end in metres, taken from EndPixel. An EndPixel of 150 at 60
    /// LED/m displays "2.500". A negative RowIndex is the header row and is skipped.
    /// </summary>
    private void SectionGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.ColumnIndex == 2 && e.RowIndex >= 0
            && grid.Rows[e.RowIndex].DataBoundItem is StripAddressSection section
            && strips.SelectedItem is LedStrip strip)
        {
            e.Value = ((decimal)section.EndPixel / Math.Max(1, strip.LedDensityPerMeter)).ToString("F3");
        }
    }

    /// <summary>
    /// Conversion errors in a cell are reported instead of raising an exception from the grid.
    /// </summary>
    private void SectionGridDataError(object? sender, DataGridViewDataErrorEventArgs e)
    {
        e.ThrowException = false;
        Report("A szakasz végpontja egész pixelszám legyen.");
    }

    /// <summary>
    /// Converts the meter position into a pixel count and accepts only whole results. At 60 LED/m,
    /// 2.5 m gives 150 and is accepted, while 2.51 m gives 150.6 and is rejected.
    /// </summary>
    private int PixelAtMeter(LedMatrixArtNetStudio.Core.LedStrip strip)
    {
        decimal pixels = meter.Value * strip.LedDensityPerMeter;
        if (pixels != decimal.Truncate(pixels))
        {
            throw new ArgumentException($"A méterpozíció {pixels} pixelt jelent. Válasszon egész pixelhatárt, vagy szerkessze közvetlenül a táblázat pixelszámát.");
        }
        int pixel = (int)pixels;
        // The cut must be strictly inside the strip. A value of 0 or of PixelCount would make an
        // empty section.
        if (pixel <= 0 || pixel >= strip.PixelCount)
        {
            throw new ArgumentException("A töréspont a szalag belsejében legyen.");
        }
        return pixel;
    }

    /// <summary>
    /// Replaces all rows with two sections, one ending at the cut and one ending at PixelCount,
    /// both with the default direction.
    /// </summary>
    private Task SplitStripAtMeterForwardAsync()
    {
        if (strips.SelectedItem is LedStrip selected)
        {
            int cut = PixelAtMeter(selected);
            rows.Clear();
            rows.Add(new StripAddressSection
            {
                EndPixel = cut
            });
            rows.Add(new StripAddressSection
            {
                EndPixel = selected.PixelCount
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same as the forward split, except the second section is Reversed.
    /// </summary>
    private Task SplitStripAtMeterReversedAsync()
    {
        LedStrip? selected = strips.SelectedItem as LedStrip;
        if (selected != null)
        {
            int cut = PixelAtMeter(selected);
            rows.Clear();
            rows.Add(new LedMatrixArtNetStudio.Core.StripAddressSection
            {
                EndPixel = cut
            });
            rows.Add(new LedMatrixArtNetStudio.Core.StripAddressSection
            {
                EndPixel = selected.PixelCount,
                Direction = LedMatrixArtNetStudio.Core.PixelDirection.Reverse
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds one breakpoint and keeps the existing rows. A cut equal to an existing EndPixel is
    /// rejected.
    /// </summary>
    private Task SplitStripAtMeterAsync()
    {
        LedStrip? selected = strips.SelectedItem as LedStrip;
        if (selected == null)
        {
            return Task.CompletedTask;
        }
        int cut = PixelAtMeter(selected);
        if (rows.Any((StripAddressSection r) => r.EndPixel == cut))
        {
            throw new ArgumentException("Ez a töréspont már szerepel.");
        }
        // The new row goes before the first row whose EndPixel is not below the cut. For rows
        // ending at 100 and 300, a cut of 150 lands at index 1, giving 100, 150, 300. Order is
        // kept only if the rows were already ascending.
        int index = 0;
        while (index < rows.Count && rows[index].EndPixel < cut)
        {
            index++;
        }
        rows.Insert(index, new StripAddressSection { EndPixel = cut });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resets the strip to one section that covers it whole.
    /// </summary>
    private Task SingleAddressSectionAsync()
    {
        LedStrip? selected = strips.SelectedItem as LedStrip;
        if (selected != null)
        {
            rows.Clear();
            rows.Add(new LedMatrixArtNetStudio.Core.StripAddressSection
            {
                EndPixel = selected.PixelCount
            });
        }
        return Task.CompletedTask;
    }

    private async Task ApplyMappingAsync()
    {
        LedStrip? selected = strips.SelectedItem as LedStrip;
        if (selected == null)
        {
            return;
        }
        // Commits any pending cell edit and the current-row edit, so rows holds what was typed
        // before it is copied.
        grid.EndEdit();
        (BindingContext?[rows] as CurrencyManager)?.EndCurrentEdit();
        // All changes go into a clone, so if validation or AutoMap throws, project stays
        // unchanged.
        StudioProject updated = ProjectStorage.Clone(project);
        // Finds the selected strip inside the clone by Id, because selected belongs to the old
        // project.
        LedMatrixArtNetStudio.Core.LedStrip strip = updated.Strips.Find((LedMatrixArtNetStudio.Core.LedStrip s) => s.Id == selected.Id);
        if (applyToAll.Checked)
        {
            // With applyToAll checked, the rows are applied through ApplyToAll, and the scope flag is
            // true only when the second scope option is selected.
            StripAddressEditing.ApplyToAll(updated, strip, Clone(rows.ToList()), scope.SelectedIndex == 1);
        }
        else
        {
            strip.AddressSections = Clone(rows.ToList());
        }
        // Only the selected strip's sections are validated here.
        MappingEngine.ValidateSections(strip);
        MappingEngine.AutoMap(updated);
        // The clone replaces project only after validation and AutoMap have both succeeded.
        project = updated;
        await ApplyAsync();
        BuildPages();
    }

    /// <summary>
    /// The property grid follows the cue in the current row.
    /// </summary>
    private void CueGridSelectionChanged(object sender, EventArgs e)
    {
        if (grid.CurrentRow?.DataBoundItem is LedMatrixArtNetStudio.Core.Cue propertyCue)
        {
            props.SelectedObject = propertyCue;
        }
    }

    /// <summary>
    /// Builds a cue from the selected source. A preset supplies name, id, duration and fades, and a
    /// video clip supplies name, id and the Video type. Any other selection adds nothing.
    /// </summary>
    private Task AddCueAsync()
    {
        LedMatrixArtNetStudio.Core.Cue cue = new LedMatrixArtNetStudio.Core.Cue();
        object? selectedItem = cueSources.SelectedItem;
        if (selectedItem is EffectPreset item)
        {
            cue.Name = item.Name;
            cue.SourceId = item.Id;
            cue.Duration = item.DefaultDuration;
            cue.FadeIn = item.FadeIn;
            cue.FadeOut = item.FadeOut;
        }
        else if (selectedItem is VideoClip source)
        {
            cue.Name = source.Name;
            cue.Type = LedMatrixArtNetStudio.Core.CueType.Video;
            cue.SourceId = source.Id;
        }
        else
        {
            return Task.CompletedTask;
        }
        project.Cues.Add(cue);
        // Creates a show if none exists, then appends the new cue's index to the current show,
        // with showIndex clamped into range.
        if (project.Shows.Count == 0)
        {
            project.Shows.Add(new LedMatrixArtNetStudio.Core.Show());
        }
        project.Shows[Math.Clamp(showIndex, 0, project.Shows.Count - 1)].CueIndices.Add(project.Cues.Count - 1);
        BuildPages();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Retargets the current cue. Only SourceId and Type change, and name and timing stay as they
    /// are. If the selection is neither a preset nor a clip, the cue is unchanged but the views
    /// still refresh.
    /// </summary>
    private Task ReplaceCueSourceAsync()
    {
        LedMatrixArtNetStudio.Core.Cue? selected = grid.CurrentRow?.DataBoundItem as LedMatrixArtNetStudio.Core.Cue;
        if (selected != null)
        {
            object? selectedItem = cueSources.SelectedItem;
            if (selectedItem is EffectPreset item)
            {
                selected.SourceId = item.Id;
                selected.Type = LedMatrixArtNetStudio.Core.CueType.Effect;
            }
            else
            {
                if (selectedItem is VideoClip source)
                {
                    selected.SourceId = source.Id;
                    selected.Type = LedMatrixArtNetStudio.Core.CueType.Video;
                }
            }
            grid.Refresh();
            props.Refresh();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The copy is appended to the end of Cues. Unlike AddCueAsync, this never creates a show, so
    /// with no shows the copy belongs to none.
    /// </summary>
    private Task DuplicateCueAsync()
    {
        LedMatrixArtNetStudio.Core.Cue? selected = grid.CurrentRow?.DataBoundItem as LedMatrixArtNetStudio.Core.Cue;
        if (selected != null)
        {
            LedMatrixArtNetStudio.Core.Cue cue = Clone(selected);
            cue.Name += " másolat";
            project.Cues.Add(cue);
            if (project.Shows.Count > 0)
            {
                project.Shows[Math.Clamp(showIndex, 0, project.Shows.Count - 1)].CueIndices.Add(project.Cues.Count - 1);
            }
            BuildPages();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Swaps the current cue with its neighbour, then remaps index references so each show still
    /// plays the same cues. Swapping 2 and 3 turns [0,2,3] into [0,3,2].
    /// </summary>
    private void MoveCue(int delta)
    {
        int index = grid.CurrentRow?.Index ?? (-1);
        int target = index + delta;
        if (index >= 0 && target >= 0 && target < project.Cues.Count)
        {
            (project.Cues[index], project.Cues[target]) = (project.Cues[target], project.Cues[index]);
            foreach (LedMatrixArtNetStudio.Core.Show show in project.Shows)
            {
                // A show whose list is exactly 0..Count-1 is left as it is, so it follows the new
                // list order.
                if (!show.CueIndices.SequenceEqual(Enumerable.Range(0, project.Cues.Count)))
                {
                    show.CueIndices = show.CueIndices.Select((int i) => (i == index) ? target : ((i == target) ? index : i)).ToList();
                }
            }
            BuildPages();
        }
    }

    private Task MoveCueUpAsync()
    {
        MoveCue(-1);
        return Task.CompletedTask;
    }

    private Task MoveCueDownAsync()
    {
        MoveCue(1);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Selects showIndex in the list only when it is in range and differs, which avoids a redundant
    /// selection change.
    /// </summary>
    private void SyncShowSelectionWithWebPlayback()
    {
        if (showIndex >= 0 && showIndex < shows.Items.Count && shows.SelectedIndex != showIndex)
        {
            shows.SelectedIndex = showIndex;
        }
    }

    /// <summary>
    /// While syncingWebShows is set, list changes leave showIndex alone. Otherwise a missing
    /// selection (-1) becomes 0.
    /// </summary>
    private void PersistShowSelectionForWeb()
    {
        if (!syncingWebShows)
        {
            showIndex = Math.Max(0, shows.SelectedIndex);
        }
    }

    /// <summary>
    /// The new show holds every cue in current order and becomes the current show.
    /// </summary>
    private Task CreateShow()
    {
        project.Shows.Add(new LedMatrixArtNetStudio.Core.Show
        {
            Name = showName.Text,
            CueIndices = Enumerable.Range(0, project.Cues.Count).ToList()
        });
        showIndex = project.Shows.Count - 1;
        BuildPages();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a modal dialog for the show's properties and its cue order.
    /// </summary>
    private Task OrderShowCues()
    {
        Show? show = shows.SelectedItem as Show;
        if (!(show == null))
        {
            using StudioBrandForm dialog = new StudioBrandForm
            {
                Icon = StudioIcon.Shared,
                Text = "Show és cue sorrend",
                Width = 600,
                Height = 550,
                StartPosition = FormStartPosition.CenterParent
            };
            PropertyGrid p = Properties(show);
            p.Dock = DockStyle.Top;
            p.Height = 200;
            dialog.Controls.Add(p);
            TextBox order = new TextBox
            {
                Dock = DockStyle.Top,
                Text = string.Join(", ", show.CueIndices.Select((int i) => i + 1))
            };
            dialog.Controls.Add(order);
            // Changes the z-order, which sets where the textbox docks among the top-docked
            // controls.
            order.BringToFront();
            dialog.Controls.Add(Note("Cue sorszámok, vesszővel elválasztva. Pl.: 1, 3, 2. Ismétlés is megadható."));
            Button save = new Button
            {
                Text = "Sorrend mentése",
                Dock = DockStyle.Bottom,
                Height = 40
            };
            save.Click += delegate
            {
                try
                {
                    // Parses back to 0-based indices, so "1, 3, 2" gives [0,2,1]. Empty entries
                    // are skipped and repeats are kept.
                    List<int> list = order.Text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((string s) => int.Parse(s.Trim()) - 1).ToList();
                    // A single out-of-range number rejects the whole list, and the show keeps its
                    // old order.
                    if (list.Any((int i) => i < 0 || !(i < project.Cues.Count)))
                    {
                        throw new ArgumentException("Érvénytelen cue sorszám.");
                    }
                    show.CueIndices = list;
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    order.BackColor = Color.MistyRose;
                    order.AccessibleDescription = ex.Message;
                }
            };
            dialog.Controls.Add(save);
            dialog.ShowDialog(this);
            // Pages are rebuilt after the dialog closes, whether or not the order was saved.
            BuildPages();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wraps Pause in a completed Task, matching the signature of the other cue-list commands.
    /// </summary>
    private Task PauseFromCueListAsync()
    {
        Pause();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wraps Stop in a completed Task in the same way.
    /// </summary>
    private Task StopFromCueListAsync()
    {
        Stop();
        return Task.CompletedTask;
    }
}
