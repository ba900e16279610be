/*
 * Defines the objects a lighting project is built from: controllers, strips, layouts, port
 * mappings, network and output settings, and effect presets. They are plain mutable classes.
 * DisplayName attributes label their properties in property editors, and Browsable(false) hides
 * identifiers and nested lists there. Controller derives per-port pixel capacity from its universe
 * and channel settings, and StripLayout turns a logical pixel index into a matrix coordinate.
 * PortMapping records link a controller port to a range of a strip by Guid. Effect presets hold an
 * EffectParameters object that System.Text.Json reads and writes polymorphically through a type
 * discriminator.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// Color value with value equality; W defaults to 0, so three-argument construction leaves the
/// white channel off.
/// </summary>
public readonly record struct PixelColor(byte R, byte G, byte B, byte W = 0)
{
    /// <summary>
    /// Multiplies every channel by the same factor and clamps through ToByte, e.g. R=200 at 0.6
    /// gives 120, at 2.0 saturates to 255, and a negative factor gives 0.
    /// </summary>
    public PixelColor Scale(double v) => new(ToByte(R * v), ToByte(G * v), ToByte(B * v), ToByte(W * v));
    /// <summary>
    /// Clamps before casting, so out-of-range results saturate instead of wrapping; the cast then
    /// drops the fraction, e.g. 66.6 becomes 66.
    /// </summary>
    public static byte ToByte(double v) => (byte)Math.Clamp(v, 0, 255);
    /// <summary>
    /// Linear blend per channel: t=0 returns a, t=1 returns b, and 0.5 between R=0 and R=255 gives
    /// 127.5, truncated to 127; t outside 0..1 extrapolates and is then clamped.
    /// </summary>
    public static PixelColor Lerp(PixelColor a, PixelColor b, double t) => new(
        ToByte(a.R + (b.R - a.R) * t), ToByte(a.G + (b.G - a.G) * t), ToByte(a.B + (b.B - a.B) * t), ToByte(a.W + (b.W - a.W) * t));
}

/// <summary>
/// Holds the same kinds of limits and addressing values as Controller, under Default-prefixed names
/// for universes, channels, IP and start universe.
/// </summary>
public sealed class ControllerProfile
{
    [DisplayName("Profil neve")] public string Name { get; set; } = "5016 / 16 Port TTL-SPI Art-Net Controller";
    [DisplayName("Portok száma")] public int PortsPerController { get; set; } = 16;
    [DisplayName("Fizikai pixelmaximum / port")] public int PhysicalMaxPixelsPerPort { get; set; } = 1024;
    [DisplayName("Fizikai pixelmaximum / controller")] public int PhysicalMaxPixelsPerController { get; set; } = 16384;
    [DisplayName("Universe / port")] public int DefaultUniversesPerPort { get; set; } = 6;
    [DisplayName("Csatorna / universe")] public int DefaultChannelsPerUniverse { get; set; } = 512;
    [DisplayName("Alap IP")] public string DefaultControllerIp { get; set; } = "192.168.1.10";
    [DisplayName("Kezdő universe")] public int DefaultStartUniverseDisplay { get; set; } = 1;
    [DisplayName("Számozási alap (0/1)")] public int DisplayBase { get; set; } = 1;
}

/// <summary>
/// One network node with its addressing, port count and physical pixel limits; Id is the key
/// PortMapping refers to.
/// </summary>
public sealed class Controller
{
    [Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
    [DisplayName("Név")] public string Name { get; set; } = "Controller";
    [DisplayName("IP-cím")] public string IpAddress { get; set; } = "192.168.1.10";
    [DisplayName("MAC-cím")] public string MacAddress { get; set; } = "";
    [DisplayName("Kezdő universe")] public int StartUniverse { get; set; } = 1;
    [DisplayName("Számozási alap (0/1)")] public int DisplayBase { get; set; } = 1;
    [DisplayName("Universe / port")] public int UniversesPerPort { get; set; } = 6;
    [DisplayName("Csatorna / universe")] public int ChannelsPerUniverse { get; set; } = 512;
    [DisplayName("Portok száma")] public int PortCount { get; set; } = 16;
    [DisplayName("Fizikai maximum / port")] public int PhysicalMaxPixelsPerPort { get; set; } = 1024;
    [DisplayName("Fizikai maximum / controller")] public int PhysicalMaxPixelsPerController { get; set; } = 16384;
    [DisplayName("Engedélyezve")] public bool Enabled { get; set; } = true;
    [DisplayName("Megjegyzés")] public string Notes { get; set; } = "";
    [Browsable(false)] public NodeBinding? Node { get; set; }
    [DisplayName("Küldési mód")] public TransmissionMode Mode { get; set; }
    /// <summary>
    /// Treats the numeric value of the color mode as channels per pixel, e.g. a value of 3 gives
    /// 512/3 = 170 pixels per universe (2 channels left unused), times 6 universes = 1020, and the
    /// smaller of that and 1024 is returned. The checked multiply throws OverflowException on
    /// overflow, and a mode value of 0 throws DivideByZeroException. The per-controller maximum is
    /// not consulted here.
    /// </summary>
    public int Capacity(ColorMode mode) => Math.Min(PhysicalMaxPixelsPerPort, checked(UniversesPerPort * (ChannelsPerUniverse / (int)mode)));
    public override string ToString() => $"{Name} — {IpAddress}";
}

/// <summary>
/// Strip template whose pixel count is derived from density and length unless a manual count is
/// set.
/// </summary>
public sealed class LedStripProfile
{
    [DisplayName("Név")] public string Name { get; set; } = "LED szalag";
    [DisplayName("LED / méter")] public int LedDensityPerMeter { get; set; } = 60;
    [DisplayName("Hossz (m)")] public decimal StripLengthMeters { get; set; } = 5m;
    [DisplayName("Szalagok száma")] public int StripCount { get; set; } = 8;
    [DisplayName("Színmód")] public ColorMode ColorMode { get; set; } = ColorMode.RGB;
    [DisplayName("Csatornasorrend")] public string ColorOrder { get; set; } = "RGB";
    [DisplayName("Driver IC")] public string IcType { get; set; } = "UCS";
    [DisplayName("Kézi pixelszám (üres: számított)")] public int? PixelCountOverride { get; set; }
    [DisplayName("Kerekítés elfogadva")] public bool RoundingAccepted { get; set; }
    /// <summary>
    /// Kept as decimal so fractional results stay exact, e.g. 30 LED/m × 1.15 m = 34.5.
    /// </summary>
    [DisplayName("Számított pixelszám")] public decimal ExactPixelCount => LedDensityPerMeter * StripLengthMeters;
    /// <summary>
    /// A set override always wins, even 0; otherwise the exact count is rounded half away from
    /// zero, so 34.5 becomes 35 where banker's rounding would give 34. RoundingAccepted is not read
    /// here.
    /// </summary>
    [DisplayName("Tényleges pixelszám")] public int PixelCount => PixelCountOverride ?? (int)Math.Round(ExactPixelCount, MidpointRounding.AwayFromZero);
}

/// <summary>
/// A concrete strip; unlike LedStripProfile its PixelCount is stored rather than computed.
/// </summary>
public sealed class LedStrip
{
    [Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
    [DisplayName("Szalag sorszáma")] public int Number { get; set; }
    [DisplayName("Név")] public string Name { get; set; } = "";
    [DisplayName("LED / méter")] public int LedDensityPerMeter { get; set; } = 60;
    [DisplayName("Pixelszám")] public int PixelCount { get; set; }
    /// <summary>
    /// Splits the strip into addressing runs, each ending at a 1-based pixel and having its own
    /// direction.
    /// </summary>
    [Browsable(false)] public List<StripAddressSection> AddressSections { get; set; } = new();
    [DisplayName("Színmód")] public ColorMode ColorMode { get; set; } = ColorMode.RGB;
    [DisplayName("Csatornasorrend")] public string ColorOrder { get; set; } = "RGB";
    [DisplayName("Driver IC")] public string IcType { get; set; } = "UCS";
    [DisplayName("Megjegyzés")] public string Notes { get; set; } = "";
}

/// <summary>
/// Places the strip identified by StripId on the matrix, with X and Y as the coordinate of its
/// first physical pixel.
/// </summary>
public sealed class StripLayout
{
    [Browsable(false)] public Guid StripId { get; set; }
    [DisplayName("Szalag")] public string Name { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    [DisplayName("Tájolás")] public StripOrientation Orientation { get; set; }
    [DisplayName("Címzési irány")] public PixelDirection Direction { get; set; }
    /// <summary>
    /// logicalPixel is 0-based and count should be the strip's pixel count; no bounds check is
    /// made, so indices outside 0..count-1 land outside the strip's span.
    /// </summary>
    public (int X, int Y) Position(int logicalPixel, int count)
    {
        // Reverse mirrors the index, e.g. count 5 maps logical 0 to 4 and logical 4 to 0.
        int order = Direction == PixelDirection.Reverse ? count - 1 - logicalPixel : logicalPixel;
        // Horizontal strips grow along X, vertical ones along Y, e.g. at X=10, Y=4 a horizontal
        // reversed strip of 5 puts logical 0 at (14,4).
        return Orientation == StripOrientation.Horizontal ? (X + order, Y) : (X, Y + order);
    }
}

public sealed class StripAddressSection
{
    /// <summary>
    /// Inclusive last pixel of the section, counted from 1 as the label states.
    /// </summary>
    [DisplayName("Szakasz utolsó pixele (1-től)")] public int EndPixel { get; set; }
    [DisplayName("Címzési irány")] public PixelDirection Direction { get; set; }
}

/// <summary>
/// Positional record with value equality, so two mappings with identical fields compare equal;
/// Direction defaults to Forward when omitted.
/// </summary>
public sealed record PortMapping(Guid ControllerId, int Port, Guid StripId, int Segment, int StripPixelStart, int PixelCount, PixelDirection Direction = PixelDirection.Forward);

/// <summary>
/// Values are kept as text and are not validated here.
/// </summary>
public sealed class NetworkSettings
{
    [DisplayName("Adapter neve")] public string AdapterName { get; set; } = "";
    [DisplayName("Helyi IPv4")] public string LocalIp { get; set; } = "";
    [DisplayName("Alhálózati maszk")] public string SubnetMask { get; set; } = "255.255.255.0";
}

public sealed class OutputSettings
{
    [DisplayName("Kimeneti FPS")] public int Fps { get; set; } = 30;
    [DisplayName("ArtSync küldése")] public bool SendArtSync { get; set; }
    [DisplayName("ArtSync mód (új node-ok)")] public ArtSyncMode ArtSyncMode { get; set; } = ArtSyncMode.Broadcast;
    /// <summary>
    /// Defaults to true, so a new project runs in simulation mode, as the label says, with no UDP
    /// output.
    /// </summary>
    [DisplayName("Szimuláció (nincs UDP)")] public bool DryRun { get; set; } = true;
    /// <summary>
    /// Nested settings are created with the object, so they are not null after construction unless
    /// replaced.
    /// </summary>
    [DisplayName("Output monitor")] public OutputDisplaySettings Display { get; set; } = new();
    [DisplayName("Tartalék küldő")] public SenderRedundancySettings Redundancy { get; set; } = new();
}

public sealed class OutputDisplaySettings
{
    [DisplayName("Monitor képszélessége (px)")] public int RenderWidth { get; set; } = 1280;
    [DisplayName("Monitor képmagassága (px)")] public int RenderHeight { get; set; } = 720;
    [DisplayName("Kitöltés módja (Stretch/Fit/Fill)")] public OutputScaleMode ScaleMode { get; set; }
    [DisplayName("Alakzat-képarány korrekció (kerek kör)")] public bool CorrectAspect { get; set; } = true;
    [DisplayName("Sima (bikubikus) skálázás")] public bool Smooth { get; set; } = true;
    public override string ToString() => $"{RenderWidth}×{RenderHeight}, {ScaleMode}";
}

// JSON for a parameters object carries a "$effectParameters" field naming its concrete type. A
// derived class that is not listed here cannot be serialized through an EffectParameters
// reference: System.Text.Json throws NotSupportedException.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$effectParameters")]
[JsonDerivedType(typeof(SolidColorParameters), "SolidColor")]
[JsonDerivedType(typeof(GradientParameters), "Gradient")]
[JsonDerivedType(typeof(RainbowParameters), "Rainbow")]
[JsonDerivedType(typeof(RainbowChaseParameters), "RainbowChase")]
[JsonDerivedType(typeof(ColorChaseParameters), "ColorChase")]
[JsonDerivedType(typeof(TheaterChaseParameters), "TheaterChase")]
[JsonDerivedType(typeof(WipeParameters), "Wipe")]
[JsonDerivedType(typeof(ScannerParameters), "Scanner")]
[JsonDerivedType(typeof(PulseParameters), "Pulse")]
[JsonDerivedType(typeof(BreathingParameters), "Breathing")]
[JsonDerivedType(typeof(TwinkleParameters), "Twinkle")]
[JsonDerivedType(typeof(SparkleParameters), "Sparkle")]
[JsonDerivedType(typeof(StrobeParameters), "Strobe")]
[JsonDerivedType(typeof(WaveParameters), "Wave")]
[JsonDerivedType(typeof(AlternatingColorsParameters), "AlternatingColors")]
[JsonDerivedType(typeof(PixelChaseParameters), "PixelChase")]
[JsonDerivedType(typeof(CometParameters), "Comet")]
[JsonDerivedType(typeof(RandomColorParameters), "RandomColor")]
[JsonDerivedType(typeof(RainbowSolidParameters), "RainbowSolid")]
[JsonDerivedType(typeof(ShapeParameters), "Shape")]
[JsonDerivedType(typeof(EqualizerParameters), "Equalizer")]
[JsonDerivedType(typeof(RandomChaseParameters), "RandomChase")]
[JsonDerivedType(typeof(RandomSnakeParameters), "RandomSnake")]
[JsonDerivedType(typeof(GeneratorParameters), "Generator")]
[JsonDerivedType(typeof(HoneycombParameters), "Honeycomb")]
[JsonDerivedType(typeof(ContentParameters), "Content")]
[JsonDerivedType(typeof(PolygonGridParameters), "PolygonGrid")]
[JsonDerivedType(typeof(LavaParameters), "Lava")]
public class EffectParameters
{
    // Base settings shared by every effect; the derived types listed above add their own.
    [DisplayName("Sebesség")] public double Speed { get; set; } = 1.0;
    [DisplayName("Fényerő (0–1)")] public double Brightness { get; set; } = 0.6;
    [DisplayName("Egyedi színpaletta használata")] public bool UsePalette { get; set; }
    // Colors are stored as hex text, e.g. "FF4000", not as PixelColor values.
    [Browsable(false)] public string PrimaryColor { get; set; } = "FF4000";
    [Browsable(false)] public string SecondaryColor { get; set; } = "0040FF";
    [Browsable(false)] public List<string> Palette { get; set; } = new();
    [DisplayName("Mozgás alakja")] public MotionShape Motion { get; set; }
    [DisplayName("Alap futási irány")] public MotionDirection TravelDirection { get; set; }
    [DisplayName("Dőlési szög (fok)")] public double AngleDegrees { get; set; }
    [DisplayName("Oda-vissza")] public bool PingPong { get; set; }
    // Length of one back-and-forth cycle in seconds, as the label says.
    [DisplayName("Oda-vissza ciklus (s)")] public double PingPongSeconds { get; set; } = 4;
    // Center is given as a fraction of the matrix, 0 to 1 on each axis per the labels.
    [DisplayName("Középpont X (0–1)")] public double CenterX { get; set; } = 0.5;
    [DisplayName("Középpont Y (0–1)")] public double CenterY { get; set; } = 0.5;
    [DisplayName("Alak sűrűsége / fordulatok")] public double ShapeTurns { get; set; } = 2;
    [DisplayName("Fázis")] public double Phase { get; set; }
    [DisplayName("Méret")] public int Size { get; set; } = 20;
    [DisplayName("Térköz")] public int Spacing { get; set; } = 5;
    [DisplayName("Irány")] public PixelDirection Direction { get; set; }
    [DisplayName("Fordított")] public bool Reverse { get; set; }
    // Both overlays are created with the object, so a new parameters instance always has them.
    [DisplayName("Szöveg réteg")] public TextOverlayParameters TextOverlay { get; set; } = new();
    [DisplayName("PNG réteg")] public ImageOverlayParameters ImageOverlay { get; set; } = new();
}

/// <summary>
/// A named, reusable effect with its parameters and default timing.
/// </summary>
public sealed class EffectPreset
{
    [Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
    [DisplayName("Név")] public string Name { get; set; } = "Szivárvány";
    /// <summary>
    /// Set separately from Parameters: the defaults pair "Rainbow" with RainbowParameters, and
    /// nothing in this class keeps the two in step when one changes.
    /// </summary>
    [DisplayName("Effekt")] public string EffectType { get; set; } = "Rainbow";
    [Browsable(false)] public EffectParameters Parameters { get; set; } = new RainbowParameters();
    /// <summary>
    /// Duration and fade times are in seconds, as the labels state.
    /// </summary>
    [DisplayName("Időtartam (s)")] public double DefaultDuration { get; set; } = 10;
    [DisplayName("Beúszás (s)")] public double FadeIn { get; set; } = 1;
    [DisplayName("Kiúszás (s)")] public double FadeOut { get; set; } = 1;
    public override string ToString() => Name;
}
