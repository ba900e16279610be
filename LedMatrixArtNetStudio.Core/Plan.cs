/*
 * Derived totals for an LED layout: SurfacePlan sums its runs and outputs, DesignPlan sums its
 * surfaces and turns pixels into reels, power, supplies and injection branch figures via
 * DesignSettings. Every total is recomputed on each read.
 */
namespace LedMatrixArtNetStudio.Core;

public sealed record StructurePlan(int MainFrames, int Ribs, double MainSpacing, double RibSpacing, double MembersMeters, int RailPieces, double GuyRun, double GuyLength, int Guys, double Width, double Height, double Depth, double MassKg, double SideForceN, double RoofForceN);
public sealed record SurfacePlan(SpatialSurface Surface, PlanRun[] Runs, PlanOutput[] Outputs, StructurePlan Structure, string[] Notes)
{
    public double Length => Runs.Sum(r => r.Length); public int Pixels => Runs.Sum(r => r.Pixels); public int LogicalPixels => Runs.Sum(r => r.LogicalPixels); public int Channels => Runs.Sum(r => r.Channels);
    public int Ports => Outputs.Length; public int Controllers => Outputs.Select(o => o.Controller).Distinct().Count(); public int PowerBranches => Runs.Sum(r => r.PowerBranches);
}
public sealed record DesignPlan(DesignSettings Settings, SurfacePlan[] Surfaces)
{
    public double Length => Surfaces.Sum(s => s.Length); public int Pixels => Surfaces.Sum(s => s.Pixels); public int Channels => Surfaces.Sum(s => s.Channels);
    /// <summary>
    /// Counts distinct controllers across all surfaces, so one shared by two surfaces counts once,
    /// unlike summing each surface's Controllers.
    /// </summary>
    public int Controllers => Surfaces.SelectMany(s => s.Outputs).Select(o => o.Controller).Distinct().Count(); public int Ports => Surfaces.Sum(s => s.Ports);
    /// <summary>
    /// Pixels over density gives meters, summed design-wide before rounding up: 150 pixels at 60
    /// per meter is 2.5 m, one 5 m reel.
    /// </summary>
    public int Reels => (int)Math.Ceiling(Surfaces.SelectMany(s => s.Runs).Sum(r => r.Pixels / (double)Settings.Density) / Settings.ReelLength);
    public double DcWatts => Surfaces.SelectMany(s => s.Runs).Sum(r => r.Pixels / (double)Settings.Density) * Settings.WattsPerMeter;
    public double AcWatts => DcWatts / Settings.Efficiency; public double EnergyKwh => AcWatts * Settings.Hours / 1000;
    public int Supplies => Surfaces.SelectMany(s => s.Runs).Sum(r => r.PowerBranches) == 0 ? 0 : (int)Math.Ceiling(DcWatts / (Settings.SupplyWatts * Settings.SupplyUtilization));
    /// <summary>
    /// Caps length by injection length and by what BranchAmps allows, floored to whole pixels; the
    /// 1e-9 keeps 5 m at 60 per meter from flooring to 299 pixels.
    /// </summary>
    public double BranchLength => Math.Floor(Math.Min(Settings.InjectionLength, Settings.BranchAmps * Settings.Voltage / Settings.WattsPerMeter) * Settings.Density + 1e-9) / Settings.Density;
    public double BranchCurrent => Math.Min(Settings.BranchAmps, BranchLength * Settings.WattsPerMeter / Settings.Voltage);
    public double DropPercent => 0.035 * Settings.CableLength * BranchCurrent / Settings.CableArea / Settings.Voltage * 100;
}
