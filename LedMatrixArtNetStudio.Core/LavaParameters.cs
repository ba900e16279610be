/*
 * Holds the settings for the lava effect with their defaults, and the constructor also sets the
 * inherited colours and a bottom-to-top travel direction.
 */
using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;

public sealed class LavaParameters : EffectParameters
{
    [DisplayName("Vászon képaránya")] public double CanvasAspect { get; set; } = 1.6;
    [DisplayName("Lávafoltok sűrűsége")] public double BlobScale { get; set; } = 3;
    [DisplayName("Áramlás sebessége")] public double FlowSpeed { get; set; } = 0.16;
    [DisplayName("Hullámzás erőssége (0–2)")] public double Turbulence { get; set; } = 0.8;
    [DisplayName("Alakváltozás sebessége")] public double MorphSpeed { get; set; } = 0.35;
    [DisplayName("Izzás erőssége (0–1)")] public double Heat { get; set; } = 0.58;
    /// <summary>
    /// This class does not check the ranges given in the labels.
    /// </summary>
    [DisplayName("Kontraszt (0,2–5)")] public double Contrast { get; set; } = 1.8;
    [DisplayName("Véletlen minta alapja")] public int Seed { get; set; } = 43;
    public LavaParameters() { PrimaryColor = "FFE5A0"; SecondaryColor = "160100"; TravelDirection = MotionDirection.BottomToTop; }
}
