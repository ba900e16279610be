using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.IO; using System.Linq; using System.Text.Json; using System.Threading.Tasks; using System.Windows.Forms; using LedMatrixArtNetStudio.ArtNet; using LedMatrixArtNetStudio.Core; namespace LedMatrixArtNetStudio.WinForms;
public sealed partial class MainForm : Form
{
 void RebuildNavigation()
 {
  void Fill(FlowLayoutPanel panel,NavigationPages pages,bool main)
  {
   while(panel.Controls.Count>0){var c=panel.Controls[0];panel.Controls.Remove(c);c.Dispose();}
   if(main)
   {
    var logo=new PictureBox{Size=new Size(148,70),SizeMode=PictureBoxSizeMode.Zoom,Image=Image.FromFile(Path.Combine(AppContext.BaseDirectory,"Assets","ledstudio.png"))};
    logo.Disposed+=(_,_)=>logo.Image?.Dispose();panel.Controls.Add(logo);
    panel.Controls.Add(new Label{Text="LED STUDIO",AutoSize=false,Width=152,Height=42,TextAlign=ContentAlignment.MiddleCenter,Font=new Font(Font,FontStyle.Bold)});
   }
   foreach(NavigationPage page in pages.TabPages)
   {
    var item=new Button{Text=page.Text,Width=main?152:162,Height=44,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(10,0,0,0),Margin=new Padding(0,3,0,3),Tag=page};
    item.Click+=(_,_)=>pages.Navigate(page);panel.Controls.Add(item);
   }
   if(main){var settings=new Button{Text="⚙  Beállítások",Width=152,Height=44,Margin=new Padding(0,26,0,0)};settings.Click+=(_,_)=>ShowSettings();panel.Controls.Add(settings);}
  }
  Fill(navigation,tabs,true);Fill(settingsNavigation,settingsPages,false);StudioTheme.Apply(this);StudioTheme.Apply(settingsWindow);refreshEffectColors?.Invoke();HighlightNavigation();
 }
 void HighlightNavigation()
 {
  foreach(var (panel,pages) in new[]{(navigation,tabs),(settingsNavigation,settingsPages)})
   foreach(var control in panel.Controls.OfType<Button>())control.BackColor=control.Tag is NavigationPage page&&pages.SelectedTab==page?Color.FromArgb(35,81,113):StudioTheme.Surface;
 }
 void SelectPage(string title)
 {
  var pages=IsSettings(title)?settingsPages:tabs;pages.Navigate(pages.TabPages.Cast<NavigationPage>().Single(p=>p.Text==title));
  if(IsSettings(title))ShowSettings();else settingsWindow?.Hide();HighlightNavigation();
 }
 async Task RestartNodeRegistryAsync()
 {
  nodeOutputApproved=false;
  if(nodeRegistry?.Reconfigure(project.Controllers)==true)return;
  if(nodeRegistry!=null)await nodeRegistry.DisposeAsync();
  nodeRegistry=new NodeRegistry(project.Controllers,null,true);
 }
 void UpdateNodeStatus()
 {
  if(nodeStatusGrid==null||nodeStatusGrid.IsDisposed||nodeRegistry==null)return;
  foreach(DataGridViewRow row in nodeStatusGrid.Rows)
  {
   if(row.Tag is not Guid id)continue;
   var observation=nodeRegistry.Snapshot.FirstOrDefault(o=>o.ControllerId==id);
   row.Cells[1].Value=observation?.State.ToString()??"OFFLINE";
   row.Cells[2].Value=observation?.Status?.Artnet.PacketsPerSecond??0;
   row.Cells[3].Value=observation?.Status?.Artnet.SequenceErrors??0;
   row.Cells[4].Value=observation?.Error??"";
   row.DefaultCellStyle.ForeColor=observation?.State is NodeState.Online or NodeState.Streaming?Color.LightGreen:observation?.State is NodeState.Discovered or NodeState.Retrying?Color.Gold:Color.Salmon;
  }
 }
 void CheckNodeOutputReadiness()
 {
  if(!output.Checked){nodeOutputApproved=false;return;}
  if(nodeMaintenance){output.Checked=false;Report("Firmware-karbantartás alatt a show-kimenet nem kapcsolható be.");return;}
  if(nodeOutputApproved||dryRun.Checked||!output.Checked)return;
  var unsafeNodes=project.Controllers.Where(c=>c.Enabled&&c.Node!=null).Where(IsUnverifiedNode).Select(c=>c.Name).ToArray();
  if(unsafeNodes.Length==0){nodeOutputApproved=true;return;}
  if(webCommandExecuting){output.Checked=false;Report("Webes kimenetindítás elutasítva: a node-ok állapota nincs igazolva.");return;}
  if(MessageBox.Show(this,"A node konfigurációja/állapota még nincs igazolva:\n"+string.Join("\n",unsafeNodes)+"\n\nEllenőrizze a Node kezelő Pull / Compare funkcióját. Ennek ellenére bekapcsolja a kimenetet?","Node figyelmeztetés",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){output.Checked=false;return;}
  nodeOutputApproved=true;
 }
 void BuildNodeManagementPage()
 {
  var page=Page("Node kezelő");var split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1100,650),SplitterDistance=390};
  var list=new ListBox{Dock=DockStyle.Top,Height=120,DisplayMember="Name"};list.Items.AddRange(project.Controllers.Where(c=>c.Node!=null).Cast<object>().ToArray());
  var port=new NumericUpDown{Minimum=1,Maximum=65535,Value=8080,Width=80};var ip=new TextBox{Text="10.10.1.101",Width=130};var https=new CheckBox{Text="HTTPS",AutoSize=true};
  var toolbar=Toolbar();toolbar.Controls.Add(new Label{Text="Node IP",AutoSize=true});toolbar.Controls.Add(ip);toolbar.Controls.Add(port);toolbar.Controls.Add(https);
  var editor=new TextBox{Name="NodeConfigJson",Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font("Consolas",10f),MaxLength=1048576};
  var result=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font("Consolas",10f)};
  NumericUpDown testOutput=null!;
  var configTabs=new TabControl{Dock=DockStyle.Fill};
  var outputPage=new TabPage("Kimenetek / grouping");var outputList=new ListBox{Dock=DockStyle.Top,Height=90};var outputProperties=new PropertyGrid{Name="NodeOutputProperties",Dock=DockStyle.Fill,HelpVisible=true,ToolbarVisible=false};
  var logicalSummary=new Label{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(6)};outputPage.Controls.Add(outputProperties);outputPage.Controls.Add(outputList);outputPage.Controls.Add(logicalSummary);configTabs.TabPages.Add(outputPage);
  var rawPage=new TabPage("Projektkonfiguráció (JSON)");rawPage.Controls.Add(editor);configTabs.TabPages.Add(rawPage);
  var resultPage=new TabPage("Összevetés / státusz / eredmény");resultPage.Controls.Add(result);configTabs.TabPages.Add(resultPage);
  object? outputDraft=null;outputList.SelectedIndexChanged += delegate { resultPage = configTabs.TabPages[2]; var c=list.SelectedItem as Controller; if(c==null){outputProperties.SelectedObject=null;logicalSummary.Text="";return;} outputProperties.SelectedObject=outputList.SelectedItem as NodeOutputConfig ?? NodeOutputWorkflow.OutputsFor(c.NodeProject)[0]; };
  outputProperties.PropertyValueChanged += delegate { var c=list.SelectedItem as Controller; if(c!=null&&outputProperties.SelectedObject is NodeOutputConfig output) NodeOutputWorkflow.PropertyChanged(c.NodeProject,c.Node!.PhysicalOutputs,output); };
  configTabs.SelectedIndexChanged+=async delegate{ if(configTabs.SelectedTab!=outputPage||list.SelectedItem is not Controller c||c.Node==null||c.NodeProject==null)return; try{var target=await NodeMuxDefaultsClient.ReadAsync(c.Node.IpAddress,port.Value,c.Node.HttpsEnabled,default,https.Checked,c.Id,directUuidResolution:true);NodeOutputWorkflow.ApplyMuxDefaultsToInactive(c.NodeProject,target,o=>ProfileRegistry.Best(o.MuxFunction).Id);outputList.Items.Clear();outputList.Items.AddRange(NodeOutputWorkflow.OutputsFor(c.NodeProject).Cast<object>().ToArray());logicalSummary.Text=NodeOutputWorkflow.ApplyTargetMuxToInactive(c.NodeProject,target.TargetOutputCount);outputList.SelectedItem=outputList.Items.Cast<object?>().FirstOrDefault(o=>o is NodeOutputConfig n&&n.Output==target.FirstOutput)??outputList.Items[0];}catch(Exception x){result.Text=x.Message;}};
  list.SelectedIndexChanged += delegate { var c=list.SelectedItem as Controller;editor.Text=c?.NodeProject is null?"":ProjectStorage.Save(c.NodeProject); result.Text=c?.Node==null?"Az állapotlekérdezés csak node-hoz kapcsolható szerverprojektben érhető el.":$"Node: {c.Node.Name}\nMAC: {c.Node.Mac??"nincs"}\nUUID: {c.Node.NodeUuid}"; resultPage = configTabs.TabPages[2]; };
  if(selectedNode is Guid wanted){list.SelectedItem=project.Controllers.FirstOrDefault(c=>c.Id==wanted);}
  if(list.SelectedIndex<0&&list.Items.Count>0)list.SelectedIndex=0;
  void LoadOutputs()
  {
   outputList.Items.Clear();
   if(list.SelectedItem is Controller c&&c.NodeProject!=null)outputList.Items.AddRange(NodeOutputWorkflow.OutputsFor(c.NodeProject).Cast<object>().ToArray());
   if(outputList.Items.Count>0)outputList.SelectedIndex=0;
  }
  LoadOutputs();
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};actions.Controls.Add(toolbar);
  void AddAction(string text,Func<Task> run)=>actions.Controls.Add(Button(text,run));
  for(int i=0;i<2;i++){int count=i==0?4:16;AddAction($"NODE{count} hozzáadása",async()=>{var controllerCount=project.Controllers.Count(c=>c.Node!=null);if(controllerCount>=16)throw new InvalidOperationException("A szerverprojekt maximum 16 kontrollert tartalmazhat.");if(controllerCount+count>16)throw new InvalidOperationException($"A szerverprojekt legfeljebb 16 kontrollert tartalmazhat. {count} hozzáadásához legfeljebb {16-controllerCount} szabad hely marad.");var creation=NodeProfiles.CreateWithLegacyProject(count,project.Strips,project.Layout,project.Mappings);var node=creation.Controller;var previous=selectedNode;selectedNode=null;project.Controllers.Add(node);if(creation.LegacyChanged){await ApplyAsync();BuildPages();return;}selectedNode=node.Id;await ApplyAsync();await RestartNodeRegistryAsync();selectedNode=previous;BuildPages();await NodeCommands.SendAsync("nodeAdd",node.Id.ToString(),async(cancellation,progress)=>{progress(8,"Konfiguráció ellenőrzése és mentése");NodeProjectIntegration.Apply(project,node);await ApplyAsync();progress(20,$"Mentett {node.Node!.FlashTotalSize} B-os definition feltöltése");var client=new NodeCommandClient();try{await client.UploadAndApplyControllerV2Async(node,(sent,total)=>progress(20+80*sent/total,$"{sent}/{total} B feltöltve"),cancellation);}catch{await client.AbortDefinitionAsync();throw;}});SelectPage("Node kezelő");});}
  AddAction("Kapcsolat alkalmazása",async()=>{if(list.SelectedItem is not Controller c||c.Node==null)throw new InvalidOperationException("Kontroller nem található.");if(ip.Text.Trim().Equals("auto",StringComparison.OrdinalIgnoreCase)||!System.Net.IPAddress.TryParse(ip.Text.Trim(),out _))throw new InvalidOperationException("Adjon meg érvényes node IP-címet.");if(ip.Text.Trim().StartsWith("127.")||ip.Text.Trim().Equals("0.0.0.0",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A kontroller IP-címe nem lehet loopback vagy üres cím.");var oldEndpoint=(c.Node.IpAddress,c.Node.HttpPort,c.Node.HttpsEnabled);c.Node.IpAddress=ip.Text.Trim();c.Node.HttpPort=(int)port.Value;c.Node.HttpsEnabled=https.Checked;if(c.Node.HttpsEnabled&&oldEndpoint!=(c.Node.IpAddress,c.Node.HttpPort,true))c.Node.NodeClientCertificatePem=null;c.Node.TrustedServerDataEncryptionPublicKeys=[];await ApplyAsync();await RestartNodeRegistryAsync();selectedNode=c.Id;BuildPages();result.Text="Kontroller IP és HTTP-port mentve.";});
  AddAction("Info / összerendelés UUID alapján",async()=>{var c=list.SelectedItem as Controller;var client=new NodeManagementClient();var discovered=await client.DiscoverAsync();var found=discovered.FirstOrDefault(n=>!https.Checked&&n.NodeUuid.Equals(c?.Node?.NodeUuid,StringComparison.OrdinalIgnoreCase));if(found!=default){ip.Text=found.IpAddress;port.Value=found.HttpPort;result.Text=$"UUID egyezik. Szerver cím: {found.Endpoint}{Environment.NewLine}Kapcsolat alkalmazva és mentve.";return;}result.Text=discovered.Count==0?$"Nem érkezett node-ok felderítési válasza.{Environment.NewLine}{string.Join(Environment.NewLine,NodeManagementClient.LastDiscoveryErrors)}":$"Nincs UUID-egyezés.{Environment.NewLine}{string.Join(Environment.NewLine,discovered.Select(d=>$"{d.Name} ({d.NodeUuid})"))}{Environment.NewLine}{string.Join(Environment.NewLine,NodeManagementClient.LastDiscoveryErrors)}";});
  AddAction("Compare – projekt és node",async()=>{var c=(Controller)list.SelectedItem!;var expected=JsonSerializer.Serialize(NodeProjectIntegration.Build(project));using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));var actual=JsonSerializer.Serialize(await client.GetConfigAsync());nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value=expected==actual?"Konfiguráció igazolt":"Dry-run eltérés";result.Text=$"Saját projekt tartalma: {expected.Length} B{System.Environment.NewLine}Node GetConfig: {actual.Length} B{System.Environment.NewLine}{(expected==actual?"Megegyezik":"Eltérés a tesztprojekthez képest")}";});
  AddAction("Pull – node beolvasása a projektbe",async()=>{var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));var cfg=await client.GetConfigAsync();if(!cfg.IsObject)throw new InvalidOperationException("A node projektkonfigurációja érvénytelen.");c.NodeProject=cfg;project.Strips=cfg["strips"]?.Deserialize<List<LedStrip>>()??[];project.Layout=cfg["layout"]?.Deserialize<List<StripLayout>>()??[];result.Text="Node projekt betöltve.";});
  AddAction("Konfiguráció validálása",async()=>{var c=(Controller)list.SelectedItem!;if(editor.Text.Length>NodeManagementClient.MaximumConfigurationLength)throw new InvalidOperationException($"A konfiguráció legfeljebb {NodeManagementClient.MaximumConfigurationLength} B lehet.");using var doc=JsonDocument.Parse(editor.Text);using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.ValidateAsync(doc.RootElement.Clone());});
  AddAction("Konfiguráció alkalmazása a projektben",async()=>{var c=(Controller)list.SelectedItem!;var configuration=JsonDocument.Parse(editor.Text).RootElement.Clone();using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));await client.ApplyConfigurationAsync(configuration);c.NodeProject=configuration;project.Strips=configuration["strips"]?.Deserialize<List<LedStrip>>()??[];project.Layout=configuration["layout"]?.Deserialize<List<StripLayout>>()??[];project.Controllers=configuration["controllers"]?.Deserialize<List<Controller>>()??[];await ApplyAsync();BuildPages();SelectPage("Node kezelő");result.Text="Konfiguráció alkalmazva a node-on és a projektben.";});
  AddAction("Push – mentett projekt küldése a node-ra",async()=>{var c=(Controller)list.SelectedItem!;if(list.SelectedIndex!=project.Controllers.IndexOf(c))throw new InvalidOperationException("Mentett projektként kizárólag a node sorának saját controllere küldhető. Másik node konfigurációja a Kapcsolat alkalmazása és Pull útján töltsön be.");selectedNode=c.Id;c=(Controller)list.SelectedItem!;await ApplyAsync();await RestartNodeRegistryAsync();selectedNode=c.Id;BuildPages();await NodeCommands.SendAsync("nodePush",c.Id.ToString(),async(cancellation,progress)=>{progress(10,$"{c.NodeProject!.GetRawText().Length} B projektkolekció definíciójának ellenőrzése és mentése");NodeProjectIntegration.Apply(project,c);await ApplyAsync();progress(25,$"Node definitiongenerációjának beolvasása ({c.Node!.FlashTotalSize} B ellenőrzött flashterület)");var client=new NodeCommandClient(new(c.Node.IpAddress,c.Node.HttpPort,c.Node.HttpsEnabled));var current=await client.GetConfigAsync();progress(35,$"{await client.GetControllerV2CountAsync()} kontroller; {c.NodeProject!.GetRawText().Length} B cél, mentett {c.Node.FlashTotalSize} B definíciógeneráció");progress(40,"Definition stagelése blokkonként ismételt hash-ellenőrzéssel");try{await client.UploadAndApplyControllerV2Async(c,(sent,total)=>progress(40+50*sent/total,$"{sent}/{total} B ellenőrizten feltöltve"),cancellation);}catch{await client.AbortDefinitionAsync();throw;}progress(92,"Node CRC-ellenőrzött aktiválása");progress(100,$"Konfiguráció aktiválva; art-net-ben aktív {current.Length} B rendezési generáció váltott");});});
  AddAction("Identify – azonosítás",async()=>{var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.IdentifyAsync((int)testOutput.Value);nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value="Identify elküldve";if(MessageBox.Show(this,"A node LED azonosítója most világos zöld. A két indikátor mindkét tükrözési irányban ellentétesen válaszol a bekapcsolt irányjelző-világításra.\n\nMarad ezen a beállításon?","Indikátor visszajelzése",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){resultPage=resultPage!;configTabs.TabPages.Add(resultPage);}});
  testOutput=new NumericUpDown{Minimum=0,Maximum=15,Width=80};actions.Controls.Add(new Label{Text="Teszt output index (0-tól)",AutoSize=true});actions.Controls.Add(testOutput);
  AddAction("Node output teszt – piros 3 s",async()=>{var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.TestOutputAsync((int)testOutput.Value,(int)testOutput.Value);nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value="Output teszt elküldve";});
  AddAction("Részletes státusz",async()=>{var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.GetDetailedStatusAsync();nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value="Részletes státusz lekérve";});
  AddAction("Bejelentkezés a node-ra",async()=>{var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));await client.LoginAsync();result.Text="Munkamenet létrehozva; token csak a memóriában marad.";});
  AddAction("Kijelentkezés",async()=>{using(var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked)))await client.LogoutAsync();result.Text="Munkamenet lezárva.";});
  AddAction("Node időszinkron",async()=>{var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.SyncTimeAsync();nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value="Időszinkron kérve";});
  AddAction("Újraindítás",async()=>{if(MessageBox.Show(this,"A kiválasztott node újraindul. Bereteszelt vagy hozzáféréskorlátozott node-on csak fizikai bekapcsolással érhető el. Folytatja?","Megerősítés",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.RebootAsync();nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value="Reboot elküldve";});
  AddAction("Gyári visszaállítás…",async()=>{var first=MessageBox.Show(this,"Ez a node teljes állapotát és konfigurációját törli. A folytatáshoz újból meg lesz kérdezve.","Gyári visszaállítás",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning);if(first!=DialogResult.OK||MessageBox.Show(this,"Második megerősítés: gyári visszaállítás törli a node-beállításait. Folytatja?","Negyedik szemmel",MessageBoxButtons.YesNo,MessageBoxIcon.Stop)!=DialogResult.Yes)return;var c=(Controller)list.SelectedItem!;using var client=new NodeCommandClient(new(ip.Text,(int)port.Value,https.Checked));result.Text=await client.FactoryResetAsync();nodeStatusGrid!.Rows[project.Controllers.IndexOf(c)].Cells[4].Value="Gyári visszaállítás elküldve";});
  AddAction("Újrafelderítés (UUID / IP-váltás)",async()=>{result.Text="Újrafelderítés…";var discovered=await new NodeManagementClient().DiscoverAsync();await Task.Delay(TimeSpan.FromSeconds(6));discovered=await new NodeManagementClient().DiscoverAsync();result.Text=discovered.Count==0?$"Jelenleg nincs válasz.{Environment.NewLine}{string.Join(Environment.NewLine,NodeManagementClient.LastDiscoveryErrors)}":$"Felderített node-ok:{System.Environment.NewLine}"+string.Join(System.Environment.NewLine,discovered.Select(d=>$"{d.Name} | {d.Endpoint} | {d.NodeUuid}{(d.NodeUuid.Equals(((Controller?)list.SelectedItem)?.Node?.NodeUuid,StringComparison.OrdinalIgnoreCase)?" ← CÉL":"")}"));});
  AddAction("Aláírt firmware-frissítés…",async()=>{using var dialog=new OpenFileDialog{Filter="LedStudio OTA bundle (*.ledota)|*.ledota|Nyers binary (*.bin)|*.bin"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;var c=(Controller)list.SelectedItem!;FirmwareBundle? bundle=null;try{bundle=FirmwareSigning.LoadBundle(dialog.FileName);}catch(Exception){}if(bundle is not null){if(MessageBox.Show(this,$"Release: {bundle.Release}\nBuild: {bundle.BuildId}\nHardver: {bundle.Hardware}\nProtokoll: {bundle.ProtocolGeneration}{Environment.NewLine}Architektúra: {bundle.Architecture}{Environment.NewLine}Aktív flashslot: {bundle.ActiveFirmwareSlotCount}{Environment.NewLine}Teljes n+1 flash: {bundle.MaximumFirmwareSlotCount}{Environment.NewLine}Log: {(bundle.LoggingEnabled?$"{bundle.LogFileCount}×{bundle.LogFileCapacityBytes} B, persistent={bundle.PersistentLoggingEnabled}":"tiltva")}{Environment.NewLine}Minimum bootloader: {bundle.MinimumBootloaderRelease} / {bundle.MinimumBootloaderBuildId}{Environment.NewLine}Requires A/B/rescue/log: {bundle.RequiresAbRescueLog}{Environment.NewLine}Slot: {bundle.TargetSlot}{Environment.NewLine}Méret: {bundle.Binary.Length} B{Environment.NewLine}Fingerprint: {FirmwareSigning.Fingerprint(bundle.SignerPublicKeyBase64)}{Environment.NewLine}Közös flash/LittleFS partíciósablon: {(bundle.Hardware==LedMatrixArtNetStudio.Core.FirmwareIdentity.HardwareEsp32WroomDa72? "16 MiB ESP32, 2×6208 KiB firmware-slot + 4096 KiB log-LittleFS":"alapértelmezett dual-slot")}\nTelepítés küldése?","Firmware-ellenőrzés",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;}else if(MessageBox.Show(this,dialog.FileName.EndsWith(".ledota",StringComparison.OrdinalIgnoreCase)?"A .ledota csomag metaadatai nem olvashatók ki.":"Ez nyers binárium; aláírás és slotazonosság nem ellenőrizhetők. Folytatja?","Figyelmeztetés",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;using var ota=new NodeOtaClient();await ota.UploadFirmwareAsync(System.IO.File.ReadAllBytes(dialog.FileName),c.Node!.IpAddress,c.Node.OtaPort,c.Id);result.Text=$"OTA feltöltés elindult: {ota.State}, eltelt {ota.Elapsed:mm\\:ss}";});
  nodeStatusGrid=Grid();nodeStatusGrid.Dock=DockStyle.Bottom;nodeStatusGrid.Height=180;foreach(string column in new[]{"Node","Állapot","RX pkt/s","Sequence hiba","Visszajelzés"})nodeStatusGrid.Columns.Add(column,column);
  foreach(var controller in project.Controllers.Where(c=>c.Node!=null)){int row=nodeStatusGrid.Rows.Add(controller.Name,"DISCOVERED",0,0,"");nodeStatusGrid.Rows[row].Tag=controller.Id;}
  split.Panel1.Controls.Add(actions);split.Panel1.Controls.Add(list);split.Panel2.Controls.Add(configTabs);split.Panel2.Controls.Add(nodeStatusGrid);page.Controls.Add(split);
 }
 async Task NodeManagementSmokeAsync(string directory)
 {
  var original=project;
  try
  {
   project=ProjectStorage.Clone(project);
   var node=NodeProfiles.Create(4,"127.0.0.2",1000);node.Enabled=false;node.Name="NODE4 – offline felületi próba";
   project.Controllers.Add(node);NodeProjectIntegration.Apply(project,node);selectedNode=node.Id;await ApplyAsync();
   BuildPages();SelectPage("Node kezelő");await Task.Delay(100);
   if(!settingsWindow!.Visible||settingsPages.SelectedTab?.Text!="Node kezelő")throw new InvalidOperationException("A Node kezelő nem nyílt meg.");
   var editor=settingsPages.SelectedTab!.Controls.Find("NodeConfigJson",true).OfType<TextBox>().Single();
   var outputs=settingsPages.SelectedTab.Controls.Find("NodeOutputProperties",true).OfType<PropertyGrid>().Single();
   if(!editor.Text.Contains("physicalPixelCount")||outputs.SelectedObject is not NodeOutputConfig)throw new InvalidOperationException("A kijelölt node konfigurációja nem töltődött be a szerkesztőbe.");
   nodeMaintenance=true;try{output.Checked=true;if(output.Checked)throw new InvalidOperationException("Firmware-karbantartás közben bekapcsolható a show-kimenet.");}finally{nodeMaintenance=false;}
   nodeOutputApproved=true;CheckNodeOutputReadiness();if(nodeOutputApproved)throw new InvalidOperationException("Kikapcsolt kimenetnél nem törlődött a korábbi node-engedélyezés.");
   using var shot=new Bitmap(settingsWindow.Width,settingsWindow.Height);settingsWindow.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"node-management.png"));
  }
  finally{project=original;selectedNode=null;await ApplyAsync();BuildPages();SelectPage("Cue rács");}
 }
 Control CreatePaletteEditor(PropertyGrid properties)
 {
  var panel=new Panel{Dock=DockStyle.Fill};panel.Controls.Add(properties);
  var grid=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=240,AutoScroll=true};
  var primary=new Button{Text="Elsődleges szín…",Width=145,Height=34};var secondary=new Button{Text="Másodlagos szín…",Width=145,Height=34};
  var palette=new ListBox{Width=296,Height=92,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=22};
  palette.DrawItem+=(_,e)=>{if(e.Index<0||!ColorUtility.TryParse(palette.Items[e.Index]!.ToString()!,out var color))return;e.DrawBackground();using var swatch=new SolidBrush(color);e.Graphics.FillRectangle(swatch,3,1,22,18);e.Graphics.DrawRectangle(Pens.Black,3,1,22,18);e.Graphics.DrawString($"{e.Index+1}. #{color.R:X2}{color.G:X2}{color.B:X2}",e.Font!,Brushes.Black,30,4);e.DrawFocusRectangle();};
  void RefreshEffectColors(){primary.BackColor=ColorUtility.TryParse(properties.SelectedObject?.GetType().GetProperty("PrimaryColor")?.GetValue(properties.SelectedObject)?.ToString()??"",out var a)?a:StudioTheme.Control;secondary.BackColor=ColorUtility.TryParse(properties.SelectedObject?.GetType().GetProperty("SecondaryColor")?.GetValue(properties.SelectedObject)?.ToString()??"",out var b)?b:StudioTheme.Control;palette.Items.Clear();if(properties.SelectedObject!=null)palette.Items.AddRange(EffectPaletteCodec.CandidatePalette(properties.SelectedObject).Cast<object>().ToArray());palette.Invalidate();}
  refreshEffectColors=RefreshEffectColors;
  void Choose(string type){if(properties.SelectedObject==null)return;if(ColorUtility.ChooseColor(this,type=="Primary"?"PrimaryColor":"SecondaryColor",properties.SelectedObject,out var color)){properties.SelectedObject.GetType().GetProperty(type=="Primary"?"PrimaryColor":"SecondaryColor")!.SetValue(properties.SelectedObject,$"{color.R:X2}{color.G:X2}{color.B:X2}");RefreshEffectColors();properties.Refresh();}}
  void MovePalette(int offset){if(properties.SelectedObject==null)return;var colors=EffectPaletteCodec.CandidatePalette(properties.SelectedObject);var index=colors.IndexOf(palette.SelectedItem?.ToString()!);var target=index+offset;if(index<0||target<0||target>=colors.Count)return;(colors[index],colors[target])=(colors[target],colors[index]);properties.SelectedObject.GetType().GetProperty("Palette")!.SetValue(properties.SelectedObject,colors);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();}
  primary.Click+=(_,_)=>Choose("Primary");secondary.Click+=(_,_)=>Choose("Secondary");
  grid.Controls.Add(primary);grid.Controls.Add(secondary);grid.Controls.Add(new Label{Text="Egyedi paletta – sorrendben kevert színek",AutoSize=true});
  grid.Controls.Add(palette);grid.Controls.Add(Button("+ Szín",()=>{if(properties.SelectedObject==null)return Task.CompletedTask;var paletteProperty=properties.SelectedObject.GetType().GetProperty("Palette")!;var palette=((IEnumerable<string>)(paletteProperty.GetValue(properties.SelectedObject)??Array.Empty<string>())).ToList();if(!ColorUtility.ChooseColor(this,"PrimaryColor",properties.SelectedObject,out var color))return Task.CompletedTask;palette.Add($"{color.R:X2}{color.G:X2}{color.B:X2}");paletteProperty.SetValue(properties.SelectedObject,palette);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();return Task.CompletedTask;}));
  grid.Controls.Add(Button("Szín módosítása",()=>{if(properties.SelectedObject==null||palette.SelectedIndex<0)throw new InvalidOperationException("Válasszon ki egy palettaszínt.");var paletteProperty=properties.SelectedObject.GetType().GetProperty("Palette")!;var list=((IEnumerable<string>)(paletteProperty.GetValue(properties.SelectedObject)??Array.Empty<string>())).ToList();var previous=ColorUtility.TryParse(list[palette.SelectedIndex],out var current)?current:Color.Black;if(!ColorUtility.ChooseColor(this,"PrimaryColor",properties.SelectedObject,out var color,previous))return Task.CompletedTask;list[palette.SelectedIndex]=$"{color.R:X2}{color.G:X2}{color.B:X2}";paletteProperty.SetValue(properties.SelectedObject,list);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();return Task.CompletedTask;}));
  grid.Controls.Add(Button("−",()=>{if(properties.SelectedObject==null||palette.SelectedIndex<0||palette.Items.Count<=1)return Task.CompletedTask;var paletteProperty=properties.SelectedObject.GetType().GetProperty("Palette")!;var list=((IEnumerable<string>)paletteProperty.GetValue(properties.SelectedObject)!).ToList();list.RemoveAt(palette.SelectedIndex);paletteProperty.SetValue(properties.SelectedObject,list);properties.SelectedObject.GetType().GetProperty("UsePalette")!.SetValue(properties.SelectedObject,true);RefreshEffectColors();return Task.CompletedTask;}));
  grid.Controls.Add(Button("↑",()=>{MovePalette(-1);return Task.CompletedTask;}));grid.Controls.Add(Button("↓",()=>{MovePalette(1);return Task.CompletedTask;}));
  panel.Controls.Add(grid);RefreshEffectColors();return panel;
 }
 static EffectParameters ChangeEffectType(string name,EffectParameters previous)
 {
  var next=EffectParameterFactory.Create(name);
  foreach(var property in typeof(EffectParameters).GetProperties())
   if(property.CanRead&&property.CanWrite)property.SetValue(next,property.GetValue(previous));
  next.Palette=previous.Palette.ToList();
  if(name=="Lava"){next.PrimaryColor="FFE5A0";next.SecondaryColor="160100";next.UsePalette=false;next.TravelDirection=MotionDirection.OutwardOnly;}
  if(name=="Text")next.TextOverlay.Enabled=true;
  if(name=="Png")next.ImageOverlay.Enabled=true;
  if(name=="Honeycomb"||name=="PolygonGrid"){next.PrimaryColor="FFE5A0";next.SecondaryColor="009DB8";next.UsePalette=false;}
  return next;
 }
 StudioProject PreviewProject()=>new(){Strips=project.Strips.Select(Clone<LedStrip>).ToList(),Layout=project.Layout.Select(Clone<StripLayout>).ToList(),Mappings=project.Mappings.ToList()};
}
