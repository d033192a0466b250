using JaldeZo.Core.Models;

namespace JaldeZo.Infrastructure;

/// <summary>Texto para el usuario de cada motivo por el que una clave de licencia no se acepta.</summary>
public static class LicenseMessages
{
    /// <summary>
    /// Mensaje del motivo; la huella se cita cuando la clave está ligada a otro equipo, para que el
    /// usuario la facilite al pedir una clave nueva (si no se pudo leer, no hay huella que citar).
    /// </summary>
    public static string For(LicenseFailure? failure, string fingerprint) => failure switch
    {
        null or LicenseFailure.None => "La licencia es válida.",
        LicenseFailure.Empty => "No se ha introducido ninguna clave de licencia.",
        LicenseFailure.UnsupportedFormat => "El texto no es una clave de licencia de JaldeZo.",
        LicenseFailure.Malformed => "La clave de licencia está incompleta o dañada. Cópiala de nuevo tal como la recibiste.",
        LicenseFailure.PayloadTooLarge => "La clave de licencia es demasiado larga.",
        LicenseFailure.InvalidSignature => "La firma de la clave de licencia no es válida.",
        LicenseFailure.UnsupportedVersion => "Esta versión de JaldeZo no reconoce el formato de la clave. Actualiza la aplicación.",
        LicenseFailure.WrongMachine => $"La licencia pertenece a otro equipo. Huella de este equipo: {fingerprint}.",
        LicenseFailure.HardwareIdUnavailable => "No se pudo leer la huella de este equipo y la licencia está ligada a un equipo concreto.",
        LicenseFailure.Expired => "La licencia ha caducado.",
        LicenseFailure.IssuedInFuture => "La fecha de emisión de la licencia es posterior a la fecha de este equipo. Revisa el reloj del sistema.",
        LicenseFailure.ClockTampered => "El reloj del equipo está atrasado respecto al último uso de la licencia. Corrige la fecha y la hora.",
        LicenseFailure.LicenseRevoked => "La licencia ha sido revocada.",
        _ => "La licencia no es válida.",
    };
}
