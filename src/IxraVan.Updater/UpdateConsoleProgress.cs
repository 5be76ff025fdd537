/*
 * Shows updater status in the console. Stage prints whole lines, Report redraws one percentage
 * line in place, and Failure prints a set of stage lines and can wait for a key. Report and Stage
 * share _lastPercent and _lineLength. Report skips repeated percentages and pads over its previous
 * text. Stage first closes any open progress line and resets the percent, so the next Report
 * always prints. IOException from console calls is caught and not passed to callers.
 */
using System;
using System.IO;

namespace IxraVan.PublicUpdater;

internal static class UpdateConsoleProgress
{
    /// <summary>
    /// -1 never equals a percent computed from nonnegative counts, so the first Report after start
    /// or after a Stage always prints.
    /// </summary>
    private static int _lastPercent = -1;
    /// <summary>
    /// Length of the text last drawn with a carriage return. It is used as padding width to blank
    /// out leftovers of a longer previous line, and a nonzero value marks an open progress line.
    /// </summary>
    private static int _lineLength;

    public static void Initialize()
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
        }
    }

    public static void Stage(string text)
    {
        try
        {
            EndProgressLine();
            Console.WriteLine(text);
            _lastPercent = -1;
        }
        catch (IOException)
        {
        }
    }

    public static void Report(string label, long completed, long total, bool showMegabytes = false)
    {
        // For example, 5 of 20 gives 25. A total of zero or less gives 0, and Min caps the value
        // at 100 when completed exceeds total.
        var percent = total > 0 ? (int)Math.Min(100, completed * 100 / total) : 0;
        if (percent == _lastPercent)
        {
            return;
        }

        _lastPercent = percent;
        var text = label + ": " + percent + "%";
        if (showMegabytes)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            text += " — " + (completed / 1048576.0).ToString("0.0", culture)
                + " из " + (total / 1048576.0).ToString("0.0", culture) + " МБ";
        }

        try
        {
            // Redrawing with \r makes no sense in a redirected stream, so only percents divisible
            // by ten are written as full lines. A percent that a large step jumps over is not
            // written.
            if (Console.IsOutputRedirected)
            {
                if (percent % 10 == 0 || percent == 100)
                {
                    Console.WriteLine(text);
                }

                return;
            }

            // If the old text had 20 characters and the new one has 18, the new text is padded to
            // 20 so no old characters remain visible.
            Console.Write("\r" + text.PadRight(_lineLength));
            _lineLength = text.Length;
        }
        catch (IOException)
        {
        }
    }

    public static void Failure(string reason, string? logPath, bool waitForKey)
    {
        Stage("Не удалось обновить IxraVan");
        Stage("Причина: " + reason);
        if (!string.IsNullOrWhiteSpace(logPath))
        {
            Stage("Журнал: " + logPath);
        }

        // Waits only when asked and when a real user can press a key on a console whose input is
        // not redirected.
        if (waitForKey && Environment.UserInteractive && !Console.IsInputRedirected)
        {
            Stage("Нажмите любую клавишу, чтобы закрыть окно");
            try
            {
                Console.ReadKey(true);
            }
            catch (InvalidOperationException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    private static void EndProgressLine()
    {
        if (_lineLength > 0)
        {
            Console.WriteLine();
        }

        _lineLength = 0;
    }
}
