/*
 * Builds and opens the generic remote-agent execution package. The payload is stamped with this
 * kind, the target fingerprint and its times, serialized as web-style JSON, and handed to
 * RemoteAgentProtectedPackageProtection for signing and encryption. Opening reverses those steps,
 * then deserializes the payload and checks its kind again. Results go back as an opaque blob
 * tagged with ResultContentType, without encryption.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxraVan.PublicContracts.Execution;

namespace IxraVan.PublicContracts.RemoteAgent;

public static class RemoteAgentGenericExecutionPackageProtection
{
    public const string PackageKind = "remote-agent.generic-execution";
    public const string PackageVersion = "1";
    public const string FileName = "remote-agent-generic-execution.ixravanpkg";
    public const string ResultContentType = "application/vnd.ixravan.remote-agent.generic-result+json";
    public const string RequiredCapability = PackageKind;

    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, matching the options
    /// used by the protected layer.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static OpaqueExecutionBlob CreateProtectedBlob(
        RemoteAgentGenericExecutionPackagePayload payload,
        string targetAgentKeyFingerprint,
        string targetAgentPublicKeySpkiBase64,
        DateTimeOffset expiresAtUtc,
        RSA operatorKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A null or blank fingerprint becomes empty here and the protected layer then rejects it
        // with ArgumentException, but by then the payload fields below have already been
        // overwritten.
        var targetFingerprint = targetAgentKeyFingerprint?.Trim() ?? string.Empty;
        // A payload with a default IssuedAtUtc gets the current UTC time, and the same value goes
        // into both the signed JSON and the envelope, so the two agree.
        var issuedAt = payload.IssuedAtUtc == default ? DateTimeOffset.UtcNow : payload.IssuedAtUtc;
        payload.PackageKind = PackageKind;
        payload.TargetAgentKeyFingerprint = targetFingerprint;
        payload.IssuedAtUtc = issuedAt;
        payload.ExpiresAtUtc = expiresAtUtc;
        // Serialization comes after stamping, so the signed bytes include the kind, target and
        // both times.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        return RemoteAgentProtectedPackageProtection.CreateProtectedBlob(
            PackageKind,
            PackageVersion,
            FileName,
            payloadBytes,
            targetFingerprint,
            targetAgentPublicKeySpkiBase64,
            issuedAt,
            expiresAtUtc,
            operatorKey);
    }

    public static RemoteAgentGenericExecutionPackagePayload OpenProtectedPayload(
        OpaqueExecutionBlob blob,
        RSA targetPrivateKey,
        string expectedTargetAgentKeyFingerprint,
        string expectedOperatorKeyFingerprint)
    {
        var protectedPayload = RemoteAgentProtectedPackageProtection.OpenProtectedPayloadBytes(
            blob,
            targetPrivateKey,
            expectedTargetAgentKeyFingerprint,
            PackageKind,
            expectedOperatorKeyFingerprint);
        // The envelope layer has already checked kind, target, hash, operator key and signature;
        // DeserializePayload adds a second kind check on the inner JSON.
        return DeserializePayload(protectedPayload.PayloadBytes);
    }

    public static RemoteAgentGenericExecutionPackagePayload OpenProtectedPayload(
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

    public static OpaqueExecutionBlob CreateResultBlob(object result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The object is serialized by its runtime type, so any result shape works; the blob is
        // only hashed and Base64-encoded, not encrypted or signed.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
        return RemoteAgentProtectedPackageProtection.CreateOpaqueBlob(
            ResultContentType,
            "remote-agent-generic-result.json",
            payloadBytes);
    }

    private static RemoteAgentGenericExecutionPackagePayload DeserializePayload(byte[] packageBytes)
    {
        // JSON that is the literal null deserializes to null and is reported as an empty payload.
        var payload = JsonSerializer.Deserialize<RemoteAgentGenericExecutionPackagePayload>(packageBytes, JsonOptions)
            ?? throw new InvalidOperationException("Remote agent generic execution payload is empty.");
        if (!string.Equals(payload.PackageKind, PackageKind, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Remote agent generic execution payload kind is not supported.");
        }

        return payload;
    }
}
