/*
 * Finds the ContainerId of a video capture device from its symbolic link by trying two
 * DeviceInformation queries in turn. The direct lookup by id runs first; only if it fails, times
 * out or lacks the property is the whole VideoCapture list fetched and searched for a matching id.
 * Each attempt is bounded by a five-second Timebox, and every failure adds a reason to the details
 * list returned with the result.
 */
namespace ThunderScreen.Core.Devices;

using Serilog;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Threading;

/// <summary>DeviceInformation-based ContainerId resolution, two methods in order.</summary>
public sealed class WinRtVideoContainerIdResolver : IVideoContainerIdResolver
{
    public const string ContainerIdProperty = "System.Devices.ContainerId";
    public const string MethodCreateFromId = "DeviceInformation.CreateFromIdAsync";
    public const string MethodFindAll = "DeviceInformation.FindAllAsync(VideoCapture)";

    private static readonly ILogger Logger = Log.ForContext<WinRtVideoContainerIdResolver>();

    /// <summary>
    /// Requests the ContainerId property explicitly so it is present in each DeviceInformation's
    /// property bag.
    /// </summary>
    private static readonly string[] Properties = { ContainerIdProperty };
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public ContainerIdLookup Resolve(string symbolicLink)
    {
        List<string> details = new();
        // Blank links are rejected before any WinRT call, with method "none" and a single reason.
        if (string.IsNullOrWhiteSpace(symbolicLink))
        {
            details.Add("empty symbolic link");
            return new ContainerIdLookup(null, "none", details);
        }

        TimeboxResult<Guid?> fromId = Timebox.Run(() => FromId(symbolicLink), Timeout, "ContainerId.CreateFromId");
        // A successful call that yields no property still falls through to the list search,
        // because Value is null.
        if (fromId.Succeeded && fromId.Value is { } directId)
        {
            return new ContainerIdLookup(directId, MethodCreateFromId, details);
        }

        details.Add(MethodCreateFromId + ": " + Describe(fromId, "no ContainerId property"));

        TimeboxResult<Guid?> fromList = Timebox.Run(() => FromVideoCaptureList(symbolicLink), Timeout, "ContainerId.FindAll");
        if (fromList.Succeeded && fromList.Value is { } listedId)
        {
            return new ContainerIdLookup(listedId, MethodFindAll, details);
        }

        details.Add(MethodFindAll + ": " + Describe(fromList, "device not found in the VideoCapture list"));
        // Logged only after both methods fail; in that case details holds exactly two reasons, one
        // per method.
        Logger.Warning("ContainerId not resolved for {Link}: {Details}", symbolicLink, details);
        return new ContainerIdLookup(null, "none", details);
    }

    private static Guid? FromId(string symbolicLink)
    {
        // Blocks on the WinRT operation; the surrounding Timebox is what limits the wait.
        Windows.Devices.Enumeration.DeviceInformation info = Windows.Devices.Enumeration.DeviceInformation
            .CreateFromIdAsync(symbolicLink, Properties).AsTask().GetAwaiter().GetResult();
        return Extract(info);
    }

    private static Guid? FromVideoCaptureList(string symbolicLink)
    {
        Windows.Devices.Enumeration.DeviceInformationCollection list = Windows.Devices.Enumeration.DeviceInformation
            .FindAllAsync(Windows.Devices.Enumeration.DeviceInformation.GetAqsFilterFromDeviceClass(
                Windows.Devices.Enumeration.DeviceClass.VideoCapture), Properties)
            .AsTask().GetAwaiter().GetResult();

        foreach (Windows.Devices.Enumeration.DeviceInformation info in list)
        {
            // Ids are compared ignoring case; the first match wins and its property, possibly
            // absent, is the answer.
            if (string.Equals(info.Id, symbolicLink, StringComparison.OrdinalIgnoreCase))
            {
                return Extract(info);
            }
        }

        return null;
    }

    private static Guid? Extract(Windows.Devices.Enumeration.DeviceInformation? info)
    {
        if (info == null)
        {
            return null;
        }
        return info.Properties.TryGetValue(ContainerIdProperty, out object? raw)
            ? ContainerIds.FromPropertyValue(raw)
            : null;
    }

    /// <summary>
    /// A completed run that still produced no id gets the caller's wording, a timeout gets "timed
    /// out", and any other outcome uses the captured error or "failed".
    /// </summary>
    private static string Describe(TimeboxResult<Guid?> result, string whenEmpty) =>
        result.Outcome switch
        {
            TimeboxOutcome.Completed => whenEmpty,
            TimeboxOutcome.TimedOut => "timed out",
            _ => result.Error == null ? "failed" : HResultFormatter.Describe(result.Error),
        };
}
