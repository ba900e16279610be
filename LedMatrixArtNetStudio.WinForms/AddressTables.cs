/*
 * Turns a StudioProject into report data: a per-port DataTable, a per-universe DataTable, a text
 * wiring plan, and semicolon-separated CSV from any DataView. Controllers with a Node are reported
 * from their enabled node outputs through NodeConfiguration.Source. All other controllers are
 * reported from the project's port mappings and strips. Each generator only reads the project and
 * builds a fresh result, so the calls can be made in any order.
 */
using System.Data;
using System.Globalization;
using System.Text;
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.WinForms;
public static class AddressTables
{
    /// <summary>
    /// Columns are added in the given order, so each Rows.Add call below must pass its values in
    /// exactly that order and count.
    /// </summary>
    static DataTable Table(params (string Name,Type T)[] columns){DataTable t=new(); foreach(var c in columns)t.Columns.Add(c.Name,c.T); return t;}
    public static DataTable Ports(StudioProject p)
    {
        var t=Table(("Controller",typeof(string)),("Controller IP",typeof(string)),("Controller kezdő universe",typeof(int)),("Port",typeof(int)),("Szalag",typeof(int)),("Szegmens",typeof(int)),("Első szalagpixel",typeof(int)),("Utolsó szalagpixel",typeof(int)),("Pixelszám",typeof(int)),("Portkapacitás",typeof(int)),("Szabad pixel",typeof(int)),("Universe kezdete",typeof(int)),("Universe vége",typeof(int)),("DMX kezdete",typeof(int)),("DMX vége",typeof(int)),("Színmód",typeof(string)),("Színsorrend",typeof(string)),("Driver IC",typeof(string)),("Irány",typeof(string)),("Megjegyzés",typeof(string)));
        foreach(var m in p.Mappings)
        {
            // List.Find returns null for a dangling controller or strip id, and the next check
            // then drops that mapping instead of throwing.
            var controller=p.Controllers.Find(c=>c.Id==m.ControllerId); var strip=p.Strips.Find(s=>s.Id==m.StripId);
            if(controller==null||strip==null||m.PixelCount<=0||controller.ChannelsPerUniverse<4||controller.Node!=null)continue;
            var first=MappingEngine.Address(controller,m,strip.ColorMode,0);
            var last=MappingEngine.Address(controller,m,strip.ColorMode,m.PixelCount-1);
            // Pixel numbers are shown one-based: StripPixelStart 0 with 200 pixels gives 1 to 200.
            // The DMX end is the last pixel's start channel plus (int)ColorMode, used as channels
            // per pixel, minus one.
            t.Rows.Add(controller.Name,controller.IpAddress,controller.StartUniverse,m.Port,strip.Number,m.Segment,m.StripPixelStart+1,m.StripPixelStart+m.PixelCount,m.PixelCount,controller.Capacity(strip.ColorMode),controller.Capacity(strip.ColorMode)-m.PixelCount,first.DisplayUniverse,first.DisplayUniverse+controller.UniversesPerPort-1,first.DmxChannel,last.DmxChannel+(int)strip.ColorMode-1,strip.ColorMode.ToString(),strip.ColorOrder,strip.IcType,m.Direction==PixelDirection.Reverse?"Szemből / csökkenő pixel":"Folytatólagos / növekvő pixel",strip.Notes);
        }
        foreach(var controller in p.Controllers.Where(c=>c.Node!=null))
            foreach(var source in controller.Node!.Config.Outputs.Where(o=>o.Enabled))
            {
                var rendered=NodeConfiguration.Source(controller.Node.Config,source);
                // The mapping found here only supplies the strip number; without a match the strip
                // column shows 0.
                var m=NodeMapping(p,controller,rendered); var strip=p.Strips.Find(s=>s.Id==m?.StripId);
                // Node outputs are always listed as RGB starting at DMX channel 1, and the end is
                // the channel reached in the last universe: for 200 logical pixels, (199 % 170) *
                // 3 + 3 = 90.
                t.Rows.Add(controller.Name,controller.IpAddress,controller.StartUniverse,source.Index+1,strip?.Number??0,1,1,source.LogicalPixelCount,source.LogicalPixelCount,source.LogicalPixelCount,0,rendered.StartPortAddress,rendered.StartPortAddress+rendered.UniverseCount-1,1,((rendered.LogicalPixelCount-1)%170)*3+3,"RGB","RGB (wire)",source.LedProtocol,source.Reverse?"Fordított (node)":"Előre (node)",$"{source.PhysicalPixelCount} fizikai / group {source.LedsPerLogicalPixel}; {source.MappingMode}; fizikai {source.ColorOrder}");
            }
        return t;
    }
    public static DataTable Universes(StudioProject p)
    {
        var t=Table(("Controller",typeof(string)),("Port",typeof(int)),("Universe",typeof(int)),("Art-Net wire universe",typeof(int)),("DMX kezdete",typeof(int)),("DMX vége",typeof(int)),("Első szalagpixel",typeof(int)),("Utolsó szalagpixel",typeof(int)),("Használt csatorna",typeof(int)),("Szabad csatorna",typeof(int)));
        foreach(var c in p.Controllers)
        {
            if(c.Node!=null)
            {
                foreach(var output in c.Node.Config.Outputs.Where(o=>o.Enabled))
                {
                    var rendered=NodeConfiguration.Source(c.Node.Config,output);
                    for(int u=0;u<rendered.UniverseCount;u++)
                    {
                        // Each universe takes at most 170 three-channel pixels. With 200 pixels,
                        // universe 0 uses 170, universe 1 uses 30 and any later one uses 0.
                        int used=Math.Clamp(Math.Min(rendered.LogicalPixelCount,output.LogicalPixelCount)-u*170,0,170);
                        int wire=rendered.StartPortAddress+u;
                        // For node outputs the universe and wire columns hold the same number. An
                        // unused universe gets 0 for its DMX start and its pixel range.
                        t.Rows.Add(c.Name,output.Index+1,wire,wire,used>0?1:0,used*3,used==0?0:u*170+1,used==0?0:u*170+used,used*3,512-used*3);
                    }
                }
                continue;
            }
            // Controllers with out-of-range sizes are skipped. The long cast keeps the product
            // from overflowing, and the 32768 cap bounds how many rows are generated.
            if(c.UniversesPerPort<1||c.UniversesPerPort>32768||c.PortCount<1||c.PortCount>1024||c.ChannelsPerUniverse<4||(long)c.UniversesPerPort*c.PortCount>32768)continue;
            for(int port=1;port<=c.PortCount;port++)
            {
                var m=p.Mappings.Find(cx=>cx.ControllerId==c.Id&&cx.Port==port); var strip=m==null?null:p.Strips.Find(s=>s.Id==m.StripId);
                for(int u=0;u<c.UniversesPerPort;u++)
                {
                    // Channels per pixel come from the strip's colour mode, or 3 when the port has
                    // no strip. per is the number of whole pixels that fit in one universe.
                    int ch=strip is null?3:(int)strip.ColorMode; int per=c.ChannelsPerUniverse/ch; int used=m==null?0:Math.Clamp(m.PixelCount-u*per,0,per);
                    // Universes run on consecutively across ports: StartUniverse 1, 2 per port,
                    // port 3 and u=1 give 1+4+1=6. The wire column subtracts DisplayBase.
                    int uni=c.StartUniverse+(port-1)*c.UniversesPerPort+u;
                    // Reverse mappings count down from the strip end. With start 0, 200 pixels and
                    // 170 per universe, universe 0 covers 200–31 and universe 1 covers 30–1.
                    // Forward mappings give 1–170, then 171–200.
                    int first=used==0?0:m.Direction==PixelDirection.Reverse?m.StripPixelStart+m.PixelCount-u*per:m.StripPixelStart+u*per+1;
                    int last=used==0?0:m.Direction==PixelDirection.Reverse?first-used+1:first+used-1;
                    t.Rows.Add(c.Name,port,uni,uni-c.DisplayBase,used>0?1:0,used*ch,first,last,used*ch,512-used*ch);
                }
            }
        }
        return t;
    }
    public static string Wiring(StudioProject p)
    {
        var b=new StringBuilder("BEKÖTÉSI TERV\r\nTTL/SPI jel: DAT + GND. A LED tápellátása külön rendszer.\r\nA controller kimenete nem LED-tápegység. Közös jelreferencia szükséges.\r\n\r\n");
        foreach(var c in p.Controllers)
        {
            b.AppendLine($"{c.Name.ToUpperInvariant()}   IP: {c.IpAddress}   {(c.Enabled?"Aktív":"Letiltva")}");
            if(c.Node!=null)
            {
                b.AppendLine($"  NodeId: {c.Node.NodeId}; modell: {c.Node.ExpectedModel}; config revision: {c.Node.Config.Revision}");
                foreach(var o in c.Node.Config.Outputs.Where(o=>o.Enabled))
                {
                    var r=NodeConfiguration.Source(c.Node.Config,o);
                    b.AppendLine($"  PORT {o.Index+1}: {o.PhysicalPixelCount} fizikai LED / group {o.LedsPerLogicalPixel} → {o.LogicalPixelCount} logikai pixel");
                    b.AppendLine($"    Wire {r.StartPortAddress}–{r.StartPortAddress+r.UniverseCount-1}; {o.MappingMode}; mirror forrás: {o.MirrorSourceOutput}; GPIO {o.Gpio}");
                    b.AppendLine($"    Hálózat RGB; fizikai {o.ColorOrder}; reverse={o.Reverse}; brightnessLimit={o.BrightnessLimit}. DAT + GND.");
                }
                b.AppendLine();
                continue;
            }
            foreach(var m in p.Mappings.Where(m=>m.ControllerId==c.Id))
            {
                var strip=p.Strips.Find(s=>s.Id==m.StripId);if(strip==null)continue;
                int uni=c.StartUniverse+(m.Port-1)*c.UniversesPerPort;
                b.AppendLine($"  PORT {m.Port} → S{strip.Number} / {m.Segment}. szegmens • Pixel {m.StripPixelStart+1}–{m.StripPixelStart+m.PixelCount}");
                b.AppendLine(m.Direction!=PixelDirection.Reverse?$"    Címzési irány: {m.StripPixelStart+1} → {m.StripPixelStart+m.PixelCount} (folytatólagos)":$"    Címzési irány: {m.StripPixelStart+m.PixelCount} → {m.StripPixelStart+1} (szemből)");
                b.AppendLine($"    Universe {uni}–{uni+c.UniversesPerPort-1} • Wire {uni-c.DisplayBase}–{uni-c.DisplayBase+c.UniversesPerPort-1} • {strip.ColorOrder} • {strip.IcType}");
                b.AppendLine($"    Szabad: {c.Capacity(strip.ColorMode)-m.PixelCount} pixel — másik szalaghoz nem használható. DAT + GND.");
            }
            b.AppendLine();
        }
        return b.ToString();
    }
    /// <summary>
    /// Ports are one-based and output indexes zero-based, hence Port-1. A mapping matches when some
    /// output at that index has the rendered source's start address and logical pixel count.
    /// </summary>
    static PortMapping? NodeMapping(StudioProject p,Controller c,NodeOutputConfig source)=>p.Mappings.FirstOrDefault(m=>m.ControllerId==c.Id&&c.Node!.Config.Outputs.Any(o=>o.Index==m.Port-1&&o.StartPortAddress==source.StartPortAddress&&o.LogicalPixelCount==source.LogicalPixelCount));
    public static string Csv(DataView view)
    {
        var b=new StringBuilder();
        // Rows follow the view's sort and filter, while the columns come from the underlying
        // table.
        b.AppendLine(string.Join(';',view.Table!.Columns.Cast<DataColumn>().Select(c=>Csv(c.ColumnName))));
        foreach(DataRowView row in view)b.AppendLine(string.Join(';',view.Table!.Columns.Cast<DataColumn>().Select(c=>Csv(row[c.ColumnName]))));
        return b.ToString();
    }
    internal static string Csv(object? v)
    {
        // Values are formatted with the invariant culture and always quoted, with inner quotes
        // doubled. Only string values that start with =, +, - or @ get a leading apostrophe, so
        // negative numbers stay numeric.
        string s=Convert.ToString(v,CultureInfo.InvariantCulture)??""; if(s.Length>0&&"=+-@".Contains(s[0])&&v is string)s="'"+s; return "\""+s.Replace("\"","\"\"")+"\"";
    }
}
