/*
 * Copies one strip's address-section pattern onto every strip that is not mapped to a controller
 * with a node. It also declares parameter sets for the equalizer, random chase and random snake
 * effects. ApplyToAll validates the source pattern and builds and validates the sections for every
 * target strip before assigning any of them, so a single failing strip leaves all strips
 * unchanged.
 */
namespace LedMatrixArtNetStudio.Core;

public static class StripAddressEditing
{
    /// <summary>
    /// With directionsOnly, each strip keeps its own boundaries and takes only the directions,
    /// matched by index. Otherwise, boundaries are scaled by LED density so that they fall at the
    /// same metre position.
    /// </summary>
    public static void ApplyToAll(StudioProject project, LedStrip source, IReadOnlyList<StripAddressSection> sections, bool directionsOnly)
    {
        // Validates a throwaway strip built from the source's count and density with copies of the
        // given sections.
        MappingEngine.ValidateSections(new LedStrip { PixelCount = source.PixelCount, LedDensityPerMeter = source.LedDensityPerMeter,
            AddressSections = [.. sections.Select(s => new StripAddressSection { EndPixel = s.EndPixel, Direction = s.Direction })] });
        var changes = new List<(LedStrip Strip, List<StripAddressSection> Sections)>();
        // The source strip is not excluded, so it is rewritten as well when it is unmanaged.
        var managed = project.Mappings.Where(m => project.Controllers.Any(c => c.Id == m.ControllerId && c.Node is not null))
            .Select(m => m.StripId).ToHashSet();
        foreach (var strip in project.Strips.Where(s => !managed.Contains(s.Id)))
        {
            var result = new List<StripAddressSection>();
            if (directionsOnly)
            {
                // A strip with no sections counts as one section that covers the whole strip.
                var current = strip.AddressSections.Count == 0 ? [new StripAddressSection { EndPixel = strip.PixelCount }] : strip.AddressSections;
                if (current.Count != sections.Count) throw new ArgumentException($"{strip.Name}: eltérő szakaszszám. A határok másolását válassza, vagy egyeztesse a szakaszok számát.");
                for (var i = 0; i < current.Count; i++) result.Add(new() { EndPixel = current[i].EndPixel, Direction = sections[i].Direction });
            }
            else for (var i = 0; i < sections.Count; i++)
            {
                // The last section always ends at the strip's own PixelCount; other boundaries are
                // scaled by the density ratio. A source at 60/m with EndPixel 30 gives 15 on a
                // 30/m strip, while EndPixel 15 gives 7.5, which is rejected below.
                var value = i == sections.Count - 1 ? strip.PixelCount : sections[i].EndPixel * (decimal)strip.LedDensityPerMeter / source.LedDensityPerMeter;
                if (value != decimal.Truncate(value)) throw new ArgumentException($"{strip.Name}: a másolt méterhatár nem egész pixelre esik.");
                result.Add(new() { EndPixel = (int)value, Direction = sections[i].Direction });
            }
            MappingEngine.ValidateSections(new LedStrip { PixelCount = strip.PixelCount, LedDensityPerMeter = strip.LedDensityPerMeter, AddressSections = result });
            changes.Add((strip, result));
        }
        // Assignment is deferred until every strip has passed validation; each strip receives its
        // own new list.
        foreach (var change in changes) change.Strip.AddressSections = change.Sections;
    }
}

/// <summary>
/// Values are only stored with their defaults; nothing here keeps MinimumLevel at or below
/// MaximumLevel or checks either range.
/// </summary>
public sealed class EqualizerParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Kiindulási oldal")] public EqualizerSide Side { get; set; }
    [System.ComponentModel.DisplayName("Szintváltás ideje (s)")] public double ChangeSeconds { get; set; } = 0.45;
    [System.ComponentModel.DisplayName("Minimális kitöltés (0–1)")] public double MinimumLevel { get; set; } = 0.05;
    [System.ComponentModel.DisplayName("Maximális kitöltés (0–1)")] public double MaximumLevel { get; set; } = 1;
    /// <summary>
    /// Seed defaults to 1 in all three parameter classes.
    /// </summary>
    [System.ComponentModel.DisplayName("Véletlen minta száma")] public int Seed { get; set; } = 1;
}

public sealed class RandomChaseParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Átfutás alapideje (s)")] public double CycleSeconds { get; set; } = 3;
    /// <summary>
    /// The setter accepts any value, including values outside the range shown in its display name.
    /// </summary>
    [System.ComponentModel.DisplayName("Szalagok sebességeltérése (0–0,95)")] public double SpeedVariation { get; set; } = 0.65;
    [System.ComponentModel.DisplayName("Csóva hossza (szalaghányad)")] public double TailLength { get; set; } = 0.15;
    [System.ComponentModel.DisplayName("Véletlen minta száma")] public int Seed { get; set; } = 1;
}

/// <summary>
/// The integer sizes and counts are not validated here, so zero or negative values can be set.
/// </summary>
public sealed class RandomSnakeParameters : EffectParameters
{
    [System.ComponentModel.DisplayName("Nokia stílus / eleségkeresés")] public bool NokiaStyle { get; set; }
    [System.ComponentModel.DisplayName("Kígyók száma")] public int Count { get; set; } = 1;
    [System.ComponentModel.DisplayName("Vastagság (pixel)")] public int Thickness { get; set; } = 1;
    [System.ComponentModel.DisplayName("Lépések másodpercenként")] public double StepsPerSecond { get; set; } = 12;
    [System.ComponentModel.DisplayName("Kígyó hossza (cellák)")] public int Length { get; set; } = 24;
    [System.ComponentModel.DisplayName("Rácscella mérete (pixel)")] public int CellSize { get; set; } = 1;
    [System.ComponentModel.DisplayName("Véletlen minta száma")] public int Seed { get; set; } = 1;
}
