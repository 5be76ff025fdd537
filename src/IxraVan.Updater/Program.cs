/*
 * Runs an update in two processes. The first launch copies the updater's files into a new session
 * folder and starts that copy in worker mode. The worker waits for the listed processes to exit,
 * locks the install root and calls PortableFileInstaller.RecoverPending. It then fetches and
 * authenticates the release, compact and installed manifests before Install verifies, extracts and
 * applies the package. Main returns 0 on success or help, 2 on bad arguments and 1 on any later
 * failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using IxraVan.PublicContracts.Updates;

namespace IxraVan.PublicUpdater;

internal static class Program
{
    internal static int Main(string[] args)
    {
        UpdateConsoleProgress.Initialize();
        UpdaterOptions options;
        try
        {
            // A parse failure is reported with no log path, since no log exists yet.
            options = UpdaterOptions.Parse(args);
        }
        catch (Exception exception)
        {
            UpdateConsoleProgress.Failure(exception.Message, null, false);
            return 2;
        }

        if (options.ShowHelp)
        {
            Console.Write(UpdaterOptions.BuildHelpText());
            return 0;
        }

        // Sessions sit outside the install root, so the backup survives the install it guards.
        var sessionsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create),
            "IxraVan", "UpdaterSessions");
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The GUID keeps two runs started in the same second in separate session folders; the same
        // stamp names the default log.
        var session = Path.Combine(sessionsRoot, stamp + "-" + Guid.NewGuid().ToString("N"));
        UpdateLogWriter? log = null;
        try
        {
            // Without worker mode the process only spawns the copy and returns 0, so its own files
            // are free to be replaced.
            if (!options.WorkerMode)
            {
                StartWorker(options, Path.Combine(session, "updater"));
                return 0;
            }

            foreach (var pid in options.WaitForPids)
            {
                // GetProcessById throws ArgumentException for a process that has already exited,
                // and that counts as done waiting.
                try { using var process = Process.GetProcessById(pid); process.WaitForExit(); }
                catch (ArgumentException) { }
            }

            var installRoot = Path.GetFullPath(options.InstallRoot);
            // Throws when either root contains the other, since session folders and the default
            // log live under the sessions root.
            PortableInstallPaths.RequireSeparateRoots(installRoot, sessionsRoot);
            Directory.CreateDirectory(installRoot);
            using var installLock = new UpdateInstallationLock(installRoot);
            log = new UpdateLogWriter(string.IsNullOrWhiteSpace(options.LogPath)
                ? Path.Combine(sessionsRoot, "ixravan-updater-" + stamp + ".log") : options.LogPath);
            Directory.CreateDirectory(session);
            // Called before any new manifest is read and before the plan hashes the installed
            // files.
            PortableFileInstaller.RecoverPending(sessionsRoot, installRoot, Reporter(log));

            // Every manifest the run relies on is authenticated before anything is downloaded.
            Reporter(log)("Проверяем подпись обновления.");
            // An absolute http, https or file URI is used as given; anything else is taken as a
            // path relative to the current directory.
            var source = Uri.TryCreate(options.ManifestLocation, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.IsFile)
                ? uri : new Uri(Path.GetFullPath(options.ManifestLocation));
            var release = Fetch(source, session, log)
                ?? throw new FileNotFoundException("Не найдено описание обновления.", options.ManifestLocation);
            // Resolved beside the release manifest, replacing its last segment; a 404 or a missing
            // local file leaves it null.
            var compact = Fetch(new Uri(source, DiagnosticCatalogUpdate.CompactManifestName), session, log);
            var installedPath = Path.Combine(installRoot, PortableInstallPlan.ManifestFileName);
            var installed = File.Exists(installedPath) ? PackageManifestRuntime.LoadContext(installedPath) : null;
            // A throw here ends the run with code 1 before any archive is downloaded.
            foreach (var context in new[] { release, compact, installed })
            {
                if (context is not null) PortableInstallJournal.Authenticate(context.Manifest);
            }

            Install(options, source, release, compact, installed, session, log);
            Reporter(log)("Обновление IxraVan завершено.");
            return 0;
        }
        catch (Exception exception)
        {
            log?.Error(exception.ToString());
            UpdateConsoleProgress.Failure(exception.Message, log?.LogPath, true);
            return 1;
        }
        finally
        {
            log?.Dispose();
        }
    }

    /// <summary>
    /// The steps behind the signature check: version and catalog rules, archive, extraction, the
    /// install itself and the client restart.
    /// </summary>
    internal static void Install(UpdaterOptions options, Uri source, PackageManifestContext release,
        PackageManifestContext? compact, PackageManifestContext? installed, string session, UpdateLogWriter log)
    {
        var installRoot = Path.GetFullPath(options.InstallRoot);
        // Equal versions pass, so a release can be reinstalled. For example, 2.1.0 over 2.0.5
        // passes, while 2.0.5 over 2.1.0 throws unless AllowDowngrade is set.
        if (installed is not null && !options.AllowDowngrade
            && Version.Parse(release.Manifest.PackageVersion) < Version.Parse(installed.Manifest.PackageVersion))
            throw new InvalidOperationException("Версия обновления " + release.Manifest.PackageVersion
                + " ниже установленной " + installed.Manifest.PackageVersion + ".");

        var catalog = DiagnosticCatalogUpdate.RequireCatalog(release.Manifest);
        DiagnosticCatalogUpdate.RequireStableSource(installed?.Manifest, release.Manifest);
        // The compact package is used only when it exists and CanReuse accepts the installed
        // catalog; RequireSameRelease then throws if the two manifests differ in release.
        var reuse = compact is not null && DiagnosticCatalogUpdate.CanReuse(installRoot, catalog);
        if (reuse) DiagnosticCatalogUpdate.RequireSameRelease(release.Manifest, compact!.Manifest);
        var package = reuse ? compact!.Manifest : release.Manifest;

        var archiveUri = new Uri(source, package.DownloadUri);
        var archive = archiveUri.LocalPath;
        if (!archiveUri.IsFile)
        {
            Reporter(log)("Скачиваем архив обновления.");
            archive = Path.Combine(session, Path.GetFileName(archive));
            UpdatePackageDownloader.Download(archiveUri, archive, package.DownloadPackageSizeBytes, log);
        }
        // Local and downloaded archives alike are checked against the chosen manifest's hash and
        // size before extraction.
        PortableInstallPlan.Verify(archive, package.DownloadPackageSha256, package.DownloadPackageSizeBytes);

        var candidateRoot = Path.Combine(session, "candidate");
        ZipFile.ExtractToDirectory(archive, candidateRoot);
        if (reuse) DiagnosticCatalogUpdate.StageReusedCatalog(installRoot, candidateRoot, catalog);
        // The release manifest is staged even when the compact archive was used, so the installed
        // manifest describes the full release.
        File.Copy(release.ManifestPath, Path.Combine(candidateRoot, PortableInstallPlan.ManifestFileName), true);
        // Comes after staging because Create hashes the staged manifest file.
        var plan = PortableInstallPlan.Create(installRoot, candidateRoot, Path.Combine(session, "backup"),
            installed?.Manifest, release.Manifest);
        PortableFileInstaller.Apply(plan, Reporter(log));

        if (!options.SkipRestart)
        {
            // Resolve refuses a client path that leaves the install root; the process handle is
            // disposed without waiting.
            Process.Start(new ProcessStartInfo(PortableInstallPaths.Resolve(installRoot, options.ClientExecutableRelativePath))
                { WorkingDirectory = installRoot })?.Dispose();
        }
    }

    /// <summary>
    /// Reads a manifest from a file or an http(s) address; null when there is none, which only the
    /// optional compact manifest may be.
    /// </summary>
    private static PackageManifestContext? Fetch(Uri location, string session, UpdateLogWriter log)
    {
        var path = location.LocalPath;
        if (!location.IsFile)
        {
            path = Path.Combine(session, Path.GetFileName(path));
            // Only a 404 becomes null; any other HTTP failure propagates and ends the run.
            try { UpdatePackageDownloader.Download(location, path, 0, log); }
            catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        }
        return File.Exists(path) ? PackageManifestRuntime.LoadContext(path) : null;
    }

    /// <summary>
    /// Runs the update from a copy of the updater, so the install may replace the updater's own
    /// files.
    /// </summary>
    private static void StartWorker(UpdaterOptions options, string folder)
    {
        var own = AppContext.BaseDirectory;
        // Subfolders are kept. File.Copy without overwrite would throw on an existing target,
        // which the fresh session folder avoids.
        foreach (var file in Directory.EnumerateFiles(own, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(own, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // Started through its own executable, or through the dotnet host when that runs this one.
        var host = Environment.ProcessPath!;
        // An apphost has its namesake in the copy. Otherwise the host, such as dotnet, is started
        // with the copied assembly's path as its first argument.
        var start = File.Exists(Path.Combine(folder, Path.GetFileName(host)))
            ? new ProcessStartInfo(Path.Combine(folder, Path.GetFileName(host)))
            : new ProcessStartInfo(host) { ArgumentList = { Path.Combine(folder, Path.GetFileName(typeof(Program).Assembly.Location)) } };
        foreach (var argument in options.BuildArgumentList(true)) start.ArgumentList.Add(argument);
        Process.Start(start)!.Dispose();
    }

    /// <summary>
    /// Each stage message goes both to the console progress and to the log.
    /// </summary>
    private static Action<string> Reporter(UpdateLogWriter log) => message =>
    {
        UpdateConsoleProgress.Stage(message);
        log.Info(message);
    };
}
