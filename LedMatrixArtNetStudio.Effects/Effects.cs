/*
 * Renders three effects into a row-major framebuffer, where pixel i sits at column i%Width and row
 * i/Width, recomputing every frame from elapsed time and typed parameters. MotionField supplies
 * shared helpers: AnimationTime turns seconds into effect time, Coordinate maps a point to a
 * scalar pattern value, and PaletteColor blends parsed colours. Each effect casts
 * context.Parameters to its own parameter type, so the context must carry that type or the cast
 * throws. PolygonGridEffect accumulates edge coverage in a per-instance buffer before colouring,
 * while the honeycomb and lava effects colour each pixel independently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.Effects;

public static class MotionField
{
    /// <summary>
    /// Speed is clamped to 0..100 first, so zero freezes the animation at Phase. Phase is added
    /// after any sign flip, so it offsets the result without being negated.
    /// </summary>
    public static double AnimationTime(double seconds, EffectParameters p)
    {
        var t = seconds * Math.Clamp(p.Speed, 0, 100);
        // Folds time into a triangle wave that rises from 0 to period/2 and falls back. The double
        // modulo keeps the phase in [0, period) for negative t. With a period of 4, t=3 gives
        // phase 3, which folds to 1. The period is floored at 0.01.
        if (p.PingPong) { var period = Math.Max(.01, p.PingPongSeconds); var phase = ((t % period) + period) % period; t = phase <= period / 2 ? phase : period - phase; }
        // Because == binds tighter than ^, this is Reverse XOR (Direction is Reverse): setting
        // both restores forward motion.
        if (p.Reverse ^ p.Direction == PixelDirection.Reverse) t = -t;
        return t + p.Phase;
    }
    /// <summary>
    /// Returns a scalar field value for a point. The travel direction adds a fixed quarter-turn
    /// offset to AngleDegrees before the shape is chosen.
    /// </summary>
    public static double Coordinate(double x, double y, EffectParameters p)
    {
        var shapeAngle=(p.AngleDegrees+(p.TravelDirection switch{MotionDirection.RightToLeft=>180,MotionDirection.TopToBottom=>90,MotionDirection.BottomToTop=>270,_=>0}))*Math.PI/180d;
        var cx=x-p.CenterX; var cy=y-p.CenterY;
        var radius=Math.Sqrt(cx*cx+cy*cy);
        var angle=Math.Atan2(cy,cx)-shapeAngle;
        // Rotating maps Atan2's (-π, π] range to about 0..1 before the angle offset. The default
        // case projects the point onto the travel direction and adds 0.5. Random samples the hash
        // on coordinates quantised at 4096 steps per unit.
        return p.Motion switch
        {
            MotionShape.RadialOut => radius,
            MotionShape.RadialIn => 1-radius,
            MotionShape.Circular => angle/(Math.PI*2)+.5,
            MotionShape.Fan => Math.Abs(Math.Sin(angle*p.ShapeTurns/2)),
            MotionShape.Swirl => angle/(Math.PI*2)+radius*p.ShapeTurns,
            MotionShape.Twist => angle/(Math.PI*2)+radius*radius*p.ShapeTurns,
            MotionShape.Random => Noise((int)Math.Round(x*4096),(int)Math.Round(y*4096)),
            _ => cx*Math.Cos(shapeAngle)+cy*Math.Sin(shapeAngle)+.5
        };
    }
    /// <summary>
    /// Integer hash of a lattice point, scaled into [0, 1] by dividing the unsigned result by
    /// uint.MaxValue.
    /// </summary>
    private static double Noise(int x,int y){int n=x*374761393+y*668265263;n=(n^(n>>>13))*1274126177;return(uint)(n^(n>>>16))/4294967295d;}

    /// <summary>
    /// An empty span returns the default colour, and a single colour is returned as is. With loop
    /// set, the position wraps into [0, 1) and the last colour blends back into the first. Example:
    /// with three colours and position 0.9, scaled is 2.7, so it lerps colours[2] toward colours[0]
    /// by 0.7. Without loop, position 1 gives scaled 2 and returns colours[2].
    /// </summary>
    public static PixelColor PaletteColor(ReadOnlySpan<PixelColor> colors, double position, bool loop = true)
    {
        if (colors.Length==0) return default; if(colors.Length==1)return colors[0];
        var scaled=(loop?((position%1)+1)%1:Math.Clamp(position,0,1)) * (loop?colors.Length:colors.Length-1);
        var i=Math.Min((int)scaled,colors.Length-1); var next=loop?(i+1)%colors.Length:Math.Min(i+1,colors.Length-1); return PixelColor.Lerp(colors[i],colors[next],scaled-i);
    }
}

/// <summary>
/// Draws the edges of Voronoi cells around a jittered, morphing triangular lattice. The cells are
/// clipped in lattice space, and their edges are stamped into the coverage buffer with an
/// anti-aliased core and a Gaussian glow.
/// </summary>
public sealed class PolygonGridEffect : IEffect
{
    public string Name => "PolygonGrid";
    public void Render(TimeSpan time, Span<PixelColor> framebuffer, EffectContext context)
    {
        var p=(PolygonGridParameters)context.Parameters; var t=MotionField.AnimationTime(time.TotalSeconds,p); var aspect=p.CanvasAspect;
        // A row spacing of cell·√3/2, with odd rows shifted half a cell, makes the undisturbed
        // lattice equilateral.
        var cell=p.CellSize; var h=cell*Math.Sqrt(3)/2;
        var shapeAngle=(p.AngleDegrees+(p.TravelDirection switch{MotionDirection.RightToLeft=>180,MotionDirection.TopToBottom=>90,MotionDirection.BottomToTop=>270,_=>0}))*Math.PI/180d;
        var gridAngle=p.GridRotation*Math.PI/180d; var cos=Math.Cos(gridAngle); var sin=Math.Sin(gridAngle);
        Point center=new Point(p.CenterX*aspect,p.CenterY);
        Point Rotate(Point q)=>new Point(q.X*cos-q.Y*sin,q.X*sin+q.Y*cos);
        Point Unrotate(Point q)=>new Point(q.X*cos+q.Y*sin,-q.X*sin+q.Y*cos);
        var travel=Unrotate(new Point(t*p.DriftSpeed*Math.Cos(shapeAngle),t*p.DriftSpeed*Math.Sin(shapeAngle)));
        // Maps a canvas point into lattice space by removing the centre, undoing the grid rotation
        // and subtracting the drift.
        Point Local(Point q)=>Unrotate(q-center)-travel;
        // The canvas corners in lattice space give the range of vertices to generate. The two-cell
        // padding lets cells near the border have neighbours on every side.
        var corners=new[]{Local(new(0,0)),Local(new(aspect,0)),Local(new(0,1)),Local(new(aspect,1))};
        var minX=corners.Min(q=>q.X)-cell*2;
        var maxX=corners.Max(q=>q.X)+cell*2;
        var minY=corners.Min(q=>q.Y)-cell*2;
        var maxY=corners.Max(q=>q.Y)+cell*2;
        var vertices=new Dictionary<(int,int),Point>();
        var morphPhase=t*Math.PI*2/Math.Max(.01,p.MorphSeconds);
        int minRow=(int)Math.Floor(minY/h), maxRow=(int)Math.Ceiling(maxY/h), minCol=(int)Math.Floor(minX/cell)-1, maxCol=(int)Math.Ceiling(maxX/cell)+1;
        for(int row=minRow;row<=maxRow;row++)for(int col=minCol;col<=maxCol;col++)
        {
            // Animate unique lattice anchors, not the pattern's projection. The
            // origin remains fixed while each vertex moves around its own path.
            var a=Hash(col,row,p.Seed); var b=Hash(col,row,p.Seed+113);
            // Static jitter spans ±Irregularity, and the morph adds a sinusoid whose phase differs
            // per vertex. Both are measured in cells: dx is multiplied by cell and dy by h.
            var dx=p.Irregularity*(a*2-1)+p.MorphDepth*Math.Sin(morphPhase+a*Math.PI*2);
            var dy=p.Irregularity*(b*2-1)+p.MorphDepth*Math.Cos(morphPhase+b*Math.PI*2);
            vertices[(col,row)]=new Point((col+(row&1)*.5+dx)*cell,(row+dy)*h);
        }
        // The buffer is reused across frames and reallocated only when the framebuffer size
        // changes, so every call on one instance shares it.
        if(coverage.Length!=framebuffer.Length)coverage=new double[framebuffer.Length];else Array.Clear(coverage,0,coverage.Length);
        // pixelOut is the diagonal of one pixel in canvas units (width is aspect, height is 1). It
        // sets the width of the anti-aliasing ramp.
        var pixelOut=Math.Sqrt(Math.Pow(aspect/context.Width,2)+Math.Pow(1d/context.Height,2));
        var halfCore=p.LineWidth*cell/2;
        var glow=p.GlowWidth*cell;
        // Beyond three glow widths the Gaussian falls below 0.5·e⁻⁹, so pixels farther than this
        // from an edge are never visited.
        var maxInfluence=halfCore+glow*3+pixelOut;
        foreach(var item in vertices)
        {
            var q=item.Value;
            // Vertices within a cell of the padded box are skipped, because their neighbours were
            // not all generated and their cells would come out too large.
            if(q.X<minX+cell||q.X>maxX-cell||q.Y<minY+cell||q.Y>maxY-cell)continue;
            var polygon=new List<Point>{new(minX,minY),new(maxX,minY),new(maxX,maxY),new(minX,maxY)};
            // Starting from the bounding box, each neighbour in the 7×7 window clips the polygon
            // to the points closer to q than to that neighbour. The loops stop once the polygon is
            // empty.
            for(int rr=-3;rr<=3&&polygon.Count>0;rr++)for(int rc=-3;rc<=3&&polygon.Count>0;rc++)
            {
                if(rc==0&&rr==0||!vertices.TryGetValue((item.Key.Item1+rc,item.Key.Item2+rr),out var n))continue;
                var v=n-q;
                // A point p is at least as close to q as to n exactly when p·(n−q) − (|n|²−|q|²)/2
                // ≤ 0. Vertices where this value is zero or less are kept.
                double bias=(n.LengthSquared-q.LengthSquared)/2;
                var clipped=new List<Point>();
                var previous=polygon[^1];
                double prevValue=previous.X*v.X+previous.Y*v.Y-bias;
                foreach(var current in polygon)
                {
                    double value=current.X*v.X+current.Y*v.Y-bias;
                    // When consecutive vertices fall on opposite sides, the crossing point is
                    // added by linear interpolation to where the value reaches zero.
                    if(prevValue<=0!=value<=0)
                        clipped.Add(previous+(current-previous)*(prevValue/(prevValue-value)));
                    if(value<=0)clipped.Add(current);
                    previous=current;prevValue=value;
                }
                polygon=clipped;
            }
            // Each shared edge is drawn once for each of its two cells. Taking the maximum
            // coverage makes the second pass change nothing.
            for(int edge=0;edge<polygon.Count;edge++)
            {
                // Reverses Local: adds the drift back, applies the grid rotation and restores the
                // centre.
                var a=Rotate(polygon[edge]+travel)+center;
                var b=Rotate(polygon[(edge+1)%polygon.Count]+travel)+center;
                var segment=b-a;
                double lengthSquared=segment.LengthSquared;
                if(lengthSquared<1e-16)continue;
                int minPx=Math.Clamp((int)Math.Floor((Math.Min(a.X,b.X)-maxInfluence)/aspect*context.Width),0,context.Width-1);
                int maxPx=Math.Clamp((int)Math.Ceiling((Math.Max(a.X,b.X)+maxInfluence)/aspect*context.Width),0,context.Width-1);
                int minPy=Math.Clamp((int)Math.Floor((Math.Min(a.Y,b.Y)-maxInfluence)*context.Height),0,context.Height-1);
                int maxPy=Math.Clamp((int)Math.Ceiling((Math.Max(a.Y,b.Y)+maxInfluence)*context.Height),0,context.Height-1);
                if(Math.Max(a.X,b.X)<-maxInfluence||Math.Min(a.X,b.X)>aspect+maxInfluence||
                   Math.Max(a.Y,b.Y)<-maxInfluence||Math.Min(a.Y,b.Y)>1+maxInfluence)continue;
                for(int py=minPy; py<=maxPy; py++)for(int px=minPx; px<=maxPx; px++)
                {
                    var pixel=new Point((px+.5)/context.Width*aspect,(py+.5)/context.Height);
                    var ap=pixel-a;
                    double projection=Math.Clamp((ap.X*segment.X+ap.Y*segment.Y)/lengthSquared,0,1);
                    // Distance to the clamped nearest point on the segment, minus half the core
                    // width, gives a signed distance to the stroke.
                    double distance=Math.Sqrt((ap-segment*projection).LengthSquared)-halfCore;
                    // Coverage is 0.5 at the core boundary, reaches 1 half a pixelOut inside it
                    // and falls to 0 half a pixelOut outside it.
                    double c=Math.Clamp(.5-distance/pixelOut,0,1);
                    if(glow>0)
                    {
                        double outside=Math.Max(0,distance);
                        // The glow peaks at 0.5, so it never outshines the core boundary.
                        c=Math.Max(c,.5*Math.Exp(-Math.Pow(outside/glow,2)));
                    }
                    int i=py*context.Width+px;
                    coverage[i]=Math.Max(coverage[i],c);
                }
            }
        }
        var on=EffectLibrary.ParseColor(p.PrimaryColor);
        // BackgroundLevel dims the secondary colour, which shows wherever coverage is zero.
        var off=EffectLibrary.ParseColor(p.SecondaryColor).Scale(p.BackgroundLevel);
        var palette=p.UsePalette?p.Palette.Select(EffectLibrary.ParseColor).ToArray():[];
        for(int i=0;i<framebuffer.Length;i++)
        {
            // With a palette, the colour depends on the pixel's column fraction and scrolls with
            // time at 0.1 palette per unit. Otherwise every edge uses the primary colour.
            var color=palette.Length>0?MotionField.PaletteColor(palette,t*.1+((double)(i%context.Width))/context.Width):on;
            framebuffer[i]=PixelColor.Lerp(off,color,coverage[i]).Scale(p.Brightness);
        }
    }
    private double[] coverage=[];
    private readonly record struct Point(double X,double Y)
    {
        public static Point operator+(Point a,Point b)=>new(a.X+b.X,a.Y+b.Y);
        public static Point operator-(Point a,Point b)=>new(a.X-b.X,a.Y-b.Y);
        public static Point operator*(Point a,double s)=>new(a.X*s,a.Y*s);
        public double LengthSquared=>X*X+Y*Y;
    }
    /// <summary>
    /// Same hash as MotionField.Noise with a seed term added. It gives per-vertex values in [0, 1].
    /// </summary>
    private static double Hash(int x,int y,int seed){int n=x*374761393+y*668265263+seed*982451653;n=(n^(n>>>13))*1274126177;return(uint)(n^(n>>>16))/4294967295d;}
}

/// <summary>
/// Colours each pixel by its nearest cell in a pulsing hexagonal lattice, drawn either as filled
/// hexagons or as outlines with a glow.
/// </summary>
public sealed class HoneycombEffect : IEffect
{
    public string Name => "Honeycomb";
    public void Render(TimeSpan time, Span<PixelColor> framebuffer, EffectContext context)
    {
        var p=(HoneycombParameters)context.Parameters; var t=MotionField.AnimationTime(time.TotalSeconds,p); var aspect=p.CanvasAspect;
        // Depth is capped at 0.95, so the cell radius stays within ±43% of CellRadius.
        double pulse=t*Math.PI*2/Math.Max(.01,p.PulseSeconds), depth=Math.Clamp(p.PulseDepth,0,.95);
        double cell=p.CellRadius*(1+depth*.45*Math.Sin(pulse)), spacingY=Math.Sqrt(3)*cell;
        var cellPhase=p.CellPhaseDegrees*Math.PI/180d;
        var gridAngle=p.GridRotation*Math.PI/180d; var cos=Math.Cos(gridAngle); var sin=Math.Sin(gridAngle);
        var shapeAngle=(p.AngleDegrees+(p.TravelDirection switch{MotionDirection.RightToLeft=>180,MotionDirection.TopToBottom=>90,MotionDirection.BottomToTop=>270,_=>0}))*Math.PI/180d;
        double travel=t*p.DriftSpeed, tx=travel*Math.Cos(shapeAngle), ty=travel*Math.Sin(shapeAngle);
        double pixelOut=Math.Sqrt(Math.Pow(aspect/context.Width,2)+Math.Pow(1d/context.Height,2));
        var line=p.LineWidth*cell/2; var glow=p.GlowWidth*cell;
        var primary=EffectLibrary.ParseColor(p.PrimaryColor); var secondary=EffectLibrary.ParseColor(p.SecondaryColor).Scale(p.BackgroundLevel);
        var palette=p.UsePalette?p.Palette.Select(EffectLibrary.ParseColor).ToArray():[];
        for(int i=0;i<framebuffer.Length;i++)
        {
            // Pixel centres are offset by half a pixel and measured from the configured centre. x
            // is then widened by the aspect ratio.
            double rawX=(i%context.Width+.5)/context.Width-p.CenterX;
            double rawY=(i/context.Width+.5)/context.Height-p.CenterY;
            double x=rawX*aspect-tx,y=rawY-ty;
            // The pulse distorts the sampled lattice coordinates only. The
            // hex metric below is unchanged, so shapes never become distance
            // stretched. Its extra displacement is bounded to 30% of a cell on
            // each axis.
            double sampleX=cos*x+sin*y, sampleY=-sin*x+cos*y;
            // The radians value of CellPhaseDegrees scales the spatial frequency of the warp sine.
            double warpX=sampleX+depth*cell*.3*Math.Sin(sampleY/cell*cellPhase+pulse);
            double warpY=sampleY+depth*cell*.3*Math.Sin(sampleX/cell*cellPhase-pulse);
            // Lattice rows are spaced 1.5·cell along x, and columns √3·cell along y, with odd rows
            // shifted half a column. Rounding narrows the search to this row and its two
            // neighbours.
            int approxRow=(int)Math.Round(warpX/(1.5*cell));
            int bestRow=0,bestCol=0; double best=double.MaxValue;
            // The nearest of three candidate cell centres owns the pixel.
            double bestDx=0,bestDy=0;
            for(int row=approxRow-1;row<=approxRow+1;row++)
            {
                double yOffset=(row&1)*spacingY/2;
                int col=(int)Math.Round((warpY-yOffset)/spacingY);
                double dx=warpX-row*1.5*cell;
                double dy=warpY-col*spacingY-yOffset;
                double distanceSquared=dx*dx+dy*dy;
                if(distanceSquared<best){best=distanceSquared;bestDx=Math.Abs(dx);bestDy=Math.Abs(dy);bestRow=row;bestCol=col;}
            }
            // Hexagonal SDF: zero on the perimeter and positive outside it.
            double hex=Math.Max(bestDy,bestDx*Math.Sqrt(3)/2+bestDy/2)-cell*Math.Sqrt(3)/2;
            // When filled, the interior reads as negative distance and lights fully. Otherwise a
            // band of half-width line around the perimeter is lit.
            double distance=p.Filled?hex:Math.Abs(hex)-line;
            double c=Math.Clamp(.5-distance/Math.Max(1e-5,pixelOut),0,1);
            if(!p.Filled&&glow>0)
            {
                double outside=Math.Max(0,distance);
                c=Math.Max(c,.5*Math.Exp(-Math.Pow(outside/glow,2)));
            }
            // The two lattice indices are summed, so cells along a diagonal share a palette
            // position that shifts 0.13 per step and drifts with time.
            var lit=palette.Length>0?MotionField.PaletteColor(palette,(bestRow+bestCol)*.13+t*.1,true):primary;
            framebuffer[i]=PixelColor.Lerp(secondary,lit,c).Scale(p.Brightness);
        }
    }
}

/// <summary>
/// Fills the canvas with domain-warped, three-octave value noise. The result is mapped through a
/// non-looping palette from cool to hot.
/// </summary>
public sealed class LavaEffect : IEffect
{
    public string Name => "Lava";
    private static double Hash(int x,int y,int seed){int n=x*374761393+y*668265263+seed*982451653;n=(n^(n>>>13))*1274126177;return(uint)(n^(n>>>16))/4294967295d;}
    /// <summary>
    /// Bilinear blend of the four corner hashes after smoothstep easing. It is continuous across
    /// cell borders and stays within [0, 1].
    /// </summary>
    private static double Noise(double x,double y,int seed){int xi=(int)Math.Floor(x),yi=(int)Math.Floor(y);double xf=x-xi,yf=y-yi;xf=xf*xf*(3-2*xf);yf=yf*yf*(3-2*yf);double a=Hash(xi,yi,seed),b=Hash(xi+1,yi,seed),c=Hash(xi,yi+1,seed),d=Hash(xi+1,yi+1,seed);return a+(b-a)*xf+(c-a)*yf+(a-b-c+d)*xf*yf;}
    public void Render(TimeSpan time, Span<PixelColor> framebuffer, EffectContext context)
    {
        var p=(LavaParameters)context.Parameters; var t=MotionField.AnimationTime(time.TotalSeconds,p); double morph=t*p.MorphSpeed;
        var shapeAngle=(p.AngleDegrees+(p.TravelDirection switch{MotionDirection.RightToLeft=>180,MotionDirection.TopToBottom=>90,MotionDirection.BottomToTop=>270,_=>0}))*Math.PI/180d;
        double travel=t*p.FlowSpeed,tx=travel*Math.Cos(shapeAngle),ty=travel*Math.Sin(shapeAngle);
        // The default ramp runs from the secondary colour through four fixed ember tones to the
        // primary colour. It is used when the palette is disabled or empty.
        var colors=p.UsePalette&&p.Palette.Count>0?p.Palette.Select(EffectLibrary.ParseColor).ToArray():[EffectLibrary.ParseColor(p.SecondaryColor),new(90,4,0,0),new(205,24,0,0),new(255,92,0,0),new(255,185,32,0),EffectLibrary.ParseColor(p.PrimaryColor)];
        for(int i=0;i<framebuffer.Length;i++)
        {
            // Drift the blob coherently across the canvas, then perturb it.
            double x=((i%context.Width+.5)/context.Width-p.CenterX)*p.CanvasAspect*p.BlobScale-tx;
            double y=((i/context.Width+.5)/context.Height-p.CenterY)*p.BlobScale-ty;
            // The sinusoidal warp displaces each axis by at most 1.4·Turbulence, and morph time
            // slides the waves.
            double warpX=x+p.Turbulence*(Math.Sin(y*1.7+morph)+.4*Math.Sin(x*.8-morph*.7));
            double warpY=y+p.Turbulence*(Math.Cos(x*1.4-morph*.8)+.4*Math.Cos(y*.9+morph*.6));
            // The lava state is one smooth molten mass rather than a superposition of visibly separate spheres.
            var blob=Noise(warpX+morph*.17,warpY-morph*.13,p.Seed)*.65+Noise(warpX*2.1-morph*.12,warpY*2.1+morph*.09,p.Seed+97)*.25+Noise(warpX*4.3,warpY*4.3+morph*.15,p.Seed+193)*.1;
            // The octave weights sum to 1, so blob lies in [0, 1]. Contrast stretches it around
            // 0.5 and Heat shifts the result. Example: blob 0.6, contrast 2 and heat 0.5 give 0.7.
            double intensity=Math.Clamp((blob-.5)*p.Contrast+p.Heat,0,1);
            // Lava palettes are treated as a tempering sequence and never wrap.
            framebuffer[i]=MotionField.PaletteColor(colors,intensity,false).Scale(p.Brightness);
        }
    }
}
