/*
 * Describes one remote agent's session as reported to clients: its identifiers, runtime state,
 * current mode, any active operation, busy flag and last-seen time.
 */
using IxraVan.PublicContracts.Execution;

namespace IxraVan.PublicContracts.RemoteAgent;

public sealed class RemoteAgentSession
{
    public int SchemaVersion { get; set; } = 1;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentInstanceId { get; set; } = string.Empty;
    public string InstallIdHash { get; set; } = string.Empty;
    public PublicAgentRuntimeState State { get; set; }
    public string CurrentMode { get; set; } = string.Empty;
    public string ActiveOperationKind { get; set; } = string.Empty;
    public string ActiveExecutionId { get; set; } = string.Empty;
    /// <summary>
    /// IsBusy is stored separately from State and ActiveExecutionId, and nothing here keeps them
    /// consistent.
    /// </summary>
    public bool IsBusy { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    public string PackageVersion { get; set; } = string.Empty;
}
