using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;
/// <summary>
/// Parameters for a shape effect that zooms an outline or filled shape from a start size to an end
/// size over a repeating cycle. The shape can rotate, take an aspect ratio and fan angle, and sit
/// over a background level.
/// </summary>
public sealed class ShapeParameters : EffectParameters
{
    [DisplayName("Zoom ciklusideje (s)")] public double CycleSeconds { get; set; } = 4;
    [DisplayName("Kezdő sugár / méret")] public double StartRadius { get; set; } = .03;
    [DisplayName("Végső sugár / méret")] public double EndRadius { get; set; } = 2;
    [DisplayName("Kontúr vastagsága")] public double Thickness { get; set; } = .08;
    [DisplayName("Alakzat oldalaránya")] public double Aspect { get; set; } = 1;
    [DisplayName("Legyező nyílásszöge (fok)")] public double FanDegrees { get; set; } = 90;
    /// <summary>
    /// The default 0 means the shape does not rotate.
    /// </summary>
    [DisplayName("Forgás (fok / s)")] public double RotationSpeed { get; set; }
    [DisplayName("Kitöltött alakzat")] public bool Filled { get; set; }
    [DisplayName("Háttér fényereje (0–1)")] public double BackgroundLevel { get; set; }
}
