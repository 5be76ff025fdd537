/*
 * Validates the diagnostic catalog entry of an update manifest and lets a compact update reuse the
 * catalog already installed instead of downloading it. RequireCatalog is the shared check, and
 * RequireStableSource runs it on the current manifest before comparing it with the previous one.
 * RequireSameRelease ties a compact manifest to its full signed counterpart. CanReuse checks the
 * installed copy, and StageReusedCatalog copies that copy into the candidate tree.
 */
using IxraVan.PublicContracts.Updates;

namespace IxraVan.PublicUpdater;

internal static class DiagnosticCatalogUpdate
{
    internal const string RelativePath = "diagnostics/catalog.svdb";
    internal const string ComponentName = "diagnostic-catalog";
    internal const string CompactManifestName = "ixravan.update.compact.manifest.json";

    internal static PublicUpdateComponentManifest RequireCatalog(PublicUpdateManifest manifest)
    {
        // The filter matches by name or by path, with backslashes turned into slashes and any
        // case, so the check below also sees misnamed or duplicate entries.
        var catalog = (manifest.Components ?? Array.Empty<PublicUpdateComponentManifest>())
            .Where(c => c.ComponentName == ComponentName
                || string.Equals(c.RelativePath?.Replace('\\', '/'), RelativePath, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one match must exist, with the exact name and the exact lower-case slash path,
        // so a match found only by the loose filter, e.g. "Diagnostics\catalog.svdb", still fails.
        // Size must be positive, and Sha256 and Version must each be 64 hex digits.
        if (catalog.Length != 1 || catalog[0].ComponentName != ComponentName || catalog[0].RelativePath != RelativePath
            || catalog[0].SizeBytes <= 0 || catalog[0].Sha256?.Length != 64
            || !catalog[0].Sha256.All(Uri.IsHexDigit) || catalog[0].Version?.Length != 64
            || !catalog[0].Version.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("В обновлении отсутствует подтверждённая независимая база диагностики.");
        }

        return catalog[0];
    }

    internal static void RequireStableSource(PublicUpdateManifest? previous, PublicUpdateManifest current)
    {
        var currentCatalog = RequireCatalog(current);
        // The previous entry may be missing, and then there is nothing to compare; more than one
        // exact match makes SingleOrDefault throw.
        var previousCatalog = previous?.Components?.SingleOrDefault(c =>
            c.RelativePath == RelativePath && c.ComponentName == ComponentName);
        // The same Version with a different hash or size means repackaged content and is rejected;
        // a new Version or an identical container passes.
        if (previousCatalog is not null
            && string.Equals(previousCatalog.Version, currentCatalog.Version, StringComparison.OrdinalIgnoreCase)
            && (!string.Equals(previousCatalog.Sha256, currentCatalog.Sha256, StringComparison.OrdinalIgnoreCase)
                || previousCatalog.SizeBytes != currentCatalog.SizeBytes))
        {
            throw new InvalidDataException("Содержимое базы не изменилось, но её контейнер был пересоздан. Обновление остановлено до скачивания.");
        }
    }

    internal static bool CanReuse(string installRoot, PublicUpdateComponentManifest catalog)
    {
        // Only I/O and access failures mean "not reusable"; any other exception from Verify
        // propagates.
        try
        {
            PortableInstallPlan.Verify(PortableInstallPaths.Resolve(installRoot, RelativePath),
                catalog.Sha256, catalog.SizeBytes);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    internal static void RequireSameRelease(PublicUpdateManifest full, PublicUpdateManifest compact)
    {
        // Hashes a JSON round-trip copy with the three download fields cleared, so the identities
        // match only when the manifests differ in nothing but their archive's URI, hash and size.
        static string Identity(PublicUpdateManifest source)
        {
            var copy = System.Text.Json.JsonSerializer.Deserialize<PublicUpdateManifest>(
                System.Text.Json.JsonSerializer.Serialize(source));
            copy!.DownloadUri = "";
            copy.DownloadPackageSha256 = "";
            copy.DownloadPackageSizeBytes = 0;
            return PackageManifestTrustRuntime.ComputePackageHash(copy);
        }

        // The compact archive name is derived from the full one; for example
        // "ixravan-portable-x.zip" must pair with "ixravan-update-x.zip", and it must be strictly
        // smaller.
        if (!string.Equals(Identity(full), Identity(compact), StringComparison.Ordinal)
            || !full.DownloadUri.StartsWith("ixravan-portable-", StringComparison.Ordinal)
            || full.DownloadUri.Contains('/') || full.DownloadUri.Contains('\\')
            || compact.DownloadUri != full.DownloadUri.Replace("ixravan-portable-",
                "ixravan-update-", StringComparison.Ordinal)
            || compact.DownloadPackageSizeBytes <= 0
            || compact.DownloadPackageSizeBytes >= full.DownloadPackageSizeBytes)
        {
            throw new InvalidDataException("Компактное обновление не соответствует подписанному полному комплекту.");
        }
    }

    internal static void StageReusedCatalog(string installRoot, string candidateRoot,
        PublicUpdateComponentManifest catalog)
    {
        var target = PortableInstallPaths.Resolve(candidateRoot, RelativePath);
        // A compact archive must not carry the catalog itself.
        if (File.Exists(target))
        {
            throw new InvalidDataException("Компактный архив ошибочно содержит базу диагностики.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // File.Copy does not overwrite, and the staged copy is then checked against the manifest's
        // hash and size.
        File.Copy(PortableInstallPaths.Resolve(installRoot, RelativePath), target);
        PortableInstallPlan.Verify(target, catalog.Sha256, catalog.SizeBytes);
    }
}
