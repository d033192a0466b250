using System.Security.Cryptography;
using System.Text;

namespace JaldeZo.Infrastructure;

/// <summary>
/// Huella del equipo que liga una licencia a una máquina: 16 dígitos hexadecimales en grupos
/// de cuatro (<c>XXXX-XXXX-XXXX-XXXX</c>), derivados del MachineGuid de Windows.
/// </summary>
public static class HardwareFingerprint
{
    /// <summary>
    /// Los primeros 8 bytes del SHA-256 del MachineGuid normalizado; cadena vacía si no hay GUID.
    /// </summary>
    public static string FromMachineGuid(string? machineGuid)
    {
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            return string.Empty;
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid.Trim().ToUpperInvariant()));
        string hex = Convert.ToHexString(hash, 0, 8);
        return string.Join('-', hex.Chunk(4).Select(c => new string(c)));
    }
}
