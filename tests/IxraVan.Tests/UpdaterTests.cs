using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxraVan.PublicContracts.Updates;
using IxraVan.PublicUpdater;

namespace IxraVan.Tests;

/// <summary>One class, so the tests that read the console never run side by side.</summary>
public sealed class UpdaterTests : IDisposable
{
    private const string Catalog = "diagnostics/catalog.svdb";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixravan-updater-").FullName;
    private string InstallRoot => Path.Combine(_root, "install");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void HelpIsPrintedAndAMissingArgumentFailsWithItsMessage()
    {
        var (helpCode, help) = RunMain("--help");
        var (missingCode, missing) = RunMain("--install-root", InstallRoot);

        // The help output must equal BuildHelpText exactly and exit with 0.
        Assert.Equal((0, UpdaterOptions.BuildHelpText()), (helpCode, help));
        Assert.NotEqual(0, missingCode);
        Assert.Contains("Причина: Missing required argument --manifest <path-or-uri>.", missing);
    }

    [Fact]
    public void AnUnsignedManifestIsRefusedAtTheSignatureWithTheReasonAndTheLog()
    {
        var manifest = Release("1.0.0", "ixravan-portable-1.zip", Files("a.txt", "one"));
        // The session log is expected under this folder, at data/IxraVan/UpdaterSessions. The
        // variable is set for the whole process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));

        // Release writes unsigned manifests, so the worker stops at the signature check before
        // copying any file.
        var (code, output) = RunMain("--manifest", manifest, "--install-root", InstallRoot, "--worker", "--skip-restart");

        Assert.Equal(1, code);
        Assert.Contains("Причина: Подпись manifest программного пакета не подтверждена.", output);
        // The log path is taken from the output line that starts with the log prefix.
        var logPath = output.Split(Environment.NewLine).Single(line => line.StartsWith("Журнал: "))["Журнал: ".Length..];
        Assert.StartsWith(Path.Combine(_root, "data", "IxraVan", "UpdaterSessions"), logPath);
        Assert.Contains("[ERROR]", File.ReadAllText(logPath));
        Assert.False(File.Exists(Path.Combine(InstallRoot, "a.txt")));
    }

    [Fact]
    public void InstallFromServedArchivesReplacesAddsAndRemovesFilesAndKeepsUserFiles()
    {
        // Install calls Program.Install directly, so these unsigned releases install, unlike
        // through Main.
        Install(Release("1.0.0", "ixravan-portable-1.zip", Files("a.txt", "one", "old.txt", "old")));
        // A file named in no manifest must survive the update.
        File.WriteAllText(Path.Combine(InstallRoot, "user.txt"), "mine");
        var manifest = Release("2.0.0", "ixravan-portable-2.zip", Files("a.txt", "two", "sub/new.txt", "new"));
        using var server = new HttpListener();
        // The manifest gives the archive by a relative name, and the folder holding both is what
        // gets served.
        var address = Serve(server, Path.GetDirectoryName(manifest)!);

        Install(manifest, new Uri(address + Path.GetFileName(manifest)));

        Assert.Equal("two", File.ReadAllText(Path.Combine(InstallRoot, "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(InstallRoot, "sub/new.txt")));
        Assert.False(File.Exists(Path.Combine(InstallRoot, "old.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(InstallRoot, "user.txt")));
        // The manifest is copied byte for byte into the install root. No journal may remain after
        // success.
        Assert.Equal(File.ReadAllBytes(manifest), File.ReadAllBytes(Path.Combine(InstallRoot, "ixravan.package.manifest.json")));
        Assert.Empty(Directory.GetFiles(_root, PortableInstallJournal.FileName, SearchOption.AllDirectories));
    }

    [Fact]
    public void AFailureDuringReplacementRollsBackToThePreviousFiles()
    {
        Install(Release("1.0.0", "ixravan-portable-1.zip", Files("a.txt", "one", "old.txt", "old")));
        // Takes a snapshot of every path and its text, to compare after the rollback.
        var before = Directory.GetFiles(InstallRoot, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText);
        var release = PackageManifestRuntime.LoadContext(Release("2.0.0", "ixravan-portable-2.zip", Files("a.txt", "two", "new.txt", "new")));
        var candidate = Path.Combine(_root, "rollback", "candidate");
        ZipFile.ExtractToDirectory(Path.Combine(release.PackageRootPath, release.Manifest.DownloadUri), candidate);
        File.Copy(release.ManifestPath, Path.Combine(candidate, "ixravan.package.manifest.json"));
        var plan = PortableInstallPlan.Create(InstallRoot, candidate, Path.Combine(_root, "rollback", "backup"),
            PackageManifestRuntime.LoadContext(Path.Combine(InstallRoot, "ixravan.package.manifest.json")).Manifest, release.Manifest);

        // The callback throws when the step reaches the manifest file. The same exception must
        // surface and the tree must match the snapshot.
        var error = Assert.Throws<IOException>(() => PortableFileInstaller.Apply(plan, null,
            relative => { if (PortableInstallPlan.IsManifest(relative)) throw new IOException("disk full"); }));

        Assert.Equal("disk full", error.Message);
        Assert.Equal(before, Directory.GetFiles(InstallRoot, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText));
    }

    [Fact]
    public void TheInstalledCatalogIsReusedWithTheCompactArchive()
    {
        Install(Release("1.0.0", "ixravan-portable-1.zip", Files("a.txt", "one")));
        var full = Release("2.0.0", "ixravan-portable-2.zip", Files("a.txt", "two"));
        var fullManifest = PackageManifestRuntime.LoadContext(full).Manifest;
        // With the full archive gone, the update can only come from the compact one.
        File.Delete(Path.Combine(Path.GetDirectoryName(full)!, "ixravan-portable-2.zip"));
        // The compact archive holds only a.txt, while its manifest still lists the catalog.
        var compact = Release("2.0.0", "ixravan-update-2.zip", Files("a.txt", "two"), archived: ["a.txt"],
            name: "ixravan.update.compact.manifest.json");
        // 1 << 20 is 1,048,576 bytes, far above the real archive size.
        fullManifest.DownloadPackageSizeBytes = 1 << 20;
        File.WriteAllText(full, JsonSerializer.Serialize(fullManifest));

        Install(full, compact: compact);

        Assert.Equal("two", File.ReadAllText(Path.Combine(InstallRoot, "a.txt")));
        // The catalog content must come from the installed copy, since the compact archive lacks
        // it.
        Assert.Equal("catalog", File.ReadAllText(Path.Combine(InstallRoot, Catalog)));
    }

    [Fact]
    public void AKeptCatalogVersionWithARebuiltContainerIsRefusedBeforeDownload()
    {
        Install(Release("1.0.0", "ixravan-portable-1.zip", Files("a.txt", "one")));
        var path = Release("2.0.0", "ixravan-portable-2.zip", Files("a.txt", "two"));
        var manifest = PackageManifestRuntime.LoadContext(path).Manifest;
        // The archive is deleted, so the refusal has to happen before any download.
        File.Delete(Path.Combine(Path.GetDirectoryName(path)!, manifest.DownloadUri));
        // The catalog version stays the same, because it is the hash of unchanged content, but its
        // SHA-256 no longer matches.
        manifest.Components.Single(component => component.RelativePath == Catalog).Sha256 = new string('A', 64);
        File.WriteAllText(path, JsonSerializer.Serialize(manifest));

        var error = Assert.Throws<InvalidDataException>(() => Install(path));

        Assert.Contains("контейнер был пересоздан", error.Message);
    }

    [Fact]
    public void TheDownloaderRefusesASizeMismatch()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "served")).FullName;
        File.WriteAllText(Path.Combine(folder, "archive.zip"), "0123456789");
        using var server = new HttpListener();
        var address = Serve(server, folder);
        using var log = new UpdateLogWriter(Path.Combine(_root, "ixravan-updater-test.log"));

        var error = Assert.Throws<IOException>(() => UpdatePackageDownloader.Download(
            new Uri(address + "archive.zip"), Path.Combine(folder, "copy.zip"), 20, log));

        Assert.Contains("Размер файла на сервере", error.Message);
    }

    [Fact]
    public void RecoveryRefusesAJournalWhoseManifestIsNotSigned()
    {
        var backup = Directory.CreateDirectory(Path.Combine(_root, "sessions", "s1", "backup")).FullName;
        // The journal names no manifest, so recovery has no signed manifest to trust.
        new PortableInstallJournal { InstallRoot = InstallRoot, TransactionId = Guid.NewGuid().ToString("N") }.Save(backup);

        var error = Assert.Throws<InvalidOperationException>(() =>
            PortableFileInstaller.RecoverPending(Path.Combine(_root, "sessions"), InstallRoot, null));

        Assert.Equal("Подпись manifest программного пакета не подтверждена.", error.Message);
    }

    [Fact]
    public void ResolveRefusesAPathOutOfTheRoot()
    {
        // A backslash separator is accepted. A path that climbs out of the root, or an absolute
        // one, is refused.
        Assert.Equal(Path.Combine(InstallRoot, "bin", "a.dll"), PortableInstallPaths.Resolve(InstallRoot, "bin\\a.dll"));
        Assert.Throws<InvalidDataException>(() => PortableInstallPaths.Resolve(InstallRoot, "bin/../../a.dll"));
        Assert.Throws<InvalidDataException>(() => PortableInstallPaths.Resolve(InstallRoot, Path.GetFullPath("/etc/passwd")));
    }

    private static (int, string) RunMain(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // The console writer is process-wide, so it is restored in finally, even when Main throws.
        Console.SetOut(output);
        try { return (Program.Main(args), output.ToString()); }
        finally { Console.SetOut(previous); }
    }

    private void Install(string manifest, Uri? source = null, string? compact = null)
    {
        var options = UpdaterOptions.Parse(["--manifest", manifest, "--install-root", InstallRoot, "--skip-restart"]);
        var installed = Path.Combine(InstallRoot, "ixravan.package.manifest.json");
        var session = Directory.CreateDirectory(Path.Combine(_root, "session-" + Guid.NewGuid())).FullName;
        using var log = new UpdateLogWriter(Path.Combine(session, "ixravan-updater-test.log"));
        // The installed manifest is passed only if one exists, and null means a first install.
        Program.Install(options, source ?? new Uri(manifest), PackageManifestRuntime.LoadContext(manifest),
            compact is null ? null : PackageManifestRuntime.LoadContext(compact),
            File.Exists(installed) ? PackageManifestRuntime.LoadContext(installed) : null, session, log);
    }

    private static Dictionary<string, string> Files(params string[] pathsAndContents)
    {
        var files = new Dictionary<string, string> { [Catalog] = "catalog" };
        // Arguments come in path/content pairs, and the catalog entry is always added.
        for (var index = 0; index < pathsAndContents.Length; index += 2) files[pathsAndContents[index]] = pathsAndContents[index + 1];
        return files;
    }

    /// <summary>Writes the archive and an unsigned manifest into a release folder of that version.</summary>
    private string Release(string version, string archiveName, Dictionary<string, string> files,
        string[]? archived = null, string name = "ixravan.update.manifest.json")
    {
        // Releases of the same version share one folder, so the full and compact archives sit side
        // by side.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "release-" + version)).FullName;
        var archive = Path.Combine(folder, archiveName);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // archived limits which files go into the zip. The manifest still lists all of them.
            foreach (var relative in archived ?? files.Keys.ToArray())
            {
                using var writer = new StreamWriter(zip.CreateEntry(relative).Open());
                writer.Write(files[relative]);
            }
        }

        var manifest = new PublicUpdateManifest
        {
            SchemaVersion = 1,
            PackageVersion = version,
            DownloadUri = archiveName,
            DownloadPackageSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive))),
            DownloadPackageSizeBytes = new FileInfo(archive).Length,
            Components = files.Select(file => new PublicUpdateComponentManifest
            {
                ComponentName = file.Key == Catalog ? "diagnostic-catalog" : file.Key,
                Version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Value))),
                RelativePath = file.Key,
                Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Value))),
                SizeBytes = Encoding.UTF8.GetByteCount(file.Value),
            }).ToArray(),
        };
        manifest.PackageHash = PackageManifestTrustRuntime.ComputePackageHash(manifest);
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, JsonSerializer.Serialize(manifest));
        return path;
    }

    /// <summary>Serves a folder's files on 127.0.0.1 until the listener is disposed.</summary>
    private static string Serve(HttpListener server, string folder)
    {
        // Port 0 picks a free loopback port, which the listener then takes.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        server.Prefixes.Add(address);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // The URL path maps to a file in the folder, and a missing file gets a 404.
                var path = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return address;
    }
}
