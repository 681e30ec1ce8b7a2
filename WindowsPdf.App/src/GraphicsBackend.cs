/*
 * Chooses the rendering engine at startup and later reports which one is running. Begin runs
 * before the app is built: it normalizes the requested mode and switches to the processor if a
 * marker file from an earlier start is still present. It then writes a fresh marker. Succeeded
 * deletes that marker once the window has appeared, so only a start that never got that far
 * triggers recovery. Apply hands the mode to the platform options, and InUse inspects the loaded
 * modules to describe the result.
 */
using System.ComponentModel;
using Avalonia;

namespace WindowsPdf.App;

/// Rendering backend selection, with three options.
///
/// Avalonia tries the listed engines in order, so honouring a preference is
/// just a matter of ordering. The part that is not free is knowing what
/// actually happened: a GPU process can fail before the window appears, and
/// when that happens the restart uses the CPU instead.
internal static partial class Graphics
{
    /// "Automático" — the GPU, recovering to the CPU by itself.
    public const string Automatic = "auto";
    /// "Usar a GPU" — force Vulkan.
    public const string Vulkan = "vulkan";
    /// "Desativar a GPU" — the CPU, never the GPU.
    public const string Processor = "cpu";

    /// What the user asked for, which can differ from what will run.
    public static string Requested { get; private set; } = Automatic;

    /// Set when this start is a recovery from a GPU start that never returned.
    public static bool Recovered { get; private set; }

    /// <summary>
    /// Matching ignores case and surrounding spaces. "software" is accepted as another name for the
    /// processor, "gpu" (the settings' value) for Vulkan, and null or any unknown value becomes Automatic.
    /// </summary>
    public static string Normalize(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        Vulkan or "gpu" => Vulkan,
        Processor or "software" => Processor,
        _ => Automatic
    };

    private static string Marker(string folder) => Path.Combine(folder, "gpu.started");

    /// Records that a start is under way, and decides this one's backend.
    ///
    /// A marker still present at the next launch means the previous start
    /// never returned — which is what a GPU-process crash looks like, since it
    /// ends the process before a window ever appears. The recovery overrides
    /// the saved choice for this start.
    public static string Begin(string folder, string? asked, string preferred)
    {
        // An explicit request takes precedence over the saved preference.
        string mode = Normalize(asked ?? preferred);
        Recovered = false;

        try
        {
            // Recovery applies only when nothing was explicitly asked for and the mode is not
            // already the processor. An explicit request always runs as asked, even after a crash.
            if (asked is null && File.Exists(Marker(folder)) && mode != Processor)
            {
                mode = Processor;
                Recovered = true;
            }
            Directory.CreateDirectory(folder);
            // The marker is rewritten on every start and holds the chosen mode. It stays until
            // Succeeded deletes it.
            File.WriteAllText(Marker(folder), mode);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No scratch area means there is nothing to recover from next time.
        }

        // Stores the mode actually chosen, including a recovery switch, for InUse to read later.
        return Requested = mode;
    }

    /// The window appeared, so the GPU stack is alive and recovery state can go.
    public static void Succeeded(string folder)
    {
        // A failed delete is ignored. The marker then remains, and the next start without an
        // explicit request uses the processor.
        try { File.Delete(Marker(folder)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// Applies the requested backend.
    public static AppBuilder Apply(AppBuilder builder, string mode)
        => builder
            .With(new Win32PlatformOptions { RenderingMode = WindowsOrder(mode) })
            .With(new X11PlatformOptions { RenderingMode = LinuxOrder(mode) });

    /// The engines Avalonia tries on Windows, in order: the processor alone, Vulkan first, or
    /// Avalonia's own GPU order; the processor always comes last as the fallback.
    private static IReadOnlyList<Win32RenderingMode> WindowsOrder(string mode) => mode switch
    {
        Processor => [Win32RenderingMode.Software],
        Vulkan => [Win32RenderingMode.Vulkan, Win32RenderingMode.AngleEgl, Win32RenderingMode.Software],
        _ => [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software],
    };

    /// The same choice on X11.
    private static IReadOnlyList<X11RenderingMode> LinuxOrder(string mode) => mode switch
    {
        Processor => [X11RenderingMode.Software],
        Vulkan => [X11RenderingMode.Vulkan, X11RenderingMode.Glx, X11RenderingMode.Software],
        _ => [X11RenderingMode.Glx, X11RenderingMode.Software],
    };

    /// How the running backend is reported in Settings — including when it is
    /// not what was asked for, which is the whole point of the recovery.
    public static string InUse()
    {
        // Off Windows there is no module check, so the label for the requested mode is returned.
        if (!OperatingSystem.IsWindows()) return Name(Requested);

        try
        {
            var loaded = System.Diagnostics.Process.GetCurrentProcess().Modules
                .Cast<System.Diagnostics.ProcessModule>()
                .Select(m => m.ModuleName.ToLowerInvariant()).ToHashSet();

            if (Requested == Processor) return "CPU";

            // The engine is inferred from which of these libraries the process has loaded. Module
            // names were lower-cased above, so the test ignores case.
            bool vulkan = loaded.Contains("vulkan-1.dll") && loaded.Contains("wgpu_native.dll");
            bool gdi = loaded.Contains("wpfgfx_v0400.dll");
            return Requested == Vulkan
                ? (gdi ? "GPU — padrao do Windows"
                       : vulkan ? "GPU — Vulkan" : "CPU")
                : (vulkan ? "GPU — Vulkan"
                       : gdi ? "GPU — padrao do Windows" : "CPU");
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // Describing the backend is cosmetic, so it never takes the window down.
            return Name(Requested);
        }
    }

    private static string Name(string mode) => mode switch
    {
        Vulkan => "GPU — padrao do Windows",
        Processor => "CPU",
        _ => "GPU — automatica"
    };
}
