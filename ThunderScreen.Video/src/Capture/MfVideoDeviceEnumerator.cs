/*
 * Discovers video capture devices through Media Foundation and lists the native formats of one of
 * them. EnumerateDevices turns each vidcap activate into a VideoDeviceInfo keyed by its symbolic
 * link, while GetNativeFormats opens a temporary device source and a plain source reader and reads
 * the first video stream's native types in index order. Problems with single devices or types are
 * collected as EnumerationIssue entries next to the partial result instead of being thrown. The
 * one exception is GetNativeFormats, which throws when the device source cannot be created. Every
 * COM object is released in finally blocks, and the source is shut down after its reader is gone.
 */
using Serilog;
using ThunderScreen.Core.Devices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Video;
using Vortice.MediaFoundation;

namespace ThunderScreen.Video.Capture;

/// <summary>
/// Video capture discovery through Media Foundation: <c>MFEnumDeviceSources</c> over the
/// vidcap activates, and for one device its source reader's native types, each opened on
/// a temporary source. Types that are not video are skipped.
/// </summary>
public sealed class MfVideoDeviceEnumerator : IVideoDeviceEnumerator
{
    /// <summary>
    /// Upper bound for the native-type walk of one source. A well-behaved UVC device
    /// stops with <c>MF_E_NO_MORE_TYPES</c> before this; the bound only protects against
    /// a driver that never does.
    /// </summary>
    public const int MaxNativeTypes = 2000;

    private static readonly ILogger Logger = Serilog.Log.ForContext<MfVideoDeviceEnumerator>();

    /// <inheritdoc />
    public EnumerationResult<VideoDeviceInfo> EnumerateDevices()
    {
        List<VideoDeviceInfo> devices = [];
        List<EnumerationIssue> issues = [];

        // Declared outside the try so the finally can release whatever was created, even when
        // MFEnumDeviceSources or the attribute setup throws partway.
        IMFAttributes? attributes = null;
        IMFActivateCollection? collection = null;
        try
        {
            attributes = MediaFactory.MFCreateAttributes(1);
            attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap);

            collection = MediaFactory.MFEnumDeviceSources(attributes);
            // The counter advances for every activate, including ones that are skipped or fail, so
            // the context label always matches the activate's position in the collection.
            int index = 0;
            foreach (IMFActivate activate in collection)
            {
                string context = $"video device #{index++}";
                try
                {
                    // A throw while reading an attribute lands in the per-device catch, so only
                    // this device is lost. A failed FriendlyName, by contrast, is recorded through
                    // TryGetString and replaced with a placeholder label.
                    string? id = activate.GetAllocatedString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink);
                    string name = TryGetString(activate, CaptureDeviceAttributeKeys.FriendlyName,
                        $"{context} FriendlyName", issues) ?? "(unknown name)";
                    // Stays null when the attribute is absent, so an unknown hardware flag is kept
                    // distinct from an explicit false.
                    bool? hardware = null;
                    if (activate.GetUInt32(CaptureDeviceAttributeKeys.SourceTypeVidcapHwSource,
                            out uint hwValue).Success)
                    {
                        hardware = hwValue != 0;
                    }

                    if (string.IsNullOrEmpty(id))
                    {
                        Logger.Warning("{Context} ({Name}) has no symbolic link; skipped", context, name);
                        // Code 0 because no HRESULT is involved; the device is reported rather
                        // than silently dropped.
                        issues.Add(new EnumerationIssue(context, 0,
                            $"'{name}' has no symbolic link; it cannot be opened"));
                        continue;
                    }

                    // FriendlyName is the label; the symbolic link is the only identity
                    // Media Foundation can re-open later (two identical devices are possible).
                    devices.Add(new VideoDeviceInfo(id, name) { IsHardwareSource = hardware });
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Could not read {Context} ({HResult})", context,
                        HResultFormatter.Format(e.HResult));
                    issues.Add(EnumerationIssue.FromException(context, e));
                }
            }
        }
        catch (Exception e)
        {
            // Devices already collected before the failure are still returned, together with this
            // issue.
            Logger.Error(e, "MFEnumDeviceSources failed ({HResult})", HResultFormatter.Format(e.HResult));
            issues.Add(EnumerationIssue.FromException("MFEnumDeviceSources", e));
        }
        finally
        {
            SafeDispose(collection);
            SafeDispose(attributes);
        }

        Logger.Information("Media Foundation reports {Count} video capture device(s)", devices.Count);
        return new EnumerationResult<VideoDeviceInfo>(devices, issues);
    }

    /// <inheritdoc />
    public EnumerationResult<VideoFormat> GetNativeFormats(VideoDeviceInfo device)
    {
        ArgumentNullException.ThrowIfNull(device);

        List<VideoFormat> formats = [];
        List<EnumerationIssue> issues = [];

        IMFAttributes? attributes = null;
        IMFMediaSource? source = null;
        IMFSourceReader? reader = null;
        try
        {
            attributes = MediaFactory.MFCreateAttributes(2);
            attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap);
            attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, device.Id);

            // Only source creation is translated into a device exception, so a device that cannot
            // be opened makes the whole call throw. Failures of individual types are collected
            // instead.
            try
            {
                source = MediaFactory.MFCreateDeviceSource(attributes);
            }
            catch (Exception e)
            {
                throw HResultMapper.ToException(e, DeviceKind.VideoCapture,
                    DeviceOperation.Open, device.Name);
            }

            // No reader attributes: only the source's native types are listed.
            reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, null);

            // The loop index becomes each format's NativeIndex even when a non-video type is
            // skipped. Formats therefore keep their position in the reader's native type list.
            for (int index = 0; index < MaxNativeTypes; index++)
            {
                IMFMediaType? type = null;
                try
                {
                    type = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, index);
                }
                catch (SharpGen.Runtime.SharpGenException e) when (e.HResult == HResults.MF_E_NO_MORE_TYPES)
                {
                    // MF_E_NO_MORE_TYPES is the normal end of the list and records no issue.
                    break;
                }
                catch (Exception e)
                {
                    Logger.Warning(e, "GetNativeMediaType({Index}) failed for {Device} ({HResult})",
                        index, device.Name, HResultFormatter.Format(e.HResult));
                    issues.Add(EnumerationIssue.FromException($"native type #{index}", e));
                    // Any other error also ends the walk; the formats read so far are kept and the
                    // error is recorded as an issue.
                    break;
                }

                try
                {
                    // A type that fails to parse is recorded, and the walk continues with the next
                    // index.
                    VideoFormat? format = ReadFormat(type, index);
                    if (format is not null)
                    {
                        formats.Add(format);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warning(e, "Could not parse native type #{Index} of {Device} ({HResult})",
                        index, device.Name, HResultFormatter.Format(e.HResult));
                    issues.Add(EnumerationIssue.FromException($"native type #{index}", e));
                }
                finally
                {
                    // Released whether the type was parsed, skipped or failed.
                    SafeDispose(type);
                }
            }
        }
        finally
        {
            SafeDispose(reader);
            // Shutdown is not optional: a source that only lost its COM reference keeps a
            // media thread running against the lock of the camera device.
            if (source is not null)
            {
                try
                {
                    source.Shutdown();
                }
                catch (Exception e) when (e.HResult == HResults.MF_E_SHUTDOWN)
                {
                    // MF_E_SHUTDOWN: the reader above already shut the shared source down.
                    Logger.Debug("Media source of {Device} was already shut down by the source reader",
                        device.Name);
                }
                catch (Exception e)
                {
                    Logger.Warning(e, "IMFMediaSource.Shutdown failed for {Device} ({HResult})",
                        device.Name, HResultFormatter.Format(e.HResult));
                }
            }

            SafeDispose(source);
            SafeDispose(attributes);
        }

        Logger.Information("{Device}: {Count} native format(s), {Issues} issue(s)",
            device.Name, formats.Count, issues.Count);
        return new EnumerationResult<VideoFormat>(formats, issues);
    }

    private static VideoFormat? ReadFormat(IMFMediaType type, int index)
    {
        // A missing or non-video major type returns null, and the caller skips it without
        // recording an issue.
        if (!type.GetGUID(MediaTypeAttributeKeys.MajorType, out Guid major).Success
            || major != MediaTypeGuids.Video)
        {
            return null;
        }

        // A missing subtype is passed on as Guid.Empty, and both the mapped VideoSubtype and the
        // raw GUID are stored in the format.
        Guid subtypeGuid = type.GetGUID(MediaTypeAttributeKeys.Subtype, out Guid guid).Success
            ? guid
            : Guid.Empty;
        (uint width, uint height) = ReadPair(type, MediaTypeAttributeKeys.FrameSize);
        (uint numerator, uint denominator) = ReadPair(type, MediaTypeAttributeKeys.FrameRate);

        // The raw attribute value is cast straight to the enum; an absent attribute yields
        // Unknown.
        ColorMatrix matrix = type.GetUInt32(MediaTypeAttributeKeys.YuvMatrix, out uint matrixValue).Success
            ? (ColorMatrix)matrixValue
            : ColorMatrix.Unknown;
        ColorRange range = type.GetUInt32(MediaTypeAttributeKeys.VideoNominalRange, out uint rangeValue).Success
            ? (ColorRange)rangeValue
            : ColorRange.Unknown;
        (uint paNum, uint paDen) = ReadPair(type, MediaTypeAttributeKeys.PixelAspectRatio);

        // A zero or absent pixel-aspect part is replaced by 1, so a type without the attribute
        // reports 1:1.
        return new VideoFormat((int)width, (int)height, new FrameRate(numerator, denominator),
            VideoSubtypes.FromGuid(subtypeGuid), subtypeGuid)
        {
            Matrix = matrix,
            Range = range,
            PixelAspectNumerator = paNum == 0 ? 1 : paNum,
            PixelAspectDenominator = paDen == 0 ? 1 : paDen,
            NativeIndex = index
        };
    }

    /// <summary>
    /// The high 32 bits are the first value and the low 32 bits the second: packed
    /// 0x00000500000002D0 gives High 1280 and Low 720, and an absent key gives (0, 0).
    /// </summary>
    private static (uint High, uint Low) ReadPair(IMFMediaType type, Guid key)
    {
        return type.GetUInt64(key, out ulong packed).Success
            ? ((uint)(packed >> 32), (uint)(packed & 0xFFFFFFFF))
            : (0, 0);
    }

    /// <summary>
    /// Returns null on failure after recording the exception under the given context, so one
    /// unreadable attribute does not abort the device.
    /// </summary>
    private static string? TryGetString(IMFAttributes attributes, Guid key, string context,
        List<EnumerationIssue> issues)
    {
        try
        {
            return attributes.GetAllocatedString(key);
        }
        catch (Exception e)
        {
            issues.Add(EnumerationIssue.FromException(context, e));
            return null;
        }
    }

    /// <summary>
    /// Dispose exceptions are logged at debug level and swallowed, so the remaining releases in the
    /// same finally block still run.
    /// </summary>
    private static void SafeDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception e)
        {
            Logger.Debug(e, "Dispose failed");
        }
    }
}
