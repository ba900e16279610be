/*
 * Renders the built-in procedural effects pixel by pixel. Each pixel gets normalised and
 * pixel-space coordinates, a MotionField animation time, optional palette colours and a strip
 * phase. The EffectKind switch then picks its colour, and a global brightness scale is applied
 * last.
 */
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.Effects;
public sealed class ProceduralEffect:IEffect
{
 /// <summary>
 /// Palette cache tied to the parameters instance it was parsed from; Render re-parses only when
 /// that reference changes.
 /// </summary>
 private readonly EffectKind kind;private EffectParameters? paletteOwner;private PixelColor[] palette=[];
 public ProceduralEffect(EffectKind kind){this.kind=kind;}public string Name=>kind.ToString();
 /// <summary>
 /// Deterministic integer hash mapped to [0,1]. It gives per-pixel and per-strip randomness that
 /// stays the same between frames.
 /// </summary>
 private static double Hash(int value){unchecked{uint x=(uint)(value*747796405+2891336453u);x=((x>>((int)(x>>28)+4))^x)*277803737u;x=(x>>22)^x;return x/4294967295.0;}}
 /// <summary>
 /// Non-negative modulo for positive b, for example Mod(-1,5)=4, so scrolled positions wrap instead
 /// of going negative.
 /// </summary>
 private static double Mod(double a,double b)=>(a%b+b)%b;
 public void Render(TimeSpan time,Span<PixelColor> framebuffer,EffectContext context)
 {
  var p=context.Parameters;
 double animationTime=MotionField.AnimationTime(time.TotalSeconds,p);if(!ReferenceEquals(paletteOwner,p)){palette=p.Palette.Select(EffectLibrary.ParseColor).ToArray();paletteOwner=p;}
 // Size serves as segment length and Spacing as gap, both at least 1 so the periods and divisions
 // below never reach zero.
 int size=Math.Max(1,p.Size),spacing=Math.Max(1,p.Spacing);var primary=EffectLibrary.ParseColor(p.PrimaryColor);var secondary=EffectLibrary.ParseColor(p.SecondaryColor);double brightness=Math.Clamp(p.Brightness,0,1);
 for(int i=0;i<framebuffer.Length;i++)
 {
  // Converts the row-major index to x,y. A single row sits at yNorm 0.5 so nothing divides by
  // zero. phase scrolls 30 pixels per animation second and wraps within the width.
  int x=i%context.Width,y=i/context.Width;double xNorm=(double)x/Math.Max(1,context.Width-1),yNorm=context.Height==1?.5:(double)y/(context.Height-1);double q=MotionField.Coordinate(xNorm,yNorm,p);double pos=q*Math.Max(1,context.Width-1);double phase=Mod(pos-animationTime*30,context.Width);
 // In palette mode the listed kinds use one colour for the whole frame, while the others shift it
 // along q. secondary sits half the palette away.
 if(p.UsePalette&&palette.Length>0){double colorPhase=animationTime*.1+(kind is EffectKind.SolidColor or EffectKind.Scanner or EffectKind.Pulse or EffectKind.Strobe ?0:q);primary=MotionField.PaletteColor(palette,colorPhase,true);secondary=MotionField.PaletteColor(palette,colorPhase+.5,true);}
 // Scanner strips come from StripIndices or else the row. Each strip gets a speed factor of
 // 1±StripSpeedVariation and an offset where 1.0 equals one full sweep period (2π/1.5); odd strips
 // add half a sweep when alternating. Strip positions replace pos only when a strip option is
 // active.
 double animationPhase=animationTime;if(p is ScannerParameters scannerParameters){int strip=context.StripIndices?[i]??y;animationPhase=animationTime*(1+scannerParameters.StripSpeedVariation*(Hash(strip+917)*2-1));animationPhase+=(strip*scannerParameters.StripPhase+(scannerParameters.RandomStripPhase?Hash(strip+71):0)+(scannerParameters.AlternateStrips&&strip%2!=0?.5:0))*2*Math.PI/1.5;if(context.StripPositions!=null&&(scannerParameters.StripPhase!=0||scannerParameters.AlternateStrips||scannerParameters.RandomStripPhase||scannerParameters.StripSpeedVariation!=0))pos=context.StripPositions[i]*Math.Max(1,context.Width-1);}
 // The scan head swings sinusoidally between pixel 0 and Width-1.
 double center=(Math.Sin(animationPhase*1.5)+1)*.5*(context.Width-1),distance=Math.Abs(pos-center);
 // Each kind reads its own parameter subtype and falls back to a literal default when the cast
 // fails; default is the unlit colour. For example, ColorChase with Size 3 and Spacing 2 repeats
 // every 5 pixels, the first 3 primary.
 var color=kind switch
 {
  EffectKind.SolidColor=>primary with{W=(p as SolidColorParameters)?.WhiteLevel??primary.W},
  EffectKind.RainbowSolid=>Spectrum(animationTime/Math.Max(.01,(p as RainbowSolidParameters)?.CycleSeconds??10),p),
  EffectKind.Gradient=>p.UsePalette&&palette.Length>0?MotionField.PaletteColor(palette,q,false):PixelColor.Lerp(primary,secondary,Math.Clamp(p is GradientParameters gp&&gp.Vertical?(double)y/Math.Max(1,context.Height-1):q,0,1)),
  EffectKind.Rainbow=>Spectrum(q*((p as RainbowParameters)?.Cycles??1)+animationTime*.1,p),
  EffectKind.RainbowChase=>phase<size?Spectrum(q+animationTime*((p as RainbowChaseParameters)?.HueSpeed??.2),p):default,
  EffectKind.ColorChase=>Mod(pos-animationTime*30,size+spacing)<size?primary:secondary.Scale((p as ColorChaseParameters)?.BackgroundLevel??1),
  EffectKind.TheaterChase=>Mod(pos-Math.Floor(animationTime*8),spacing+1)<((p as TheaterChaseParameters)?.LitWidth??1)?primary:default,
  EffectKind.Wipe=>q<Mod(animationTime/Math.Max(.01,(p as WipeParameters)?.CycleSeconds??4),1)?primary:secondary,
  EffectKind.Scanner=>primary.Scale(Math.Pow(Math.Max(0,1-distance/size),Math.Max(.01,(p as ScannerParameters)?.Softness??1))),
  EffectKind.Pulse=>primary.Scale((Math.Sin(animationTime*2*Math.PI*((p as PulseParameters)?.Frequency??1))+1)/2),
  EffectKind.Breathing=>primary.Scale(Math.Pow((Math.Sin(animationTime*Math.PI)+1)/2,Math.Max(.01,(p as BreathingParameters)?.Depth??2))),
  EffectKind.Twinkle=>primary.Scale(Math.Pow(Math.Max(0,Math.Sin(animationTime*(1+Hash(i))+Hash(i)*20)),8/Math.Max(.01,(p as TwinkleParameters)?.Density??1))),
  EffectKind.Sparkle=>Hash(i+(int)(animationTime*12)*193)<1.0/spacing?primary:secondary.Scale((p as SparkleParameters)?.BackgroundLevel??.05),
  EffectKind.Strobe=>Mod(animationTime*5,1)<Math.Clamp((p as StrobeParameters)?.DutyCycle??.15,0,1)?primary:default,
  EffectKind.Wave=>PixelColor.Lerp(primary,secondary,(Math.Sin(pos/size+y*((p as WaveParameters)?.RowPhase??.2)-animationTime*3)+1)/2),
  EffectKind.AlternatingColors=>p.UsePalette&&palette.Length>0?palette[(int)Mod(Math.Floor(pos/size+animationTime/Math.Max(.01,(p as AlternatingColorsParameters)?.StepSeconds??1)),palette.Length)]:(int)(pos/size+Math.Floor(animationTime/Math.Max(.01,(p as AlternatingColorsParameters)?.StepSeconds??1)))%2==0?primary:secondary,
  EffectKind.PixelChase=>phase<((p as PixelChaseParameters)?.PixelWidth??1)?primary:default,
  EffectKind.Comet=>primary.Scale(Math.Pow(Math.Max(0,1-phase/size),Math.Max(.01,(p as CometParameters)?.TailExponent??1))),
  EffectKind.RandomColor=>Spectrum(Hash((int)(pos/size)+(int)(animationTime/Math.Max(.01,(p as RandomColorParameters)?.ChangeSeconds??1))*197),p),
  _=>default};
  framebuffer[i]=color.Scale(brightness);
 }
 }
 /// <summary>
 /// The palette, wrapped, when enabled and non-empty; otherwise the full EffectLibrary hue wheel.
 /// </summary>
 private PixelColor Spectrum(double phase,EffectParameters p)=>p.UsePalette&&palette.Length>0?MotionField.PaletteColor(palette,phase,true):EffectLibrary.Hue(phase);
}
