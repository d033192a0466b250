/*
 * Enum with three members, Off, IfSigned and Required; an unset value defaults to Off, the zero
 * member.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JaldeZo.Infrastructure.Win32;

namespace JaldeZo.Infrastructure.Update;

public enum AuthenticodePolicy
{
    Off,
    IfSigned,
    Required,
}
