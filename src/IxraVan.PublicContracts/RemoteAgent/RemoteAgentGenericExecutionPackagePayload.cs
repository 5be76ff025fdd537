namespace IxraVan.PublicContracts.RemoteAgent;

/// <summary>
/// Kind, target and times are set by the protection code when the package is made, so the payload
/// names the agent key it was encrypted for.
/// </summary>
public sealed class RemoteAgentGenericExecutionPackagePayload
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageKind { get; set; } = RemoteAgentGenericExecutionPackageProtection.PackageKind;
    public string TargetAgentKeyFingerprint { get; set; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public enum RemoteExecutionPackageState
{
}

public enum RemoteTrustedSecurityKeyRequestState
{
}
