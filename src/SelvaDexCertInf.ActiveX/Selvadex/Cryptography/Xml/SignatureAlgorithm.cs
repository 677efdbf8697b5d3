/*
 * Names the supported digests; each EC value is its RSA value plus family bit 16, e.g. SHA256_EC
 * 17 = 1 | 16.
 */
namespace Selvadex.ActiveX
{
    internal enum SignatureAlgorithm
    {
        SHA1 = 0,
        SHA256 = 1,
        SHA384 = 2,
        SHA512 = 3,
        SHA256_EC = 17,
        SHA384_EC = 18,
        SHA512_EC = 19
    }

    internal enum SignatureAlgorithmFamily
    {
        RSA = 0,
        ECC = 16
    }
}
