/*
 * Renders library tiles as custom WinForms controls and draws three design-sheet bitmaps for LED
 * surfaces. ClipTile paints a thumbnail, a caption, a detail line and a border, and starts a copy
 * drag once the pointer moves far enough. Effect thumbnails come from rendering one frame of the
 * effect into a 160×90 pixel buffer, encoded as PNG and cached for the whole process.
 * DesignDrawings projects a surface mesh with its strip runs and data-direction arrows, sketches
 * front and side structure views, and draws a fixed wiring and power diagram. Each drawing returns
 * a new Bitmap that the caller must dispose.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;
public sealed class ClipTile:Control{
 /// <summary>
 /// Shared by every tile and keyed by effect type plus serialized parameters. ConcurrentDictionary
 /// allows concurrent reads and writes, and the whole cache is emptied once it holds 128 entries.
 /// </summary>
 static readonly ConcurrentDictionary<string,byte[]> effectThumbnails=new();
 Image? thumbnail;
 public bool IsLive{get;set;}public bool Active{get;set;}public string Caption{get;set;}="";public string Detail{get;set;}="";public ClipDragData? DragData{get;set;}
 /// <summary>
 /// Press position and button are recorded so a drag can be detected, and so the Click that follows
 /// a drag or a right press can be suppressed.
 /// </summary>
 Point down;bool dragged;MouseButtons downButton;
 public ClipTile(){Size=new Size(172,140);Margin=new Padding(6);DoubleBuffered=true;BackColor=Color.FromArgb(27,35,48);ForeColor=Color.White;Cursor=Cursors.Hand;TabStop=true;}
 /// <summary>
 /// Disposes the old image first, so an empty string or bad data leaves no thumbnail and the
 /// placeholder is painted. Copying into a new Bitmap frees it from the stream. Invalid base64
 /// (FormatException) or invalid image bytes (ArgumentException) are swallowed.
 /// </summary>
 public void SetThumbnail(string base64){thumbnail?.Dispose();thumbnail=null;if(base64.Length==0)return;try{using var ms=new MemoryStream(Convert.FromBase64String(base64));using var image=Image.FromStream(ms);thumbnail=new Bitmap(image);}catch(ArgumentException){}catch(FormatException){}}
 public void SetEffectThumbnail(EffectPreset preset)
 {
  // The PNG comes from the shared cache when the preset was rendered before. The old thumbnail is
  // disposed only after the new one decodes.
  var png=EffectThumbnail(preset);
  using var ms=new MemoryStream(png);using var image=Image.FromStream(ms);
  thumbnail?.Dispose();thumbnail=new Bitmap(image);
 }
 public static byte[] EffectThumbnail(EffectPreset preset)
 {
  // Presets with the same type and the same serialized parameters share one entry, so equal
  // presets render only once.
  var key=preset.EffectType+JsonSerializer.Serialize(preset.Parameters,ProjectStorage.Options);
  if(effectThumbnails.TryGetValue(key,out var cached))return cached;
  const int width=160,height=90;
  var pixels=new PixelColor[width*height];
  // Only one frame is rendered, taken 0.75 s into the effect, as a still preview.
  EffectLibrary.Create(preset.EffectType).Render(TimeSpan.FromSeconds(.75),pixels,new EffectContext(width,height,preset.Parameters));
  using var bitmap=new Bitmap(width,height);
  // The pixel buffer is row-major (index y*width+x), and every output pixel is fully opaque.
  for(int y=0;y<height;y++)for(int x=0;x<width;x++){var pixel=pixels[y*width+x];bitmap.SetPixel(x,y,Color.FromArgb(pixel.R,pixel.G,pixel.B));}
  using var output=new MemoryStream();bitmap.Save(output,System.Drawing.Imaging.ImageFormat.Png);
  // When 128 entries are reached the cache is cleared entirely rather than evicting single
  // entries, so the next lookups all re-render.
  if(effectThumbnails.Count>=128)effectThumbnails.Clear();
  var png=output.ToArray();
  effectThumbnails[key]=png;
  return png;
 }
 protected override void OnPaint(PaintEventArgs e)
 {
  base.OnPaint(e);var g=e.Graphics;
  // The image is stretched into a box 12 px narrower than the tile and 83 px tall; the default 172
  // px tile gives 160×83.
  if(thumbnail!=null)g.DrawImage(thumbnail,new Rectangle(6,6,Width-12,83));
  else{using var brush=new SolidBrush(Color.FromArgb(42,75,98));g.FillRectangle(brush,6,6,Width-12,83);TextRenderer.DrawText(g,IsLive?"ÉLŐ BEMENET":"NINCS BÉLYEGKÉP",Font,new Rectangle(6,25,Width-12,30),Color.LightSkyBlue,TextFormatFlags.HorizontalCenter);}
  TextRenderer.DrawText(g,Caption,Font,new Rectangle(7,93,Width-14,21),ForeColor,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter);
  using var smallFont=new Font(Font.FontFamily,8F);TextRenderer.DrawText(g,Detail,smallFont,new Rectangle(7,116,Width-14,18),Color.LightSteelBlue,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter);
  // Active tiles get a 3 px green border; others get a 1 px grey one.
  using var border=new Pen(Active?Color.LimeGreen:Color.FromArgb(65,80,100),Active?3:1);g.DrawRectangle(border,1,1,Width-3,Height-3);
 }
 protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);down=e.Location;downButton=e.Button;dragged=false;Focus();}
 /// <summary>
 /// Dragging starts when the Manhattan distance exceeds 8 px; a move of 5 right and 4 down (9)
 /// starts it. DoDragDrop runs the drag loop, and dragged stays true so the following Click is
 /// ignored.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(e.Button==MouseButtons.Left&&DragData!=null&&!dragged&&Math.Abs(e.X-down.X)+Math.Abs(e.Y-down.Y)>8){dragged=true;DoDragDrop(DragData,DragDropEffects.Copy|DragDropEffects.Move);}}
 protected override void OnClick(EventArgs e){if(!dragged&&downButton!=MouseButtons.Right)base.OnClick(e);}
 protected override void Dispose(bool disposing){if(disposing)thumbnail?.Dispose();base.Dispose(disposing);}
}
public static class DesignDrawings
{
 public static Bitmap Geometry(SurfacePlan plan,int width=1100,int height=650)
 {
  var bmp=new Bitmap(width,height);using var g=Graphics.FromImage(bmp);g.Clear(Color.White);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
  using var font=new Font("Arial",16);using var small=new Font("Arial",13);
  var mesh=SpatialMesh.Create(plan.Surface,32,16);
  var bounds=SpatialMesh.Bounds([mesh]);
  // Vertices are shifted to the bounds midpoint so the rotation pivots around the centre of the
  // surface.
  var center=(bounds.Min+bounds.Max)/2;
  // With System.Numerics row vectors, the Y rotation is applied before the X tilt.
  var matrix=Matrix4x4.CreateRotationY(-.65f)*Matrix4x4.CreateRotationX(.25f);
  var projected=mesh.Vertices.Select(v=>Vector3.Transform(v.Position-center,matrix)).ToArray();
  float minX=projected.Min(v=>v.X),maxX=projected.Max(v=>v.X),minY=projected.Min(v=>v.Y),maxY=projected.Max(v=>v.Y);
  // Fits the projection inside fixed margins, and the .1 floor prevents division by zero on flat
  // extents. At width 1100 there are 970 px available, so a 4.85 m span gives 200 px per metre.
  float scale=Math.Min((width-130)/Math.Max(.1f,maxX-minX),(height-140)/Math.Max(.1f,maxY-minY));
  // Y is flipped because screen Y grows downward; 65 and 75 are the left and top margins.
  var transform=(Vector3 v)=>{v=Vector3.Transform(v-center,matrix);return new PointF(65+(v.X-minX)*scale,75+(maxY-v.Y)*scale);};
  using var faint=new Pen(Color.FromArgb(205,214,224));
  // Only the A–B edge of every fourth triangle is drawn, giving a sparse wireframe.
  foreach(var tri in mesh.Triangles.Where((_,i)=>i%4==0))
  {var a=transform(mesh.Vertices[tri.A].Position);var b=transform(mesh.Vertices[tri.B].Position);g.DrawLine(faint,a,b);}
  // Thins the drawn runs to about 150 using integer division. With 450 runs the step is 3; with
  // 299 runs the step is 1 and every run is drawn.
  foreach(var run in plan.Runs.Where((_,i)=>i%Math.Max(1,plan.Runs.Length/150)==0))
  {
   using var pen=new Pen(Color.FromArgb(25+run.Index*37%160,65+run.Index*17%140,90+run.Index*11%140),2);
   // Points are thinned the same way to roughly 512 per run.
   var pts=run.Points.Where((_,i)=>i%Math.Max(1,run.Points.Length/512)==0).Select(transform).ToArray();
   // Reversal applies only when exactly one output feeds the run and that output is flagged
   // Reverse. Runs with several outputs are marked in the next loop.
   bool reverse=plan.Outputs.Count(o=>o.Run==run.Index)==1&&plan.Outputs.Single(o=>o.Run==run.Index).Reverse;
   if(reverse)Array.Reverse(pts);
   if(pts.Length>1)g.DrawLines(pen,pts);
   // The arrow sits about one third along the run and needs at least two points; its tail is
   // clamped to index 0.
   int arrowAt=Math.Min(pts.Length-1,Math.Max(1,pts.Length/3));
   if(arrowAt>0){using var arrow=new Pen(pen.Color,3){CustomEndCap=new System.Drawing.Drawing2D.AdjustableArrowCap(4,5)};g.DrawLine(arrow,pts[Math.Max(0,arrowAt-5)],pts[arrowAt]);}
   // Start dots and labels appear only for runs with index 12 or below. The start is the last
   // point when the run is reversed.
   if(run.Index<=12){var s=transform(reverse?run.Points[^1]:run.Points[0]);g.FillEllipse(Brushes.Black,s.X-3,s.Y-3,6,6);g.DrawString("S"+run.Index,small,Brushes.Black,s);}
  }
  // Runs fed by more than one output get a marker at their last point and an arrow at two thirds
  // pointing back toward the start. This loop ignores the thinning above, so these markers always
  // appear.
  foreach(var r in plan.Runs.Where(r=>plan.Outputs.Count(o=>o.Run==r.Index)>1))
  {
   var f=transform(r.Points[^1]);g.FillEllipse(Brushes.Firebrick,f.X-4,f.Y-4,8,8);g.DrawString($"S{r.Index} FORD",small,Brushes.Firebrick,f);
   int mark=r.Points.Length*2/3;using var reverseArrow=new Pen(Color.Firebrick,3){CustomEndCap=new System.Drawing.Drawing2D.AdjustableArrowCap(4,5)};g.DrawLine(reverseArrow,transform(r.Points[Math.Min(r.Points.Length-1,mark+5)]),transform(r.Points[mark]));
  }
  g.DrawString(plan.Surface.Name+" – geometria és szalagvezetés",font,Brushes.Black,20,16);
  g.DrawString($"Pont: adatirány kezdete • Nyíl: adatirány • {plan.Runs.Length} út • {plan.Length:F2} m • {plan.Pixels:N0} LED",small,Brushes.Black,20,height-54);
  g.DrawString("Szemléltető vetület; a teljes vágási és kimeneti lista a táblázatokban. Méretek méterben.",small,Brushes.DimGray,20,height-30);
  return bmp;
 }
 public static Bitmap Structure(SurfacePlan plan,DesignSettings d,int width=1100,int height=650)
 {
  var bmp=new Bitmap(width,height);using var g=Graphics.FromImage(bmp);g.Clear(Color.White);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using var font=new Font("Arial",16);using var small=new Font("Arial",13);
  using var pen=new Pen(Color.DarkSlateBlue,3);using var frame=new Pen(Color.SteelBlue);using var brace=new Pen(Color.OrangeRed,2){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash};
  g.DrawString(plan.Surface.Name+" – szerkezeti elrendezési vázlat (nem statikai terv)",font,Brushes.Black,20,16);
  // Without structure data only a notice is drawn and the bitmap is returned early.
  var s=plan.Structure;if(s==null){g.DrawString("Ehhez az alakzathoz egyedi tartó- és rögzítési terv szükséges.",font,Brushes.Black,30,90);return bmp;}
  // The horizontal extent covers the guys on both sides, so they stay inside the front view.
  double horizontalWidth=Math.Max(s.Width,s.GuyRun*2);
  double scale=Math.Min(430/Math.Max(.1,horizontalWidth),360/Math.Max(.1,s.Height));
  float cx=270,floor=440;
  var shape=plan.Surface;PointF Point(double x,double y)=>new(cx+(float)(x*scale),floor-(float)(y*scale));
  // 257 samples of i/256 cover the surface parameter from 0 through 1 inclusive, so the outline is
  // closed at both ends.
  var outline=Enumerable.Range(0,257).Select(i=>{var v=SpatialGeometry.Scaled(shape,SpatialGeometry.SurfacePoint(shape,i/256.0,0));return Point(v.X,v.Y);}).ToArray();
  g.DrawLines(pen,outline);
  g.DrawLine(Pens.Gray,20,floor,width-20,floor);
  // Guys run from the crown at (0, Height) to ground points GuyRun either side of centre.
  g.DrawLine(brace,Point(0,s.Height),Point(-s.GuyRun,0));
  g.DrawLine(brace,Point(0,s.Height),Point(s.GuyRun,0));
  foreach(var sign in new[]{-1,1})
  {var basePoint=Point(sign*s.GuyRun,0);g.FillRectangle(Brushes.OrangeRed,basePoint.X-5,basePoint.Y-4,10,9);}
  g.DrawString($"Szélesség {s.Width:F2} m • korona {s.Height:F2} m",small,Brushes.Black,25,465);
  g.DrawString($"Kikötés {d.GuyAngle:F1}° • oldalirányú kifutás {s.GuyRun:F2} m",small,Brushes.Black,25,490);
  g.DrawString($"Egy kikötő {s.GuyLength:F2} m + végkötés / feszítő ráhagyás",small,Brushes.Black,25,515);
  float leftX=580,rightX=width-35,topY=100;
  var raftFrames=Enumerable.Range(0,s.MainFrames).Select(i=>i*s.Depth/Math.Max(1,s.MainFrames-1));
  // For example, a depth of 10 m with 3 m spacing gives 4 bays at 2.5 m each. Positions are
  // rounded to 6 places so Distinct drops rib lines that coincide with main frames.
  int ribBays=(int)Math.Ceiling(s.Depth/d.BraceSpacing);
  var raftRibs=Enumerable.Range(0,ribBays+1).Select(i=>i*s.Depth/ribBays);
  foreach(double distance in raftFrames.Concat(raftRibs).Select(v=>Math.Round(v,6)).Distinct())
  {float x=leftX+(rightX-leftX)*(float)(distance/s.Depth);g.DrawLine(frame,x,topY,x,floor);}
  // Main frames are redrawn with the heavier pen on top of the thin lines.
  for(int f=0;f<s.MainFrames;f++){float x=leftX+(rightX-leftX)*f/Math.Max(1,s.MainFrames-1);g.DrawLine(pen,x,topY,x,floor);}
  // Rails are spread evenly over 300 px; the Max keeps a single rail from dividing by zero.
  for(int r=0;r<d.Rails;r++){float y=topY+300f*r/Math.Max(1,d.Rails-1);g.DrawLine(frame,leftX,y,rightX,y);}
  g.DrawString($"Oldalnézet: {s.Depth:F2} m",small,Brushes.Black,leftX,60);
  g.DrawString($"{s.MainFrames} főkeret • osztás {s.MainSpacing:F2} m",small,Brushes.Black,leftX,465);
  g.DrawString($"{s.Ribs} ívhely összesen • köztes osztás ≤ {d.BraceSpacing:F2} m",small,Brushes.Black,leftX,490);
  g.DrawString($"{d.Rails} hosszanti rúd • {s.RailPieces} főtámasz-közi szakasz",small,Brushes.Black,leftX,515);
  g.DrawString("A vázlat nem méretez ívet, csomópontot, alapot vagy horgonyt. A talprögzítés külön szükséges.",small,Brushes.Firebrick,20,height-65);
  g.DrawString("Nincs statikai minősítés. Anyag-, szelvény-, talaj-, szél-, hó- és kötésadatok szükségesek.",small,Brushes.Firebrick,20,height-36);return bmp;
 }
 /// <summary>
 /// Draws a fixed diagram with no inputs: blue arrows follow the data path and red arrows the power
 /// path.
 /// </summary>
 public static Bitmap Wiring(int width=1100,int height=600)
 {
  var bmp=new Bitmap(width,height);using var g=Graphics.FromImage(bmp);g.Clear(Color.White);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
  using var font=new Font("Arial",18);using var small=new Font("Arial",15);using var pen=new Pen(Color.SteelBlue,3){CustomEndCap=new System.Drawing.Drawing2D.AdjustableArrowCap(5,5)};
  using var red=new Pen(Color.IndianRed,3){CustomEndCap=new System.Drawing.Drawing2D.AdjustableArrowCap(5,5)};
  // Boxes are always 65 px tall, and text wraps inside an 8 px inset.
  void Box(string text,int x,int y,int w)
  {g.DrawRectangle(Pens.Gray,x,y,w,65);g.DrawString(text,font,Brushes.Black,new RectangleF(x+8,y+4,w-16,60));}
  Box("Show PC / Art-Net",20,35,220);Box("Vezérlő / port",335,35,220);Box("LED: DIN → DOUT",710,35,330);
  g.DrawLine(pen,240,65,335,65);g.DrawLine(pen,555,65,710,65);
  Box("Gyártó szerinti SELV DC tápegység",20,205,280);Box("DC ágankénti védelem / elosztás",380,205,270);Box("Betáplálási szakaszok",750,205,290);
  // The vertical red arrow runs from the feed-section box up into the LED box.
  g.DrawLine(red,300,235,380,235);g.DrawLine(red,650,235,750,235);g.DrawLine(red,900,205,900,100);
  g.DrawString("Adatjel referencia / GND: a vezérlő és LED gyártói bekötése szerint.",small,Brushes.Black,new RectangleF(25,320,width-50,65));
  g.DrawString("Eltérő tápegységek pozitív kimeneteit ne párhuzamosítsa gyártói engedély nélkül. Polarítás és adatirány ellenőrzendő.",small,Brushes.Black,new RectangleF(25,400,width-50,65));
  g.DrawString("A védelem névleges értékét a vezeték terhelhetősége, zárlati védelem és a gyártói adatok alapján kell kiválasztani.",small,Brushes.Black,new RectangleF(25,480,width-50,90));
  return bmp;
 }
}
