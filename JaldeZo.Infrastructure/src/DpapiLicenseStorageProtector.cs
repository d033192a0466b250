using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace JaldeZo.Infrastructure;

/// <summary>
/// Protege la licencia con el DPAPI de la cuenta de usuario: solo esa cuenta, en esta maquina,
/// puede descifrar el fichero. Copiar <c>license.dat</c> a otro equipo lo deja inservible.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="DataProtectionScope.CurrentUser"/> liga el cifrado a la clave maestra del perfil
/// (esta maquina) y a la entropia propia, de forma que otra aplicacion bajo la misma cuenta no
/// descifra el fichero sin conocer tambien la entropia.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class DpapiLicenseStorageProtector : ILicenseStorageProtector
{
    /// <summary>Entropia propia de la aplicacion. Cambiarla invalida las licencias ya guardadas.</summary>
    private static readonly byte[] StorageEntropy = "Selleria-Protection-V1"u8.ToArray();

    public byte[] Protect(byte[] data)
    {
        // Any caller holding the same profile and the same entropy bytes gets the plain data back,
        // so the scope and the entropy together form the whole protection of license.dat.
        return ProtectedData.Protect(data, StorageEntropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] data)
    {
        // Throws CryptographicException for another user, another machine, changed entropy or
        // damaged bytes; AppLicenseService treats that as an absent licence.
        return ProtectedData.Unprotect(data, StorageEntropy, DataProtectionScope.CurrentUser);
    }
}
