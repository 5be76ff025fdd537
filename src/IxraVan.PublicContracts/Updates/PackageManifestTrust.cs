/*
 * Plain data shapes for update package integrity checks: a per-component issue with expected and
 * actual values, the manifest file and package root being checked, an aggregate result carrying
 * flags for each kind of check, and a runtime inspection violation that keeps a user-facing
 * message apart from a technical one.
 */
namespace IxraVan.PublicContracts.Updates
{
    using System;

    public sealed class PackageIntegrityIssue
    {
        public string ComponentName { get; set; } = string.Empty;
        public string RelativePath { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string ExpectedValue { get; set; } = string.Empty;
        public string ActualValue { get; set; } = string.Empty;
    }

    public sealed class PackageManifestContext
    {
        public string ManifestPath { get; set; } = string.Empty;
        public string PackageRootPath { get; set; } = string.Empty;
        public PublicUpdateManifest Manifest { get; set; } = new();
    }

    public sealed class PackageIntegrityValidationResult
    {
        /// <summary>
        /// Validity depends only on the issue list: a null or empty array counts as valid. The
        /// Verified flags and VerifiedComponentCount do not feed into it.
        /// </summary>
        public bool IsValid => Issues == null || Issues.Length == 0;
        public int VerifiedComponentCount { get; set; }
        public bool BuildFingerprintVerified { get; set; }
        public bool PackageHashVerified { get; set; }
        public bool ManifestSignatureVerified { get; set; }
        public PackageManifestContext Context { get; set; } = new();
        public PackageIntegrityIssue[] Issues { get; set; } = Array.Empty<PackageIntegrityIssue>();
    }

    public sealed class RuntimeInspectionViolation
    {
        public string Code { get; set; } = string.Empty;
        public string UserMessage { get; set; } = string.Empty;
        public string TechnicalMessage { get; set; } = string.Empty;
    }
}
