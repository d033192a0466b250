/*
 * Checks a signed JSON manifest for a newer version, downloads the package it names and installs
 * it next to the running executable. CheckForUpdatesAsync keeps the manifest in _manifest only
 * when its version is newer. DownloadUpdatePayloadAsync and ApplyUpdateAsync both refuse to run
 * without it, so calls must go check, download, apply, and every new check first drops the pending
 * manifest. Downloads land in a fresh attempt directory under the staging root and are hashed
 * against the manifest; apply hashes the file again, extracts it, checks Authenticode, swaps the
 * files and starts the restart helper. Failures surface three ways: as a HasError result on check,
 * as LastError plus a rethrow on download, and as LastError plus false on apply.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Infrastructure.Update;

namespace JaldeZo.Infrastructure;

/// <summary>
/// Comprueba, descarga e instala las actualizaciones de JaldeZo.
/// </summary>
/// <remarks>
/// <para>
/// <b>Manifiesto.</b> <see cref="AutoUpdateOptions.ManifestUrl"/> sirve un JSON UTF-8
/// <c>{"version":"1.5.0","url":"https://…/JaldeZo.zip","sha256":"&lt;64 hex&gt;","size":123,"changelog":"…"}</c>.
/// Su firma va aparte, en la misma URL terminada en <c>.sig</c>: el Base64 de la firma ECDSA P-256/SHA-256
/// (64 bytes, r||s) de los bytes exactos del manifiesto, que comprueba <see cref="IManifestSignatureVerifier"/>
/// mientras <see cref="AutoUpdateOptions.RequireManifestSignature"/> esté activo.
/// </para>
/// <para>
/// <b>Descarga.</b> Solo la URL de la última comprobación, desde el anfitrión del manifiesto o uno de
/// <see cref="AutoUpdateOptions.AllowedDownloadHosts"/>, a un intento nuevo dentro del directorio protegido de
/// <see cref="UpdateStagingDirectory"/>, con tope de tamaño y el SHA-256 del manifiesto.
/// </para>
/// <para>
/// <b>Instalación.</b> Vuelve a comprobar el SHA-256, extrae con <see cref="SafeZipExtractor"/>, comprueba la
/// firma Authenticode de <see cref="AutoUpdateOptions.PayloadExecutableName"/> según
/// <see cref="AutoUpdateOptions.Authenticode"/> (con <see cref="AuthenticodePolicy.IfSigned"/>, un resultado no
/// válido sin firmante se toma como archivo sin firmar), publica los archivos junto al ejecutable con
/// <see cref="PackageSwapper"/> y arranca el ayudante de reinicio; si el ayudante no arranca, se revierte.
/// </para>
/// </remarks>
public sealed class AutoUpdateService : IAutoUpdateService
{
    /// <summary>
    /// Sizes both the FileStream's internal buffer and the read buffer of the download loop.
    /// </summary>
    private const int BufferSize = 81920;

    private readonly HttpClient _http;
    private readonly AutoUpdateOptions _options;
    private readonly ISignatureVerifier _signatureVerifier;
    private readonly IManifestSignatureVerifier _manifestVerifier;
    private readonly IUpdateRestartLauncher _launcher;
    private readonly Version _currentVersion;
    private readonly string _stagingRoot;

    /// <summary>Manifiesto de la última comprobación que encontró una versión nueva.</summary>
    private UpdateManifest? _manifest;

    /// <param name="httpClient">Cliente HTTP; uno propio si es null.</param>
    /// <param name="currentVersion">Versión instalada; la del ensamblado de entrada si es null.</param>
    public AutoUpdateService(
        HttpClient? httpClient,
        AutoUpdateOptions options,
        ISignatureVerifier signatureVerifier,
        IManifestSignatureVerifier? manifestVerifier = null,
        IUpdateRestartLauncher? restartLauncher = null,
        Version? currentVersion = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        // The manifest and download timeouts of the options bound every request, not the client's.
        _http = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _manifestVerifier = manifestVerifier ?? new EcdsaManifestVerifier(UpdateSigningPublicKey.SpkiBase64);
        _launcher = restartLauncher ?? new PowerShellUpdateRestartLauncher();
        // Normalizing turns an undefined build or revision (-1) into 0, so an entry assembly at
        // 1.5 and a manifest at "1.5.0" compare equal instead of 1.5.0 counting as newer.
        _currentVersion = Normalize(currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
        // UpdatesDirectory, when set, replaces the default staging root for download, verification
        // and purging alike.
        _stagingRoot = _options.UpdatesDirectory ?? UpdateStagingDirectory.DefaultRoot;
    }

    /// <inheritdoc />
    public string? LastError { get; private set; }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        // Cleared before fetching, so a failed check or one without a newer version leaves nothing
        // for download or apply to act on.
        _manifest = null;
        string current = Display(_currentVersion);
        try
        {
            (UpdateManifest manifest, Version latest) = await FetchManifestAsync(ct).ConfigureAwait(false);
            // Both sides are normalized, so 1.4.0 against a manifest "1.4.1" is newer, while "1.4"
            // against 1.4.0 is not.
            bool newer = latest > _currentVersion;
            _manifest = newer ? manifest : null;
            return new UpdateCheckResult
            {
                IsUpdateAvailable = newer,
                CurrentVersion = current,
                LatestVersion = Display(latest),
                DownloadUrl = manifest.Url!,
                Changelog = manifest.Changelog ?? string.Empty,
                FileSizeBytes = manifest.Size,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or UpdateSecurityException or InvalidDataException
            or JsonException or TimeoutException or InvalidOperationException or FormatException or NotSupportedException)
        {
            // Only the listed exception types become error results; caller cancellation and any
            // other type propagate to the caller.
            return new UpdateCheckResult { HasError = true, ErrorMessage = ex.Message, CurrentVersion = current };
        }
    }

    /// <inheritdoc />
    public async Task<string> DownloadUpdatePayloadAsync(
        string downloadUrl, IProgress<UpdateDownloadProgress> progress, CancellationToken ct = default)
    {
        LastError = null;
        try
        {
            return await DownloadCoreAsync(downloadUrl, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure except cancellation is recorded and then rethrown, as the interface
            // requires of downloads.
            LastError = ex.Message;
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> ApplyUpdateAsync(string payloadPath, string currentExecutablePath, CancellationToken ct = default)
    {
        LastError = null;
        try
        {
            return await ApplyCoreAsync(payloadPath, currentExecutablePath, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is UpdateSecurityException or IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or PlatformNotSupportedException)
        {
            // Swap and helper failures set LastError themselves and return false; this catch
            // covers the listed exception types, and any other type escapes.
            LastError = ex.Message;
            return false;
        }
    }

    private async Task<(UpdateManifest Manifest, Version Latest)> FetchManifestAsync(CancellationToken ct)
    {
        string url = string.IsNullOrWhiteSpace(_options.ManifestUrl)
            ? throw new InvalidOperationException("No hay una URL de manifiesto de actualizaciones configurada.")
            : _options.ManifestUrl;

        using CancellationTokenSource limit = Limit(_options.ManifestTimeout, ct);
        // One linked source bounds the manifest and signature requests together, so
        // ManifestTimeout covers both; the caller's token goes to TimedAsync so it can tell a
        // timeout from a caller cancel.
        byte[] bytes = await TimedAsync(() => _http.GetByteArrayAsync(url, limit.Token), ct).ConfigureAwait(false);

        if (_options.RequireManifestSignature)
        {
            // The .sig body is read as text and trimmed before decoding, so a trailing newline
            // does not break the Base64.
            string signature = await TimedAsync(() => _http.GetStringAsync(url + ".sig", limit.Token), ct).ConfigureAwait(false);
            // An unconfigured verifier, undecodable Base64 or a failed check all raise the same
            // exception, and the signature covers the raw bytes that are deserialized next.
            if (!_manifestVerifier.IsConfigured || !TryFromBase64(signature.Trim(), out byte[] raw)
                || !_manifestVerifier.Verify(bytes, raw))
            {
                throw new UpdateSecurityException("La firma del manifiesto de actualización no es válida.");
            }
        }

        // Size is not validated and defaults to 0 when absent; Changelog is optional.
        UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(bytes);
        if (manifest is null || !Version.TryParse(manifest.Version, out Version? latest)
            || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out _) || !UpdateHashVerifier.IsValidSha256(manifest.Sha256))
        {
            throw new InvalidDataException("El manifiesto de actualización no es válido.");
        }

        return (manifest, Normalize(latest));
    }

    private async Task<string> DownloadCoreAsync(string downloadUrl, IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
    {
        // The URL must match the stored manifest's Url exactly, using ordinal string equality.
        UpdateManifest manifest = _manifest is { } m && m.Url == downloadUrl
            ? m
            : throw new InvalidOperationException("La descarga no corresponde a la última comprobación de actualizaciones.");

        var uri = new Uri(downloadUrl);
        // The ManifestUrl is used with the null-forgiving operator because a stored manifest
        // implies a check that read it; host comparison ignores case.
        var manifestHost = new Uri(_options.ManifestUrl!).Host;
        if (!string.Equals(uri.Host, manifestHost, StringComparison.OrdinalIgnoreCase)
            && !_options.AllowedDownloadHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException($"El servidor de descarga '{uri.Host}' no está permitido.");
        }

        // Each download gets a new GUID-named attempt directory, so FileMode.CreateNew in the copy
        // does not meet an existing file.
        string file = Path.Combine(CreateAttemptDirectory(), "package.zip");
        using CancellationTokenSource limit = Limit(_options.DownloadTimeout, ct);
        // CopyToFileAsync returns bool only to fit TimedAsync's Task<T> shape; DownloadTimeout
        // bounds the whole body copy because the limited token reaches every read.
        await TimedAsync(() => CopyToFileAsync(uri, file, manifest.Size, progress, limit.Token), ct).ConfigureAwait(false);

        // Hashing gets the caller's token, not the limited one, so DownloadTimeout does not cover
        // it.
        await UpdateHashVerifier.VerifyFileAsync(file, manifest.Sha256!, ct).ConfigureAwait(false);
        // The loop may stop short of 100 when the size is wrong or unknown, so a final 100 is
        // reported after verification.
        progress?.Report(new UpdateDownloadProgress(100, "Descarga verificada."));
        return file;
    }

    private async Task<bool> CopyToFileAsync(
        Uri uri, string file, long announcedSize, IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Content-Length wins over the manifest size; when both are zero or less, no progress is
        // reported during the copy.
        long total = response.Content.Headers.ContentLength ?? announcedSize;

        await using Stream input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using FileStream output = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        byte[] buffer = new byte[BufferSize];
        long written = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The cap counts the bytes actually received, not the size the server announces.
            written += read;
            // The check runs before writing, so the chunk that crosses MaxDownloadBytes is never
            // written and the file stays within the cap.
            if (written > _options.MaxDownloadBytes)
            {
                throw new UpdateSecurityException("El paquete de actualización supera el tamaño máximo permitido.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            if (total > 0)
            {
                // With 5,242,880 of 10,485,760 bytes written, this reports 50 and "5.0 MB";
                // Math.Min keeps it at 100 when more arrives than announced.
                progress?.Report(new UpdateDownloadProgress(
                    Math.Min(100, written * 100.0 / total), $"Descargando… {written / 1048576.0:F1} MB"));
            }
        }

        return true;
    }

    private string CreateAttemptDirectory()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Las actualizaciones solo se instalan en Windows.");
        }

        // The root is secured first, then attempts older than one day (UTC) are purged before the
        // new one is created.
        UpdateStagingDirectory.EnsureSecure(_stagingRoot);
        UpdateStagingDirectory.PurgeStaleAttempts(_stagingRoot, DateTime.UtcNow.AddDays(-1));
        string attempt = Path.Combine(_stagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(attempt);
        return attempt;
    }

    private async Task<bool> ApplyCoreAsync(string payloadPath, string currentExecutablePath, CancellationToken ct)
    {
        UpdateManifest manifest = _manifest
            ?? throw new InvalidOperationException("No hay una actualización comprobada que instalar.");
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Las actualizaciones solo se instalan en Windows.");
        }

        // The staging root is verified and the hash recomputed because the payload file may have
        // changed since its download.
        UpdateStagingDirectory.Verify(_stagingRoot);
        await UpdateHashVerifier.VerifyFileAsync(payloadPath, manifest.Sha256!, ct).ConfigureAwait(false);

        // The attempt directory is the payload's parent; extraction goes to its "package"
        // subfolder and the helper later receives the attempt path.
        string attempt = Path.GetDirectoryName(Path.GetFullPath(payloadPath))!;
        string extractDir = Path.Combine(attempt, "package");
        IReadOnlyList<ExtractedFile> extracted;
        await using (FileStream zip = File.OpenRead(payloadPath))
        {
            // MaxUncompressedBytes bounds the extraction, and the zip stream is closed before
            // signature checking and swapping start.
            extracted = await SafeZipExtractor.ExtractAsync(zip, extractDir, _options.MaxUncompressedBytes, ct).ConfigureAwait(false);
        }

        await CheckAuthenticodeAsync(extracted, ct).ConfigureAwait(false);

        string installDir = Path.GetDirectoryName(Path.GetFullPath(currentExecutablePath))!;
        // A writable install directory only produces a trace warning; the install still proceeds.
        if (InstallDirectoryAudit.GrantsWriteToNonAdmins(installDir))
        {
            Trace.TraceWarning(InstallDirectoryAudit.BuildWarning(installDir));
        }

        // Each file keeps its path relative to the extraction folder, so package\sub\a.dll becomes
        // installDir\sub\a.dll, carrying its extraction hash.
        PackageFile[] files = extracted
            .Select(f => new PackageFile(f.Path, Path.Combine(installDir, Path.GetRelativePath(extractDir, f.Path)), f.Sha256))
            .ToArray();
        // Target subdirectories must exist before the swap moves files into them.
        foreach (PackageFile file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Target)!);
        }

        PackageSwapResult swap = await PackageSwapper.SwapAsync(files, ct).ConfigureAwait(false);
        if (!swap.Success)
        {
            LastError = swap.Error;
            return false;
        }

        // Null backup entries are dropped before the list is passed to the helper.
        string[] backups = swap.Backups.OfType<string>().ToArray();
        // The helper receives this process id, the executable path, the backups and the attempt
        // directory.
        if (!_launcher.TryStart(Environment.ProcessId, currentExecutablePath, backups, attempt, out string? error))
        {
            // Without the helper nobody restarts the program, so the old version is put back.
            PackageSwapper.Rollback(swap.Swapped);
            LastError = error;
            return false;
        }

        return true;
    }

    private async Task CheckAuthenticodeAsync(IReadOnlyList<ExtractedFile> files, CancellationToken ct)
    {
        // With Off, not even the presence of the executable is checked.
        if (_options.Authenticode == AuthenticodePolicy.Off)
        {
            return;
        }

        // Only the file name is compared, ignoring case, so the first match at any depth of the
        // package is the one verified.
        ExtractedFile executable = files.FirstOrDefault(f =>
                string.Equals(Path.GetFileName(f.Path), _options.PayloadExecutableName, StringComparison.OrdinalIgnoreCase))
            ?? throw new UpdateSecurityException($"El paquete no contiene {_options.PayloadExecutableName}.");

        SignatureVerificationResult result = await _signatureVerifier
            .VerifyAsync(executable.Path, _options.CheckRevocation, ct).ConfigureAwait(false);
        // A valid result always passes; an invalid one with a signer always throws; an invalid one
        // without a signer passes only under IfSigned.
        bool unsigned = !result.IsValid && result.SignerName is null;
        if (!result.IsValid && !(unsigned && _options.Authenticode == AuthenticodePolicy.IfSigned))
        {
            throw new UpdateSecurityException(
                "La firma Authenticode del ejecutable actualizado no es válida: " + result.StatusMessage);
        }
    }

    private static CancellationTokenSource Limit(TimeSpan timeout, CancellationToken ct)
    {
        // Linked to the caller's token so either cancels it; the caller owns and must dispose the
        // source.
        CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        return limit;
    }

    /// <summary>Un corte por tiempo se informa como tal; la cancelación del llamador se propaga.</summary>
    private static async Task<T> TimedAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Because of the filter, only a cancel the caller did not ask for becomes a
            // TimeoutException, which the check turns into an error result.
            throw new TimeoutException("El servidor de actualizaciones no respondió a tiempo.");
        }
    }

    private static bool TryFromBase64(string text, out byte[] data)
    {
        // Base64 decodes to fewer bytes than its character count, so the text length is a large
        // enough buffer; on failure the array is emptied.
        data = new byte[text.Length];
        bool ok = Convert.TryFromBase64String(text, data, out int written);
        data = data[..(ok ? written : 0)];
        return ok;
    }

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string Display(Version v) => v.Revision > 0 ? v.ToString() : v.ToString(3);

    private sealed record UpdateManifest
    {
        [JsonPropertyName("version")] public string? Version { get; init; }
        [JsonPropertyName("url")] public string? Url { get; init; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
        [JsonPropertyName("size")] public long Size { get; init; }
        [JsonPropertyName("changelog")] public string? Changelog { get; init; }
    }
}
