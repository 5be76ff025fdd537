/*
 * Implements the sealed envelope shared by every remote-agent package type. The plaintext bytes
 * are hashed and signed with the operator's RSA key, then encrypted under a fresh AES-256-GCM key,
 * and that key is wrapped with RSA-OAEP for the target agent's public key. The envelope JSON is
 * placed in an OpaqueExecutionBlob that carries its own SHA-256. Opening runs a fixed sequence:
 * blob hash, kind, target fingerprint, key unwrap and GCM decrypt, plaintext hash, operator
 * fingerprint against both the envelope and the caller, then the signature. Any failed step
 * throws, so a returned RemoteAgentProtectedPayload has passed every check.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxraVan.PublicContracts.Execution;

namespace IxraVan.PublicContracts.RemoteAgent;

/// <summary>
/// Serialized with web defaults, so fields appear in camelCase; binary fields are standard Base64,
/// while PackageSha256 and the fingerprints are hex.
/// </summary>
public sealed class RemoteAgentProtectedPackageEnvelope
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageKind { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string EncryptionAlgorithm { get; set; } = string.Empty;
    public string SignatureAlgorithm { get; set; } = string.Empty;
    public string TargetAgentKeyFingerprint { get; set; } = string.Empty;
    public string OperatorKeyFingerprint { get; set; } = string.Empty;
    public string OperatorPublicKeySpkiBase64 { get; set; } = string.Empty;
    public string EncryptedContentKeyBase64 { get; set; } = string.Empty;
    public string NonceBase64 { get; set; } = string.Empty;
    public string CipherTextBase64 { get; set; } = string.Empty;
    public string AuthenticationTagBase64 { get; set; } = string.Empty;
    /// <summary>
    /// Hash of the plaintext package, not of the ciphertext, so it can only be checked after
    /// decryption.
    /// </summary>
    public string PackageSha256 { get; set; } = string.Empty;
    public string SignatureBase64 { get; set; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class RemoteAgentProtectedPayload
{
    /// <summary>
    /// The envelope is returned alongside the plaintext so callers can read its times and
    /// fingerprints after opening.
    /// </summary>
    public RemoteAgentProtectedPackageEnvelope Envelope { get; init; } = new();
    public byte[] PayloadBytes { get; init; } = Array.Empty<byte>();
}

public static class RemoteAgentProtectedPackageProtection
{
    public const string ContentType = "application/vnd.ixravan.remote-agent.protected+json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static OpaqueExecutionBlob CreateProtectedBlob(
        string packageKind,
        string packageVersion,
        string fileName,
        byte[] packageBytes,
        string targetAgentKeyFingerprint,
        string targetAgentPublicKeySpkiBase64,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        RSA operatorKey)
    {
        // All required arguments are checked before any key material is generated, so bad input
        // fails with an ArgumentException that names the parameter.
        var normalizedPackageKind = NormalizeRequired(packageKind, nameof(packageKind));
        var normalizedPackageVersion = NormalizeRequired(packageVersion, nameof(packageVersion));
        var normalizedFileName = NormalizeRequired(fileName, nameof(fileName));
        var targetFingerprint = NormalizeRequired(targetAgentKeyFingerprint, nameof(targetAgentKeyFingerprint));
        var targetPublicKey = NormalizeRequired(targetAgentPublicKeySpkiBase64, nameof(targetAgentPublicKeySpkiBase64));
        ArgumentNullException.ThrowIfNull(packageBytes);

        // Convert.ToHexString emits uppercase, giving 64 characters for SHA-256; the readers
        // compare case-insensitively.
        var packageSha256 = Convert.ToHexString(SHA256.HashData(packageBytes));
        var operatorPublicKey = operatorKey.ExportSubjectPublicKeyInfo();
        // SHA-256 over the DER SubjectPublicKeyInfo, the same formula as
        // ComputePublicKeyFingerprint, so a Base64 SPKI fingerprinted there matches this value.
        var operatorFingerprint = Convert.ToHexString(SHA256.HashData(operatorPublicKey));
        // The signature covers the plaintext, so verification can only happen after decryption.
        var signature = operatorKey.SignData(packageBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // A new 32-byte key and 12-byte nonce for each package keep a GCM nonce from being reused
        // under one key; 32 bytes selects AES-256.
        var contentKey = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        // GCM adds no padding: a 1,000-byte package gives 1,000 bytes of ciphertext plus the
        // separate 16-byte tag.
        var cipherText = new byte[packageBytes.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(contentKey, tag.Length))
        {
            aes.Encrypt(nonce, packageBytes, cipherText, tag);
        }

        byte[] wrappedContentKey;
        using (var targetKey = RSA.Create())
        {
            targetKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(targetPublicKey), out _);
            // Only the content key is RSA-encrypted; with a 2048-bit key, OAEP-SHA256 accepts up
            // to 190 bytes, so 32 fits easily.
            wrappedContentKey = targetKey.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256);
        }

        var envelope = new RemoteAgentProtectedPackageEnvelope
        {
            PackageKind = normalizedPackageKind,
            PackageVersion = normalizedPackageVersion,
            EncryptionAlgorithm = "RSA-OAEP-SHA256+AES-256-GCM",
            SignatureAlgorithm = "RSA-PKCS1-SHA256",
            TargetAgentKeyFingerprint = targetFingerprint,
            OperatorKeyFingerprint = operatorFingerprint,
            OperatorPublicKeySpkiBase64 = Convert.ToBase64String(operatorPublicKey),
            EncryptedContentKeyBase64 = Convert.ToBase64String(wrappedContentKey),
            NonceBase64 = Convert.ToBase64String(nonce),
            CipherTextBase64 = Convert.ToBase64String(cipherText),
            AuthenticationTagBase64 = Convert.ToBase64String(tag),
            PackageSha256 = packageSha256,
            SignatureBase64 = Convert.ToBase64String(signature),
            IssuedAtUtc = issuedAtUtc,
            ExpiresAtUtc = expiresAtUtc
        };
        var envelopeBytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
        // The outer blob's Sha256 covers the serialized envelope, and the blob overload of
        // OpenProtectedPayloadBytes checks it first.
        return CreateOpaqueBlob(ContentType, normalizedFileName, envelopeBytes);
    }

    public static RemoteAgentProtectedPayload OpenProtectedPayloadBytes(
        OpaqueExecutionBlob blob,
        RSA targetPrivateKey,
        string expectedTargetAgentKeyFingerprint,
        string expectedPackageKind,
        string expectedOperatorKeyFingerprint)
    {
        ArgumentNullException.ThrowIfNull(blob);
        var envelopeBytes = Convert.FromBase64String(NormalizeRequired(blob.DataBase64, nameof(blob.DataBase64)));
        var blobSha256 = Convert.ToHexString(SHA256.HashData(envelopeBytes));
        // A blank Sha256 skips this check instead of failing; a present one must match, ignoring
        // letter case.
        if (!string.IsNullOrWhiteSpace(blob.Sha256) &&
            !string.Equals(blobSha256, blob.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Remote agent package blob SHA-256 mismatch.");
        }

        return OpenProtectedPayloadBytes(
            envelopeBytes,
            targetPrivateKey,
            expectedTargetAgentKeyFingerprint,
            expectedPackageKind,
            expectedOperatorKeyFingerprint);
    }

    public static RemoteAgentProtectedPayload OpenProtectedPayloadBytes(
        byte[] envelopeBytes,
        RSA targetPrivateKey,
        string expectedTargetAgentKeyFingerprint,
        string expectedPackageKind,
        string expectedOperatorKeyFingerprint)
    {
        ArgumentNullException.ThrowIfNull(envelopeBytes);
        ArgumentNullException.ThrowIfNull(targetPrivateKey);
        // All three expectations are required; blanks throw ArgumentException before the envelope
        // is parsed.
        var expectedFingerprint = NormalizeRequired(expectedTargetAgentKeyFingerprint, nameof(expectedTargetAgentKeyFingerprint));
        var expectedKind = NormalizeRequired(expectedPackageKind, nameof(expectedPackageKind));
        var expectedOperator = NormalizeRequired(expectedOperatorKeyFingerprint, nameof(expectedOperatorKeyFingerprint));

        var envelope = JsonSerializer.Deserialize<RemoteAgentProtectedPackageEnvelope>(envelopeBytes, JsonOptions)
            ?? throw new InvalidOperationException("Remote agent package envelope is empty.");
        // The kind must match exactly and case-sensitively, while the hex fingerprints below are
        // compared ignoring case.
        if (!string.Equals(envelope.PackageKind, expectedKind, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Remote agent package kind is not supported.");
        }
        if (!string.Equals(envelope.TargetAgentKeyFingerprint, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Remote agent package was not encrypted for this session.");
        }

        var wrappedKey = Convert.FromBase64String(NormalizeRequired(envelope.EncryptedContentKeyBase64, nameof(envelope.EncryptedContentKeyBase64)));
        // A key wrapped for a different RSA key fails here with a CryptographicException rather
        // than a mismatch message.
        var contentKey = targetPrivateKey.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
        var nonce = Convert.FromBase64String(NormalizeRequired(envelope.NonceBase64, nameof(envelope.NonceBase64)));
        var cipherText = Convert.FromBase64String(NormalizeRequired(envelope.CipherTextBase64, nameof(envelope.CipherTextBase64)));
        var tag = Convert.FromBase64String(NormalizeRequired(envelope.AuthenticationTagBase64, nameof(envelope.AuthenticationTagBase64)));
        var packageBytes = new byte[cipherText.Length];
        // The tag length read from the envelope sets the GCM tag size, and Decrypt throws if the
        // ciphertext, nonce or tag were altered, before any hash check.
        using (var aes = new AesGcm(contentKey, tag.Length))
        {
            aes.Decrypt(nonce, cipherText, tag, packageBytes);
        }

        var packageSha256 = Convert.ToHexString(SHA256.HashData(packageBytes));
        // Ties the decrypted bytes to the hash the sender recorded in the envelope.
        if (!string.Equals(packageSha256, envelope.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Remote agent package payload SHA-256 mismatch.");
        }

        var operatorPublicKey = Convert.FromBase64String(NormalizeRequired(envelope.OperatorPublicKeySpkiBase64, nameof(envelope.OperatorPublicKeySpkiBase64)));
        var operatorFingerprint = Convert.ToHexString(SHA256.HashData(operatorPublicKey));
        // The embedded key proves authorship only when it is the operator key this side expects.
        if (!string.Equals(operatorFingerprint, envelope.OperatorKeyFingerprint, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(operatorFingerprint, expectedOperator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Remote agent package operator key fingerprint mismatch.");
        }

        var signature = Convert.FromBase64String(NormalizeRequired(envelope.SignatureBase64, nameof(envelope.SignatureBase64)));
        using (var operatorKey = RSA.Create())
        {
            operatorKey.ImportSubjectPublicKeyInfo(operatorPublicKey, out _);
            // Verification uses the embedded key, which the fingerprint check above has already
            // tied to the operator this side expects.
            if (!operatorKey.VerifyData(packageBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new InvalidOperationException("Remote agent package signature is invalid.");
            }
        }

        return new RemoteAgentProtectedPayload
        {
            Envelope = envelope,
            PayloadBytes = packageBytes
        };
    }

    /// <summary>
    /// Content type and file name are trimmed and must not be blank, and SizeBytes is the raw
    /// length, not the Base64 length; for example, 30 bytes give SizeBytes 30 and a 40-character
    /// DataBase64.
    /// </summary>
    public static OpaqueExecutionBlob CreateOpaqueBlob(string contentType, string fileName, byte[] bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(bytes);
        return new OpaqueExecutionBlob
        {
            ContentType = contentType.Trim(),
            FileName = fileName.Trim(),
            SizeBytes = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            DataBase64 = Convert.ToBase64String(bytes)
        };
    }

    /// <summary>
    /// Decodes the Base64 SPKI and returns its SHA-256 as uppercase hex; invalid Base64 throws
    /// FormatException.
    /// </summary>
    public static string ComputePublicKeyFingerprint(string publicKeySpkiBase64)
    {
        var publicKeyBytes = Convert.FromBase64String(NormalizeRequired(publicKeySpkiBase64, nameof(publicKeySpkiBase64)));
        return Convert.ToHexString(SHA256.HashData(publicKeyBytes));
    }

    /// <summary>
    /// Trims and returns the value; null, empty or whitespace-only input throws an
    /// ArgumentException that names the parameter.
    /// </summary>
    private static string NormalizeRequired(string value, string name)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        throw new ArgumentException($"{name} is required.", name);
    }
}
