using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Almacén JSON del estado pendiente de Super Boost.
/// <para>
/// Todo el I/O es síncrono y se serializa con un lock. Cada guardado va a un archivo temporal único que solo
/// reemplaza al canónico una vez escrito por completo (sin colisión, sin corromper la copia previa). La carpeta
/// (<c>%ProgramData%\JaldeZo</c>) se asegura a ACL estricta y la carga asegura la ACL del archivo antes de
/// confiar en el contenido.
/// </para>
/// </summary>
public sealed class SuperBoostStateFile : ISuperBoostStateStore
{
    public const string FileName = "superboost-state.json";

    /// <summary>Tope de tamaño: un estado legítimo ocupa unos pocos KB; por encima se aparta.</summary>
    internal const int MaxFileBytes = 256 * 1024;

    /// <summary>
    /// Enums are written by name, so a renumbered enum member never silently changes meaning in an
    /// existing file; camelCase must match the "schemaVersion" lookup in ReadSchemaVersion.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly IProtectedStateStore? _protector;
    private readonly Func<DateTime> _clock;
    private readonly object _lock = new();

    public SuperBoostStateFile(string? path = null, IProtectedStateStore? protector = null, Func<DateTime>? clock = null)
    {
        _path = path ?? DefaultPath();
        _protector = protector;
        // The clock is injectable only so quarantine file names are predictable in tests; the
        // default is UTC.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string Path => _path;

    /// <summary>Ruta por defecto en la carpeta ProgramData común.</summary>
    public static string DefaultPath() => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "JaldeZo",
        FileName);

    /// <summary>
    /// Gancho de pruebas: se invoca con la ruta del archivo temporal JUSTO antes del reemplazo (simula una
    /// caída del proceso entre la escritura y el reemplazo).
    /// </summary>
    internal Action<string>? BeforeReplaceHook { get; set; }

    public bool TrySave(SuperBoostPersistedState state, out string? error)
    {
        lock (_lock)
        {
            string? tmp = null;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_path)!;
                if (_protector is not null && !_protector.EnsureDirectorySecure(dir))
                    throw new IOException("No se pudo asegurar la ACL de la carpeta de estado: " + dir);
                Directory.CreateDirectory(dir); // idempotente

                // A fresh GUID per save means two saves never share a temp file, and a leftover
                // temp from a crash is never reused.
                tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N"); // único: sin colisión con otra carrera
                File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json), new UTF8Encoding(false));
                // Runs after the temp is fully written but before the replace, so a throwing hook
                // leaves the previous canonical file untouched.
                BeforeReplaceHook?.Invoke(tmp);
                ReplaceAtomically(tmp);
                // Cleared right after the replace so the finally block does not delete what is now
                // the canonical file.
                tmp = null; // ya es el archivo canónico, no hay temporal que borrar
                // The ACL is applied after the replace because File.Replace or File.Move can leave
                // the destination with the temp file's permissions; its result is ignored because
                // the data is already saved.
                _protector?.EnsureFileSecure(_path);
                error = null;
                return true;
            }
            // Solo la E/S legítima (incluida una ACL no soportada) degrada a `false` —el llamador conserva la
            // transacción en memoria para reintentar. Un NRE/ObjectDisposed real SE propaga (no se enmascara como
            // "estado no guardado") y el `finally` limpia el temporal en ambos casos.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                OptimizerTrace.Error("SuperBoostStateFile", "No se pudo guardar el estado de Super Boost", ex);
                error = ex.Message;
                return false;
            }
            finally
            {
                // Runs on success, on a handled I/O error and on a propagated exception; tmp is
                // null only once the replace succeeded.
                TryDeleteQuietly(tmp); // limpia el temporal si el guardado no llegó a un reemplazo válido
            }
        }
    }

    public SuperBoostStateLoadResult Load()
    {
        lock (_lock)
        {
            try
            {
                // A missing file is the normal state with no pending boost, so it is not
                // quarantined.
                if (!File.Exists(_path)) return new SuperBoostStateLoadResult(SuperBoostStateLoadStatus.NotFound, null, null);
                // Antes de confiar en el contenido se asegura la ACL del archivo.
                if (_protector is not null && !_protector.EnsureFileSecure(_path))
                    return new SuperBoostStateLoadResult(SuperBoostStateLoadStatus.Untrusted, null, "No se pudo asegurar la ACL del archivo de estado; no se confia en su contenido.");
                return ReadAndValidate();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                OptimizerTrace.Error("SuperBoostStateFile", "No se pudo leer el estado de Super Boost", ex);
                // A read failure is reported as Untrusted and the file is left in place, unlike
                // content errors, which are quarantined.
                return new SuperBoostStateLoadResult(SuperBoostStateLoadStatus.Untrusted, null, ex.Message);
            }
        }
    }

    public bool Delete()
    {
        lock (_lock)
        {
            try { File.Delete(_path); return true; } // idempotente: si no existe, true
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                OptimizerTrace.Error("SuperBoostStateFile", "No se pudo borrar el estado de Super Boost", ex);
                return false;
            }
        }
    }

    private SuperBoostStateLoadResult ReadAndValidate()
    {
        // The size is checked before reading so an oversized file is never loaded into memory;
        // exactly 262144 bytes is still accepted.
        if (new FileInfo(_path).Length > MaxFileBytes)
            return Quarantine(SuperBoostStateLoadStatus.Corrupt, $"El archivo supera el maximo permitido ({MaxFileBytes} bytes).");

        var text = File.ReadAllText(_path, Encoding.UTF8);
        var version = ReadSchemaVersion(text);
        // This covers non-JSON text, a non-object root, a missing property, and a non-integer or
        // out-of-range schemaVersion.
        if (version is null) return Quarantine(SuperBoostStateLoadStatus.Corrupt, "JSON ilegible o sin version de esquema.");
        // A known but different version gets its own status so callers can tell a newer format
        // apart from damage.
        if (version != SuperBoostPersistedState.CurrentSchemaVersion)
            return Quarantine(SuperBoostStateLoadStatus.UnsupportedSchema, $"Version de esquema desconocida: {version}.");

        return Deserialize(text);
    }

    private SuperBoostStateLoadResult Deserialize(string text)
    {
        SuperBoostPersistedState? state;
        try { state = JsonSerializer.Deserialize<SuperBoostPersistedState>(text, Json); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return Quarantine(SuperBoostStateLoadStatus.Corrupt, "Contenido invalido: " + ex.Message);
        }

        // The literal JSON "null" deserializes to null and lands here.
        if (state is null) return Quarantine(SuperBoostStateLoadStatus.Corrupt, "El archivo esta vacio.");
        if (!SuperBoostStateValidator.TryValidate(state, out var error))
            return Quarantine(SuperBoostStateLoadStatus.Corrupt, error);

        return new SuperBoostStateLoadResult(SuperBoostStateLoadStatus.Loaded, state, null);
    }

    private static int? ReadSchemaVersion(string text)
    {
        // schemaVersion se localiza en el documento crudo para reconocer formatos futuros (que cambian de forma)
        // sin intentar mapearlos.
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("schemaVersion", out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var version))
                return version;
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Aparta el estado ilegible/no soportado a <c>.corrupt-yyyyMMddTHHmmssfff</c> (con un sufijo aleatorio si
    /// colisiona) para que el siguiente arranque empiece limpio y el archivo malo quede disponible para
    /// diagnóstico.
    /// </summary>
    // Si el apartado falla (archivo bloqueado/ACL), el archivo SIGUE en su sitio: se registra el error y se devuelve
    // igualmente el resultado con su estado, en lugar de propagar la excepción.
    private SuperBoostStateLoadResult Quarantine(SuperBoostStateLoadStatus status, string? detail)
    {
        // Millisecond precision, for example ".corrupt-20240131T094501123"; the suffix below
        // covers two quarantines within the same millisecond.
        var target = _path + ".corrupt-" + _clock().ToString("yyyyMMddTHHmmssfff");
        // Only six hex characters of the GUID are kept, which is enough for a rare collision and
        // keeps the name short.
        if (File.Exists(target)) target += "-" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            File.Move(_path, target);
            OptimizerTrace.Warn("SuperBoostStateFile", $"Estado de Super Boost apartado en '{target}': {detail}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            OptimizerTrace.Error("SuperBoostStateFile", "No se pudo apartar el estado invalido", ex);
        }
        // The status is returned even if the move failed, so the caller never treats rejected
        // content as loaded.
        return new SuperBoostStateLoadResult(status, null, detail);
    }

    // File.Replace exige que el destino exista; si no, basta un move.
    private void ReplaceAtomically(string tmp)
    {
        // The null backup name means no backup copy is kept.
        if (File.Exists(_path)) File.Replace(tmp, _path, destinationBackupFileName: null!);
        else File.Move(tmp, _path);
    }

    private static void TryDeleteQuietly(string? tmp)
    {
        if (tmp is null) return;
        try { File.Delete(tmp); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { OptimizerTrace.Warn("SuperBoostStateFile", $"No se pudo borrar el temporal '{tmp}'", ex); }
    }
}
