using System.Reflection;
using System.Runtime.Loader;

namespace RenditionProof.Core;

/// <summary>
/// A voice activity detector loaded from a plugin assembly in its own collectible load context.
/// The context takes RenditionProof.Core, and anything else the default context already holds,
/// from the default context, so the plugin implements the host's IVoiceActivityDetector; the
/// plugin's other dependencies are resolved from its own folder. Dispose disposes the detector and
/// unloads the context.
/// </summary>
public sealed class VoiceActivityPlugin : IDisposable
{
    public const string BundledFolderName = "voice-activity";
    public const string BundledPluginFileName = "RenditionProof.VoiceActivity.dll";
    public const string BundledModelFileName = "voice-activity.model";

    private readonly PluginLoadContext _context;

    private VoiceActivityPlugin(PluginLoadContext context, IVoiceActivityDetector detector)
    {
        _context = context;
        Detector = detector;
    }

    public IVoiceActivityDetector Detector { get; }

    /// <summary>
    /// Loads the plugin and creates the public non-abstract type named <paramref name="detectorType"/>,
    /// or, when it is null, the only type implementing IVoiceActivityDetector, passing the model path
    /// to its constructor. A missing plugin or model file throws FileNotFoundException; no matching
    /// type, or several, throws InvalidDataException; a failing constructor throws
    /// TargetInvocationException. The context is unloaded when loading fails.
    /// </summary>
    public static VoiceActivityPlugin Load(string pluginPath, string modelPath, string? detectorType)
    {
        // File.Exists is false for a null path too, so a model path left unset is a missing model.
        if (!File.Exists(pluginPath)) throw new FileNotFoundException("Voice activity plugin not found.", pluginPath);
        if (!File.Exists(modelPath)) throw new FileNotFoundException("Voice activity model not found.", modelPath);
        var fullPluginPath = Path.GetFullPath(pluginPath);
        var fullModelPath = Path.GetFullPath(modelPath);

        var context = new PluginLoadContext(fullPluginPath);
        try
        {
            var assembly = context.LoadFromAssemblyPath(fullPluginPath);
            var candidates = assembly.GetExportedTypes()
                .Where(type => type.IsClass && !type.IsAbstract && typeof(IVoiceActivityDetector).IsAssignableFrom(type))
                .Where(type => detectorType is null || type.FullName == detectorType || type.Name == detectorType)
                .ToList();
            if (candidates.Count != 1)
            {
                throw new InvalidDataException(detectorType is null
                    ? $"Expected exactly one voice activity detector type in {fullPluginPath}, found {candidates.Count}."
                    : $"Voice activity detector type '{detectorType}' was not found in {fullPluginPath}.");
            }
            var detector = (IVoiceActivityDetector)Activator.CreateInstance(candidates[0], fullModelPath)!;
            return new VoiceActivityPlugin(context, detector);
        }
        catch
        {
            context.Unload();
            throw;
        }
    }

    /// <summary>
    /// Loads the bundled plugin and model from the voice-activity folder under the application
    /// directory, or returns null when either file is absent.
    /// </summary>
    public static VoiceActivityPlugin? TryLoadBundled(string applicationDirectory)
    {
        var folder = Path.Combine(applicationDirectory, BundledFolderName);
        var pluginPath = Path.Combine(folder, BundledPluginFileName);
        var modelPath = Path.Combine(folder, BundledModelFileName);
        return File.Exists(pluginPath) && File.Exists(modelPath) ? Load(pluginPath, modelPath, null) : null;
    }

    public void Dispose()
    {
        (Detector as IDisposable)?.Dispose();
        _context.Unload();
    }

    private sealed class PluginLoadContext(string pluginPath) : AssemblyLoadContext(isCollectible: true)
    {
        private readonly AssemblyDependencyResolver _resolver = new(pluginPath);

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Returning null lets the default context supply the assembly, which keeps the
            // interface types shared with the host.
            if (Default.Assemblies.Any(assembly => assembly.GetName().Name == assemblyName.Name))
            {
                return null;
            }
            var path = _resolver.ResolveAssemblyToPath(assemblyName);
            return path is null ? null : LoadFromAssemblyPath(path);
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
        }
    }
}
