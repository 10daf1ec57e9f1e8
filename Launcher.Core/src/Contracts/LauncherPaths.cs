namespace Launcher.Core.Contracts;

/// <summary>
/// The launcher's folders under one root. Staging and the profile share the root, so moves
/// between them stay on one volume.
/// </summary>
public sealed class LauncherPaths
{
    public LauncherPaths(string root)
    {
        Root = Path.GetFullPath(root);
        Profile = Path.Combine(Root, "profile");
        Mods = Path.Combine(Profile, "mods");
        Rollback = Path.Combine(Root, "rollback");
        Downloads = Path.Combine(Root, "downloads");
        Staging = Path.Combine(Root, "staging");
        StateFile = Path.Combine(Root, "state.json");
        JournalFile = Path.Combine(Root, "update-journal.json");
    }

    public static LauncherPaths CreateDefault() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelnoTor"));

    public string Root { get; }
    /// <summary>The isolated game profile, passed to the game as its cache directory.</summary>
    public string Profile { get; }
    public string Mods { get; }
    public string Rollback { get; }
    public string Downloads { get; }
    public string Staging { get; }
    public string StateFile { get; }
    public string JournalFile { get; }

    public void EnsureCreated()
    {
        foreach (var directory in new[] { Root, Profile, Rollback, Downloads, Staging }) Directory.CreateDirectory(directory);
    }
}
