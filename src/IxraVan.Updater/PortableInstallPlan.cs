using IxraVan.PublicContracts.Updates;

namespace IxraVan.PublicUpdater;

/// <summary>
/// One program file of an install: a null previous hash means it was absent, a null candidate hash
/// means the release removes it.
/// </summary>
internal sealed class PortableInstallFile
{
    public string RelativePath { get; set; } = string.Empty;
    public string? PreviousSha256 { get; set; }
    public long PreviousSize { get; set; }
    public string? CandidateSha256 { get; set; }
    public long CandidateSize { get; set; }
}

internal sealed class PortableInstallPlan
{
    internal const string ManifestFileName = "ixravan.package.manifest.json";

    public string InstallRoot { get; init; } = string.Empty;
    public string CandidateRoot { get; init; } = string.Empty;
    public string BackupRoot { get; init; } = string.Empty;
    public PublicUpdateManifest? PreviousManifest { get; init; }
    public PublicUpdateManifest CandidateManifest { get; init; } = new();
    public PortableInstallFile[] Files { get; init; } = Array.Empty<PortableInstallFile>();

    /// <summary>
    /// One file per component of either manifest plus the package manifest file, the set that
    /// PortableInstallJournal.Load expects. An installed file that differs from the previous
    /// manifest stops the plan, since its backup could not be trusted.
    /// </summary>
    internal static PortableInstallPlan Create(string installRoot, string candidateRoot, string backupRoot,
        PublicUpdateManifest? previousManifest, PublicUpdateManifest candidateManifest)
    {
        var previous = Components(previousManifest);
        var candidate = Components(candidateManifest);
        var files = new List<PortableInstallFile>();
        foreach (var relative in previous.Keys.Union(candidate.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var installed = PortableInstallPaths.Resolve(installRoot, relative);
            var file = new PortableInstallFile { RelativePath = relative };
            if (previous.TryGetValue(relative, out var oldFile) && File.Exists(installed))
            {
                Verify(installed, oldFile.Sha256, oldFile.SizeBytes);
                (file.PreviousSha256, file.PreviousSize) = (oldFile.Sha256, oldFile.SizeBytes);
            }
            if (candidate.TryGetValue(relative, out var newFile))
                (file.CandidateSha256, file.CandidateSize) = (newFile.Sha256, newFile.SizeBytes);
            files.Add(file);
        }

        var manifestFile = new PortableInstallFile { RelativePath = ManifestFileName };
        if (previousManifest is not null)
        {
            var installed = PortableInstallPaths.Resolve(installRoot, ManifestFileName);
            (manifestFile.PreviousSha256, manifestFile.PreviousSize) = (PortableProgramFiles.Sha256(installed), new FileInfo(installed).Length);
        }
        var staged = PortableInstallPaths.Resolve(candidateRoot, ManifestFileName);
        (manifestFile.CandidateSha256, manifestFile.CandidateSize) = (PortableProgramFiles.Sha256(staged), new FileInfo(staged).Length);
        files.Add(manifestFile);
        return new PortableInstallPlan
        {
            InstallRoot = Path.GetFullPath(installRoot), CandidateRoot = Path.GetFullPath(candidateRoot),
            BackupRoot = Path.GetFullPath(backupRoot), PreviousManifest = previousManifest,
            CandidateManifest = candidateManifest, Files = files.ToArray(),
        };
    }

    /// <summary>IOException for every mismatch, which DiagnosticCatalogUpdate.CanReuse reads as "download it instead".</summary>
    internal static void Verify(string path, string sha256, long size)
    {
        if (!PortableProgramFiles.Matches(path, sha256, size))
            throw new IOException("Файл отсутствует или не совпадает с описанием обновления: " + path);
    }

    /// <summary>Keyed by the normalized relative path, ignoring case; empty for no manifest.</summary>
    internal static Dictionary<string, PublicUpdateComponentManifest> Components(PublicUpdateManifest? manifest) =>
        (manifest?.Components ?? Array.Empty<PublicUpdateComponentManifest>())
            .ToDictionary(component => PortableInstallPaths.Normalize(component.RelativePath), StringComparer.OrdinalIgnoreCase);

    internal static bool IsManifest(string relative) =>
        string.Equals(PortableInstallPaths.Normalize(relative), ManifestFileName, StringComparison.OrdinalIgnoreCase);
}
