using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using Microsoft.Win32;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Programas que arrancan con Windows (claves Run y carpetas de Inicio). Activar o desactivar
/// uno escribe su marca en StartupApproved, como el Administrador de tareas: la entrada no se
/// borra y se puede volver a activar.
/// </summary>
public sealed partial class StartupManagerService : IStartupManagerService
{
    private const string RunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string Wow64RunPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string StartupFolderPath = @"Microsoft\Windows\Start Menu\Programs\Startup";

    private static readonly string[] HeavyApps =
    [
        "steam", "epicgames", "battle.net", "origin", "eadesktop", "discord", "spotify", "teams", "onedrive",
        "dropbox", "adobe", "creative cloud", "skype", "riotclient", "ubisoft", "zoom",
    ];

    private readonly IRegistryAccessor _registry;
    private readonly IFileSystemAccessor _fs;
    private readonly string _userStartupFolder;
    private readonly string _commonStartupFolder;

    public StartupManagerService(IRegistryAccessor registry, IFileSystemAccessor fileSystem, string? userStartupFolder = null, string? commonStartupFolder = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _userStartupFolder = userStartupFolder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StartupFolderPath);
        _commonStartupFolder = commonStartupFolder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StartupFolderPath);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<StartupEntry>> GetAllStartupEntriesAsync(CancellationToken cancellationToken = default)
    {
        var entries = new List<StartupEntry>();
        foreach (var source in Sources())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (source.Folder is not null)
            {
                if (!_fs.DirectoryExists(source.Folder))
                {
                    continue;
                }

                foreach (var file in _fs.GetFiles(source.Folder).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                {
                    entries.Add(Entry(Path.GetFileNameWithoutExtension(file), file, file, source));
                }
            }
            else if (_registry.KeyExists(source.RunKey!))
            {
                foreach (var name in _registry.GetValueNames(source.RunKey!).Where(n => n.Length > 0))
                {
                    var command = _registry.GetValue(source.RunKey!, name)?.ToString() ?? string.Empty;
                    entries.Add(Entry(name, command, FilePathOf(command), source));
                }
            }
        }

        return Task.FromResult<IReadOnlyList<StartupEntry>>(entries);
    }

    /// <inheritdoc />
    public Task<bool> ToggleStartupEntryAsync(StartupEntry entry, bool enable, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var source = Sources().FirstOrDefault(s => s.Location == entry.Location
            && (s.Folder is null ? _registry.GetValue(s.RunKey!, entry.Name) is not null : IsIn(entry.FilePath, s.Folder)));
        if (source is null)
        {
            return Task.FromResult(false);
        }

        string valueName = ApprovalName(entry.Name, entry.FilePath, source);
        // Task Manager's layout: 02 = enabled, 03 = disabled, then the FILETIME of the change.
        var flag = new byte[12];
        flag[0] = enable ? (byte)0x02 : (byte)0x03;
        if (!enable)
        {
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(flag, 4);
        }

        _registry.SetValue(source.ApprovedKey, valueName, flag, RegistryValueKind.Binary);
        return Task.FromResult(IsApproved(source.ApprovedKey, valueName) == enable);
    }

    /// <inheritdoc />
    public StartupImpact CalculateImpact(string command, string? publisher = null)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return StartupImpact.None;
        }

        if (HeavyApps.Any(app => command.Contains(app, StringComparison.OrdinalIgnoreCase)))
        {
            return StartupImpact.High;
        }

        bool system = command.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)
            || (publisher?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ?? false);
        return system ? StartupImpact.Low : StartupImpact.Medium;
    }

    private sealed record Source(StartupLocation Location, StartupScope Scope, string? RunKey, string? Folder, string ApprovedKey);

    private IEnumerable<Source> Sources() =>
    [
        new(StartupLocation.RegistryRunUser, StartupScope.User, @"HKCU\" + RunPath, null, @"HKCU\" + ApprovedPath + "Run"),
        new(StartupLocation.RegistryRunSystem, StartupScope.System, @"HKLM\" + RunPath, null, @"HKLM\" + ApprovedPath + "Run"),
        new(StartupLocation.RegistryRunSystem, StartupScope.System, @"HKLM\" + Wow64RunPath, null, @"HKLM\" + ApprovedPath + "Run32"),
        new(StartupLocation.StartupFolderUser, StartupScope.User, null, _userStartupFolder, @"HKCU\" + ApprovedPath + "StartupFolder"),
        new(StartupLocation.StartupFolderSystem, StartupScope.System, null, _commonStartupFolder, @"HKLM\" + ApprovedPath + "StartupFolder"),
    ];

    private StartupEntry Entry(string name, string command, string filePath, Source source) => new()
    {
        Name = name,
        Command = command,
        Scope = source.Scope,
        Location = source.Location,
        Impact = CalculateImpact(command),
        IsEnabled = IsApproved(source.ApprovedKey, ApprovalName(name, filePath, source)),
        FilePath = filePath,
    };

    /// <summary>Las carpetas de Inicio se aprueban por nombre de archivo; las claves Run, por nombre de valor.</summary>
    private static string ApprovalName(string name, string filePath, Source source) =>
        source.Folder is null ? name : Path.GetFileName(filePath);

    /// <summary>Sin marca en StartupApproved la entrada arranca; un primer byte impar la desactiva.</summary>
    private bool IsApproved(string approvedKey, string valueName) =>
        _registry.GetValue(approvedKey, valueName) is not byte[] { Length: > 0 } flag || (flag[0] & 1) == 0;

    private static bool IsIn(string filePath, string folder) =>
        string.Equals(Path.GetDirectoryName(filePath)?.TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>El ejecutable de la línea de comandos: la ruta entre comillas o hasta el primer ".exe".</summary>
    private static string FilePathOf(string command)
    {
        var match = ExecutablePattern().Match(command);
        return match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : command.Trim();
    }

    [GeneratedRegex(@"^\s*(?:""([^""]+)""|(.+?\.exe)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex ExecutablePattern();
}
