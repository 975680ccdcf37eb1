using System;
using System.Collections.Generic;

namespace ThunderScreen.Logic.Devices;

/// <summary>
///   Represents a DXGI GPU adapter and its connected outputs.
/// </summary>
/// <param name="Index">
///   Enumeration order for the adapter.
/// </param>
/// <param name="Description">
///   Adapter description reported by DXGI.
/// </param>
/// <param name="VendorId">
///   PCI vendor identifier.
/// </param>
/// <param name="DeviceId">
///   PCI device identifier.
/// </param>
public sealed record GpuAdapterInfo(int Index, string Description, uint VendorId, uint DeviceId)
{
    /// <summary>
    ///   Gets the dedicated video memory in bytes when available.
    /// </summary>
    public ulong DedicatedVideoMemoryBytes { get; init; }

    /// <summary>
    ///   Gets the shared system memory in bytes when available.
    /// </summary>
    public ulong SharedSystemMemoryBytes { get; init; }

    /// <summary>
    ///   Gets a value indicating whether the adapter is DXGI-reported software rendering.
    /// </summary>
    public bool IsSoftware { get; init; }

    /// <summary>
    ///   Gets the driver version string when available.
    /// </summary>
    public string? DriverVersion { get; init; }

    /// <summary>
    ///   Gets the adapter LUID represented as high:low hexadecimal.
    /// </summary>
    public string? Luid { get; init; }

    /// <summary>
    ///   Gets the selected D3D feature level name when available.
    /// </summary>
    public string? FeatureLevel { get; init; }

    /// <summary>
    ///   Gets a value indicating whether D3D11 video support is available.
    /// </summary>
    public bool? VideoSupport { get; init; }

    /// <summary>
    ///   Gets a value indicating whether an NV12 RGBA shader view format is available.
    /// </summary>
    public bool? Nv12ShaderSample { get; init; }

    /// <summary>
    ///   Gets the adapter outputs.
    /// </summary>
    public IReadOnlyList<GpuOutputInfo> Outputs { get; init; } = [];
}
