namespace Launcher.Core.IO;

/// <summary>
/// Appends timestamped lines to a log file, with the user's folder and name removed.
/// </summary>
public sealed class AppLog
{
    private readonly string file;
    private readonly object gate = new();

    public AppLog(string file) { this.file = Path.GetFullPath(file); }

    public void Write(string message)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, $"{DateTimeOffset.Now:u} {Redact(message)}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// Replaces the user's profile folder with %USERPROFILE% and then the user name with
    /// %USERNAME%, so diagnostics can be shared.
    /// </summary>
    public static string Redact(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 0) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        var user = Environment.UserName;
        return user.Length > 0 ? text.Replace(user, "%USERNAME%", StringComparison.OrdinalIgnoreCase) : text;
    }
}
