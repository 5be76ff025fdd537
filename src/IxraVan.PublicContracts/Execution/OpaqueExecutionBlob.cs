namespace IxraVan.PublicContracts.Execution;

/// <summary>
/// A file carried as Base64 with its own size and SHA-256, so a relay can pass it on without
/// reading what it holds.
/// </summary>
public sealed class OpaqueExecutionBlob
{
    public string ContentType { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string DataBase64 { get; set; } = string.Empty;
}

public enum PublicExecutionResultStatus
{
}

public enum PublicExecutionFailureKind
{
}

public enum PublicAgentRuntimeState
{
}
