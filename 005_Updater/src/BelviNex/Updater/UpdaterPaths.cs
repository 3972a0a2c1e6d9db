namespace BelviNex.Updater;

public sealed record UpdaterPaths(string Requests, string Results, string Logs, IReadOnlyList<string> AllowedRoots, string? ProgramRoot)
{
    public static UpdaterPaths Default()
    {
        // On Windows, CommonApplicationData is ProgramData; ELRAVIA_PROGRAMDATA, when set, stands in
        // for it (elsewhere it is /usr/share). The whole BELVINEX data folder is an allowed root,
        // not only the updater subfolders.
        string root = Path.Combine(Environment.GetEnvironmentVariable("ELRAVIA_PROGRAMDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVINEX");
        string? program = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BELVINEX")
            : null;
        return new UpdaterPaths(
            Path.Combine(root, "updater", "requests"),
            Path.Combine(root, "updater", "results"),
            Path.Combine(root, "updater", "logs"),
            new[] { root },
            program);
    }
}
