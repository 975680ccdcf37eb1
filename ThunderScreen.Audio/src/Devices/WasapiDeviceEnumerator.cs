using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;
using ThunderScreen.Core.Devices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Audio.Devices;

/// <summary>
/// Lists WASAPI endpoints through MMDeviceEnumerator. One endpoint that cannot be read becomes an
/// issue, so a single broken driver does not hide the other devices.
/// </summary>
public sealed class WasapiDeviceEnumerator : IAudioDeviceEnumerator
{
    private static readonly ILogger Logger = Log.ForContext<WasapiDeviceEnumerator>();

    /// <summary>
    /// PKEY_Device_ContainerId, which NAudio's PropertyKeys does not name; it is what pairs a
    /// capture card's audio endpoint with its video device.
    /// </summary>
    private static readonly PropertyKey ContainerIdKey = new(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);

    public EnumerationResult<AudioDeviceInfo> EnumerateDevices(AudioFlow flow, bool includeInactive)
    {
        string what = flow == AudioFlow.Capture ? "audio inputs" : "audio outputs";
        try
        {
            using MMDeviceEnumerator enumerator = new();
            DataFlow dataFlow = flow == AudioFlow.Capture ? DataFlow.Capture : DataFlow.Render;
            // Multimedia is the role the engine plays on when no output is chosen.
            string? defaultId = DefaultId(enumerator, dataFlow, Role.Multimedia);
            string? defaultCommunicationsId = DefaultId(enumerator, dataFlow, Role.Communications);

            List<AudioDeviceInfo> devices = new();
            List<EnumerationIssue> issues = new();
            using MMDeviceCollection endpoints = enumerator.EnumerateAudioEndPoints(dataFlow, includeInactive ? DeviceState.All : DeviceState.Active);
            // Indexed rather than foreach, so an endpoint that fails to open is skipped instead of
            // ending the whole sweep.
            for (int i = 0; i < endpoints.Count; i++)
            {
                try
                {
                    using MMDevice endpoint = endpoints[i];
                    string id = endpoint.ID;
                    devices.Add(new AudioDeviceInfo(id, endpoint.FriendlyName, flow, (AudioDeviceState)endpoint.State)
                    {
                        ContainerId = endpoint.Properties.TryGetValue(ContainerIdKey, out object? container) ? ContainerIds.FromPropertyValue(container) : null,
                        IsDefault = id == defaultId,
                        IsDefaultCommunications = id == defaultCommunicationsId,
                    });
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Could not read {What} endpoint {Index} ({HResult})", what, i, HResultFormatter.Format(ex.HResult));
                    issues.Add(EnumerationIssue.FromException(what + " endpoint " + i, ex));
                }
            }

            return new EnumerationResult<AudioDeviceInfo>(devices, issues);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Enumerating {What} failed ({HResult})", what, HResultFormatter.Format(ex.HResult));
            return EnumerationResult<AudioDeviceInfo>.Failed(EnumerationIssue.FromException(what, ex));
        }
    }

    public AudioMixFormat GetMixFormat(string deviceId)
    {
        using MMDeviceEnumerator enumerator = new();
        using MMDevice device = enumerator.GetDevice(deviceId);
        WaveFormat format = ReadMixFormat(device);
        // WAVEFORMATEXTENSIBLE hides PCM or float in its sub-format; the standard form names it.
        WaveFormat standard = format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;
        string encoding = standard.Encoding switch
        {
            WaveFormatEncoding.IeeeFloat => "float",
            WaveFormatEncoding.Pcm => "PCM",
            WaveFormatEncoding other => other.ToString(),
        };
        return new AudioMixFormat(format.SampleRate, format.Channels, format.BitsPerSample, encoding);
    }

    /// <summary>
    /// The shared-mode mix format; the audio client is made only to ask for it.
    /// </summary>
    internal static WaveFormat ReadMixFormat(MMDevice device)
    {
        using AudioClient client = device.CreateAudioClient();
        return client.MixFormat;
    }

    private static string? DefaultId(MMDeviceEnumerator enumerator, DataFlow flow, Role role)
    {
        // No default exists while no endpoint of this flow is active.
        if (!enumerator.TryGetDefaultAudioEndpoint(flow, role, out MMDevice? device) || device is null)
        {
            return null;
        }

        using (device)
        {
            return device.ID;
        }
    }
}
