using Serilog;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ThunderScreen.Core.Devices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Video.Gpu;

/// <summary>
/// Enumerates GPU adapters through DXGI 1.1 and probes each one's Direct3D 11 capabilities.
/// Never throws: any step that fails is recorded as an issue and the data already gathered is
/// still returned.
/// </summary>
public sealed class DxgiGpuInfoProvider : IGpuInfoProvider
{
    // IDXGIDevice interface ID; CheckInterfaceSupport with it reports the user-mode driver version.
    private static readonly Guid IdxgiDeviceIid =
        new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");

    // Highest first.
    private static readonly FeatureLevel[] FeatureLevels =
    {
        FeatureLevel.Level_11_1,
        FeatureLevel.Level_11_0,
    };

    private static readonly ILogger Logger = Log.ForContext<DxgiGpuInfoProvider>();

    /// <inheritdoc/>
    public GpuReport Describe()
    {
        var adapters = new List<GpuAdapterInfo>();
        var issues = new List<EnumerationIssue>();
        // Stays null when factory creation throws before the tearing check runs, so the report
        // shows tearing as unknown rather than unsupported.
        bool? allowTearing = null;

        IDXGIFactory1? factory = null;
        try
        {
            factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            allowTearing = ReadTearingSupport(factory, issues);

            // The loop is capped at 16 adapters so enumeration always ends even if the failure
            // that normally stops it never comes.
            for (uint index = 0; index < 16u; index++)
            {
                if (factory.EnumAdapters1(index, out IDXGIAdapter1? adapter).Failure || adapter == null)
                {
                    break; // DXGI_ERROR_NOT_FOUND ends the enumeration
                }

                // The adapter is released right after it is described; only the plain data in
                // GpuAdapterInfo outlives it.
                using (adapter)
                {
                    // A null return means the description could not be read, and that adapter is
                    // dropped from the report while its issue is kept.
                    GpuAdapterInfo? info = DescribeAdapter((int)index, adapter, issues);
                    if (info != null)
                    {
                        adapters.Add(info);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "DXGI enumeration failed ({HResult})", HResultFormatter.Format(ex.HResult));
            issues.Add(EnumerationIssue.FromException("DXGI factory", ex));
        }
        finally
        {
            // Dispose is guarded on its own so a failed release cannot replace the report with an
            // exception or lose the issues already gathered.
            try
            {
                factory?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Dispose failed");
            }
        }

        // Adapters gathered before a failure are still returned, together with the issue that
        // stopped enumeration.
        return new GpuReport(adapters, allowTearing, issues);
    }

    /// <summary>
    /// IDXGIFactory5.PresentAllowTearing. False when the factory does not expose IDXGIFactory5;
    /// null when the check itself failed.
    /// </summary>
    private static bool? ReadTearingSupport(IDXGIFactory1 factory, List<EnumerationIssue> issues)
    {
        try
        {
            using IDXGIFactory5? factory5 = factory.QueryInterfaceOrNull<IDXGIFactory5>();
            // A factory without IDXGIFactory5 gives false, not null, because the check ran and
            // found no tearing support.
            return factory5 != null && factory5.PresentAllowTearing;
        }
        catch (Exception ex)
        {
            issues.Add(EnumerationIssue.FromException("ALLOW_TEARING check", ex));
            return null;
        }
    }

    private static GpuAdapterInfo? DescribeAdapter(
        int index, IDXGIAdapter1 adapter, List<EnumerationIssue> issues)
    {
        var context = $"adapter #{index}";
        AdapterDescription1 desc;
        try
        {
            desc = adapter.Description1;
        }
        catch (Exception ex)
        {
            issues.Add(EnumerationIssue.FromException($"{context} description", ex));
            return null; // without a description the adapter is skipped
        }

        // The description is trimmed because DXGI returns it from a fixed-size buffer.
        var info = new GpuAdapterInfo(index, desc.Description.Trim(), desc.VendorId, desc.DeviceId)
        {
            DedicatedVideoMemoryBytes = desc.DedicatedVideoMemory,
            SharedSystemMemoryBytes = desc.SharedSystemMemory,
            // DXGI_ADAPTER_FLAG: a set SOFTWARE bit means this is the WARP or reference rasterizer.
            IsSoftware = (desc.Flags & AdapterFlags.Software) != 0,
            // The 64-bit adapter LUID, reported as two hex halves.
            Luid = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{desc.Luid.HighPart:X8}:{desc.Luid.LowPart:X8}"),
            DriverVersion = ReadDriverVersion(adapter, context, issues),
            Outputs = ReadOutputs(adapter, context, issues),
        };

        // ProbeDevice always returns an info object, so once a description has been read the
        // adapter is always reported, even when no device can be created.
        return ProbeDevice(adapter, info, context, issues);
    }

    /// <summary>
    /// IDXGIAdapter::CheckInterfaceSupport with the IDXGIDevice GUID returns the driver version of
    /// the user-mode component, packed 4 x 16 bits.
    /// </summary>
    private static string? ReadDriverVersion(
        IDXGIAdapter1 adapter, string context, List<EnumerationIssue> issues)
    {
        try
        {
            if (adapter.CheckInterfaceSupport(IdxgiDeviceIid, out long version).Success)
            {
                // Worked example: 0x001F_0000_000D_0DB6 becomes "31.0.13.3510", with each 16-bit
                // group printed as a decimal number.
                var packed = (ulong)version;
                return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{packed >> 48 & 0xFFFF}.{packed >> 32 & 0xFFFF}.{packed >> 16 & 0xFFFF}.{packed & 0xFFFF}");
            }
        }
        catch (Exception ex)
        {
            issues.Add(EnumerationIssue.FromException($"{context} driver version", ex));
        }

        // Null covers both an unsupported interface check and a thrown exception; only the
        // exception is recorded as an issue.
        return null;
    }

    private static List<GpuOutputInfo> ReadOutputs(
        IDXGIAdapter1 adapter, string context, List<EnumerationIssue> issues)
    {
        var outputs = new List<GpuOutputInfo>();
        try
        {
            // The cap of 32 output slots bounds the loop in the same way as the adapter loop.
            for (uint slot = 0; slot < 32u; slot++)
            {
                if (adapter.EnumOutputs(slot, out IDXGIOutput? output).Failure || output == null)
                {
                    break;
                }

                using (output)
                {
                    // A failing output is recorded by its slot number and skipped, so the outputs
                    // after it are still read.
                    try
                    {
                        OutputDescription desc = output.Description;
                        var rect = desc.DesktopCoordinates;
                        outputs.Add(new GpuOutputInfo(
                            desc.DeviceName,
                            PixelRect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom),
                            desc.AttachedToDesktop));
                    }
                    catch (Exception ex)
                    {
                        issues.Add(EnumerationIssue.FromException($"{context} output #{slot}", ex));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            issues.Add(EnumerationIssue.FromException($"{context} outputs", ex));
        }

        return outputs;
    }

    /// <summary>
    /// Creates a D3D11 device on the adapter to read feature level and format capability, then
    /// releases it. VIDEO_SUPPORT is preferred because Media Foundation GPU decode needs D3D11
    /// video; an adapter that refuses VIDEO_SUPPORT is still described (video not exposed).
    /// </summary>
    private static GpuAdapterInfo ProbeDevice(
        IDXGIAdapter1 adapter, GpuAdapterInfo info, string context, List<EnumerationIssue> issues)
    {
        ID3D11Device? device = null;
        try
        {
            bool videoSupport = true;
            // FeatureLevels lists 11_1 first, so the device is created at 11_1 when the driver
            // allows it and at 11_0 otherwise.
            Result result = D3D11.D3D11CreateDevice(
                adapter,
                DriverType.Unknown, // an explicit adapter requires DriverType.Unknown
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                FeatureLevels,
                out device);

            if (result.Failure || device == null)
            {
                // Software adapters are expected to refuse VIDEO_SUPPORT, so their first failure
                // is not reported as an issue.
                if (!info.IsSoftware)
                {
                    issues.Add(new EnumerationIssue(
                        $"{context} D3D11CreateDevice(VIDEO_SUPPORT)", result.Code,
                        "failed; retrying without VIDEO_SUPPORT"));
                }

                // Set before the retry so that a device from the second attempt reports
                // VideoSupport as false.
                videoSupport = false;
                result = D3D11.D3D11CreateDevice(
                    adapter,
                    DriverType.Unknown,
                    DeviceCreationFlags.BgraSupport,
                    FeatureLevels,
                    out device);
            }

            if (result.Failure || device == null)
            {
                issues.Add(new EnumerationIssue($"{context} D3D11CreateDevice", result.Code, "failed"));
                // When neither attempt creates a device, feature level and NV12 support are left
                // unset, and only VideoSupport is marked false.
                return info with { VideoSupport = false };
            }

            bool? nv12Shader = null;
            try
            {
                FormatSupport support = device.CheckFormatSupport(Format.NV12);
                nv12Shader = support.HasFlag(FormatSupport.Texture2D)
                    && support.HasFlag(FormatSupport.ShaderSample);
            }
            catch (Exception ex)
            {
                // E_FAIL means the format is not supported; any other failure leaves it unknown.
                // Only E_FAIL counts as a definite "no"; any other HRESULT leaves NV12 unknown and
                // is recorded as an issue.
                nv12Shader = ex.HResult == HResults.E_FAIL ? false : null;
                if (nv12Shader == null)
                {
                    issues.Add(EnumerationIssue.FromException($"{context} NV12 check", ex));
                }
            }

            return info with
            {
                FeatureLevel = FormatFeatureLevel(device.FeatureLevel),
                VideoSupport = videoSupport,
                Nv12ShaderSample = nv12Shader,
            };
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "D3D11 probe failed for {Adapter} ({HResult})",
                info.Description, HResultFormatter.Format(ex.HResult));
            issues.Add(EnumerationIssue.FromException(context + " D3D11 probe", ex));
            // Returns the adapter without probe results rather than dropping it.
            return info;
        }
        finally
        {
            try
            {
                // The device exists only for this probe and is released on every path, including
                // the early return.
                device?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Dispose failed");
            }
        }
    }

    /// <summary>major_minor, e.g. "11_1" for Level_11_1.</summary>
    private static string FormatFeatureLevel(FeatureLevel level)
    {
        var value = (int)level;
        // The feature level keeps its major version in bits 12 to 15 and its minor in bits 8 to
        // 11, so 0xB100 gives "11_1".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value >> 12 & 0xF}_{value >> 8 & 0xF}");
    }
}
