/*
 * Renders strip effects into a framebuffer. Equalizer bars and random chases are computed per
 * pixel from a repeatable hash of time step, strip and seed. Snakes follow grid routes that are
 * built once, cached until the grid size or snake settings change, and then sampled by time step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.Effects;
public sealed class StripEffect(string name) : IEffect {
 public string Name => name;EffectParameters? owner;PixelColor[] palette = [];PixelColor primary,secondary;(int x,int y)[][] paths=[],foods=[];(int,int,int,int,int,bool) pathKey;
 /// <summary>
 /// Mixes step, strip and seed into a repeatable value in [0,1), using the top 53 bits.
 /// </summary>
 static double Hash(long step,int strip,int seed){
  ulong z=unchecked((ulong)step*0x9E3779B97F4A7C15ul+(uint)strip*0xBF58476D1CE4E5B9ul+(uint)seed);
  z=(z^(z>>30))*unchecked(0xBF58476D1CE4E5B9ul);z=(z^(z>>27))*unchecked(0x94D049BB133111EBul);return((z^(z>>31))>>11)/(double)(1ul<<53);
 }
 static double Mod(double n)=> n-Math.Floor(n);
 PixelColor Color(double position,EffectParameters p)=>p.UsePalette&&palette.Length>0?MotionField.PaletteColor(palette,position,false):PixelColor.Lerp(primary,secondary,Math.Clamp(position,0,1));
 public void Render(TimeSpan time,System.Span<PixelColor> target,EffectContext context){
  // The palette is parsed again only when a different parameter object arrives, while both colors
  // are parsed every frame.
  var p=context.Parameters;if(!ReferenceEquals(owner,p)){owner=p;palette=p.Palette.Select(EffectLibrary.ParseColor).ToArray();}
  primary=EffectLibrary.ParseColor(p.PrimaryColor);secondary=EffectLibrary.ParseColor(p.SecondaryColor);target.Clear();
  double t=MotionField.AnimationTime(time.TotalSeconds,p);
  if(p is RandomSnakeParameters snake){RenderSnake(t,target,context,snake);return;}
  // Without index arrays, layout is row-major, so with width 10, pixel 23 is strip 2 at position
  // 3/9.
  for(int i=0;i<target.Length;i++){ int strip=context.StripIndices?[ i] ?? i/context.Width;double position=context.StripPositions?[ i] ?? (double)(i%context.Width)/Math.Max(1,context.Width-1);
   if(p.TravelDirection is MotionDirection.RightToLeft or MotionDirection.BottomToTop)position=1-position;
   if(p is EqualizerParameters eq){
    // Smoothstep easing, so phase 2.25 gives step 2 and blend 0.15625 toward step 3's level.
    double phase=t/eq.ChangeSeconds;long step=(long)Math.Floor(phase);double blend=Mod(phase);blend=blend*blend*(3-2*blend);
    double level=eq.MinimumLevel+(eq.MaximumLevel-eq.MinimumLevel)*(Hash(step,strip,eq.Seed)*(1-blend)+Hash(step+1,strip,eq.Seed)*blend);
    // Center maps both ends to 1 and the middle to 0, so bars grow outward from the middle.
    double local=eq.Side switch{EqualizerSide.End=>1-position,EqualizerSide.Center=>Math.Abs(position*2-1),_=>position};
    if(local<level)target[i]=Color(local,p).Scale(p.Brightness);
   } else if(p is RandomChaseParameters chase){
    // Each strip gets a fixed speed within 1±SpeedVariation and a hashed start offset, so strips
    // run out of phase.
    double speed=1+chase.SpeedVariation*(Hash(1,strip,chase.Seed)*2-1),cycle=t/chase.CycleSeconds*speed+Hash(2,strip,chase.Seed);
    long index=(long)Math.Floor(cycle);bool reversed=Hash(index,strip,chase.Seed+17)<.5;
    // Age is the distance behind the head, wrapped to [0,1), and brightness fades linearly to zero
    // at TailLength.
    double age=Mod(Mod(cycle)-(reversed?1-position:position));
    if(age<chase.TailLength)target[i]=Color(Hash(index,strip,chase.Seed+37),p).Scale(p.Brightness*(1-age/chase.TailLength));
   }
  }
 }
 void RenderSnake(double time,Span<PixelColor> target,EffectContext c,RandomSnakeParameters p){
  const int RouteLength=4096;
  // Ping-pongs over the route: 5000 maps to 8192-5000=3192, so playback reverses instead of
  // jumping.
  int HeadIndex(long value){int n=(int)ModIndex(value,2*RouteLength);return n<=RouteLength?n:2*RouteLength-n;}
  // Ceiling division, so width 30 with cell 4 gives 8 columns.
  int gw=(c.Width+p.CellSize-1)/p.CellSize,gh=(c.Height+p.CellSize-1)/p.CellSize;
  if(paths.Length==0||pathKey!=(gw,gh,p.Seed,p.Count,p.Length,p.NokiaStyle)){
   pathKey=(gw,gh,p.Seed,p.Count,p.Length,p.NokiaStyle);paths=new (int,int)[p.Count][];foods=new (int,int)[p.Count][];Span<(int,int)> candidates=stackalloc (int,int)[4];
   for(int n=0;n<p.Count;n++){var path=paths[n]=new (int,int)[RouteLength+1];var food=foods[n]=new (int,int)[RouteLength+1];
    path[0]=n==0?(gw/2,gh/2):((int)(Hash(n,1,p.Seed)*gw),(int)(Hash(n,2,p.Seed)*gh));
    var recent=new Queue<(int,int)>();var occupied=new HashSet<(int,int)>();recent.Enqueue(path[0]);occupied.Add(path[0]);var foodTarget=(0,0);
    for(int s=1;s<path.Length;s++){var h=path[s-1];
     if(s==1||h==foodTarget){
      // Scans cells from a hashed start to the first free one; if every cell is taken, the last
      // cell scanned is kept.
      int start=(int)(Hash(s,n,p.Seed+71)*gw*gh);for(int i=0;i<gw*gh;i++){int value=(start+i)%(gw*gh);foodTarget=(value%gw,value/gw);if(!occupied.Contains(foodTarget))break;}
     }
     if(recent.Count>=p.Length)occupied.Remove(recent.Dequeue());
     int m=0;
     if(h.Item1>0)candidates[m++]=(h.Item1-1,h.Item2);
     if(h.Item1+1<gw)candidates[m++]=(h.Item1+1,h.Item2);
     if(h.Item2>0)candidates[m++]=(h.Item1,h.Item2-1);
     if(h.Item2+1<gh)candidates[m++]=(h.Item1,h.Item2+1);
     // Swap-remove while walking backward keeps the moved entries already checked.
     if(p.NokiaStyle){for(int i=m-1;i>=0;i--)if(occupied.Contains(candidates[i]))candidates[i]=candidates[--m];}
     else if(m>1&&s>1)for(int i=0;i<m;i++)if(candidates[i]==path[s-2]){candidates[i]=candidates[--m];break;}
     // A trapped snake stays put and its body is forgotten.
     if(m==0){path[s]=h;recent.Clear();occupied.Clear();}else{
      int chosen=Math.Min(m-1,(int)(Hash(s,n,p.Seed)*m));
      // Greedy Manhattan step toward food, and a tie keeps the hashed choice.
      if(p.NokiaStyle) for(int i=0;i<m;i++)if(Math.Abs(candidates[i].Item1-foodTarget.Item1)+Math.Abs(candidates[i].Item2-foodTarget.Item2)<Math.Abs(candidates[chosen].Item1-foodTarget.Item1)+Math.Abs(candidates[chosen].Item2-foodTarget.Item2))chosen=i;
      path[s]=candidates[chosen];
     }
     recent.Enqueue(path[s]);occupied.Add(path[s]);food[s]=foodTarget;
    }
    // The loop starts at 1, so index 0 borrows the first target.
    food[0]=food[1];
   }
  }
  long step=(long)Math.Floor(time*p.StepsPerSecond);
  // Draws from tail (k=Length-1) to head (k=0), so the head overwrites; Nokia adds k=-1 for food
  // at the current step.
  for(int n=0;n<p.Count;n++)for(int offset=p.NokiaStyle?1:0,k=p.Length-1;k>=-offset;k--){
   int h=HeadIndex(step-Math.Max(0,k));(int x,int y)=k>=0?paths[n][h]:foods[n][h];
   if(p.TravelDirection==MotionDirection.RightToLeft)x=gw-1-x;
   if(p.TravelDirection==MotionDirection.BottomToTop)y=gh-1-y;
   // Several snakes are colored one per snake, and a single snake is colored along its body.
   double position=p.Count>1?(double)n/(p.Count-1):(double)Math.Max(0,k)/Math.Max(1,p.Length-1);
   var color=(k<0?secondary:Color(position,p)).Scale(p.Brightness*(p.NokiaStyle?1:1-(double)k/(p.Length+1)));
   // Centers a Thickness-sized square in its cell, clipped to the frame below.
   int size=p.Thickness,sx=x*p.CellSize+(p.CellSize-size)/2,sy=y*p.CellSize+(p.CellSize-size)/2;
   for(int yy=Math.Max(0,sy);yy<Math.Min(c.Height,sy+size);yy++)for(int xx=Math.Max(0,sx);xx<Math.Min(c.Width,sx+size);xx++)target[yy*c.Width+xx]=color;
  }
 }
 /// <summary>
 /// Keeps the result non-negative, so -1 gives 8191 and HeadIndex turns that into 1.
 /// </summary>
 static long ModIndex(long n,int size)=>((n%size)+size)%size;
}
