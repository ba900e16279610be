/*
 * The text and PNG layers every effect carries, drawn over the rendered frame, and the honeycomb
 * effect's parameter set. OverlayTransform holds what both layers share: place, size, opacity and
 * animation; positions and amplitudes are fractions of the canvas. The defaults are a disabled,
 * centred, still layer that passes ProjectValidator.ValidateEffect.
 */
using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;

[TypeConverter(typeof(ExpandableObjectConverter))]
public class OverlayTransform
{
    [DisplayName("Engedélyezve")] public bool Enabled { get; set; }
    [DisplayName("Hely X (0–1)")] public double X { get; set; } = 0.5;
    [DisplayName("Hely Y (0–1)")] public double Y { get; set; } = 0.5;
    [DisplayName("Méret (0,01–20)")] public double Scale { get; set; } = 1;
    [DisplayName("Átlátszatlanság (0–1)")] public double Opacity { get; set; } = 1;
    [DisplayName("Pulzálás (0–0,95)")] public double PulseDepth { get; set; }
    [DisplayName("Kitérés (0–1)")] public double Amplitude { get; set; } = 0.25;
    [DisplayName("Ciklusidő (s)")] public double CycleSeconds { get; set; } = 4;
    [DisplayName("Haladási sebesség (vászon/s)")] public double TravelSpeed { get; set; } = 0.1;
    [DisplayName("Haladási szög (fok)")] public double TravelAngle { get; set; }
    [DisplayName("Elforgatás (fok)")] public double Rotation { get; set; }
    [DisplayName("Forgási sebesség (fok/s)")] public double RotationSpeed { get; set; }
    [DisplayName("Mozgás")] public OverlayMotion Animation { get; set; }
    public override string ToString() => Enabled ? "BE" : "KI";
}

/// <summary>
/// FontSize is a fraction of the canvas height; Color is hex text like the effect colours.
/// </summary>
public sealed class TextOverlayParameters : OverlayTransform
{
    [DisplayName("Szöveg")] public string Text { get; set; } = "";
    [DisplayName("Szín")] public string Color { get; set; } = "FFFFFF";
    [DisplayName("Betűtípus")] public string FontFamily { get; set; } = "Arial";
    [DisplayName("Betűméret (képmagasság aránya)")] public double FontSize { get; set; } = 0.2;
    [DisplayName("Félkövér")] public bool Bold { get; set; }
}

/// <summary>
/// Width is a fraction of the canvas width.
/// </summary>
public sealed class ImageOverlayParameters : OverlayTransform
{
    [Browsable(false)] public string PngBase64 { get; set; } = "";
    [DisplayName("Fájlnév")] public string FileName { get; set; } = "";
    [DisplayName("Szélesség (vászon aránya)")] public double Width { get; set; } = 0.5;
}

/// <summary>
/// Sizes are fractions of the canvas height; the background uses the secondary colour.
/// </summary>
public sealed class HoneycombParameters : EffectParameters
{
    [DisplayName("Vászon képaránya")] public double CanvasAspect { get; set; } = 1.6;
    [DisplayName("Cellasugár (képmagasság aránya)")] public double CellRadius { get; set; } = 0.15;
    [DisplayName("Vonalvastagság (cellaméret aránya)")] public double LineWidth { get; set; } = 0.08;
    [DisplayName("Fényudvar (cellaméret aránya)")] public double GlowWidth { get; set; } = 0.1;
    [DisplayName("Pulzálás mértéke (0–0,95)")] public double PulseDepth { get; set; } = 0.3;
    [DisplayName("Pulzálás ciklusa (s)")] public double PulseSeconds { get; set; } = 4;
    [DisplayName("Háttér fényereje (0–1)")] public double BackgroundLevel { get; set; } = 0.2;
    [DisplayName("Rács haladása (képmagasság/s)")] public double DriftSpeed { get; set; } = 0.05;
    [DisplayName("Cellák elforgatása (fok)")] public double CellPhaseDegrees { get; set; }
    [DisplayName("Rács forgatása (fok)")] public double GridRotation { get; set; }
    [DisplayName("Kitöltött cellák")] public bool Filled { get; set; }
}
