/*
 * Keeps two updater runs from working on the same install folder at once. It holds a named mutex
 * for the object's lifetime, and the constructor throws if another run holds it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IxraVan.PublicUpdater;

internal sealed class UpdateInstallationLock : IDisposable
{
    private readonly Mutex _mutex;

    internal UpdateInstallationLock(string installRoot)
    {
        // Paths that differ only in case or a trailing separator produce the same mutex name. The
        // hash gives a fixed-length name that contains no path characters.
        var normalized = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar)
            .ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        _mutex = new Mutex(false, @"Local\IxraVan.Updater." + hash);
        bool acquired;
        try
        {
            acquired = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder exited without releasing, and ownership passes to this thread.
            acquired = true;
        }

        if (!acquired)
        {
            _mutex.Dispose();
            throw new InvalidOperationException("Обновление этой папки программы уже выполняется.");
        }
    }

    public void Dispose()
    {
        // ReleaseMutex must run on the thread that acquired the mutex.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
