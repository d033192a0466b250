/*
 * Checks Authenticode trust for a file through wintrust.dll in two stages. WinVerifyTrust first
 * checks the file's embedded signature. Only when that reports no signature at all does the code
 * look up the file's hash in the system catalogs and run WinVerifyTrust on the matching catalog
 * member. Both stages marshal their input structure into unmanaged memory and share
 * RunWinVerifyTrust for the call, the signer extraction and the close call, and both free their
 * allocations in finally blocks. Signer name, issuer and timestamp are read from the
 * WinVerifyTrust state before that state is closed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using JaldeZo.Infrastructure.Win32;

namespace JaldeZo.Services.Security;

/// <summary>
/// Comprobación Authenticode con wintrust.dll (solo Windows): primero la firma incrustada en el
/// archivo y, si no la tiene, la del catálogo del sistema que lo incluya (así se firman casi todos
/// los ejecutables de Windows).
/// </summary>
internal static class WinTrustNative
{
    /// <summary>
    /// Values written into WINTRUST_DATA: the UI mode, the revocation mode, which union member
    /// pInfo points to, and the verify and close state actions.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint ChoiceCatalog = 2;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint RevocationCheckNone = 0x10;
    private const uint RevocationCheckChainExcludeRoot = 0x80;

    /// <summary>
    /// HRESULTs returned by WinVerifyTrust. TrustNoSignature is the one that triggers the catalog
    /// fallback; the others only choose a message in Describe.
    /// </summary>
    private const int TrustNoSignature = unchecked((int)0x800B0100);
    private const int TrustBadDigest = unchecked((int)0x80096010);
    private const int TrustExplicitDistrust = unchecked((int)0x800B0111);
    private const int CertExpired = unchecked((int)0x800B0101);
    private const int CertUntrustedRoot = unchecked((int)0x800B0109);
    private const int CertChaining = unchecked((int)0x800B010A);
    private const int CertRevoked = unchecked((int)0x800B010C);

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: la directiva Authenticode estándar.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>Catálogos SHA-256 primero; null es SHA-1, el de los catálogos antiguos.</summary>
    private static readonly string?[] CatalogHashAlgorithms = ["SHA256", null];

    /// <summary>Verifica la firma del archivo; los datos del firmante solo se leen si hay firma.</summary>
    public static AuthenticodeNativeResult Verify(string filePath, bool checkRevocation)
    {
        // status carries the raw HRESULT out of the embedded check, so the fallback decision does
        // not depend on message text.
        AuthenticodeNativeResult embedded = VerifyEmbedded(filePath, checkRevocation, out int status);
        // The catalog lookup runs only for files with no embedded signature; a file whose embedded
        // signature is bad is not checked against catalogs. If no catalog lists the file, the
        // embedded "no signature" result is returned.
        return status == TrustNoSignature ? VerifyInCatalog(filePath, checkRevocation) ?? embedded : embedded;
    }

    private static AuthenticodeNativeResult VerifyEmbedded(string filePath, bool checkRevocation, out int status)
    {
        // WINTRUST_FILE_INFO holds a pointer to a UTF-16 path, so the string is copied into
        // unmanaged memory that stays alive until WinVerifyTrust has finished.
        IntPtr path = Marshal.StringToHGlobalUni(filePath);
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // fDeleteOld is false because the newly allocated block holds no earlier structure to
            // release.
            Marshal.StructureToPtr(fileInfo, info, false);
            return RunWinVerifyTrust(ChoiceFile, info, checkRevocation, string.Empty, out status);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(path);
        }
    }

    /// <summary>Null cuando ningún catálogo del sistema contiene el hash del archivo.</summary>
    private static AuthenticodeNativeResult? VerifyInCatalog(string filePath, bool checkRevocation)
    {
        // The first algorithm whose lookup reaches a readable catalog returns a result. Any
        // failing step moves on to the next algorithm.
        foreach (string? algorithm in CatalogHashAlgorithms)
        {
            // If no admin context can be acquired for this algorithm it is skipped, and there is
            // nothing to release.
            if (!CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
            {
                continue;
            }

            // The continue statements inside this try still run the finally, so the admin context
            // is released on every way out of an iteration.
            try
            {
                using SafeFileHandle file = File.OpenHandle(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // 64 bytes is enough for SHA-1 (20) and SHA-256 (32) digests. On success
                // hashLength is updated to the actual size, and the array is trimmed to that
                // length.
                byte[] hash = new byte[64];
                uint hashLength = (uint)hash.Length;
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, file, ref hashLength, hash, 0))
                {
                    continue;
                }

                Array.Resize(ref hash, (int)hashLength);
                IntPtr previous = IntPtr.Zero;
                // previous starts at zero and enumeration is not continued, so only the first
                // catalog that contains the hash is used.
                IntPtr catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, hashLength, 0, ref previous);
                if (catalog == IntPtr.Zero)
                {
                    continue;
                }

                try
                {
                    var catalogInfo = new CatalogInfo { cbStruct = (uint)Marshal.SizeOf<CatalogInfo>() };
                    // If the catalog's file path cannot be read, this algorithm gives no result
                    // and the loop tries the next one.
                    if (CryptCATCatalogInfoFromContext(catalog, ref catalogInfo, 0))
                    {
                        return VerifyCatalogMember(catalogInfo.wszCatalogFile, filePath, admin, hash, checkRevocation);
                    }
                }
                finally
                {
                    // Runs after VerifyCatalogMember has returned, so the catalog context is
                    // released only after the verification that used its file path is complete.
                    CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
                }
            }
            finally
            {
                CryptCATAdminReleaseContext(admin, 0);
            }
        }

        // Null means no catalog, under any of the algorithms, lists the file.
        return null;
    }

    private static AuthenticodeNativeResult VerifyCatalogMember(string catalogFile, string filePath, IntPtr admin, byte[] hash, bool checkRevocation)
    {
        IntPtr catalogPath = Marshal.StringToHGlobalUni(catalogFile);
        // The member tag is the calculated hash written as uppercase hexadecimal text.
        IntPtr memberTag = Marshal.StringToHGlobalUni(Convert.ToHexString(hash));
        IntPtr memberPath = Marshal.StringToHGlobalUni(filePath);
        // The hash is copied into unmanaged memory because the structure holds only a raw pointer
        // to it. The five allocations are freed in reverse order in the finally block.
        IntPtr hashBuffer = Marshal.AllocHGlobal(hash.Length);
        IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustCatalogInfo>());
        try
        {
            Marshal.Copy(hash, 0, hashBuffer, hash.Length);
            var catalogInfo = new WinTrustCatalogInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
                pcwszCatalogFilePath = catalogPath,
                pcwszMemberTag = memberTag,
                pcwszMemberFilePath = memberPath,
                pbCalculatedFileHash = hashBuffer,
                cbCalculatedFileHash = (uint)hash.Length,
                hCatAdmin = admin,
            };
            Marshal.StructureToPtr(catalogInfo, info, false);
            // The catalog stage discards the status. The source suffix marks messages that came
            // from catalog verification.
            return RunWinVerifyTrust(ChoiceCatalog, info, checkRevocation, " (catálogo de Windows)", out _);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(hashBuffer);
            Marshal.FreeHGlobal(memberPath);
            Marshal.FreeHGlobal(memberTag);
            Marshal.FreeHGlobal(catalogPath);
        }
    }

    /// <summary>
    /// Issues the verify call, reads the signer from the provider state, and always issues the
    /// close call, because state data allocated by the verify action stays allocated until a close
    /// action is sent with the same structure.
    /// </summary>
    private static AuthenticodeNativeResult RunWinVerifyTrust(uint unionChoice, IntPtr info, bool checkRevocation, string source, out int status)
    {
        // With revocation off, no revocation checks are made and the provider flag disables them
        // too. With it on, the whole chain is checked, with the root excluded from the chain
        // revocation check.
        var data = new WinTrustData
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
            dwUIChoice = UiNone,
            fdwRevocationChecks = checkRevocation ? RevokeWholeChain : RevokeNone,
            dwUnionChoice = unionChoice,
            pInfo = info,
            dwStateAction = StateActionVerify,
            dwProvFlags = checkRevocation ? RevocationCheckChainExcludeRoot : RevocationCheckNone,
        };

        // The action GUID is copied into a local because WinVerifyTrust takes it by ref.
        Guid action = GenericVerifyV2;
        try
        {
            // INVALID_HANDLE_VALUE as the window handle means no interactive UI. The status is 0
            // for a trusted signature and an HRESULT otherwise.
            status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // With no signature there is no signer to read, so this returns early; the finally
            // block still closes the state.
            if (status is TrustNoSignature)
            {
                return new AuthenticodeNativeResult(false, null, null, null, "El archivo no tiene firma digital");
            }

            (string? signer, string? issuer, DateTime? signingTime) = ReadSigner(data.hWVTStateData);
            // Signer details are read even for a failing status such as an expired certificate, so
            // the result can still name the signer; only status 0 counts as valid.
            return new AuthenticodeNativeResult(status == 0, signer, issuer, signingTime, Describe(status) + source);
        }
        finally
        {
            // data still holds the hWVTStateData from the verify call, so the close releases
            // exactly that state.
            data.dwStateAction = StateActionClose;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
    }

    /// <summary>
    /// Firmante y emisor del certificado de firma. La hora solo se da cuando la firma lleva sello de
    /// tiempo (contrafirma): entonces es la hora a la que Windows la verificó, la del sello.
    /// </summary>
    private static (string? Signer, string? Issuer, DateTime? SigningTime) ReadSigner(IntPtr stateData)
    {
        // Each lookup can yield a null pointer (no state, no provider data, no first signer), and
        // any of them ends with no signer details.
        IntPtr providerData = stateData == IntPtr.Zero ? IntPtr.Zero : WTHelperProvDataFromStateData(stateData);
        IntPtr signerPtr = providerData == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
        if (signerPtr == IntPtr.Zero)
        {
            return (null, null, null);
        }

        // Only the leading fields of CRYPT_PROVIDER_SGNR are copied, up to the counter-signer
        // count, which is all this method reads.
        CryptProviderSigner signer = Marshal.PtrToStructure<CryptProviderSigner>(signerPtr);
        // verifyAsOf is a FILETIME split into two 32-bit halves; shifting the high half left 32
        // bits and OR-ing in the low half rebuilds the 64-bit value. For example, high 1 and low 0
        // give 4,294,967,296 intervals of 100 ns.
        DateTime? signingTime = signer.csCounterSigners > 0
            ? DateTime.FromFileTimeUtc(((long)signer.verifyAsOfHigh << 32) | signer.verifyAsOfLow)
            : null;

        // Index 0 is the first certificate in the signer's chain, the one that made the signature.
        IntPtr providerCert = WTHelperGetProvCertFromChain(signerPtr, 0);
        // CRYPT_PROVIDER_CERT begins with a size field padded to pointer width, followed by the
        // certificate context pointer, hence the offset of IntPtr.Size.
        IntPtr certContext = providerCert == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(providerCert, IntPtr.Size);
        if (certContext == IntPtr.Zero)
        {
            return (null, null, signingTime);
        }

        // GetNameInfo with forIssuer false returns the subject's simple name, and with true the
        // issuer's.
        using var certificate = new X509Certificate2(certContext);
        return (certificate.GetNameInfo(X509NameType.SimpleName, false),
            certificate.GetNameInfo(X509NameType.SimpleName, true),
            signingTime);
    }

    /// <summary>
    /// CertUntrustedRoot and CertChaining share one message, and any code not listed is shown as
    /// eight hexadecimal digits.
    /// </summary>
    private static string Describe(int status) => status switch
    {
        0 => "Firma válida",
        TrustBadDigest => "El archivo se modificó después de firmarse",
        TrustExplicitDistrust => "El firmante está marcado como no fiable",
        CertExpired => "El certificado de firma ha caducado",
        CertRevoked => "El certificado de firma ha sido revocado",
        CertUntrustedRoot or CertChaining => "La cadena de certificados no termina en una raíz de confianza",
        _ => $"Firma no válida (0x{status:X8})",
    };

    /// <summary>
    /// These layouts mirror the native wintrust structures field by field and in order; cbStruct is
    /// set from Marshal.SizeOf so it matches the current pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pInfo;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// hMemberFile and pcCatalogContext stay zero, because the member is identified by its path,
    /// its tag and the precomputed hash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustCatalogInfo
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public IntPtr pcwszCatalogFilePath;
        public IntPtr pcwszMemberTag;
        public IntPtr pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    /// <summary>
    /// Inline buffer of 260 UTF-16 characters that receives the catalog file path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    /// <summary>Principio de CRYPT_PROVIDER_SGNR, hasta el número de contrafirmas.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderSigner
    {
        public uint cbStruct;
        public uint verifyAsOfLow;
        public uint verifyAsOfHigh;
        public uint csCertChain;
        public IntPtr pasCertChain;
        public uint dwSignerType;
        public IntPtr psSigner;
        public uint dwError;
        public uint csCounterSigners;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

    /// <summary>
    /// CharSet.Unicode marshals the algorithm name as UTF-16, and a null name is passed as a null
    /// pointer.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, string? pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, SafeFileHandle hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CatalogInfo psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);
}
