namespace Launcher.Core.Contracts;

public static class DocumentValidation
{
    /// <summary>
    /// 1 to 64 letters, digits, '.', '-' or '_', starting with a letter or digit and without "..".
    /// </summary>
    public static bool IsValidPackVersion(string? version) =>
        version is { Length: >= 1 and <= 64 }
        && char.IsAsciiLetterOrDigit(version[0])
        && version.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_')
        && !version.Contains("..", StringComparison.Ordinal);
}
