using System.Collections.Generic;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Video;
using ThunderScreen.Video.Capture;
using ThunderScreen.Video.Native;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Format = Vortice.DXGI.Format;
namespace ThunderScreen.Video.Rendering;

/// <summary>
/// Uploads the frames of one capture stream into SRVs the projection shader can sample.
///
/// Two paths. The GPU path copies MF's texture (decoder surfaces, which live on this device's
/// DXGI manager) into a DEFAULT working texture with one CopySubresourceRegion; the render
/// reads that, so present never waits on the source surface. The CPU path maps an
/// IMF2DBuffer, falling back to Lock, and writes DYNAMIC textures with Map(WRITE_DISCARD).
///
/// The GPU path is switched off for the rest of the stream as soon as one MF texture does not
/// match the working texture: mixing the two only adds state churn. The CPU path uses per-plane
/// dynamic textures instead of one DEFAULT texture updated with UpdateSubresource, because
/// that update waits for the GPU to be done with the texture and so blocks the capture thread
/// while the GPU renders. Dynamic textures avoid that stall; the driver renames the backing
/// memory behind the scenes.
/// </summary>
internal sealed class FrameUploader : IDisposable
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<FrameUploader>();

    /// <summary>
    /// Caps the wrapper cache; when full, the whole cache is dropped rather than evicting one
    /// entry.
    /// </summary>
    private const int MaxCachedSourceTextures = 64;

    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private readonly CaptureOutputFormat format;
    private readonly VideoCounters counters;

    private readonly ID3D11Texture2D? gpuTexture;
    private readonly ID3D11Texture2D[] cpuTextures;
    private readonly ID3D11ShaderResourceView[] gpuViews = [];
    private readonly ID3D11ShaderResourceView[] cpuViews;
    private bool gpuPathAvailable;
    /// <summary>
    /// Keyed by the raw texture pointer MF hands out; each wrapper owns one reference to that
    /// texture.
    /// </summary>
    private readonly Dictionary<nint, ID3D11Texture2D> sourceTextures = new(MaxCachedSourceTextures);

    public FrameUploader(ID3D11Device device, ID3D11DeviceContext context, CaptureOutputFormat format, VideoCounters counters)
    {
        this.device = device;
        this.context = context;
        this.format = format;
        this.counters = counters;
        ShaderKind = format.Subtype switch { VideoSubtype.Nv12 => PixelShaderKind.Nv12, VideoSubtype.Yuy2 => PixelShaderKind.Yuy2, _ => PixelShaderKind.Rgb };
        (cpuTextures, cpuViews) = CreateCpuTextures();
        (gpuTexture, gpuViews) = TryCreateGpuTexture();
        gpuPathAvailable = gpuTexture != null;
        // Starts on the CPU views; Upload switches to the GPU views only after a successful GPU
        // copy.
        CurrentViews = cpuViews;
    }

    /// <summary>Which projection pixel shader matches this stream.</summary>
    public PixelShaderKind ShaderKind { get; }

    /// <summary>The SRVs the projection shader binds, one per texture of <see cref="ShaderKind"/>.</summary>
    public ID3D11ShaderResourceView[] CurrentViews { get; private set; }

    /// <summary>True once a frame has been uploaded.</summary>
    public bool HasContent { get; private set; }

    /// <summary>Uploads the sample's frame; returns true if CurrentViews now holds usable data.</summary>
    public bool Upload(nint sample)
    {
        nint buffer = 0;
        try
        {
            if (NativeCom.SampleGetBufferByIndex(sample, 0, out buffer) < 0 || buffer == 0)
            {
                counters.FramesSkipped.Increment();
                return false;
            }

            // A buffer without IMFDXGIBuffer is a plain memory buffer and goes straight to the CPU
            // path.
            if (gpuPathAvailable && NativeCom.QueryInterface(buffer, NativeCom.IidIMFDXGIBuffer, out var dxgiBuffer) >= 0 && dxgiBuffer != 0)
            {
                bool uploaded;
                try { uploaded = UploadFromGpu(dxgiBuffer); }
                finally { NativeCom.Release(dxgiBuffer); }
                if (uploaded)
                {
                    counters.GpuUploads.Increment();
                    CurrentViews = gpuViews;
                    HasContent = true;
                    return true;
                }
            }

            // Also reached when the GPU copy is refused, so the first mismatching frame is still
            // shown through the CPU path.
            if (UploadFromCpu(buffer))
            {
                counters.CpuUploads.Increment();
                CurrentViews = cpuViews;
                HasContent = true;
                return true;
            }
        }
        finally
        {
            // Released in finally so every early return and exception still drops the buffer
            // reference.
            if (buffer != 0) NativeCom.Release(buffer);
        }

        counters.FramesSkipped.Increment();
        return false;
    }

    public void Dispose()
    {
        foreach (var texture in sourceTextures.Values) SafeDispose(texture);
        sourceTextures.Clear();
        foreach (var view in gpuViews) SafeDispose(view);
        SafeDispose(gpuTexture);
        foreach (var view in cpuViews) SafeDispose(view);
        foreach (var texture in cpuTextures) SafeDispose(texture);
    }

    private static void SafeDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception exception)
        {
            Logger.Debug(exception, "Dispose failed");
        }
    }

    private static unsafe void CopyRows(byte* source, int sourcePitch, byte* destination, int destinationPitch, int rowBytes, int rows)
    {
        // Copies at most the narrowest of the row width and both pitches, so no row overruns
        // either buffer; a negative source pitch walks rows upward.
        var bytesPerRow = Math.Min(rowBytes, Math.Min(Math.Abs(sourcePitch), destinationPitch));
        for (var row = 0; row < rows; row++)
        {
            // Passing destinationPitch as the destination size makes MemoryCopy throw if
            // bytesPerRow ever exceeded it.
            Buffer.MemoryCopy(source + (nint)row * sourcePitch, destination + (nint)row * destinationPitch, destinationPitch, bytesPerRow);
        }
    }

    private bool UploadFromGpu(nint dxgiBuffer)
    {
        if (NativeCom.DxgiBufferGetResource(dxgiBuffer, NativeCom.IidID3D11Texture2D, out var texture) < 0 || texture == 0) return false;
        if (NativeCom.DxgiBufferGetSubresourceIndex(dxgiBuffer, out var subresource) < 0)
        {
            NativeCom.Release(texture);
            return false;
        }

        // MF reuses the same textures for every frame of a decoder node, so keep one wrapper per
        // distinct pointer instead of creating a wrapper per frame.
        if (!sourceTextures.TryGetValue(texture, out var source))
        {
            // The wrapper takes over the reference that GetResource returned.
            source = new ID3D11Texture2D(texture);
            var description = source.Description;
            // The source may be larger than the frame, since only the top-left Width×Height region
            // is copied; a smaller one or another format cannot be copied.
            if (description.Format != gpuTexture!.Description.Format || description.Width < format.Width || description.Height < format.Height)
            {
                Logger.Warning("MF texture {Format} {Width}×{Height} does not match the working texture; using the CPU path from now on", description.Format, description.Width, description.Height);
                source.Dispose();
                gpuPathAvailable = false;
                return false; // the texture reference stays with MF for the next frame
            }

            if (sourceTextures.Count >= MaxCachedSourceTextures)
            {
                // a cleared cache just re-wraps the next few textures
                foreach (var cached in sourceTextures.Values) SafeDispose(cached);
                sourceTextures.Clear();
            }
            sourceTextures.Add(texture, source);
        }
        else
        {
            // the cached wrapper already holds a reference to this texture
            NativeCom.Release(texture);
        }

        // Copies only the frame region into mip 0 of the working texture; for NV12 both planes
        // travel in this one copy.
        context.CopySubresourceRegion(gpuTexture!, 0, 0, 0, 0, source, subresource, new Box(0, 0, 0, format.Width, format.Height, 1));
        return true;
    }

    private unsafe bool UploadFromCpu(nint buffer)
    {
        byte* data;
        int pitch;
        nint twoDBuffer = 0;
        var usedTwoD = false;
        var usedLock = false;
        try
        {
            // A zero length is treated as unknown, which turns off the size check below and the
            // NV12 chroma offset guess.
            NativeCom.BufferGetCurrentLength(buffer, out var currentLength);
            if (NativeCom.QueryInterface(buffer, NativeCom.IidIMF2DBuffer, out twoDBuffer) >= 0 && twoDBuffer != 0 &&
                NativeCom.Buffer2DLock2D(twoDBuffer, out data, out pitch) >= 0)
            {
                usedTwoD = true;
            }
            else
            {
                // Lock gives no pitch, so it comes from the format's default stride or the tightly
                // packed minimum.
                if (NativeCom.BufferLock(buffer, out var lockBase, out _, out currentLength) < 0) return false;
                usedLock = true;
                pitch = format.DefaultStride != 0 ? format.DefaultStride : MinimumPitch();
                // negative stride means the base pointer is the bottom-up origin
                data = pitch < 0 ? lockBase + (long)-pitch * (format.Height - 1) : lockBase;
            }

            var stride = Math.Abs(pitch);
            // NV12 holds a full-height luma plane plus a half-height chroma plane: stride 1920 at
            // 1080 rows needs 1920×1080×3/2 = 3,110,400 bytes.
            var expected = (long)stride * format.Height * (ShaderKind == PixelShaderKind.Nv12 ? 3 : 2) / 2;
            // Packed formats have a single plane of Height rows.
            if (ShaderKind != PixelShaderKind.Nv12) expected = (long)stride * format.Height;
            // Rejects buffers too narrow or too short for one frame instead of reading past them.
            if (stride < MinimumPitch() || (currentLength != 0 && currentLength < expected)) return false;

            switch (ShaderKind)
            {
                case PixelShaderKind.Nv12:
                    {
                        var uvStart = format.Height;
                        if (currentLength != 0)
                        {
                            // Some producers pad the luma plane; the buffer length in rows shows
                            // where chroma starts. 1620 rows total → chroma at row max(1080, 1080)
                            // = 1080.
                            var lines = (int)(currentLength / (uint)stride);
                            uvStart = Math.Max(format.Height, lines * 2 / 3);
                        }
                        WriteTexture(cpuTextures[0], data, pitch, format.Width, format.Height);
                        // The chroma plane uses the same pitch as luma, and a negative pitch moves
                        // this pointer upward as well.
                        WriteTexture(cpuTextures[1], data + (nint)pitch * uvStart, pitch, format.Width, format.Height / 2);
                        break;
                    }
                case PixelShaderKind.Yuy2:
                    // YUY2 packs two pixels in four bytes, so a row is Width×2 bytes, written into
                    // a texture half as wide with four channels.
                    WriteTexture(cpuTextures[0], data, pitch, format.Width * 2, format.Height);
                    break;
                default:
                    WriteTexture(cpuTextures[0], data, pitch, format.Width * 4, format.Height);
                    break;
            }

            return true;
        }
        finally
        {
            if (usedTwoD) NativeCom.Buffer2DUnlock2D(twoDBuffer);
            if (twoDBuffer != 0) NativeCom.Release(twoDBuffer);
            if (usedLock) NativeCom.BufferUnlock(buffer);
        }
    }

    private unsafe void WriteTexture(ID3D11Texture2D texture, byte* source, int sourcePitch, int rowBytes, int rows)
    {
        // A failed Map leaves the previous contents in place and still reports the upload as done.
        if (context.Map(texture, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None, out var mapped).Failure) return;
        try
        {
            CopyRows(source, sourcePitch, (byte*)mapped.DataPointer, (int)mapped.RowPitch, rowBytes, rows);
        }
        finally
        {
            // Unmap runs even if the copy throws, so the context is never left with the texture
            // mapped.
            context.Unmap(texture, 0);
        }
    }

    private int MinimumPitch() => ShaderKind switch
    {
        PixelShaderKind.Nv12 => format.Width,
        PixelShaderKind.Yuy2 => format.Width * 2,
        _ => format.Width * 4,
    };

    private (ID3D11Texture2D[] Textures, ID3D11ShaderResourceView[] Views) CreateCpuTextures()
    {
        var width = (uint)format.Width;
        var height = (uint)format.Height;
        return ShaderKind switch
        {
            PixelShaderKind.Nv12 => CreateDynamic([(Format.R8_UNorm, width, height), (Format.R8G8_UNorm, width / 2, height / 2)]),
            PixelShaderKind.Yuy2 => CreateDynamic([(Format.R8G8B8A8_UNorm, width / 2, height)]),
            _ => CreateDynamic([(Format.B8G8R8A8_UNorm, width, height)]),
        };
    }

    private (ID3D11Texture2D[] Textures, ID3D11ShaderResourceView[] Views) CreateDynamic((Format Format, uint Width, uint Height)[] planes)
    {
        var textures = new ID3D11Texture2D[planes.Length];
        var views = new ID3D11ShaderResourceView[planes.Length];
        for (var i = 0; i < planes.Length; i++)
        {
            var description = new Texture2DDescription(
                planes[i].Format,
                planes[i].Width,
                planes[i].Height,
                1,
                1,
                BindFlags.ShaderResource,
                Vortice.Direct3D11.ResourceUsage.Dynamic,
                CpuAccessFlags.Write);
            textures[i] = device.CreateTexture2D(description);
            views[i] = device.CreateShaderResourceView(textures[i]);
        }
        return (textures, views);
    }

    /// <summary>The DEFAULT working texture and its views for the GPU copy path.</summary>
    private (ID3D11Texture2D? Texture, ID3D11ShaderResourceView[] Views) TryCreateGpuTexture()
    {
        (Format Single, Format[] Views) formats = ShaderKind switch
        {
            PixelShaderKind.Nv12 => (Format.NV12, [Format.R8_UNorm, Format.R8G8_UNorm]),
            PixelShaderKind.Yuy2 => (Format.YUY2, [Format.R8G8B8A8_UNorm]),
            _ => (Format.B8G8R8A8_UNorm, [Format.B8G8R8A8_UNorm]),
        };
        var (single, viewFormats) = formats;
        ID3D11Texture2D? texture = null;
        var views = new ID3D11ShaderResourceView[viewFormats.Length];
        try
        {
            // Both bits must be present; the native NV12/YUY2 format also has to be sampleable
            // through the plane views below.
            if ((device.CheckFormatSupport(single) & (FormatSupport.Texture2D | FormatSupport.ShaderSample)) != (FormatSupport.Texture2D | FormatSupport.ShaderSample))
            {
                Logger.Information("{Format} cannot be sampled on this GPU; GPU copy path disabled", single);
                return (null, []);
            }

            var description = new Texture2DDescription(
                single,
                (uint)format.Width,
                (uint)format.Height,
                1,
                1,
                BindFlags.ShaderResource,
                Vortice.Direct3D11.ResourceUsage.Default,
                CpuAccessFlags.None);
            texture = device.CreateTexture2D(description);
            for (var i = 0; i < viewFormats.Length; i++)
            {
                // For NV12 the R8 view reads the luma plane and the R8G8 view reads the chroma
                // plane of the same texture.
                var viewDescription = new ShaderResourceViewDescription(texture, ShaderResourceViewDimension.Texture2D, viewFormats[i], mostDetailedMip: 0, mipLevels: 1);
                views[i] = device.CreateShaderResourceView(texture, viewDescription);
            }
            return (texture, views);
        }
        catch (Exception exception)
        {
            // Any creation failure leaves the uploader on the CPU path alone instead of failing
            // the stream; what was created before the failure is released.
            foreach (var view in views) view?.Dispose();
            texture?.Dispose();
            Logger.Warning(exception, "GPU working texture for {Format} unavailable ({HResult}); using the CPU path", single, HResultFormatter.Format(exception.HResult));
            return (null, []);
        }
    }
}
