/*
 * Central lookup for effects. It builds an effect instance from its key, holds display titles, and
 * converts hex strings and hue fractions to colours.
 */
using System.Collections.Generic;using System.Globalization;using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.Effects;
public static class EffectLibrary{
/// <summary>
/// Display titles keyed by the same effect keys that Create accepts; Create itself never reads this
/// table.
/// </summary>
public static readonly IReadOnlyDictionary<string,string>Names=new Dictionary<string,string>{["Text"]="Szöveg – önálló effekt",["Png"]="PNG / logó – önálló effekt",["Lava"]="Láva – áramló / izzó foltok",["PolygonGrid"]="Poligonrács – változó cellák (Voronoi)",["Honeycomb"]="Méhsejt – mozgó / pulzáló rács",["NokiaSnake"]="Snake – Nokia stílus",["ShapeGenerator"]="Shape generátor",["RainRings"]="Esőcseppek / hullámgyűrűk",["Radar"]="Radar",["LaserLines"]="Lézer / futó vonalak",["ZigzagLines"]="Cikkcakk futófény",["TunnelLines"]="Vonalalagút",["FootballPitch"]="Focipálya",["HockeyRink"]="Hokipálya",["Equalizer"]="Equalizer – szalagonként",["RandomChase"]="Véletlen futófény – szalagonként",["RandomSnake"]="Snake – véletlen útvonal",["Circle"]="Növekvő kör / gyűrű",["Heart"]="Szív – zoom",["Square"]="Négyzet – zoom",["FanShape"]="Legyező középről",["SpiralShape"]="Spirál középről",["RainbowSolid"]="RAINBOW – teljes színváltás",["SolidColor"]="Egyszínű",["Gradient"]="Színátmenet",["Rainbow"]="Szivárvány",["RainbowChase"]="Futó szivárvány",["ColorChase"]="Futó szín",["TheaterChase"]="Színházi futófény",["Wipe"]="Feltöltés",["Scanner"]="Pásztázó / Larson",["Pulse"]="Pulzálás",["Breathing"]="Légzés",["Twinkle"]="Pislákolás",["Sparkle"]="Szikrázás",["Strobe"]="Stroboszkóp",["Wave"]="Hullám",["AlternatingColors"]="Váltakozó színek",["PixelChase"]="Futó pixel",["Comet"]="Üstökös",["RandomColor"]="Véletlen szín"};
/// <summary>
/// Several keys share one class that receives the key to pick its variant. Any other key must name
/// an EffectKind member, otherwise Enum.Parse throws.
/// </summary>
public static IEffect Create(string name)=>name switch{"Lava"=>new LavaEffect(),"PolygonGrid"=>new PolygonGridEffect(),"Text" or "Png"=>new ContentEffect(name),"Honeycomb"=>new HoneycombEffect(),"ShapeGenerator" or "RainRings" or "Radar" or "LaserLines" or "HockeyRink" or "ZigzagLines" or "TunnelLines" or "FootballPitch"=>new GeneratorEffect(name),"Equalizer" or "RandomChase" or "RandomSnake" or "NokiaSnake"=>new StripEffect(name),"Circle" or "Heart" or "Square" or "FanShape" or "SpiralShape"=>new ShapeEffect(name),_=>new ProceduralEffect(Enum.Parse<EffectKind>(name))};
/// <summary>
/// Accepts six hex digits (RGB, white 0) or eight (RGBW) after an optional leading '#'; for example
/// "#FF8000" gives (255,128,0,0). Anything else returns the fixed fallback (255,64,0,0) instead of
/// throwing.
/// </summary>
public static PixelColor ParseColor(string value){value=value.TrimStart('#');if(!uint.TryParse(value,NumberStyles.HexNumber,null,out var hex)||value.Length!=6&&value.Length!=8)return new(255,64,0,0);return value.Length==6?new((byte)(hex>>16),(byte)(hex>>8),(byte)hex,0):new((byte)(hex>>24),(byte)(hex>>16),(byte)(hex>>8),(byte)hex);}
/// <summary>
/// Wraps h into [0,1) even when negative, scales it to six sectors and ramps one channel within the
/// sector. For example h=0.25 becomes 1.5, sector 1, x=127, y=128, giving (128,255,0,0).
/// </summary>
public static PixelColor Hue(double h){h=(h%1+1)%1*6;int s=(int)h;byte x=(byte)(255*(h-s)),y=(byte)(255-x);return s switch{0=>new PixelColor(255,x,0,0),1=>new PixelColor(y,255,0,0),2=>new PixelColor(0,255,x,0),3=>new PixelColor(0,y,255,0),4=>new PixelColor(x,0,255,0),_=>new PixelColor(255,0,y,0)};}}
