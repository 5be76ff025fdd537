/*
 * Turns an update manifest into one deterministic byte sequence and uses it in two ways. The
 * SHA-256 of the sequence without packageHash gives the package hash. The sequence with
 * packageHash is the payload that an RSA signature is checked against, using an embedded public
 * key. Because packageHash is part of the signed payload, the signature also covers the hash, and
 * a change to any encoded field changes both values.
 */
namespace IxraVan.PublicContracts.Updates
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class PackageManifestTrustRuntime
    {
        /// <summary>
        /// Base64 of a DER SubjectPublicKeyInfo; it is decoded and imported again on every
        /// verification call.
        /// </summary>
        private const string TrustedUpdatePublicKeyInfoBase64 =
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyZuhPetz+3r7fnDNmzR8Kjr7ztqU28oWo2QmkJ/xvZa9JJhN2C0NShmKByc84MOA3ZjpLtcGuNPZf2zqiGwSOFL6BlatkMUmCa95RYReQg9RlmeZ1RTUDtxifk+qQ1Ra9vU6eWSDKvfkwYoKN4mypEjfYpidgRHQ18BHn5TGOIXuMl+l8tjag4gm5jVDE9nsUHxdb3uKTbPCvfwim1/veBplYQPPUJzm2C5tjLc+we57vtJkX1vsJt6o+vNNmsNwUYBDCcNfHtuCHWHeccbIzRov269jX/SoBvy/QzxUQspjkA5NyMgIBF3VIOzIaqqZRlELqVegpo2vpODRmg1ZiNKADD14erC/SPyLo/Obo6DGJoYGSQtIVyhVDmbOZuSzDGrXDTZlIH8LqsDn0g+H4cUnkJBSJmMJz8vc2K/S4l2+5+LtyZikaoCjhWLTdISH9UpBDZOMoDEAOtvi+ZQ+KLR61uHu/a7Br+g1eA60bF/ibn75+4LnDd9J0+BMomGJAgMBAAE=";

        /// <summary>
        /// Gives uppercase hex from ToHexString, 64 characters. packageHash is left out of this
        /// payload, so the stored hash can never depend on itself.
        /// </summary>
        public static string ComputePackageHash(PublicUpdateManifest manifest)
        {
            return Convert.ToHexString(SHA256.HashData(CreateCanonicalPayload(manifest, false)));
        }

        public static byte[] CreateSignaturePayload(PublicUpdateManifest manifest)
        {
            return CreateCanonicalPayload(manifest, true);
        }

        /// <summary>
        /// Returns false for a null manifest or a blank signature. A signature that is not valid
        /// Base64 makes FromBase64String throw instead of returning false.
        /// </summary>
        public static bool VerifyManifestSignature(PublicUpdateManifest manifest)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.ManifestSignature))
                return false;

            byte[] publicKeyInfo = Convert.FromBase64String(TrustedUpdatePublicKeyInfoBase64);
            byte[] signature = Convert.FromBase64String(manifest.ManifestSignature.Trim());
            byte[] payload = CreateSignaturePayload(manifest);

            using RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKeyInfo, out _);

            // VerifyData hashes the payload with SHA-256 and checks the signature with PKCS#1 v1.5
            // padding.
            return rsa.VerifyData(
                payload,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }

        private static byte[] CreateCanonicalPayload(
            PublicUpdateManifest manifest,
            bool includePackageHash)
        {
            // A null manifest encodes exactly like a default-constructed one, so
            // ComputePackageHash(null) returns the hash of an empty manifest.
            manifest ??= new PublicUpdateManifest();

            // Each line is "key=value", and the lines are joined with "\n". Key order is fixed,
            // and reordering any line changes both the hash and the signature payload.
            List<string> lines = new()
            {
                FormatNumber("schemaVersion", manifest.SchemaVersion),
                FormatText("productVersion", manifest.ProductVersion),
                FormatText("packageVersion", manifest.PackageVersion),
                FormatText("clientVersion", manifest.ClientVersion),
                FormatText("agentVersion", manifest.AgentVersion),
                FormatText("updaterVersion", manifest.UpdaterVersion),
                FormatText("buildFingerprint", NormalizeUpperHex(manifest.BuildFingerprint)),
                FormatText("minimumServerVersion", manifest.MinimumServerVersion),
                FormatText("minimumClientVersion", manifest.MinimumClientVersion),
                FormatNumber("releaseChannel", (int)manifest.ReleaseChannel)
            };

            // When included, packageHash sits between releaseChannel and mandatoryUpdate.
            if (includePackageHash)
                lines.Add(FormatText("packageHash", NormalizeUpperHex(manifest.PackageHash)));

            lines.Add(FormatBool("mandatoryUpdate", manifest.MandatoryUpdate));
            lines.Add(FormatBool("rollbackAllowed", manifest.RollbackAllowed));
            lines.Add(FormatText("compatibilityNotes", manifest.CompatibilityNotes));
            lines.Add(FormatText("downloadUri", manifest.DownloadUri));
            lines.Add(FormatText("downloadPackageSha256", NormalizeUpperHex(manifest.DownloadPackageSha256)));
            lines.Add(FormatNumber("downloadPackageSizeBytes", manifest.DownloadPackageSizeBytes));
            // The default DateTime encodes as empty text. Any other value is converted to UTC and
            // written in the round-trip "O" format before the Base64 step.
            lines.Add(FormatText(
                "publishedAtUtc",
                manifest.PublishedAtUtc == default
                    ? string.Empty
                    : manifest.PublishedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));

            // Null entries are dropped. The rest are sorted case-insensitively by normalized path
            // and then by name, so the order in the source manifest does not affect the output.
            // The stable OrderBy keeps input order for exact ties.
            PublicUpdateComponentManifest[] ordered = (manifest.Components ?? Array.Empty<PublicUpdateComponentManifest>())
                .Where(component => component != null)
                .OrderBy(component => NormalizeRelativePath(component.RelativePath), StringComparer.OrdinalIgnoreCase)
                .ThenBy(component => component.ComponentName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // This count is taken after nulls are removed, so it can be smaller than
            // Components.Length.
            lines.Add(FormatNumber("componentCount", ordered.Length));

            for (int index = 0; index < ordered.Length; index++)
            {
                PublicUpdateComponentManifest component = ordered[index];
                // Indexes follow the sorted order, for example "component[0].sha256".
                string prefix = "component[" + index.ToString(CultureInfo.InvariantCulture) + "].";
                lines.Add(FormatText(prefix + "componentName", component.ComponentName));
                lines.Add(FormatText(prefix + "version", component.Version));
                lines.Add(FormatText(prefix + "relativePath", NormalizeRelativePath(component.RelativePath)));
                lines.Add(FormatText(prefix + "sha256", NormalizeUpperHex(component.Sha256)));
                lines.Add(FormatNumber(prefix + "sizeBytes", component.SizeBytes));
                lines.Add(FormatBool(prefix + "restartRequired", component.RestartRequired));
            }

            return Encoding.UTF8.GetBytes(string.Join("\n", lines));
        }

        private static string NormalizeRelativePath(string? path)
        {
            // Example: "\bin\app.dll " becomes "/bin/app.dll " after the replace, "/bin/app.dll"
            // after the trim, and "bin/app.dll" after the leading slash is removed.
            return (path ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
        }

        private static string NormalizeUpperHex(string? value)
        {
            // Example: " ab12 " becomes "AB12", so hex in lowercase or with padding encodes the
            // same. The value is not checked to be hex.
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Values are Base64 of their UTF-8 bytes, so "=" or a newline inside a value cannot break
        /// the line format. Null and empty both give "key=". Example: "1.0" gives "key=MS4w".
        /// </summary>
        private static string FormatText(string key, string? value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            return key + "=" + Convert.ToBase64String(bytes);
        }

        private static string FormatNumber(string key, long value)
        {
            // The invariant culture keeps digits free of locale-specific separators or signs. Int
            // arguments widen to long.
            return key + "=" + value.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatBool(string key, bool value)
        {
            return key + "=" + (value ? "1" : "0");
        }
    }
}
