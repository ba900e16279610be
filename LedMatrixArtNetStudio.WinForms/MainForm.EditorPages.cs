/*
 * Builds the main form's address, effects, video, test and network pages from the shared project
 * and live playback state. Each builder fills a container from Page() with grids, property grids,
 * previews and a toolbar whose buttons take async delegates. Edits call PublishCommand to push the
 * live state. Structural changes call ApplyAsync and BuildPages so every page is rebuilt from the
 * project. Fields such as liveEffect, liveVideo, testSettings, engine, remoteInput and the output
 * check box are shared by all the pages.
 */
using System.Data;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
namespace LedMatrixArtNetStudio.WinForms;
public sealed partial class MainForm:Form{
 private void BuildAddressPage(){
 // The segment tab from AddSegmentAddressTab comes first, ahead of the port and universe tabs
 // created below.
 var page=Page("Címzés / Bekötés");var tabs=new NavigationPages();AddSegmentAddressTab(tabs);
 // Each tuple pairs a tab title with a DataTable. The table's DefaultView is shared by the grid,
 // the search box and both export buttons, so all of them work on the same filtered view.
 foreach(var tab in new[]{("Portkiosztás",AddressTables.Ports(project)),("Universe részletek",AddressTables.Universes(project))}){
  var view=tab.Item2.DefaultView;var grid=Grid();grid.DataSource=view;
  var bar=Toolbar();var filter=new TextBox{Width=260,AccessibleName="Keresés minden oszlopban…"};
  // The text is escaped for a DataView filter. Quotes are doubled for the string literal, and [, %
  // and * are wrapped in brackets so they match literally. For example, 50% becomes 50[%].
  filter.TextChanged+=(_,_)=>{var value=filter.Text.Replace("'","''").Replace("[","[[]").Replace("%","[%]").Replace("*","[*]");
   // Empty text clears the filter. Otherwise every column is converted to a string and OR-ed. For
   // the text 12 on columns Port and Universe this gives Convert([Port], 'System.String') LIKE
   // '%12%' OR Convert([Universe], 'System.String') LIKE '%12%', so numeric columns match too.
   view.RowFilter=value.Length==0?"":string.Join(" OR ",tab.Item2.Columns.Cast<DataColumn>().Select(c=>$"Convert([{c.ColumnName}], 'System.String') LIKE '%{value}%'"));};
  bar.Controls.Add(filter);
  // The default file name is the tab title. UTF8Encoding(true) writes a byte order mark so the
  // accented text is read as UTF-8.
  bar.Controls.Add(Button("CSV export",async()=>{using var d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName=tab.Item1+".csv"};if(d.ShowDialog(this)==DialogResult.OK)await File.WriteAllTextAsync(d.FileName,AddressTables.Csv(view),new System.Text.UTF8Encoding(true));}));
  // The delegate returns a completed task because Button expects a Task-returning delegate. The
  // clipboard gets the same CSV text as the export.
  bar.Controls.Add(Button("Összes másolása",()=>{Clipboard.SetText(AddressTables.Csv(view));return Task.CompletedTask;}));
  var content=new NavigationPage(tab.Item1){};content.Controls.Add(grid);content.Controls.Add(bar);tabs.TabPages.Add(content);
 }
 // The wiring text is computed once when the page is built, so it only reflects later project
 // changes after BuildPages runs again. A fixed-width font and no word wrap keep each line intact.
 var wiring=new NavigationPage("Bekötési terv");var text=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,
  ScrollBars=ScrollBars.Both,WordWrap=false,Text=AddressTables.Wiring(project),Font=new Font("Consolas",10)};var wiringBar=Toolbar();
 // Exports exactly what the read-only text box shows.
 wiringBar.Controls.Add(Button("Telepítési lista export",async()=>{using var d=new SaveFileDialog{Filter="Szöveg (*.txt)|*.txt",FileName="Telepitesi-lista.txt"};if(d.ShowDialog(this)==DialogResult.OK)await File.WriteAllTextAsync(d.FileName,text.Text,new System.Text.UTF8Encoding(true));}));
 wiring.Controls.Add(text);wiring.Controls.Add(wiringBar);tabs.TabPages.Add(wiring);page.Controls.Add(tabs);
 var sections=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,0,0,8)};
 // Runs after every tab has been added, so each tab, including the segment tab, gets a jump
 // button.
 foreach(NavigationPage section in tabs.TabPages){var sectionButton=new Button{Text=section.Text,AutoSize=true,Height=36};sectionButton.Click+=delegate{tabs.SelectedTab=section;};sections.Controls.Add(sectionButton);}
 // Added after the tabs, so WinForms docks this Top panel before the earlier controls are laid
 // out.
 page.Controls.Add(sections);
 }
 private void BuildEffectsPage(){
  var page=Page("Effektek");
  // Three columns: a 210 px library list, a 330 px editor and a preview that takes the remaining
  // width.
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};
  layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210));
  layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330));
  layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  // The items are KeyValuePair entries whose Value is shown and whose Key is the effect type, as
  // the cast in the selection handler relies on.
  var library=new ListBox{Dock=DockStyle.Fill,DisplayMember="Value",ValueMember="Key"};library.Items.AddRange(EffectLibrary.Names.Select(e=>(object)e).ToArray());
  var props=Properties(liveEffect.Parameters);var preview=Preview(true);
  var textEnabled=new CheckBox{Name="EffectTextEnabled",Text="Szöveg",AutoSize=true,Checked=liveEffect.Parameters.TextOverlay.Enabled,Padding=new Padding(4,7,4,0)};
  var pngEnabled=new CheckBox{Name="EffectPngEnabled",Text="PNG / logó",AutoSize=true,Checked=liveEffect.Parameters.ImageOverlay.Enabled,Padding=new Padding(4,7,4,0)};
  // While this flag is set, the check box handlers ignore changes. Syncing from the model
  // therefore does not write back or publish.
  var syncingLayers=false;
  // Stored in a form-level delegate, so code outside this method can resync both check boxes with
  // the live overlays.
  refreshEffectLayers=delegate{syncingLayers=true;textEnabled.Checked=liveEffect.Parameters.TextOverlay.Enabled;pngEnabled.Checked=liveEffect.Parameters.ImageOverlay.Enabled;syncingLayers=false;};
  textEnabled.CheckedChanged+=delegate{if(!syncingLayers){liveEffect.Parameters.TextOverlay.Enabled=textEnabled.Checked;PublishCommand();}};
  pngEnabled.CheckedChanged+=delegate{if(!syncingLayers){liveEffect.Parameters.ImageOverlay.Enabled=pngEnabled.Checked;PublishCommand();}};
  var editor=CreateEffectContentEditor(props);
  // Selected before the handler is attached, so the initial selection does not replace liveEffect.
  // An unknown type gives index -1, which means no selection.
  library.SelectedIndex=EffectLibrary.Names.Keys.ToList().IndexOf(liveEffect.EffectType);
  // Replaces the live effect with a fresh preset of the chosen type, then rebinds the property
  // grid, swaps in the editor column of the new type (built first, as it takes over the grid),
  // redraws the preview and reports the edit.
  library.SelectedIndexChanged+=delegate{liveEffect=Preset(((KeyValuePair<string,string>)library.SelectedItem!).Key)!;props.SelectedObject=liveEffect.Parameters;
   var old=editor;editor=CreateEffectContentEditor(props);layout.Controls.Remove(old);old.Dispose();layout.Controls.Add(editor,1,0);preview.RefreshFrame();EffectEdited();};
  // A grid edit is an edit of the live effect: validated, previewed, and on air while LIVE.
  props.PropertyValueChanged+=delegate{EffectEdited();};
  layout.Controls.Add(library,0,0);layout.Controls.Add(editor,1,0);layout.Controls.Add(preview,2,0);
  var bar=Toolbar();
  bar.Controls.Add(Button("Szöveg / PNG…",EditEffectOverlays));
  bar.Controls.Add(textEnabled);
  bar.Controls.Add(pngEnabled);
  bar.Controls.Add(EditorLiveSwitch(false));
  // If output is on and an engine exists,
  // the engine is disposed and restarted through StartAsync before playback starts, and the pages
  // are rebuilt afterwards.
  bar.Controls.Add(Button("TAKE / Kimenetre",async()=>{
   if(output.Checked&&engine is not null){await engine.DisposeAsync();output.Checked=false;engine=null;await ApplyAsync();}
   output.Checked=true;Play(PlaybackMode.Effect);BuildPages();}));
  bar.Controls.Add(Button("Szünet",()=>{Pause();return Task.CompletedTask;}));
  bar.Controls.Add(Button("Leállítás",()=>{Stop();return Task.CompletedTask;}));
  // presets starts as null because the save button's lambda captures it before the combo box
  // exists. It is assigned before any click can happen.
  var name=new TextBox{Text="Saját effekt",Width=160};bar.Controls.Add(name);ComboBox? presets=null;
  // A blank name falls back to the default name; every saved copy gets its own Id.
  bar.Controls.Add(Button("Mentés presetként",async()=>{var edited=liveEffect;var copy=Preset(edited.EffectType,edited.Parameters)!;copy.Name=string.IsNullOrWhiteSpace(name.Text)?"Saját effekt":name.Text;project.Effects.Add(copy);BuildPages();presets!.SelectedItem=copy;await ApplyAsync();}));
  // The list is a ToList snapshot, so a newly saved preset appears only once the pages are
  // rebuilt. Its own BindingContext lets Mono bind it on a page that is still hidden.
  presets=new ComboBox{Width=180,DropDownStyle=ComboBoxStyle.DropDownList,BindingContext=new(),DataSource=project.Effects.ToList()};
  bar.Controls.Add(presets);
  // With no preset selected, nothing happens. Otherwise the editor, the overlay check boxes and
  // the preview are resynced before publishing.
  bar.Controls.Add(Button("Preset betöltése",()=>{if(presets.SelectedItem is EffectPreset selected){liveEffect=Preset(selected.EffectType,selected.Parameters)!;props.SelectedObject=liveEffect.Parameters;refreshEffectLayers?.Invoke();preview.RefreshFrame();PublishCommand();}return Task.CompletedTask;}));
  // Stores the result of DeepCopy rather than the live editor's parameter object.
  bar.Controls.Add(Button("Preset frissítése",async()=>{if(presets.SelectedItem is EffectPreset selected){selected.EffectType=liveEffect.EffectType;selected.Parameters=Clone(liveEffect.Parameters);await ApplyAsync();}}));
  bar.Controls.Add(Button("Preset időzítése", ()=>ShowPresetTiming(presets)));
  bar.Controls.Add(Button("Igazítás",()=>{preview.Fit();return Task.CompletedTask;}));
  page.Controls.Add(layout);page.Controls.Add(bar);
 }
 /// <summary>
 /// A preset of the given type: with parameters it carries a copy of them, otherwise the current
 /// parameters are carried over to the new type's parameter class.
 /// </summary>
 private EffectPreset Preset(string type,EffectParameters? parameters=null)=>new(){Name=EffectLibrary.Names.TryGetValue(type,out var label)?label:type,EffectType=type,Parameters=parameters is null?ChangeEffectType(type,liveEffect.Parameters):Clone(parameters)};
 private void BuildVideoPage(){
  // The lookups through page.Controls[0] below assume the split container is the page's first
  // child. When there is no live video, a new VideoClip fills the property grid.
  var page=Page("Videó");page.Controls.Add(new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1200,600),SplitterDistance=370});((SplitContainer)page.Controls[0]!).Panel1.Controls.Add(Properties(liveVideo??new VideoClip()));((SplitContainer)page.Controls[0]!).Panel2.Controls.Add(Preview(false));
  var list=new ComboBox{Width=220,DropDownStyle=ComboBoxStyle.DropDownList};list.Items.AddRange([.. project.Videos.Cast<object>()]);
  // Without a live video, the first listed clip becomes live and is shown in the grid. An empty
  // list leaves the placeholder clip.
  if(liveVideo is not null)list.SelectedItem=liveVideo;else if(list.Items.Count>0){list.SelectedIndex=0;liveVideo=(VideoClip)list.SelectedItem!;((PropertyGrid)((SplitContainer)page.Controls[0]!).Panel1.Controls[0]!).SelectedObject=liveVideo;}
  list.SelectedIndexChanged+=delegate{if(list.SelectedItem is VideoClip clip){liveVideo=clip;((PropertyGrid)((SplitContainer)page.Controls[0]!).Panel1.Controls[0]!).SelectedObject=clip;PublishCommand();}};var props=(PropertyGrid)((SplitContainer)page.Controls[0]!).Panel1.Controls[0]!;props.PropertyValueChanged+=delegate{PublishCommand();};var preview=(LayoutPreview)((SplitContainer)page.Controls[0]!).Panel2.Controls[0]!;
  // Import stores only the file path, adds the clip to the project, applies and rebuilds, then
  // starts video playback at once.
  var bar=Toolbar();bar.Controls.Add(Button("Videó importálása",async()=>{using var d=new OpenFileDialog{Filter="Videó|*.mp4;*.avi;*.mov;*.mkv|Minden fájl|*.*"};if(d.ShowDialog(this)==DialogResult.OK){liveVideo=new VideoClip{Name=Path.GetFileNameWithoutExtension(d.FileName),Path=d.FileName};project.Videos.Add(liveVideo);await ApplyAsync();BuildPages();Play(PlaybackMode.Video);}}));
  // Plays the selected clip, or falls back to the current live video when nothing is selected.
  bar.Controls.Add(list);bar.Controls.Add(Button("Lejátszás",()=>{liveVideo=list.SelectedItem as VideoClip??liveVideo;Play(PlaybackMode.Video);return Task.CompletedTask;}));bar.Controls.Add(Button("Szünet",()=>{Pause();return Task.CompletedTask;}));bar.Controls.Add(Button("Leállítás",()=>{Stop();return Task.CompletedTask;}));bar.Controls.Add(Button("Igazítás",()=>{preview.Fit();return Task.CompletedTask;}));
  page.Controls.Add(Note("MP4 / AVI / MOV / MKV. A projekt a videó elérési útját tárolja. A dekódolás háttérben fut; a kimeneti FPS külön állítható a Hálózat lapon."));page.Controls.Add(bar);
 }
 private void BuildTestPage(){var page=Page("Teszt");page.Controls.Add(new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1200,600),SplitterDistance=380});
 var props=Properties(testSettings);props.PropertyValueChanged+=delegate{PublishCommand();};((SplitContainer)page.Controls[0]!).Panel1.Controls.Add(props);((SplitContainer)page.Controls[0]!).Panel2.Controls.Add(Preview(false));
 var bar=Toolbar();bar.Controls.Add(Button("Teszt indítása",()=>{Play(PlaybackMode.Test);return Task.CompletedTask;}));bar.Controls.Add(Button("Leállítás",()=>{Stop();return Task.CompletedTask;}));
  // Refresh is needed because setting properties from code does not update the property grid by
  // itself.
  bar.Controls.Add(Button("Port azonosítása",()=>{testSettings.Scope=TestScope.Port;testSettings.Pattern=TestPattern.White;props.Refresh();Play(PlaybackMode.Test);return Task.CompletedTask;}));
  // Only the pattern changes, so the current scope is kept.
  bar.Controls.Add(Button("Pixel Counter",()=>{testSettings.Pattern=TestPattern.PixelCounter;props.Refresh();Play(PlaybackMode.Test);return Task.CompletedTask;}));
 page.Controls.Add(Note("A Pixel Counter a kijelölt hatókör fizikai címsorrendjén halad végig, így ellenőrizhető az irány és a szalaghatár. A valós teszthez válasszon adaptert, kapcsolja ki a szimulációt és engedélyezze a kimenetet."));page.Controls.Add(bar);}
 /// <summary>
 /// The adapter grid is bound to a snapshot from GetActive. The refresh button below re-queries it.
 /// </summary>
 private void BuildNetworkPage(){var page=Page("Hálózat");var split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1200,600),SplitterDistance=750};var grid=Grid();grid.DataSource=NetworkAdapters.GetActive();split.Panel1.Controls.Add(grid);split.Panel2.Controls.Add(Properties(project.OutputSettings));split.Panel2.Controls.Add(Note("Kimenet és szimuláció"));
 var bar=Toolbar();bar.Controls.Add(Button("Adapterek frissítése",()=>{grid.DataSource=NetworkAdapters.GetActive();return Task.CompletedTask;}));
 // Replaces the whole NetworkSettings object, so any setting other than the name, IP and mask
 // returns to its default.
 bar.Controls.Add(Button("Kijelölt adapter használata",async()=>{if(grid.CurrentRow?.DataBoundItem is NetworkAdapter a){project.NetworkSettings=new NetworkSettings{AdapterName=a.Name,LocalIp=a.Address,SubnetMask=a.SubnetMask};log.Write("Info","Kiválasztott NIC: "+a);await ApplyAsync();}})); 
 bar.Controls.Add(Button("Kimeneti beállítások alkalmazása",ApplyAsync));
 var discovered=Grid();discovered.Height=180;discovered.Dock=DockStyle.Bottom;split.Panel1.Controls.Add(discovered);
 // Needs a local IP first. Output is switched off and published, and the engine and remote input
 // are disposed before ArtPoll runs for three seconds. ApplyAsync in finally runs even if
 // discovery throws, but output stays unchecked.
 bar.Controls.Add(Button("Art-Net eszközök keresése",async()=>{if(string.IsNullOrWhiteSpace(project.NetworkSettings.LocalIp))throw new ArgumentException("Előbb válasszon adaptert.");output.Checked=false;PublishCommand();if(engine is not null){await engine.DisposeAsync();engine=null;}if(remoteInput is not null){await remoteInput.DisposeAsync();remoteInput=null;}try{log.Write("Info","ArtPoll keresés indul.");var foundDevices=await ArtNetDiscovery.DiscoverAsync(project.NetworkSettings,TimeSpan.FromSeconds(3),CancellationToken.None);discovered.DataSource=foundDevices.ToList();log.Write("Info",$"Discovery: {foundDevices.Count} eszköz. Válasz hiányában kézi hozzáadás használható.");}finally{await ApplyAsync();}}));
 // The new controller is placed after the highest universe end among existing controllers, or gets
 // null when there are none. For example, start 1, base 1, 4 ports × 2 universes gives 0 + 8 = 8.
 // It always uses the first controller profile.
 bar.Controls.Add(Button("Talált eszköz hozzáadása",async()=>{if(discovered.CurrentRow?.DataBoundItem is DiscoveredDevice d){int? max=project.Controllers.Count==0?null:project.Controllers.Max(c=>c.StartUniverse-c.DisplayBase+c.PortCount*c.UniversesPerPort);var controller=MappingEngine.CreateController(project.ControllerProfiles[0],project.Controllers.Count,max);controller.Name=d.ShortName;controller.IpAddress=d.Ip;controller.MacAddress=d.Mac;controller.Notes=d.LongName;project.Controllers.Add(controller);log.Write("Info","Controller hozzáadva: "+controller);await ApplyAsync();}})); 
 page.Controls.Add(split);page.Controls.Add(Note("UDP 6454 • a socket kizárólag a kiválasztott helyi IPv4-címhez kötődik. A discovery kikapcsolja a kimenetet. Broadcast módban az adapter irányított broadcast címe használatos. Nincs vendor-specifikus hardverkonfiguráció."));page.Controls.Add(bar);}
}
