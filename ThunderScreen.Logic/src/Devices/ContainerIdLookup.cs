namespace ThunderScreen.Logic.Devices;

/// <summary>
/// The outcome of resolving a device's container ID: the ID found (if any), the method that produced it, and
/// diagnostic details gathered along the way.
/// </summary>
public sealed record ContainerIdLookup(Guid? ContainerId, string Method, IReadOnlyList<string> Details)
{
    /// <summary>The <see cref="Method"/> value used when no container ID could be resolved.</summary>
    public const string MethodNone = "none";

    /// <summary>Whether a container ID was resolved.</summary>
    public bool Found => ContainerId is not null;
}
