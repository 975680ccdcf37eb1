namespace ThunderScreen.Logic.Recovery;

public enum PipelineFailure
{
    Error,
    FormatChanged,
    AdapterChanged
}

/// <summary>
/// Fail is the first member and so the default value.
/// </summary>
public enum RecoveryAction
{
    Fail,
    WaitForDevice,
    RestartPipeline,
    RecreateGpu
}
