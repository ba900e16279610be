/*
 * Locates one LED pixel by controller, port, universes and DMX channel.
 */
using System;

namespace LedMatrixArtNetStudio.Core;

public readonly record struct PixelAddress(
    Guid ControllerId,
    int Port,
    int DisplayUniverse,
    int WireUniverse,
    int DmxChannel);
