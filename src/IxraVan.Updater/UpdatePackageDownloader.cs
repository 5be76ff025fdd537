/*
 * Streams an update file from a URL into a file on disk. The size is checked against expectedSize
 * and the Content-Length header before, during and after the transfer. Progress goes to the
 * console on every chunk and to the log roughly every ten percent. Each read gets its own
 * 30-second inactivity window, and a stall or timeout is rethrown as IOException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace IxraVan.PublicUpdater;

internal static class UpdatePackageDownloader
{
    private static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(30);

    public static void Download(Uri uri, string destinationPath, long expectedSize,
        UpdateLogWriter logger)
    {
        // With ResponseHeadersRead, this timeout limits the wait for the response headers. Body
        // reads are limited by the per-read token below.
        using var client = new HttpClient { Timeout = InactivityTimeout };
        try
        {
            using var response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)
                .GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength;
            if (expectedSize > 0 && contentLength.HasValue && contentLength.Value != expectedSize)
            {
                throw new IOException("Размер файла на сервере не совпадает с описанием обновления.");
            }

            // For example, expectedSize 0 with a header of 5,000,000 gives 5,000,000. If both are
            // unknown, the value is 0, which turns off the size checks and keeps the percent at 0.
            var expected = expectedSize > 0 ? expectedSize : contentLength ?? 0;
            using var source = response.Content.ReadAsStream();
            using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write,
                FileShare.None);
            using var inactivity = new CancellationTokenSource();
            var buffer = new byte[64 * 1024];
            long total = 0;
            // Starting at -10 makes the first chunk at 0% pass the ten-point threshold and be
            // logged.
            var lastLogged = -10;
            UpdateConsoleProgress.Report("Скачивание", total, expected, showMegabytes: true);

            while (true)
            {
                // The token is armed before each read and disarmed right after, so time spent
                // writing to disk and reporting progress does not count as inactivity.
                inactivity.CancelAfter(InactivityTimeout);
                var read = source.ReadAsync(buffer, inactivity.Token).AsTask().GetAwaiter().GetResult();
                inactivity.CancelAfter(Timeout.InfiniteTimeSpan);
                if (read == 0)
                {
                    break;
                }

                total += read;
                // Checked before writing, so bytes past the expected size never reach the file.
                if (expected > 0 && total > expected)
                {
                    throw new IOException("Размер скачанного файла превышает описание обновления.");
                }

                target.Write(buffer, 0, read);
                UpdateConsoleProgress.Report("Скачивание", total, expected, showMegabytes: true);
                var percent = expected > 0 ? (int)(total * 100 / expected) : 0;
                if (percent >= lastLogged + 10 || percent == 100)
                {
                    logger.Info("Скачивание: " + total + "/" + expected + " bytes (" + percent + "%).");
                    lastLogged = percent;
                }
            }

            // Catches a stream that ended early without an error.
            if (expected > 0 && total != expected)
            {
                throw new IOException("Архив обновления получен не полностью. Повторите обновление.");
            }
        }
        catch (OperationCanceledException exception)
        {
            // A canceled read or an HttpClient timeout reaches the caller as IOException, the same
            // type used for size errors.
            throw new IOException(
                "Передача обновления остановилась. Проверьте интернет и повторите обновление.", exception);
        }
    }
}
