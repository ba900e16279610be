/*
 * Describes one planned 3D light surface: its parametric dimensions, per-axis stretch, rotation,
 * offsets and strip routing, plus an optional imported geometry that changes the reported geometry
 * source. Each surface carries its own planning settings and a list of bindings that tie Studio
 * LED strips to it by strip id. Properties marked non-browsable are hidden from property-grid
 * editing. The read-only computed properties are recalculated from the current values on every
 * read.
 */
using System.ComponentModel;
using System.Numerics;
using System.Text.Json.Serialization;
namespace LedMatrixArtNetStudio.Core;

/// <summary>A terv natúr téri felülete. A szerelési pont fizikai jellemzői továbbra is a Studio LED-szalaghoz csatlakozik.</summary>
public sealed class SpatialSurface
{
  [Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
  [DisplayName("Név")] public string Name { get; set; } = "Karácsonyfa";
  [DisplayName("Magasság (m; gömbnél/korongnál számított)")] public double Height { get; set; } = 3;
  [DisplayName("Alsó / egyenlítő / külső kerület (m)")] public double Circumference { get; set; } = 7.7;
  [DisplayName("Téglalap szélessége (m)")] public double Width { get; set; } = 3;
  [DisplayName("Alagút hossza (m)")] public double Depth { get; set; } = 4;
  [DisplayName("Alagút felső sugara (m)")] public double RoofRadius { get; set; } = 1.5;
  [DisplayName("Alagút oldalfal magassága (m)")] public double WallHeight { get; set; } = 1;
  [DisplayName("Nyújtás X")] public double ScaleX { get; set; } = 1;
  [DisplayName("Nyújtás Y")] public double ScaleY { get; set; } = 1;
  [DisplayName("Nyújtás Z")] public double ScaleZ { get; set; } = 1;
  /// <summary>
  /// When this is null, the surface is described by Shape and its dimensions; when it is set,
  /// GeometrySource reports an imported web-planner route instead.
  /// </summary>
  [Browsable(false)] public PlannerGeometry? ImportedGeometry { get; set; }
  [DisplayName("Geometria forrása"), ReadOnly(true)]
  public string GeometrySource => ImportedGeometry is null
    ? "LedStudio paraméteres alakzat"
    : "Webes tervező – importált útvonal és felület; méretezés a webes tervben";
  /// <summary>
  /// An unset enum property takes the member whose value is zero.
  /// </summary>
  [DisplayName("Alakzat")] public SurfaceShape Shape { get; set; }
  [DisplayName("Szalagvezetés")] public SurfacePath Path { get; set; }
  [DisplayName("Vetítés")] public SurfaceProjection Projection { get; set; }
  [DisplayName("Vetítési sík (térbeli vetítés)")] public ProjectionPlane ProjectionPlane { get; set; }
  [DisplayName("Szerelési felület")] public MountSide MountSide { get; set; }
  [DisplayName("Vegyes / váltakozó adatirány")] public bool MixedDirection { get; set; }
  [DisplayName("LED kezdete a bal lábon (m)")] public double LedStartHeight { get; set; }
  [DisplayName("LED vége a jobb lábon (m)")] public double LedEndHeight { get; set; }
  [DisplayName("Elforgatás X (fok)")] public double RotationX { get; set; }
  [DisplayName("Elforgatás Y (fok)")] public double RotationY { get; set; }
  [DisplayName("Elforgatás Z (fok)")] public double RotationZ { get; set; }
  [DisplayName("Kezdő szög (fok)")] public double StartAngle { get; set; }
  [DisplayName("Geometriai út fordítása")] public bool Reverse { get; set; }
  [DisplayName("Térbeli eltolás X (m)")] public double OffsetX { get; set; }
  [DisplayName("Térbeli eltolás Y (m)")] public double OffsetY { get; set; }
  [DisplayName("Térbeli eltolás Z (m)")] public double OffsetZ { get; set; }

  [Browsable(false)] public SurfacePlanSettings Planning { get; set; } = new();
  [Browsable(false)] public List<SpatialBinding> Bindings { get; set; } = new();

  /// <summary>
  /// Derived from Shape and ignoring the Scale factors: a sphere uses its diameter, circumference
  /// over pi (7.7 m gives about 2.45 m); a disc is flat and gives 0; a tunnel stacks wall height
  /// and roof radius (1 + 1.5 = 2.5 m); any other shape returns Height unchanged.
  /// </summary>
  [DisplayName("Alapmagasság nyújtás előtt (m)"), ReadOnly(true)]
  public double EffectiveHeight => Shape switch
  {
    SurfaceShape.Sphere => Circumference / Math.PI,
    SurfaceShape.Disc => 0,
    SurfaceShape.Tunnel => WallHeight + RoofRadius,
    _ => Height
  };
  /// <summary>
  /// String conversions show the surface by its name.
  /// </summary>
  public override string ToString() => Name;
}

public sealed class SpatialBinding
{
  /// <summary>Studio-szalag azonosító.</summary>
  public Guid StripId { get; set; }
  /// <summary>Tartalék: régi pozíció/index alapján párosításhoz. Az új navigáció StripId szerint köt.</summary>
  public Guid? ControllerId { get; set; }
  public int? OutputIndex { get; set; }
}
