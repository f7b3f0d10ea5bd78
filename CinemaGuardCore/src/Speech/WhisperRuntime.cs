/*
 * Lists Whisper runtime backends, from CUDA builds through Vulkan to CPU variants.
 */
namespace CinemaGuard.Core.Speech;

public enum WhisperRuntime
{
    Cuda13,
    Cuda12,
    Vulkan,
    Cpu,
    CpuNoAvx
}
