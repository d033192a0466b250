using System;
using System.Linq;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Licensing;

/// <summary>
/// Todo lo que sale de los bytes <b>ya verificados</b> de un <see cref="LicenseToken"/>.
///
/// Separado del parseo a propósito: las pruebas pueden construir
/// <see cref="LicenseTokenPayload"/> directamente sin pasar por base64 ni por
/// serialización.
/// </summary>
public static class LicenseTokenValidator
{
    /// <summary>Margen para relojes que adelantan o no van sincronizados.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);

    /// <summary>Tope del campo opcional <c>customer</c>.</summary>
    public const int MaxCustomerLength = 80;

    /// <summary>
    /// Normaliza la huella para comparar: sin espacios ni guiones y en mayúsculas. Así el
    /// <c>HardwareId</c> puede mostrarse con guiones pero compararse siempre en limpio.
    /// </summary>
    public static string NormalizeHardwareId(string? hardwareId) =>
        string.IsNullOrWhiteSpace(hardwareId)
            ? string.Empty
            : new string(hardwareId.Where(static c => !char.IsWhiteSpace(c) && c != '-').ToArray())
                .ToUpperInvariant();

    /// <param name="payload">Ya deserializado por <see cref="LicenseTokenCodec.TryReadPayload"/>.</param>
    public static LicenseFailure Validate(LicenseTokenPayload payload, LicenseValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(context);
        // The version is checked again because payloads built directly, without TryReadPayload,
        // reach here too.
        if (payload.Version != LicenseTokenPayload.CurrentVersion)
            return LicenseFailure.UnsupportedVersion;

        var shape = ValidateShape(payload);
        return shape != LicenseFailure.None ? shape : ValidateTimeAndMachine(payload, context);
    }

    /// <summary>Campos mal informados: nivel, destinatario o huella con forma no válida.</summary>
    private static LicenseFailure ValidateShape(LicenseTokenPayload payload)
    {
        // Only Monthly and SemiAnnual pass. Any other defined tier is Malformed here even though
        // Classify accepted it.
        if (payload.Tier is not (LicenseTier.Monthly or LicenseTier.SemiAnnual) ||
            (payload.Customer is not null &&
             (payload.Customer.Length > MaxCustomerLength || payload.Customer.Any(char.IsControl))) ||
            (payload.HardwareId is not null && !IsValidHardwareId(payload.HardwareId)))
            return LicenseFailure.Malformed;

        return LicenseFailure.None;
    }

    private static bool IsValidHardwareId(string hardwareId)
    {
        var normalized = NormalizeHardwareId(hardwareId);
        // Exactly 16 hex digits after stripping spaces and dashes. For example,
        // "ABCD-EF01-2345-6789" is valid.
        return normalized.Length == 16 &&
               normalized.All(Uri.IsHexDigit);
    }

    /// <summary>Fecha de emisión, expiración y ligado al equipo.</summary>
    private static LicenseFailure ValidateTimeAndMachine(
        LicenseTokenPayload payload, LicenseValidationContext ctx)
    {
        // The issue date may be up to 24 h ahead of now. For example, with now at 10:00, an iat of
        // 09:00 the next day is still accepted.
        if (payload.IssuedAt > ctx.NowUtc + ClockTolerance) return LicenseFailure.IssuedInFuture;
        // Retroceso del reloj respecto del último uso, solo en licencias que caducan.
        if (payload.ExpiresAt is { } expiresAt)
        {
            // Rollback counts only when the clock is more than 24 h behind the last use. Without a
            // LastSeenUtc this check is skipped.
            if (ctx.LastSeenUtc is { } lastSeen && ctx.NowUtc < lastSeen - ClockTolerance)
                return LicenseFailure.ClockTampered;

            // Expiry is inclusive: a license whose exp equals now is already Expired. No tolerance
            // applies here.
            if (expiresAt <= ctx.NowUtc) return LicenseFailure.Expired;
        }

        return ValidateMachine(payload, ctx);
    }

    /// <summary>Ligado al equipo: sin huella del equipo no se puede comprobar.</summary>
    private static LicenseFailure ValidateMachine(
        LicenseTokenPayload payload, LicenseValidationContext ctx)
    {
        if (payload.HardwareId is null) return LicenseFailure.None; // sin límite de equipos
        
        var machine = NormalizeHardwareId(ctx.MachineHardwareId);
        // A bound license cannot be checked without the machine id, so it is reported separately
        // rather than as WrongMachine.
        if (machine.Length == 0) return LicenseFailure.HardwareIdUnavailable;
        
        return string.Equals(machine, NormalizeHardwareId(payload.HardwareId), StringComparison.Ordinal)
            ? LicenseFailure.None
            : LicenseFailure.WrongMachine;
    }
}
