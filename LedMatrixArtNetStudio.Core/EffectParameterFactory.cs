/*
 * Maps an effect type name to a new parameter object holding that effect's defaults, so every call
 * returns a fresh instance. Several names share one parameter class, and the caller tells them
 * apart by the name, not by the object.
 */
namespace LedMatrixArtNetStudio.Core;

/// <summary>Visszaadja a megadott effekttípushoz tartozó paraméterobjektumot.</summary>
public static class EffectParameterFactory
{
    public static EffectParameters Create(string type) => type switch
    {
        "Text" => new ContentParameters { TextOverlay = new TextOverlayParameters { Enabled = true } },
        "Png" => new ContentParameters { ImageOverlay = new ImageOverlayParameters { Enabled = true } },
        "Lava" => new LavaParameters(),
        "PolygonGrid" => new PolygonGridParameters(),
        "Honeycomb" => new HoneycombParameters(),
        "NokiaSnake" => new RandomSnakeParameters { NokiaStyle = true, CellSize = 4, Thickness = 4 },
        "ZigzagLines" or "TunnelLines" or "RainRings" or "LaserLines" or "HockeyRink" or "ShapeGenerator" or "Radar" or "FootballPitch" => new GeneratorParameters(),
        "Equalizer" => new EqualizerParameters(),
        "RandomChase" => new RandomChaseParameters(),
        "RandomSnake" => new RandomSnakeParameters(),
        "SpiralShape" or "Heart" or "Circle" or "Square" or "FanShape" => new ShapeParameters(),
        "SolidColor" => new SolidColorParameters(),
        "Gradient" => new GradientParameters(),
        "Rainbow" => new RainbowParameters(),
        "RainbowSolid" => new RainbowSolidParameters(),
        "RainbowChase" => new RainbowChaseParameters(),
        "ColorChase" => new ColorChaseParameters(),
        "TheaterChase" => new TheaterChaseParameters(),
        "Wipe" => new WipeParameters(),
        "Scanner" => new ScannerParameters(),
        "Pulse" => new PulseParameters(),
        "Breathing" => new BreathingParameters(),
        "Twinkle" => new TwinkleParameters(),
        "Sparkle" => new SparkleParameters(),
        "Strobe" => new StrobeParameters(),
        "Wave" => new WaveParameters(),
        "AlternatingColors" => new AlternatingColorsParameters(),
        "PixelChase" => new PixelChaseParameters(),
        "Comet" => new CometParameters(),
        "RandomColor" => new RandomColorParameters(),
        _ => throw new ArgumentException("Ismeretlen effekt: " + type)
    };
}
