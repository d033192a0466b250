using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Licensing;
using JaldeZo.Core.Models;

namespace JaldeZo.Infrastructure;

/// <summary>
/// Gestiona licencias PRO y freemium de la aplicacion.
/// </summary>
/// <remarks>
/// <para>
/// La verificacion es <b>offline y firmada</b>: la firma de la clave de activacion la comprueba
/// <see cref="ILicenseSignatureVerifier"/>, que solo contiene la clave publica.
/// </para>
/// <para>
/// Tras la firma, <see cref="LicenseTokenValidator"/> valida el payload con el reloj de este
/// servicio (un <see cref="TimeProvider"/> inyectable) y la huella del equipo.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public class AppLicenseService : IAppLicenseService
{
    /// <summary>Licencia gratuita, sin caducidad, devuelta cuando no hay nada utilizable en disco.</summary>
    private static readonly AppLicenseInfo FreeLicense = new() { Tier = LicenseTier.Free };

    private readonly IRegistryAccessor _registry;
    private readonly string _storageFilePath;
    private readonly ILicenseStorageProtector _protector;
    private readonly ILicenseSignatureVerifier _verifier;
    private readonly TimeProvider _time;

    /// <summary>
    /// Licencia ya determinada, para no releer disco ni repetir el ECDSA.
    /// </summary>
    private AppLicenseInfo? _cachedLicense;

    public AppLicenseService(
        IRegistryAccessor registry,
        string? storageFilePath = null,
        ILicenseStorageProtector? protector = null,
        ILicenseSignatureVerifier? verifier = null,
        TimeProvider? timeProvider = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _protector = protector ?? new DpapiLicenseStorageProtector();
        _verifier = verifier ?? new EcdsaLicenseVerifier(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBJyVFHH3mg9lEw4Vxv4LSdpXsP5OBHKi/45bon5KUcQ7jN0cnJR5815xSws0QjmfVHJTIo6h7etcqHL+0bNC8Q==");
        _time = timeProvider ?? TimeProvider.System;
        _storageFilePath = !string.IsNullOrWhiteSpace(storageFilePath)
            ? storageFilePath
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JaldeZo",
                "license.dat");
    }

    /// <inheritdoc />
    public string GetHardwareFingerprint()
    {
        object? machineGuid = _registry.GetValue(@"HKLM\SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        return HardwareFingerprint.FromMachineGuid(machineGuid?.ToString());
    }

    /// <inheritdoc />
    public async Task<AppLicenseInfo> GetCurrentLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Reutiliza la licencia ya determinada para no re-verificar en cada consulta. Una entrada
        // caducada se descarta y se recalcula.
        if (_cachedLicense is { } cached && !HasExpired(cached))
        {
            return cached;
        }

        // Los fallos de E/S al leer el fichero se tratan como transitorios y devuelven la
        // licencia gratuita en lugar de propagar la excepcion.
        try
        {
            var (info, cacheable) = await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);
            // Only non-cacheable failures leave the cache empty; every later call then rereads the
            // file and repeats the signature check.
            _cachedLicense = cacheable ? info : null;
            return info;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // FreeLicense se devuelve sin cachear: en cuanto vuelva a leerse la licencia no se queda enmascarada.
            System.Diagnostics.Trace.TraceWarning("JaldeZo licencia: fallo transitorio al leer license.dat: " + ex.Message);
            return FreeLicense;
        }
    }

    /// <summary>
    /// Indica si la licencia ya ha caducado segun el reloj de este servicio.
    /// </summary>
    private bool HasExpired(AppLicenseInfo info)
    {
        // Expiry is inclusive: a licence expiring exactly now already counts as expired.
        return info.ExpiresAt is { } expiresAt && expiresAt <= _time.GetUtcNow().UtcDateTime;
    }

    /// <summary>
    /// Lee la licencia del disco. El segundo valor indica si el resultado puede cachearse; es
    /// <c>false</c> para los dos motivos de fallo que no deben quedar fijados hasta reiniciar.
    /// </summary>
    private async Task<(AppLicenseInfo Info, bool Cacheable)> LoadFromDiskAsync(CancellationToken ct)
    {
        if (!File.Exists(_storageFilePath))
        {
            // No file is the normal free state, so it is cached; activation replaces the cache
            // directly.
            return (FreeLicense, true);
        }

        byte[] protectedBytes = await File.ReadAllBytesAsync(_storageFilePath, ct).ConfigureAwait(false);
        StoredLicense? stored = TryDecode(protectedBytes);
        if (stored is null || string.IsNullOrWhiteSpace(stored.Token))
        {
            return (FreeLicense, true);
        }

        // The stored last-seen instant is passed in so the validator can compare it with the
        // current clock and detect a clock set backwards.
        Evaluation eval = Evaluate(stored.Token, stored.LastSeenUtc);
        if (eval.Failure != LicenseFailure.None)
        {
            // Se devuelve la licencia gratuita conservando el motivo del fallo para que las
            // vistas muestren que ha pasado.
            return (FreeLicense with { Failure = eval.Failure },
                eval.Failure is not (LicenseFailure.ClockRolledBack or LicenseFailure.LicenseRevoked));
        }

        await RefreshLastSeenAsync(stored, eval.Payload, ct).ConfigureAwait(false);
        return (BuildInfo(eval, stored.ActivatedUtc), true);
    }

    private StoredLicense? TryDecode(byte[] protectedBytes)
    {
        // An empty file is read as no licence rather than passed to Unprotect.
        if (protectedBytes.Length == 0)
        {
            return null;
        }

        try
        {
            var json = _protector.Unprotect(protectedBytes);
            return JsonSerializer.Deserialize<StoredLicense>(Encoding.UTF8.GetString(json));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or JsonException or DecoderFallbackException)
        {
            // Un fichero que no se puede leer se trata como ausente: la aplicacion arranca en
            // gratuita y el usuario puede reactivar.
            System.Diagnostics.Trace.TraceWarning("JaldeZo licencia: license.dat ilegible: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// El instante de referencia se toma una sola vez por evaluacion.
    /// </summary>
    private Evaluation Evaluate(string text, DateTimeOffset? lastSeen)
    {
        LicenseFailure parseFailure = LicenseTokenCodec.TryParse(text, out LicenseToken token);
        if (parseFailure != LicenseFailure.None)
        {
            return new Evaluation(parseFailure, string.Empty, null);
        }

        // The normalized text is what gets stored and shown, so differently formatted copies of
        // one key end up identical on disk.
        string normalized = LicenseTokenCodec.Normalize(text);

        // Antes que cualquier otra condicion: sin una firma correcta no se accede a los campos
        // del payload, de modo que una clave manipulada no puede ni inflar ni estrechar la edicion.
        if (!_verifier.Verify(token.PayloadBytes, token.Signature))
        {
            return new Evaluation(LicenseFailure.InvalidSignature, normalized, null);
        }

        LicenseFailure readFailure = LicenseTokenCodec.TryReadPayload(token.PayloadBytes, out LicenseTokenPayload payload);
        if (readFailure != LicenseFailure.None)
        {
            // Firmado correctamente pero con un payload que no se puede interpretar: no se
            // desbloquea, por un motivo distinto del del token manipulado.
            return new Evaluation(readFailure, normalized, null);
        }

        // An empty fingerprint becomes null in the context, so the validator sees the machine id
        // as unknown rather than as an empty value to compare.
        string fingerprint = GetHardwareFingerprint();
        var context = new LicenseValidationContext(
            _time.GetUtcNow(),
            fingerprint.Length == 0 ? null : fingerprint,
            lastSeen);

        return new Evaluation(LicenseTokenValidator.Validate(payload, context), normalized, payload);
    }

    private AppLicenseInfo BuildInfo(Evaluation eval, DateTimeOffset activatedUtc)
    {
        return new AppLicenseInfo
        {
            Tier = eval.Payload!.Tier,
            LicenseKey = eval.Token,
            HardwareId = eval.Payload.HardwareId is null ? null : GetHardwareFingerprint(),
            ActivatedDate = activatedUtc.UtcDateTime,
            ExpiresAt = eval.Payload.ExpiresAt?.UtcDateTime,
            Customer = eval.Payload.Customer,
            LicenseId = eval.Payload.LicenseId,
        };
    }

    /// <summary>
    /// Renueva el ultimo instante visto, a lo sumo una vez por <see cref="LastSeenRefresh"/>, y
    /// solo para licencias con caducidad: las que no caducan no escriben en disco.
    /// </summary>
    private async Task RefreshLastSeenAsync(StoredLicense stored, LicenseTokenPayload payload, CancellationToken ct)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // With a refresh interval of one hour, a last-seen at 10:00 is rewritten on a start at
        // 11:05 but not at 10:40.
        if (payload.ExpiresAt is null || now - stored.LastSeenUtc < LastSeenRefresh)
        {
            return;
        }

        // Solo se captura la familia concreta que un disco, un cifrado o un bloqueo conocido
        // pueden producir.
        try
        {
            // A failed write only loses the refresh; the licence already evaluated is still
            // returned as valid.
            await PersistAsync(stored with { LastSeenUtc = now }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "JaldeZo licencia: no se pudo actualizar el ultimo instante visto: " + ex.Message);
        }
    }

    private async Task PersistAsync(StoredLicense stored, CancellationToken ct)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(stored);
        byte[] protectedBytes = _protector.Protect(json);
        await AtomicFile.WriteAllBytesAsync(_storageFilePath, protectedBytes, ct).ConfigureAwait(false);
    }

    public async Task<LicenseActivationResult> ActivateLicenseAsync(
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        // A null key is evaluated as an empty string so the codec reports a parse failure instead
        // of throwing; lastSeen is null because a new activation has no earlier instant to
        // compare.
        Evaluation eval = Evaluate(licenseKey ?? string.Empty, lastSeen: null);
        if (eval.Failure != LicenseFailure.None)
        {
            // The fingerprint is passed into the message so the user can quote it when asking for
            // a machine-bound key.
            return Failure(eval.Failure, LicenseMessages.For(eval.Failure, GetHardwareFingerprint()));
        }

        DateTimeOffset activatedUtc = _time.GetUtcNow();
        AppLicenseInfo info = BuildInfo(eval, activatedUtc);

        try
        {
            // Si otro proceso activa a la vez, gana la ultima escritura.
            await PersistAsync(
                new StoredLicense { Token = eval.Token, ActivatedUtc = activatedUtc, LastSeenUtc = activatedUtc },
                cancellationToken).ConfigureAwait(false);

            // The cache is set only after the file is written, so a failed save never leaves an
            // unsaved licence active.
            _cachedLicense = info;
            return new LicenseActivationResult
            {
                Success = true,
                Message = $"¡Licencia {info.Tier} activada exitosamente! Todas las funciones Pro han sido desbloqueadas.",
                License = info,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // A save failure carries LicenseFailure.None because the key itself was valid; only
            // the message tells the cases apart.
            return Failure(LicenseFailure.None, "Error al guardar la activación cifrada: " + ex.Message);
        }
    }

    private static LicenseActivationResult Failure(LicenseFailure failure, string message)
    {
        return new LicenseActivationResult { Success = false, Failure = failure, Message = message };
    }

    public async Task<bool> IsFeatureUnlockedAsync(ProFeature feature, CancellationToken cancellationToken = default)
    {
        AppLicenseInfo license = await GetCurrentLicenseAsync(cancellationToken).ConfigureAwait(false);
        // The feature argument is not looked at: any active licence unlocks every Pro feature.
        return license.IsActive;
    }

    // Ciclo de verificacion del instante de la ultima vez: se renueva a lo sumo una vez por hora en
    // lugar de escribir el fichero cifrado en cada arranque o cambio de licencia.
    private static readonly TimeSpan LastSeenRefresh = TimeSpan.FromHours(1);

    /// <summary>Resultado interno de una evaluacion, con el payload si llego a parsearse.</summary>
    private sealed record Evaluation(LicenseFailure Failure, string Token, LicenseTokenPayload? Payload);
}
