/*
 * Renders one frame, taken at 7.3 seconds, of each of ten generator effects into a 280×180 tile.
 * The tiles are placed in a three-column grid under their display names on a 960×1000 sheet, which
 * is saved to the given path.
 */
using System.Drawing;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms
{
/// <summary>Kézi ellenőrzés: a generátor-effektek egy-egy 280×180-as képkockája egy galérialapon.</summary>
internal static class GeneratorGallery
{
    public static void Save(string path)
    {
        string[] names = ["RandomSnake", "NokiaSnake", "ShapeGenerator", "RainRings", "Radar", "LaserLines", "ZigzagLines", "TunnelLines", "FootballPitch", "HockeyRink"];
        using var bitmap = new Bitmap(960, 1000); using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(StudioTheme.Background);
        using var font = new Font("Segoe UI", 11);
        for (int i = 0; i < names.Length; i++)
        {
            var parameters = EffectParameterFactory.Create(names[i]);
            // Every effect gets full brightness and the same two colours, so the tiles differ only
            // in generator behaviour.
            parameters.Brightness = 1; parameters.PrimaryColor = "00FF88"; parameters.SecondaryColor = "FF2060";
            if (parameters is RandomSnakeParameters snake) { snake.Count = 3; snake.CellSize = 6; snake.Thickness = 6; snake.Length = 30; }
            if (parameters is GeneratorParameters generator)
            {
                // The aspect ratio is set to tile height over width, matching the 280×180 render
                // field.
                generator.Aspect = 180.0 / 280;
                if (names[i] == "ShapeGenerator") { generator.Shape = GeneratorShape.Heart; generator.Animation = GeneratorMotion.Drift; generator.Scale = .23; generator.Count = 5; }
            }
            const int width = 280, height = 180;
            var field = new PixelColor[width * height];
            EffectLibrary.Create(names[i]).Render(TimeSpan.FromSeconds(7.3), field, new EffectContext(width, height, parameters));
            using var tile = new Bitmap(width, height);
            // Each rendered pixel is copied as an opaque colour; the pixel array is indexed row by
            // row.
            for (int index = 0; index < field.Length; index++) tile.SetPixel(index % width, index / width, Color.FromArgb(field[index].R, field[index].G, field[index].B));
            // Tiles are placed 320 px apart horizontally and 250 px apart vertically. For example,
            // i = 4 gives column 1, row 1, at (340, 265). The tenth tile starts row 3 at y = 765,
            // and its image ends at 987, inside the 1000 px sheet.
            int x = i % 3 * 320 + 20, y = i / 3 * 250 + 15;
            graphics.DrawString(EffectLibrary.Names[names[i]], font, Brushes.White, new RectangleF(x, y, 280, 40));
            graphics.DrawImageUnscaled(tile, x, y + 42);
        }
        bitmap.Save(path);
    }
}
}
