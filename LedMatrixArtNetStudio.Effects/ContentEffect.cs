/*
 * Fills the whole buffer with one flat colour: the secondary colour scaled by background level
 * times brightness. Time and pixel position are ignored.
 */
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.Effects;
public sealed class ContentEffect:IEffect{private readonly string name;public ContentEffect(string name){this.name=name;}public string Name=>name;public void Render(TimeSpan time,Span<PixelColor> framebuffer,EffectContext context){var parameters=(ContentParameters)context.Parameters;framebuffer.Fill(EffectLibrary.ParseColor(parameters.SecondaryColor).Scale(parameters.BackgroundLevel*parameters.Brightness));}}
