/*
 * Declares one check of a signature against raw payload bytes, answered as a plain true or false.
 */
namespace JaldeZo.Infrastructure;

public interface ILicenseSignatureVerifier
{
    bool Verify(byte[] payloadBytes, byte[] signature);
}
