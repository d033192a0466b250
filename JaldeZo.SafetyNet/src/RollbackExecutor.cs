using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.SafetyNet;

/// <summary>
/// Revierte una entrada del journal sobre el MISMO recurso afectado.
/// Acepta solo destinos previamente validados: el target de una entrada de
/// registro debe pasar <see cref="RollbackTargetPolicy"/> y la ruta de un
/// archivo debe quedar bajo una raíz segura.
/// </summary>
internal sealed class RollbackExecutor
{
    // Código sc.exe "no se puede abrir el servicio / no existe" (ERROR_SERVICE_DOES_NOT_EXIST).
    private const int ServiceDoesNotExistExitCode = 1060;

    // Excepción interna: reversión obsoleta ya resuelta fuera (p.ej. servicio eliminado
    // del SO). ExecuteAsync discrimina este concepto de negocio por tipo PROPIO del
    // ejecutor y no a partir de las excepciones ajenas.
    private sealed class ObsoleteRollbackException : InvalidOperationException
    {
        public ObsoleteRollbackException(string message) : base(message)
        {
        }
    }

    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    private static readonly Regex ServiceName = new(
        @"^[A-Za-z0-9_.\-]{1,256}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Guid = new(
        @"^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Keyword = new(
        @"^[*A-Za-z0-9_]{1,128}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly string[] StartTypes =
    [
        "auto", "demand", "disabled",
        "delayed-auto", "boot", "system"
    ];

    private readonly IProcessRunner _processRunner;
    private readonly IRegistryAccessor _registry;
    private readonly IReadOnlyList<string> _allowedFileRoots;
    private readonly RollbackExtraPairs _extraPairs;

    public RollbackExecutor(
        IProcessRunner processRunner,
        IRegistryAccessor registry,
        IReadOnlyList<string> allowedFileRoots,
        RollbackExtraPairs? extraPairs = null)
    {
        // A missing extras set falls back to Empty, so only the baseline TweakWhitelist pairs are
        // allowed.
        _extraPairs = extraPairs ?? RollbackExtraPairs.Empty;
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _allowedFileRoots = allowedFileRoots ?? throw new ArgumentNullException(nameof(allowedFileRoots));
    }

    public async Task<RollbackEntryResult> ExecuteAsync(RollbackEntry entry, CancellationToken cancellationToken)
    {
        try
        {
            // Every kind checks its target again against policy before acting; the journal content
            // is never taken as valid.
            string detail = entry.Kind switch
            {
                RollbackKind.RegistryValue => RestoreRegistry(entry),
                RollbackKind.File => RestoreFile(entry),
                RollbackKind.Service => await RestoreServiceAsync(entry, cancellationToken),
                RollbackKind.PowerCfg => await RestorePowerCfgAsync(entry, cancellationToken),
                RollbackKind.AdapterProperty => await RestoreAdapterPropertyAsync(entry, cancellationToken),
                RollbackKind.ScheduledTask => await RestoreScheduledTaskAsync(entry, cancellationToken),
                _ => throw new NotSupportedException("Tipo de rollback no soportado: " + entry.Kind)
            };

            // Only a successful restore gives Success true. Obsolete entries report false
            // together with ObsoleteReason.
            return new RollbackEntryResult(entry, Success: true, detail);
        }
        catch (OperationCanceledException)
        {
            // Cancelación del usuario: no es un fallo de la entrada; cae arriba para retener el journal.
            throw;
        }
        catch (ObsoleteRollbackException obsolete)
        {
            // Reversión ya resuelta fuera (p.ej. servicio eliminado del SO): es una
            // obsolescencia de NEGOCIO, no un error de ejecución. Se declara SIEMPRE
            // por la excepción propia usada en su origen.
            return new RollbackEntryResult(entry, false, obsolete.Message) { ObsoleteReason = obsolete.Message };
        }
        catch (Exception ex)
        {
            return new RollbackEntryResult(entry, Success: false, ex.Message);
        }
    }

    // ---- Registro -------------------------------------------------------

    private string RestoreRegistry(RollbackEntry entry)
    {
        string keyPath = entry.Target;

        // Allowlist del TARGET: nunca confiar en la ruta del journal.
        // Acepta la unión de TweakWhitelist (baseline) y las claves extra gobernadas por el catálogo.
        if (!RollbackTargetPolicy.IsAllowedRegistryValue(keyPath, entry.Name, _extraPairs))
        {
            throw Rejected($"Entrada de registro no permitida para rollback: {keyPath} [{entry.Name}]");
        }

        if (entry.ExistedBefore)
        {
            object value = RegistrySnapshot.Deserialize(entry.ValueKind, entry.OriginalValue);
            _registry.SetValue(keyPath, entry.Name, value);
            return $"Valor '{entry.Name}' restaurado.";
        }

        // El valor no existía antes: eliminarlo.
        _registry.DeleteValue(keyPath, entry.Name);

        // Si este intento además CREÓ la clave y quedó vacía, eliminar la clave también.
        if (entry.KeyCreated && _registry.GetValueNames(keyPath).Count == 0 &&
            _registry.GetSubKeyNames(keyPath).Count == 0)
        {
            _registry.DeleteKeyTree(keyPath);
            return $"Valor '{entry.Name}' y clave creada eliminados.";
        }

        return $"Valor '{entry.Name}' eliminado (no existía).";
    }

    // ---- Archivos -------------------------------------------------------

    private string RestoreFile(RollbackEntry entry)
    {
        if (!RollbackTargetPolicy.IsUnderAllowedRoot(entry.Target, _allowedFileRoots))
        {
            throw Rejected("Ruta de archivo no permitida para rollback: " + entry.Target);
        }

        // The backup path must also be under an allowed root, so a backup planted elsewhere cannot
        // be copied over the target.
        if (entry.ExistedBefore &&
            !RollbackTargetPolicy.IsUnderAllowedRoot(entry.OriginalValue, _allowedFileRoots))
        {
            throw Rejected("Copia de seguridad fuera de la carpeta protegida: " + entry.OriginalValue);
        }

        if (!entry.ExistedBefore)
        {
            // El archivo fue creado por la herramienta: eliminarlo.
            if (File.Exists(entry.Target))
            {
                File.Delete(entry.Target);
            }

            return "Archivo creado por la herramienta eliminado.";
        }

        if (string.IsNullOrWhiteSpace(entry.OriginalValue) || !File.Exists(entry.OriginalValue))
        {
            throw new FileNotFoundException("No se encontró la copia de seguridad.", entry.OriginalValue);
        }

        // Overwrite replaces whatever the target holds now with the backup copy.
        File.Copy(entry.OriginalValue, entry.Target, overwrite: true);
        return "Archivo restaurado desde su copia.";
    }

    // ---- Servicios ------------------------------------------------------

    private async Task<string> RestoreServiceAsync(RollbackEntry entry, CancellationToken ct)
    {
        // OriginalValue se normaliza a minúsculas: plano mal formado → "" y se rechaza.
        string startType = (entry.OriginalValue ?? string.Empty).Trim().ToLowerInvariant();

        // Both values are checked against allowlists before they go into the sc.exe arguments, so
        // no spaces or other tokens can get in. An empty start type always fails.
        if (!ServiceName.IsMatch(entry.Target) || !Array.Exists(StartTypes, s => s == startType))
        {
            throw new InvalidOperationException("Servicio o tipo de inicio no válido en el journal.");
        }

        // Nombre y tipo ya validados arriba con ServiceName/StartTypes: sc.exe config
        // nombre start= tipo directo vía IProcessRunner.
        ProcessRunResult result = await _processRunner.RunAsync(
            @"sc.exe", $"config {entry.Target} start= {startType}",
            CommandTimeout, requiresElevation: true, ct);

        // Servicio eliminado del SO: el objetivo YA no existe, así que la reversión ya
        // "está aplicada" de facto. Es OBSOLESCENCIA (resuelta), NO un fallo. Detección
        // por CÓDIGO numérico, nunca por texto. SOLO 1060: no enmascarar denegación,
        // parámetro malformado ni RPC caído.
        if (result.ExitCode == ServiceDoesNotExistExitCode)
        {
            throw new ObsoleteRollbackException(
                $"El servicio '{entry.Target}' ya no existe en este equipo (sc.exe devolvió {ServiceDoesNotExistExitCode}); no hay nada que restaurar.");
        }

        return Require(result, $"Servicio '{entry.Target}' restaurado a '{startType}'.");
    }

    // ---- Energía (powercfg) --------------------------------------------

    private async Task<string> RestorePowerCfgAsync(RollbackEntry entry, CancellationToken ct)
    {
        // Target = "schemeGuid|subGroupGuid|settingGuid" y Value = MAGNITUD original.
        // Se REVALIDA: ni la ruta del journal ni su magnitud se dan por buenas (como ServiceName/StartType).
        string[] parts = entry.Target.Split('|');

        // AC/DC se cierran contra la lista blanca de ValueKind; la magnitud debe ser
        // un uint decimal sin signo.
        bool isAc = string.Equals(entry.ValueKind, "AC", StringComparison.OrdinalIgnoreCase);
        bool isDc = string.Equals(entry.ValueKind, "DC", StringComparison.OrdinalIgnoreCase);

        // Each of the three parts must look like a GUID. NumberStyles.None rejects signs, spaces
        // and hex, so for example "600" passes and "-1" or " 600" are rejected.
        if (parts.Length != 3 || !Array.TrueForAll(parts, p => Guid.IsMatch(p)) || !(isAc || isDc) ||
            !uint.TryParse(entry.OriginalValue, NumberStyles.None, CultureInfo.InvariantCulture, out uint original))
        {
            throw new InvalidOperationException("Entrada powercfg no válida en el journal.");
        }

        string indexSwitch = isAc ? "/setacvalueindex" : "/setdcvalueindex";

        ProcessRunResult result = await _processRunner.RunAsync(
            @"powercfg.exe", $"{indexSwitch} {parts[0]} {parts[1]} {parts[2]} {original}",
            CommandTimeout, requiresElevation: true, ct);
        return Require(result, "Ajuste de energía restaurado.");
    }

    // ---- Tareas programadas ---------------------------------------------

    private async Task<string> RestoreScheduledTaskAsync(RollbackEntry entry, CancellationToken ct)
    {
        // Target = nombre completo de la tarea (puede empezar por "\"), original =
        // estado válido EN EL JOURNAL: enabled|disabled.
        string state = (entry.OriginalValue ?? string.Empty).Trim().ToLowerInvariant();

        // The state is limited to enabled or disabled, and the task path must be valid and not
        // forbidden. The path is placed in double quotes for schtasks.
        if (!ScheduledTaskPath.IsValid(entry.Target) || ScheduledTaskPath.ForbiddenReason(entry.Target) != null ||
            (state != "enabled" && state != "disabled"))
        {
            throw Rejected($"Entrada de tarea programada no permitida para rollback: {entry.Target} ({entry.OriginalValue})");
        }

        string change = state == "enabled" ? "/ENABLE" : "/DISABLE";

        ProcessRunResult result = await _processRunner.RunAsync(
            @"schtasks.exe", $"/Change /TN \"{entry.Target}\" {change}",
            CommandTimeout, requiresElevation: true, ct);
        return Require(result, $"Tarea '{entry.Target}' restaurada a '{state}'.");
    }

    // ---- Propiedades de adaptador de NIC --------------------------------

    private async Task<string> RestoreAdapterPropertyAsync(RollbackEntry entry, CancellationToken ct)
    {
        // Nothing to do counts as success, not as obsolete.
        if (!entry.ExistedBefore)
        {
            // No había configuración previa explícita: no hay nada que restaurar.
            return "La propiedad no existía; no hay nada que restaurar.";
        }

        // Target = nombre de adaptador, Name = keyword, OriginalValue = valor textual.
        // Todo viaja como literal PowerShell; un keyword fuera de la lista blanca se rechaza.
        if (string.IsNullOrWhiteSpace(entry.Name) || !Keyword.IsMatch(entry.Name) ||
            string.IsNullOrWhiteSpace(entry.Target))
        {
            throw new InvalidOperationException("Propiedad de adaptador no válida en el journal.");
        }

        // The keyword is checked against the allowlist, while the adapter name and the value are
        // only quoted as literals.
        string script = "Set-NetAdapterAdvancedProperty -Name " + PowerShellQuoting.QuoteLiteral(entry.Target) +
                        " -RegistryKeyword " + PowerShellQuoting.QuoteLiteral(entry.Name) +
                        " -RegistryValue " + PowerShellQuoting.QuoteLiteral(entry.OriginalValue ?? string.Empty) +
                        " -ErrorAction Stop";

        ProcessRunResult result = await _processRunner.RunPowerShellAsync(script, CommandTimeout, requiresElevation: true, ct);
        return Require(result, $"Propiedad '{entry.Name}' del adaptador restaurada.");
    }

    // ---- Utilidad -------------------------------------------------------

    /// <summary>Excepción de entrada rechazada por política, con rastro WARNING en el log.</summary>
    private static InvalidOperationException Rejected(string message)
    {
        Trace.TraceWarning("Entrada de journal rechazada: " + message);
        return new InvalidOperationException(message);
    }

    /// <summary>
    /// Any unsuccessful result throws, and ExecuteAsync turns it into a failed entry with the exit
    /// code and stderr.
    /// </summary>
    private static string Require(ProcessRunResult result, string okMessage)
    {
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                $"El comando falló (código {result.ExitCode}): {result.StandardError}");
        }

        return okMessage;
    }
}
