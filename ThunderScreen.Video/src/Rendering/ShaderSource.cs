using System.Reflection;
using System.IO;
namespace ThunderScreen.Video.Rendering;

/// <summary>The HLSL source of the projection shaders, embedded as a resource.</summary>
internal static class ShaderSource
{
    /// <summary>The manifest resource name the shader is embedded under.</summary>
    public const string ResourceName = "ThunderScreen.Video.Rendering.Shaders.Projection.hlsl";

    /// <summary>The shader compiler's entry points and the shader models they compile for.</summary>
    public static readonly (string Name, string Target)[] EntryPoints =
    [
        ("VsMain", "vs_5_0"),
        ("PsNv12", "ps_5_0"),
        ("PsYuy2", "ps_5_0"),
        ("PsRgb", "ps_5_0"),
    ];

    /// <summary>
    /// The resource is read once on first use; a missing resource throws from every access to Code.
    /// </summary>
    private static readonly Lazy<string> LazyCode = new(Load);

    /// <summary>The full HLSL source.</summary>
    public static string Code => LazyCode.Value;

    private static string Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Embedded shader '" + ResourceName + "' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
