/*
 * Defines two byte-array operations, Protect and Unprotect, that callers reach through one
 * swappable implementation.
 */
namespace JaldeZo.Infrastructure;

public interface ILicenseStorageProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
