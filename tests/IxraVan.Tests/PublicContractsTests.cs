using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxraVan.PublicContracts.RemoteAgent;
using IxraVan.PublicContracts.Updates;

namespace IxraVan.Tests;

public class PublicContractsTests
{
    [Fact]
    public void ManifestHashIsStoredAndAnUnsignedManifestIsRefused()
    {
        var manifest = Manifest("a.dll", "b.dll");
        // Recomputing after the hash is stored gives the same result, so the hash does not cover
        // its own field.
        manifest.PackageHash = PackageManifestTrustRuntime.ComputePackageHash(manifest);

        // The hash is 64 upper-case hex characters.
        Assert.Matches("^[0-9A-F]{64}$", manifest.PackageHash);
        Assert.Equal(manifest.PackageHash, PackageManifestTrustRuntime.ComputePackageHash(manifest));
        // A manifest with no signature is rejected by returning false, not by throwing.
        Assert.False(PackageManifestTrustRuntime.VerifyManifestSignature(manifest));
    }

    [Fact]
    public void ASignatureNotMadeWithThePublisherKeyIsRefused()
    {
        var manifest = Manifest("a.dll");
        // The payload is correct, but it is signed with a fresh key. Verification accepts only the
        // publisher's key.
        using var ours = RSA.Create(3072);
        manifest.ManifestSignature = Convert.ToBase64String(ours.SignData(
            PackageManifestTrustRuntime.CreateSignaturePayload(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        Assert.False(PackageManifestTrustRuntime.VerifyManifestSignature(manifest));
    }

    [Fact]
    public void PackageHashIgnoresComponentOrderAndHexCase()
    {
        var first = Manifest("a.dll", "b.dll");
        var second = Manifest("b.dll", "a.dll");
        // Reversed component order and lower-case hex give the same hash. Changing one size by 1
        // changes it.
        foreach (var component in second.Components) component.Sha256 = component.Sha256.ToLowerInvariant();

        Assert.Equal(PackageManifestTrustRuntime.ComputePackageHash(first), PackageManifestTrustRuntime.ComputePackageHash(second));
        second.Components[0].SizeBytes++;
        Assert.NotEqual(PackageManifestTrustRuntime.ComputePackageHash(first), PackageManifestTrustRuntime.ComputePackageHash(second));
    }

    [Fact]
    public void ProtectedPackagesOpenOnlyWithTheTargetKeyAndResultsCarryTheirHash()
    {
        using var agent = RSA.Create(2048);
        // The fingerprint is the upper-case hex SHA-256 of the public key's SubjectPublicKeyInfo
        // bytes.
        var publicKey = Convert.ToBase64String(agent.ExportSubjectPublicKeyInfo());
        var fingerprint = RemoteAgentNoOpPackageProtection.ComputePublicKeyFingerprint(publicKey);
        var noOp = RemoteAgentNoOpPackageProtection.CreateProtectedBlob(
            new RemoteAgentNoOpPackagePayload { RequestId = "r-1", Message = "hello" }, fingerprint, publicKey,
            DateTimeOffset.UtcNow.AddMinutes(5), Operator);
        var generic = RemoteAgentGenericExecutionPackageProtection.CreateProtectedBlob(
            new RemoteAgentGenericExecutionPackagePayload(), fingerprint, publicKey, DateTimeOffset.UtcNow.AddMinutes(5), Operator);

        // The no-op open takes the blob itself, while the generic open takes the decoded data
        // bytes.
        var openedNoOp = RemoteAgentNoOpPackageProtection.OpenProtectedPayload(noOp, agent, fingerprint, OperatorFingerprint);
        var openedGeneric = RemoteAgentGenericExecutionPackageProtection.OpenProtectedPayload(
            Convert.FromBase64String(generic.DataBase64), agent, fingerprint, OperatorFingerprint);
        var result = RemoteAgentNoOpPackageProtection.CreateResultBlob(new RemoteAgentNoOpPackageResult { RequestId = "r-1" });

        Assert.Equal(Convert.ToHexString(SHA256.HashData(agent.ExportSubjectPublicKeyInfo())), fingerprint);
        Assert.Equal(("r-1", "hello"), (openedNoOp.RequestId, openedNoOp.Message));
        Assert.Equal(fingerprint, openedGeneric.TargetAgentKeyFingerprint);
        var resultBytes = Convert.FromBase64String(result.DataBase64);
        // A result carries the hex SHA-256 of its own data, and its JSON uses camel-case names.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(resultBytes)), result.Sha256);
        Assert.Equal("r-1", JsonDocument.Parse(resultBytes).RootElement.GetProperty("requestId").GetString());
    }

    [Fact]
    public void ProtectedPackageRefusesAnotherTargetAnotherKindAnotherOperatorAndAChangedBlob()
    {
        using var agent = RSA.Create(2048);
        using var otherOperator = RSA.Create(2048);
        var publicKey = Convert.ToBase64String(agent.ExportSubjectPublicKeyInfo());
        var fingerprint = RemoteAgentNoOpPackageProtection.ComputePublicKeyFingerprint(publicKey);
        var blob = RemoteAgentNoOpPackageProtection.CreateProtectedBlob(
            new RemoteAgentNoOpPackagePayload(), fingerprint, publicKey, DateTimeOffset.UtcNow.AddMinutes(5), Operator);
        var fromOtherOperator = RemoteAgentNoOpPackageProtection.CreateProtectedBlob(
            new RemoteAgentNoOpPackagePayload(), fingerprint, publicKey, DateTimeOffset.UtcNow.AddMinutes(5), otherOperator);

        // A fingerprint that does not name this agent is refused, even though the agent can
        // decrypt.
        Assert.Throws<InvalidOperationException>(() =>
            RemoteAgentNoOpPackageProtection.OpenProtectedPayload(blob, agent, new string('0', 64), OperatorFingerprint));
        // A no-op blob opened as a generic package is refused, so the package kind is checked.
        Assert.Throws<InvalidOperationException>(() =>
            RemoteAgentGenericExecutionPackageProtection.OpenProtectedPayload(blob, agent, fingerprint, OperatorFingerprint));
        Assert.Throws<InvalidOperationException>(() =>
            RemoteAgentNoOpPackageProtection.OpenProtectedPayload(fromOtherOperator, agent, fingerprint, OperatorFingerprint));
        // A stated hash that no longer matches the data is refused.
        blob.Sha256 = new string('0', 64);
        Assert.Throws<InvalidOperationException>(() =>
            RemoteAgentNoOpPackageProtection.OpenProtectedPayload(blob, agent, fingerprint, OperatorFingerprint));
    }

    private static readonly RSA Operator = RSA.Create(2048);
    /// <summary>
    /// The operator is identified the same way as the agent: by the hex SHA-256 of its public key.
    /// </summary>
    private static readonly string OperatorFingerprint = Convert.ToHexString(SHA256.HashData(Operator.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Hashes and sizes are taken from each path, so every component differs.
    /// </summary>
    private static PublicUpdateManifest Manifest(params string[] paths) => new()
    {
        SchemaVersion = 1,
        PackageVersion = "1.2.0",
        Components = paths.Select(path => new PublicUpdateComponentManifest
        {
            ComponentName = path,
            Version = "1",
            RelativePath = path,
            Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))),
            SizeBytes = path.Length,
        }).ToArray(),
    };
}
