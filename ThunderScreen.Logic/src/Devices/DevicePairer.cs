namespace ThunderScreen.Logic.Devices;

/// <summary>
/// How a video/audio-input pairing was determined.
/// </summary>
public enum PairingKind
{
    /// <summary>The audio input shares a usable <c>PKEY_Device_ContainerId</c> with the video device.</summary>
    ContainerId,

    /// <summary>No usable container in common; the audio input's friendly name carries the video device's name.</summary>
    NameHeuristic,
}

/// <summary>A video device paired with its audio input, and how the pairing was found.</summary>
public sealed record DevicePairing(VideoDeviceInfo Video, AudioDeviceInfo AudioInput, PairingKind Kind);

/// <summary>
/// Pairs a video capture device with its audio-input endpoint.
/// </summary>
public static class DevicePairer
{
    /// <summary>Shorter names are too weak to match on — too many unrelated devices contain them as substrings.</summary>
    public const int MinimumNameLength = 4;

    /// <summary>
    /// Finds the audio input paired with <paramref name="video"/>: by shared usable container ID first, then — only
    /// when no audio input offers one — by name heuristic. <see cref="PairingKind"/> records which tier matched.
    /// </summary>
    public static DevicePairing? FindPairedAudioInput(
        VideoDeviceInfo video, IEnumerable<AudioDeviceInfo> audioInputs)
    {
        ArgumentNullException.ThrowIfNull(video);
        ArgumentNullException.ThrowIfNull(audioInputs);

        // Input endpoints only, active ones first.
        List<AudioDeviceInfo> captureFirst = [.. audioInputs
            .Where(a => a.Flow == AudioFlow.Capture)
            .OrderByDescending(a => a.IsActive)];

        // Sentinel or missing containers are skipped, because Windows gives the same placeholder
        // value to unrelated hub-attached devices and matching on it would pair different cards.
        if (ContainerIds.IsMeaningful(video.ContainerId))
        {
            // Because the list is ordered active-first, an active endpoint in the container is
            // preferred over an inactive one.
            AudioDeviceInfo? containerMatch = captureFirst.FirstOrDefault(a => a.ContainerId == video.ContainerId);

            if (containerMatch is not null)
            {
                return new DevicePairing(video, containerMatch, PairingKind.ContainerId);
            }
        }

        // No shared container — fall back to a name heuristic over the audio inputs, most active first.
        AudioDeviceInfo? nameMatch = captureFirst.FirstOrDefault(a => NamesMatch(video.Name, a.Name));

        // The name tier runs even when the video device has a meaningful container that no audio
        // input shares.
        return nameMatch is null ? null : new DevicePairing(video, nameMatch, PairingKind.NameHeuristic);
    }

    /// <summary>True when one name contains the other, or when a device-type label in <paramref name="audioName"/> names <paramref name="videoName"/>.</summary>
    /// <remarks>
    /// Names are <see cref="Normalize"/>d first, since the same card may report its name with different prefixes
    /// and punctuation on its video and audio sides.
    /// </remarks>
    public static bool NamesMatch(string videoName, string audioName)
    {
        string video = Normalize(videoName);
        string audio = Normalize(audioName);

        // Short names such as "usb" would match as substrings of many unrelated devices, so they
        // never match.
        if (video.Length < MinimumNameLength || audio.Length < MinimumNameLength)
        {
            return false;
        }

        // Containment in either direction: "elgato hd60" matches "elgato hd60 s audio", and the
        // reverse also holds.
        if (audio.Contains(video, StringComparison.Ordinal) ||
            video.Contains(audio, StringComparison.Ordinal))
        {
            return true;
        }

        // The raw audio name is scanned, not the normalized one, because normalization strips the
        // parentheses that delimit the labels.
        foreach (string label in ParenthesizedParts(audioName))
        {
            // "(3- Composite Device)" normalizes to "3 composite device", so the endpoint-number
            // prefix stays part of the label that must appear in the video name.
            string normalized = Normalize(label);
            if (normalized.Length >= MinimumNameLength && video.Contains(normalized, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reduces a name to lowercase letters and digits, with each run of other characters collapsed to a single
    /// space between words.
    /// </summary>
    internal static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        System.Text.StringBuilder builder = new(name.Length);
        bool pendingSeparator = false;
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c))
            {
                // The builder-length check drops leading separators, and a trailing separator is
                // never emitted, so "  #HD-60+ " becomes "hd 60".
                if (pendingSeparator && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                pendingSeparator = false;
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                pendingSeparator = true; // "#", "-", "+", "_", and all runs of spacing collapse to one space
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Every top-level parenthesised group in an audio device's friendly name — the device-type label Windows
    /// sometimes appends (often with an endpoint-number prefix, e.g. <c>"(3- Composite Device)"</c>), examined as a
    /// unit (never sub-split on a space) against the video device's name.
    /// </summary>
    private static IEnumerable<string> ParenthesizedParts(string name)
    {
        int start = -1;
        int depth = 0;
        for (int i = 0; i < name.Length; i++)
        {
            if (name[i] == '(')
            {
                if (depth == 0)
                {
                    // Only the outermost opening parenthesis sets the start, so nested groups come
                    // back inside their enclosing group.
                    start = i + 1;
                }

                depth++;
            }
            else if (name[i] == ')' && depth > 0)
            {
                depth--;
                if (depth == 0 && start >= 0)
                {
                    yield return name[start..i];
                }
            }
        }
    }
}
