// Replacement for the Vortice.MediaFoundation NuGet package (not the real binding), written from
// Microsoft's documented Media Foundation attribute and media-type GUIDs (mfapi.h, mfidl.h).

namespace Vortice.MediaFoundation;

/// <summary>Media type attribute keys (MF_MT_*), as plain GUIDs so they pass to Guid parameters.</summary>
public static class MediaTypeAttributeKeys
{
    /// <summary>MF_MT_MAJOR_TYPE (GUID).</summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");

    /// <summary>MF_MT_SUBTYPE (GUID).</summary>
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");

    /// <summary>MF_MT_FRAME_SIZE (UINT64, width high : height low).</summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");

    /// <summary>MF_MT_FRAME_RATE (UINT64, numerator high : denominator low).</summary>
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");

    /// <summary>MF_MT_YUV_MATRIX (UINT32, MFVideoTransferMatrix).</summary>
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");

    /// <summary>MF_MT_VIDEO_NOMINAL_RANGE (UINT32, MFNominalRange).</summary>
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");

    /// <summary>MF_MT_PIXEL_ASPECT_RATIO (UINT64, numerator high : denominator low).</summary>
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
}

/// <summary>Capture device attribute keys (MF_DEVSOURCE_ATTRIBUTE_*) and the video capture type value.</summary>
public static class CaptureDeviceAttributeKeys
{
    /// <summary>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE (GUID): which kind of device to enumerate or open.</summary>
    public static readonly Guid SourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");

    /// <summary>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID: a value of SourceType, not a key.</summary>
    public static readonly Guid SourceTypeVidcap = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");

    /// <summary>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK (string): the device's identity.</summary>
    public static readonly Guid SourceTypeVidcapSymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");

    /// <summary>MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME (string).</summary>
    public static readonly Guid FriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");

    /// <summary>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_HW_SOURCE (UINT32 boolean).</summary>
    public static readonly Guid SourceTypeVidcapHwSource = new("de7046ba-54d6-4487-a2a4-ec7c0d1bd163");
}

/// <summary>Major media type GUIDs.</summary>
public static class MediaTypeGuids
{
    /// <summary>MFMediaType_Video ('vids' FOURCC base GUID).</summary>
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}
