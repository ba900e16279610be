/*
 * Declares the selectable effect kinds and the IEffect contract, whose Render fills a framebuffer
 * span for a given time and context.
 */
using System;
using System.Numerics;
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.Effects;
public enum EffectKind{SolidColor,Gradient,Rainbow,RainbowChase,ColorChase,TheaterChase,Wipe,Scanner,Pulse,Breathing,Twinkle,Sparkle,Strobe,Wave,AlternatingColors,PixelChase,Comet,RandomColor,RainbowSolid}
public interface IEffect{string Name{get;}void Render(TimeSpan time,Span<PixelColor> framebuffer,EffectContext context);}
