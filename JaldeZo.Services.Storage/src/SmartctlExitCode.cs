using JaldeZo.Core.Models;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Decodifica el código de salida de smartctl, que es una máscara de bits: 0-1 el comando no pudo
/// ejecutarse, 3 SMART informa «DISK FAILING», 4 atributos prefail en o bajo su umbral, 5-7
/// atributos que lo estuvieron en el pasado y errores en los registros de error o de autotest.
/// </summary>
internal static class SmartctlExitCode
{
    private const int CommandLineError = 1 << 0;
    private const int DeviceOpenFailed = 1 << 1;
    private const int DiskFailing = 1 << 3;
    private const int PrefailBelowThreshold = 1 << 4;
    private const int PastOrLoggedErrors = (1 << 5) | (1 << 6) | (1 << 7);

    /// <summary>True cuando smartctl no llegó a leer el dispositivo (bits 0-1).</summary>
    public static bool CommandFailed(int exitCode) => (exitCode & (CommandLineError | DeviceOpenFailed)) != 0;

    /// <summary>
    /// Salud mínima que imponen los bits de estado, o null si no hay ninguno: «DISK FAILING» o un
    /// atributo prefail en su umbral es Critical, como en <see cref="DriveHealthCalculator"/>; los
    /// errores pasados o registrados son Caution.
    /// </summary>
    public static DriveHealthStatus? MinimumHealth(int exitCode)
    {
        if (CommandFailed(exitCode))
        {
            return null;
        }

        if ((exitCode & (DiskFailing | PrefailBelowThreshold)) != 0)
        {
            return DriveHealthStatus.Critical;
        }

        return (exitCode & PastOrLoggedErrors) != 0 ? DriveHealthStatus.Caution : null;
    }

    /// <summary>El peor de los dos estados; un estado conocido pesa más que Unknown.</summary>
    public static DriveHealthStatus Worse(DriveHealthStatus a, DriveHealthStatus b) => Severity(a) >= Severity(b) ? a : b;

    // Los valores de Core van de Healthy a Failed en orden de gravedad.
    private static int Severity(DriveHealthStatus status) => status == DriveHealthStatus.Unknown ? -1 : (int)status;
}
