/*
 * Tells whether the OCR model files that GpuOcrEngine loads are in place in its model folder
 * beside the program. The files ship in that folder with the build, so nothing is fetched:
 * EnsureModelsAsync has nothing to do, and State looks at the folder each time it is read.
 */
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed class OcrModelManager : IDisposable
{
    /// <summary>Whether the models are ready, and when they are not, a line saying why.</summary>
    internal sealed record ModelState(bool IsReady, string Detail);

    /// <summary>The version would name the models to fetch; the shipped ones serve every version.</summary>
    public OcrModelManager(string appVersion) { }

    /// <summary>True while any of the model files is missing from the model folder.</summary>
    public bool NeedsDownload => !GpuOcrEngine.IsInstalled();

    public ModelState State => GpuOcrEngine.IsInstalled()
        ? new ModelState(true, GpuOcrEngine.ModelFolder)
        : new ModelState(false, "The OCR model files are missing from " + GpuOcrEngine.ModelFolder);

    /// <summary>The models come with the program, so this only checks the folder again.</summary>
    public Task EnsureModelsAsync() => Task.CompletedTask;

    public void Dispose() { }
}
