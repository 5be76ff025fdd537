/*
 * Defines the no-op handshake package: a small payload carrying a request id and message that an
 * operator seals for one agent, and the result the agent sends back. The protection class
 * delegates all cryptography to RemoteAgentProtectedPackageProtection. It adds only kind stamping,
 * a default issue time and a kind check after decryption.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxraVan.PublicContracts.Execution;

namespace IxraVan.PublicContracts.RemoteAgent;

public sealed class RemoteAgentNoOpPackagePayload
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Because the default is the handshake kind, inner JSON that omits packageKind still passes
    /// the kind check in DeserializePayload.
    /// </summary>
    public string PackageKind { get; set; } = RemoteAgentNoOpPackageProtection.PackageKind;
    public string RequestId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; set; }
}

public sealed class RemoteAgentNoOpPackageResult
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// CreateResultBlob overwrites this, so a value set by the caller never reaches the result
    /// blob.
    /// </summary>
    public string PackageKind { get; set; } = RemoteAgentNoOpPackageProtection.PackageKind;
    public string RequestId { get; set; } = string.Empty;
    public string SupportId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset CompletedAtUtc { get; set; }
}

public static class RemoteAgentNoOpPackageProtection
{
    public const string PackageKind = "remote-agent.noop-handshake";
    public const string PackageVersion = "1";
    /// <summary>
    /// Same string as RemoteAgentProtectedPackageProtection.ContentType, which is the type that
    /// protected blobs created here carry.
    /// </summary>
    public const string ContentType = "application/vnd.ixravan.remote-agent.protected+json";
    public const string ResultContentType = "application/vnd.ixravan.remote-agent.result+json";
    public const string FileName = "remote-agent-noop.ixravanpkg";
    /// <summary>
    /// Unlike the generic package, the capability name differs from PackageKind.
    /// </summary>
    public const string RequiredCapability = "remote-agent.noop";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static OpaqueExecutionBlob CreateProtectedBlob(
        RemoteAgentNoOpPackagePayload payload,
        string targetAgentKeyFingerprint,
        string targetAgentPublicKeySpkiBase64,
        DateTimeOffset expiresAtUtc,
        RSA operatorKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A default IssuedAtUtc is replaced by the current time; this payload has no expiry field,
        // so ExpiresAtUtc lives only in the envelope.
        var issuedAt = payload.IssuedAtUtc == default ? DateTimeOffset.UtcNow : payload.IssuedAtUtc;
        payload.PackageKind = PackageKind;
        payload.IssuedAtUtc = issuedAt;
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // The target fingerprint is passed as given; the protected layer trims it and rejects null
        // or blank values.
        return RemoteAgentProtectedPackageProtection.CreateProtectedBlob(
            PackageKind,
            PackageVersion,
            FileName,
            payloadBytes,
            targetAgentKeyFingerprint,
            targetAgentPublicKeySpkiBase64,
            issuedAt,
            expiresAtUtc,
            operatorKey);
    }

    public static RemoteAgentNoOpPackagePayload OpenProtectedPayload(
        OpaqueExecutionBlob blob,
        RSA targetPrivateKey,
        string expectedTargetAgentKeyFingerprint,
        string expectedOperatorKeyFingerprint)
    {
        // Throws ArgumentException for blank expectations, InvalidOperationException for kind,
        // target, hash or operator mismatches and for bad signatures, and cryptographic exceptions
        // when the private key or the GCM tag does not fit.
        var protectedPayload = RemoteAgentProtectedPackageProtection.OpenProtectedPayloadBytes(
            blob,
            targetPrivateKey,
            expectedTargetAgentKeyFingerprint,
            PackageKind,
            expectedOperatorKeyFingerprint);
        return DeserializePayload(protectedPayload.PayloadBytes);
    }

    public static RemoteAgentNoOpPackagePayload OpenProtectedPayload(
        byte[] envelopeBytes,
        RSA targetPrivateKey,
        string expectedTargetAgentKeyFingerprint,
        string expectedOperatorKeyFingerprint)
    {
        var protectedPayload = RemoteAgentProtectedPackageProtection.OpenProtectedPayloadBytes(
            envelopeBytes,
            targetPrivateKey,
            expectedTargetAgentKeyFingerprint,
            PackageKind,
            expectedOperatorKeyFingerprint);
        return DeserializePayload(protectedPayload.PayloadBytes);
    }

    public static OpaqueExecutionBlob CreateResultBlob(RemoteAgentNoOpPackageResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        result.PackageKind = PackageKind;
        // Only a default completion time is filled in, so a timestamp the caller set is kept.
        if (result.CompletedAtUtc == default)
        {
            result.CompletedAtUtc = DateTimeOffset.UtcNow;
        }

        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
        // The result travels as an opaque blob with a SHA-256, but without the envelope's
        // encryption or signature.
        return RemoteAgentProtectedPackageProtection.CreateOpaqueBlob(
            ResultContentType,
            "remote-agent-noop-result.json",
            payloadBytes);
    }

    public static string ComputePublicKeyFingerprint(string publicKeySpkiBase64)
    {
        // Gives handshake callers the same SHA-256-of-SPKI fingerprint that envelopes use for the
        // operator key.
        return RemoteAgentProtectedPackageProtection.ComputePublicKeyFingerprint(publicKeySpkiBase64);
    }

    private static RemoteAgentNoOpPackagePayload DeserializePayload(byte[] packageBytes)
    {
        // JSON that is the literal null yields null and is reported as an empty payload.
        var payload = JsonSerializer.Deserialize<RemoteAgentNoOpPackagePayload>(packageBytes, JsonOptions)
            ?? throw new InvalidOperationException("Remote agent package payload is empty.");
        if (!string.Equals(payload.PackageKind, PackageKind, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Remote agent package payload kind is not supported.");
        }

        return payload;
    }
}
