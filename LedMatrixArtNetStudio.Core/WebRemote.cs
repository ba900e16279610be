/*
 * Immutable records for the web remote's data: shows hold lists of cues, each cue names its source
 * by SourceId, and a snapshot bundles sources and shows under a revision.
 */
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;

/// <summary>Webes távirányító adatformátuma.</summary>
public sealed record WebRemoteSource(string Id, string Name, string Kind);
public sealed record WebRemoteCue(string Name, string SourceId, string Type, double Duration, double FadeIn, double FadeOut, int LoopCount, double SpeedMultiplier, double Brightness, bool Valid);
public sealed record WebRemoteShow(string Id, string Name, bool AutoAdvance, bool LoopShow, IReadOnlyList<WebRemoteCue> Cues);

public sealed record WebRemoteBoardSnapshot(
    string Revision,
    IReadOnlyList<WebRemoteSource> Sources,
    IReadOnlyList<WebRemoteShow> Shows);
