/*
 * Runs the main window's editor, output and control logic: it switches the live editor item
 * between image and video tabs, opens output monitor windows on chosen screens, and builds the
 * playback, Art-Net input and output monitor settings pages. Remote cue and blackout commands, and
 * scheduled show starts, are drained on demand. Cues and scheduled starts only run while the
 * shared operation gate is free, because the gate's CurrentCount is zero while another operation
 * holds it. A runtime smoke test checks blind editing, shared live video, the remote bridge and
 * the monitor.
 */
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm:Form
{
 /// <summary>
 /// Does nothing while pages are being built; otherwise stores the outgoing live item as the last
 /// image or last video by its kind, so returning to that tab restores it.
 /// </summary>
 private void OnEditorPageChanged(){if(buildingPages)return;if(liveVideo is not null){if(liveVideo.SourceKind==VideoSourceKind.Image)lastImage=liveVideo;else lastVideo=liveVideo;}
  // The remembered item is looked up again by Id, falling back to the first item of the right
  // kind; any other tab leaves liveVideo unchanged.
  if(tabs.SelectedTab?.Text=="Képek")liveVideo=project.Videos.Find(v=>v.Id==lastImage?.Id)??project.Videos.FirstOrDefault(v=>v.SourceKind==VideoSourceKind.Image);
  else if(tabs.SelectedTab?.Text=="Videó / Kamera")liveVideo=project.Videos.Find(v=>v.Id==lastVideo?.Id)??project.Videos.FirstOrDefault(v=>v.SourceKind!=VideoSourceKind.Image);
  UpdateEditorPreview();HighlightNavigation();foreach(var preview in previews)if(preview.Visible)preview.RefreshFrame();
 }

 /// <summary>
 /// Any open monitor is closed first so only one exists; the engine is passed as a lambda, so the
 /// monitor always reads the current engine field, and only the screen's DeviceName is persisted.
 /// </summary>
 private void OpenOutputMonitor(Screen screen,bool remember){outputMonitor?.Close();outputMonitor=new(()=>engine,screen);outputMonitor.Show();if(remember){appSettings.OutputMonitorDisplay=screen.DeviceName;appSettings.Save();}}
 private void TryAutoOpenOutputMonitor(){
  // Skipped during the smoke test or when auto-start is off; if the saved device name matches no
  // current screen, the primary screen is used instead, without changing the saved setting.
  if(smokeTest||!appSettings.OutputMonitorAutoStart)return;var screen=Screen.AllScreens.FirstOrDefault(value=>value.DeviceName==appSettings.OutputMonitorDisplay)??Screen.PrimaryScreen;
  if(screen is not null){outputMonitor?.Close();outputMonitor=new(()=>engine,screen);outputMonitor.Show();}
 }
 private void ShowOutputMenu(Control button){
  var menu=new ContextMenuStrip();
  // One item per attached screen, labelled with its device name, size and a primary marker;
  // choosing one opens the monitor there and remembers it.
  foreach(var target in Screen.AllScreens)
   menu.Items.Add($"{target.DeviceName} — {target.Bounds.Width}×{target.Bounds.Height}{(target.Primary?" (elsődleges)":"")}",null,(_,_)=>OpenOutputMonitor(target,true));
  menu.Items.Add("Képfelbontás és monitorbeállítások…",null,(_,_)=>SelectPage("Output monitor"));
  menu.Items.Add("Output monitor bezárása",null,(_,_)=>outputMonitor?.Close());menu.Items.Add(new ToolStripSeparator());
  var auto=new ToolStripMenuItem("Indításkor automatikus megnyitás a kiválasztott kijelzőn"){CheckOnClick=true,Checked=appSettings.OutputMonitorAutoStart};
  auto.CheckedChanged+=(_,_)=>{appSettings.OutputMonitorAutoStart=auto.Checked;appSettings.Save();};menu.Items.Add(auto);
  // Disposal is queued with BeginInvoke so the menu is not disposed while its own Closed event is
  // still being raised.
  menu.Closed+=(_,_)=>{if(!IsDisposed)BeginInvoke(menu.Dispose);};
  menu.Show(button,new Point(0,button.Height));
 }
 private void BuildRuntimePage()
 {
  var page=Page("Lejátszás / Vezérlés");page.Controls.Add(Properties(project.Performance));var bar=Toolbar();
  // Applying rebuilds all pages, which also replaces this page and its controls.
  bar.Controls.Add(Button("Beállítások alkalmazása",async()=>{await ApplyAsync();BuildPages();}));
  performanceLabel=new(){Dock=DockStyle.Bottom,Height=100,Padding=new(10),AutoEllipsis=true};page.Controls.Add(performanceLabel);
  page.Controls.Add(Note("GPU és videópuffer. A fényvezérlő pult fogadását az Art-Net bemenet, a kijelző képét az Output monitor oldalon állíthatja."));
  // The input, output and web remote pages are rebuilt every time this page is built.
  page.Controls.Add(bar);BuildRemoteInputPage();BuildOutputSettingsPage();BuildWebRemotePage();
 }
 private void BuildRemoteInputPage()
 {
  var page=Page("Art-Net bemenet");var grid=Properties(project.RemoteControl);page.Controls.Add(grid);var bar=Toolbar();
  var adapters=new ComboBox{Width=420,DropDownStyle=ComboBoxStyle.DropDownList};var active=NetworkAdapters.GetActive();adapters.Items.AddRange(active.Cast<object>().ToArray());
  // Preselects the adapter whose address equals the network settings' local IP; with no match
  // nothing is selected, and applying then leaves NetworkSettings.LocalIp as it was.
  for(var index=0;index<active.Length;index++)if(active[index].Address==project.NetworkSettings.LocalIp)adapters.SelectedIndex=index;
  bar.Controls.Add(new Label{Text="Fogadó hálózati adapter:",AutoSize=true,Padding=new(0,8,0,0)});bar.Controls.Add(adapters);
  bar.Controls.Add(Button("Bemenet alkalmazása",async()=>{if(adapters.SelectedItem is NetworkAdapter adapter)project.NetworkSettings.LocalIp=adapter.Address;await ApplyAsync();}));
  var patch=new Label{Dock=DockStyle.Top,AutoSize=true,Padding=new(10)};
  // Recomputed after every grid edit; the next line builds the same text once for the initial
  // display.
  grid.PropertyValueChanged+=(_,_)=>patch.Text="Fogadás: UDP 0.0.0.0:"+ArtNetPacket.Port+", hálózat "+project.NetworkSettings.LocalIp+"\nLokális / kézi teszt: 127.0.0.1:"+ArtNetPacket.Port+" (ArtNet, cue "+project.RemoteControl.StartChannel+"+howCue−1, "+(project.RemoteControl.StartChannel+3)+"+show=blackout)";
  patch.Text="Fogadás: UDP 0.0.0.0:"+ArtNetPacket.Port+", hálózat "+project.NetworkSettings.LocalIp+"\nLokális / kézi teszt: 127.0.0.1:"+ArtNetPacket.Port+" (ArtNet, cue "+project.RemoteControl.StartChannel+"+howCue−1, "+(project.RemoteControl.StartChannel+3)+"+show=blackout)";
  var shows=new ComboBox{Width=260,DropDownStyle=ComboBoxStyle.DropDownList};shows.Items.AddRange(project.Shows.Cast<object>().ToArray());
  // Clamps the stored index into range, e.g. showIndex 5 with three shows selects index 2; with no
  // shows nothing is selected and showIndex is untouched.
  if(shows.Items.Count>0)shows.SelectedIndex=Math.Clamp(showIndex,0,shows.Items.Count-1);
  // Writes the shared showIndex field, which the scheduler also overwrites when it starts a row.
  shows.SelectedIndexChanged+=(_,_)=>showIndex=shows.SelectedIndex;var showBar=Toolbar();
  showBar.Controls.Add(new Label{Text="Vezérelt show (a rács aktív show-ja):",AutoSize=true,Padding=new(0,8,0,0)});showBar.Controls.Add(shows);
  remoteStatus=new(){Dock=DockStyle.Bottom,Height=65,Padding=new(10)};page.Controls.Add(remoteStatus);page.Controls.Add(patch);page.Controls.Add(showBar);page.Controls.Add(bar);
  // Keeps the patch label at least 65 pixels tall after resizing.
  page.Resize+=(_,_)=>patch.Height=Math.Max(65,patch.Height);
 }
 private void BuildOutputSettingsPage()
 {
  var page=Page("Output monitor");var grid=Properties(project.OutputSettings.Display);page.Controls.Add(grid);var resolutions=Toolbar();
  foreach(var resolution in new[]{new Size(1280,720),new Size(1920,1080),new Size(2560,1440),new Size(3840,2160)})
  {
   // Only edits the settings object and redraws the grid; nothing reaches the engine until the
   // apply button is pressed.
   resolutions.Controls.Add(Button($"{resolution.Width} × {resolution.Height}",()=>{project.OutputSettings.Display.RenderWidth=resolution.Width;project.OutputSettings.Display.RenderHeight=resolution.Height;grid.Refresh();return Task.CompletedTask;}));
  }
  resolutions.Controls.Add(Button("Monitorbeállítások alkalmazása",async()=>{await ApplyAsync();outputMonitor?.RefreshOutput();}));
  var note=Note("OUTPUT MONITOR KÉPFELBONTÁSA • Kamera és GPU-effektek\nVálasszon felbontást fent, vagy írjon egyedi szélességet/magasságot, majd alkalmazza. Ez a program képének felbontása; a Windows kijelzőmódját nem módosítja. A kamera kért felbontását külön a Videó / Kamera oldalon állítsa. A HD kép közvetlenül a kameraképből készül, nem a LED-pixelekből. Kijelzőválasztás: felső Output monitor gomb.");
  page.Controls.Add(note);page.Controls.Add(resolutions);page.Resize+=(_,_)=>note.Height=Math.Max(130,note.Height);
  // An open monitor picks up the current settings whenever this page is rebuilt.
  outputMonitor?.RefreshOutput();
 }
 private async Task HandleRemoteAsync()
 {
  if(remoteInput is null)return;
  // Blackout is taken before the busy checks, so it takes effect even while another operation
  // runs; a negative value means nothing is pending, and 1 means on.
  var black=remoteInput.TakeBlackout();if(black>=0){blackout=black==1;PublishCommand();}
  // Returns before TakeCue, so a pending cue stays queued in remoteInput and is retried on a later
  // call instead of being lost.
  if(processingRemote||operation.CurrentCount==0)return;
  var cue=remoteInput.TakeCue();if(cue<0)return;
  processingRemote=true;
  // Blackout was already handled above, so -1 is passed to leave it alone.
  try{await ExecuteAsync(()=>ApplyRemoteCommandAsync(cue,-1));}
  finally{processingRemote=false;}
 }
 private async Task ApplyRemoteCommandAsync(int cue,int black)
 {
  if(black>=0)blackout=black==1;
  // Remote cue numbers are 1-based: cue 3 launches board index 2, while cue 0 or a negative cue
  // only republishes the command state.
  if(cue>0)await LaunchBoardCueAsync(cue-1,false);
  PublishCommand();log.Write("Info",$"Art-Net vezérlés: cue {cue}, blackout {blackout}");
 }
 private async Task RuntimeSmokeAsync(string directory)
 {
  // Precondition: both editors must start in blind mode, or the isolation checks below would prove
  // nothing.
  if(effectsLive||videosLive)throw new InvalidOperationException("A szerkesztők nem BLIND módban indulnak.");
  await MediaScrollSmokeAsync();
  var frame=new PixelColor[engine.Mapping.Width*engine.Mapping.Height];
  SelectPage("Effektek");
  liveEffect=new(){EffectType="SolidColor",Parameters=new SolidColorParameters{PrimaryColor="0000FF",Brightness=1}};
  Play(PlaybackMode.Effect);Pause();await WaitColorAsync(c=>c.B==255&&c.R==0);
  effectsLive=false;videosLive=false;liveEffect=new(){EffectType="SolidColor",Parameters=new SolidColorParameters{PrimaryColor="FF0000",Brightness=1}};
  // A red blind edit must leave the output blue while the editor's own preview turns red.
  EffectEdited(select:true);await Task.Delay(150);await WaitColorAsync(c=>c.B==255&&c.R==0);
  var blindFrame=new PixelColor[frame.Length];editorEngine!.CopyPreview(blindFrame);
  if(blindFrame[0].R!=255||blindFrame[0].B!=0)throw new InvalidOperationException("A blind effekt előnézete nem különült el.");
  SelectPage("Videó / Kamera");liveVideo=project.Videos[0];VideoEdited(select:true);PauseEditor(video:true,stop:true);
  await WaitColorAsync(c=>c.B==255&&c.R==0);
  // Zero brightness is applied as a blind edit, so the live video output must stay red; the
  // brightness is then restored and taken live.
  Play(PlaybackMode.Video);await WaitColorAsync(c=>c.R>100);var savedBrightness=liveVideo.Brightness;liveVideo.Brightness=0;VideoEdited(select:false);
  await Task.Delay(150);await WaitColorAsync(c=>c.R>100);liveVideo.Brightness=savedBrightness;videosLive=true;VideoEdited(select:true);
  if(editorPreviews.Any(preview=>!ReferenceEquals(preview.BoundEngine,engine)))throw new InvalidOperationException("A LIVE videó előnézete nem használja a közös lejátszót.");
  videosLive=false;UpdateEditorPreview();
  remoteInput=new("127.0.0.1",new RemoteControlSettings(),0);
  using(var sender=new UdpClient())
  {
   // Sends to the socket's actual bound endpoint, read back from the client, on loopback.
   await sender.SendAsync(ArtNetPacket.Dmx(32767,1,[0,1,1,255]),(System.Net.IPEndPoint)remoteInput.Socket.Client.LocalEndPoint!);
   // Waits up to three seconds for the packet to be counted before handling it.
   var until=DateTime.UtcNow.AddSeconds(3);while(remoteInput.Packets==0&&DateTime.UtcNow<until)await Task.Delay(10);
   await HandleRemoteAsync();await WaitColorAsync(c=>c==default);
   // The test runs while holding the operation gate, so the handled packet must black out the
   // output yet leave cue 1 still queued.
   if(remoteInput.TakeCue()!=1)throw new InvalidOperationException("A remote cue nem várta meg az aktuális műveletet.");
  }
  await remoteInput.DisposeAsync();remoteInput=null;
  // A cue sent together with blackout on must not clear the blackout; the next call turns it off
  // and expects visible output again.
  await ApplyRemoteCommandAsync(1,1);await WaitColorAsync(c=>c==default);
  if(!blackout)throw new InvalidOperationException("A remote cue feloldotta a blackoutot.");
  await ApplyRemoteCommandAsync(-1,0);await WaitColorAsync(c=>c.R>80||c.G>80||c.B>80);
  using(var monitor=new OutputMonitor(()=>engine,Screen.AllScreens.Last())){
   // Reading Handle forces window creation; the engine must advance more than one frame within 300
   // ms, which shows the monitor did not stall it.
   _=monitor.Handle;var beforeMonitor=engine.FrameVersion;monitor.RefreshOutput();await Task.Delay(300);if(engine.FrameVersion<=beforeMonitor+1)throw new InvalidOperationException("A monitor inicializálása megállította a műsormotort.");monitor.RefreshOutput();
   using var bitmap=new Bitmap(monitor.Width,monitor.Height);monitor.DrawWithChildren(bitmap,new(0,0,bitmap.Width,bitmap.Height));bitmap.Save(Path.Combine(directory,"Output-monitor.png"));
  }
  effectsLive=false;videosLive=false;editorStopped=false;editorPlaying=true;
  liveEffect=Clone(project.Effects[0]);Play(PlaybackMode.Effect);SelectPage("Cue rács");
  await File.WriteAllTextAsync(Path.Combine(directory,"runtime-test.txt"),"Blind effect and video edit isolation OK; explicit TAKE and shared LIVE video OK; remote cue/blackout bridge OK; output monitor rendered. Displays: "+string.Join(", ",Screen.AllScreens.Select(s=>$"{s.DeviceName} {s.Bounds}")));
 }
 /// <summary>
 /// Waits until the first pixel of the main engine's preview meets the condition, or throws.
 /// </summary>
 private Task WaitColorAsync(Func<PixelColor,bool> condition)=>new PreviewSeparationProbe{owner=this,frame=new PixelColor[engine!.Mapping.Width*engine.Mapping.Height]}.WaitForFrameAsync(condition);
 /// <summary>
 /// Clearing scheduler stops further ticks; the status label is only touched while it still exists.
 /// </summary>
 private void DisarmSchedule(){scheduler=null;if(scheduleStatus is not null&&!scheduleStatus.IsDisposed)scheduleStatus.Text="Időzítő KI";}
 private async Task TickScheduleAsync()
 {
  // A tick is skipped, not queued, while no schedule is armed, a tick is still running, or the
  // operation gate is held.
  if(scheduler is null||scheduleBusy||operation.CurrentCount==0)return;
  scheduleBusy=true;
  try
  {
   // Receives both wall-clock time and the monotonic elapsed seconds of the schedule clock.
   var action=scheduler.Tick(DateTime.Now,scheduleClock.Elapsed.TotalSeconds);
   if(action.StartRow>=0)
   {
    var row=armedSchedule![action.StartRow];
    var index=project.Shows.FindIndex(show=>show.Id==row.ShowId);
    // A row whose show was deleted throws, and the catch below then disarms the whole schedule.
    if(index<0)throw new ArgumentException("Az időzített Cue-lista már nem létezik.");
    await operation.WaitAsync();scheduleDispatch=true;
    // The scheduled show becomes the active show and its first cue is launched; the dispatch flag
    // is raised only for this call.
    try{showIndex=index;await LaunchBoardCueAsync(0,clearBlackout:false);}
    finally{scheduleDispatch=false;operation.Release();}
   }
   else if(action.Stop)
   {
    scheduleDispatch=true;
    try{Stop();}finally{scheduleDispatch=false;}
   }
   // Checked again because the schedule can be disarmed while the launch is awaited; the active
   // row is shown 1-based.
   if(scheduleStatus is not null&&!scheduleStatus.IsDisposed&&scheduler is not null)
    scheduleStatus.Text="Időzítő BE • "+DateTime.Now.ToString("HH:mm:ss")+" • "+(scheduler.ActiveRow>=0?"Futó sor: "+(scheduler.ActiveRow+1):"Várakozás a következő indításra");
  }
  catch(Exception exception)
  {
   // Any failure disarms the schedule, reports the message and logs the full exception.
   DisarmSchedule();Report("Időzítés: "+exception.Message);log.Write("Error",exception.ToString());
  }
  finally{scheduleBusy=false;}
 }
}
