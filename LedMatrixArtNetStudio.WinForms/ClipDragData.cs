/*
 * Drag payload naming a clip's source, cue type and optional sequence index.
 */
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

public sealed record ClipDragData(Guid SourceId, CueType Type, int SequenceIndex = -1);
