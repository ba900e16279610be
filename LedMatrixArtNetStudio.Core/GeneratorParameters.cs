/*
 * Holds the editable settings for the line and shape generator effects, where each DisplayName is
 * the label shown for the value and the initializers give a new instance its defaults.
 */
using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;

public sealed class GeneratorParameters : EffectParameters
{
    [DisplayName("Alakzat")] public GeneratorShape Shape { get; set; }
    [DisplayName("Alakzat kitöltése")] public bool Filled { get; set; }
    [DisplayName("Animáció")] public GeneratorMotion Animation { get; set; } = GeneratorMotion.Expand;
    [DisplayName("Alakzatok / vonalak száma")] public int Count { get; set; } = 6;
    [DisplayName("Ciklusidő (s)")] public double CycleSeconds { get; set; } = 3;
    /// <summary>
    /// The range in the label is not enforced here, so any double is accepted.
    /// </summary>
    [DisplayName("Méret a képhez képest (0–2)")] public double Scale { get; set; } = 0.35;
    [DisplayName("Vonalvastagság (képhányad)")] public double LineWidth { get; set; } = 0.015;
    [DisplayName("Alakzat oldalaránya")] public double Aspect { get; set; } = 1;
    [DisplayName("Forgás (fok / s)")] public double RotationSpeed { get; set; } = 15;
    [DisplayName("Véletlen minta száma")] public int Seed { get; set; } = 1;
    [DisplayName("Radar csóva (fok)")] public double RadarTrail { get; set; } = 70;
}
