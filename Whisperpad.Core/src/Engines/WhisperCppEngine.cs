/*
 * Runs speech-to-text with whisper.cpp through Whisper.net, optionally on a Vulkan graphics card
 * picked by querying the Vulkan loader directly. Loading and transcribing share a one-slot
 * semaphore, so the factory is built lazily once and calls never overlap on it. The Vulkan pick
 * sets both the factory's device index and the hardware label. After a Vulkan load, one silent
 * clip is run to absorb the slow first inference. Each transcription builds a fresh processor,
 * drops segments judged non-speech, strips bracketed noise tokens and joins what remains with
 * spaces.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Whisperpad.Core.Engines;

/// <summary>
/// Minimal query against the system Vulkan loader. Used to pick the GPU whisper.cpp runs on and to
/// name it in the hardware label; a missing or empty answer just leaves the generic "graphics card" wording.
/// </summary>
internal static class VulkanDevices
{
    /// <summary>
    /// Device type codes compared in Find; a device with any other code gets its name read but is
    /// never chosen.
    /// </summary>
    private const int VK_PHYSICAL_DEVICE_TYPE_INTEGRATED_GPU = 1;
    private const int VK_PHYSICAL_DEVICE_TYPE_DISCRETE_GPU = 2;
    private const int VK_PHYSICAL_DEVICE_TYPE_CPU = 4;

    // VkInstanceCreateInfo: sType(4) pad pNext(8) flags(4) pad pApplicationInfo(8)
    // enabledLayerCount(4) pad ppEnabledLayerNames enabledExtensionCount(4) pad ppEnabledExtensionNames -> 0x40 bytes.
    // VkApplicationInfo:    sType(4) pad pNext appName appVersion engineName engineVersion apiVersion(4@0x2C).
    [DllImport("vulkan-1.dll", EntryPoint = "vkCreateInstance")]
    private static extern unsafe int vkCreateInstance(nint createInfo, nint allocator, nint* instance);

    [DllImport("vulkan-1.dll", EntryPoint = "vkEnumeratePhysicalDevices")]
    private static extern unsafe int vkEnumeratePhysicalDevices(nint instance, uint* count, nint* devices);

    [DllImport("vulkan-1.dll", EntryPoint = "vkGetPhysicalDeviceProperties")]
    private static extern void vkGetPhysicalDeviceProperties(nint device, nint properties);

    [DllImport("vulkan-1.dll", EntryPoint = "vkDestroyInstance")]
    private static extern void vkDestroyInstance(nint instance, nint allocator);

    /// <summary>Index into the device list and its name, preferring a discrete GPU over an
    /// integrated one. <c>null</c> means no Vulkan device was found.</summary>
    public static (int Index, string Name)? PreferredDevice()
    {
        // A missing loader DLL or entry point is the ordinary no-Vulkan case and returns null
        // silently; other failures are logged, and null makes the caller keep the library's
        // default device.
        try { return Find(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        catch (Exception ex) { Log.Warn("Vulkan device query failed: " + ex.Message); return null; }
    }

    private static unsafe (int Index, string Name)? Find()
    {
        // Zeroing leaves every pointer and name field null, so only sType and apiVersion carry
        // values; stack memory does not move, so its address can be stored in createInfo.
        Span<byte> appInfo = stackalloc byte[48];
        appInfo.Clear();
        BitConverter.TryWriteBytes(appInfo, 0);                 // VK_STRUCTURE_TYPE_APPLICATION_INFO
        BitConverter.TryWriteBytes(appInfo[44..], 4198400);     // VK_API_VERSION_1_1

        Span<byte> createInfo = stackalloc byte[64];
        createInfo.Clear();
        BitConverter.TryWriteBytes(createInfo, 1);              // VK_STRUCTURE_TYPE_INSTANCE_CREATE_INFO
        // Offset 24 is pApplicationInfo, per the layout comment above.
        BitConverter.TryWriteBytes(createInfo[24..], (nint)Unsafe.AsPointer(ref appInfo[0]));

        nint instance;
        // A nonzero VkResult means no instance exists, so it returns before the try and nothing is
        // destroyed.
        if (vkCreateInstance((nint)Unsafe.AsPointer(ref createInfo[0]), IntPtr.Zero, &instance) != 0)
            return null;
        try
        {
            uint count = 0;
            // Two-call pattern: a null list returns only the count, and the second call fills the
            // handles.
            vkEnumeratePhysicalDevices(instance, &count, null);
            if (count == 0) return null;
            var handles = new nint[count];
            fixed (nint* list = handles) vkEnumeratePhysicalDevices(instance, &count, list);

            // One buffer is reused for every device; each call overwrites the fields read below.
            Span<byte> props = stackalloc byte[1024];
            (int, string)? integrated = null;
            for (int i = 0; i < handles.Length; i++)
            {
                vkGetPhysicalDeviceProperties(handles[i], (nint)Unsafe.AsPointer(ref props[0]));
                // deviceType sits at offset 16, after four 32-bit fields.
                int type = BitConverter.ToInt32(props[16..]);
                if (type == VK_PHYSICAL_DEVICE_TYPE_CPU) continue;
                // deviceName is a null-terminated UTF-8 string at offset 20.
                string name = Marshal.PtrToStringUTF8((nint)Unsafe.AsPointer(ref props[20])) ?? "GPU";
                // The first discrete GPU wins at once, while ??= keeps only the first integrated
                // one. Example: [integrated, CPU, discrete] returns (2, name); [integrated,
                // integrated] returns (0, name).
                if (type == VK_PHYSICAL_DEVICE_TYPE_DISCRETE_GPU) return (i, name);
                if (type == VK_PHYSICAL_DEVICE_TYPE_INTEGRATED_GPU) integrated ??= (i, name);
            }
            return integrated;
        }
        finally
        {
            // Runs on every path once the instance exists, including the early return when the
            // count is zero.
            vkDestroyInstance(instance, IntPtr.Zero);
        }
    }
}

/// <summary>whisper.cpp (GGML) via Whisper.net.</summary>
public sealed partial class WhisperCppEngine : ITranscriptionEngine
{
    /// <summary>
    /// Static, so the runtime library order is set once per process by whichever engine loads
    /// first.
    /// </summary>
    private static bool _runtimeConfigured;

    private readonly ModelStore _store;
    /// <summary>
    /// Serializes LoadAsync and TranscribeAsync so only one uses the factory at a time.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly bool _useGpu;
    private WhisperFactory? _factory;
    private string? _gpuName;
    /// <summary>
    /// Set only after a completed warm-up, so a cancelled warm-up is retried on the next load.
    /// </summary>
    private bool _warm;

    public WhisperCppEngine(ModelInfo model, ModelStore store, bool useGpu)
    {
        Model = model;
        _store = store;
        _useGpu = useGpu;
    }

    public ModelInfo Model { get; }

    /// <summary>
    /// LoadedLibrary is null until a native library loads, so before loading the label describes
    /// the requested mode rather than the actual one.
    /// </summary>
    public string Hardware => RuntimeOptions.LoadedLibrary switch
    {
        RuntimeLibrary.Cuda12 or RuntimeLibrary.Cuda => "graphics card (CUDA)",
        RuntimeLibrary.Vulkan => _gpuName is null ? "graphics card (Vulkan)" : $"{_gpuName} (Vulkan)",
        null => _useGpu ? "graphics card if available" : "CPU",
        _ => $"CPU, {EngineFactory.CpuThreads} threads"
    };

    public async Task LoadAsync(CancellationToken ct)
    {
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Model loading blocks, so it runs on the thread pool; warm-up follows while the
            // semaphore is still held.
            await Task.Run(EnsureLoaded, ct).ConfigureAwait(false);
            await WarmUpAsync(ct).ConfigureAwait(false);
        }
        finally { _busy.Release(); }
    }

    /// <summary>
    /// Push one second of silence through a Vulkan model right after load. The first inference on
    /// the graphics card is slow, which otherwise lands on the first dictation as a pause.
    /// </summary>
    private async Task WarmUpAsync(CancellationToken ct)
    {
        // Also skipped when a GPU was requested but the CPU fallback was loaded.
        if (_warm || RuntimeOptions.LoadedLibrary != RuntimeLibrary.Vulkan) return;

        var clock = System.Diagnostics.Stopwatch.StartNew();
        await using var processor = _factory!.CreateBuilder().WithLanguage("en").WithThreads(EngineFactory.CpuThreads).Build();
        // The output is discarded because only the first-inference cost matters here.
        await foreach (var _ in processor.ProcessAsync(new float[AudioClip.Rate], ct).ConfigureAwait(false)) { }
        _warm = true;
        Log.Info($"Whisper GPU warm-up took {clock.ElapsedMilliseconds} ms");
    }

    private void EnsureLoaded()
    {
        // Once a factory exists this is a no-op; a failure leaves it null, so the next call
        // retries.
        if (_factory is not null) return;
        if (!_store.IsInstalled(Model))
            throw new TranscriptionException(Model.Name + " is not downloaded yet. Download it on the Models page.");

        if (!_runtimeConfigured)
        {
            // Listing Vulkan before Cpu lets Whisper.net fall back to the CPU when Vulkan cannot
            // load.
            RuntimeOptions.RuntimeLibraryOrder = _useGpu
                ? new List<RuntimeLibrary> { RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu }
                : new List<RuntimeLibrary> { RuntimeLibrary.Cpu };
            _runtimeConfigured = true;
        }

        try
        {
            var options = new WhisperFactoryOptions { UseGpu = _useGpu };
            // When the query returns null, the library chooses its own device and _gpuName stays
            // null, giving the generic label.
            if (_useGpu && VulkanDevices.PreferredDevice() is var (index, name))
            {
                options.GpuDevice = index;
                _gpuName = name;
            }
            _factory = WhisperFactory.FromPath(_store.FilePath(Model, "model.bin"), options);
        }
        catch (Exception ex)
        {
            // Every load failure, including a bad file, surfaces as a TranscriptionException that
            // keeps the original error as its inner exception.
            throw new TranscriptionException(Model.Name + " could not be loaded. The download may be damaged; try deleting and downloading it again.", ex);
        }
        // Hardware is read after the factory exists, so it names the library actually loaded.
        Log.Info($"Loaded {Model.Id} on {Hardware}");
    }

    public async Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct)
    {
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(EnsureLoaded, ct).ConfigureAwait(false);
            var builder = _factory!.CreateBuilder()
                .WithLanguage(string.IsNullOrEmpty(request.Language) ? "auto" : request.Language)
                .WithThreads(EngineFactory.CpuThreads)
                // Per-call conditioning leaks a previous dictation into this one, and it grows
                // with conversation length. Whisperpad transcribes isolated utterances.
                .WithNoContext();
            if (!string.IsNullOrWhiteSpace(request.VocabularyHints))
                builder = builder.WithPrompt(request.VocabularyHints);

            await using var processor = builder.Build();
            var parts = new List<string>();
            string? language = null;
            // The language comes from the first segment, even if that segment is dropped below.
            await foreach (var segment in processor.ProcessAsync(request.Audio.Samples, ct).ConfigureAwait(false))
            {
                language ??= segment.Language;
                // Only segments above 0.6 are dropped; exactly 0.6 is kept.
                if (segment.NoSpeechProbability > 0.6f) continue;

                // Example: "[BLANK_AUDIO]" becomes empty and is skipped; " Hi (music) there"
                // becomes "Hi  there", which keeps its inner double space.
                var text = Noise().Replace(segment.Text, "").Trim();
                if (text.Length > 0) parts.Add(text);
            }

            // If every segment was dropped, the text is empty while the language may still be set.
            return new TranscriptionResult(string.Join(" ", parts), language);
        }
        finally { _busy.Release(); }
    }

    // whisper.cpp writes non-speech as bracketed tokens: [BLANK_AUDIO], (upbeat music),
    // [ Pause ], [MUSIC].
    [GeneratedRegex(@"\[[^\]]*\]|\((?:music|applause|laughter|silence|inaudible)[^)]*\)",
        RegexOptions.IgnoreCase)]
    private static partial Regex Noise();

    public void Dispose()
    {
        // Nulling the field means a later EnsureLoaded would rebuild the factory rather than use a
        // disposed one.
        _factory?.Dispose();
        _factory = null;
    }
}
