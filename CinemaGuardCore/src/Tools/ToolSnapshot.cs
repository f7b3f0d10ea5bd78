/*
 * Record grouping tool statuses, ffmpeg, Docker and Phonon readiness flags, the effective runtime
 * and check time.
 */
using CinemaGuard.Core.Settings;

namespace CinemaGuard.Core.Tools;

/// <summary>
/// DockerEngineRunning is optional and is false unless set.
/// </summary>
public sealed record ToolSnapshot(
    IReadOnlyList<ToolStatus> Tools,
    bool FfmpegReady,
    bool DockerEngineReady,
    bool DockerImagePresent,
    bool PhononAvailable,
    PhononRuntimeMode EffectiveRuntime,
    DateTimeOffset CheckedAt,
    bool DockerEngineRunning = false);
