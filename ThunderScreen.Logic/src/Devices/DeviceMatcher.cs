namespace ThunderScreen.Logic.Devices;

/// <summary>
/// Re-binds a saved device selection onto a fresh enumeration in a fixed order: ID first, then container and name.
/// </summary>
public static class DeviceMatcher
{
    /// <summary>
    /// Re-binds a saved video selection: ID first; then name, preferring among same-name devices the one whose
    /// container matches <paramref name="containerId"/>, else the first same-name device.
    /// </summary>
    public static VideoDeviceInfo? FindVideo(
        IReadOnlyList<VideoDeviceInfo> devices, string? id, string? name, Guid? containerId = null)
    {
        // Throws on a null list; an empty list simply falls through and yields null.
        ArgumentNullException.ThrowIfNull(devices);

        // A null or empty saved ID skips straight to the name tier, so a selection saved without
        // an ID still re-binds.
        if (!string.IsNullOrEmpty(id))
        {
            foreach (VideoDeviceInfo device in devices)
            {
                if (string.Equals(device.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return device;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        VideoDeviceInfo? firstByName = null;
        foreach (VideoDeviceInfo device in devices)
        {
            if (SameName(device.Name, name))
            {
                // An exact container match wins immediately; otherwise the scan continues in case
                // a later same-name device sits in the wanted container.
                if (containerId is { } wanted && device.ContainerId == wanted)
                {
                    return device;
                }

                // Keeps only the first same-name device, so with two identical cards and no
                // container match the earlier one in enumeration order is chosen.
                firstByName ??= device;
            }
        }

        return firstByName;
    }

    /// <summary>
    /// Re-binds a saved audio selection: ID first; then container (so two identical-name cards stay distinct);
    /// then name.
    /// </summary>
    public static AudioDeviceInfo? FindAudio(
        IReadOnlyList<AudioDeviceInfo> devices, string? id, string? name, Guid? containerId = null)
    {
        ArgumentNullException.ThrowIfNull(devices);

        if (!string.IsNullOrEmpty(id))
        {
            foreach (AudioDeviceInfo device in devices)
            {
                if (string.Equals(device.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return device;
                }
            }
        }

        // The all-zero value and the shared-hub sentinel are skipped, as in the pairer, so a saved
        // sentinel container cannot bind a different card that carries it too.
        if (containerId is { } matchedContainer && ContainerIds.IsMeaningful(matchedContainer))
        {
            foreach (AudioDeviceInfo device in devices)
            {
                if (device.ContainerId == matchedContainer)
                {
                    return device;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Reached only when neither ID nor container found a device; the first same-name device
        // wins, so identical-name cards cannot be told apart at this tier.
        foreach (AudioDeviceInfo device in devices)
        {
            if (SameName(device.Name, name))
            {
                return device;
            }
        }

        return null;
    }

    /// <summary>Case-insensitive name comparison that ignores leading and trailing whitespace.</summary>
    private static bool SameName(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
