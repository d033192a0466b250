/*
 * Holds a second public key text constant, distinct from the license key value, that is compiled
 * into every caller using it.
 */
namespace JaldeZo.Infrastructure.Update;

public static class UpdateSigningPublicKey
{
    public const string SpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPIrm5mMbPyNJqFj9100rW20p1IZJiISnnITeG4Pj/xYTeBWVIvEZaQHm86Y15b79+72Nf6lYEVm6ODYfruqjUA==";
}
