/*
 * Turns the updater's command line into options and can render them back into an argument list for
 * relaunching. Parse walks the arguments once, reading flag values through ReadValue and process
 * IDs through AddWaitForPid. Afterwards it requires a manifest and an install root unless help was
 * requested. BuildArgumentList emits every set value in a form Parse accepts, adding --worker when
 * asked.
 */
namespace IxraVan.PublicUpdater;

internal sealed class UpdaterOptions
{
    /// <summary>
    /// Process IDs to wait for, kept positive and free of duplicates by AddWaitForPid.
    /// </summary>
    private readonly List<int> _waitForPids = [];

    public string ManifestLocation { get; private set; } = string.Empty;
    public string InstallRoot { get; private set; } = string.Empty;
    public string ClientExecutableRelativePath { get; private set; } = "IxraVan.exe";
    public string LogPath { get; private set; } = string.Empty;
    public bool SkipRestart { get; private set; }
    public bool AllowDowngrade { get; private set; }
    public bool WorkerMode { get; private set; }
    public IReadOnlyList<int> WaitForPids => _waitForPids;
    public bool ShowHelp { get; private set; }

    public static UpdaterOptions Parse(string[] args)
    {
        UpdaterOptions options = new();
        // Arguments that match no case below are skipped without error, and a null array is
        // treated as empty.
        for (int index = 0; index < (args?.Length ?? 0); index++)
        {
            string current = args![index] ?? string.Empty;
            switch (current)
            {
                case "--manifest":
                    // ReadValue moves index past the value, so the value is not read again as a
                    // flag; repeating a flag overwrites the earlier value.
                    options.ManifestLocation = ReadValue(args, ref index, "--manifest");
                    break;

                case "--install-root":
                    options.InstallRoot = ReadValue(args, ref index, "--install-root");
                    break;

                case "--client-exe":
                    options.ClientExecutableRelativePath = ReadValue(args, ref index, "--client-exe");
                    break;

                case "--log":
                    options.LogPath = ReadValue(args, ref index, "--log");
                    break;

                case "--skip-restart":
                    options.SkipRestart = true;
                    break;

                case "--allow-downgrade":
                    options.AllowDowngrade = true;
                    break;

                case "--worker":
                    options.WorkerMode = true;
                    break;

                case "--wait-for-pid":
                    // A value that is not an integer makes int.Parse throw. For --wait-for-pid 42
                    // --wait-for-pid 42 --wait-for-pid 0 the list ends as [42].
                    options.AddWaitForPid(int.Parse(ReadValue(args, ref index, "--wait-for-pid")));
                    break;

                case "--help":
                case "-h":
                case "/?":
                    options.ShowHelp = true;
                    break;
            }
        }

        // Validation is skipped for help, so help can be shown without the required arguments.
        if (!options.ShowHelp)
        {
            if (string.IsNullOrWhiteSpace(options.ManifestLocation))
            {
                throw new InvalidOperationException("Missing required argument --manifest <path-or-uri>.");
            }

            if (string.IsNullOrWhiteSpace(options.InstallRoot))
            {
                throw new InvalidOperationException("Missing required argument --install-root <path>.");
            }
        }

        return options;
    }

    /// <summary>
    /// The worker flag comes from the caller rather than from WorkerMode, and ShowHelp is never
    /// emitted, so a relaunch carries only the update settings.
    /// </summary>
    public IReadOnlyList<string> BuildArgumentList(bool workerMode)
    {
        List<string> args =
        [
            "--manifest", ManifestLocation,
            "--install-root", InstallRoot
        ];

        // Only emitted when non-blank. When it is left out, a re-parse restores the IxraVan.exe
        // default.
        if (!string.IsNullOrWhiteSpace(ClientExecutableRelativePath))
        {
            args.Add("--client-exe");
            args.Add(ClientExecutableRelativePath);
        }

        // A blank log path or a false flag is left out, and a re-parse reads it back as the same
        // default.
        if (!string.IsNullOrWhiteSpace(LogPath))
        {
            args.Add("--log");
            args.Add(LogPath);
        }

        if (SkipRestart)
        {
            args.Add("--skip-restart");
        }

        if (AllowDowngrade)
        {
            args.Add("--allow-downgrade");
        }

        foreach (int pid in _waitForPids)
        {
            args.Add("--wait-for-pid");
            args.Add(pid.ToString());
        }

        if (workerMode)
        {
            args.Add("--worker");
        }

        return args;
    }

    public static string BuildHelpText()
    {
        // Bracketed entries are optional; --manifest and --install-root are the two that Parse
        // requires.
        return
            "IxraVan.Updater" + Environment.NewLine +
            "  --manifest <path-or-uri>" + Environment.NewLine +
            "  --install-root <path>" + Environment.NewLine +
            "  [--client-exe <relative-path>]" + Environment.NewLine +
            "  [--log <path>]" + Environment.NewLine +
            "  [--skip-restart]" + Environment.NewLine +
            "  [--allow-downgrade]" + Environment.NewLine +
            "  [--wait-for-pid <pid>]" + Environment.NewLine;
    }

    private static string ReadValue(string[] args, ref int index, string argumentName)
    {
        // Throws when the flag is the last argument, for example args ending in --log, instead of
        // returning an empty value.
        if (args == null || index + 1 >= args.Length)
        {
            throw new InvalidOperationException($"Missing value for {argumentName}.");
        }

        index++;
        // A null entry is read as an empty string.
        return args[index] ?? string.Empty;
    }

    private void AddWaitForPid(int pid)
    {
        // Zero and negative IDs are dropped silently.
        if (pid <= 0)
        {
            return;
        }

        if (_waitForPids.Contains(pid))
        {
            return;
        }

        _waitForPids.Add(pid);
    }
}
