using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// Parameters for the content presets (video, camera and so on). Inherits the blend and time
/// options from <see cref="EffectParameters"/> and adds the backdrop level and the canvas the
/// source is fitted into.
/// </summary>
public sealed class ContentParameters : EffectParameters
{
    /// <summary>
    /// How much of the source's own picture sits behind the content: 0 shows only the content
    /// layer over black, 1 leaves the source's picture at full weight underneath it.
    /// </summary>
    [DisplayName("Háttér fényereje (0–1)")]
    public double BackgroundLevel { get; set; }

    /// <summary>
    /// The canvas the source is fitted into, as width over height.
    /// </summary>
    [DisplayName("Vászon képaránya (szélesség / magasság)")]
    public double CanvasAspect { get; set; } = 1.6;
}
