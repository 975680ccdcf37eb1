using System.Text.RegularExpressions;
using ThunderScreen.Video.Capture;
using ThunderScreen.Video.Rendering;

namespace ThunderScreen.Tests;

public class VideoTests
{
    [Fact]
    public void ShaderSource_LoadsEmbeddedHlsl_WithEveryEntryPointAndTheParamsLayout()
    {
        string code = ShaderSource.Code;

        // The renderer compiles these names from the embedded source (D3DRenderer.CreatePipeline).
        foreach (var (name, _) in ShaderSource.EntryPoints)
        {
            Assert.Matches(new Regex(@"\b" + name + @"\s*\("), code);
        }

        // ShaderParams is five float4s at b0: three matrix rows, the UV rectangle, the source size.
        Assert.Matches(new Regex(@"register\(b0\)\s*\{\s*float4 \w+;\s*float4 \w+;\s*float4 \w+;\s*float4 \w+;\s*float4 \w+;\s*\}"), code);
        Assert.Equal(80, System.Runtime.InteropServices.Marshal.SizeOf<ShaderParams>());
    }

    [Fact]
    public void MediaFoundationRuntime_Start_WithoutMediaFoundation_ReportsNotStartedWithoutThrowing()
    {
        using var runtime = MediaFoundationRuntime.Start();

        Assert.False(runtime.IsStarted);
        Assert.NotEqual(0, runtime.StartupHResult);
    }
}
