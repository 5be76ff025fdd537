/*
 * Holds an update release as the updater reads it from JSON: the package versions, the archive to
 * download with its expected SHA-256 and size, and one component entry per program file.
 * PortableInstallPlan keys the components by their normalized relative path, ignoring case.
 */
namespace IxraVan.PublicContracts.Updates
{
    using System;

    /// <summary>
    /// Every member below is covered by the package hash and the publisher's signature, except the
    /// two that hold them.
    /// </summary>
    public sealed class PublicUpdateManifest
    {
        public int SchemaVersion { get; set; }
        public string ProductVersion { get; set; } = string.Empty;
        /// <summary>
        /// Install parses this and the installed manifest's value with Version.Parse, so a value
        /// that is not a version throws; a lower value is refused unless downgrades are allowed.
        /// </summary>
        public string PackageVersion { get; set; } = string.Empty;
        public string ClientVersion { get; set; } = string.Empty;
        public string AgentVersion { get; set; } = string.Empty;
        public string UpdaterVersion { get; set; } = string.Empty;
        public string BuildFingerprint { get; set; } = string.Empty;
        public string MinimumServerVersion { get; set; } = string.Empty;
        public string MinimumClientVersion { get; set; } = string.Empty;
        public PublicUpdateReleaseChannel ReleaseChannel { get; set; }
        public string PackageHash { get; set; } = string.Empty;
        public bool MandatoryUpdate { get; set; }
        public bool RollbackAllowed { get; set; }
        public string CompatibilityNotes { get; set; } = string.Empty;
        /// <summary>
        /// Resolved against the manifest's own location, so a relative name points beside the
        /// manifest. A file URI is read where it lies; any other URI is downloaded.
        /// </summary>
        public string DownloadUri { get; set; } = string.Empty;
        public string DownloadPackageSha256 { get; set; } = string.Empty;
        public long DownloadPackageSizeBytes { get; set; }
        public DateTimeOffset PublishedAtUtc { get; set; }
        public PublicUpdateComponentManifest[] Components { get; set; } = Array.Empty<PublicUpdateComponentManifest>();
        public string ManifestSignature { get; set; } = string.Empty;
    }

    public sealed class PublicUpdateComponentManifest
    {
        public string ComponentName { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Two components whose paths differ only by case, slashes or leading separators collide in
        /// the plan's dictionary, and ToDictionary throws.
        /// </summary>
        public string RelativePath { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public bool RestartRequired { get; set; }
    }

    /// <summary>Written into the signed payload as its number.</summary>
    public enum PublicUpdateReleaseChannel
    {
    }
}
