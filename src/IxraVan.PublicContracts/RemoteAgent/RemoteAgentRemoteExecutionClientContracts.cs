/*
 * Declares the data shapes exchanged while an uploaded package runs on a remote agent. They cover
 * the command handed to the agent, the upload reply, listings, per-package snapshots, and the
 * progress, result, failure and trusted security key messages those snapshots gather. The classes
 * hold no logic. Each starts at SchemaVersion 1 and gives strings and arrays empty defaults, so an
 * object built without a field, or read from JSON that lacks it, holds empty values rather than
 * null; only Result and Failure are nullable.
 */
using IxraVan.PublicContracts.Execution;

namespace IxraVan.PublicContracts.RemoteAgent;

/// <summary>
/// Carries identifiers from the support session down to the agent install, plus the package's kind,
/// version, blob hash, size and validity window.
/// </summary>
public sealed class RemoteExecutionCommand
{
    public int SchemaVersion { get; set; } = 1;
    public string CommandId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string PackageToken { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public string InstallId { get; set; } = string.Empty;
    public string PackageKind { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string BlobSha256 { get; set; } = string.Empty;
    public long BlobSizeBytes { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

/// <summary>
/// Accepted defaults to false, so a reply built without setting it reads as a denial.
/// </summary>
public sealed class RemoteExecutionPackageUploadResponse
{
    public int SchemaVersion { get; set; } = 1;
    public bool Accepted { get; set; }
    public string DenialReason { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string PackageToken { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a new, empty RemoteAgentSession instead of null.
    /// </summary>
    public RemoteAgentSession TargetSession { get; set; } = new();
    public RemoteExecutionPackageState State { get; set; }
    public long BlobSizeBytes { get; set; }
    public string BlobSha256 { get; set; } = string.Empty;
    public DateTimeOffset AcceptedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class RemoteExecutionPackageListResponse
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset GeneratedAtUtc { get; set; }
    /// <summary>
    /// TotalCount is stored apart from Items and is not derived from the array's length.
    /// </summary>
    public int TotalCount { get; set; }
    public RemoteExecutionPackageSnapshot[] Items { get; set; } = Array.Empty<RemoteExecutionPackageSnapshot>();
}

/// <summary>
/// Gathers in one object a package's state, its progress entries, an optional result and failure,
/// and its trusted security key requests.
/// </summary>
public sealed class RemoteExecutionPackageSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public string RequestId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public RemoteAgentSession TargetSession { get; set; } = new();
    public RemoteExecutionPackageState State { get; set; }
    public string PackageKind { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string BlobSha256 { get; set; } = string.Empty;
    public long BlobSizeBytes { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public RemoteExecutionProgress[] Progress { get; set; } = Array.Empty<RemoteExecutionProgress>();
    /// <summary>
    /// Result and Failure are the only nullable members here, so null rather than an empty object
    /// marks their absence.
    /// </summary>
    public RemoteExecutionResult? Result { get; set; }
    public RemoteExecutionFailure? Failure { get; set; }
    /// <summary>
    /// Defaults to an empty array, so callers can iterate without a null check.
    /// </summary>
    public RemoteTrustedSecurityKeyRequestSnapshot[] TrustedSecurityKeyRequests { get; set; } = Array.Empty<RemoteTrustedSecurityKeyRequestSnapshot>();
}

public sealed class RemoteExecutionProgress
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public string Stage { get; set; } = string.Empty;
    /// <summary>
    /// Percent is a double, and no range is enforced here.
    /// </summary>
    public double Percent { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset OccurredAtUtc { get; set; }
}

public sealed class RemoteExecutionResult
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public PublicExecutionResultStatus Status { get; set; }
    public string ResultCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty OpaqueExecutionBlob rather than null; the result blobs built in this
    /// namespace are hashed but not encrypted.
    /// </summary>
    public OpaqueExecutionBlob ResultBlob { get; set; } = new();
    public DateTimeOffset CompletedAtUtc { get; set; }
}

public sealed class RemoteExecutionFailure
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public PublicExecutionFailureKind Kind { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsFatal { get; set; }
    public DateTimeOffset OccurredAtUtc { get; set; }
}

public sealed class RemoteTrustedSecurityKeyRequest
{
    public int SchemaVersion { get; set; } = 1;
    public string RequestId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string SeedHex { get; set; } = string.Empty;
    public string PinInputContext { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Expiry is only a stored timestamp; these classes never compare it with the clock.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class RemoteTrustedSecurityKeyResponse
{
    public int SchemaVersion { get; set; } = 1;
    public string RequestId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string SeedHex { get; set; } = string.Empty;
    public string KeyHex { get; set; } = string.Empty;
    /// <summary>
    /// Accepted defaults to true, unlike RemoteExecutionPackageUploadResponse, so a response built
    /// or read without the field counts as accepted.
    /// </summary>
    public bool Accepted { get; set; } = true;
    public string DenialReason { get; set; } = string.Empty;
    public DateTimeOffset CompletedAtUtc { get; set; }
}

public sealed class RemoteTrustedSecurityKeyRequestSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public string RequestId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public RemoteTrustedSecurityKeyRequestState State { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public string SeedHex { get; set; } = string.Empty;
    public string PinInputContext { get; set; } = string.Empty;
    /// <summary>
    /// HasResponse is only a flag; the snapshot does not carry the KeyHex from a
    /// RemoteTrustedSecurityKeyResponse.
    /// </summary>
    public bool HasResponse { get; set; }
    public string DenialReason { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
