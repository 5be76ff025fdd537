/*
 * Applies a portable install plan as a recoverable transaction and undoes interrupted ones. Apply
 * backs up every file that has a previous hash, writes a journal, replaces or deletes each file in
 * plan order, verifies the result and deletes the journal to commit. If any step fails, it rolls
 * back the files it has touched so far, newest first. RecoverPending finds journals that crashed
 * sessions left in their backup folders and rolls back every listed file. PortableInstallJournal
 * persists the plan atomically and, on reload, re-authenticates both manifests and checks each
 * entry against the signed component lists and the backups.
 */
using IxraVan.PublicContracts.Updates;

namespace IxraVan.PublicUpdater;

internal static class PortableFileInstaller
{
    internal static void Apply(PortableInstallPlan plan, Action<string>? log,
        Action<string>? beforeReplace = null)
    {
        Report(log, "Сохраняем программные файлы предыдущей версии.");
        // Backups are taken before the journal exists. File.Copy without overwrite fails on a
        // stale backup file, and each copy is verified against the previous hash before anything
        // is replaced.
        Directory.CreateDirectory(plan.BackupRoot);
        foreach (var file in plan.Files.Where(f => f.PreviousSha256 is not null))
        {
            var source = PortableInstallPaths.Resolve(plan.InstallRoot, file.RelativePath);
            var destination = PortableInstallPaths.Resolve(plan.BackupRoot, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, false);
            PortableInstallPlan.Verify(destination, file.PreviousSha256!, file.PreviousSize);
        }

        // The journal is saved after all backups are verified and before the first replacement, so
        // a journal on disk always refers to complete backups that RecoverPending can restore.
        var journal = PortableInstallJournal.FromPlan(plan);
        journal.Save(plan.BackupRoot);
        // Records the files handled so far, in order, so a failure rolls back only those, in
        // reverse.
        var installed = new List<PortableInstallFile>();
        try
        {
            Report(log, "Устанавливаем программные файлы; пользовательские данные остаются на месте.");
            foreach (var file in plan.Files)
            {
                var target = PortableInstallPaths.Resolve(plan.InstallRoot, file.RelativePath);
                beforeReplace?.Invoke(file.RelativePath);
                // Each target must still hold the state the plan recorded; a file changed since
                // planning aborts the install and triggers rollback.
                if (!PortableProgramFiles.Matches(target, file.PreviousSha256, file.PreviousSize))
                    throw new IOException("Файл изменился после подготовки установки: " + file.RelativePath);
                // A candidate hash means the file is written. No candidate hash but a previous one
                // means the new version drops the file. With neither hash, nothing is done.
                if (file.CandidateSha256 is not null)
                {
                    var source = PortableInstallPaths.Resolve(plan.CandidateRoot, file.RelativePath);
                    PortableProgramFiles.Replace(source, target, file.CandidateSha256, file.CandidateSize,
                        journal.TransactionId);
                }
                else if (file.PreviousSha256 is not null) File.Delete(target);

                installed.Add(file);
            }

            VerifyInstalled(plan);
            // Deleting the journal is the commit, and after it RecoverPending no longer rolls this
            // install back; the backup folder is not removed here.
            File.Delete(Path.Combine(plan.BackupRoot, PortableInstallJournal.FileName));
        }
        catch (Exception originalException)
        {
            Report(log, "Восстанавливаем программные файлы предыдущей версии.");
            // If rollback also fails, both exceptions are wrapped and the backup root is named.
            // The journal survives too, because Rollback deletes it only when every file
            // succeeded. Otherwise the original exception is rethrown with its stack.
            try { Rollback(journal, plan.BackupRoot, installed); }
            catch (Exception rollbackException)
            {
                throw new IOException("Не удалось полностью восстановить предыдущую версию. "
                    + "Служебная копия сохранена: " + plan.BackupRoot,
                    new AggregateException(originalException, rollbackException));
            }

            Report(log, "Предыдущие программные файлы восстановлены; пользовательские данные сохранены.");
            throw;
        }
    }

    internal static void RecoverPending(string sessionsRoot, string installRoot, Action<string>? log)
    {
        if (!Directory.Exists(sessionsRoot)) return;
        foreach (var session in Directory.EnumerateDirectories(sessionsRoot))
        {
            var backup = Path.Combine(session, "backup");
            var journal = Path.Combine(backup, PortableInstallJournal.FileName);
            if (!File.Exists(journal)) continue;
            PortableInstallPaths.RequireSeparateRoots(installRoot, backup);
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(journal));
            // The install root is read from the raw JSON first, so journals of other installations
            // are skipped instead of making Load throw; a journal without this property makes
            // GetProperty throw.
            if (document.RootElement.GetProperty("InstallRoot").GetString() is not { } journalRoot) continue;
            if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(journalRoot)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot)), StringComparison.OrdinalIgnoreCase))
                continue;
            var saved = PortableInstallJournal.Load(backup, installRoot);
            Report(log, "Восстанавливаем предыдущую версию после прерванной установки.");
            // All journal files are passed because it is unknown how far the crashed install got;
            // Rollback leaves alone any file still in its previous state.
            Rollback(saved, backup, saved.Files);
            Report(log, "Предыдущие программные файлы восстановлены; пользовательские данные сохранены.");
        }
    }

    private static void VerifyInstalled(PortableInstallPlan plan)
    {
        foreach (var file in plan.Files)
        {
            if (!PortableProgramFiles.Matches(PortableInstallPaths.Resolve(plan.InstallRoot, file.RelativePath),
                    file.CandidateSha256, file.CandidateSize))
                throw new IOException("Установленный файл не прошёл проверку: " + file.RelativePath);
        }
    }

    /// <summary>
    /// Walks the files in reverse. A target already in its previous state needs nothing. One in its
    /// candidate state is restored from its verified backup, or deleted if it was new. Any other
    /// state counts as a change by another process. Errors are collected per file so one failure
    /// does not stop the rest.
    /// </summary>
    private static void Rollback(
        PortableInstallJournal journal, string backupRoot,
        IEnumerable<PortableInstallFile> files)
    {
        var errors = new List<Exception>();
        foreach (var file in files.Reverse())
        {
            try
            {
                var target = PortableInstallPaths.Resolve(journal.InstallRoot, file.RelativePath);
                if (!PortableProgramFiles.Matches(target, file.PreviousSha256, file.PreviousSize))
                {
                    if (!PortableProgramFiles.Matches(target, file.CandidateSha256, file.CandidateSize))
                        throw new IOException("Файл изменён другим процессом; откат остановлен для: "
                            + file.RelativePath);
                    if (file.PreviousSha256 is not null)
                    {
                        var backup = PortableInstallPaths.Resolve(backupRoot, file.RelativePath);
                        PortableInstallPlan.Verify(backup, file.PreviousSha256, file.PreviousSize);
                        PortableProgramFiles.Replace(backup, target, file.PreviousSha256, file.PreviousSize,
                            journal.TransactionId);
                    }
                    else File.Delete(target);
                }

                // The staging name is the target plus ".ixravan-update-", the 32-hex transaction
                // id and ".tmp"; it is cleared for every file, restored or not.
                var staging = target + ".ixravan-update-" + journal.TransactionId + ".tmp";
                PortableInstallPaths.EnsureNoLinks(staging);
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch (Exception exception) { errors.Add(exception); }
        }

        if (errors.Count > 0)
            throw new AggregateException("Не все программные файлы удалось восстановить.", errors);
        // The journal is deleted only after all files succeeded, so a partial rollback can be
        // retried by RecoverPending.
        File.Delete(PortableInstallPaths.Resolve(backupRoot, PortableInstallJournal.FileName));
    }

    /// <summary>
    /// Only IOException from the callback is swallowed; any other exception from it propagates.
    /// </summary>
    private static void Report(Action<string>? log, string message)
    {
        try { log?.Invoke(message); }
        // Progress consumers may lose a channel; that must not corrupt the rollback transaction.
        catch (IOException) { }
    }
}

internal sealed class PortableInstallJournal
{
    internal const string FileName = "install.pending.json";
    public string InstallRoot { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public PublicUpdateManifest? PreviousManifest { get; set; }
    public PublicUpdateManifest CandidateManifest { get; set; } = new();
    public PortableInstallFile[] Files { get; set; } = Array.Empty<PortableInstallFile>();

    /// <summary>
    /// Each install gets a fresh GUID in "N" format (32 hex digits); Load rejects other formats,
    /// and Rollback uses it to name staging files.
    /// </summary>
    internal static PortableInstallJournal FromPlan(PortableInstallPlan plan) => new()
    { InstallRoot = plan.InstallRoot, TransactionId = Guid.NewGuid().ToString("N"),
      PreviousManifest = plan.PreviousManifest, CandidateManifest = plan.CandidateManifest, Files = plan.Files };

    internal void Save(string backupRoot)
    {
        var path = PortableInstallPaths.Resolve(backupRoot, FileName);
        // The journal is written to a .preparing file, flushed to disk and then moved into place,
        // so install.pending.json never exists half-written. CreateNew and File.Move both fail if
        // their target already exists, so a stale journal stops the install.
        var candidate = path + ".preparing";
        using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            System.Text.Json.JsonSerializer.Serialize(stream, this);
            stream.Flush(true);
        }

        File.Move(candidate, path);
    }

    /// <summary>
    /// Returns a journal only after every check passes, since Rollback relies on its Files list to
    /// decide what to overwrite or delete.
    /// </summary>
    internal static PortableInstallJournal Load(string backupRoot, string installRoot)
    {
        var journal = System.Text.Json.JsonSerializer.Deserialize<PortableInstallJournal>(
            File.ReadAllText(PortableInstallPaths.Resolve(backupRoot, FileName))) ??
            throw new InvalidOperationException("Журнал незавершённой установки пуст.");
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(journal.InstallRoot)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot)), StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(journal.TransactionId, "N", out _))
            throw new InvalidOperationException("Журнал относится к другой установке.");
        Authenticate(journal.CandidateManifest);
        if (journal.PreviousManifest is not null) Authenticate(journal.PreviousManifest);
        var previous = PortableInstallPlan.Components(journal.PreviousManifest);
        var candidate = PortableInstallPlan.Components(journal.CandidateManifest);
        // Expected entries are the union of both manifests' component paths plus the manifest
        // file. For example, previous {a, b} and candidate {b, c} give a, b, c and the manifest,
        // so Files must hold exactly four distinct paths.
        var expected = previous.Keys.Union(candidate.Keys, StringComparer.OrdinalIgnoreCase)
            .Append(PortableInstallPlan.ManifestFileName).ToArray();
        if (journal.Files.Length != expected.Length || journal.Files
            .Select(file => PortableInstallPaths.Normalize(file.RelativePath))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Length)
            throw new InvalidOperationException("Некорректный состав журнала установки.");
        foreach (var file in journal.Files)
        {
            var relative = PortableInstallPaths.Normalize(file.RelativePath);
            if (!expected.Contains(relative, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("Журнал содержит посторонний файл.");
            // The resolved path is discarded; only an exception raised by the call matters.
            PortableInstallPaths.Resolve(installRoot, relative);
            if (PortableInstallPlan.IsManifest(relative))
            {
                // The manifest entry has a previous hash exactly when a previous manifest exists.
                // The backed-up manifest must carry that manifest's package hash and pass
                // authentication.
                if ((file.PreviousSha256 is not null) != (journal.PreviousManifest is not null))
                    throw new InvalidOperationException("Предыдущий manifest журнала не соответствует файлам.");
                if (file.PreviousSha256 is not null)
                {
                    var saved = PackageManifestRuntime.LoadContext(
                        PortableInstallPaths.Resolve(backupRoot, relative));
                    if (!string.Equals(saved.Manifest.PackageHash, journal.PreviousManifest!.PackageHash,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Сохранённый manifest относится к другой версии.");
                    Authenticate(saved.Manifest);
                }
            }
            else
            {
                previous.TryGetValue(relative, out var oldFile);
                candidate.TryGetValue(relative, out var newFile);
                // A previous hash needs an old component with equal hash and size. The candidate
                // hash and size must equal the new component's, or be null and 0 when the
                // candidate lacks the file.
                if ((file.PreviousSha256 is not null && (oldFile is null
                        || !string.Equals(file.PreviousSha256, oldFile.Sha256, StringComparison.OrdinalIgnoreCase)
                        || file.PreviousSize != oldFile.SizeBytes)) || !string.Equals(file.CandidateSha256,
                        newFile?.Sha256, StringComparison.OrdinalIgnoreCase)
                        || file.CandidateSize != (newFile?.SizeBytes ?? 0))
                    throw new InvalidOperationException("Журнал не соответствует подписанному составу.");
            }

            // Each backup the journal relies on is verified before Rollback may restore from it.
            if (file.PreviousSha256 is not null)
                PortableInstallPlan.Verify(PortableInstallPaths.Resolve(backupRoot, relative),
                    file.PreviousSha256, file.PreviousSize);
        }

        return journal;
    }

    /// <summary>
    /// A manifest is accepted only if its stored PackageHash equals the recomputed hash and its
    /// signature verifies.
    /// </summary>
    internal static void Authenticate(PublicUpdateManifest manifest)
    {
        if (!string.Equals(manifest.PackageHash,
                PackageManifestTrustRuntime.ComputePackageHash(manifest), StringComparison.OrdinalIgnoreCase)
            || !PackageManifestTrustRuntime.VerifyManifestSignature(manifest))
            throw new InvalidOperationException("Подпись manifest программного пакета не подтверждена.");
    }
}
