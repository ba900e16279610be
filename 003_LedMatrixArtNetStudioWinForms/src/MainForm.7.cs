/*
 * Builds four pages of the main window: the cue-list scheduler, the in-strip section addressing
 * editor, the cue library with show playback, and the 3D spatial layout editor with a live
 * preview. Each builder creates its controls and wires lambdas that edit the shared `project`
 * model directly and then rebind grids from fresh snapshots of the edited collections. The pages
 * stay in step through shared form state: `showIndex` and `Selected.ShowId` carry the chosen show
 * between pages, and tab switches move the user between them. Playback and scheduling go through
 * `Engine`/`engine` and the `scheduler` field. Spatial edits stay in a cloned draft scene until
 * the apply step writes them back and rebuilds the engine's spatial runtime.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
namespace LedMatrixArtNetStudio.WinForms;
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds the page where cue lists (`Show` objects) are created, renamed, copied and deleted,
    /// and where `project.Schedule` entries are ordered and the `ShowScheduler` is started or
    /// stopped.
    /// </summary>
    private void BuildSchedulePage()
    {
        var page = Page("Cue-listák / Időzítés");
        var controls = Toolbar();
        // The combo holds the `Show` objects themselves, so every button reads the current list
        // from `SelectedItem`.
        var shows = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        shows.Items.AddRange([.. project.Shows.Cast<object>()]);
        // Other pages can add or remove shows, so each activation rebuilds the items from
        // `project.Shows`. The previous choice is found again by `Id`, not by reference. If that
        // show is gone, the first item is taken. If nothing ends up selected, index 0 is used
        // whenever the list has items.
        page.Activated += (_, _) => { var selected = shows.SelectedItem as Show; shows.Items.Clear(); shows.Items.AddRange([.. project.Shows.Cast<object>()]); if(selected!=null)shows.SelectedItem=project.Shows.FirstOrDefault(s=>s.Id==selected.Id)??shows.Items.Cast<Show>().FirstOrDefault(); if(shows.SelectedIndex<0&&shows.Items.Count>0)shows.SelectedIndex=0; };
        // `showIndex` is shared with the cue page and may be out of range, so it is clamped; for
        // example 5 with three shows selects index 2.
        if (shows.Items.Count > 0) shows.SelectedIndex = Math.Clamp(showIndex, 0, shows.Items.Count-1);
        var name = new TextBox { Text = "Új Cue-lista", Width = 170 };
        controls.Controls.Add(shows);
        controls.Controls.Add(name);
        var grid = Grid();
        // A blank name falls back to a default label. Rebinding the schedule grid here only
        // refreshes the displayed rows; a new list has no schedule entries yet.
        controls.Controls.Add(Button("Új üres lista", () => { var show=new Show{Name=string.IsNullOrWhiteSpace(name.Text)?"Cue-lista":name.Text,CueIds=[]}; project.Shows.Add(show); shows.Items.Add(show); shows.SelectedItem=show; grid.DataSource=new BindingList<ShowScheduleEntry>([..project.Schedule]); return Task.CompletedTask; }));
        // The collection expression copies `CueIds`, so reordering cues in the copy never changes
        // the source list. The copy takes the name box text as it stands, even when blank.
        controls.Controls.Add(Button("Lista másolása", () => { if (shows.SelectedItem is Show s) { var n=new Show{Name=name.Text,CueIds=[.. s.CueIds]}; project.Shows.Add(n); shows.Items.Add(n); shows.SelectedItem=n; grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); } return Task.CompletedTask; }));
        // Writing the same object back into its slot makes the combo re-read the display text
        // after the rename.
        controls.Controls.Add(Button("Átnevezés", () => { if (shows.SelectedItem is Show s) { s.Name=name.Text; shows.Items[shows.SelectedIndex]=s; } return Task.CompletedTask; }));
        // Only `project.Shows` loses the list here. `StartupId` is cleared when it pointed at the
        // deleted list, and the grid is rebound so the name column re-resolves.
        controls.Controls.Add(Button("Lista törlése", () => { if (shows.SelectedItem is Show s && MessageBox.Show("Törlöd a Cue-listát és a hozzá tartozó időzítéseket?","Cue-listák / Időzítés",MessageBoxButtons.OKCancel)==DialogResult.OK) { project.Shows.Remove(s); shows.Items.Remove(s); if(StartupId==s.Id)StartupId = null; grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); } return Task.CompletedTask; }));
        // Stores the combo index in `showIndex` so the cue page opens on the same list. It then
        // sets `Selected.ShowId`, calls `SyncAllConsumers` and switches to the tab at index 2.
        controls.Controls.Add(Button("Cue rács szerkesztése", () => { if (shows.SelectedItem is Show s) { showIndex=Math.Max(0,shows.SelectedIndex); Selected.ShowId=s.Id; SyncAllConsumers(); tabs.SelectedIndex=2;} return Task.CompletedTask; }));
        // The grid is bound to a copy of `project.Schedule`. Entry objects are shared, so property
        // edits land in the project, but adding, removing or reordering must change
        // `project.Schedule` and rebind. The unbound name column is inserted at position 0 after
        // binding.
        grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); grid.Columns.Insert(0,new DataGridViewTextBoxColumn{Name="ListName",HeaderText="Cue-lista",MinimumWidth=160,Width=200});
        // Column 0 has no data property, so its text is resolved from the entry's `ShowId`; an id
        // matching no show displays "?".
        grid.CellFormatting += (_,e)=>{ if(e.RowIndex>=0&&e.ColumnIndex==0&&grid.Rows[e.RowIndex].DataBoundItem is ShowScheduleEntry entry) e.Value=project.Shows.FirstOrDefault(s=>s.Id==entry.ShowId)?.Name??"?"; };
        var props = Properties(project.Schedule.FirstOrDefault() ?? new ShowScheduleEntry());
        // With no current row, the property grid shows the first schedule entry or a new detached
        // entry, so it never holds null. Edits to a detached entry are not stored in the project.
        grid.SelectionChanged += (_, _) => props.SelectedObject = grid.CurrentRow?.DataBoundItem as ShowScheduleEntry ?? project.Schedule.FirstOrDefault() ?? new ShowScheduleEntry();
        // Ends any open cell edit and repaints so values changed in the property grid appear in
        // the rows at once.
        props.PropertyValueChanged += (_, _) => { grid.EndEdit(); grid.Refresh(); };
        var split=new SplitContainer { Dock=DockStyle.Fill, Size=new(1200,550), SplitterDistance=820 }; split.Panel1.Controls.Add(grid); split.Panel2.Controls.Add(props);
        var actions = Toolbar();
        // Appends an entry for the selected list starting at `TimeSpan.Zero`, at the end of the
        // schedule order.
        actions.Controls.Add(Button("Lista az időzítéshez", () => { if (shows.SelectedItem is Show s) { project.Schedule.Add(new ShowScheduleEntry{ShowId=s.Id,StartTime=TimeSpan.Zero}); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); } return Task.CompletedTask; }));
        actions.Controls.Add(Button("Kijelölt időzítés törlése", () => { if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry e) project.Schedule.Remove(e); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); return Task.CompletedTask; }));
        // `is var i and >0` skips both the first row and a missing entry (-1). Example: an entry
        // at index 3 is removed and reinserted at 2, and row 2 is then selected in the rebuilt
        // grid.
        actions.Controls.Add(Button("Fel", () => { if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry e && project.Schedule.IndexOf(e) is var i and >0) { project.Schedule.RemoveAt(i); project.Schedule.Insert(i-1,e); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); grid.ClearSelection(); grid.Rows[i-1].Selected=true; } return Task.CompletedTask; }));
        // The `i < Count-1` guard leaves the last entry in place; otherwise the entry swaps with
        // its successor and row i+1 is selected.
        actions.Controls.Add(Button("Le", () => { if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry e && project.Schedule.IndexOf(e) is var i and >=0 && i<project.Schedule.Count-1) { project.Schedule.RemoveAt(i); project.Schedule.Insert(i+1,e); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); grid.ClearSelection(); grid.Rows[i+1].Selected=true; } return Task.CompletedTask; }));
        // Manual playback is stopped and any earlier scheduler disposed, so only one scheduler
        // drives `Engine`. `Changed` is raised from the scheduler and marshalled onto the UI
        // thread with `Invoke` before the status label is touched. While a run is in progress, the
        // grid selection is cleared.
        actions.Controls.Add(Button("Időzítő indítása", () => { Engine.SetMode(PlaybackMode.Stop); scheduler?.Dispose(); scheduler=new ShowScheduler(project,Engine); scheduler.Changed += s=>Invoke(() => { scheduleStatus.Text=s; if(scheduler?.InProgress==true)grid.ClearSelection(); }); scheduler.Start(); scheduleStatus.Text="Időzítő BE"; return Task.CompletedTask; }));
        // Only disposes the scheduler; whatever the engine is outputting keeps running.
        actions.Controls.Add(Button("Időzítő kikapcsolása", () => { scheduler?.Dispose(); scheduler=null; scheduleStatus.Text="Időzítő KI"; return Task.CompletedTask; }));
        // Unlike the off button, this also stops the engine and pushes the stopped state out
        // immediately.
        actions.Controls.Add(Button("STOP", () => { scheduler?.Dispose(); scheduler=null; Engine.SetMode(PlaybackMode.Stop); Engine.Push(); scheduleStatus.Text="Időzítő KI"; return Task.CompletedTask; }));
        // `scheduler` can already hold an instance when the page is rebuilt, so the initial text
        // reflects that field.
        scheduleStatus=new Label { Dock=DockStyle.Bottom, Height=36, Text=scheduler==null?"Időzítő KI":"Időzítő BE", Padding=new Padding(8) };
        // WinForms docks in reverse z-order. The fill split is added first, so the status label,
        // toolbars and note added after it take their edges and the split fills what remains.
        page.Controls.Add(split); page.Controls.Add(scheduleStatus); page.Controls.Add(actions); page.Controls.Add(Note("Több külön Cue-lista készíthető. A kiválasztott listát a Cue rácson töltheti fel.\nAz időzítés sorai: Órához = napi helyi idő; Előző után = az előző lista végéhez képest. Az első ilyen sor az időzítő indításától számít. 0 futási idő = a lista egyszeri hossza; más érték időkorlát. Automatikus léptetés szükséges. A kézi PLAY / STOP / szünet kikapcsolja az időzítőt. Az órás indítás elsőbbséget kap; a BLACKOUT megmarad. A programnak futnia kell.")); page.Controls.Add(controls);
    }
    /// <summary>
    /// Adds a tab for cutting a strip into ordered address sections, each ending at a 1-based pixel
    /// and carrying its own direction. Edits go to a local row buffer and reach strips only through
    /// the apply button.
    /// </summary>
    private void AddSegmentAddressTab(NavigationPages tabs)
    {
        // Columns are defined by hand. Column 0 binds `EndPixel`. Column 1 maps display labels to
        // `PixelDirection` values through anonymous objects. Column 2 is unbound and read-only,
        // and its text comes from the `CellFormatting` handler.
        var page = new NavigationPage("Szalagon belüli címzés"); tabs.TabPages.Add(page); var grid=Grid(); grid.ReadOnly=false;grid.AllowUserToAddRows=true;grid.AllowUserToDeleteRows=true;grid.AutoGenerateColumns=false;grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Szakasz utolsó pixele (1-től)",DataPropertyName=nameof(StripAddressSection.EndPixel)});grid.Columns.Add(new DataGridViewComboBoxColumn{HeaderText="Címzés iránya",DataPropertyName=nameof(StripAddressSection.Direction),DisplayMember="Label",ValueMember="Value",DataSource=new[]{new{Label="Előre →",Value=PixelDirection.Normal},new{Label="Szemből / fordított ←",Value=PixelDirection.Reversed}}});grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Szakasz vége méterben",ReadOnly=true});
        // Only strips whose mapping destination is `OutputDestination.None` are offered and
        // affected by the bulk apply.
        var managed=project.Mappings.Where(m=>Destination(m)==OutputDestination.None).Select(m=>m.StripId).ToHashSet();
        var strips=new ComboBox{Width=250,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Name"};strips.Items.AddRange([.. project.Strips.Where(s=>managed.Contains(s.Id)).Cast<object>()]);if(strips.Items.Count>0)strips.SelectedIndex=0;
        // The breakpoint minimum of 0.001 m keeps the split helpers from receiving zero. `rows` is
        // the editing buffer shared by every button; `info` shows validation text.
        var meter=new NumericUpDown{DecimalPlaces=3,Minimum=.001M,Maximum=1000000,Value=10,Width=100};var rows=new BindingList<StripAddressSection>();var info=Note("");
        // Binds the grid to whatever `DisplaySections` returns for the strip and buffer, or clears
        // it when no strip is selected.
        void Fill()=>grid.DataSource=strips.SelectedItem is LedStrip s?UiCompatibility.DisplaySections(s,rows):null;
        // Writes nothing to the strip. It sorts a copy of the buffer by `EndPixel`, validates it,
        // and shows the issue with a section summary. An empty buffer is summarised as one default
        // section.
        void Save(){if(strips.SelectedItem is LedStrip s){var r=new BindingList<StripAddressSection>([.. rows.OrderBy(x=>x.EndPixel)]);var issue=Validate(s,r);info.Text=issue+"  "+Sections(s,r.Count==0?[new()]:r);}}
        // Replaces the buffer with the strip's editable sections, then rebinds and refreshes the
        // summary. Both run on strip change and once at the end of page construction.
        void LoadSections(){rows.Clear();if(strips.SelectedItem is LedStrip s){foreach(var r in UiCompatibility.EditableSections(s))rows.Add(r);Fill();Save();}}
        strips.SelectedIndexChanged+=(_,_)=>LoadSections();
        grid.CellFormatting+=(_,e)=>{
            // Only the length column of bound rows is filled; header rows, other columns and the
            // new-row placeholder keep their default formatting.
            if(e.RowIndex<0||e.ColumnIndex!=2||strips.SelectedItem is not LedStrip s||grid.Rows[e.RowIndex].DataBoundItem is not StripAddressSection r)return;
            // The list pattern accepts exactly one returned length. It is shown with up to six
            // decimals in the current culture, so 2.5 appears as "2.5" or "2,5".
            if(UiCompatibility.SectionLengths(s,[r]) is[var l]){ e.Value=l.ToString("0.######",System.Globalization.CultureInfo.CurrentCulture); e.FormattingApplied=true;}
        };
        // Invalid cell input, such as text in the pixel column, is swallowed instead of raising a
        // dialog, and the summary is recomputed.
        grid.DataError+=(_,e)=>{e.ThrowException=false;Save();};
        // The split buttons replace the buffer with sections built from the breakpoint in metres.
        // "Add breakpoint" appends a row one pixel past the largest `EndPixel`: an empty buffer
        // gives 1, and a last row ending at 120 going forward gives 121 reversed, because the
        // direction alternates from the last row. The automatic button uses `AutoSections`.
        var actions=Toolbar();actions.Controls.Add(strips);actions.Controls.Add(new Label{Text="Töréspont (m)",AutoSize=true,Padding=new(3,8,0,0)});actions.Controls.Add(meter);actions.Controls.Add(Button("Folytatólagos osztás",()=>{if(strips.SelectedItem is LedStrip s){rows.Clear();foreach(var r in UiCompatibility.SplitEqually(s,(double)meter.Value))rows.Add(r);Fill();Save();}return Task.CompletedTask;}));actions.Controls.Add(Button("Szemből osztott → ←",()=>{if(strips.SelectedItem is LedStrip s){rows.Clear();foreach(var r in UiCompatibility.SplitFromBoth(s,(double)meter.Value))rows.Add(r);Fill();Save();}return Task.CompletedTask;}));actions.Controls.Add(Button("További töréspont +",()=>{if(strips.SelectedItem is LedStrip s){var end=rows.DefaultIfEmpty().Max(r=>r?.EndPixel??0)+1;rows.Add(new(){EndPixel=end,Direction=((rows.LastOrDefault()?.Direction??PixelDirection.Normal)==PixelDirection.Normal)?PixelDirection.Reversed:PixelDirection.Normal});Fill();Save();}return Task.CompletedTask;}));actions.Controls.Add(Button("Automatikus (töréspont nélkül)",()=>{if(strips.SelectedItem is LedStrip s){rows.Clear();foreach(var r in AutoSections(s))rows.Add(r);Fill();Save();}return Task.CompletedTask;}));
        // Targets every managed strip, or only the selected one. Each strip gets its own copy of
        // the sorted buffer after `Validate` passes; failures are reported under a per-strip key
        // and skipped. In direction-only scope a strip is skipped when `TryUsePixelCutpoints`
        // returns false. Otherwise each `EndPixel` is used as a 1-based index into the strip's
        // existing cutpoints (EndPixel 2 reads `cuts[1]`) and `LengthMeters` is cleared. The count
        // of changed strips is reported.
        var all=new CheckBox{Text="Összes szalagra",AutoSize=true,Checked=true,Padding=new(4,7,4,0)};var scope=new ComboBox{Width=265,DropDownStyle=ComboBoxStyle.DropDownList};scope.Items.AddRange(["Határok (méterben) és irányok","Csak irányok, meglévő határok"]);scope.SelectedIndex=0;actions.Controls.Add(all);actions.Controls.Add(scope);actions.Controls.Add(Button("Szakaszok alkalmazása",()=>{var h=Loc.H();var affected=all.Checked?managed.Select(id=>project.Strips.First(s=>s.Id==id)):strips.SelectedItem is LedStrip one?[one]:[];var rs=new BindingList<StripAddressSection>([..rows.OrderBy(r=>r.EndPixel)]);var count=0;foreach(var s in affected){if(scope.SelectedIndex==1&&!h.TryUsePixelCutpoints("apply",s))continue;var problem=UiCompatibility.Validate(s,rs);if(problem!=null){h.NotifyError("apply-sections/"+s.Id,problem);continue;}s.Sections=[.. rs];if(scope.SelectedIndex==1){var cuts=UiCompatibility.PixelCutpoints(s);s.Sections=s.Sections.Select(r=>r with{EndPixel=cuts[r.EndPixel-1],LengthMeters=null}).ToList();}h.ClearErrorsStartingWith("apply-sections");count++;}Save();if(count>0)MessageBox.Show($"{count} szalag szakasszal osztva.","Szalagon belüli címzés");return Task.CompletedTask;}));page.Controls.Add(grid);page.Controls.Add(info);page.Controls.Add(actions);LoadSections();
    }
    /// <summary>
    /// Builds the cue library page: adding cues from effects or videos, deleting, duplicating and
    /// reordering them, creating shows, and controlling playback of the selected show.
    /// </summary>
    void BuildShowPage()
    {
        var page = Page("Cue / Show");
        // Like the schedule grid, this binds to a snapshot list of `project.Cues`, so structural
        // changes must go through the project and rebind.
        var split = new SplitContainer { Dock=DockStyle.Fill, Size=new(1200,600), SplitterDistance=820 }; var grid=Grid(); grid.DataSource=new BindingList<Cue>([.. project.Cues]); var props=Properties(project.Cues.FirstOrDefault() ?? new Cue());
        // The unbound "#" column always shows the 1-based row position, not a stored number, so it
        // renumbers after every move.
        grid.Columns.Insert(0, new DataGridViewTextBoxColumn { Name="CueNumber", HeaderText="#", ReadOnly=true }); grid.CellFormatting += (_,e)=>{if(e.RowIndex>=0&&e.ColumnIndex==0)e.Value=e.RowIndex+1;}; grid.SelectionChanged += (_,_)=>props.SelectedObject=grid.CurrentRow?.DataBoundItem as Cue ?? project.Cues.FirstOrDefault() ?? new Cue();
        split.Panel1.Controls.Add(grid); split.Panel2.Controls.Add(props);
        var toolbar = Toolbar();
        var sources=new ComboBox { Width=230, DropDownStyle=ComboBoxStyle.DropDownList };
        // Effects and videos share one combo; the runtime type of the selected item decides which
        // kind of cue is created.
        foreach (var e in project.Effects) sources.Items.Add(e); foreach (var v in project.Videos) sources.Items.Add(v);
        if(sources.Items.Count>0) sources.SelectedIndex=0;
        toolbar.Controls.Add(sources);
        toolbar.Controls.Add(Button("Cue hozzáadása",()=>{
            // Each cue refers to a single source: an effect cue takes the preset's default
            // duration, a video cue the clip's duration.
            if(sources.SelectedItem is EffectPreset e) project.Cues.Add(new Cue{Name=e.Name,EffectId=e.Id,Duration=e.DefaultDuration});
            if(sources.SelectedItem is VideoClip v) project.Cues.Add(new Cue{Name=v.Name,VideoId=v.Id,Duration=v.Duration});
            grid.DataSource=new BindingList<Cue>([..project.Cues]);return Task.CompletedTask;}));
        // Reassigning clears the other source id and resets `Duration` to the new source's length.
        // The property grid is re-pointed so it does not show stale values.
        toolbar.Controls.Add(Button("Forrás hozzárendelése",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c&&sources.SelectedItem is EffectPreset e){c.EffectId=e.Id;c.VideoId=null;c.Duration=e.DefaultDuration;}if(grid.CurrentRow?.DataBoundItem is Cue d&&sources.SelectedItem is VideoClip v){d.VideoId=v.Id;d.EffectId=null;d.Duration=v.Duration;}props.SelectedObject=grid.CurrentRow?.DataBoundItem as Cue??new Cue();grid.DataSource=new BindingList<Cue>([..project.Cues]);return Task.CompletedTask;}));
        // Shared by the toolbar button, the Delete key and `deleteCueSelection`. It is declared as
        // `Task`-returning so it fits the button helper.
        async Task DeleteSelection()
        {
            if(grid.CurrentRow?.DataBoundItem is Cue c)
            {
                if(MessageBox.Show(Loc.Text("Törlöd a Cue-t?"),Loc.Text("Cue / Show"),MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
                // Removing the id from every show's `CueIds` keeps show lists from referring to a
                // deleted cue.
                project.Cues.Remove(c);foreach(var s in project.Shows)s.CueIds.Remove(c.Id);
            }
            // Runs even when nothing was deleted, so the library view is refreshed either way.
            RefreshCueLibrary();
        }
        // Exposed through a field so code outside this page can trigger the same
        // confirm-and-delete path.
        deleteCueSelection=DeleteSelection;
        toolbar.Controls.Add(Button("Törlés",DeleteSelection));
        grid.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Delete) await DeleteSelection(); };
        // A serializer round trip produces a copy that shares no serialized sub-objects with the
        // original. It gets a new `Id`, no `ShowId`, and a suffix on its name.
        toolbar.Controls.Add(Button("Duplikálás",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c){var n=JsonSerializer.Deserialize<Cue>(JsonSerializer.Serialize(c))!;n.Id=Guid.NewGuid();n.ShowId=null;n.Name+=" másolat";project.Cues.Add(n);}grid.DataSource=new BindingList<Cue>([..project.Cues]);return Task.CompletedTask;}));
        // Same index guards as the schedule moves: the first row cannot move up and the last
        // cannot move down.
        toolbar.Controls.Add(Button("Fel",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c&&project.Cues.IndexOf(c) is var i and>0){project.Cues.RemoveAt(i);project.Cues.Insert(i-1,c);RefreshCueLibrary();}return Task.CompletedTask;}));
        toolbar.Controls.Add(Button("Le",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c&&project.Cues.IndexOf(c) is var i and>=0&&i<project.Cues.Count-1){project.Cues.RemoveAt(i);project.Cues.Insert(i+1,c);RefreshCueLibrary();}return Task.CompletedTask;}));
        var show=new ComboBox{Width=170,DropDownStyle=ComboBoxStyle.DropDownList};show.Items.AddRange([.. project.Shows.Cast<object>()]);
        page.Activated+=(_,_)=>RefreshShows();
        // `showIndex` is shared with the schedule page and is clamped into the current show count.
        if(project.Shows.Count>0)show.SelectedIndex=Math.Clamp(showIndex,0,project.Shows.Count-1);
        // Makes the combo's show current, rebinds, pushes output at once, and switches to the tab
        // at index 1.
        void SelectCurrentShow(){RefreshCueLibrary();if(show.SelectedItem is Show s){Selected.ShowId=s.Id;grid.DataSource=new BindingList<Cue>([..project.Cues]);Engine.PushImmediately();}tabs.SelectedIndex=1;}
        var syncingWebShows=false;
        // Changing to the show that is already current does nothing. A real change rebinds the
        // grid, resets the property grid to the first cue and pushes output immediately.
        show.SelectedIndexChanged+=(_,_)=>{if(syncingWebShows)return;if(show.SelectedItem is Show s&&Selected.ShowId!=s.Id){Selected.ShowId=s.Id;grid.DataSource=new BindingList<Cue>([..project.Cues]);props.SelectedObject=project.Cues.FirstOrDefault()??new Cue();Engine.PushImmediately();}};
        var selectors = Toolbar();
        selectors.Dock = DockStyle.Bottom;
        selectors.Controls.Add(show);
        var showName = new TextBox { Width = 160, Text = "Új show" };
        selectors.Controls.Add(showName);
        selectors.Controls.Add(Button("Show létrehozása", () => {
            // A new show starts with every library cue, in library order.
            var s = new Show { Name = string.IsNullOrWhiteSpace(showName.Text)?"Új show":showName.Text, CueIds = [.. project.Cues.Select(c=>c.Id)] };
            project.Shows.Add(s);
            RefreshShows();
            show.SelectedItem = s;
            Selected.ShowId = s.Id;
            grid.DataSource = new BindingList<Cue>([..project.Cues]);
            PreferSingleEffectOutputAndDocument();
            Engine.PushImmediately();
            return Task.CompletedTask;
        }));
        selectors.Controls.Add(Button("Show szerkesztése", () => { SelectCurrentShow(); return Task.CompletedTask; }));
        // Playing with no show selected uses `Guid.Empty`. In that case, when cues exist, the
        // engine first jumps to `Selected.CueIndex` and then pushes output.
        selectors.Controls.Add(Button("Show lejátszása", () => {engine!.SelectedShowId=(show.SelectedItem as Show)?.Id??Guid.Empty; mode=PlaybackMode.Play; engine!.SetMode(mode); if(engine.SelectedShowId==Guid.Empty&&project.Cues.Count>0)engine.Jump(Selected.CueIndex);engine.Push(); return Task.CompletedTask;}));
        selectors.Controls.Add(Button("Szünet", () => {mode=PlaybackMode.Pause; engine!.SetMode(mode);return Task.CompletedTask;}));
        selectors.Controls.Add(Button("Leállítás", () => {engine!.SetMode(PlaybackMode.Stop);return Task.CompletedTask;}));
        selectors.Controls.Add(Button("Előző cue", () => {engine!.Previous();return Task.CompletedTask;}));
        selectors.Controls.Add(Button("Következő cue", () => {engine!.Next();return Task.CompletedTask;}));
        var webDirty = false;
        // When called from another thread, it re-posts itself with `BeginInvoke` and returns. It
        // reloads the show combo and restores the previous choice by `Id`. Only when that differs
        // from `Selected.ShowId` does it rebind the grid and push output. It always clears
        // `webDirty`.
        syncWebShowPage=()=>{if(InvokeRequired){BeginInvoke(syncWebShowPage);return;}var previousShow=show.SelectedItem as Show;RefreshShows();if(previousShow!=null&&project.Shows.FirstOrDefault(s=>s.Id==previousShow.Id) is Show restored){show.SelectedItem=restored;if(Selected.ShowId!=restored.Id){Selected.ShowId=restored.Id;grid.DataSource=new BindingList<Cue>([..project.Cues]);props.SelectedObject=project.Cues.FirstOrDefault()??new Cue();Engine.PushImmediately();}}webDirty=false;};
        // A pending resync is applied on the next activation of the page.
        page.Activated += (_, _) => { if (webDirty) syncWebShowPage(); };
        timing.Dock=DockStyle.Bottom;
        page.Controls.Add(split);
        page.Controls.Add(timing);
        page.Controls.Add(selectors);
        page.Controls.Add(toolbar);
        // The note lists each show's cue sequence, for example "A: X → Y", with "?" for ids that
        // no cue matches. It is built once, so later edits do not change it.
        page.Controls.Add(Note("A táblázat a cue könyvtár. A Show szerkesztése gombbal adható meg az adott show saját sorrendje. A crossfade ideje az előző kiúszás és a következő beúszás kisebbike.\n" + string.Join("  •  ", project.Shows.Select(s => s.Name + ": " + string.Join(" → ", s.CueIds.Select(id => project.Cues.FirstOrDefault(c => c.Id == id)?.Name ?? "?")))))); } 
    /// <summary>
    /// Builds the spatial layout editor. Surfaces are edited in a cloned draft scene with a
    /// property grid, generated from presets in a dialog, previewed live, and written back by
    /// `applySpatialDraft`.
    /// </summary>
    void BuildSpatialLayoutPage()
    {
        var page=Page("Térbeli elrendezés");
        // All edits on this page target `draft`; `project.SpatialScene` changes only on apply or
        // when the preset dialog builds new strips.
        var draft=Clone(project.SpatialScene);
        var surfaces=new ListBox{Name="SpatialSurfaces",Dock=DockStyle.Top,Height=130,DisplayMember="Name"};
        var properties=Properties(new SpatialSurface());
        properties.Name="SpatialProperties"; properties.HelpVisible=false;
        var outputs=new CheckedListBox{Name="SpatialOutputs",Dock=DockStyle.Bottom,Height=160,CheckOnClick=true,DisplayMember="Name"};
        var available=SpatialGeometry.AvailableOutputs(project).ToList();
        // The preview binds to a cloned project whose scene is the draft, so it shows unapplied
        // edits without touching `project`.
        var draftProject=ProjectStorage.Clone(project); draftProject.SpatialScene=draft;
        var preview=new SpatialPreview{Name="SpatialPreview"};
        var summary=new Label{Name="SpatialSummary",Dock=DockStyle.Bottom,Height=65,Padding=new Padding(8),AutoEllipsis=true};
        var split=new SplitContainer{Dock=DockStyle.Fill,Size=new(1100,650),SplitterDistance=365};
        split.Panel1.Controls.Add(properties);split.Panel1.Controls.Add(outputs);split.Panel1.Controls.Add(surfaces);
        split.Panel2.Controls.Add(preview);split.Panel2.Controls.Add(summary);
        var enabled=new CheckBox{Name="SpatialEnabled",Text="Térbeli leképezés bekapcsolva",AutoSize=true,Checked=draft.Enabled,Padding=new Padding(5)};
        var controls=Toolbar();controls.Controls.Add(enabled);
        var shared=new CheckBox{Name="SpatialSharedProjection",Text="Közös kép az egész jelenetre",Checked=draft.SharedProjection,AutoSize=true,Padding=new Padding(5)};
        controls.Controls.Add(shared);
        bool filling=false;
        // The returned `Task` is discarded; `refresh` completes synchronously.
        shared.CheckedChanged += (_,_) => { if(!filling)_=refresh(null); };
        // If the selected surface is showing in the property grid, it is detached, its
        // `SourcePlane` is replaced with a clone, and it is reattached before `Draft()`. The
        // `pres` order fixes the combo indices used below: 0 Single, 1 Cube, 2 Tunnel, 3 Volume, 4
        // Sphere, 5 Paraboloid, 6 Dome.
        controls.Controls.Add(Button("Térbeli XYZ vetítés",()=>{{if(surfaces.SelectedItem is SpatialSurface old&&properties.SelectedObject==old){properties.SelectedObject=null;old.SourcePlane=Clone(old.SourcePlane);properties.SelectedObject=old;}Draft();var r=surfaces.SelectedIndices.Cast<int>().Where(i=>i>=0&&i<draft.Surfaces.Count).Select(i=>draft.Surfaces[i]).ToArray();var sel=r.FirstOrDefault();var pres=new[]{SurfacePreset.Single,SurfacePreset.Cube,SurfacePreset.Tunnel,SurfacePreset.Volume,SurfacePreset.Sphere,SurfacePreset.Paraboloid,SurfacePreset.Dome};
                var d=new Form{Text="Térbeli XYZ vetítés",StartPosition=FormStartPosition.CenterParent,Width=430,Height=360,ShowIcon=false};
                var preset=new ComboBox{Left=130,Top=15,Width=250,DropDownStyle=ComboBoxStyle.DropDownList};preset.Items.AddRange(pres.Select(p=>p switch{SurfacePreset.Volume=>"Térfogat",SurfacePreset.Sphere=>"Gömb",SurfacePreset.Paraboloid=>"Paraboloid",SurfacePreset.Dome=>"Kupola",SurfacePreset.Tunnel=>"Alagút",SurfacePreset.Cube=>"Kocka",_=>"Falsík"}).Cast<object>().ToArray());
                // Index 0 targets every selected surface; the text of index 1 depends on how many
                // are selected.
                var apply=new ComboBox{Left=130,Top=55,Width=250,DropDownStyle=ComboBoxStyle.DropDownList};apply.Items.AddRange(new object[]{"Az összes kijelölt alakzatra",r.Length switch{0=>"Nincs alakzat kijelölve",1=>"Csak a kijelölt alakzatra",_=>draft.SharedProjection?"Csak az elsőre":"Csak az elsőre"}});apply.SelectedIndex=0;
                var build=new CheckBox{Left=130,Top=94,Width=260,Text=Loc.Text("LED-szalag létrehozása"),Checked=true};
                // The width default comes from the first selected surface when its width is
                // positive, otherwise 1.4175 m.
                var count=new NumericUpDown{Left=130,Top=130,Width=100,Minimum=1,Maximum=1000,Value=24};var count2=new NumericUpDown{Left=245,Top=130,Width=100,Minimum=1,Maximum=1000,Value=24};var density=new NumericUpDown{Left=130,Top=165,Width=100,Minimum=.1M,Maximum=1000000,DecimalPlaces=1,Value=30};var size=new NumericUpDown{Left=130,Top=200,Width=100,Minimum=.1M,Maximum=1000,DecimalPlaces=3,Value=(decimal)(sel?.Width>0?sel.Width:1.4175)};var start=new NumericUpDown{Left=130,Top=236,Width=100,DecimalPlaces=3,Maximum=1000,Value=0};var len=new NumericUpDown{Left=130,Top=272,Width=100,DecimalPlaces=3,Minimum=0,Maximum=1000000,Value=0};
                // The second count box appears for Cube, Volume, Sphere, Paraboloid and Dome.
                // "Build strips" can only change for Single, and all numeric inputs turn read-only
                // while it is unchecked. Picking Tunnel forces count2 to 1 and ties density and
                // width to the first count, floored at 1 and 0.1; a count of 24 sets both to 24.
                void enableCountY(){var volume=preset.SelectedIndex is 1 or 3 or 4 or 5 or 6;count2.Visible=volume;foreach(var c in d.Controls.OfType<Label>().Where(x=>x.Tag as string=="cy"))c.Visible=volume;}preset.SelectedIndex=Array.IndexOf(pres,draft.Preset);preset.SelectedIndexChanged+=(_,_)=>{var k=pres[preset.SelectedIndex];build.Enabled=k==SurfacePreset.Single;enableCountY();density.ReadOnly=!build.Checked;count.ReadOnly=!build.Checked;count2.ReadOnly=!build.Checked;size.ReadOnly=!build.Checked;start.ReadOnly=!build.Checked;len.ReadOnly=!build.Checked;if(k==SurfacePreset.Tunnel){count2.Value=1;density.Value=Math.Max(1,count.Value);size.Value=Math.Max(0.1M,count.Value);}};enableCountY();count2.ReadOnly=!build.Checked;density.ReadOnly=!build.Checked;count.ReadOnly=!build.Checked;size.ReadOnly=!build.Checked;start.ReadOnly=!build.Checked;len.ReadOnly=!build.Checked;build.CheckedChanged+=(_,_)=>{density.ReadOnly=!build.Checked;count.ReadOnly=!build.Checked;count2.ReadOnly=!build.Checked;size.ReadOnly=!build.Checked;start.ReadOnly=!build.Checked;len.ReadOnly=!build.Checked;};
                void adders(){ var cyl=preset.SelectedIndex is 4 or 5;
                // Width, density and length are disabled for Tunnel, and for Dome while building.
                // Selecting Dome forces count2 to 1 and ties density and width to the first count.
                size.Enabled=!(preset.SelectedIndex==2||build.Checked&&preset.SelectedIndex==6); density.Enabled=size.Enabled; len.Enabled=size.Enabled; count2.Visible=preset.SelectedIndex is 1 or 3 or 4 or 5 or 6;if(preset.SelectedIndex==6){count2.Value=1;density.Value=Math.Max(1,count.Value);size.Value=Math.Max(.1M,count.Value);}
                // When count2 is visible, all three inputs are disabled. Otherwise width is
                // enabled only while building and not on Tunnel, and density and length follow
                // width.
                if(count2.Visible) density.Enabled=size.Enabled=len.Enabled=false; else size.Enabled=build.Checked&&preset.SelectedIndex!=2; density.Enabled=size.Enabled; len.Enabled=size.Enabled;foreach(var c in d.Controls.OfType<Label>().Where(x=>x.Tag as string=="cy"))c.Visible=count2.Visible;
                // Density moves to the right column for Sphere, Paraboloid and Dome, and width for
                // every preset that shows count2.
                if(preset.SelectedIndex is 4 or 5 or 6) density.Left=245;else density.Left=130;if(preset.SelectedIndex is 1 or 3 or 4 or 5 or 6) size.Left=245;else size.Left=130;};
                // `adders` runs on preset change, on build toggle, when the dialog is shown, and
                // once now, so the layout is right before and after display.
                preset.SelectedIndexChanged+=(_,_)=>adders();build.CheckedChanged+=(_,_)=>adders();d.Shown+=(_,_)=>adders();adders();
                // For Dome, a density change re-forces count2 to 1 and width to the first count.
                density.ValueChanged+=(_,_)=>{if(preset.SelectedIndex==6){count2.Value=1;size.Value=Math.Max(.1M,count.Value);}};
                // Cancel returns before anything is changed, so the dialog has no effect unless OK
                // is pressed.
                var cancel=new Button{Text=Loc.Text("Mégse"),DialogResult=DialogResult.Cancel,Left=165,Top=315,Width=95,Height=30};var ok=new Button{Text="OK",DialogResult=DialogResult.OK,Left=275,Top=315,Width=105,Height=30};d.Controls.AddRange([preset,new Label{Text=Loc.Text("Alakzat"),Left=20,Top=15,Width=100},apply,new Label{Text=Loc.Text("Alkalmazás"),Left=20,Top=55,Width=100},build,new Label{Text=Loc.Text("Elemek"),Left=20,Top=130,Width=100},count,count2,new Label{Text=Loc.Text("Sűrűség /m²"),Left=20,Top=165,Width=100},density,new Label{Text=Loc.Text("Szélesség (m)"),Left=20,Top=200,Width=100},size,new Label{Text=Loc.Text("X kezdet"),Left=20,Top=236,Width=100},start,new Label{Text=Loc.Text("A szalag X hossza (m)"),Left=20,Top=272,Width=100},len,cancel,ok]);d.AcceptButton=ok;d.CancelButton=cancel;if(d.ShowDialog(this)!=DialogResult.OK)return Task.CompletedTask;
                // Single with build clears the draft's surfaces and starts from a fresh surface.
                // Otherwise the first selected surface is cloned, or a blank one is used. Solid
                // presets set width from the width box and, without count2, height from density
                // (at least 1). They also move the first node's start to -start on X and the last
                // node's end to len; for Volume its Y and Z take height and width. These steps
                // require at least one scene node. Single sets `CornerAngleDegrees` to 360 /
                // max(3, density), so density 30 gives 12 and density 2 gives 120.
                var kind=pres[preset.SelectedIndex]; if(kind==SurfacePreset.Single&&build.Checked) draft.Surfaces.Clear(); var s=kind==SurfacePreset.Single&&build.Checked?new SpatialSurface{Name=preset.Text,Width=r.Length>0?r[0].Width:(double)size.Value,Height=r.Length>0?r[0].Height:1}:sel!=null?Clone(sel):new SpatialSurface{Name=preset.Text};s.Preset=kind;if(kind==SurfacePreset.Single)s.Width=(double)size.Value;if(kind==SurfacePreset.Volume||kind==SurfacePreset.Sphere||kind==SurfacePreset.Paraboloid||kind==SurfacePreset.Dome||kind==SurfacePreset.Tunnel||kind==SurfacePreset.Cube){s.Width=(double)size.Value;s.Height=count2.Visible?(double)size.Value:(double)Math.Max(density.Value,1);s.Scene.Nodes[0].Start=new Vec3(-(double)start.Value,0,0);s.Scene.Nodes[^1].End=new Vec3((double)len.Value,kind==SurfacePreset.Volume?s.Height:0,kind==SurfacePreset.Volume?s.Width:0);}else s.CornerAngleDegrees=360/Math.Max(3,(int)density.Value);
                // Shared projection with the "first only" choice narrows the targets to the new
                // surface, or to the first selected one for Single with build; otherwise all
                // selected surfaces are targets, or the new surface when none are selected.
                var targets= kind!=SurfacePreset.Single&&apply.SelectedIndex==1&&draft.SharedProjection?new[]{s}:r.Length>0&&kind==SurfacePreset.Single&&build.Checked&&apply.SelectedIndex==1&&draft.SharedProjection?[r[0]]:r.Length>0?r:[s];
                // Each preset goes to its `SpatialGeometry` builder. For Volume, density is raised
                // to at least count2 / width², so count2 24 with width 2 gives 6. Sphere and Dome
                // get start and length as fractions of width. Paraboloid gets length divided by
                // density, which cannot be zero because the minimum is 0.1.
                var generated=kind==SurfacePreset.Single?SpatialGeometry.CreatePresetSurface(s,(int)count.Value,draft.SharedProjection,build.Checked):kind==SurfacePreset.Cube?SpatialGeometry.CreateCube(s,(double)size.Value):kind==SurfacePreset.Tunnel?SpatialGeometry.CreateTunnel(s,(int)count.Value,1):kind==SurfacePreset.Volume?SpatialGeometry.CreateVolume(s,(double)size.Value,(double)start.Value,(double)size.Value,to:(double)len.Value,lengthX:(int)count.Value,heightZ:(int)count2.Value,density:Math.Max((double)density.Value,(double)count2.Value/((double)size.Value*(double)size.Value))):kind==SurfacePreset.Sphere?SpatialGeometry.CreateSphere(s,(double)size.Value/2,(int)count.Value,(int)count2.Value,(double)start.Value/(double)size.Value,(double)len.Value/(double)size.Value):kind==SurfacePreset.Paraboloid?SpatialGeometry.CreateParaboloid(s,(double)size.Value/2,(double)(len.Value/density.Value),(int)count.Value,(int)count2.Value,(double)start.Value):kind==SurfacePreset.Dome?SpatialGeometry.CreateDome(s,(double)size.Value/2,(int)count.Value,(int)count2.Value,(double)(start.Value/size.Value),(double)(len.Value/size.Value)):SpatialGeometry.CreateTunnel(s,(int)count.Value,(int)count2.Value,(double)size.Value,(double)start.Value,(double)len.Value);
                // When building, the generated surfaces are appended and the draft is copied into
                // `project.SpatialScene` immediately. Otherwise they replace the targets at the
                // first target's position (0 if none is found) and are reselected by name, and the
                // method returns here. Setting `DataSource` to null first forces the list box to
                // re-read the list.
                if(build.Checked){draft.Surfaces.AddRange(generated);project.SpatialScene=Clone(draft);Replace(draft);surfaces.DataSource=null;surfaces.DataSource=draft.Surfaces;draftProject.SpatialScene=draft;PopulateOutputs();} else if(targets.Length>0){var index=draft.Surfaces.FindIndex(x=>targets.Contains(x));if(index>=0)draft.Surfaces.RemoveAll(x=>targets.Contains(x));draft.Surfaces.InsertRange(Math.Max(0,index),generated);surfaces.DataSource=null;surfaces.DataSource=draft.Surfaces;Draft();PopulateOutputs();surfaces.SelectedItems.Clear();foreach(var g in generated)surfaces.SelectedItems.Add(draft.Surfaces.First(x=>x.Name==g.Name));preview.Invalidate();return Task.CompletedTask;}
                // Selects the first surface of this kind whose name starts with the preset label,
                // else the last of this kind, else the first generated surface.
                surfaces.DataSource=null;surfaces.DataSource=draft.Surfaces;surfaces.SelectedItem=draft.Surfaces.FirstOrDefault(x=>x.Preset==kind&&x.Name.StartsWith(preset.Text,StringComparison.Ordinal))??draft.Surfaces.LastOrDefault(x=>x.Preset==kind)??generated[0];
                preview.Invalidate();return Task.CompletedTask;}}));
        controls.Controls.Add(Button("Alakzat hozzáadása",()=>{draft.Surfaces.Add(new SpatialSurface{Name="Sík "+draft.Surfaces.Count,Width=1.4175,Height=1});refresh(null);return Task.CompletedTask;}));
        controls.Controls.Add(Button("Alakzat törlése",()=>{if(surfaces.SelectedItem is SpatialSurface s)draft.Surfaces.Remove(s);refresh(null);return Task.CompletedTask;}));
        // A surface's pixel count is its final cumulative length when it has no addressing
        // sections, otherwise `VisiblePhysicalPixelCount`. Any exception from the geometry is
        // shown as an invalid-geometry message instead of escaping.
        controls.Controls.Add(Button("Előnézet kiszámítása",()=>
        {Draft();try{preview.SetTestPattern(0);summary.Text=$"Előnézet: {draft.Surfaces.Sum(s=>s.Scene.Nodes.Count)} szalagszakasz, {(draft.Surfaces.Select(s=>s.AddressingSections.Count==0?s.Scene.CumulativeLengths().Last():s.VisiblePhysicalPixelCount).ToArray() is var pixels&&pixels.Length>0?pixels.Sum():0)} fizikai pixel, {draft.Surfaces.Where(s=>s.Visible&&!s.Scene.IsValid).Count()} érvénytelen elem";MessageBox.Show(Loc.Format("A geometria érvényes.\n{0} felület, {1} lineáris elem.",draft.Surfaces.Count,draft.Surfaces.SelectMany(s=>s.Scene.Nodes).Count()),Loc.Text("Térbeli elrendezés"));}catch(Exception ex){MessageBox.Show(Loc.Format("A geometria érvénytelen.\n{0}",ex.Message),Loc.Text("Térbeli elrendezés"),MessageBoxButtons.OK,MessageBoxIcon.Error);}return Task.CompletedTask;}));
        // Applying an empty surface list needs confirmation, because the spatial frame would then
        // produce empty output.
        applySpatialDraft=async()=>
        {
            if(surfaces.Items.Count==0&&MessageBox.Show(Loc.Text("A térbeli frame üres kimenetet ad. Alkalmazod így?"),Loc.Text("Térbeli elrendezés"),MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
            // Surface links on mappings that currently target the spatial scene are cleared before
            // `Replace`, then the draft's mappings are marked as spatial outputs. After saving,
            // the engine gets a new `SpatialRuntime` rebuilt from the project and pushes output;
            // the scene is then published as "spatial-scene".
            Draft();foreach(var m in project.Mappings.Where(m=>m.OutputDestination==(byte)OutputDestination.SpatialScene))m.SpatialSurfaceId=null;Replace(draft);foreach(var m in draft.Mappings)m.OutputDestination=(byte)OutputDestination.SpatialScene;Save(m=>{if(engine is not null){engine.Spatial=new SpatialRuntime(project.SpatialScene);engine.Spatial.Rebuild(project);}Push();});presentation.Publish("spatial-scene",project);MessageBox.Show(Loc.Text("Elmentve."),Loc.Text("Térbeli elrendezés"));
        };
        var applyButton=Button("Térbeli elrendezés alkalmazása",applySpatialDraft);applyButton.Name="SpatialApply";controls.Controls.Add(applyButton);
        var modeControls=Toolbar();
        // Toggles between orbit and place modes; clicks on preview surfaces select list items only
        // in place mode.
        SpatialInteractionMode mode=SpatialInteractionMode.Orbit;var modeButton=new Button{Text="Mód: 3D körbejárás",AutoSize=true,Name="SpatialInteractionMode"};modeButton.Click+=(_,_)=>{mode=mode==SpatialInteractionMode.Orbit?SpatialInteractionMode.Place:SpatialInteractionMode.Orbit;modeButton.Text=Loc.Text(mode==SpatialInteractionMode.Orbit?"Mód: 3D körbejárás":"Mód: Elhelyezés");};
        modeControls.Controls.Add(modeButton);preview.SurfaceSelected+=id=>{if(mode!=SpatialInteractionMode.Place)return;var selected=draft.Surfaces.FirstOrDefault(s=>s.Id==id);surfaces.SelectedItem=selected;};
        // Drag edits in the preview change the surface object itself, so the property grid only
        // needs a refresh.
        preview.SurfaceEdited+=id=>{if(surfaces.SelectedItem is SpatialSurface s&&s.Id==id)properties.Refresh();};
        // On OK, child surfaces whose parent no longer exists in the dialog are dropped. Spatial
        // mappings whose surface has vanished are collected with an index of the last surface's
        // address count minus one, later written to `PhysicalPixelIndex`. Changed surfaces receive
        // their address rows with fresh ids.
        modeControls.Controls.Add(Button("Felület / Szalagok / UV",()=>{using var g=new SpatialGeometryForm(draft);if(g.ShowDialog(this)==DialogResult.OK){draft.Surfaces.RemoveAll(s=>s.ParentId.HasValue&&!g.Surfaces.Any(x=>x.Id==s.ParentId));var removed=project.Mappings.Where(m=>m.OutputDestination==(byte)OutputDestination.SpatialScene&&m.SpatialSurfaceId.HasValue&&!draft.Surfaces.Any(s=>s.Id==m.SpatialSurfaceId.Value)).ToDictionary(m=>m.Id,m=>draft.Surfaces.Last().SurfaceAddresses.Count-1);foreach(var s in g.Changed)draft.Surfaces.First(x=>x.Id==s.Id).SurfaceAddresses=[.. s.SurfaceAddresses.Select(r=>r with{Id=Guid.NewGuid()})];Replace(draft);foreach(var m in project.Mappings)if(removed.TryGetValue(m.Id,out var index))m.PhysicalPixelIndex=index;refresh(g.Selected);}return Task.CompletedTask;}));
        modeControls.Controls.Add(Button("Nézet igazítása",()=>{preview.Reset();return Task.CompletedTask;}));
        // Moves a child strip before its previous sibling with the same `ParentId` by swapping
        // their slots in `draft.Surfaces`. For siblings at indices 4 and 7, selecting 7 swaps
        // them. The first sibling and top-level surfaces stay put.
        modeControls.Controls.Add(Button("Kijelölt szalag előrébb",()=>{var s=surfaces.SelectedItem as SpatialSurface;if(s?.ParentId is not Guid parent)return Task.CompletedTask;var index=draft.Surfaces.IndexOf(s);var child=draft.Surfaces.Where(x=>x.ParentId==parent).ToList();var position=child.IndexOf(s);if(position>0){var previous=child[position-1];draft.Surfaces[draft.Surfaces.IndexOf(previous)]=s;draft.Surfaces[index]=previous;refresh(s.Id);}return Task.CompletedTask;}));
        page.Controls.Add(split);
        page.Controls.Add(modeControls);
        page.Controls.Add(Note("Kamera / elhelyezés mód váltható. Elhelyezés: húzás bal gombbal; jobb gomb: tengely, forgatás, nyújtás. A Név és XYZ adatok a bal oldalon is szerkeszthetők. Szalaghossz = fizikai LED-ek / LED/m.\nAlagút: spirál módban kígyózó ívek. A LED-kimenet az Alkalmazás után változik; utána mentse a projektet."));
        page.Controls.Add(controls);
        surfaces.SelectedIndexChanged+=(_,_)=>refresh(null);
        properties.PropertyValueChanged+=(_,_)=>{properties.Refresh();preview.Invalidate();_=refresh(null);};
        outputs.ItemCheck+=(_,_)=>_=refresh(null);
        // Recomputes the summary from the draft using the same per-surface pixel rule as the
        // preview button.
        Task refresh(Guid? selected){Draft();summary.Text=$"{draft.Surfaces.Count} felület · {draft.Surfaces.Select(x=>x.Scene.Nodes.Count).Sum()} szalagszakasz · {draft.Surfaces.Select(x=>x.AddressingSections.Count==0?x.Scene.CumulativeLengths().Last():x.VisiblePhysicalPixelCount).Sum()} fizikai pixel";return Task.CompletedTask;}
        PopulateOutputs();
        // When the engine already has a spatial runtime, the preview binds to it and shows live
        // output colours on the draft geometry.
        if(engine?.Spatial!=null) { preview.Bind(draftProject,engine,null); summary.Text="Az alkalmazott térbeli elrendezés, a tényleges kimeneti képkocka színeivel."; }
        // Every 50 ms (about 20 updates a second) the preview frame is updated and the summary
        // gains the live physical pixel count. The timer is stopped and disposed with the page so
        // ticks never reach disposed controls.
        var timer=new System.Windows.Forms.Timer{Interval=50};timer.Tick+=(_,_)=>{preview.UpdateFrame();if(engine?.Preview!=null)summary.Text=$"{draft.Surfaces.Count} felület · {draft.Surfaces.Select(x=>x.Scene.Nodes.Count).Sum()} szalagszakasz · {draft.Surfaces.Select(x=>x.AddressingSections.Count==0?x.Scene.CumulativeLengths().Last():x.VisiblePhysicalPixelCount).Sum()} fizikai pixel · {engine.Preview.PhysicalPixels} élő fizikai pixel";};timer.Start();page.Disposed+=(_,_)=>{timer.Stop();timer.Dispose();};
    }
}
