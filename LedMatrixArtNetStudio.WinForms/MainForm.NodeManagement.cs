/*
 * Builds the main form's side navigation and its node management page, and keeps the show output
 * tied to node state. RebuildNavigation refills two button panels from their tab controls, while
 * SelectPage and HighlightNavigation keep the open page and the button colours in step.
 * RestartNodeRegistryAsync keeps a NodeRegistry on the project's controllers, and its Snapshot
 * feeds the status grid in UpdateNodeStatus. BuildNodeManagementPage creates the controls and
 * hands them to a NodeConfigurationPage, whose methods run behind most action buttons. The palette
 * editor reads and writes effect colours by property name, and NodeProfiles and
 * NodeProjectIntegration turn a node configuration into strips, layout rows and mappings.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.IO; using System.Linq; using System.Text.Json; using System.Threading.Tasks; using System.Windows.Forms; using LedMatrixArtNetStudio.ArtNet; using LedMatrixArtNetStudio.Core; namespace LedMatrixArtNetStudio.WinForms;
public sealed partial class MainForm : Form
{
 /// <summary>
 /// Set only by BuildNodeManagementPage, so anything that uses it must run after the node page has
 /// been built.
 /// </summary>
 NodeConfigurationPage nodePage=null!;
 void RebuildNavigation()
 {
  // Fill empties the panel and then adds one button per page. Only the main panel also gets the
  // logo, the title and the settings button.
  void Fill(FlowLayoutPanel panel,NavigationPages pages,bool main)
  {
   // Index 0 is removed until none are left because a foreach cannot change the collection it
   // walks. Dispose also fires the Disposed handlers below, which free the logo image and the bold
   // font.
   while(panel.Controls.Count>0){var c=panel.Controls[0];panel.Controls.Remove(c);c.Dispose();}
   if(main)
   {
    // Image.FromFile reads from the application folder and throws if the file is missing. A
    // PictureBox does not dispose its Image, so the handler on the next line does it.
    var logo=new PictureBox{Size=new Size(148,70),SizeMode=PictureBoxSizeMode.Zoom,Image=Image.FromFile(Path.Combine(AppContext.BaseDirectory,"Assets","ledstudio.png"))};
    logo.Disposed+=(_,_)=>logo.Image?.Dispose();panel.Controls.Add(logo);
    // A new bold font is made on every rebuild. It is freed with its label when the next rebuild
    // clears the panel.
    var bold=new Font(Font,FontStyle.Bold);var title=new Label{Text="LED STUDIO",AutoSize=false,Width=152,Height=42,TextAlign=ContentAlignment.MiddleCenter,Font=bold};
    title.Disposed+=(_,_)=>bold.Dispose();panel.Controls.Add(title);
   }
   foreach(NavigationPage page in pages.TabPages)
   {
    // Tag holds the page so HighlightNavigation can match the button to the selected tab. Main
    // buttons are 152 wide and settings buttons are 162.
    var item=new Button{Text=page.Text,Width=main?152:162,Height=44,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(10,0,0,0),Margin=new Padding(0,3,0,3),Tag=page};
    item.Click+=(_,_)=>pages.Navigate(page);panel.Controls.Add(item);
   }
   if(main){var settings=new Button{Text="⚙  Beállítások",Width=152,Height=44,Margin=new Padding(0,26,0,0)};settings.Click+=(_,_)=>ShowSettings();panel.Controls.Add(settings);}
  }
  // Theming runs after both panels are filled so the new buttons are styled. The palette colour
  // refresh runs only if a palette editor has set the hook. Highlighting comes last so its colour
  // is not overwritten.
  Fill(navigation,tabs,true);Fill(settingsNavigation,settingsPages,false);StudioTheme.Apply(this);StudioTheme.Apply(settingsWindow);refreshEffectColors?.Invoke();HighlightNavigation();
 }
 void HighlightNavigation()
 {
  // Only the button whose Tag is the selected page gets the highlight colour. Every other button,
  // including the settings button with no Tag, gets the theme surface colour.
  foreach(var (panel,pages) in new[]{(navigation,tabs),(settingsNavigation,settingsPages)})
   foreach(var control in panel.Controls.OfType<Button>())control.BackColor=control.Tag is NavigationPage page&&pages.SelectedTab==page?Color.FromArgb(35,81,113):StudioTheme.Surface;
 }
 void SelectPage(string title)
 {
  // Single throws if no page, or more than one page, has this title, so titles must be unique
  // within each page control.
  var pages=IsSettings(title)?settingsPages:tabs;pages.Navigate(pages.TabPages.Cast<NavigationPage>().Single(p=>p.Text==title));
  // A settings title opens the settings window, and any other title hides it.
  if(IsSettings(title))ShowSettings();else settingsWindow?.Hide();HighlightNavigation();
 }
 async Task RestartNodeRegistryAsync()
 {
  // Approval is cleared first so output must pass CheckNodeOutputReadiness again after any
  // controller change. If Reconfigure returns true, the existing registry is kept; otherwise it is
  // disposed and replaced.
  nodeOutputApproved=false;
  if(nodeRegistry?.Reconfigure(project.Controllers)==true)return;
  if(nodeRegistry!=null)await nodeRegistry.DisposeAsync();
  nodeRegistry=new NodeRegistry(project.Controllers,null,true);
 }
 void UpdateNodeStatus()
 {
  // Returns quietly before the page is built, after the grid is disposed, or while there is no
  // registry.
  if(nodeStatusGrid==null||nodeStatusGrid.IsDisposed||nodeRegistry==null)return;
  foreach(DataGridViewRow row in nodeStatusGrid.Rows)
  {
   // Rows are matched by the controller Guid stored in Tag when the grid is filled. Rows without
   // one are skipped.
   if(row.Tag is not Guid id)continue;
   var observation=nodeRegistry.Snapshot.FirstOrDefault(o=>o.ControllerId==id);
   // A controller missing from the snapshot shows OFFLINE, zero packets, zero errors and no
   // message.
   row.Cells[1].Value=observation?.State.ToString()??"OFFLINE";
   row.Cells[2].Value=observation?.Status?.Artnet.PacketsPerSecond??0;
   row.Cells[3].Value=observation?.Status?.Artnet.SequenceErrors??0;
   row.Cells[4].Value=observation?.Error??"";
   // READY or RUNNING is green, DISCOVERED or DEGRADED is gold, and any other state, including no
   // observation, is salmon.
   row.DefaultCellStyle.ForeColor=observation?.State is NodeState.READY or NodeState.RUNNING?Color.LightGreen:observation?.State is NodeState.DISCOVERED or NodeState.DEGRADED?Color.Gold:Color.Salmon;
  }
 }
 void CheckNodeOutputReadiness()
 {
  // The checks run in order. Output off clears approval; maintenance forces output off; an
  // approved or dry-run state is left alone; otherwise nodes are checked.
  if(!output.Checked){nodeOutputApproved=false;return;}
  if(nodeMaintenance){output.Checked=false;Report("Firmware-karbantartás alatt a show-kimenet nem kapcsolható be.");return;}
  if(nodeOutputApproved||dryRun.Checked||!output.Checked)return;
  // Only enabled controllers with a node binding are checked, and ControllerNeedsConfiguration
  // picks the ones still needing confirmation.
  var unsafeNodes=project.Controllers.Where(c=>c.Enabled&&c.Node!=null).Where(ControllerNeedsConfiguration).Select(c=>c.Name).ToArray();
  if(unsafeNodes.Length==0){nodeOutputApproved=true;return;}
  // During a web command no dialog can be answered, so output is refused instead of asking.
  if(webCommandExecuting){output.Checked=false;Report("Webes kimenetindítás elutasítva: a node-ok állapota nincs igazolva.");return;}
  // The default button is the second one, No, so Enter declines. Any answer other than Yes turns
  // output back off.
  if(MessageBox.Show(this,"A node konfigurációja/állapota még nincs igazolva:\n"+string.Join("\n",unsafeNodes)+"\n\nEllenőrizze a Node kezelő Pull / Compare funkcióját. Ennek ellenére bekapcsolja a kimenetet?","Node figyelmeztetés",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){output.Checked=false;return;}
  nodeOutputApproved=true;
 }
 void BuildNodeManagementPage()
 {
  var page=Page("Node kezelő");var split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1100,650),SplitterDistance=390};
  // Only node-bound controllers are listed.
  var list=new ListBox{Dock=DockStyle.Top,Height=120,DisplayMember="Name"};list.Items.AddRange(project.Controllers.Where(c=>c.Node!=null).Cast<object>().ToArray());
  var port=new NumericUpDown{Minimum=1,Maximum=65535,Value=8080,Width=80};var ip=new TextBox{Text="10.10.1.101",Width=130};var https=new CheckBox{Text="HTTPS",AutoSize=true};
  var toolbar=Toolbar();toolbar.Controls.Add(new Label{Text="Node IP",AutoSize=true});toolbar.Controls.Add(ip);toolbar.Controls.Add(port);toolbar.Controls.Add(https);
  // The Name lets NodeManagementSmokeAsync find this box with Controls.Find. MaxLength caps the
  // text at 1,048,576 characters.
  var editor=new TextBox{Name="NodeConfigJson",Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font("Consolas",10f),MaxLength=1048576};
  var result=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font("Consolas",10f)};
  NumericUpDown testOutput=null!;
  var configTabs=new TabControl{Dock=DockStyle.Fill};
  // Named for the same lookup as the JSON editor.
  var outputPage=new TabPage("Kimenetek / grouping");var outputList=new ListBox{Dock=DockStyle.Top,Height=90};var outputProperties=new PropertyGrid{Name="NodeOutputProperties",Dock=DockStyle.Fill,HelpVisible=true,ToolbarVisible=false};
  // The Fill grid is added before the Top list and Bottom label, so it takes the space the other
  // two leave.
  var logicalSummary=new Label{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(6)};outputPage.Controls.Add(outputProperties);outputPage.Controls.Add(outputList);outputPage.Controls.Add(logicalSummary);configTabs.TabPages.Add(outputPage);
  var rawPage=new TabPage("Projektkonfiguráció (JSON)");rawPage.Controls.Add(editor);configTabs.TabPages.Add(rawPage);
  var resultPage=new TabPage("Összevetés / státusz / eredmény");resultPage.Controls.Add(result);configTabs.TabPages.Add(resultPage);
  // The page object gets every control it reads or writes, and the list, grid and tab events are
  // routed to its handlers.
  nodePage=new NodeConfigurationPage{owner=this,list=list,editor=editor,result=result,configTabs=configTabs,resultPage=resultPage,outputList=outputList,outputProperties=outputProperties,logicalSummary=logicalSummary,outputPage=outputPage,ip=ip,port=port,https=https};outputList.SelectedIndexChanged += nodePage.OnOutputSelected;
  outputProperties.PropertyValueChanged += nodePage.OnOutputPropertyChanged;
  configTabs.SelectedIndexChanged+=nodePage.OnConfigTabChanged;
  // After nodePage loads the selection, the result box shows the node name, MAC (or a placeholder
  // when it is empty) and node UUID.
  list.SelectedIndexChanged += delegate { nodePage.LoadSelected(); var c=list.SelectedItem as Controller; result.Text=c?.Node==null?"Az állapotlekérdezés csak node-hoz kapcsolható szerverprojektben érhető el.":$"Node: {c.Name}\nMAC: {(c.MacAddress.Length>0?c.MacAddress:"nincs")}\nUUID: {c.Node.NodeId}"; };
  // selectedNode restores the selection after a rebuild. If no controller matches, the selection
  // is cleared and the next line falls back to the first item.
  if(selectedNode is Guid wanted){list.SelectedItem=project.Controllers.FirstOrDefault(c=>c.Id==wanted);}
  if(list.SelectedIndex<0&&list.Items.Count>0)list.SelectedIndex=0;
  // The output list is cleared first and filled only for a node controller. The first output is
  // then selected so the property grid has something to show.
  void LoadOutputs()
  {
   outputList.Items.Clear();
   if(list.SelectedItem is Controller c&&c.Node!=null)nodePage.LoadOutputs();
   if(outputList.Items.Count>0)outputList.SelectedIndex=0;
  }
  LoadOutputs();
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};actions.Controls.Add(toolbar);
  // Mark writes into the feedback column of the status-grid row for the selected controller. The
  // grid is created later in this method, but Mark only runs from button clicks after that.
  void AddAction(string text,Func<Task> run)=>actions.Controls.Add(Button(text,run));void Mark(string text){foreach(DataGridViewRow row in nodeStatusGrid!.Rows)if(Equals(row.Tag,(list.SelectedItem as Controller)?.Id))row.Cells[4].Value=text;}
  // i = 0 gives a NODE4 button and i = 1 a NODE16 button. count is declared inside the loop so
  // each lambda keeps its own value. With 16 node controllers already present, adding throws.
  for(int i=0;i<2;i++){int count=i==0?4:16;AddAction($"NODE{count} hozzáadása",async()=>{var controllerCount=project.Controllers.Count(c=>c.Node!=null);if(controllerCount>=16)throw new InvalidOperationException("A szerverprojekt maximum 16 kontrollert tartalmazhat.");await new ManualNodeState{nodePage=nodePage,outputs=count}.AddAsync();SelectPage("Node kezelő");});}
  // The IP must parse and may not be auto, a loopback-prefix address or the all-zero address.
  // After saving, the registry restarts, and selectedNode is set before BuildPages so the rebuilt
  // list reselects this controller.
  AddAction("Kapcsolat alkalmazása",async()=>{if(list.SelectedItem is not Controller c||c.Node==null)throw new InvalidOperationException("Kontroller nem található.");if(ip.Text.Trim().Equals("auto",StringComparison.OrdinalIgnoreCase)||!System.Net.IPAddress.TryParse(ip.Text.Trim(),out _))throw new InvalidOperationException("Adjon meg érvényes node IP-címet.");if(ip.Text.Trim().StartsWith("127.")||ip.Text.Trim().Equals("0.0.0.0",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A kontroller IP-címe nem lehet loopback vagy üres cím.");await nodePage.SaveConnectionAsync();await RestartNodeRegistryAsync();selectedNode=c.Id;BuildPages();result.Text="Kontroller IP és HTTP-port mentve.";});
  AddAction("Info / összerendelés UUID alapján",AssignNodeAsync);
  AddAction("Compare – projekt és node",async()=>{await nodePage.CompareAsync();Mark("Összevetés lekérve");});
  AddAction("Pull – node beolvasása a projektbe",PullRemoteAsync);
  AddAction("Konfiguráció validálása",nodePage.ValidateAsync);
  AddAction("Konfiguráció alkalmazása a projektben",UseMappingAsync);
  AddAction("Push – mentett projekt küldése a node-ra",async()=>{await ApplyConfigAsync();Mark("Konfiguráció elküldve");});
  AddAction("Identify – azonosítás",async()=>{await nodePage.IdentifyAsync();Mark("Identify elküldve");});
  // The 0–15 range covers the outputs of a NODE16. The same control is handed to nodePage for
  // TestOutputAsync.
  nodePage.testOutput=testOutput=new NumericUpDown{Minimum=0,Maximum=15,Width=80};actions.Controls.Add(new Label{Text="Teszt output index (0-tól)",AutoSize=true});actions.Controls.Add(testOutput);
  AddAction("Node output teszt – piros 3 s",async()=>{await nodePage.TestOutputAsync();Mark("Output teszt elküldve");});
  AddAction("Részletes státusz",async()=>{await nodePage.StatusAsync();Mark("Részletes státusz lekérve");});
  AddAction("Bejelentkezés a node-ra",nodePage.LoginAsync);
  AddAction("Kijelentkezés",nodePage.LogoutAsync);
  AddAction("Node időszinkron",async()=>{await nodePage.SyncTimeAsync();Mark("Időszinkron kérve");});
  AddAction("Újraindítás",nodePage.RebootAsync);
  AddAction("Gyári visszaállítás…",nodePage.FactoryResetAsync);
  AddAction("Újrafelderítés (UUID / IP-váltás)",DiscoverIpAsync);
  AddAction("Aláírt firmware-frissítés…",nodePage.UpdateFirmwareAsync);
  // UpdateNodeStatus writes cells 1–4 by index, so this column order must be kept.
  nodeStatusGrid=Grid();nodeStatusGrid.Dock=DockStyle.Bottom;nodeStatusGrid.Height=180;foreach(string column in new[]{"Node","Állapot","RX pkt/s","Sequence hiba","Visszajelzés"})nodeStatusGrid.Columns.Add(column,column);
  // Each row starts as DISCOVERED with zero counts until UpdateNodeStatus fills it. Tag carries
  // the controller Id used for matching.
  foreach(var controller in project.Controllers.Where(c=>c.Node!=null)){int row=nodeStatusGrid.Rows.Add(controller.Name,"DISCOVERED",0,0,"");nodeStatusGrid.Rows[row].Tag=controller.Id;}
  // actions is added before list, so the docked-top list sits above the filling action column.
  split.Panel1.Controls.Add(actions);split.Panel1.Controls.Add(list);split.Panel2.Controls.Add(configTabs);split.Panel2.Controls.Add(nodeStatusGrid);page.Controls.Add(split);
 }
 async Task NodeManagementSmokeAsync(string directory)
 {
  // Runs the node page against a cloned project and restores the original in finally, even when a
  // check throws.
  var original=project;
  try
  {
   project=ProjectStorage.Clone(project);
   // The test node is disabled and has a renamed profile of 4 outputs starting at universe 1000.
   var node=NodeProfiles.Create(4,"127.0.0.2",1000);node.Enabled=false;node.Name="NODE4 – offline felületi próba";
   // Apply adds the node's strips and mappings, and selectedNode makes the built page select this
   // controller.
   project.Controllers.Add(node);NodeProjectIntegration.Apply(project,node);selectedNode=node.Id;await ApplyAsync();
   // The 100 ms delay gives the message loop a turn before the window and page checks.
   BuildPages();SelectPage("Node kezelő");await Task.Delay(100);
   if(!settingsWindow!.Visible||settingsPages.SelectedTab?.Text!="Node kezelő")throw new InvalidOperationException("A Node kezelő nem nyílt meg.");
   var editor=settingsPages.SelectedTab!.Controls.Find("NodeConfigJson",true).OfType<TextBox>().Single();
   var outputs=settingsPages.SelectedTab.Controls.Find("NodeOutputProperties",true).OfType<PropertyGrid>().Single();
   // The JSON editor must contain a physicalPixelCount key and the output grid must show a
   // NodeOutputConfig.
   if(!editor.Text.Contains("physicalPixelCount")||outputs.SelectedObject is not NodeOutputConfig)throw new InvalidOperationException("A kijelölt node konfigurációja nem töltődött be a szerkesztőbe.");
   // Setting Checked while in maintenance must leave output unchecked. finally clears the flag
   // even if the check throws.
   nodeMaintenance=true;try{output.Checked=true;if(output.Checked)throw new InvalidOperationException("Firmware-karbantartás közben bekapcsolható a show-kimenet.");}finally{nodeMaintenance=false;}
   // Output is unchecked at this point, so the call must clear the approval that was set just
   // before.
   nodeOutputApproved=true;CheckNodeOutputReadiness();if(nodeOutputApproved)throw new InvalidOperationException("Kikapcsolt kimenetnél nem törlődött a korábbi node-engedélyezés.");
   // The screenshot is the size of the settings window and is saved into the given directory.
   using var shot=new Bitmap(settingsWindow.Width,settingsWindow.Height);settingsWindow.DrawWithChildren(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"node-management.png"));
  }
  finally{project=original;selectedNode=null;await ApplyAsync();BuildPages();SelectPage("Cue rács");}
 }
 /// <summary>
 /// All colour edits go through reflection on PrimaryColor, SecondaryColor, Palette and UsePalette,
 /// so any selected object with those property names can be edited.
 /// </summary>
 Control CreatePaletteEditor(PropertyGrid properties)
 {
  var panel=new Panel{Dock=DockStyle.Fill};panel.Controls.Add(properties);
  var colorTools=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=240,AutoScroll=true};
  var primary=new Button{Text="Elsődleges szín…",Width=145,Height=34};var secondary=new Button{Text="Másodlagos szín…",Width=145,Height=34};
  var palette=new ListBox{Width=296,Height=92,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=22};
  // Items that do not parse are not drawn at all. Others show a swatch, a 1-based number and the
  // hex value.
  palette.DrawItem+=(_,e)=>{if(e.Index<0||!ColorUtility.TryParse(palette.Items[e.Index]!.ToString()!,out var color))return;e.DrawBackground();using var swatch=new SolidBrush(color);e.Graphics.FillRectangle(swatch,3,1,22,18);e.Graphics.DrawRectangle(Pens.Black,3,1,22,18);e.Graphics.DrawString($"{e.Index+1}. #{color.R:X2}{color.G:X2}{color.B:X2}",e.Font!,Brushes.Black,30,4);e.DrawFocusRectangle();};
  // Each colour button takes its property's colour, or the theme surface colour when the value is
  // missing or does not parse. The palette list is rebuilt from the object each time.
  void RefreshEffectColors(){primary.BackColor=ColorUtility.TryParse(properties.SelectedObject?.GetType().GetProperty("PrimaryColor")?.GetValue(properties.SelectedObject)?.ToString()??"",out var a)?a:StudioTheme.Surface;secondary.BackColor=ColorUtility.TryParse(properties.SelectedObject?.GetType().GetProperty("SecondaryColor")?.GetValue(properties.SelectedObject)?.ToString()??"",out var b)?b:StudioTheme.Surface;palette.Items.Clear();if(properties.SelectedObject!=null)palette.Items.AddRange(EffectPaletteReader.CandidatePalette(properties.SelectedObject).Cast<object>().ToArray());palette.Invalidate();}
  // Stored so RebuildNavigation can call it after StudioTheme.Apply.
  refreshEffectColors=RefreshEffectColors;
  // The chosen colour is written as six hex digits without '#'.
  void Choose(string type){if(properties.SelectedObject==null)return;if(ColorUtility.ChooseColor(this,type=="Primary"?"PrimaryColor":"SecondaryColor",properties.SelectedObject,out var color)){properties.SelectedObject.GetType().GetProperty(type=="Primary"?"PrimaryColor":"SecondaryColor")!.SetValue(properties.SelectedObject,$"{color.R:X2}{color.G:X2}{color.B:X2}");RefreshEffectColors();EffectEdited();properties.Refresh();}}
  // Swaps the selected colour with its neighbour. For [A,B,C] with B selected and offset −1, index
  // 1 and target 0 give [B,A,C]. Moves past either end are ignored, and with duplicate colours
  // IndexOf picks the first match.
  void MovePalette(int offset){if(properties.SelectedObject==null)return;var colors=EffectPaletteReader.CandidatePalette(properties.SelectedObject);var index=colors.IndexOf(palette.SelectedItem?.ToString()!);var target=index+offset;if(index<0||target<0||target>=colors.Count)return;(colors[index],colors[target])=(colors[target],colors[index]);properties.SelectedObject.GetType().GetProperty("Palette")!.SetValue(properties.SelectedObject,colors);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();EffectEdited();}
  primary.Click+=(_,_)=>Choose("Primary");secondary.Click+=(_,_)=>Choose("Secondary");
  colorTools.Controls.Add(primary);colorTools.Controls.Add(secondary);colorTools.Controls.Add(new Label{Text="Egyedi paletta – sorrendben kevert színek",AutoSize=true});
  // The new colour's dialog is seeded from PrimaryColor. Like every palette edit, adding turns
  // UsePalette on.
  colorTools.Controls.Add(palette);colorTools.Controls.Add(Button("+ Szín",()=>{if(properties.SelectedObject==null)return Task.CompletedTask;var paletteProperty=properties.SelectedObject.GetType().GetProperty("Palette")!;var colors=((IEnumerable<string>)(paletteProperty.GetValue(properties.SelectedObject)??Array.Empty<string>())).ToList();if(!ColorUtility.ChooseColor(this,"PrimaryColor",properties.SelectedObject,out var color))return Task.CompletedTask;colors.Add($"{color.R:X2}{color.G:X2}{color.B:X2}");paletteProperty.SetValue(properties.SelectedObject,colors);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();EffectEdited();return Task.CompletedTask;}));
  // Unlike the other buttons, this one throws when nothing is selected. The dialog starts at the
  // current colour, or black if it does not parse.
  colorTools.Controls.Add(Button("Szín módosítása",()=>{if(properties.SelectedObject==null||palette.SelectedIndex<0)throw new InvalidOperationException("Válasszon ki egy palettaszínt.");var paletteProperty=properties.SelectedObject.GetType().GetProperty("Palette")!;var list=((IEnumerable<string>)(paletteProperty.GetValue(properties.SelectedObject)??Array.Empty<string>())).ToList();var previous=ColorUtility.TryParse(list[palette.SelectedIndex],out var current)?current:Color.Black;if(!ColorUtility.ChooseColor(this,"PrimaryColor",properties.SelectedObject,out var color,previous))return Task.CompletedTask;list[palette.SelectedIndex]=$"{color.R:X2}{color.G:X2}{color.B:X2}";paletteProperty.SetValue(properties.SelectedObject,list);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();EffectEdited();return Task.CompletedTask;}));
  // Ignored while only one colour is left, so the palette never becomes empty this way.
  colorTools.Controls.Add(Button("−",()=>{if(properties.SelectedObject==null||palette.SelectedIndex<0||palette.Items.Count<=1)return Task.CompletedTask;var paletteProperty=properties.SelectedObject.GetType().GetProperty("Palette")!;var list=((IEnumerable<string>)paletteProperty.GetValue(properties.SelectedObject)!).ToList();list.RemoveAt(palette.SelectedIndex);paletteProperty.SetValue(properties.SelectedObject,list);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();EffectEdited();return Task.CompletedTask;}));
  colorTools.Controls.Add(Button("↑",()=>{MovePalette(-1);return Task.CompletedTask;}));colorTools.Controls.Add(Button("↓",()=>{MovePalette(1);return Task.CompletedTask;}));
  panel.Controls.Add(colorTools);RefreshEffectColors();return panel;
 }
 static EffectParameters ChangeEffectType(string name,EffectParameters previous)
 {
  // Every readable and writable property declared on EffectParameters is copied from previous. The
  // type defaults below then override the copied values.
  var next=EffectParameterFactory.Create(name);
  foreach(var property in typeof(EffectParameters).GetProperties())
   if(property.CanRead&&property.CanWrite)property.SetValue(next,property.GetValue(previous));
  // Palette gets a new list so the old and new parameters do not share one list.
  next.Palette=previous.Palette.ToList();
  // Lava, Honeycomb and PolygonGrid force their own two colours and turn the palette off, and Lava
  // also sets bottom-to-top travel.
  if(name=="Lava"){next.PrimaryColor="FFE5A0";next.SecondaryColor="160100";next.UsePalette=false;next.TravelDirection=MotionDirection.BottomToTop;}
  if(name=="Text")next.TextOverlay.Enabled=true;
  if(name=="Png")next.ImageOverlay.Enabled=true;
  if(name=="Honeycomb"||name=="PolygonGrid"){next.PrimaryColor="FFE5A0";next.SecondaryColor="009DB8";next.UsePalette=false;}
  return next;
 }
 /// <summary>
 /// Each strip and layout row goes through Clone. Mappings is a new list holding the same mapping
 /// objects.
 /// </summary>
 StudioProject PreviewProject()=>new(){Strips=project.Strips.Select(Clone<LedStrip>).ToList(),Layout=project.Layout.Select(Clone<StripLayout>).ToList(),Mappings=project.Mappings.ToList()};
 /* The palette editor's colour helpers: RRGGBB text to Color and back, and the colour dialog of EffectColorEditor. */
 static class ColorUtility
 {
  /// <summary>
  /// Accepts exactly six hex digits after leading '#' characters are trimmed. For example,
  /// "#FF8000" parses, while "FF80" or "GG0000" give Color.Empty and false.
  /// </summary>
  public static bool TryParse(string text,out Color color){var ok=text.TrimStart('#').Length==6&&int.TryParse(text.TrimStart('#'),System.Globalization.NumberStyles.HexNumber,null,out _);color=ok?AppColor(text):Color.Empty;return ok;}
  /// <summary>
  /// A given previous colour seeds the dialog; otherwise the property's current text does. A null
  /// result means the dialog was cancelled.
  /// </summary>
  public static bool ChooseColor(MainForm owner,string property,object target,out Color color,Color? previous=null){var hex=new EffectColorEditor{owner=owner}.PickColor(previous is Color p?AppHex(p):target.GetType().GetProperty(property)?.GetValue(target)?.ToString()??"");color=hex==null?Color.Empty:AppColor(hex);return hex!=null;}
 }
 static class EffectPaletteReader
 {
  /// <summary>
  /// A missing or null Palette gives an empty list. The result is always a new list, so editing it
  /// does not touch the target until SetValue.
  /// </summary>
  public static List<string> CandidatePalette(object target)=>((IEnumerable<string>?)target.GetType().GetProperty("Palette")?.GetValue(target)??[]).ToList();
 }
}

/*
 * A new NODE4/NODE16 controller: unicast, one port per node output, each output starting on the
 * next free wire universes (the default 300 LEDs take 2).
 */
static class NodeProfiles
{
 /// <summary>
 /// Output i starts at startUniverse + 2 × i. For example, a start of 1000 with 4 outputs gives
 /// 1000, 1002, 1004 and 1006.
 /// </summary>
 public static Controller Create(int outputs,string ip,int startUniverse)=>new(){Name=$"NODE{outputs}",IpAddress=ip,PortCount=outputs,Mode=TransmissionMode.Unicast,Node=new NodeBinding{ExpectedModel=$"NODE{outputs}",Config=new NodeConfig{Outputs=Enumerable.Range(0,outputs).Select(i=>new NodeOutputConfig{Index=i,StartPortAddress=startUniverse+i*2}).ToList()}}};
}

/*
 * Writes a node controller's configuration into the project's logical mapping, as ProjectValidator
 * expects it: every enabled, non-mirror output gets one RGB strip of its logical pixel count,
 * mapped whole onto port Index + 1. Strips this controller drove before are reused by port; the
 * rest of them are removed with their layout rows, new ones get a layout row below the others.
 */
static class NodeProjectIntegration
{
 public static void Apply(StudioProject project,Controller controller)
 {
  // The old mappings are kept in previous before removal so their strips can be reused by port
  // number.
  var previous=project.Mappings.Where(m=>m.ControllerId==controller.Id).ToList();project.Mappings.RemoveAll(m=>m.ControllerId==controller.Id);
  var kept=new HashSet<Guid>();
  foreach(var output in controller.Node!.Config.Outputs.Where(o=>o.Enabled&&o.MappingMode!=NodeMappingMode.Mirror))
  {
   // If no old mapping used this port, the StripId is null, no strip matches, and a new one is
   // made.
   var strip=project.Strips.Find(s=>s.Id==previous.FirstOrDefault(m=>m.Port==output.Index+1)?.StripId);
   // A new strip is numbered after the current count. Its layout row goes one below the lowest
   // existing row, or at 0 when there is none.
   if(strip==null){strip=new LedStrip{Number=project.Strips.Count+1,Name=$"{controller.Name} OUT{output.Index+1}"};project.Layout.Add(new StripLayout{StripId=strip.Id,Name=strip.Name,Y=project.Layout.Select(l=>l.Y+1).DefaultIfEmpty(0).Max()});project.Strips.Add(strip);}
   strip.PixelCount=output.LogicalPixelCount;strip.ColorMode=LedMatrixArtNetStudio.Core.ColorMode.RGB;kept.Add(strip.Id);
   project.Mappings.Add(new(controller.Id,output.Index+1,strip.Id,1,0,output.LogicalPixelCount));
  }
  // Strips this controller used before but no longer maps are removed with their layout rows. For
  // example, disabling output 2 of four drops the strip that was on port 3.
  var dropped=previous.Select(m=>m.StripId).Where(id=>!kept.Contains(id)).ToHashSet();
  project.Strips.RemoveAll(s=>dropped.Contains(s.Id));project.Layout.RemoveAll(l=>dropped.Contains(l.StripId));
 }
}
