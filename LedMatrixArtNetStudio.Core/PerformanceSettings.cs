/*
 * User-editable rendering and video performance options, with labels and defaults for a property
 * grid. The GPU options pair a switch with a minimum pixel count, and the buffer options give a
 * frame count and a size in megabytes.
 */
using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;
public sealed class PerformanceSettings
{
    [DisplayName("GPU effektek (automatikus CPU tartalék)")] public bool GpuEffects { get; set; } = true;
    [DisplayName("GPU minimális pixelszám")] public int GpuMinimumPixels { get; set; } = 32768;
    [DisplayName("Automatikus dekóderválasztás (mérés)")] public bool AutoVideoBackend { get; set; } = true;
    [DisplayName("Hardveres videódekódolás kérése")] public bool HardwareVideo { get; set; } = true;
    [DisplayName("Videópuffer (képkocka)")] public int BufferFrames { get; set; } = 12;
    [DisplayName("Puffer memória / videó (MB)")] public int BufferMegabytes { get; set; } = 64;
}
