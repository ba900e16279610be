/*
 * Builds a multi-page A4 PDF report from a DesignPlan. Export walks the plan once. It writes the
 * summary tables and notes first. Each surface then starts its own pages of geometry, cut, output
 * and power tables, followed by structure estimates, and a closing wiring checklist page comes
 * last. All layout goes through the private Report class, which owns the PdfDocument, the current
 * page's XGraphics and a vertical cursor y that every drawing call advances, opening a new page
 * when content would pass the bottom limit. The Report must be disposed, and Save writes through a
 * temporary file before replacing the target.
 */
using LedMatrixArtNetStudio.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Drawing.Imaging;

namespace LedMatrixArtNetStudio.WinForms;
public static class DesignPdf
{
    public static void Export(DesignPlan plan, string path)
    {
        // PDFsharp has no fonts of its own here; the stand-in for the Windows fonts folder is set
        // once, before the first export.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new WindowsFontsFolder();
        // The Report constructor already adds the first page, so Title can draw straight away
        // without an explicit NewPage.
        using var r = new Report(); var d = plan.Settings;
        r.Title("LED Studio – kivitelezési igényterv");
        r.Text($"Készült: {DateTime.Now:yyyy.MM.dd HH:mm}. {plan.Surfaces.Length} alakzat. Az értékek a megadott bemenetekből számított becslések; a tényleges termékadatokkal ellenőrizendők.");
        r.Heading("Összesített anyag- és energiaigény");
        r.Table(["Tétel","Mennyiség / feltétel"],
        [["Geometriai szalaghossz",$"{plan.Length:F2} m"],["Fizikai LED / DMX csatorna",$"{plan.Pixels:N0} / {plan.Channels:N0}"],["Adatkimenet / vezérlő",$"{plan.Ports} / {plan.Controllers}"],["Tekercs – összhossz szerinti alsó becslés",$"{plan.Reels} × {d.ReelLength:F2} m; vágási kiosztás ellenőrizendő"],["LED DC névleges / becsült AC",$"{plan.DcWatts:F1} W / {plan.AcWatts:F1} W"],["Tápegység – teljesítmény szerinti minimum",$"{plan.Supplies} × {d.SupplyWatts:F0} W; kihasználtság {d.SupplyUtilization:P0}"],["Névleges üzem energiaigénye",$"{plan.EnergyKwh:F2} kWh / {d.Hours:F1} óra"],["DC betáplálás / egy ág legfeljebb",$"{plan.Surfaces.Sum(s=>s.PowerBranches)} ág / {plan.BranchLength:F2} m / {plan.BranchCurrent:F2} A"],["Rézkábel esése (20 °C közelítés)",$"{plan.DropPercent:F2}% – keret {d.MaxDropPercent:F2}%"],["Szerkezeti állapot","NINCS statikai igazolás; nincs automatikus megfelelt minősítés"]]);
        // The warning appears only when the drop strictly exceeds the limit; a drop equal to the
        // limit prints no warning.
        if (plan.DropPercent>d.MaxDropPercent) r.Text("FIGYELEM: a megadott kábel becsült feszültségesése meghaladja a beállított korlátot.");
        r.Heading("Számítási bemenetek és értelmezés");
        // 512 is the channel count of one DMX universe, so dividing by channels per pixel gives
        // the whole pixels that fit without a pixel crossing a universe boundary.
        r.Text($"LED: {d.Density} fizikai LED/m, {d.Channels} csatorna/pixel, {d.Group} LED/logikai pixel; kimenetenként legfeljebb {d.PixelsPerPort} fizikai LED. Vezérlő: {d.Ports} port, {d.UniversesPerController} univerzum. Univerzumonként {512/d.Channels} teljes pixel; pixel nem lépi át az univerzumhatárt.");
        r.Text($"Villamos: {d.Voltage:F1} V; {d.WattsPerMeter:F2} W/m; hatásfok {d.Efficiency:P0}. Ágkorlát {d.BranchAmps:F2} A, legnagyobb betáplálási hossz {d.InjectionLength:F2} m. Kábel: {d.CableLength:F2} m egyirányú rézvezeték, {d.CableArea:F2} mm². ΔU = 2 × 0,0175 × L × I / A. Ez csak DC vezetékesés, nem tartalmazza a szalag, csatlakozók, melegedés és tranziensek hatását, és nem igazolja a vezeték terhelhetőségét.");
        r.Text("A szalaghossz LED-osztásra felfelé kerekített. A valós vághatósági egységet és tekercsvágást gyártói adatokból kell ellenőrizni. Az összesített tekercs- és tápszám alsó mennyiségi becslés: az elkülönített ágak, elhelyezés és tartalék miatt több lehet szükséges. A vezérlők, elosztók és más berendezések fogyasztása nincs benne a LED W/m értékben.");
        // Every surface begins on a fresh page, so surface content never shares a page with the
        // summary or with another surface.
        foreach (var s in plan.Surfaces)
        {
            r.NewPage(); r.Title(s.Surface.Name);
            var surface = s.Surface;
            r.Text($"Alakzat: {ShapeName(surface.Shape)}; vezetés: {(surface.Path==SurfacePath.Spiral?"spirál":surface.Path==SurfacePath.Serpentine?"párhuzamos menetek és átkötések":"külön csíkok")}; szalagtávolság {surface.Planning.Spacing:F3} m. XYZ hely: {surface.OffsetX:F2} / {surface.OffsetY:F2} / {surface.OffsetZ:F2} m. XYZ elforgatás: {surface.RotationX:F1} / {surface.RotationY:F1} / {surface.RotationZ:F1}°. XYZ nyújtás: {surface.ScaleX:F3} / {surface.ScaleY:F3} / {surface.ScaleZ:F3}.");
            r.Text($"Alapméretek (nyújtás előtt): magasság {surface.Height:F2} m; kerület {surface.Circumference:F2} m; téglalapszélesség {surface.Width:F2} m; alagúthossz {surface.Depth:F2} m; tetősugár {surface.RoofRadius:F2} m; fal {surface.WallHeight:F2} m. Csak az adott alakzathoz tartozó méretek érvényesek.");
            r.Text($"Vetítés: {surface.Projection}; világvetítési sík: {surface.ProjectionPlane}; szerelés: {(surface.MountSide==MountSide.Inside?"belső":"külső")}; vegyes adatirány: {(surface.MixedDirection?"igen":"nem")}. Alagútnál LED bal kezdőmagasság {surface.LedStartHeight:F2} m, jobb végmagasság {surface.LedEndHeight:F2} m (a láb aljától; a szerkezet ettől függetlenül a talajig ér).");
            // The bitmap is rendered at 1100×650 pixels and then scaled into the full text width
            // at 300 points high; the using declaration releases it when this loop iteration ends,
            // after Image has already copied it into the PDF.
            using var dg=DesignDrawings.Geometry(s,1100,650); r.Image(dg,300);
            r.Table(["Útvonalak / hossz","LED / logikai pixel","Kimenetek / betáplálás"],
            [[$"{s.Runs.Length} / {s.Length:F2} m",$"{s.Pixels:N0} / {s.LogicalPixels:N0}",$"{s.Ports} / {s.PowerBranches}"]]);
            foreach (var n in s.Notes) r.Text(n);
            r.NewPage(); r.Heading("Szalagok vágási és betáplálási listája");
            r.Table(["Út","Hossz m","LED","Log. pixel","DMX cs.","Adatág","DC ág"],
                s.Runs.Select(run=>new[]{"S"+run.Index,run.Length.ToString("F2"),run.Pixels.ToString(),run.LogicalPixels.ToString(),run.Channels.ToString(),run.Segments.ToString(),run.PowerBranches.ToString()}));
            r.Heading("Adatkimeneti kiosztási javaslat");
            r.Text("FORD = fordított adatirány; páros középső végpont esetén a második kimenet a másik szélről indul, a LED kezdet az út vége. K = vezérlő, P = kimenet. U = vezérlőn belüli, nullától induló tervezett Art-Net wire universe. A tényleges projekt címzése nem változik ettől a tervtől. A fizikai LED-kezdőindex 1-től indul az adott szalagúton; a logikai csoportosítás kimenetenként újrakezdődik.");
            r.Table(["Út/ág","K / P","LED kezdet","LED db","Log. db","DMX cs.","U / irány"], s.Outputs.Select(o=>new[]{$"S{o.Run}/{o.Segment}",$"{o.Controller} / {o.Port}",o.PhysicalStart.ToString(),o.Pixels.ToString(),o.LogicalPixels.ToString(),o.Channels.ToString(),$"{o.FirstUniverse}/{o.Universes} {(o.Reverse?"FORD":"ELŐRE")}"}));
            r.Heading("DC betáplálási szakaszok");
            r.Text("Külön DC ágak a szalagút mentén. A táblázat a névleges terheléshez tartozó ágméreteket mutatja; a pozitív tápágak elválasztása és a visszavezetés kialakítása a tápegység / szalag gyártói előírása szerint történjen. Nem biztosítékméretezés.");
            // DC watts per branch are recomputed here as current times supply voltage, e.g. 2.50 A
            // at 24 V prints 60.0.
            r.Table(["Út / DC ág","LED kezdet","LED db","Szakasz m","Áram A","DC W"],
                DesignPlanner.PowerSegments(s,d).Select(b=>new[]{$"S{b.Run}/{b.Branch}",b.StartPixel.ToString(),b.Pixels.ToString(),b.Meters.ToString("F2"),b.Amps.ToString("F2"),(b.Amps*d.Voltage).ToString("F1")}));
            r.NewPage(); r.Heading("Tartószerkezet és terhelési előbecslés");
            using var dr=DesignDrawings.Structure(s,d,1100,650); r.Image(dr,300);
            r.Text($"Felhasználói tervezési feltételek: főtámaszok távolsága legfeljebb {d.MaxSpan:F2} m; köztes keresztmerevítések legnagyobb osztása {d.BraceSpacing:F2} m; kikötés {d.GuyAngle:F1}°. Ezek állítható projektfeltételek, nem általános statikai szabványértékek. A különböző osztású főkeretek és köztes ívek egyesített pozíciói szerepelnek a mennyiségekben.");
            // The structure table is written only when the surface has a structure estimate;
            // weight in newtons multiplies mass by 9.81, e.g. 12.0 kg prints 118 N.
            if (s.Structure is {} st) r.Table(["Tétel","Becsült érték"],[
                ["Főkeret / összes ívhely",$"{st.MainFrames} / {st.Ribs}"],["Rudazat (ívek + hosszanti rudak)",$"{st.MembersMeters:F2} m"],
                ["Hosszrúd támaszközi szakasz",$"{st.RailPieces} db; max. {st.MainSpacing:F2} m"],["Kikötő / horgonyhely",$"{st.Guys} / {st.Guys}; egy kötél {st.GuyLength:F2} m + ráhagyás"],
                ["Becsült tömeg / súly",$"{st.MassKg:F1} kg / {st.MassKg*9.81:F0} N"],["Megadott oldalnyomás × befoglaló oldalfelület",$"{d.LateralPressure:F1} N/m² → {st.SideForceN:F0} N"],
                ["Megadott felső teher × befoglaló alapterület",$"{d.RoofLoad:F1} N/m² → {st.RoofForceN:F0} N"]]);
            r.Text($"Tömegbemenet alakzatonként: LED+rögzítés {d.LedKgPerMeter:F3} kg/m; rudazat {d.FrameKgPerMeter:F3} kg/m; egyéb {d.ExtraKg:F2} kg. A kikötés kifutása h/tan(α), elméleti kötélhossz h/sin(α). Horgonyerők és teherbírás nincsenek igazolva.");
            r.Text("MÉG SZÜKSÉGES: anyagminőség, szelvény és falvastagság; hajlított ívek teherbírása; csavarok/hegesztések; merevítési rendszer és kihajlás; alapozás és talaj; horgony teherbírás és próbák; helyszíni szél/hó és terheléskombinációk; függesztett eszközök pontterhei; közönségterhelés, menekülési út és helyi előírások. A 0 N/m² bemenet nem jelent igazolt tehermentességet. Statikus / hozzáértő szerkezeti tervező jóváhagyása szükséges a kivitelezéshez.");
        }
        r.NewPage(); r.Heading("Bekötési elv és kivitelezési ellenőrzőlista");
        using var dw = DesignDrawings.Wiring(1100,600); r.Image(dw,290);
        foreach(var t in new[]{"1. A vágási listát a valódi szalag LED-osztásával és vágási helyeivel egyeztesse; jelölje az S út- és K/P kimeneti azonosítókat.","2. A nyilak az adatirányt mutatják. A kimeneti táblázat szerinti új adatágak külön vezérlőportról indulnak; a tápbetáplálás ettől független.","3. A DC ágak száma egyenletes terhelésű szakaszok becslése. Szakaszolja a tápágakat, készítsen elosztási és biztosítékozási tervet; válasszon valódi áramterhelhetőségre méretezett kábelt és csatlakozót.","4. Ellenőrizze a névleges feszültséget, polaritást, közös referencia kialakítását és IP-védelmet. Mérje meg a feszültséget névleges fehér terhelésnél a szakaszok végén.","5. A hálózati táplálás, védővezető, érintésvédelem, elosztás és túláramvédelem szakképzett villamos tervező/kivitelező feladata; ezt a rajz nem méretezi.","6. A szerkezetet csak igazolt anyag-, kötés-, alap- és horgonytervvel építse meg. A megadott támaszköz önmagában nem igazolja a teherbírást.","7. Külön vizsgálja a döntött / elforgatott alakzatokat, terepviszonyokat, szélterhet, hóterhet, tűzvédelmet és üzem közbeni ellenőrzést."}) r.Text(t);
        r.Heading("Források és a terv határai");
        r.Text("A mennyiségi és villamos eredmények a felhasználó által megadott termékadatokra épülnek; alapértékek csak szerkeszthető példák. A 2 m / 0,5 m / 45° kiinduló szabályok felhasználói tervezési feltételek. A szerkezeti megfelelőség igazolását ez a program nem helyettesíti.");
        r.Text("Tervezési gyakorlat háttér: HSE – Temporary demountable structures: https://www.hse.gov.uk/event-safety/temporary-demountable-structures.htm ; Temporary works: https://www.hse.gov.uk/construction/safetytopics/temporary-works.htm . Ezek háttérforrások, nem magyar jogi megfelelőségi igazolások.");
        // Save also disposes the graphics of the last page before writing, so every drawing on it
        // is included.
        r.Save(path);
    }
    /// <summary>
    /// Any shape not listed, not only the tunnel, falls through to the default label.
    /// </summary>
    private static string ShapeName(SurfaceShape s)=>s switch{SurfaceShape.Cone=>"kúp",SurfaceShape.Pyramid=>"gúla",SurfaceShape.Sphere=>"gömb",SurfaceShape.Disc=>"korong",SurfaceShape.Cylinder=>"henger",SurfaceShape.Rectangle=>"téglalap",_=>"alagút"};
    private sealed class Report:IDisposable
    {
        /// <summary>
        /// Positions are in PDF points on an A4 page of 595×842; Left plus Width ends at 559,
        /// leaving a matching right margin, and Bottom 790 keeps content clear of the footer drawn
        /// at 820. number counts pages for the footer.
        /// </summary>
        readonly PdfDocument document=new(); XGraphics? g; double y; const double Left=36,Width=523,Bottom=790; int number;
        /// <summary>
        /// Unicode encoding is needed so the accented characters in the report text embed and
        /// display correctly.
        /// </summary>
        readonly XFont normal=new("Arial",10,XFontStyleEx.Regular,new XPdfFontOptions(PdfFontEncoding.Unicode));
        readonly XFont bold=new("Arial",12,XFontStyleEx.Bold,new XPdfFontOptions(PdfFontEncoding.Unicode));
        public Report(){document.Info.Title="LED Studio kivitelezési igényterv";NewPage();}
        /// <summary>
        /// Disposing the previous XGraphics finishes drawing on the old page before the new one is
        /// opened; y restarts at 45, just below the header line drawn at 24.
        /// </summary>
        public void NewPage(){g?.Dispose();var page=document.AddPage();page.Size=PdfSharp.PageSize.A4;g=XGraphics.FromPdfPage(page);y=45;number++;
            g.DrawString("LED Studio • Tervező • előzetes igényterv",normal,XBrushes.SlateGray,new XPoint(Left,24));
            g.DrawString($"{number} • Statikai igazolás nélkül",normal,XBrushes.SlateGray,new XPoint(Left,820));}
        /// <summary>
        /// Space only checks whether the next block fits and may break the page; each caller
        /// advances y itself after drawing.
        /// </summary>
        void Space(double height){if(y+height>Bottom)NewPage();}
        /// <summary>
        /// Each wrapped title line uses 23 points, and 7 more points follow the whole title.
        /// </summary>
        public void Title(string text){foreach(var line in Wrap(text,503,bold)){Space(25);g!.DrawString(line,bold,XBrushes.DarkBlue,new XPoint(Left,y+15));y+=23;}y+=7;}
        /// <summary>
        /// Reserving 45 points while using only 35 keeps a heading from being left alone at the
        /// bottom of a page without room for content beneath it.
        /// </summary>
        public void Heading(string text){Space(45);y+=8;g!.DrawString(text,bold,XBrushes.Black,new XPoint(Left,y+14));y+=27;}
        /// <summary>
        /// Greedy word wrap measured with the normal font. A word that would overflow flushes the
        /// current line first. The word is then added character by character, so a word wider than
        /// the limit is broken across lines instead of overflowing.
        /// </summary>
        string[] Wrap(string text,double width,XFont? font=null)
        {
            var lines=new List<string>();var current="";
            foreach(var word in text.Split(' '))
            {
                // The current.Length>0 test stops an empty line being emitted when the very first
                // word is too long; that word is split below instead.
                if(g!.MeasureString((current.Length==0?"":current+" ")+word,font??normal).Width>width && current.Length>0){lines.Add(current);current="";}
                // After a flush current is empty, so no leading space is added and a new line
                // never begins with a blank.
                foreach(var c in (current.Length==0?"":" ")+word)
                    if(g!.MeasureString(current+c,font??normal).Width>width){lines.Add(current);current="";current+=c;} else current+=c;
            }
            // Empty input produces no lines, so Text then adds only its trailing gap, and a table
            // cell with no lines falls back to the minimum row height.
            if(current.Length>0)lines.Add(current); return lines.ToArray();
        }
        /// <summary>
        /// Each line takes 14 points with its baseline 11 points below the cursor; 8 points of
        /// spacing follow each paragraph.
        /// </summary>
        public void Text(string text){foreach(var line in Wrap(text,Width)){Space(15);g!.DrawString(line,normal,XBrushes.Black,new XPoint(Left,y+11));y+=14;}y+=8;}
        public void Image(System.Drawing.Bitmap bitmap,double height)
        {
            // The page break check covers the image plus its 12-point gap, so an image is never
            // split across pages.
            Space(height+12);
            // The bitmap is encoded to PNG in memory, and the stream must be rewound before XImage
            // reads it from the start.
            using var ms=new MemoryStream();bitmap.Save(ms,ImageFormat.Png);ms.Position=0;
            using var img=XImage.FromStream(ms);g!.DrawImage(img,Left,y,Width,height);y+=height+12;
        }
        public void Table(string[] headers,IEnumerable<string[]> rows)
        {
            // All columns get equal width, e.g. seven columns give about 74.7 points each, with
            // text wrapped 10 points narrower for padding.
            var cell=Width/headers.Length;
            void Row(string[] values,bool header)
            {
                var cells=values.Select(v=>Wrap(v,cell-10)).ToArray();
                // Row height is the tallest cell's line count times 14 plus 10, with a minimum of
                // 25; three lines give 52.
                var rowHeight=Math.Max(25,cells.Max(v=>v.Length)*14+10);
                // When a data row does not fit, a new page starts and the header row is drawn
                // again first; a header never triggers this repeat itself, so there is no
                // recursion loop.
                if(y+rowHeight>Bottom){NewPage();if(!header)Row(headers,true);}
                for(int c=0;c<headers.Length;c++)
                {
                    // Header cells get a filled background before the shared grey border is drawn
                    // over them.
                    if(header)g!.DrawRectangle(XBrushes.AliceBlue,Left+c*cell,y,cell,rowHeight);
                    g!.DrawRectangle(XPens.LightGray,Left+c*cell,y,cell,rowHeight);
                    for(int l=0;l<cells[c].Length;l++)g!.DrawString(cells[c][l],normal,XBrushes.Black,new XPoint(Left+c*cell+5,y+16+l*14));
                }
                y+=rowHeight;
            }
            // Reserving 55 points keeps the header from landing at the page bottom without at
            // least one data row beneath it.
            Space(55);Row(headers,true);foreach(var row in rows)Row(row,false);y+=10;
        }
        public void Save(string path)
        {
            // The target folder is created first, because both the temporary file and the final
            // file are written there.
            var full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // The temporary file sits beside the target with a unique GUID suffix, so File.Move is
            // a rename within the same folder and concurrent exports do not collide.
            var temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";
            // The existing file is replaced only after a complete save, and the finally block
            // removes the temporary file if either the save or the move failed.
            try{g?.Dispose();document.Save(temp);File.Move(temp,full,true);}
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// Releases the current page's graphics and the document when the using scope in Export
        /// ends, including after an exception.
        /// </summary>
        public void Dispose(){g?.Dispose();document.Dispose();}
    }
}
