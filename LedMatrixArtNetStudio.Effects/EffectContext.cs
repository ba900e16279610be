/*
 * Carries the frame size, the parameters and optional per-pixel strip index and position arrays
 * into each render.
 */
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.Effects;

public readonly record struct EffectContext(int Width,int Height,EffectParameters Parameters,int[]? StripIndices=null,double[]? StripPositions=null);
