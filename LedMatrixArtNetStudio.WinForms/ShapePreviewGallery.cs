/*
 * Renders the first frame of five shape effects with one shared palette into 160-pixel tiles and
 * saves them side by side, labelled, as a single image.
 */
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>Prezentációs kép az alakzateffektekről.</summary>
internal static class ShapePreviewGallery
{
    public static void Save(string path)
    {
        using var bitmap = new Bitmap(900, 210);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(StudioTheme.Background);
        using var font = new Font("Segoe UI", 10F);
        string[] effects = ["Circle", "Heart", "Square", "FanShape", "SpiralShape"];
        for (int ei = 0; ei < effects.Length; ei++)
        {
            var parameters = new ShapeParameters
            {
                StartRadius = 0.65, EndRadius = 0.65, Brightness = 1, UsePalette = true,
                Palette = ["00DDFF", "FF0080", "FFCC00"], Thickness = 0.06
            };
            var colors = new PixelColor[160 * 160];
            EffectLibrary.Create(effects[ei]).Render(TimeSpan.Zero, colors,
                new EffectContext(160, 160, parameters, null, null));
            using var tile = new Bitmap(160, 160);
            // Colors are row-major: index 321 maps to x 1, y 2. Alpha is not carried over, so
            // every pixel is opaque.
            for (int i = 0; i < colors.Length; i++)
                tile.SetPixel(i % 160, i / 160,
                    Color.FromArgb(colors[i].R, colors[i].G, colors[i].B));
            // Tiles sit 180 pixels apart starting at x 10, so the fifth starts at 730 and ends at
            // 890, inside the 900-pixel width; labels at y 176 stay within the 210 height.
            graphics.DrawImage(tile, ei * 180 + 10, 10);
            graphics.DrawString(EffectLibrary.Names[effects[ei]], font, Brushes.White,
                new RectangleF(ei * 180 + 8, 176, 170, 32));
        }
        bitmap.Save(path);
    }
}
