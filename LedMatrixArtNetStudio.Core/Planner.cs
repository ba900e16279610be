/*
 * Converts a planner JSON export into a new studio project. Import checks the envelope, pairs each
 * entry of "objects" with the "geometry" entry at the same index, and validates that geometry. It
 * then turns every LED route into a strip, a spatial binding and a layout slot, auto-maps
 * controllers and adds a preview effect with a cue. Compile later walks those same routes, in
 * binding order, to place each physical LED in world space and link it to a frame pixel. Compile
 * therefore expects the bindings built by Import to line up one-to-one with the routes of the
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// One LED run: Pixels physical LEDs spread along the Points polyline, with every Group consecutive
/// LEDs driven as one logical pixel.
/// </summary>
public sealed class PlannerRoute
{ public int Pixels { get; set; } public int Group { get; set; } = 1; public double[][] Points { get; set; } = Array.Empty<double[]>(); }
public sealed class PlannerGeometry
{
    public double[][] Vertices { get; set; }=Array.Empty<double[]>();
    public int[][] Triangles { get; set; }=Array.Empty<int[]>();
    public PlannerRoute[] Routes { get; set; }=Array.Empty<PlannerRoute>();
    public JsonElement[] Structure { get; set; }=Array.Empty<JsonElement>();
    /// <summary>
    /// Throws InvalidDataException on the first broken rule. Null arrays and null routes are
    /// rejected first, so the size checks after them never meet null. The LED total is summed as
    /// long so that it cannot overflow before the 2,000,000 limit is tested.
    /// </summary>
    public void Validate()
    {
        if (Vertices==null||Triangles==null||Routes==null||Structure==null||Routes.Any(r=>r==null||r.Points==null)) throw new InvalidDataException("Hiányos importált geometria.");
        // Each vertex has exactly 5 numbers, and every triangle must be three in-range vertex
        // indices.
        if(Vertices.Length<3||Vertices.Length>100_000||Triangles.Length<1||Triangles.Length>200_000||Vertices.Any(p=>!Finite(p,5))||Triangles.Any(t=>t==null||t.Length!=3||t.Any(i=>i<0||i>=Vertices.Length))) throw new InvalidDataException("Hibás importált felületháló.");
        if(Routes.Length<1||Routes.Length>2000||Routes.Sum(r=>(long)r.Pixels)>2_000_000) throw new InvalidDataException("Hibás importált útvonalak / túl sok LED.");
        // Each route point has 8 numbers. Compile reads indices 0–2 as the position, 3–4 as the
        // u,v and 5–7 as the normal.
        foreach(var r in Routes) if(r.Pixels<1||r.Pixels>2_000_000||r.Group<1||r.Group>1000||r.Points.Length<2||r.Points.Length>262_144||r.Points.Any(p=>!Finite(p,8))) throw new InvalidDataException("Hibás importált LED-útvonal.");
    }
    /// <summary>
    /// Requires exactly count finite values. The first three must lie within ±100000 and the next
    /// two within 0..1. Any further values only need to be finite.
    /// </summary>
    internal static bool Finite(double[]p,int count)=>p!=null&&p.Length==count&&p.All(n=>Math.Abs(n)<=double.MaxValue)&&p.Take(3).All(n=>Math.Abs(n)<=100000)&&p.Skip(3).Take(2).All(n=>n>=0&&n<=1);
}
public static class PlannerExchange
{
    public const string Schema="ledstudio.planner"; public const int CadModelLimit=64;
    /// <summary>
    /// Falls back when the key is missing, is not a JSON number, or holds a non-finite value.
    /// </summary>
    static double Number(JsonElement o,string key,double fallback)=>o.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var value)&&(Math.Abs(value) <= double.MaxValue)?value:fallback;
    /// <summary>
    /// Falls back when the key is missing or its value is not a JSON string.
    /// </summary>
    static string Text(JsonElement o,string key,string fallback)=>o.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??fallback:fallback;
    public static StudioProject Import(JsonElement root)
    {
        // Needs 1 to 8 objects and a geometry array of exactly the same length, because each
        // object is paired with its geometry by index.
        if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("schema",out var schema)||schema.ValueKind!=JsonValueKind.String||schema.GetString()!=Schema||!root.TryGetProperty("version",out var version)||version.ValueKind!=JsonValueKind.Number||!version.TryGetInt32(out var number)||number!=1||!root.TryGetProperty("objects",out var objects)||objects.ValueKind!=JsonValueKind.Array||objects.GetArrayLength()<1||objects.GetArrayLength()>8||!root.TryGetProperty("geometry",out var geometry)||geometry.ValueKind!=JsonValueKind.Array||geometry.GetArrayLength()!=objects.GetArrayLength()) throw new InvalidDataException("Nem támogatott vagy hiányos webes tervezőprojekt; a Projekt mentése JSON-ba gombbal exportálja.");
        // Clone keeps the stored source usable after the caller's JsonDocument is disposed. DryRun
        // keeps the new project from sending output.
        var project=new StudioProject{Name=Text(root,"name","Webes LED-terv"),ProjectFileVersion=8,PlannerSource=root.Clone(),ImportedFromPlanner=true,SpatialScene=new SpatialScene{Enabled=true}}; project.OutputSettings.DryRun=true;
        int g=0; long offset=0,pixels=0;var jsonOptions=new JsonSerializerOptions{PropertyNameCaseInsensitive=true};
        foreach(var s in objects.EnumerateArray())
        {
            var geom=JsonSerializer.Deserialize<PlannerGeometry>(geometry[g++],jsonOptions)??throw new InvalidDataException("Hiányzó geometria."); geom.Validate();
            // The per-geometry limit from Validate is not enough here, so a running total across
            // all objects enforces the same 2,000,000 cap on the whole import.
            pixels+=geom.Routes.Sum(r=>(long)r.Pixels); if(pixels>2_000_000) throw new InvalidDataException("A LedStudio legfeljebb 2 millió fizikai LED-et fogad.");
            // IsDefined rejects numeric text such as "42", which TryParse would otherwise accept
            // as an undefined enum value.
            if(!Enum.TryParse(Text(s,"shape","cone"),true,out SurfaceShape shape)||!Enum.IsDefined(shape)) throw new InvalidDataException("Ismeretlen alakzat.");
            var projection=Enum.TryParse(Text(s,"projection","surface"),true,out SurfaceProjection p)?p:SurfaceProjection.Surface;
            // Only the exact text "inside" selects MountSide.Inside; any other value or a missing
            // key gives Outside.
            var plane=Enum.TryParse(Text(s,"plane","xy"),true,out ProjectionPlane pl)?pl:ProjectionPlane.XY;var surface=new SpatialSurface{Name=Text(s,"name","Alakzat"),Shape=shape,Projection=projection,ProjectionPlane=plane,ImportedGeometry=geom,Height=Number(s,"height",3),Circumference=Number(s,"circumference",7.7),Width=Number(s,"width",3),Depth=Number(s,"depth",4),RoofRadius=Number(s,"roof",1.5),WallHeight=Number(s,"wall",1),MountSide=Text(s,"side","outside")=="inside"?MountSide.Inside:MountSide.Outside};
            surface.Planning.Configured=false;
            project.SpatialScene.Surfaces.Add(surface);
            // The casts truncate, so a density of 59.9 becomes 59.
            int density=(int)Number(s,"density",60),channels=(int)Number(s,"channels",3);
            if(density<1||density>1000||channels!=3&&channels!=4) throw new InvalidDataException("Hibás LED-sűrűség vagy csatornaszám.");
            foreach(var r in geom.Routes)
            {
                // Rounds up so that a partly filled last group still gets a logical pixel. For
                // example, 100 LEDs in groups of 3 give 34 fixtures.
                int fixtures=(r.Pixels+r.Group-1)/r.Group;
                var strip=new LedStrip{Number=project.Strips.Count+1,Name=surface.Name+" / S"+(surface.Bindings.Count+1),PixelCount=fixtures,LedDensityPerMeter=density,ColorMode=channels==4?ColorMode.RGBW:ColorMode.RGB,ColorOrder=channels==4?"RGBW":"RGB",Notes="Webes terv: "+r.Pixels+" fizikai LED; "+r.Group+" LED/logikai pixel. Az importált útvonal őrzi a kanyart és a vetítést."};
                // Strips are laid out in one row at Y=0. Each strip's X starts where the previous
                // strip's fixtures end, so 34 and then 20 fixtures sit at X=0 and X=34.
                project.Strips.Add(strip);surface.Bindings.Add(new SpatialBinding{StripId=strip.Id});project.Layout.Add(new StripLayout{StripId=strip.Id,Name=strip.Name,X=checked((int)offset),Y=0});
                offset+=fixtures;
            }
        }
        // Controllers come from automatic mapping. They are then disabled and marked as virtual so
        // that no real output leaves until the user sets them up.
        MappingEngine.AutoMap(project);
        foreach(var controller in project.Controllers)
        {
            controller.Enabled=false;
            controller.Name="Tervező virtuális "+controller.Name;
            controller.Notes="Importálási kiosztás. A tényleges vezérlő/IP/port konfigurációt használat előtt állítsa be.";
        }
        if(root.TryGetProperty("options",out var options)&&options.ValueKind==JsonValueKind.Object)
        {
            project.SpatialScene.SharedProjection=options.TryGetProperty("sharedProjection",out var sh)&&sh.ValueKind==JsonValueKind.True;
            // Maps planner effect ids to studio effect type names. Any other name passes through
            // unchanged and must be accepted by the factory below.
            string eff=Text(options,"effect","rainbow"); if(eff=="rainbow")eff="Rainbow";else if(eff=="wave")eff="Wave";else if(eff=="lava")eff="Lava";else if(eff=="radar")eff="Radar";else if(eff=="polygon")eff="PolygonGrid";else if(eff=="honeycomb")eff="Honeycomb";else if(eff=="tunnel")eff="TunnelLines";else if(eff=="laser")eff="LaserLines";else if(eff=="rain")eff="RainRings";
            EffectParameters p;try{p=EffectParameterFactory.Create(eff);}catch(ArgumentException ex){throw new InvalidDataException("Ismeretlen tervezőeffekt: "+eff,ex);}
            // Brightness arrives as a percentage, so 80 becomes 0.8. A value of 2 is clamped up to
            // 0.05.
            project.Effects[0].EffectType=eff;project.Effects[0].Name=eff;project.Effects[0].Parameters=p;p.Speed=Math.Clamp(Number(options,"speed",1),0.1,3);p.Brightness=Math.Clamp(Number(options,"brightness",80)/100,.05,1);
            // An axis of "y" gives vertical travel. Any other value, "radial" included, gives
            // horizontal travel.
            if(options.TryGetProperty("effectSettings",out var es)&&es.ValueKind==JsonValueKind.Object){p.PrimaryColor=HexColor(es,"primary",p.PrimaryColor);p.SecondaryColor=HexColor(es,"secondary",p.SecondaryColor);p.Size=(int)Math.Round(Math.Clamp(Number(es,"size",8),1,64));p.Spacing=(int)Math.Round(Math.Clamp(Number(es,"spacing",8),1,64));p.Reverse=es.TryGetProperty("reverse",out var rs)&&rs.ValueKind==JsonValueKind.True;p.TravelDirection=Text(es,"axis","x")=="y"?MotionDirection.TopToBottom:MotionDirection.LeftToRight;
                // Pulse effects take the frequency directly. For Breathing and Strobe it
                // multiplies the speed that was already clamped.
                if(Text(es,"axis","x")=="radial")p.Motion=MotionShape.RadialOut;double f=Math.Clamp(Number(es,"frequency",1),.1,20);if(p is PulseParameters pulse)pulse.Frequency=f;else if(eff=="Breathing"||eff=="Strobe")p.Speed*=f;
                // The overlay text is cut to at most 160 characters.
                if(eff=="Text"){p.TextOverlay.Text=Text(es,"text","LED Studio").Substring(0,Math.Min(160,Text(es,"text","LED Studio").Length));p.TextOverlay.Color=p.PrimaryColor;p.TextOverlay.Animation=OverlayMotion.Scroll;}
                // The first 22 characters are the "data:image/png;base64," prefix. The remainder
                // is decoded only to prove it is valid base64, then stored without the prefix.
                if(eff=="Png"){var img=Text(es,"image","");if(img.Length>7000000||(img.Length>0&&!img.StartsWith("data:image/png;base64,",StringComparison.Ordinal)))throw new InvalidDataException("Érvénytelen tervező PNG.");if(img.Length>0){try{Convert.FromBase64String(img[22..]);}catch(FormatException ex){throw new InvalidDataException("Érvénytelen PNG-adat.",ex);}p.ImageOverlay.PngBase64=img[22..];p.ImageOverlay.FileName=Text(es,"imageName","Terv.png");p.ImageOverlay.Width=1;}}
            }
        }
        project.Cues.Add(new Cue{Name="Terv előnézet",SourceId=project.Effects[0].Id});project.Shows[0].CueIndices.Add(0);
        // Only errors block the import. All of their messages are joined into one exception.
        var issues=ProjectValidator.Validate(project).Where(i=>i.Severity==Severity.Error).ToArray();if(issues.Length>0)throw new InvalidDataException(string.Join("; ",issues.Select(i=>i.Message)));
        return project;
    }
    internal static Vector3 Position(double[] p)=>new((float)p[0],(float)p[1],(float)p[2]);
    internal static void Compile(SpatialSurface s,IReadOnlyDictionary<string,SpatialOutput> outputs,IReadOnlyDictionary<Guid,LedStrip> strips,IReadOnlyDictionary<Guid,StripLayout> layouts,FrameMapping mapping,List<SpatialPixel> pixels,List<SpatialSurfaceResult> summaries,(Vector3 Min,Vector3 Max) bounds,bool shared)
    {
        // start marks where this surface's pixels begin in the shared list, so the summary can
        // count only the pixels added here.
        var geometry=s.ImportedGeometry; double length=0; int start=pixels.Count;
        for(int ri=0;ri<s.Bindings.Count;ri++)
        {
            // Route ri is taken to belong to binding ri, the same order Import used to create
            // them.
            var route=geometry.Routes[ri];var binding=s.Bindings[ri];SpatialOutput output=outputs[SpatialGeometry.BindingKey(binding)];var strip=strips[binding.StripId];var layout=layouts[strip.Id];
            // cumulative[i] is the arc length from the first point to point i. The last entry is
            // the full route length.
            var cumulative=new double[route.Points.Length];for(int i=1;i<cumulative.Length;i++)cumulative[i]=cumulative[i-1]+Vector3.Distance(Position(route.Points[i-1]),Position(route.Points[i]));
            length+=cumulative[^1];int segment=1;
            for(int local=0;local<route.Pixels;local++)
            {
                // Each LED sits at the middle of its equal share of the route. With length 2 and 4
                // LEDs, the distances are 0.25, 0.75, 1.25 and 1.75. Because the distance only
                // grows, the segment pointer only moves forward.
                double distance=cumulative[^1]*(local+.5)/route.Pixels;while(segment<cumulative.Length-1&&cumulative[segment]<distance)segment++;
                // u is the fraction along the segment from segment-1 to segment. The 1e-12 floor prevents
                // division by zero on repeated points.
                double u=(distance-cumulative[segment-1])/Math.Max(1e-12,cumulative[segment]-cumulative[segment-1]);double[] a=route.Points[segment-1],b=route.Points[segment];
                double Value(int i)=>a[i]+(b[i]-a[i])*u;
                // The normal is scaled per axis, then the transformed origin is subtracted, so
                // only the direction part of ToWorld is applied and the translation cancels out.
                var model=new Vector3((float)Value(0),(float)Value(1),(float)Value(2));var world=SpatialGeometry.ToWorld(s,model); Vector3 n=SpatialGeometry.ToWorld(s,new Vector3((float)(Value(5)/(s.ScaleX*s.ScaleX)),(float)(Value(6)/(s.ScaleY*s.ScaleY)),(float)(Value(7)/(s.ScaleZ*s.ScaleZ))))-SpatialGeometry.ToWorld(s,Vector3.Zero);
                // With Group 3, LED 7 falls in group 2. A reversed output flips this, so group 0
                // maps to PixelCount-1.
                int groupIndex=local/route.Group;if(output.Reverse)groupIndex=strip.PixelCount-1-groupIndex;(int x,int y)target=layout.Position(groupIndex,strip.PixelCount);
                (double u,double v)uv=shared||s.Projection==SurfaceProjection.World?SurfaceRouting.WorldUv(world,bounds,shared?ProjectionPlane.XY:s.ProjectionPlane):(Value(3),Value(4));
                // The frame index is row-major: y*Width+x.
                pixels.Add(new SpatialPixel(s.Id,strip.Id,local,groupIndex,world,uv.u,uv.v,target.y*mapping.Width+target.x,output.Mirror,output.Brightness,SpatialGeometry.BindingKey(binding),n));
            }
        }
        summaries.Add(new SpatialSurfaceResult(s.Id,length,0,pixels.Count-start,0));
    }
    /// <summary>
    /// A leading '#' is removed, and exactly six hex digits are required. The fallback goes through
    /// the same check, and the result is upper case.
    /// </summary>
    internal static string HexColor(JsonElement o,string key,string fallback){var t=Text(o,key,fallback).TrimStart('#');if(t.Length!=6||t.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Érvénytelen effektszín.");return t.ToUpperInvariant();}
}
/// <summary>
/// Parameter set for the PolygonGrid effect. The DisplayName attributes give the labels users see
/// when editing these values.
/// </summary>
public sealed class PolygonGridParameters:EffectParameters
{
    [System.ComponentModel.DisplayName("Vászon képaránya")] public double CanvasAspect{get;set;}=1.6;
    [System.ComponentModel.DisplayName("Cellaméret (képmagasság aránya)")] public double CellSize{get;set;}=0.4;
    [System.ComponentModel.DisplayName("Szabálytalanság (0–0,45)")] public double Irregularity{get;set;}=0.25;
    [System.ComponentModel.DisplayName("Alakváltozás mértéke (0–0,45)")] public double MorphDepth{get;set;}=0.32;
    [System.ComponentModel.DisplayName("Alakváltozás ciklusa (s)")] public double MorphSeconds{get;set;}=5;
    [System.ComponentModel.DisplayName("Rács forgatása (fok)")] public double GridRotation{get;set;}=0;
    [System.ComponentModel.DisplayName("Rács haladása (képmagasság/s)")] public double DriftSpeed{get;set;}=0.06;
    [System.ComponentModel.DisplayName("Vonalvastagság (cellaméret aránya)")] public double LineWidth{get;set;}=0.055;
    [System.ComponentModel.DisplayName("Fényudvar (cellaméret aránya)")] public double GlowWidth{get;set;}=0.07;
    [System.ComponentModel.DisplayName("Háttér fényereje (0–1)")] public double BackgroundLevel{get;set;}=0.5;
    [System.ComponentModel.DisplayName("Véletlen minta alapja")] public int Seed{get;set;}=17;
    /// <summary>
    /// Replaces the base class colours with this effect's own default primary and secondary
    /// colours.
    /// </summary>
    public PolygonGridParameters(){PrimaryColor="FFE5A0";SecondaryColor="009DB8";}
}
