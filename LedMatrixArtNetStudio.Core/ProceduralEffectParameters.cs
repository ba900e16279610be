/*
 * Declares one settings class per lighting effect. Each class derives from EffectParameters and
 * adds tunables with defaults set by property initializers. Each property carries a Hungarian
 * System.ComponentModel DisplayName label for editors that read component attributes.
 * ScannerParameters is the only class with several properties. The classes only hold data: nothing
 * in this file reads or checks the values.
 */
namespace LedMatrixArtNetStudio.Core;

public sealed class RainbowSolidParameters : EffectParameters
{
    /// <summary>
    /// DisplayName sets the text a property grid shows in place of the property name, and the unit
    /// (seconds) appears only in that label.
    /// </summary>
    [System.ComponentModel.DisplayName("Teljes színkör ideje (s)")] public double CycleSeconds { get; set; } = 10.0;
}
public sealed class SolidColorParameters : EffectParameters
{
    /// <summary>
    /// Because the type is byte, the value is limited to 0–255, and it starts at 0 since there is
    /// no initializer.
    /// </summary>
    [System.ComponentModel.DisplayName("Fehér csatorna (RGBW)")] public byte WhiteLevel { get; set; }
}
public sealed class GradientParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Függőleges átmenet")] public bool Vertical { get; set; }
}
public sealed class RainbowParameters : EffectParameters
{
    /// <summary>
    /// The default of 1.0 comes from the initializer, like every other non-zero default in this
    /// file.
    /// </summary>
    [System.ComponentModel.DisplayName("Szivárvány periódusok")] public double Cycles { get; set; } = 1.0;
}
public sealed class RainbowChaseParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Színváltás sebessége")] public double HueSpeed { get; set; } = 0.2;
}
public sealed class ColorChaseParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Háttér fényereje")] public double BackgroundLevel { get; set; } = 1.0;
}
public sealed class TheaterChaseParameters : EffectParameters
{
    /// <summary>
    /// A plain int with a default of 1; no setter logic keeps it positive.
    /// </summary>
    [System.ComponentModel.DisplayName("Világító pixelek")] public int LitWidth { get; set; } = 1;
}
public sealed class WipeParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Ciklusidő (s)")] public double CycleSeconds { get; set; } = 4.0;
}
public sealed class ScannerParameters : EffectParameters
{
    /// <summary>A fényfolt követési fázisa minden szalagnál (0–1 fordulat).</summary>
    [System.ComponentModel.DisplayName("Szalagok fáziseltolása (fordulat)")] public double StripPhase { get; set; }
    /// <summary>
    /// AlternateStrips and RandomStripPhase have no initializer, so both start false, and
    /// StripPhase starts at 0.
    /// </summary>
    [System.ComponentModel.DisplayName("Váltakozó szalagirány")] public bool AlternateStrips { get; set; }
    [System.ComponentModel.DisplayName("Véletlen szalagfázis")] public bool RandomStripPhase { get; set; }
    /// <summary>
    /// The 0–1 range is stated only in the label; the setter accepts any double, negative ones
    /// included.
    /// </summary>
    [System.ComponentModel.DisplayName("Szalagonkénti sebességeltérés (0–1)")] public double StripSpeedVariation { get; set; }
    [System.ComponentModel.DisplayName("Fényfolt esése")] public double Softness { get; set; } = 1.0;
}
public sealed class PulseParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Frekvencia (Hz)")] public double Frequency { get; set; } = 1.0;
}
public sealed class BreathingParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Légzés görbéje")] public double Depth { get; set; } = 2.0;
}
public sealed class TwinkleParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Sűrűség")] public double Density { get; set; } = 1.0;
}
public sealed class SparkleParameters : EffectParameters
{
    /// <summary>
    /// This has the same label as ColorChaseParameters.BackgroundLevel but a much lower default,
    /// 0.05 instead of 1.0.
    /// </summary>
    [System.ComponentModel.DisplayName("Háttér fényereje")] public double BackgroundLevel { get; set; } = 0.05;
}
public sealed class StrobeParameters : EffectParameters
{
    /// <summary>
    /// As with StripSpeedVariation, the 0–1 bound lives only in the display label.
    /// </summary>
    [System.ComponentModel.DisplayName("Kitöltés (0–1)")] public double DutyCycle { get; set; } = 0.15;
}
public sealed class WaveParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Sorok fáziseltolása")] public double RowPhase { get; set; } = 0.2;
}
public sealed class AlternatingColorsParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Váltási idő (s)")] public double StepSeconds { get; set; } = 1.0;
}
public sealed class PixelChaseParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Fénypont szélessége")] public int PixelWidth { get; set; } = 1;
}
public sealed class CometParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Csóva esése")] public double TailExponent { get; set; } = 1.0;
}
public sealed class RandomColorParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Színváltási idő (s)")] public double ChangeSeconds { get; set; } = 1.0;
}
