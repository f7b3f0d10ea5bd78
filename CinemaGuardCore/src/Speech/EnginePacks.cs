using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using CinemaGuard.Core.Logging;

namespace CinemaGuard.Core.Speech;

/// <summary>One optional download: its name, folder and the files it is made of.</summary>
public sealed record EnginePack(
    string Id,
    PackKind Kind,
    string Name,
    string Description,
    string RelativeFolder,
    long DiskSize,
    IReadOnlyList<PackSource> Sources,
    long ExtraDownload = 0)
{
    /// <summary>Total size for the download prompt. Links whose size the server does not
    /// advertise are added through <see cref="ExtraDownload"/>.</summary>
    public long DownloadSize => Sources.Sum(s => s.Size) + ExtraDownload;

    /// <summary>The folder the pack is installed in.</summary>
    public string Folder => Path.Combine(SpeechPaths.Root, RelativeFolder.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>The marker file inside the pack's folder.</summary>
    public string MarkerPath => Path.Combine(Folder, "cinemaguard-pack.json");
}

/// <summary>
/// The packs CinemaGuard knows how to download, with the size and SHA-256 of each file.
/// </summary>
public static class EnginePacks
{
    private const string NuGet = "https://api.nuget.org/v3-flatcontainer/";
    private const string Cuda = "https://developer.download.nvidia.com/compute/cuda/redist/";
    private const string Cudnn = "https://developer.download.nvidia.com/compute/cudnn/redist/";
    private const string Sherpa = "https://github.com/k2-fsa/sherpa-onnx/releases/download/v2.0.1/";

    public const string PythonVersion = "3.13.17";
    public const string TorchVersion = "2.15.0";
    public const string FermionVersion = "0.2.15";

    public static EnginePack? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>The Whisper pack that suits this machine, or <c>null</c> when Whisper
    /// stays on the CPU.</summary>
    public static EnginePack? WhisperFor(HardwareInfo hardware) => hardware.BestWhisperRuntime switch
    {
        WhisperRuntime.Cuda13 => WhisperCuda13,
        WhisperRuntime.Cuda12 => WhisperCuda12,
        WhisperRuntime.Vulkan => WhisperVulkan,
        _ => null,
    };

    public static EnginePack? ParakeetFor(HardwareInfo hardware) => hardware.CudaMajor switch
    {
        13 => ParakeetCuda13,
        12 => ParakeetCuda12,
        _ => null,
    };

    public static WhisperRuntime RuntimeOf(EnginePack pack) => pack.Id switch
    {
        "whisper-cuda13" => WhisperRuntime.Cuda13,
        "whisper-cuda12" => WhisperRuntime.Cuda12,
        "whisper-vulkan" => WhisperRuntime.Vulkan,
        _ => WhisperRuntime.Cpu,
    };

    // ------------------------------------------------------------------ Phonon

    public static EnginePack PhononRuntime { get; } = new(
        Id: "phonon-runtime",
        Kind: PackKind.PhononRuntime,
        Name: "Phonon engine",
        Description: "Private Python runtime, CPU",
        RelativeFolder: "engines\\phonon",
        DiskSize: 1_041_000_000,
        Sources:
        [
            new($"https://www.python.org/ftp/python/{PythonVersion}/python-{PythonVersion}-embed-amd64.zip",
                11_441_267, "9e35319bffedab8b36ad44d8f377cb4f1733bcec257a0b6d04d94f01486ddb38",
                PackFormat.Zip, "python", "", null, null),
            // Unversioned URL: no fixed size or hash.
            new("https://bootstrap.pypa.io/get-pip.py", 0, null,
                PackFormat.File, "get-pip.py", null, null, null),
        ],
        ExtraDownload: 290_000_000); // torch, fermion and the few pure-Python wheels

    // ------------------------------------------------------------------ Whisper GPU libraries

    public static EnginePack WhisperCuda13 { get; } = new(
        Id: "whisper-cuda13",
        Kind: PackKind.WhisperGpu,
        Name: "Whisper GPU pack",
        Description: "CUDA 13 libraries",
        RelativeFolder: "engines\\whisper\\runtimes\\cuda\\win-x64",
        DiskSize: 660_000_000,
        Sources:
        [
            new($"{NuGet}whisper.net.runtime.cuda.windows/1.9.1/whisper.net.runtime.cuda.windows.1.9.1.nupkg",
                142_586_522, "3b765c9690c114825af1e9fd48e8f2e6f8b798c314d29e27e09640da479dfceb",
                PackFormat.Zip, "", "build/win-x64/", null, null),
            new($"{Cuda}cuda_cudart/windows-x86_64/cuda_cudart-windows-x86_64-13.0.96-archive.zip",
                2_873_447, "a2ed875f9997aa24904fb70cc9db3acd9308433cde99bc8e63ec1271c9da31b4",
                PackFormat.Zip, "", null, ["cudart64_13.dll"], null),
            new($"{Cuda}libcublas/windows-x86_64/libcublas-windows-x86_64-13.1.1.3-archive.zip",
                403_660_026, "d6dfb0f7ad09730bafa1fd948bc65472e28c8a6dc30b4a2b32191f2380f9282b",
                PackFormat.Zip, "", null, ["cublas64_13.dll", "cublasLt64_13.dll"], null),
        ]);

    public static EnginePack WhisperCuda12 { get; } = new(
        Id: "whisper-cuda12",
        Kind: PackKind.WhisperGpu,
        Name: "Whisper GPU pack",
        Description: "CUDA 12 libraries",
        RelativeFolder: "engines\\whisper\\runtimes\\cuda12\\win-x64",
        DiskSize: 1_600_000_000,
        Sources:
        [
            new($"{NuGet}whisper.net.runtime.cuda12.windows/1.9.1/whisper.net.runtime.cuda12.windows.1.9.1.nupkg",
                250_058_371, "eb8d4233c202fe948cace50e3fa08fec7beead699db86a17df9820d03180a30c",
                PackFormat.Zip, "", "build/win-x64/", null, null),
            new($"{Cuda}cuda_cudart/windows-x86_64/cuda_cudart-windows-x86_64-12.9.79-archive.zip",
                3_521_238, "179e9c43b0735ffe67207b3da556eb5a0c50f3047961882b7657d3b822d34ef8",
                PackFormat.Zip, "", null, ["cudart64_12.dll"], null),
            new($"{Cuda}libcublas/windows-x86_64/libcublas-windows-x86_64-12.9.1.4-archive.zip",
                549_755_186, "d534d98b0b453a98914dbf3adf47d7e84b55037abf02f87466439e1dcef581ed",
                PackFormat.Zip, "", null, ["cublas64_12.dll", "cublasLt64_12.dll"], null),
        ]);

    public static EnginePack WhisperVulkan { get; } = new(
        Id: "whisper-vulkan",
        Kind: PackKind.WhisperGpu,
        Name: "Whisper GPU pack",
        Description: "Vulkan library (any graphics card)",
        RelativeFolder: "engines\\whisper\\runtimes\\vulkan\\win-x64",
        DiskSize: 60_000_000,
        Sources:
        [
            new($"{NuGet}whisper.net.runtime.vulkan/1.9.1/whisper.net.runtime.vulkan.1.9.1.nupkg",
                36_867_136, "25fbea771d8aaffc4588a1d6aa1345a7bbc74912a8ada895d1695bbacfc1135a",
                PackFormat.Zip, "", "build/win-x64/", null, null),
        ]);

    // ------------------------------------------------------------------ Parakeet GPU libraries

    public static EnginePack ParakeetCuda13 { get; } = new(
        Id: "parakeet-cuda13",
        Kind: PackKind.ParakeetGpu,
        Name: "Parakeet GPU pack",
        Description: "CUDA 13 + cuDNN",
        RelativeFolder: "engines\\parakeet-cuda13",
        DiskSize: 1_750_000_000,
        Sources:
        [
            new($"{Sherpa}sherpa-onnx-v2.0.1-cuda-13.x-cudnn-9.x-onnxruntime1.28.2-win-x64-cuda.tar.bz2",
                480_541_871, null, PackFormat.TarBz2, "", null,
                ["sherpa-onnx-c-api.dll", "onnxruntime.dll",
                 "onnxruntime_providers_cuda.dll", "onnxruntime_providers_shared.dll"], null),
            new($"{Cuda}cuda_cudart/windows-x86_64/cuda_cudart-windows-x86_64-13.0.96-archive.zip",
                2_873_447, "a2ed875f9997aa24904fb70cc9db3acd9308433cde99bc8e63ec1271c9da31b4",
                PackFormat.Zip, "", null, ["cudart64_13.dll"], null),
            new($"{Cuda}libcublas/windows-x86_64/libcublas-windows-x86_64-13.1.1.3-archive.zip",
                403_660_026, "d6dfb0f7ad09730bafa1fd948bc65472e28c8a6dc30b4a2b32191f2380f9282b",
                PackFormat.Zip, "", null, ["cublas64_13.dll", "cublasLt64_13.dll"], null),
            new($"{Cuda}libcufft/windows-x86_64/libcufft-windows-x86_64-12.0.0.61-archive.zip",
                212_026_245, "4f2695ea50f895618316ee32636f5d0e5e0bc330e74b3e0876bff002af9e1eb3",
                PackFormat.Zip, "", null, null, "cufft64_"),
            new($"{Cudnn}cudnn/windows-x86_64/cudnn-windows-x86_64-9.27.0.42_cuda13-archive.zip",
                1_330_803_635, "15595c7b52896262a0e590f02b3b3851c6a2c9046a72047526deaf59a9cbf7d5",
                PackFormat.Zip, "", null, null, "cudnn"),
        ]);

    public static EnginePack ParakeetCuda12 { get; } = new(
        Id: "parakeet-cuda12",
        Kind: PackKind.ParakeetGpu,
        Name: "Parakeet GPU pack",
        Description: "CUDA 12 + cuDNN",
        RelativeFolder: "engines\\parakeet-cuda12",
        DiskSize: 2_300_000_000,
        Sources:
        [
            new($"{Sherpa}sherpa-onnx-v2.0.1-cuda-12.x-cudnn-9.x-onnxruntime1.28.2-win-x64-cuda.tar.bz2",
                597_231_017, null, PackFormat.TarBz2, "", null,
                ["sherpa-onnx-c-api.dll", "onnxruntime.dll",
                 "onnxruntime_providers_cuda.dll", "onnxruntime_providers_shared.dll"], null),
            new($"{Cuda}cuda_cudart/windows-x86_64/cuda_cudart-windows-x86_64-12.9.79-archive.zip",
                3_521_238, "179e9c43b0735ffe67207b3da556eb5a0c50f3047961882b7657d3b822d34ef8",
                PackFormat.Zip, "", null, ["cudart64_12.dll"], null),
            new($"{Cuda}libcublas/windows-x86_64/libcublas-windows-x86_64-12.9.1.4-archive.zip",
                549_755_186, "d534d98b0b453a98914dbf3adf47d7e84b55037abf02f87466439e1dcef581ed",
                PackFormat.Zip, "", null, ["cublas64_12.dll", "cublasLt64_12.dll"], null),
            new($"{Cuda}libcufft/windows-x86_64/libcufft-windows-x86_64-11.4.1.4-archive.zip",
                198_361_265, "f26f80bb9abff3269c548e1559e8c2b4ba58ccb8acc6095bbc6404fc962d4b80",
                PackFormat.Zip, "", null, null, "cufft64_"),
            new($"{Cudnn}cudnn/windows-x86_64/cudnn-windows-x86_64-9.27.0.42_cuda12-archive.zip",
                1_924_314_965, "93949680d6499ad0f17fc1abb131825c9dd41b460844513f608e840e0c8ce72b",
                PackFormat.Zip, "", null, null, "cudnn"),
        ]);

    public static IReadOnlyList<EnginePack> All { get; } =
    [
        PhononRuntime,
        WhisperCuda13, WhisperCuda12, WhisperVulkan,
        ParakeetCuda13, ParakeetCuda12,
    ];

    /// <summary>The Parakeet GPU packs, listed as legacy.</summary>
    public static IReadOnlyList<EnginePack> Legacy { get; } = [ParakeetCuda13, ParakeetCuda12];
}

/// <summary>
/// What this machine offers the speech engines: the strongest NVIDIA GPU and its CUDA support,
/// Vulkan, the display adapters and the CPU's features.
/// </summary>
public sealed class HardwareInfo
{
    /// <summary>e.g. <c>NVIDIA GeForce RTX 3080</c>. <c>null</c> when no NVIDIA GPU is present.</summary>
    public string? NvidiaName { get; set; }
    public long NvidiaMemoryBytes { get; set; }

    /// <summary>As reported by the driver: <c>13000</c> means the driver supports CUDA 13.0.</summary>
    public int CudaDriverVersion { get; set; }

    /// <summary>Compute capability of the NVIDIA GPU with the most memory.</summary>
    public int ComputeMajor { get; set; }
    public int ComputeMinor { get; set; }

    /// <summary>Whether <c>vulkan-1.dll</c> ships in System32, i.e. a Vulkan driver exists.</summary>
    public bool HasVulkan { get; set; }

    public bool Avx2 { get; set; }
    public int LogicalCores { get; set; }
    public DateTimeOffset DetectedAt { get; set; }

    /// <summary>Display adapter names read from the registry. Says nothing about whether the
    /// current engine can actually use the card — that is <see cref="CanRunCuda13"/> and 12.</summary>
    public List<string> Adapters { get; set; } = [];

    public bool HasNvidia => NvidiaName is not null && CudaDriverVersion > 0;

    /// <summary>CUDA 13.x runtime needs compute 7.5+ (Turing) and a 13.x-capable driver.</summary>
    public bool CanRunCuda13 => HasNvidia && CudaDriverVersion >= 13000
        && (ComputeMajor > 7 || (ComputeMajor == 7 && ComputeMinor >= 5));

    /// <summary>CUDA 12.x runtime needs a 12.4-capable driver.</summary>
    public bool CanRunCuda12 => HasNvidia && CudaDriverVersion >= 12040;

    /// <summary>13, 12 or 0 (no usable CUDA).</summary>
    public int CudaMajor => CanRunCuda13 ? 13 : CanRunCuda12 ? 12 : 0;

    /// <summary>True when a Vulkan driver exists and an adapter is neither a basic, remote
    /// nor virtual display device.</summary>
    public bool HasVulkanGpu => HasVulkan
        && Adapters.Any(a => !a.Contains("Basic", StringComparison.OrdinalIgnoreCase)
                             && !a.Contains("Remote", StringComparison.OrdinalIgnoreCase)
                             && !a.Contains("Virtual", StringComparison.OrdinalIgnoreCase));

    /// <summary>The fastest Whisper runtime this machine can use.</summary>
    public WhisperRuntime BestWhisperRuntime =>
        CanRunCuda13 ? WhisperRuntime.Cuda13 :
        CanRunCuda12 ? WhisperRuntime.Cuda12 :
        HasVulkanGpu ? WhisperRuntime.Vulkan :
        Avx2 ? WhisperRuntime.Cpu :
        WhisperRuntime.CpuNoAvx;

    /// <summary>True when Whisper would not use the CPU.</summary>
    public bool WhisperUsesGpu => BestWhisperRuntime
        is WhisperRuntime.Cuda13 or WhisperRuntime.Cuda12 or WhisperRuntime.Vulkan;

    /// <summary>Parakeet has no Vulkan backend; below CUDA 12 it stays on CPU.</summary>
    public bool CanRunParakeetGpu => CudaMajor >= 12;

    /// <summary>The NVIDIA GPU's name, else the first adapter that is not a basic display device.
    /// Says nothing about whether the card is usable — that is <see cref="CanRunCuda13"/> and 12.</summary>
    public string GpuName => NvidiaName
        ?? Adapters.FirstOrDefault(a => !a.Contains("Basic", StringComparison.OrdinalIgnoreCase))
        ?? "No graphics card found";

    /// <summary>A short, human line describing the hardware.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (HasNvidia)
            {
                parts.Add(NvidiaMemoryBytes > 0
                    ? $"{NvidiaName}, {Math.Round(NvidiaMemoryBytes / 1073741824.0)} GB"
                    : NvidiaName!);
                parts.Add($"driver supports CUDA {CudaDriverVersion / 1000}.{(CudaDriverVersion % 1000) / 10}");
            }
            else
            {
                parts.Add(GpuName);
                if (HasVulkanGpu) parts.Add("Vulkan");
            }
            parts.Add(Avx2 ? "AVX2" : "no AVX2");
            if (LogicalCores > 0) parts.Add($"{LogicalCores} CPU threads");
            return string.Join(" · ", parts);
        }
    }

    public static string WhisperRuntimeName(WhisperRuntime runtime) => runtime switch
    {
        WhisperRuntime.Cuda13 => "GPU (CUDA 13)",
        WhisperRuntime.Cuda12 => "GPU (CUDA 12)",
        WhisperRuntime.Vulkan => "GPU (Vulkan)",
        WhisperRuntime.CpuNoAvx => "CPU (no AVX)",
        _ => "CPU",
    };
}

/// <summary>
/// Local, read-only hardware detection for choosing speech engines. Nothing is downloaded and no
/// driver is changed: it reads the registry and asks the installed NVIDIA driver to name itself.
/// </summary>
public static class HardwareDetector
{
    public static HardwareInfo Detect()
    {
        var info = new HardwareInfo
        {
            Avx2 = Avx.IsSupported && Avx2.IsSupported && Fma.IsSupported,
            LogicalCores = Environment.ProcessorCount,
            DetectedAt = DateTimeOffset.Now,
        };

        try { info.Adapters = ReadAdapters(); } catch (Exception ex) { Log.Warn($"Could not list the display adapters: {ex.Message}"); }
        info.HasVulkan = File.Exists(Path.Combine(Environment.SystemDirectory, "vulkan-1.dll"));
        try
        {
            ReadCuda(info);
        }
        catch (Exception ex) { Log.Warn($"Could not query the NVIDIA driver: {ex.Message}"); }

        Log.Info($"Hardware: {info.Summary}");
        return info;
    }

    // ------------------------------------------------------------------ registry

    /// <summary>Display adapters from the system display class, without the usual Win32_VideoController
    /// WMI query. The CUDA driver adds precise driver/CUDA information afterwards.</summary>
    private static List<string> ReadAdapters()
    {
        var names = new List<string>();
        using var classKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (classKey is null) return names;

        // The class holds one subkey per device plus properties; device subkeys are numeric.
        foreach (var device in classKey.GetSubKeyNames())
        {
            if (!int.TryParse(device, out _)) continue;
            try
            {
                using var key = classKey.OpenSubKey(device);
                var name = key?.GetValue("DriverDesc") as string;
                if (name is not null && !names.Contains(name)) names.Add(name);
            }
            catch (System.Security.SecurityException) { }
        }
        return names;
    }

    // ------------------------------------------------------------------ CUDA via nvcuda.dll

    /// <summary>
    /// Loads the driver library that ships with every NVIDIA driver and asks which CUDA version
    /// it supports and which device has the most memory, with that device's name and compute
    /// capability.
    /// </summary>
    private static void ReadCuda(HardwareInfo info)
    {
        if (!NativeLibrary.TryLoad("nvcuda.dll", out var lib)) return;
        try
        {
            var getVersion = Get<CuIntOut>(lib, "cuDriverGetVersion");
            var init = Get<CuInit>(lib, "cuInit");
            var getCount = Get<CuIntOut>(lib, "cuDeviceGetCount");
            var getDevice = Get<CuDeviceGet>(lib, "cuDeviceGet");
            var getName = Get<CuDeviceGetName>(lib, "cuDeviceGetName");
            var totalMem = Get<CuDeviceTotalMem>(lib, "cuDeviceTotalMem_v2");
            var getAttr = Get<CuDeviceGetAttribute>(lib, "cuDeviceGetAttribute");

            if (getVersion(out var runtime) != 0 || runtime <= 0) return;

            if (init(0) != 0 || getCount(out var count) != 0 || count < 1) return;
            for (var i = 0; i < count; i++)
            {
                if (getDevice(out var device, i) != 0) continue;
                var nameBuffer = new byte[256];
                var name = getName(nameBuffer, nameBuffer.Length, device) == 0
                    ? System.Text.Encoding.ASCII.GetString(nameBuffer).TrimEnd('\0').Trim()
                    : "NVIDIA GPU";
                totalMem(out var bytes, device);
                getAttr(out var major, 75, device);
                getAttr(out var minor, 76, device);

                // A second CUDA device with less memory does not override the
                // strongest GPU the machine has.
                if ((long)bytes > info.NvidiaMemoryBytes)
                {
                    info.NvidiaName = name.StartsWith("NVIDIA", StringComparison.OrdinalIgnoreCase) ? name : "NVIDIA " + name;
                    info.NvidiaMemoryBytes = (long)bytes;
                    info.ComputeMajor = major;
                    info.ComputeMinor = minor;
                    info.CudaDriverVersion = runtime;
                }
            }
        }
        finally
        {
            NativeLibrary.Free(lib);
        }
    }

    private static T Get<T>(nint library, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CuIntOut(out int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CuInit(uint flags);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CuDeviceGet(out int device, int ordinal);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CuDeviceGetName(byte[] name, int length, int device);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CuDeviceTotalMem(out nuint bytes, int device);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CuDeviceGetAttribute(out int value, int attribute, int device);
}
