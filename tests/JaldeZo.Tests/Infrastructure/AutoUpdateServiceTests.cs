/*
 * Runs AutoUpdateService against an in-memory HttpMessageHandler that serves a version manifest
 * and its detached ECDSA P-256 signature. Each test publishes a manifest signed with the test key
 * or another key, checks for updates from version 1.2.0 and inspects the result. The download test
 * also counts HTTP requests, to prove that refused downloads never reach the network.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Core.Security;
using JaldeZo.Infrastructure;
using JaldeZo.Infrastructure.Update;

namespace JaldeZo.Tests.Infrastructure;

/// <summary>Update checks against a manifest served by an in-memory handler on this machine.</summary>
public sealed class AutoUpdateServiceTests : IDisposable
{
    private const string ManifestUrl = "https://127.0.0.1/jaldezo/version.json";

    /// <summary>
    /// A new key per test instance; only manifests signed with it pass. Its public half reaches the
    /// verifier as base64 SubjectPublicKeyInfo.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly LocalServer _server = new();

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// restartLauncher is null because no test restarts the app. The current version is injected,
    /// so comparisons do not depend on the test assembly's own version.
    /// </summary>
    private AutoUpdateService NewService(string current = "1.2.0") => new(
        new HttpClient(_server),
        new AutoUpdateOptions { ManifestUrl = ManifestUrl },
        new NoSignatureVerifier(),
        new EcdsaManifestVerifier(Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo())),
        restartLauncher: null,
        Version.Parse(current));

    /// <summary>
    /// Serves the manifest, and at the same URL plus ".sig" the base64 of its signature as ASCII.
    /// The signature covers exactly the manifest bytes served.
    /// </summary>
    private void Publish(string version, string url = "https://127.0.0.1/jaldezo/JaldeZo.zip", ECDsa? signer = null)
    {
        byte[] manifest = Encoding.UTF8.GetBytes(
            $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{new string('a', 64)}}","size":2048,"changelog":"Mejoras"}""");
        _server.Files[ManifestUrl] = manifest;
        _server.Files[ManifestUrl + ".sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(EcdsaSignature.Sign(signer ?? _key, manifest)));
    }

    [Fact]
    public async Task NewerSignedManifestOffersTheUpdate()
    {
        Publish("1.3.0");

        var check = await NewService().CheckForUpdatesAsync();

        Assert.False(check.HasError, check.ErrorMessage);
        Assert.True(check.IsUpdateAvailable);
        Assert.Equal(("1.2.0", "1.3.0", 2048L, "Mejoras"), (check.CurrentVersion, check.LatestVersion, check.FileSizeBytes, check.Changelog));
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        Publish("1.2.0");

        var check = await NewService().CheckForUpdatesAsync();

        Assert.False(check.HasError, check.ErrorMessage);
        Assert.False(check.IsUpdateAvailable);
    }

    [Fact]
    public async Task ManifestSignedWithAnotherKeyIsRefused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A valid signature from a key the verifier does not hold must still be refused, even with
        // a higher version.
        Publish("9.0.0", signer: other);

        var check = await NewService().CheckForUpdatesAsync();

        Assert.True(check.HasError);
        Assert.False(check.IsUpdateAvailable);
        // The error text is in Spanish and must name the signature as the cause.
        Assert.Contains("firma", check.ErrorMessage);
    }

    [Fact]
    public async Task DownloadOnlyFromTheCheckedUrlOnAnAllowedHost()
    {
        // The manifest points downloads at a host outside the allowed set.
        Publish("1.3.0", url: "https://downloads.invalid/JaldeZo.zip");
        var service = NewService();
        var check = await service.CheckForUpdatesAsync();

        // A URL other than the one the check returned is refused, with a different exception type
        // from the host refusal below.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.DownloadUpdatePayloadAsync("https://127.0.0.1/otro.zip", new Progress<UpdateDownloadProgress>()));
        // The checked URL itself is then refused because of its host, and LastError names that
        // host.
        await Assert.ThrowsAsync<UpdateSecurityException>(() =>
            service.DownloadUpdatePayloadAsync(check.DownloadUrl, new Progress<UpdateDownloadProgress>()));
        Assert.Contains("downloads.invalid", service.LastError);
        // The two requests are the manifest and its signature, so neither download attempt sent
        // anything.
        Assert.Equal(2, _server.Requests);
    }

    /// <summary>Serves fixed bytes per URL; anything else is a 404.</summary>
    private sealed class LocalServer : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];

        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // Looks up by the full absolute URI string, so another host or an added query string
            // misses and gets a 404.
            return Task.FromResult(Files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class NoSignatureVerifier : ISignatureVerifier
    {
        /// <summary>
        /// Every file reads as unsigned.
        /// </summary>
        public Task<SignatureVerificationResult> VerifyAsync(string filePath, CancellationToken cancellationToken = default) =>
            Task.FromResult(new SignatureVerificationResult(filePath, false, null, null, null, "sin firma"));
    }
}
