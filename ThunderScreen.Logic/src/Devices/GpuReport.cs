using System.Collections.Generic;

namespace ThunderScreen.Logic.Devices;

/// <summary>
///   Represents the current DXGI GPU inventory and related machine capabilities.
/// </summary>
/// <param name="Adapters">
///   Enumerated adapters.
/// </param>
/// <param name="AllowTearingSupported">
///   Present value for DXGI allow tearing support; <c>null</c> when unavailable.
/// </param>
/// <param name="Issues">
///   Operational issues encountered while gathering the report.
/// </param>
public sealed record GpuReport(
    IReadOnlyList<GpuAdapterInfo> Adapters,
    bool? AllowTearingSupported,
    IReadOnlyList<EnumerationIssue> Issues);
