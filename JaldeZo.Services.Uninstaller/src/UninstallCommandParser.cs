using System.Text.RegularExpressions;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// A resolved uninstall command: a rooted absolute program and its arguments, already
/// normalized for unattended use.
/// </summary>
/// <param name="SteamAppId">
/// Set for Steam uninstall entries; <see cref="Arguments"/> then carries the app's
/// <c>steam://</c> URI.
/// </param>
public sealed record ParsedUninstallCommand(
    string FileName,
    string Arguments,
    int? SteamAppId = null);

/// <summary>
/// Why an uninstaller must not be offered. Kept apart from "no uninstaller at all",
/// because the two demand opposite action: the first is a defect to surface (and
/// refresh), the second is simply not something JaldeZo handles.
/// </summary>
/// <param name="Command">The accepted command, or <c>null</c> when it is not usable.</param>
/// <param name="Error">
/// Non-null means an uninstaller WAS declared but refused — e.g. a relative path, or one
/// whose executable has vanished. Such entries are broken rather than merely awkward; they
/// must not masquerade as "cannot remove".
/// </param>
public sealed record UninstallCommandParseResult(ParsedUninstallCommand? Command, string? Error)
{
    public bool IsValid => Command is not null;
}

/// <summary>
/// Turns an app's declared uninstall command into one safe to run unattended.
/// <para>
/// Two mistakes live in the entries normalized here, which is why this is not a
/// straight split of the string:
/// </para>
/// <list type="number">
/// <item><description>
/// The file path MAY be left unquoted AND contain spaces — e.g.
/// <c>C:\Program Files (x86)\iolo\PerfectDisk2013\unins000.exe /SILENT
/// /REMOVE</c>. A naive whitespace split would run the wrong program.
/// </description></item>
/// <item><description>
/// <c>msiexec /I{guid}</c> is an install, not an uninstall. Rewritten to <c>/X</c>
/// against the rooted system path.
/// </description></item>
/// </list>
/// </summary>
public static class UninstallCommandParser
{
    /// <param name="command">The value as read from the registry, possibly empty.</param>
    /// <param name="fileExists">Injected so resolution is testable and honors redirection.</param>
    public static UninstallCommandParseResult Parse(string? command, Func<string, bool> fileExists)
    {
        // fileExists is the only way files are checked, so a null here would fail later and less
        // clearly.
        ArgumentNullException.ThrowIfNull(fileExists);
        if (string.IsNullOrWhiteSpace(command)) return Fail("El comando de desinstalación está vacío.");
        var text = command.Trim();

        // Steam entries are detected before any path splitting, because they carry a URI rather
        // than a local program.
        if (SteamUninstallUri.TryGetAppId(text, out var appId)) return BuildSteam(text, appId);

        // Only a leading quote chooses quoted splitting; a quote later in the text is treated as
        // argument content.
        var split = text[0] == '"' ? SplitQuoted(text) : SplitUnquoted(text, fileExists);
        if (split is null) return Fail($"No se pudo interpretar el comando de desinstalación: {text}");

        var (file, args) = split.Value;
        // msiexec is recognized by file name alone, then always rebuilt against the system
        // directory, wherever the declared copy lives.
        return IsMsiExec(file) ? BuildMsi(args) : Validate(file, args, fileExists);
    }

    private static UninstallCommandParseResult BuildSteam(string text, int appId)
    {
        // The declared Steam client runs the steam:// URI; the URI itself is the file only
        // when no client path can be taken from the command.
        var uri = SteamUninstallUri.BuildUri(appId);
        // Without a client path, the URI is used as both the file and the arguments.
        return new UninstallCommandParseResult(
            new ParsedUninstallCommand(SteamUninstallUri.TryGetSteamExe(text) ?? uri, uri, appId), Error: null);
    }

    /// <summary>Builds <c>msiexec /X</c> from the rest of a <c>msiexec ...</c> command.</summary>
    private static UninstallCommandParseResult BuildMsi(string args)
    {
        // Only "/I" directly before "{" is rewritten. For example "/I{ABC} /qn" becomes "/X{ABC}
        // /qn"; other switches are kept.
        var normalized = MsiInstallSwitch.Replace(args, "/X");
        return new UninstallCommandParseResult(
            new ParsedUninstallCommand(
                Path.Combine(Environment.SystemDirectory, "msiexec.exe"), normalized),
            Error: null);
    }

    /// <summary>Refuses relative/bare files, and anything that does not exist.</summary>
    private static UninstallCommandParseResult Validate(
        string file, string args, Func<string, bool> fileExists)
    {
        // This may return the path with ".exe" appended, and the existence check below uses that
        // resolved path.
        var absolute = ToAbsolute(file, fileExists);
        if (absolute is null)
            return Fail($"El desinstalador debe ser una ruta absoluta; se rechaza por seguridad: {file}");
        if (!fileExists(absolute))
            return Fail($"No existe el ejecutable de desinstalación: {absolute}");

        return new UninstallCommandParseResult(
            new ParsedUninstallCommand(absolute, args), Error: null);
    }

    /// <summary>
    /// Rooting in the System folder applies only to a NAME — no separators, no drive colon
    /// or stream syntax — never to anything that already carries a path. Drive-relative
    /// forms (<c>C:foo.exe</c>) and other relative paths are refused.
    /// </summary>
    private static string? ToAbsolute(string file, Func<string, bool> fileExists)
    {
        // A fully qualified path is returned as is; it still has to pass the existence check in
        // Validate.
        if (Path.IsPathFullyQualified(file)) return file;
        // Any separator or colon marks a relative path, such as "C:foo.exe" or "sub\x.exe", which
        // is refused.
        if (file.IndexOfAny(PathSyntax) >= 0) return null;
        return ResolveExisting(Path.Combine(Environment.SystemDirectory, file), fileExists);
    }

    /// <summary>
    /// Quoted: the quotes bound the executable exactly.
    /// Everything after the closing quote is arguments — and an EMPTY value there
    /// (<c>"path"</c>) is valid: program with no arguments.
    /// </summary>
    private static (string File, string Args)? SplitQuoted(string text)
    {
        // The search starts at index 1, so the opening quote is not found as the closing one.
        var close = text.IndexOf('"', 1);
        // With no closing quote, parsing fails instead of guessing where the file name ends.
        if (close <= 0) return null;

        var file = text[1..close];
        var args = close + 1 >= text.Length
            ? string.Empty
            : text[(close + 1)..].Trim();
        return (file, args);
    }

    /// <summary>
    /// Unquoted: an executable path may itself contain spaces, so the longest prefix that
    /// names an existing absolute file is taken as the program and the rest as
    /// arguments.
    /// <para>
    /// When NO prefix names an existing file, falls back to a bare token, so such entries
    /// are still rejected with the precise "missing file" reason rather than "could not parse".
    /// </para>
    /// </summary>
    private static (string File, string Args)? SplitUnquoted(string text, Func<string, bool> fileExists)
    {
        // Every cut point, longest candidate first. Only an ABSOLUTE candidate may run —
        // resolving a relative one depends on the working directory.
        for (var end = text.Length; end >= 0; end--)
        {
            // Cuts happen only at spaces or at the end of the text. For example "C:\Program
            // Files\a.exe /S" tries "C:\Program Files\a.exe", then "C:\Program".
            if (end < text.Length && text[end] != ' ') continue;

            // The longest existing prefix wins, so if both "C:\Program" and the longer path
            // exist, the longer one runs.
            var resolved = text[..end] is var program && Path.IsPathFullyQualified(program)
                ? ResolveExisting(program, fileExists)
                : null;
            if (resolved is not null)
            {
                var arguments = end >= text.Length ? string.Empty : text[(end + 1)..].Trim();
                return (resolved, arguments);
            }
        }

        // This always returns a value, so an unquoted command never produces the "could not parse"
        // error.
        return SplitBareToken(text);
    }

    /// <summary>
    /// Verifies an assembled program path exists, retrying with <c>.exe</c> appended for
    /// uninstallers declared extensionless. Returns the path that will ACTUALLY run, which
    /// is what every later judgment must see.
    /// </summary>
    private static string? ResolveExisting(string candidate, Func<string, bool> fileExists)
    {
        // An empty candidate would become ".exe", so it is refused first.
        if (candidate.Length == 0) return null;
        if (fileExists(candidate)) return candidate;

        var withExtension = candidate + ".exe";
        return fileExists(withExtension) ? withExtension : null;
    }

    /// <summary>Splits at the first space: the token before it is the program.</summary>
    private static (string File, string Args)? SplitBareToken(string text)
    {
        var space = text.IndexOf(' ');
        var file = space < 0 ? text : text[..space];
        var args = space < 0 ? string.Empty : text[(space + 1)..].Trim();
        return (file, args);
    }

    private static bool IsMsiExec(string file) =>
        string.Equals(Path.GetFileNameWithoutExtension(file), "msiexec", StringComparison.OrdinalIgnoreCase);

    private static UninstallCommandParseResult Fail(string error) => new(null, error);

    /// <summary>
    /// Path syntax that rules out a bare NAME: either separator and the drive or stream colon.
    /// </summary>
    private static readonly char[] PathSyntax = ['\\', '/', ':'];

    /// <summary>
    /// MSI's install switch, and only directly before "{".
    /// </summary>
    private static readonly Regex MsiInstallSwitch = new(@"(?<![\w/])/I\s*(?=\{)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
