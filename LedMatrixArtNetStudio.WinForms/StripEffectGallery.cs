/*
 * Renders three strip effects at the same fixed moment of 7.3 seconds, with full brightness and a
 * shared three-colour palette. They are saved side by side with their display names as a 960 × 270
 * image. Each effect draws into its own pixel buffer, which is copied into a bitmap and scaled
 * into a 280 × 168 slot starting 320 pixels after the previous one.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

internal static class StripEffectGallery
{
    public static void Save(string path)
    {
        using var sheet = new Bitmap(960, 270);
        using var graphics = Graphics.FromImage(sheet);
        graphics.Clear(StudioTheme.Background);
        using var font = new Font("Segoe UI", 11);
        string[] ids = ["Equalizer", "RandomChase", "RandomSnake"];
        for (int index = 0; index < ids.Length; index++)
        {
            var p = EffectParameterFactory.Create(ids[index]);
            p.Brightness = 1; p.UsePalette = true; p.Palette = ["00DDFF", "00FF88", "FF0080"];
            if (p is RandomSnakeParameters snake) { snake.CellSize = 6; snake.Length = 45; }
            const int gw = 280;
            // The first two effects render as single 280 × 12 strips and are stretched fourteen
            // times vertically by the bicubic draw. The third, index 2 in ids, gets a full 280 ×
            // 168 grid for the snake settings.
            int gh = index == 2 ? 168 : 12;
            var pixels = new PixelColor[gw * gh];
            EffectLibrary.Create(ids[index]).Render(TimeSpan.FromSeconds(7.3), pixels, new EffectContext(gw, gh, p, null, null));
            using var image = new Bitmap(gw, gh);
            for (int i = 0; i < pixels.Length; i++)
                image.SetPixel(i % gw, i / gw, Color.FromArgb(pixels[i].R, pixels[i].G, pixels[i].B));
            graphics.InterpolationMode = InterpolationMode.Bicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(image, new Rectangle(index * 320 + 20, 60, 280, 168));
            graphics.DrawString(EffectLibrary.Names[ids[index]], font, Brushes.White,
                new RectangleF(index * 320 + 20, 12, 280, 45));
        }
        sheet.Save(path);
    }
}
