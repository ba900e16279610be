/*
 * Wraps one SpatialSurface in a type descriptor that lists only the surface properties suiting its
 * shape, projection and geometry source, and edits made through those descriptors reach the
 * wrapped surface.
 */
using System.ComponentModel;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

internal sealed class SpatialSurfaceEditor(SpatialSurface surface) : CustomTypeDescriptor
{
    private SpatialSurface surface = surface;
    public override object GetPropertyOwner(PropertyDescriptor? pd) => surface;
    public override PropertyDescriptorCollection GetProperties() => GetProperties(null);
    public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
        => new(TypeDescriptor.GetProperties(surface, attributes).Cast<PropertyDescriptor>()
            .Where(p => Visible(p.Name)).ToArray(), true);
    /// <summary>
    /// Checked on each GetProperties call, so changing Shape, Projection or ImportedGeometry
    /// changes the list the next time it is read. Imported geometry keeps only the name, source and
    /// transform properties. A Tunnel hides Height, Circumference, Width and StartAngle, and shows
    /// Depth, RoofRadius, WallHeight and the LED heights. Names not listed here always show.
    /// </summary>
    private bool Visible(string name)
        => surface.ImportedGeometry is null
            ? name switch
            {
                "Height" => surface.Shape is not (SurfaceShape.Sphere or SurfaceShape.Disc or SurfaceShape.Tunnel),
                "Circumference" => surface.Shape is not (SurfaceShape.Rectangle or SurfaceShape.Tunnel),
                "Width" => surface.Shape == SurfaceShape.Rectangle,
                "Depth" or "RoofRadius" or "WallHeight" => surface.Shape == SurfaceShape.Tunnel,
                "LedStartHeight" or "LedEndHeight" => surface.Shape == SurfaceShape.Tunnel,
                "ProjectionPlane" => surface.Projection == SurfaceProjection.World,
                "StartAngle" => surface.Shape != SurfaceShape.Tunnel,
                _ => true
            }
            : name is "Name" or "GeometrySource" or "OffsetX" or "OffsetY" or "OffsetZ"
                or "RotationX" or "RotationY" or "RotationZ" or "ScaleX" or "ScaleY" or "ScaleZ";
}
