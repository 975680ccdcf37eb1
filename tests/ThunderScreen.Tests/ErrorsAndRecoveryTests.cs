/*
 * Covers three pieces. HResultMapper turns a COM code or COMException into a typed device
 * exception, chosen by code, device kind and operation. HResultFormatter writes a code as eight
 * hex digits plus a known name when there is one. RecoveryPolicy picks a recovery action for a
 * pipeline failure and charges the actions that need it against a RestartBudget, which allows more
 * once its time window has passed.
 */
using System.Runtime.InteropServices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Recovery;

namespace ThunderScreen.Tests;

public class ErrorsAndRecoveryTests
{
    /// <summary>
    /// The same code can map differently by context. E_FAIL while starting a video capture stream
    /// becomes DeviceBusyException, but for audio input it stays the base DeviceException. A
    /// removed GPU during Present also stays the base type.
    /// </summary>
    [Theory]
    [InlineData(HResults.E_ACCESSDENIED, DeviceKind.VideoCapture, DeviceOperation.Open, typeof(DeviceAccessDeniedException))]
    [InlineData(HResults.AUDCLNT_E_DEVICE_IN_USE, DeviceKind.AudioInput, DeviceOperation.Open, typeof(DeviceBusyException))]
    [InlineData(HResults.MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED, DeviceKind.VideoCapture, DeviceOperation.Streaming, typeof(DeviceLostException))]
    [InlineData(HResults.AUDCLNT_E_UNSUPPORTED_FORMAT, DeviceKind.AudioOutput, DeviceOperation.Open, typeof(FormatNotSupportedException))]
    [InlineData(HResults.E_FAIL, DeviceKind.VideoCapture, DeviceOperation.StartStreaming, typeof(DeviceBusyException))]
    [InlineData(HResults.E_FAIL, DeviceKind.AudioInput, DeviceOperation.StartStreaming, typeof(DeviceException))]
    [InlineData(HResults.DXGI_ERROR_DEVICE_REMOVED, DeviceKind.Gpu, DeviceOperation.Present, typeof(DeviceException))]
    public void ToException_MapsHResultsToTheMatchingDeviceException(int hresult, DeviceKind kind, DeviceOperation operation, Type expected)
    {
        // Whatever type is chosen, the exception keeps the code as HResult, carries the kind and
        // device name, wraps the COMException as InnerException and quotes the formatted code in
        // its message.
        var exception = HResultMapper.ToException(new COMException("native", hresult), kind, operation, "Card");

        Assert.IsType(expected, exception);
        Assert.Equal(hresult, exception.HResult);
        Assert.Equal(kind, exception.Kind);
        Assert.Equal("Card", exception.DeviceName);
        Assert.IsType<COMException>(exception.InnerException);
        Assert.Contains(HResultFormatter.Format(hresult), exception.Message);
    }

    [Fact]
    public void ToException_KeepsAnExistingDeviceExceptionAndClassifiesSuccessAsNone()
    {
        var busy = HResultMapper.ToException(HResults.ERROR_BUSY, DeviceKind.AudioInput, DeviceOperation.Open, "Mic");

        // An exception that is already a device exception comes back as the same instance, even
        // when a different kind is passed.
        Assert.Same(busy, HResultMapper.ToException(busy, DeviceKind.Gpu));
        // Message layout: "<kind> busy during <operation>: <formatted code> [<device>]".
        Assert.Equal("Audio input busy during Open: 0x800700AA (ERROR_BUSY) [Mic]", busy.Message);
        // 1 has the high bit clear, so it is a success HRESULT and classifies as None.
        Assert.Equal(DeviceErrorCategory.None, HResultMapper.Classify(1, DeviceKind.VideoCapture, DeviceOperation.StartStreaming));
        Assert.Equal(DeviceErrorCategory.GpuDeviceLost, HResultMapper.Classify(HResults.DXGI_ERROR_DEVICE_HUNG, DeviceKind.Gpu));
        Assert.Equal("0x80004005 (E_FAIL)", HResultFormatter.Format(HResults.E_FAIL));
        // A code with no known name gets only the "0x" hex part.
        Assert.Equal("0x12345678", HResultFormatter.Format(0x12345678));
    }

    [Fact]
    public void Decide_RestartsRecreatesWaitsAndFailsOnceTheBudgetIsSpent()
    {
        // Two charged actions per 60 seconds. t is a fixed timestamp, so the test controls the
        // clock instead of waiting.
        var budget = new RestartBudget(2, TimeSpan.FromSeconds(60));
        var t = TimeSpan.FromSeconds(10);

        // A format change restarts the pipeline. A disconnected device waits, and an adapter
        // change recreates the GPU.
        Assert.Equal(RecoveryAction.RestartPipeline, RecoveryPolicy.Decide(PipelineFailure.FormatChanged, 0, budget, t));
        Assert.Equal(RecoveryAction.WaitForDevice, RecoveryPolicy.Decide(PipelineFailure.DeviceLost, HResults.ERROR_DEVICE_NOT_CONNECTED, budget, t));
        Assert.Equal(RecoveryAction.RecreateGpu, RecoveryPolicy.Decide(PipelineFailure.AdapterChanged, 0, budget, t));
        // After those two actions, restarting and recreating turn into Fail. An invalidated audio
        // device still gets WaitForDevice.
        Assert.Equal(RecoveryAction.Fail, RecoveryPolicy.Decide(PipelineFailure.FormatChanged, 0, budget, t));
        Assert.Equal(RecoveryAction.Fail, RecoveryPolicy.Decide(PipelineFailure.DeviceLost, HResults.DXGI_ERROR_DEVICE_RESET, budget, t));
        Assert.Equal(RecoveryAction.WaitForDevice, RecoveryPolicy.Decide(PipelineFailure.DeviceLost, HResults.AUDCLNT_E_DEVICE_INVALIDATED, budget, t));
        // Used stays at 2 across the six decisions, so only two of them were charged.
        Assert.Equal(2, budget.Used);

        // Once 60 seconds have passed since t, a GPU recreation is allowed again. Access denied
        // and E_FAIL on a lost device still fail, even though the budget has just allowed a
        // recreation.
        var later = t + TimeSpan.FromSeconds(60);
        Assert.Equal(RecoveryAction.RecreateGpu, RecoveryPolicy.Decide(PipelineFailure.DeviceLost, HResults.DXGI_ERROR_DEVICE_REMOVED, budget, later));
        Assert.Equal(RecoveryAction.Fail, RecoveryPolicy.Decide(PipelineFailure.DeviceLost, HResults.E_ACCESSDENIED, budget, later));
        Assert.Equal(RecoveryAction.Fail, RecoveryPolicy.Decide(PipelineFailure.DeviceLost, HResults.E_FAIL, budget, later));
    }
}
