/*
 * Maps points on shaped stage surfaces to normals and texture coordinates and lays LED strips
 * across them. Serpentine builds a back-and-forth path, Curve turns it into running lengths in
 * scaled space, and FitPasses searches for the most passes whose path still fits a strip length.
 */
using System.Numerics;

namespace LedMatrixArtNetStudio.Core;

public static class SurfaceRouting
{
    /// <summary>
    /// Builds a local normal per shape, then applies the inverse transpose of the scale and
    /// rotation matrix, which keeps the normal perpendicular to the surface under unequal scaling.
    /// </summary>
    public static Vector3 WorldNormal(SpatialSurface s, Vector3 p)
    {
        float r = (float)(s.Circumference / (2 * Math.PI));
        Vector3 n;
        // Below WallHeight, tunnel walls face away from X = 0; above it, normals point away from
        // the roof centre at (0, WallHeight). The sphere's centre sits at height r.
        if (s.Shape == SurfaceShape.Rectangle) n = Vector3.UnitZ;
        else if (s.Shape == SurfaceShape.Disc) n = Vector3.UnitY;
        else if (s.Shape == SurfaceShape.Tunnel) n = p.Y < s.WallHeight - 1e-5 ? new(Math.Sign(p.X), 0, 0) : new(p.X, p.Y - (float)s.WallHeight, 0);
        else if (s.Shape == SurfaceShape.Sphere) n = p - new Vector3(0, r, 0);
        else if (s.Shape == SurfaceShape.Cylinder) n = new(p.X, 0, p.Z);
        else if (s.Shape == SurfaceShape.Pyramid) n = Math.Abs(p.X) >= Math.Abs(p.Z) ? new(Math.Sign(p.X), (float)(s.Circumference / 8 / s.Height), 0) : new(0, (float)(s.Circumference / 8 / s.Height), Math.Sign(p.Z));
        else
        {
            // All other shapes get a radial direction around Y, tilted upward by r over Height.
            double a = Math.Atan2(p.Z, p.X);
            n = new((float)Math.Cos(a), (float)(r / s.Height), (float)Math.Sin(a));
        }
        Matrix4x4.Invert(Matrix4x4.CreateScale((float)s.ScaleX, (float)s.ScaleY, (float)s.ScaleZ) * Matrix4x4.CreateRotationX((float)(s.RotationX * (Math.PI / 180))) * Matrix4x4.CreateRotationY((float)(s.RotationY * (Math.PI / 180))) * Matrix4x4.CreateRotationZ((float)(s.RotationZ * (Math.PI / 180))), out Matrix4x4 inv);
        n = Vector3.TransformNormal(n, Matrix4x4.Transpose(inv));
        // A zero-length normal, such as one on a cylinder's axis, falls back to straight up.
        return n.LengthSquared() < 1e-12 ? Vector3.UnitY : Vector3.Normalize(n);
    }

    public static (double U, double V) Coordinates(SpatialSurface s, Vector3 p)
    {
        if (s.Shape == SurfaceShape.Rectangle) return (0.5 + p.X / s.Width, 1 - p.Y / s.Height);
        if (s.Shape == SurfaceShape.Tunnel)
        {
            double total = 2 * s.WallHeight + Math.PI * s.RoofRadius;
            // Arc length along the profile runs up the left wall, over the roof, then down the
            // right wall. With WallHeight 2 and RoofRadius 1, total is about 7.14, and the roof
            // top at 2 + π/2 gives u 0.5.
            double distance = p.Y < s.WallHeight - 1e-5 ? (p.X < 0 ? p.Y : total - p.Y) : s.WallHeight + s.RoofRadius * (Math.PI - Math.Atan2(p.Y - s.WallHeight, p.X));
            return (Math.Clamp(distance / total, 0, 1), 0.5 + p.Z / s.Depth);
        }
        double r = s.Circumference / (2 * Math.PI);
        double u = Math.Atan2(p.Z, p.X) / (2 * Math.PI); if (u < 0) u++;
        // Sphere v is 0 at the top and 1 at the bottom; disc v is the distance from the centre
        // over the radius.
        double v = s.Shape == SurfaceShape.Sphere ? Math.Acos(Math.Clamp((p.Y - r) / r, -1, 1)) / Math.PI : s.Shape == SurfaceShape.Disc ? Math.Sqrt(p.X * p.X + p.Z * p.Z) / r : 1 - p.Y / s.EffectiveHeight;
        return (u, v);
    }
    public static (double U, double V) WorldUv(Vector3 p, (Vector3 Min, Vector3 Max) b, ProjectionPlane plane)
    {
        // The 1e-6 floor keeps flat bounds from dividing by zero.
        double h = plane == ProjectionPlane.YZ ? (p.Y - b.Min.Y) / Math.Max(1e-6, b.Max.Y - b.Min.Y) : (p.X - b.Min.X) / Math.Max(1e-6, b.Max.X - b.Min.X);
        double v = plane == ProjectionPlane.XY ? (b.Max.Y - p.Y) / Math.Max(1e-6, b.Max.Y - b.Min.Y) : (b.Max.Z - p.Z) / Math.Max(1e-6, b.Max.Z - b.Min.Z); return (Math.Clamp(h, 0, 1), Math.Clamp(v, 0, 1));
    }

    /// <summary>Alagútnál az u a LED-es ívszakaszra képeződik (kezdő és záró magasság között).</summary>
    public static Vector3 LedPoint(SpatialSurface s, double u, double v)
    {
        if (s.Shape == SurfaceShape.Tunnel)
        {
            double total = 2 * s.WallHeight + Math.PI * s.RoofRadius;
            // With total 10 and both heights 1, u 0 maps to 0.1 and u 1 maps to 0.9.
            u = (s.LedStartHeight + u * (total - s.LedStartHeight - s.LedEndHeight)) / total;
        }
        return SpatialGeometry.SurfacePoint(s, u, v);
    }

    /// <summary>Kígyószalag a munkafelületen: több menetre osztott v tartomány között oda-vissza kanyarodik.</summary>
    public static Vector3[] Serpentine(SpatialSurface s, int passes)
    {
        if (passes is < 1 or > 1024) throw new ArgumentException("1–1024 párhuzamos menet támogatott.");
        var list = new List<Vector3>();
        for (int p = 0; p < passes; p++)
        {
            // Passes spread evenly over 0 to 1, and a single pass runs down the middle; odd passes
            // run reversed so each joins the previous pass's end.
            double v = passes == 1 ? .5 : (double)p / (passes - 1);
            bool backwards = (p & 1) != 0;
            for (int i = 0; i <= 128; i++)
            {
                double t = backwards ? 1 - i / 128.0 : i / 128.0;
                Vector3 point;
                if (s.Shape == SurfaceShape.Tunnel) point = LedPoint(s, t, v);
                else if (s.Shape == SurfaceShape.Rectangle) point = SpatialGeometry.SurfacePoint(s, v, t);
                else if (s.Shape == SurfaceShape.Disc)
                {
                    // A disc pass is a chord at depth z across the disc's full width.
                    double r = s.Circumference / (2 * Math.PI), z = (v * 2 - 1) * r, x = Math.Sqrt(Math.Max(0, r * r - z * z)) * (t * 2 - 1);
                    point = new((float)x, 0, (float)z);
                }
                else point = SpatialGeometry.SurfacePoint(s, t + s.StartAngle / 360.0, v);
                list.Add(point);
            }
        }
        return list.ToArray();
    }

    public static (Vector3[] Points, double[] Lengths) Curve(SpatialSurface s, Vector3[] points)
    {
        var lengths = new double[points.Length];
        // Lengths use scaled points; lengths[0] stays 0 and the last entry is the whole path
        // length.
        for (int i = 1; i < points.Length; i++) lengths[i] = lengths[i - 1] + Vector3.Distance(SpatialGeometry.Scaled(s, points[i - 1]), SpatialGeometry.Scaled(s, points[i]));
        return (points, lengths);
    }

    /// <summary>Az adott szalaghosszba beleférő legtöbb párhuzamos menet.</summary>
    public static int FitPasses(SpatialSurface s, double length)
    {
        int lo = 1, hi = 1024;
        if (Curve(s, Serpentine(s, 1)).Lengths[^1] > length + .000001) throw new ArgumentException(s.Name + ": egy teljes menethez sem elegendő a szalag.");
        while (lo < hi)
        {
            // The upper midpoint lets lo = m always make progress; the search relies on path
            // length growing with the pass count.
            int m = (lo + hi + 1) / 2;
            double need = Curve(s, Serpentine(s, m)).Lengths[^1];
            if (need <= length + .000001) lo = m;
            else hi = m - 1;
        }
        return lo;
    }
}
