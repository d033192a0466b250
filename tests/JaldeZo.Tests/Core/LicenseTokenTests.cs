/*
 * Checks that the license token codec and validator refuse bad input: malformed text at each parse
 * stage, a signature of the wrong length, and the time, machine and tier rules. One test also runs
 * a payload through serialize, encode, parse and payload read to show the pieces fit together.
 * Each test builds its own token from the Payload helper and the fixed Now.
 */
using JaldeZo.Core.Licensing;
using JaldeZo.Core.Models;

namespace JaldeZo.Tests.Core;

/// <summary>Tokens that must be refused; no token that passes is made.</summary>
public sealed class LicenseTokenTests
{
    /// <summary>
    /// Fixed clock, so the time rules give the same answer on every run; the helper payload is
    /// issued ten days before it and expires twenty days after it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each call makes a new LicenseId, so the round-trip test compares one payload instance with
    /// what is read back.
    /// </summary>
    private static LicenseTokenPayload Payload() => new()
    {
        LicenseId = Guid.NewGuid(),
        Tier = LicenseTier.Monthly,
        HardwareId = "ABCD-EF01-2345-6789",
        IssuedAt = Now.AddDays(-10),
        ExpiresAt = Now.AddDays(20),
    };

    /// <summary>
    /// Covers each parse stage in order. Null, or whitespace around a pair of quotes, is expected
    /// as Empty. An unknown prefix is UnsupportedFormat. A single part after the prefix, or three
    /// parts whose contents do not read, is Malformed. The out token must stay null on every
    /// refusal.
    /// </summary>
    [Theory]
    [InlineData(null, LicenseFailure.Empty)]
    [InlineData("  \"\" ", LicenseFailure.Empty)]
    [InlineData("XYZ1.abc.def", LicenseFailure.UnsupportedFormat)]
    [InlineData("WDF2.onlyonepart", LicenseFailure.Malformed)]
    [InlineData("WDF2.e30.AAAA", LicenseFailure.Malformed)]
    public void MalformedTextIsRefused(string? text, LicenseFailure expected)
    {
        Assert.Equal(expected, LicenseTokenCodec.TryParse(text, out var token));
        Assert.Null(token);
    }

    [Fact]
    public void SignatureOfWrongLengthIsRefusedBeforeAnyCheck()
    {
        // A 63-byte signature, one short of the 64 bytes the round-trip test uses, must give
        // Malformed from the parse step alone.
        var text = LicenseTokenCodec.Encode(LicenseTokenCodec.SerializePayload(Payload()), new byte[63]);

        Assert.Equal(LicenseFailure.Malformed, LicenseTokenCodec.TryParse(text, out _));
    }

    [Fact]
    public void PayloadRoundTripsThroughTheCodec()
    {
        var payload = Payload();
        var text = LicenseTokenCodec.Encode(LicenseTokenCodec.SerializePayload(payload), new byte[64]);

        // A leading space and a trailing newline are added, so parsing is expected to tolerate
        // whitespace around the token.
        Assert.Equal(LicenseFailure.None, LicenseTokenCodec.TryParse(" " + text + "\n", out var token));
        Assert.Equal(LicenseFailure.None, LicenseTokenCodec.TryReadPayload(token!.PayloadBytes, out var read));
        Assert.Equal(payload, read);
    }

    [Fact]
    public void TimeAndMachineRulesRefuse()
    {
        var machine = "abcdef0123456789";
        // An ExpiresAt equal to Now already counts as Expired, so the token is valid only strictly
        // before that instant.
        Assert.Equal(LicenseFailure.Expired,
            LicenseTokenValidator.Validate(Payload() with { ExpiresAt = Now }, new LicenseValidationContext(Now, machine)));
        // A third context value two days after Now, later than the current time, is expected to
        // give ClockRolledBack.
        Assert.Equal(LicenseFailure.ClockRolledBack,
            LicenseTokenValidator.Validate(Payload(), new LicenseValidationContext(Now, machine, Now.AddDays(2))));
        Assert.Equal(LicenseFailure.WrongMachine,
            LicenseTokenValidator.Validate(Payload(), new LicenseValidationContext(Now, "1111222233334444")));
        // A null machine id gives HardwareIdUnavailable rather than WrongMachine.
        Assert.Equal(LicenseFailure.HardwareIdUnavailable,
            LicenseTokenValidator.Validate(Payload(), new LicenseValidationContext(Now, null)));
        Assert.Equal(LicenseFailure.IssuedInFuture,
            LicenseTokenValidator.Validate(Payload() with { IssuedAt = Now.AddDays(2) }, new LicenseValidationContext(Now, machine)));
        // Changing only the tier to Pro is expected to be refused as Malformed, not accepted.
        Assert.Equal(LicenseFailure.Malformed,
            LicenseTokenValidator.Validate(Payload() with { Tier = LicenseTier.Pro }, new LicenseValidationContext(Now, machine)));
    }
}
