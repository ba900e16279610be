/*
 * Runs wiring test patterns on a filtered subset of mapped pixel routes. The constructor resolves
 * the chosen controller and strip from the project, then keeps only the routes matching the scope.
 * Each Render call blackens the whole frame and colours just those routes. The pattern runs in
 * route order, so a chase or counter walks the physical wiring sequence.
 */
using System.ComponentModel;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
namespace LedMatrixArtNetStudio.Effects;

public sealed class TestSettings
{
    /// <summary>
    /// User-facing numbers are 1-based; only WireUniverse is 0-based.
    /// </summary>
    [DisplayName("Hatókör")]
    public TestScope Scope { get; set; }
    [DisplayName("Minta")]
    public TestPattern Pattern { get; set; } = TestPattern.PixelCounter;
    [DisplayName("Controller sorszáma (1-től)")]
    public int ControllerNumber { get; set; } = 1;
    [DisplayName("Port (1-től)")]
    public int Port { get; set; } = 1;
    [DisplayName("Szalag sorszáma (1-től)")]
    public int StripNumber { get; set; } = 1;
    [DisplayName("Wire universe (0-tól)")]
    public int WireUniverse { get; set; }
    [DisplayName("Pixel (1-től)")]
    public int Pixel { get; set; } = 1;
    [DisplayName("Pixel / másodperc")]
    public double Speed { get; set; } = 10;
}

public sealed class InstallationTest
{
    private readonly PixelRoute[] routes;
    private readonly TestSettings settings;
    public InstallationTest(FrameMapping map, StudioProject p, TestSettings settings)
    {
        this.settings = settings;
        // The controller is chosen by its position in the list, while the strip is matched by its
        // Number. Either one falls back to Guid.Empty when absent.
        var controller = p.Controllers.ElementAtOrDefault(settings.ControllerNumber - 1)?.Id ?? Guid.Empty;
        var strip = p.Strips.FirstOrDefault(s => s.Number == settings.StripNumber)?.Id ?? Guid.Empty;
        routes = [.. map.Routes.Where(r => settings.Scope switch {
            TestScope.Controller => map.Universes[r.UniverseIndex].Controller.Id == controller,
            TestScope.Port => map.Universes[r.UniverseIndex].Controller.Id == controller && r.Port == settings.Port,
            TestScope.Strip => r.StripId == strip,
            TestScope.Universe => map.Universes[r.UniverseIndex].WireUniverse == settings.WireUniverse,
            TestScope.Pixel => r.StripId == strip && r.LogicalPixel == settings.Pixel - 1,
            _ => true })];
    }
    public void Render(double seconds, Span<PixelColor> frame)
    {
        // Clearing first leaves every route outside the scope black.
        frame.Clear();
        if (routes.Length == 0)
            return;
        // Speed is floored at 0.1 pixels per second. At 10 pixels per second, 3.5 s and 20 routes,
        // the index is 35 % 20 = 15.
        var chase = (int)(seconds * Math.Max(.1, settings.Speed) % routes.Length);
        for (var i = 0; i < routes.Length; i++)
        {
            var color = settings.Pattern switch
            {
                TestPattern.Red => new PixelColor(255, 0, 0),
                TestPattern.Green => new PixelColor(0, 255, 0),
                TestPattern.Blue => new PixelColor(0, 0, 255),
                TestPattern.White => new PixelColor(255, 255, 255, 255),
                TestPattern.Black => new PixelColor(),
                TestPattern.Rainbow => EffectLibrary.Hue((double)i / routes.Length + seconds * .1),
                TestPattern.Chase => Math.Abs(i - chase) < 5 ? new PixelColor(255, 80, 0) : new PixelColor(),
                TestPattern.SinglePixel => i == settings.Pixel - 1 || settings.Scope == TestScope.Pixel ? new PixelColor(255, 255, 255, 255) : new PixelColor(),
                TestPattern.PixelCounter => i == chase ? new PixelColor(255, 255, 255, 255) : new PixelColor(),
                TestPattern.OddEven => (i + (int)seconds) % 2 == 0 ? new PixelColor(255, 0, 0) : new PixelColor(0, 0, 255),
                _ => new PixelColor()
            };
            // i orders the routes, while VirtualIndex picks the framebuffer slot.
            frame[routes[i].VirtualIndex] = color;
        }
    }
}
