using System.Text.Json;
using IxraVan.PublicContracts.Updates;

namespace IxraVan.PublicUpdater;

internal static class PackageManifestRuntime
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Only reads the file; whether its manifest is signed is for the caller to check.
    /// </summary>
    internal static PackageManifestContext LoadContext(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var manifest = JsonSerializer.Deserialize<PublicUpdateManifest>(File.ReadAllBytes(fullPath), JsonOptions)
            ?? throw new InvalidDataException("Описание обновления пустое: " + fullPath);
        return new PackageManifestContext
        {
            ManifestPath = fullPath,
            PackageRootPath = Path.GetDirectoryName(fullPath)!,
            Manifest = manifest,
        };
    }
}
