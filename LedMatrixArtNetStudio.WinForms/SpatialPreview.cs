/*
 * Draws a 3D preview of the project's spatial surfaces with the playback image mapped onto them,
 * or the flat 512×256 source image in UV mode, and overlays the physical LEDs as dots and wiring
 * lines. Bind loads the project, engine and LED points. RefreshFrame copies a new engine frame
 * into the texture and frame buffers, and OnPaint renders from them. OnPaint also records the
 * render-bitmap and canvas sizes that the mouse handlers need to map screen pixels into renderer
 * coordinates. In placement mode, dragging edits the selected surface's offset, rotation or scale
 * in place, then UpdateScene rebuilds the meshes.
 */
using System.Drawing.Drawing2D; using System.Numerics; using LedMatrixArtNetStudio.Core; namespace LedMatrixArtNetStudio.WinForms;
public sealed class SpatialPreview:Control{
    readonly SpatialSurfaceRenderer renderer=new();
    /// <summary>
    /// texture is a row-major 512×256 image indexed y*512+x; stride is the thinning step, so only
    /// every stride-th point lands in visiblePoints.
    /// </summary>
    SpatialMesh[] meshes=[]; readonly PixelColor[] texture=new PixelColor[SpatialFrameProjection.Width*SpatialFrameProjection.Height]; SpatialPixel[] points=[],visiblePoints=[]; double yaw=-.6,pitch=.25,zoom=1,extent=1;int stride=1;
    PixelColor[] frame=[]; public string EditTool{get;set;}="Mozgatás"; public string EditAxis{get;set;}="Sík";
    readonly ContextMenuStrip editMenu=new(); readonly ToolTip tip=new();
    public SpatialViewMode ViewMode{get;set;}
    public bool UvView{get=>ViewMode==SpatialViewMode.Uv;set=>ViewMode=value?SpatialViewMode.Uv:SpatialViewMode.Image;}
    public int PointCount=>points.Length; public bool PlacementMode{get;set;} public Guid? SelectedSurface{get;set;}
    public event Action<Guid>? SurfaceSelected;
    public event Action<Guid>? SurfaceEdited;
    /// <summary>
    /// version starts at -1 so the first RefreshFrame always copies; hits holds the screen
    /// positions of the last painted LEDs in depth order, for hover lookup.
    /// </summary>
    Vector3 center; PlaybackEngine? engine; SpatialFrameProjection? draftProjection; StudioProject? project; long version=-1; Point drag; bool dragging,movingObject; (PointF P,SpatialPixel Px)[] hits=[];
    public SpatialPreview(){Dock=DockStyle.Fill;DoubleBuffered=true;BackColor=Color.FromArgb(15,20,29);ForeColor=Color.White;SetStyle(ControlStyles.ResizeRedraw,true);
    // Mouse X is scaled by renderW/Width, and Y minus the 32-pixel header by renderH/canvasH, into
    // render-bitmap pixels. With "Mozgatás" on a single axis, that axis is projected to screen and
    // the drag is dotted with it and divided by its squared screen length. If the axis is shorter
    // than 2 pixels on screen (denom<4), vertical drag drives it instead. Scaling multiplies by
    // exp((dx-dy)*.006): 100 px to the right gives about ×1.82, clamped to .01–100.
    MouseDown+=(_,e)=>{if(e.Button is not(MouseButtons.Left or MouseButtons.Right))return;if(PlacementMode&&!UvView){var picked=renderer.Pick((int)(e.X*renderW/(double)Math.Max(1,Width)),(int)((e.Y-32)*renderH/(double)Math.Max(1,canvasH)));if(picked is not null){SelectedSurface=picked;SurfaceSelected?.Invoke(picked.Value);Invalidate();}if(e.Button==MouseButtons.Right){if(picked is not null)ShowEditMenu(e.Location);return;}movingObject=picked is not null;if(!movingObject)return;} else if(e.Button!=MouseButtons.Left)return;drag=e.Location;dragging=true;Capture=true;Focus();};MouseUp+=(_,_)=>{dragging=false;movingObject=false;Capture=false;};MouseWheel+=(_,e)=>{zoom=Math.Clamp(zoom*(e.Delta>0?1.15:1/1.15),.2,8);Invalidate();};MouseMove+=(_,e)=>{if(dragging&&movingObject){if(project?.SpatialScene.Surfaces.FirstOrDefault(s=>s.Id==SelectedSurface)is{} surface){float dx=e.X-drag.X,dy=e.Y-drag.Y;if(EditTool=="Mozgatás"){Vector3 delta=renderer.ScreenDelta(dx*renderW/Math.Max(1,Width),dy*renderH/Math.Max(1,canvasH));if(EditAxis!="Sík"){Vector3 axis=EditAxis=="X"?Vector3.UnitX:EditAxis=="Y"?Vector3.UnitY:Vector3.UnitZ;var o=renderer.Project(Vector3.Zero);var a=renderer.Project(axis);double sx=(a.U-o.U)*Width/renderW,sy=(a.V-o.V)*canvasH/renderH,denom=sx*sx+sy*sy;delta=axis*(float)(denom<4?-dy*.01:(dx*sx+dy*sy)/denom);}surface.OffsetX+=delta.X;surface.OffsetY+=delta.Y;surface.OffsetZ+=delta.Z;} else if(EditTool=="Forgatás"){double d=(dx-dy)*.5;if(EditAxis=="X")surface.RotationX+=d;else if(EditAxis=="Z")surface.RotationZ+=d;else surface.RotationY+=d;} else{double f=Math.Exp((dx-dy)*.006);if(EditAxis is "X"or"Sík")surface.ScaleX=Math.Clamp(surface.ScaleX*f,.01,100);if(EditAxis is "Y"or"Sík")surface.ScaleY=Math.Clamp(surface.ScaleY*f,.01,100);if(EditAxis is "Z"or"Sík")surface.ScaleZ=Math.Clamp(surface.ScaleZ*f,.01,100);}drag=e.Location;UpdateScene();SurfaceEdited?.Invoke(surface.Id);return;}}
        // Without a picked surface, dragging orbits the camera at .01 per pixel. Pitch stays
        // inside ±1.5.
        if(dragging){yaw+=(e.X-drag.X)*.01;pitch=Math.Clamp(pitch+(e.Y-drag.Y)*.01,-1.5,1.5);drag=e.Location;Invalidate();return;}
        // The nearest painted LED counts only within 10 px on both axes. The tooltip shows LED,
        // logical pixel and DMX channel as 1-based numbers and adds the routing line only when the
        // engine maps that strip pixel.
        var hover=hits.OrderBy(h=>Math.Pow(h.P.X-e.X,2)+Math.Pow(h.P.Y-e.Y,2)).FirstOrDefault();if(hits.Length==0||Math.Abs(hover.P.X-e.X)>10||Math.Abs(hover.P.Y-e.Y)>10){tip.SetToolTip(this,"");return;}var p=hover.Px;var route=engine?.Mapping.Routes.Where(r=>r.StripId==p.StripId&&r.LogicalPixel==p.LogicalPixel).Select(r=>(PixelRoute?)r).FirstOrDefault();string routeLine=route is null?"":$"\n{engine!.Mapping.Universes[route.Value.UniverseIndex].Controller.Name} / P{route.Value.Port} / wire U{engine.Mapping.Universes[route.Value.UniverseIndex].WireUniverse} / DMX {route.Value.ChannelOffset+1}";tip.SetToolTip(this,$"{project?.Strips.Find(s=>s.Id==p.StripId)?.Name} • LED {p.PhysicalPixel+1} • logikai pixel {p.LogicalPixel+1}{(p.Mirror?" • mirror":"")}\nX {p.Position.X:F3} / Y {p.Position.Y:F3} / Z {p.Position.Z:F3} m{routeLine}");};}
    /// <summary>
    /// Written by OnPaint. Until the first paint they stay 1, so early mouse events map onto a 1×1
    /// canvas.
    /// </summary>
    int renderW=1,renderH=1,canvasH=1;
    /// <summary>
    /// The menu is built once on first use and reused afterwards, with each item's Tag tuple
    /// re-checking the current tool and axis. Only "Forgatás" lacks a "Sík" entry.
    /// </summary>
    void ShowEditMenu(Point position){if(editMenu.Items.Count>0){foreach(ToolStripMenuItem tool in editMenu.Items)foreach(ToolStripMenuItem axis in tool.DropDownItems)if(axis.Tag is (string t,string a))axis.Checked=EditTool==t&&EditAxis==a;editMenu.Show(this,position);return;}string[]tools=["Mozgatás","Forgatás","Nyújtás"];foreach(var tool in tools){var menu=new ToolStripMenuItem(tool);string[]axes=tool=="Forgatás"?["X","Y","Z"]:["Sík","X","Y","Z"];foreach(var axis in axes){ToolStripMenuItem item=new(axis=="Sík"?(tool=="Nyújtás"?"Összes tengely":"Képernyő síkja"):$"{axis} tengely"){Checked=EditTool==tool&&EditAxis==axis};item.Tag=(tool,axis);item.Click+=(_,_)=>{EditTool=tool;EditAxis=axis;Invalidate();};menu.DropDownItems.Add(item);}editMenu.Items.Add(menu);}editMenu.Show(this,position);}
    /// <summary>
    /// Rebuilds meshes from the scene and empties the LED point and hit lists. With fit, the view
    /// also re-centres on the bounding box, with extent at least .01.
    /// </summary>
    public void UpdateScene(bool fit=false){if(project is null)return;meshes=SpatialMesh.Scene(project.SpatialScene);points=[];visiblePoints=[];hits=[];if(fit&&meshes.Length>0){var b=SpatialMesh.Bounds(meshes);center=(b.Min+b.Max)/2;extent=Math.Max(.01,(b.Max-b.Min).Length());}Invalidate();}
    /// <summary>
    /// Restores the same camera defaults as the field initialisers and re-centres on the mesh
    /// bounds.
    /// </summary>
    public void Fit(){if(meshes.Length>0){var b=SpatialMesh.Bounds(meshes);center=(b.Min+b.Max)/2;extent=Math.Max(.01,(b.Max-b.Min).Length());}zoom=1;yaw=-.6;pitch=.25;Invalidate();}
    /// <summary>
    /// Without playback, the texture becomes a gradient: red runs from 40 at x=0 to 210 at x=511.
    /// The stride keeps at most about 12000 drawn points: 30000 points give ceil(2.5)=3, so every
    /// third point is kept.
    /// </summary>
    public void Bind(StudioProject p,PlaybackEngine playback,SpatialFrameProjection? projection=null){project=p;engine=playback;draftProjection=projection;points=(projection??playback?.Spatial)?.Pixels??[];meshes=SpatialMesh.Scene(p.SpatialScene);if(playback is null)for(int y=0;y<SpatialFrameProjection.Height;y++)for(int x=0;x<SpatialFrameProjection.Width;x++)texture[y*SpatialFrameProjection.Width+x]=new((byte)(40+x*170/511),(byte)(60+y*150/255),180,0);frame=playback is null?[]:new PixelColor[playback.Mapping.Width*playback.Mapping.Height];stride=Math.Max(1,(int)Math.Ceiling(points.Length/12000.0));visiblePoints=points.Where((_,i)=>i%stride==0).ToArray();if(meshes.Length>0){var vertices=meshes.SelectMany(m=>m.Vertices);var min=new Vector3(float.MaxValue);var max=new Vector3(float.MinValue);foreach(var v in vertices){min=Vector3.Min(min,v.Position);max=Vector3.Max(max,v.Position);}center=(min+max)/2;extent=Math.Max(.01,(max-min).Length());}version=-1;RefreshFrame();Invalidate();}
    /// <summary>
    /// Skips the copy when the engine's frame version is unchanged or the control is hidden. The
    /// draft projection is applied after the engine copy, so it overwrites those values.
    /// </summary>
    public void RefreshFrame(){if(engine is null||!Visible||engine.FrameVersion==version)return;engine.CopySpatialFrame(frame,texture);draftProjection?.Apply(texture,frame);version=engine.FrameVersion;Invalidate();}
    /// <summary>
    /// The canvas starts 32 px down and is Height-65 tall. The render bitmap is capped at 720×540:
    /// a 1440-wide control with canvasH 1080 gives scale .5 and a 720×540 render, stretched back
    /// with bilinear filtering.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;if(meshes.Length==0){g.DrawString("Térbeli elrendezés: adjon hozzá alakzatot és rendeljen hozzá szalagokat.",Font,Brushes.LightSlateGray,16,24);return;}int canvasH=Math.Max(1,Height-65);double scale=Math.Min(1,Math.Min(720.0/Math.Max(1,Width),540.0/canvasH));int bw=Math.Max(1,(int)Math.Round(Width*scale)),bh=Math.Max(1,(int)Math.Round(canvasH*scale));renderW=bw;renderH=bh;this.canvasH=canvasH;var projected=new List<(PointF P,SpatialPixel Px,float D)>();if(!UvView){var rendered=renderer.Render(meshes,texture,bw,bh,center,extent,yaw,pitch,zoom,ViewMode==SpatialViewMode.Leds);g.InterpolationMode=InterpolationMode.Bilinear;g.DrawImage(rendered,new Rectangle(0,32,Width,canvasH));} else {using Bitmap sourceImage=new(SpatialFrameProjection.Width,SpatialFrameProjection.Height);for(int y=0;y<SpatialFrameProjection.Height;y++)for(int x=0;x<SpatialFrameProjection.Width;x++){var c=texture[y*SpatialFrameProjection.Width+x];sourceImage.SetPixel(x,y,Color.FromArgb(Math.Min(255,c.R+c.W),Math.Min(255,c.G+c.W),Math.Min(255,c.B+c.W)));}g.DrawImage(sourceImage,new Rectangle(30,35,Math.Max(1,Width-60),Math.Max(1,Height-95)));}
        // Inside-mounted points facing the camera (Facing>0) and invisible points are culled
        // outside UV mode. Sorting by ascending depth fixes the draw order and the hits order.
        foreach(var p in visiblePoints){if(!UvView&&project?.SpatialScene.Surfaces.FirstOrDefault(s=>s.Id==p.SurfaceId)?.MountSide==MountSide.Inside&&renderer.Facing(p.Normal)>0)continue;if(!UvView&&!renderer.Visible(p.Position))continue;var q=UvView?new PointF(30+(float)p.U*Math.Max(1,Width-60),35+(float)p.V*Math.Max(1,Height-95)):new PointF(renderer.Project(p.Position).U*Width/bw,32+renderer.Project(p.Position).V*canvasH/bh);projected.Add((q,p,renderer.Project(p.Position).Z));}projected.Sort((a,b)=>a.D.CompareTo(b.D));hits=projected.Select(p=>(p.P,p.Px)).ToArray();using var line=new Pen(Color.FromArgb(35,90,120),1);
        // Wiring lines join consecutive physical pixels of one surface path when the gap is within
        // stride, so thinned strips stay connected. In UV mode, U jumps over .5 are not joined.
        if(ViewMode==SpatialViewMode.Leds)foreach(var group in projected.GroupBy(p=>(p.Px.SurfaceId,p.Px.PathKey))){var ordered=group.OrderBy(p=>p.Px.PhysicalPixel).ToArray();for(int i=1;i<ordered.Length;i++)if(ordered[i].Px.PhysicalPixel-ordered[i-1].Px.PhysicalPixel<=stride&&(!UvView||Math.Abs(ordered[i].Px.U-ordered[i-1].Px.U)<.5))g.DrawLine(line,ordered[i-1].P,ordered[i].P);}
        // An out-of-range VirtualIndex gets a fixed blue when there is no engine, otherwise black.
        // The white channel is added to each of RGB, then everything is scaled by the point's
        // brightness.
        if(ViewMode!=SpatialViewMode.Image)foreach(var item in projected){var c=item.Px.VirtualIndex>=0&&item.Px.VirtualIndex<frame.Length?frame[item.Px.VirtualIndex]:engine is null?new PixelColor(30,160,230,0):new(); double a=item.Px.Brightness/255.0;using var b=new SolidBrush(Color.FromArgb((int)(Math.Min(255,c.R+c.W)*a),(int)(Math.Min(255,c.G+c.W)*a),(int)(Math.Min(255,c.B+c.W)*a)));float s=points.Length<3000?2.8f:1.8f;g.FillEllipse(b,item.P.X-s,item.P.Y-s,s*2,s*2);}
        // The header names the view mode and LED count and flags a thinned preview.
        g.DrawString($"{(UvView?"Lejátszó képe és UV mintavétel":ViewMode==SpatialViewMode.Image?"Kép a térbeli felületen":"Fizikai LED-szalagok")} • {points.Length:N0} fizikai LED{(stride>1?" • ritkított előnézet":"")}",Font,Brushes.White,12,10);
        // The gizmo starts at the centroid of the selected mesh's vertices, with each axis drawn
        // 13% of the scene extent long and mapped through the same render-to-screen scaling as the
        // mouse.
        if(PlacementMode&&SelectedSurface is {} selected&&project?.SpatialScene.Surfaces.FirstOrDefault(s=>s.Id==selected) is {}surface&&!UvView){var m=meshes.First(m=>m.SurfaceId==selected);var vertices=m.Vertices;var originPoint=vertices.Aggregate(Vector3.Zero,(a,v)=>a+v.Position)/vertices.Length;PointF toScreen(Vector3 v){var q=renderer.Project(v);return new(q.U*Width/renderW,32+q.V*canvasH/renderH);}var o=toScreen(originPoint);foreach(var(a,color,label) in new[]{(Vector3.UnitX,Color.OrangeRed,"X"),(Vector3.UnitY,Color.LimeGreen,"Y"),(Vector3.UnitZ,Color.DeepSkyBlue,"Z")}){using var axisPen=new Pen(color,3);var t=toScreen(originPoint+a*(float)(extent*.13));g.DrawLine(axisPen,o,t);using var brush=new SolidBrush(color);g.DrawString(label,Font,brush,t);}g.DrawString($"{surface.Name} • {EditTool} / {EditAxis}",Font,Brushes.Gold,12,35);}
        // The footer hint changes with placement mode.
        g.DrawString(PlacementMode?"Bal gomb: kijelölés és húzás • Jobb gomb: tengely / forgatás / nyújtás":"Bal gomb: kamera forgatása • Görgő: nagyítás • Rámutatás: LED és cím",Font,Brushes.LightSlateGray,12,Height-28);}
    /// <summary>
    /// The tooltip, menu and renderer are owned here and released only on explicit disposal.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){tip.Dispose();editMenu.Dispose();renderer.Dispose();}base.Dispose(disposing);}
}

/// <summary>What the preview draws: the image on the surfaces, the flat source image with its UV samples, or the physical LED strips.</summary>
public enum SpatialViewMode { Image, Uv, Leds }
