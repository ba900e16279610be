/*
 * Builds four pages of the main window: the cue-list scheduler, the in-strip section addressing
 * editor, the cue library with show playback, and the 3D spatial layout editor with a live
 * preview. Each builder creates its controls and wires lambdas that edit the shared `project`
 * model directly and then rebind grids from fresh snapshots of the edited collections. The pages
 * stay in step through shared form state: `showIndex` carries the chosen show between pages, and
 * page switches move the user between them. Playback and scheduling go through the form's Play,
 * Pause and Stop and the `scheduler` field. Spatial edits stay in a cloned draft scene until the
 * apply step writes them back and rebuilds the engine.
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
        controls.Controls.Add(Button("Új üres lista", () => { var show=new Show{Name=string.IsNullOrWhiteSpace(name.Text)?"Cue-lista":name.Text,CueIndices=[]}; project.Shows.Add(show); shows.Items.Add(show); shows.SelectedItem=show; grid.DataSource=new BindingList<ShowScheduleEntry>([..project.Schedule]); return Task.CompletedTask; }));
        // The collection expression copies `CueIndices`, so reordering cues in the copy never
        // changes the source list. The copy takes the name box text as it stands, even when blank.
        controls.Controls.Add(Button("Lista másolása", () => { if (shows.SelectedItem is Show s) { var n=new Show{Name=name.Text,CueIndices=[.. s.CueIndices]}; project.Shows.Add(n); shows.Items.Add(n); shows.SelectedItem=n; grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); } return Task.CompletedTask; }));
        // Writing the same object back into its slot makes the combo re-read the display text
        // after the rename.
        controls.Controls.Add(Button("Átnevezés", () => { if (shows.SelectedItem is Show s) { s.Name=name.Text; shows.Items[shows.SelectedIndex]=s; } return Task.CompletedTask; }));
        // The list and its schedule rows are removed, and the grid is rebound.
        controls.Controls.Add(Button("Lista törlése", () => { if (shows.SelectedItem is Show s && MessageBox.Show("Törlöd a Cue-listát és a hozzá tartozó időzítéseket?","Cue-listák / Időzítés",MessageBoxButtons.OKCancel)==DialogResult.OK) { project.Shows.Remove(s); shows.Items.Remove(s); project.Schedule.RemoveAll(e=>e.ShowId==s.Id); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); } return Task.CompletedTask; }));
        // Stores the combo index in `showIndex` so the cue page opens on the same list, then
        // rebuilds the pages and opens the cue grid.
        controls.Controls.Add(Button("Cue rács szerkesztése", () => { if (shows.SelectedItem is Show s) { showIndex=Math.Max(0,shows.SelectedIndex); BuildPages(); SelectPage("Cue rács");} return Task.CompletedTask; }));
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
        // Appends an entry for the selected list that starts right after the previous one, at the
        // end of the schedule order.
        actions.Controls.Add(Button("Lista az időzítéshez", () => { if (shows.SelectedItem is Show s) { project.Schedule.Add(new ShowScheduleEntry{ShowId=s.Id}); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); } return Task.CompletedTask; }));
        actions.Controls.Add(Button("Kijelölt időzítés törlése", () => { if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry e) project.Schedule.Remove(e); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); return Task.CompletedTask; }));
        // `is var i and >0` skips both the first row and a missing entry (-1). Example: an entry
        // at index 3 is removed and reinserted at 2, and row 2 is then selected in the rebuilt
        // grid.
        actions.Controls.Add(Button("Fel", () => { if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry e && project.Schedule.IndexOf(e) is var i and >0) { project.Schedule.RemoveAt(i); project.Schedule.Insert(i-1,e); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); grid.ClearSelection(); grid.Rows[i-1].Selected=true; } return Task.CompletedTask; }));
        // The `i < Count-1` guard leaves the last entry in place; otherwise the entry swaps with
        // its successor and row i+1 is selected.
        actions.Controls.Add(Button("Le", () => { if (grid.CurrentRow?.DataBoundItem is ShowScheduleEntry e && project.Schedule.IndexOf(e) is var i and >=0 && i<project.Schedule.Count-1) { project.Schedule.RemoveAt(i); project.Schedule.Insert(i+1,e); grid.DataSource=new BindingList<ShowScheduleEntry>([.. project.Schedule]); grid.ClearSelection(); grid.Rows[i+1].Selected=true; } return Task.CompletedTask; }));
        // Manual playback is stopped and the schedule re-armed through ApplySchedule, so only one
        // scheduler drives playback; the UI tick then runs it and updates the status label.
        actions.Controls.Add(Button("Időzítő indítása", async () => { Stop(); await ApplySchedule(); scheduleStatus.Text="Időzítő BE"; }));
        // Only disarms the scheduler; whatever the engine is outputting keeps running.
        actions.Controls.Add(Button("Időzítő kikapcsolása", () => { DisarmSchedule(); return Task.CompletedTask; }));
        // Unlike the off button, this also stops playback.
        actions.Controls.Add(Button("STOP", () => { DisarmSchedule(); Stop(); return Task.CompletedTask; }));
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
        // Adding rows is enabled only after the columns exist: Mono sizes new columns over the
        // new-row placeholder, which still has fewer cells, and throws.
        var page = new NavigationPage("Szalagon belüli címzés"); tabs.TabPages.Add(page); var grid=Grid(); grid.ReadOnly=false;grid.AllowUserToDeleteRows=true;grid.AutoGenerateColumns=false;grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Szakasz utolsó pixele (1-től)",DataPropertyName=nameof(StripAddressSection.EndPixel)});grid.Columns.Add(new DataGridViewComboBoxColumn{HeaderText="Címzés iránya",DataPropertyName=nameof(StripAddressSection.Direction),DisplayMember="Label",ValueMember="Value",DataSource=new[]{new{Label="Előre →",Value=PixelDirection.Forward},new{Label="Szemből / fordított ←",Value=PixelDirection.Reverse}}});grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Szakasz vége méterben",ReadOnly=true});grid.AllowUserToAddRows=true;
        // Only strips on controllers without a node are offered and affected by the bulk apply.
        var managed=project.Mappings.Where(m=>!MappingHasNodeController(m)).Select(m=>m.StripId).ToHashSet();
        var strips=new ComboBox{Width=250,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Name"};strips.Items.AddRange([.. project.Strips.Where(s=>managed.Contains(s.Id)).Cast<object>()]);if(strips.Items.Count>0)strips.SelectedIndex=0;
        // The breakpoint minimum of 0.001 m keeps the split helpers from receiving zero. `rows` is
        // the editing buffer shared by every button; `info` shows validation text.
        var meter=new NumericUpDown{DecimalPlaces=3,Minimum=.001M,Maximum=1000000,Value=10,Width=100};var rows=new BindingList<StripAddressSection>();var info=Note("");
        // Refills the buffer with list notifications off and one reset at the end: Mono's grid, bound
        // with a new-row placeholder, adds a row of its own when the list is emptied and then throws.
        void Refill(IEnumerable<StripAddressSection> items){rows.RaiseListChangedEvents=false;rows.Clear();foreach(var r in items)rows.Add(r);rows.RaiseListChangedEvents=true;rows.ResetBindings();}
        // Binds the grid to the buffer, or clears it when no strip is selected.
        void Fill()=>grid.DataSource=strips.SelectedItem is LedStrip?rows:null;
        // Writes nothing to the strip. It sorts a copy of the buffer by `EndPixel`, validates it,
        // and shows the issue with a section summary. An empty buffer is summarised as one default
        // section.
        void UpdateSummary(){if(strips.SelectedItem is LedStrip s){var r=new BindingList<StripAddressSection>([.. rows.OrderBy(x=>x.EndPixel)]);var issue="";try{MappingEngine.ValidateSections(new LedStrip{PixelCount=s.PixelCount,LedDensityPerMeter=s.LedDensityPerMeter,AddressSections=[.. r]});}catch(ArgumentException e){issue=e.Message;}info.Text=issue+"  "+string.Join(" | ",(r.Count==0?[new StripAddressSection{EndPixel=s.PixelCount}]:r).Select(x=>$"…{x.EndPixel} {(x.Direction==PixelDirection.Forward?"→":"←")}"));}}
        // Replaces the buffer with the strip's editable sections, then rebinds and refreshes the
        // summary. Both run on strip change and once at the end of page construction.
        void LoadSections(){if(strips.SelectedItem is LedStrip s){Refill(s.AddressSections.Count==0?[new StripAddressSection{EndPixel=s.PixelCount}]:Clone(s.AddressSections));Fill();UpdateSummary();}else rows.Clear();}
        strips.SelectedIndexChanged+=(_,_)=>LoadSections();
        grid.CellFormatting+=(_,e)=>{
            // Only the length column of bound rows is filled; header rows, other columns and the
            // new-row placeholder keep their default formatting.
            if(e.RowIndex<0||e.ColumnIndex!=2||strips.SelectedItem is not LedStrip s||grid.Rows[e.RowIndex].DataBoundItem is not StripAddressSection r)return;
            // The end in metres is EndPixel over the strip's LED density, shown with up to six
            // decimals in the current culture, so 2.5 appears as "2.5" or "2,5".
            { e.Value=((double)r.EndPixel/Math.Max(1,s.LedDensityPerMeter)).ToString("0.######",System.Globalization.CultureInfo.CurrentCulture); e.FormattingApplied=true;}
        };
        // Invalid cell input, such as text in the pixel column, is swallowed instead of raising a
        // dialog, and the summary is recomputed.
        grid.DataError+=(_,e)=>{e.ThrowException=false;UpdateSummary();};
        // The split buttons replace the buffer with two sections cut at the breakpoint in metres
        // (clamped inside the strip), the second one reversed for the split from both ends.
        // "Add breakpoint" appends a row one pixel past the largest `EndPixel`: an empty buffer
        // gives 1, and a last row ending at 120 going forward gives 121 reversed, because the
        // direction alternates from the last row. The automatic button leaves one whole section.
        var actions=Toolbar();actions.Controls.Add(strips);actions.Controls.Add(new Label{Text="Töréspont (m)",AutoSize=true,Padding=new(3,8,0,0)});actions.Controls.Add(meter);actions.Controls.Add(Button("Folytatólagos osztás",()=>{if(strips.SelectedItem is LedStrip s){Refill([new(){EndPixel=Math.Clamp((int)Math.Round((double)meter.Value*s.LedDensityPerMeter),1,Math.Max(1,s.PixelCount-1))},new(){EndPixel=s.PixelCount}]);Fill();UpdateSummary();}return Task.CompletedTask;}));actions.Controls.Add(Button("Szemből osztott → ←",()=>{if(strips.SelectedItem is LedStrip s){Refill([new(){EndPixel=Math.Clamp((int)Math.Round((double)meter.Value*s.LedDensityPerMeter),1,Math.Max(1,s.PixelCount-1))},new(){EndPixel=s.PixelCount,Direction=PixelDirection.Reverse}]);Fill();UpdateSummary();}return Task.CompletedTask;}));actions.Controls.Add(Button("További töréspont +",()=>{if(strips.SelectedItem is LedStrip s){var end=rows.DefaultIfEmpty().Max(r=>r?.EndPixel??0)+1;rows.Add(new(){EndPixel=end,Direction=((rows.LastOrDefault()?.Direction??PixelDirection.Forward)==PixelDirection.Forward)?PixelDirection.Reverse:PixelDirection.Forward});Fill();UpdateSummary();}return Task.CompletedTask;}));actions.Controls.Add(Button("Automatikus (töréspont nélkül)",()=>{if(strips.SelectedItem is LedStrip s){Refill([new(){EndPixel=s.PixelCount}]);Fill();UpdateSummary();}return Task.CompletedTask;}));
        // Targets every strip without a node controller through StripAddressEditing.ApplyToAll
        // (boundaries scaled by LED density, or in direction-only scope each strip keeps its own
        // boundaries), or only the selected one after validation. A failing strip changes
        // nothing. The count of changed strips is reported.
        var all=new CheckBox{Text="Összes szalagra",AutoSize=true,Checked=true,Padding=new(4,7,4,0)};var scope=new ComboBox{Width=265,DropDownStyle=ComboBoxStyle.DropDownList};scope.Items.AddRange(["Határok (méterben) és irányok","Csak irányok, meglévő határok"]);scope.SelectedIndex=0;actions.Controls.Add(all);actions.Controls.Add(scope);actions.Controls.Add(Button("Szakaszok alkalmazása",()=>{if(strips.SelectedItem is not LedStrip one)return Task.CompletedTask;var rs=new BindingList<StripAddressSection>([..rows.OrderBy(r=>r.EndPixel)]);var count=1;if(all.Checked){StripAddressEditing.ApplyToAll(project,one,rs,scope.SelectedIndex==1);count=project.Strips.Count(s=>managed.Contains(s.Id));}else{MappingEngine.ValidateSections(new LedStrip{PixelCount=one.PixelCount,LedDensityPerMeter=one.LedDensityPerMeter,AddressSections=[.. rs]});one.AddressSections=[.. rs];}UpdateSummary();if(count>0)MessageBox.Show($"{count} szalag szakasszal osztva.","Szalagon belüli címzés");return Task.CompletedTask;}));page.Controls.Add(grid);page.Controls.Add(info);page.Controls.Add(actions);LoadSections();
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
            if(sources.SelectedItem is EffectPreset e) project.Cues.Add(new Cue{Name=e.Name,SourceId=e.Id,Type=CueType.Effect,Duration=e.DefaultDuration});
            if(sources.SelectedItem is VideoClip v) project.Cues.Add(new Cue{Name=v.Name,SourceId=v.Id,Type=CueType.Video,Duration=v.SourceDuration>0?v.SourceDuration:10});
            grid.DataSource=new BindingList<Cue>([..project.Cues]);return Task.CompletedTask;}));
        // Reassigning sets the source id and type and resets `Duration` to the new source's length.
        // The property grid is re-pointed so it does not show stale values.
        toolbar.Controls.Add(Button("Forrás hozzárendelése",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c&&sources.SelectedItem is EffectPreset e){c.SourceId=e.Id;c.Type=CueType.Effect;c.Duration=e.DefaultDuration;}if(grid.CurrentRow?.DataBoundItem is Cue d&&sources.SelectedItem is VideoClip v){d.SourceId=v.Id;d.Type=CueType.Video;d.Duration=v.SourceDuration>0?v.SourceDuration:10;}props.SelectedObject=grid.CurrentRow?.DataBoundItem as Cue??new Cue();grid.DataSource=new BindingList<Cue>([..project.Cues]);return Task.CompletedTask;}));
        // Shared by the toolbar button, the Delete key and `deleteCueSelection`. It is declared as
        // `Task`-returning so it fits the button helper.
        async Task DeleteSelection()
        {
            if(grid.CurrentRow?.DataBoundItem is Cue c)
            {
                if(!smokeTest&&MessageBox.Show("Törlöd a Cue-t?","Cue / Show",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
                // CueEditing renumbers every show's `CueIndices`, so show lists keep referring to
                // the same cues.
                CueEditing.Delete(project,project.Cues.IndexOf(c));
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
        // original. It gets a suffix on its name.
        toolbar.Controls.Add(Button("Duplikálás",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c){var n=JsonSerializer.Deserialize<Cue>(JsonSerializer.Serialize(c))!;n.Name+=" másolat";project.Cues.Add(n);}grid.DataSource=new BindingList<Cue>([..project.Cues]);return Task.CompletedTask;}));
        // Same index guards as the schedule moves: the first row cannot move up and the last
        // cannot move down. The two swapped indices are swapped in every show too, so shows keep
        // playing the same cues.
        toolbar.Controls.Add(Button("Fel",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c&&project.Cues.IndexOf(c) is var i and>0){project.Cues.RemoveAt(i);project.Cues.Insert(i-1,c);foreach(var s in project.Shows)s.CueIndices=s.CueIndices.Select(x=>x==i?i-1:x==i-1?i:x).ToList();RefreshCueLibrary();}return Task.CompletedTask;}));
        toolbar.Controls.Add(Button("Le",()=>{if(grid.CurrentRow?.DataBoundItem is Cue c&&project.Cues.IndexOf(c) is var i and>=0&&i<project.Cues.Count-1){project.Cues.RemoveAt(i);project.Cues.Insert(i+1,c);foreach(var s in project.Shows)s.CueIndices=s.CueIndices.Select(x=>x==i?i+1:x==i+1?i:x).ToList();RefreshCueLibrary();}return Task.CompletedTask;}));
        void RefreshCueLibrary()=>grid.DataSource=new BindingList<Cue>([..project.Cues]);
        var showList=new ComboBox{Width=170,DropDownStyle=ComboBoxStyle.DropDownList};showList.Items.AddRange([.. project.Shows.Cast<object>()]);
        void RefreshShows(){showList.Items.Clear();showList.Items.AddRange([.. project.Shows.Cast<object>()]);}
        page.Activated+=(_,_)=>RefreshShows();
        // `showIndex` is shared with the schedule page and is clamped into the current show count.
        if(project.Shows.Count>0)showList.SelectedIndex=Math.Clamp(showIndex,0,project.Shows.Count-1);
        // Makes the combo's show current, rebuilds the pages and opens the cue grid, where the
        // show's own order is edited.
        void SelectCurrentShow(){RefreshCueLibrary();if(showList.SelectedItem is Show s){showIndex=project.Shows.IndexOf(s);BuildPages();}SelectPage("Cue rács");}
        var syncingWebShows=false;
        // Changing to the show that is already current does nothing. A real change rebinds the
        // grid, resets the property grid to the first cue and pushes output immediately.
        showList.SelectedIndexChanged+=(_,_)=>{if(syncingWebShows)return;if(showList.SelectedItem is Show s&&showIndex!=project.Shows.IndexOf(s)){showIndex=project.Shows.IndexOf(s);grid.DataSource=new BindingList<Cue>([..project.Cues]);props.SelectedObject=project.Cues.FirstOrDefault()??new Cue();PublishCommand();}};
        var selectors = Toolbar();
        selectors.Dock = DockStyle.Bottom;
        selectors.Controls.Add(showList);
        var showName = new TextBox { Width = 160, Text = "Új show" };
        selectors.Controls.Add(showName);
        selectors.Controls.Add(Button("Show létrehozása", () => {
            // A new show starts with every library cue, in library order.
            var s = new Show { Name = string.IsNullOrWhiteSpace(showName.Text)?"Új show":showName.Text, CueIndices = [.. Enumerable.Range(0, project.Cues.Count)] };
            project.Shows.Add(s);
            RefreshShows();
            showList.SelectedItem = s;
            showIndex = project.Shows.Count - 1;
            grid.DataSource = new BindingList<Cue>([..project.Cues]);
            PublishCommand();
            return Task.CompletedTask;
        }));
        selectors.Controls.Add(Button("Show szerkesztése", () => { SelectCurrentShow(); return Task.CompletedTask; }));
        // Playing with no show selected plays the current show from its start, after the edited cues
        // and shows are pushed to the engine; the cue buttons launch the neighbour of the cue on air.
        selectors.Controls.Add(Button("Show lejátszása", async () => {if(showList.SelectedItem is Show s)showIndex=project.Shows.IndexOf(s); await RefreshShowContentAsync(); Play(PlaybackMode.Show);}));
        selectors.Controls.Add(Button("Szünet", () => {Pause();return Task.CompletedTask;}));
        selectors.Controls.Add(Button("Leállítás", () => {Stop();return Task.CompletedTask;}));
        selectors.Controls.Add(Button("Előző cue", () => LaunchBoardCueAsync(Math.Max(0,(engine?.Status.SequenceIndex??0)-1))));
        selectors.Controls.Add(Button("Következő cue", () => LaunchBoardCueAsync((engine?.Status.SequenceIndex??-1)+1)));
        var webDirty = false;
        // When called from another thread, it re-posts itself with `BeginInvoke` and returns. It
        // reloads the show combo and restores the previous choice by `Id`. Only when that differs
        // from the current show does it rebind the grid and push output. It always clears
        // `webDirty`.
        syncWebShowPage=()=>{if(InvokeRequired){BeginInvoke(syncWebShowPage);return;}var previousShow=showList.SelectedItem as Show;RefreshShows();if(previousShow!=null&&project.Shows.FirstOrDefault(s=>s.Id==previousShow.Id) is Show restored){showList.SelectedItem=restored;if(showIndex!=project.Shows.IndexOf(restored)){showIndex=project.Shows.IndexOf(restored);grid.DataSource=new BindingList<Cue>([..project.Cues]);props.SelectedObject=project.Cues.FirstOrDefault()??new Cue();PublishCommand();}}webDirty=false;};
        // A pending resync is applied on the next activation of the page.
        page.Activated += (_, _) => { if (webDirty) syncWebShowPage(); };
        timing.Dock=DockStyle.Bottom;
        page.Controls.Add(split);
        page.Controls.Add(timing);
        page.Controls.Add(selectors);
        page.Controls.Add(toolbar);
        // The note lists each show's cue sequence, for example "A: X → Y", with "?" for indices
        // that no cue matches. It is built once, so later edits do not change it.
        page.Controls.Add(Note("A táblázat a cue könyvtár. A Show szerkesztése gombbal adható meg az adott show saját sorrendje. A crossfade ideje az előző kiúszás és a következő beúszás kisebbike.\n" + string.Join("  •  ", project.Shows.Select(s => s.Name + ": " + string.Join(" → ", s.CueIndices.Select(i => project.Cues.ElementAtOrDefault(i)?.Name ?? "?")))))); } 
    /// <summary>
    /// Builds the spatial layout editor. Surfaces are edited in a cloned draft scene with a
    /// property grid, previewed live, and written back by `applySpatialDraft`.
    /// </summary>
    void BuildSpatialLayoutPage()
    {
        var page=Page("Térbeli elrendezés");
        // All edits on this page target `draft`; `project.SpatialScene` changes only on apply.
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
        // The page's state and handlers live in a SpatialEditorSession, which edits `draft` and
        // writes the project only in its ApplyAsync.
        var modeButton=new Button{Text="Mód: 3D körbejárás",AutoSize=true,Name="SpatialInteractionMode"};
        var timer=new System.Windows.Forms.Timer{Interval=50};
        var session=new SpatialEditorSession{form=this,draft=draft,draftProject=draftProject,surfaceList=surfaces,properties=properties,outputs=outputs,preview=preview,summary=summary,enabled=enabled,shared=shared,mode=modeButton,page=page,timer=timer};
        shared.CheckedChanged += session.OnSharedChanged;
        controls.Controls.Add(Button("Térbeli XYZ vetítés",session.ResetProjectionAsync));
        controls.Controls.Add(Button("Alakzat hozzáadása",session.AddSurfaceAsync));
        controls.Controls.Add(Button("Alakzat törlése",session.RemoveSurfaceAsync));
        // Any exception from the geometry is shown in the summary instead of escaping.
        controls.Controls.Add(Button("Előnézet kiszámítása",session.ComputePreviewAsync));
        // Applying an empty surface list needs confirmation, because the spatial frame would then
        // produce empty output.
        applySpatialDraft=async()=>
        {
            if(surfaces.Items.Count==0&&MessageBox.Show("A térbeli frame üres kimenetet ad. Alkalmazod így?","Térbeli elrendezés",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
            await session.ApplyAsync();
        };
        var applyButton=Button("Térbeli elrendezés alkalmazása",applySpatialDraft);applyButton.Name="SpatialApply";controls.Controls.Add(applyButton);
        var modeControls=Toolbar();
        // Toggles between orbit and place modes; clicks on preview surfaces select list items only
        // in place mode.
        modeButton.Click+=session.OnModeClick;
        modeControls.Controls.Add(modeButton);preview.SurfaceSelected+=session.OnSurfaceClicked;
        // Drag edits in the preview change the surface object itself, so the property grid only
        // needs a refresh.
        preview.SurfaceEdited+=session.OnSurfaceEdited;
        modeControls.Controls.Add(Button("Felület / Szalagok / UV",session.CycleViewModeAsync));
        modeControls.Controls.Add(Button("Nézet igazítása",session.FitAsync));
        modeControls.Controls.Add(Button("Kijelölt szalag előrébb",session.MoveOutputUpAsync));
        page.Controls.Add(split);
        page.Controls.Add(modeControls);
        page.Controls.Add(Note("Kamera / elhelyezés mód váltható. Elhelyezés: húzás bal gombbal; jobb gomb: tengely, forgatás, nyújtás. A Név és XYZ adatok a bal oldalon is szerkeszthetők. Szalaghossz = fizikai LED-ek / LED/m.\nAlagút: spirál módban kígyózó ívek. A LED-kimenet az Alkalmazás után változik; utána mentse a projektet."));
        page.Controls.Add(controls);
        surfaces.SelectedIndexChanged+=session.OnSurfaceSelected;
        properties.PropertyValueChanged+=session.OnPropertyChanged;
        outputs.ItemCheck+=session.OnOutputChecked;
        session.ReloadSurfaces();
        // When the engine already has a spatial runtime, the preview binds to it and shows live
        // output colours on the draft geometry.
        if(engine?.Spatial!=null) { preview.Bind(draftProject,engine,null); summary.Text="Az alkalmazott térbeli elrendezés, a tényleges kimeneti képkocka színeivel."; }
        // Every 50 ms (about 20 updates a second) the preview frame is refreshed. The timer is
        // stopped and disposed with the page so ticks never reach disposed controls.
        timer.Tick+=session.OnTimerTick;timer.Start();page.Disposed+=(_,_)=>{timer.Stop();session.OnClosed(null,EventArgs.Empty);};
    }
}
