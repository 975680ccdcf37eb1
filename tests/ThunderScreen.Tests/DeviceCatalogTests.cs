/*
 * Tests DeviceCatalog against fake enumerators: Refresh lists video devices with resolved
 * container ids, audio inputs and outputs, and monitors, and turns a throwing enumerator into a
 * recorded issue. Pairing prefers container ids over name heuristics and never treats the shared
 * NoContainer sentinel as a match. Change events inside the debounce window merge into one refresh
 * and one Changed event, and DeviceMatcher finds saved devices by id, then container, then name.
 */
using System.Runtime.InteropServices;
using ThunderScreen.Core.Devices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Tests;

public class DeviceCatalogTests
{
    /// <summary>
    /// Only FakeContainerIds knows this id, and only for Card's link; CardAudio carries it too,
    /// which is what container pairing keys on.
    /// </summary>
    private static readonly Guid CardContainer = Guid.Parse("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");

    private static readonly VideoDeviceInfo Card = new(@"\\?\usb#card", "Elgato HD60 S");
    private static readonly VideoDeviceInfo Webcam = new(@"\\?\usb#cam", "Integrated Webcam");

    private static readonly AudioDeviceInfo CardAudio =
        new("{in-card}", "Digital Audio Interface (2- USB Capture)", AudioFlow.Capture, AudioDeviceState.Active) { ContainerId = CardContainer };
    private static readonly AudioDeviceInfo WebcamMic =
        new("{in-cam}", "Microphone (Integrated Webcam)", AudioFlow.Capture, AudioDeviceState.Active);
    /// <summary>
    /// A decoy whose name looks like the card's, listed first in Inputs, so a name match alone
    /// would pick it over CardAudio.
    /// </summary>
    private static readonly AudioDeviceInfo NamedLikeCard =
        new("{in-decoy}", "Elgato HD60 S Audio", AudioFlow.Capture, AudioDeviceState.Active);
    private static readonly AudioDeviceInfo[] Inputs = [NamedLikeCard, CardAudio, WebcamMic];
    private static readonly AudioDeviceInfo Speakers = new("{out}", "Speakers", AudioFlow.Render, AudioDeviceState.Active);

    private static readonly MonitorInfo Monitor =
        new(@"\\.\DISPLAY1", "Dell", new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), true, 60);

    [Fact]
    public void Refresh_PublishesDevicesWithContainerIdsInputsOutputsAndMonitors()
    {
        var catalog = new DeviceCatalog(new FakeVideo(), new FakeAudio(), new FakeMonitors(), new FakeContainerIds());

        catalog.Refresh();

        Assert.Equal(2, catalog.VideoDevices.Count);
        // Card resolves through the fake with source "test"; Webcam's lookup fails, leaving a null
        // id and a source starting with "not found: ".
        Assert.Equal(CardContainer, catalog.VideoDevices[0].ContainerId);
        Assert.Equal("test", catalog.VideoDevices[0].ContainerIdSource);
        Assert.Null(catalog.VideoDevices[1].ContainerId);
        Assert.StartsWith("not found: ", catalog.VideoDevices[1].ContainerIdSource);
        Assert.Equal(Inputs, catalog.AudioInputs);
        Assert.Equal([Speakers], catalog.AudioOutputs);
        Assert.Equal([Monitor], catalog.Monitors);
        Assert.Empty(catalog.LastIssues);
    }

    [Fact]
    public void Refresh_ThrowingEnumeratorLeavesItsListEmptyWithOneIssue()
    {
        // 0x80004005 is E_FAIL; the catalog must catch it, leave monitors empty, record one issue
        // with context "monitors" and that HRESULT, and still fill every other list.
        var catalog = new DeviceCatalog(
            new FakeVideo(), new FakeAudio(), new FakeMonitors { Error = new COMException("gdi", unchecked((int)0x80004005)) },
            new FakeContainerIds());

        catalog.Refresh();

        Assert.Empty(catalog.Monitors);
        var issue = Assert.Single(catalog.LastIssues);
        Assert.Equal("monitors", issue.Context);
        Assert.Equal(unchecked((int)0x80004005), issue.HResult);
        Assert.Equal(2, catalog.VideoDevices.Count);
        Assert.Equal(3, catalog.AudioInputs.Count);
        Assert.Single(catalog.AudioOutputs);
    }

    [Fact]
    public void FindPairedAudioInput_PairsByContainerIdThenByName()
    {
        var catalog = new DeviceCatalog(new FakeVideo(), new FakeAudio(), new FakeMonitors(), new FakeContainerIds());
        catalog.Refresh();

        // Card pairs with CardAudio by container id although the decoy comes first and also
        // matches by name; Webcam has no container, so it falls back to names and finds its
        // microphone.
        var byContainer = catalog.FindPairedAudioInput(catalog.VideoDevices[0]);
        var byName = catalog.FindPairedAudioInput(catalog.VideoDevices[1]);

        Assert.Equal(new DevicePairing(catalog.VideoDevices[0], CardAudio, PairingKind.ContainerId), byContainer);
        Assert.Equal(new DevicePairing(catalog.VideoDevices[1], WebcamMic, PairingKind.NameHeuristic), byName);
        // A device with no container and a name matching no input yields no pairing.
        Assert.Null(catalog.FindPairedAudioInput(new VideoDeviceInfo("x", "USB")));
    }

    [Theory]
    [InlineData("Elgato HD60 S", "Elgato HD60 S+ Audio", true)]       // containment after normalising
    [InlineData("USB Video (3- Composite Device)", "Mic (3- Composite Device)", true)] // parenthesised label
    [InlineData("Cam", "Cam Audio", false)]                           // too short to match on
    [InlineData("Elgato HD60 S", "Realtek Line In", false)]
    public void NamesMatch_ContainmentOrLabelButNeverShortNames(string video, string audio, bool expected)
        => Assert.Equal(expected, DevicePairer.NamesMatch(video, audio));

    [Fact]
    public void FindPairedAudioInput_IgnoresTheSharedHubSentinelContainer()
    {
        // Both sides carry the NoContainer sentinel, which must not count as a shared container,
        // and their names differ, so there is no pairing.
        var video = Card with { ContainerId = ContainerIds.NoContainer };
        var other = WebcamMic with { ContainerId = ContainerIds.NoContainer };

        Assert.Null(DevicePairer.FindPairedAudioInput(video, [other]));
    }

    [Fact]
    public async Task ChangeEventsInsideTheDebounceWindow_GiveOneRefreshAndOneChangedEventWithBothKinds()
    {
        var video = new FakeVideo();
        var source = new FakeChangeSource();
        var catalog = new DeviceCatalog(video, new FakeAudio(), new FakeMonitors(), new FakeContainerIds(), [source]);
        var events = new List<DeviceChangeKind>();
        var first = new TaskCompletionSource();
        catalog.Changed += (_, e) =>
        {
            // The list is locked on both sides because Changed can be raised off the test thread.
            lock (events) events.Add(e.Kind);
            first.TrySetResult();
        };
        catalog.StartWatching();

        source.Raise(DeviceChangeKind.Video);
        source.Raise(DeviceChangeKind.AudioEndpoints);
        await first.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The extra wait leaves time for an unwanted second event or refresh to appear; a single
        // enumeration also shows StartWatching runs no refresh of its own.
        await Task.Delay(400);

        lock (events) Assert.Equal([DeviceChangeKind.Video | DeviceChangeKind.AudioEndpoints], events);
        Assert.Equal(1, video.Enumerations);
        Assert.Equal(2, catalog.VideoDevices.Count);
        catalog.Dispose();
    }

    [Fact]
    public void StartWatching_Twice_SubscribesAndStartsOnce()
    {
        var source = new FakeChangeSource();
        var catalog = new DeviceCatalog(new FakeVideo(), new FakeAudio(), new FakeMonitors(), new FakeContainerIds(), [source]);

        // The second call must neither subscribe again nor start the source twice; Dispose then
        // unsubscribes and disposes the source.
        catalog.StartWatching();
        catalog.StartWatching();

        Assert.Equal(1, source.Subscribers);
        Assert.Equal(1, source.Starts);
        catalog.Dispose();
        Assert.Equal(0, source.Subscribers);
        Assert.True(source.Disposed);
    }

    [Fact]
    public void DeviceMatcher_FindsASavedDeviceByIdThenByName()
    {
        var cardB = Card with { Id = @"\\?\usb#card-b", ContainerId = Guid.NewGuid() };
        IReadOnlyList<VideoDeviceInfo> videos = [Card, cardB, Webcam];
        IReadOnlyList<AudioDeviceInfo> audios = [WebcamMic, CardAudio];

        // Ids match without regard to case and win over the name hint, which points at the webcam
        // here.
        Assert.Same(cardB, DeviceMatcher.FindVideo(videos, @"\\?\USB#CARD-B", "Integrated Webcam"));
        // With the id gone, the name is trimmed and compared without regard to case, and of the
        // two same-named cards the first listed wins.
        Assert.Same(Card, DeviceMatcher.FindVideo(videos, "gone", " elgato hd60 s "));
        // A container id hint breaks the tie toward cardB.
        Assert.Same(cardB, DeviceMatcher.FindVideo(videos, "gone", "Elgato HD60 S", cardB.ContainerId));
        Assert.Null(DeviceMatcher.FindVideo(videos, "gone", null));

        Assert.Same(CardAudio, DeviceMatcher.FindAudio(audios, "{IN-CARD}", WebcamMic.Name));
        // For audio, the container id outweighs a name that points elsewhere.
        Assert.Same(CardAudio, DeviceMatcher.FindAudio(audios, "gone", WebcamMic.Name, CardContainer));
        Assert.Same(WebcamMic, DeviceMatcher.FindAudio(audios, "gone", WebcamMic.Name));
        Assert.Null(DeviceMatcher.FindAudio(audios, "gone", "Other"));

        var otherCardOnTheHub = CardAudio with { Id = "{in-hub}", ContainerId = ContainerIds.NoContainer };
        // The NoContainer sentinel as a hint must not match the hub device's sentinel, so lookup
        // falls back to the name.
        Assert.Same(WebcamMic, DeviceMatcher.FindAudio([otherCardOnTheHub, WebcamMic], "gone", WebcamMic.Name, ContainerIds.NoContainer));
    }

    private sealed class FakeVideo : IVideoDeviceEnumerator
    {
        /// <summary>
        /// Bumped with Interlocked because the debounced refresh may enumerate from another thread.
        /// </summary>
        public int Enumerations;

        public EnumerationResult<VideoDeviceInfo> EnumerateDevices()
        {
            Interlocked.Increment(ref Enumerations);
            return new([Card, Webcam], []);
        }

        public EnumerationResult<VideoFormat> GetNativeFormats(VideoDeviceInfo device) => EnumerationResult<VideoFormat>.Empty;
    }

    private sealed class FakeAudio : IAudioDeviceEnumerator
    {
        public EnumerationResult<AudioDeviceInfo> EnumerateDevices(AudioFlow flow, bool includeInactive)
            => new(flow == AudioFlow.Capture ? Inputs : [Speakers], []);

        public AudioMixFormat GetMixFormat(string deviceId) => new(48000, 2, 32, "float");
    }

    private sealed class FakeMonitors : IMonitorEnumerator
    {
        public Exception? Error { get; init; }

        public EnumerationResult<MonitorInfo> EnumerateMonitors()
            => Error is null ? new([Monitor], []) : throw Error;
    }

    /// <summary>
    /// Resolves only Card's symbolic link; any other link gets MethodNone with one reason.
    /// </summary>
    private sealed class FakeContainerIds : IVideoContainerIdResolver
    {
        public ContainerIdLookup Resolve(string symbolicLink) => symbolicLink == Card.Id
            ? new ContainerIdLookup(CardContainer, "test", [])
            : new ContainerIdLookup(null, ContainerIdLookup.MethodNone, ["no property"]);
    }

    /// <summary>
    /// Explicit add and remove accessors count handlers, so tests can see that the catalog attached
    /// one and that Dispose detached it.
    /// </summary>
    private sealed class FakeChangeSource : IDeviceChangeSource
    {
        private Action<DeviceChangeKind>? _changed;

        public int Subscribers;
        public int Starts;
        public bool Disposed;

        public event Action<DeviceChangeKind> Changed
        {
            add { _changed += value; Subscribers++; }
            remove { _changed -= value; Subscribers--; }
        }

        /// <summary>
        /// Invokes the subscribed handlers synchronously on the caller's thread.
        /// </summary>
        public void Raise(DeviceChangeKind kind) => _changed?.Invoke(kind);

        public void Start() => Starts++;

        public void Dispose() => Disposed = true;
    }
}
