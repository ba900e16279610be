/*
 * Holds the editable inputs of a surface LED plan and the records a plan check works with. The
 * settings classes are plain properties with defaults, grouped and labelled by Category and
 * DisplayName for a property grid, and Browsable(false) keeps Configured out of that grid. PlanRun
 * describes one run of strip and PlanOutput one candidate controller output, and both are
 * positional records compared by value. Because Points is an array, two PlanRuns are equal only
 * when they hold the same array instance.
 */
using System.ComponentModel;
using System.Numerics;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// The inputs of a surface LED plan: how strip is laid down over the surface.
/// </summary>
public sealed class SurfacePlanSettings
{
    /// <summary>
    /// The largest distance between two neighbouring strips, in metres.
    /// </summary>
    [DisplayName("Szalagok legnagyobb távolsága (m)")]
    public double Spacing { get; set; } = 0.25;

    /// <summary>
    /// Whether the settings of this surface have been configured.
    /// </summary>
    [Browsable(false)]
    public bool Configured { get; set; }
}

/// <summary>
/// Project-wide design inputs for strip, controller, power, DC injection, structure and loads, with
/// each Category naming one group. Configured starts false.
/// </summary>
public sealed class DesignSettings
{
    [Category("LED")]
    [DisplayName("Fizikai LED / méter")]
    public int Density { get; set; } = 60;

    [Category("LED")]
    [DisplayName("Csatorna / pixel (3 RGB; 4 RGBW)")]
    public int Channels { get; set; } = 3;

    /// <summary>
    /// Physical LEDs per logical pixel; 1 makes every LED its own pixel.
    /// </summary>
    [Category("LED")]
    [DisplayName("LED / logikai pixel")]
    public int Group { get; set; } = 1;

    /// <summary>
    /// Controller limits: physical LEDs on one output, outputs per controller and universes per
    /// controller.
    /// </summary>
    [Category("Vezérlő")]
    [DisplayName("Fizikai LED / kimenet legfeljebb")]
    public int PixelsPerPort { get; set; } = 1020;

    [Category("Vezérlő")]
    [DisplayName("Kimenet / vezérlő")]
    public int Ports { get; set; } = 16;

    [Category("Vezérlő")]
    [DisplayName("Univerzum / vezérlő legfeljebb")]
    public int UniversesPerController { get; set; } = 96;

    /// <summary>
    /// One saleable reel of strip, in metres.
    /// </summary>
    [Category("LED")]
    [DisplayName("Tekercs hossza (m)")]
    public double ReelLength { get; set; } = 5;

    /// <summary>
    /// Power group: strip watts per metre, DC voltage, supply rating, the supply's allowed load and
    /// efficiency as 0–1 fractions, and run time in hours.
    /// </summary>
    [Category("Energia")]
    [DisplayName("Szalag névleges teljesítménye (W/m)")]
    public double WattsPerMeter { get; set; } = 14.4;

    [Category("Energia")]
    [DisplayName("DC feszültség (V)")]
    public double Voltage { get; set; } = 12;

    [Category("Energia")]
    [DisplayName("Tápegység névleges teljesítménye (W)")]
    public double SupplyWatts { get; set; } = 350;

    [Category("Energia")]
    [DisplayName("Tápegység megengedett kihasználtsága (0–1)")]
    public double SupplyUtilization { get; set; } = 0.8;

    [Category("Energia")]
    [DisplayName("Tápegység hatásfoka (0–1)")]
    public double Efficiency { get; set; } = 0.9;

    [Category("Energia")]
    [DisplayName("Üzemidő (óra)")]
    public double Hours { get; set; } = 4;

    /// <summary>
    /// DC injection group: longest fed section, design current per branch, one-way copper length,
    /// cross-section in mm² and allowed voltage drop, which is a percentage (5 means 5 %), unlike
    /// the fractions above.
    /// </summary>
    [Category("DC betáplálás")]
    [DisplayName("Betáplálási szakasz legnagyobb hossza (m)")]
    public double InjectionLength { get; set; } = 2.5;

    [Category("DC betáplálás")]
    [DisplayName("Ág legnagyobb tervezett árama (A)")]
    public double BranchAmps { get; set; } = 5;

    [Category("DC betáplálás")]
    [DisplayName("Rézkábel egyirányú hossza (m)")]
    public double CableLength { get; set; } = 3;

    [Category("DC betáplálás")]
    [DisplayName("Réz keresztmetszet (mm²)")]
    public double CableArea { get; set; } = 1.5;

    [Category("DC betáplálás")]
    [DisplayName("Megengedett feszültségesés (%)")]
    public double MaxDropPercent { get; set; } = 5;

    /// <summary>
    /// Structure group: longest distance between main frames, spacing of intermediate braces,
    /// number of lengthwise rails, guy angle to the horizontal in degrees, and the least anchor
    /// distance from the outer edge.
    /// </summary>
    [Category("Szerkezeti feltételek")]
    [DisplayName("Főtartó keretek legnagyobb távolsága (m)")]
    public double MaxSpan { get; set; } = 2;

    [Category("Szerkezeti feltételek")]
    [DisplayName("Köztes keresztmerevítések távolsága (m)")]
    public double BraceSpacing { get; set; } = 0.5;

    [Category("Szerkezeti feltételek")]
    [DisplayName("Hosszirányú rudazatok száma")]
    public int Rails { get; set; } = 5;

    [Category("Szerkezeti feltételek")]
    [DisplayName("Kikötés szöge a vízszinteshez (fok)")]
    public double GuyAngle { get; set; } = 45;

    [Category("Szerkezeti feltételek")]
    [DisplayName("Horgony távolsága a külső széltől legalább (m)")]
    public double AnchorClearance { get; set; } = 0.5;

    /// <summary>
    /// Mass group: per-metre mass of the LEDs with their fixings and of the rails, plus a lump mass
    /// for other equipment.
    /// </summary>
    [Category("Tömeg és terhelés")]
    [DisplayName("LED és rögzítés tömege (kg/m)")]
    public double LedKgPerMeter { get; set; } = 0.1;

    [Category("Tömeg és terhelés")]
    [DisplayName("Rudazat tömege (kg/m)")]
    public double FrameKgPerMeter { get; set; } = 0.8;

    [Category("Tömeg és terhelés")]
    [DisplayName("Egyéb berendezés össztömege (kg)")]
    public double ExtraKg { get; set; } = 5;

    /// <summary>
    /// As the label says, 0 means no verified lateral pressure, and 0 is the default.
    /// </summary>
    [Category("Tömeg és terhelés")]
    [DisplayName("Megadott oldalnyomás (N/m²; 0 = nincs igazolva)")]
    public double LateralPressure { get; set; }

    /// <summary>
    /// The same rule holds for the top surface load, where 0 means unverified.
    /// </summary>
    [Category("Tömeg és terhelés")]
    [DisplayName("Megadott felső felületi teher (N/m²; 0 = nincs igazolva)")]
    public double RoofLoad { get; set; }

    [Browsable(false)]
    public bool Configured { get; set; }
}

/// <summary>One run of the plan, as the check works with it.</summary>
/// <param name="LogicalPixels">The module cells the run covers before the engine splits it by LED group — the unit a preset's item count is in.</param>
public sealed record PlanRun(
    int Index,
    Vector3[] Points,
    double Length,
    int Pixels,
    int LogicalPixels,
    int Channels,
    int Segments,
    int Universes,
    int PowerBranches);

/// <summary>One candidate output of the plan.</summary>
public sealed record PlanOutput(
    int Run,
    int Segment,
    int PhysicalStart,
    int Pixels,
    int LogicalPixels,
    int Channels,
    int Controller,
    int Port,
    int FirstUniverse,
    int Universes,
    bool Reverse = false);
