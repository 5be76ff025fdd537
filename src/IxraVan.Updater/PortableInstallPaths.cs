using System.Security.Cryptography;

namespace IxraVan.PublicUpdater;

internal static class PortableInstallPaths
{
    /// <summary>
    /// A manifest or journal path may only name a place inside its root, so a rooted path or one
    /// that climbs out with ".." is refused.
    /// </summary>
    internal static string Resolve(string root, string relative)
    {
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(rootPath, Normalize(relative)));
        if (Path.IsPathRooted((relative ?? string.Empty).Trim()) || !path.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Путь выходит за пределы папки: " + relative);
        return path;
    }

    /// <summary>The form the package hash uses, e.g. " \bin\a.dll" becomes "bin/a.dll".</summary>
    internal static string Normalize(string? relative) => (relative ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');

    /// <summary>A backup inside the program folder, or the reverse, would be replaced by the install itself.</summary>
    internal static void RequireSeparateRoots(string first, string second)
    {
        var a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)) + Path.DirectorySeparatorChar;
        var b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)) + Path.DirectorySeparatorChar;
        if (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Служебная папка обновления не может находиться в папке программы: " + second);
    }

    /// <summary>Refuses a path that is, or runs through, a symbolic link, so a write cannot be sent elsewhere.</summary>
    internal static void EnsureNoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (new FileInfo(current).LinkTarget is not null)
                throw new IOException("Путь проходит через символическую ссылку: " + current);
        }
    }
}

internal static class PortableProgramFiles
{
    /// <summary>A null hash means the file must be absent.</summary>
    internal static bool Matches(string path, string? sha256, long size)
    {
        if (sha256 is null) return !File.Exists(path);
        return File.Exists(path) && new FileInfo(path).Length == size
            && string.Equals(Sha256(path), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The copy is verified under its temporary name before it takes the target's place, so the
    /// target is never a partial file.
    /// </summary>
    internal static void Replace(string source, string target, string sha256, long size, string transactionId)
    {
        var staging = target + ".ixravan-update-" + transactionId + ".tmp";
        PortableInstallPaths.EnsureNoLinks(staging);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, staging, true);
        PortableInstallPlan.Verify(staging, sha256, size);
        File.Move(staging, target, true);
    }

    internal static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
