/*
 * Two positional records carry playback requests and reports as value objects, so two instances
 * with equal fields compare equal, and fields change only by making a new instance.
 */
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>
/// Callers may leave out DirectJump and HeldSequence, which then default to false and -1.
/// </summary>
public sealed record PlaybackCommand(
    PlaybackMode Mode,
    EffectPreset Effect,
    VideoClip Video,
    TestSettings Test,
    int ShowIndex,
    bool Playing,
    bool Stopped,
    bool Blackout,
    bool Output,
    long SeekVersion,
    double SeekSeconds,
    bool DirectJump = false,
    int HeldSequence = -1);

/// <summary>
/// When omitted, SequenceIndex and ShowIndex default to -1, and Performance defaults to an empty
/// string.
/// </summary>
public sealed record PlaybackStatus(
    double Elapsed,
    double Remaining,
    string CurrentCue,
    string NextCue,
    double Fps,
    long Packets,
    long GeneratedPackets,
    int UniverseCount,
    string Error,
    int SequenceIndex = -1,
    int ShowIndex = -1,
    string Performance = "");
