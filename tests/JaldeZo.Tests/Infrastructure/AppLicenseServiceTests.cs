/*
 * Exercises AppLicenseService against a FakeRegistry holding a MachineGuid, a licence file under a
 * unique temporary folder and a protector that returns data unchanged. The tests cover the free
 * state when no file exists, and refusal of bad keys without writing the file. They also check how
 * stored licences that are tampered with or unreadable are read. Finally they check the shape and
 * stability of the hardware fingerprint derived from the registry value.
 */
using JaldeZo.Core.Licensing;
using JaldeZo.Core.Models;
using JaldeZo.Infrastructure;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Infrastructure;

/// <summary>The free user behind the check: no key that passes is made.</summary>
public sealed class AppLicenseServiceTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps tests from seeing each other's licence file. The
    /// folder exists only once something writes there, which is why Dispose checks for it.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "jaldezo-lic-" + Guid.NewGuid().ToString("N"), "license.dat");
    private readonly FakeRegistry _registry = new();

    /// <summary>
    /// The fingerprint is derived from this registry value, so it must be set before any service is
    /// created.
    /// </summary>
    public AppLicenseServiceTests() =>
        _registry.SetValue(@"HKLM\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "0b7e2f1c-5d3a-4e8b-9c21-7f6a5b4c3d2e");

    public void Dispose()
    {
        if (Directory.Exists(Path.GetDirectoryName(_path)))
            Directory.Delete(Path.GetDirectoryName(_path)!, recursive: true);
    }

    private AppLicenseService NewService() => new(_registry, _path, new PlainProtector());

    /// <summary>
    /// Encodes a well-formed token whose 64 signature bytes are all zero. The tests expect it to be
    /// rejected as InvalidSignature.
    /// </summary>
    private static string ZeroSignedToken() => LicenseTokenCodec.Encode(
        LicenseTokenCodec.SerializePayload(new LicenseTokenPayload
        {
            LicenseId = Guid.NewGuid(), Tier = LicenseTier.Monthly, IssuedAt = DateTimeOffset.UtcNow.AddDays(-1),
        }),
        new byte[64]);

    [Fact]
    public async Task NoLicenceFileIsTheFreeStateWithNoFailure()
    {
        var service = NewService();

        var license = await service.GetCurrentLicenseAsync();

        Assert.Equal(LicenseTier.Free, license.Tier);
        Assert.False(license.IsActive);
        Assert.Null(license.Failure);
        Assert.False(await service.IsFeatureUnlockedAsync(ProFeature.Pro));
    }

    [Theory]
    [InlineData("", LicenseFailure.Empty)]
    [InlineData("ABCD-1234-EFGH", LicenseFailure.UnsupportedFormat)]
    [InlineData("WDF2.e30", LicenseFailure.Malformed)]
    [InlineData(null, LicenseFailure.InvalidSignature)]
    public async Task BadKeysAreRefusedAndNothingIsStored(string? key, LicenseFailure expected)
    {
        var service = NewService();

        var result = await service.ActivateLicenseAsync(key ?? ZeroSignedToken());

        Assert.False(result.Success);
        Assert.Equal(expected, result.Failure);
        // The message must be exactly what LicenseMessages gives for that failure and this
        // machine's fingerprint.
        Assert.Equal(LicenseMessages.For(expected, service.GetHardwareFingerprint()), result.Message);
        // A refused key must leave no licence file behind.
        Assert.False(File.Exists(_path));
        Assert.False((await service.GetCurrentLicenseAsync()).IsActive);
    }

    [Fact]
    public async Task StoredTamperedOrUnreadableLicenceReadsAsFree()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A stored token with a bad signature reports why it failed. An unparsable file reads as
        // free with no failure at all.
        await File.WriteAllTextAsync(_path, "{\"Token\":\"" + ZeroSignedToken() + "\",\"ActivatedUtc\":\"2026-01-01T00:00:00Z\",\"LastSeenUtc\":\"2026-01-01T00:00:00Z\"}");
        var tampered = await NewService().GetCurrentLicenseAsync();
        Assert.False(tampered.IsActive);
        Assert.Equal(LicenseFailure.InvalidSignature, tampered.Failure);

        await File.WriteAllTextAsync(_path, "no es json");
        var unreadable = await NewService().GetCurrentLicenseAsync();
        Assert.False(unreadable.IsActive);
        Assert.Null(unreadable.Failure);
    }

    [Fact]
    public void FingerprintHasTheShapeBoundLicencesDemand()
    {
        string fingerprint = NewService().GetHardwareFingerprint();

        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", fingerprint);
        Assert.Equal(fingerprint, NewService().GetHardwareFingerprint());
        // Blank input yields an empty fingerprint rather than a hash of whitespace.
        Assert.Equal(string.Empty, HardwareFingerprint.FromMachineGuid("  "));
    }

    /// <summary>Stands in for DPAPI, which does not exist off Windows.</summary>
    private sealed class PlainProtector : ILicenseStorageProtector
    {
        public byte[] Protect(byte[] data) => data;

        public byte[] Unprotect(byte[] data) => data;
    }
}
