using Serilog;
using ThunderScreen.Logic.Errors;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace ThunderScreen.Video.Rendering;

/// <summary>
/// The D3D11 device used by both rendering and capture, plus the IMFDXGIDeviceManager all
/// capture source readers share.
///
/// Sharing matters twice: Media Foundation can only hand us GPU textures (decoder output
/// surfaces) if the source reader was given a device manager for the same ID3D11Device as our
/// render device, and those textures are owned by that device - copying them into a texture
/// created by another device would fail.
///
/// Multithread protection is enabled because video processing and MF callbacks touch the
/// context from other threads.
/// </summary>
public sealed class GpuDevice : IDisposable
{
    private static readonly ILogger Logger = Log.ForContext<GpuDevice>();

    /// <summary>
    /// Only 11.x levels are requested, so adapters below 11_0 fail device creation.
    /// </summary>
    private static readonly FeatureLevel[] FeatureLevels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];

    private GpuDevice(
        IDXGIFactory2 factory,
        IDXGIAdapter1 adapter,
        ID3D11Device device,
        ID3D11DeviceContext context,
        IMFDXGIDeviceManager? manager,
        string adapterName,
        bool tearingSupported)
    {
        // Read here because SafeLuid gives 0 when the description cannot be read.
        AdapterLuid = SafeLuid(adapter);
        Factory = factory;
        Adapter = adapter;
        Device = device;
        Context = context;
        DeviceManager = manager;
        AdapterName = adapterName;
        TearingSupported = tearingSupported;
    }

    public IDXGIFactory2 Factory { get; }

    public IDXGIAdapter1 Adapter { get; }

    public ID3D11Device Device { get; }

    public ID3D11DeviceContext Context { get; }

    /// <summary>Null when MF could not create one; capture then streams CPU buffers.</summary>
    public IMFDXGIDeviceManager? DeviceManager { get; }

    public string AdapterName { get; }

    public bool TearingSupported { get; }

    public long AdapterLuid { get; }

    /// <summary>
    /// The LUID of the adapter driving <paramref name="monitor"/>, or 0 when it cannot be
    /// resolved from monitor → adapter → LUID.
    /// </summary>
    public static long FindAdapterLuid(nint monitor)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            using var adapter = FindAdapter(factory, monitor);
            return SafeLuid(adapter);
        }
        catch (Exception exception)
        {
            Logger.Debug(exception, "Could not resolve the adapter of a monitor");
            return 0;
        }
    }

    /// <summary>
    /// Why the device was removed (GetDeviceRemovedReason), or 0 when it is healthy. A non-zero
    /// value means every D3D call on it will keep failing and the device must be recreated.
    /// </summary>
    public int DeviceRemovedReason
    {
        get
        {
            try
            {
                // Converting through Result reads the HRESULT; a throw is turned into its HRESULT
                // so this getter never throws.
                return Device.DeviceRemovedReason.Code;
            }
            catch (Exception exception)
            {
                // Any throw here is reported as a non-zero reason, that is as a removed device.
                return exception.HResult;
            }
        }
    }

    public static GpuDevice CreateForMonitor(nint monitor)
    {
        var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
        IDXGIAdapter1? adapter = null;
        try
        {
            adapter = FindAdapter(factory, monitor);
            var adapterName = SafeName(adapter);

            ID3D11Device? device;
            ID3D11DeviceContext? context;
            Result created = D3D11.D3D11CreateDevice(
                adapter,
                DriverType.Unknown,
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                FeatureLevels,
                out device,
                out context);
            if (created.Failure || device == null || context == null)
            {
                Logger.Warning("D3D11CreateDevice with VIDEO_SUPPORT failed on {Adapter}: {HResult}; retrying without it", adapterName, HResultFormatter.Format(created.Code));
                // Without video support the device can still render, though MF may then hand out
                // CPU buffers.
                created = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, FeatureLevels, out device, out context);
                if (created.Failure || device == null || context == null)
                {
                    // The factory and adapter are freed by the outer catch before this exception
                    // leaves.
                    throw HResultMapper.ToException(created.Code, DeviceKind.Gpu, DeviceOperation.Open, adapterName);
                }
            }

            // video processing and MF callbacks touch the context from other threads
            try
            {
                using var multithread = device.QueryInterface<ID3D11Multithread>();
                multithread.SetMultithreadProtected(true);
            }
            catch (Exception exception)
            {
                Logger.Warning(exception, "Could not enable D3D11 multithread protection ({HResult})", HResultFormatter.Format(exception.HResult));
            }

            IMFDXGIDeviceManager? manager = null;
            try
            {
                manager = MediaFactory.MFCreateDXGIDeviceManager();
                // Binds the manager to this very device, so MF textures can be copied into the
                // render device's textures.
                Result reset = manager.ResetDevice(device);
                if (reset.Failure)
                {
                    Logger.Warning("IMFDXGIDeviceManager.ResetDevice failed: {HResult}; capture will use CPU buffers", HResultFormatter.Format(reset.Code));
                    manager.Dispose();
                    manager = null;
                }
            }
            catch (Exception exception)
            {
                Logger.Warning(exception, "Could not create the DXGI device manager ({HResult}); capture will use CPU buffers", HResultFormatter.Format(exception.HResult));
                manager?.Dispose();
                manager = null;
            }

            var tearing = false;
            try
            {
                using var factory5 = factory.QueryInterfaceOrNull<IDXGIFactory5>();
                // Tearing is reported only if the DXGI 1.5 factory exists and the feature check
                // succeeds.
                tearing = factory5 != null && factory5.PresentAllowTearing;
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "ALLOW_TEARING check failed");
            }

            Logger.Information("D3D11 device on {Adapter}, feature level {Level}, device manager {Manager}, tearing {Tearing}", adapterName, device.FeatureLevel, manager == null ? "unavailable" : "ok", tearing);
            return new GpuDevice(factory, adapter, device, context, manager, adapterName, tearing);
        }
        catch
        {
            adapter?.Dispose();
            factory.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // The manager goes first because it references the device.
        SafeDispose(DeviceManager);
        try
        {
            // ClearState and Flush unbind and submit pending work before the context and device
            // are released.
            Context.ClearState();
            Context.Flush();
        }
        catch (Exception exception)
        {
            Logger.Debug(exception, "ClearState/Flush failed");
        }
        SafeDispose(Context);
        SafeDispose(Device);
        SafeDispose(Adapter);
        SafeDispose(Factory);
    }

    private static IDXGIAdapter1 FindAdapter(IDXGIFactory2 factory, nint monitor)
    {
        IDXGIAdapter1? firstAdapter = null;
        // Enumeration stops at the first failed index; 16 adapters and 32 outputs are hard
        // ceilings.
        for (uint i = 0; i < 16; i++)
        {
            if (factory.EnumAdapters1(i, out var candidate).Failure || candidate == null) break;

            IDXGIAdapter1 adapter = candidate;
            var keep = false;
            try
            {
                // The software rasterizer is skipped even if it reports the monitor.
                if ((adapter.Description1.Flags & AdapterFlags.Software) != 0) continue;

                for (uint output = 0; output < 32; output++)
                {
                    if (adapter.EnumOutputs(output, out var candidateOutput).Failure || candidateOutput == null) break;
                    using var dxgiOutput = candidateOutput;
                    if (dxgiOutput.Description.Monitor == monitor)
                    {
                        // The device must live on the adapter that drives the monitor; ownership of
                        // this adapter passes to the caller.
                        keep = true;
                        // The saved fallback is no longer needed once a real match is found.
                        firstAdapter?.Dispose();
                        return adapter;
                    }
                }

                if (firstAdapter == null)
                {
                    // fall back to the first hardware adapter if nothing reports this monitor
                    firstAdapter = adapter;
                    keep = true;
                }
            }
            finally
            {
                // Every adapter not returned or kept as fallback is released, including on
                // continue.
                if (!keep) adapter.Dispose();
            }
        }

        if (firstAdapter != null)
        {
            Logger.Warning("No adapter drives the target monitor; using the first hardware adapter");
            return firstAdapter;
        }
        throw new InvalidOperationException("No hardware DXGI adapter found.");
    }

    private static long SafeLuid(IDXGIAdapter1 adapter)
    {
        try
        {
            return (long)adapter.Description1.Luid;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static string SafeName(IDXGIAdapter1 adapter)
    {
        try
        {
            return adapter.Description1.Description.Trim();
        }
        catch (Exception)
        {
            return "unknown adapter";
        }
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
}
