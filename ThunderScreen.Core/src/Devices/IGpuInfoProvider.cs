/*
 * Produces a GpuReport on request through a single method.
 */
using ThunderScreen.Logic.Devices;

namespace ThunderScreen.Core.Devices;

public interface IGpuInfoProvider
{
    GpuReport Describe();
}
