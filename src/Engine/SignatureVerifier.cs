/*
 * Checks a signature against the public key in a certificate, either over the raw data, where the
 * key hashes it, or over a digest computed beforehand. The certificate's key algorithm decides
 * whether RSA or ECDSA is used.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DigitalCertificateTester.Engine
{
    internal static class SignatureVerifier
    {
        public static bool VerifyData(X509Certificate2 certificate, byte[] data, byte[] signature, string hashOid, bool pss)
        {
            // Hashes.Get turns the hash OID into the HashInfo whose Algorithm is passed to the
            // key.
            HashInfo h = Hashes.Get(hashOid);
            // The RSA key OID picks RSA, and pss selects PSS padding instead of PKCS #1 v1.5.
            if (certificate.GetKeyAlgorithm() == "1.2.840.113549.1.1.1")
            {
                using (RSA rsa = certificate.GetRSAPublicKey())
                    return rsa.VerifyData(data, signature, h.Algorithm, pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
            }
            // Any other key algorithm is taken to be ECDSA, for which pss is ignored.
            using (ECDsa ecdsa = certificate.GetECDsaPublicKey())
                return ecdsa.VerifyData(data, signature, h.Algorithm);
        }

        public static bool VerifyHash(X509Certificate2 certificate, byte[] digest, byte[] signature, string hashOid, bool pss)
        {
            HashInfo h = Hashes.Get(hashOid);
            if (certificate.GetKeyAlgorithm() == "1.2.840.113549.1.1.1")
            {
                using (RSA rsa = certificate.GetRSAPublicKey())
                    return rsa.VerifyHash(digest, signature, h.Algorithm, pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
            }
            // ECDSA verifies the digest alone, so the hash OID is only resolved and not passed on.
            using (ECDsa ecdsa = certificate.GetECDsaPublicKey())
                return ecdsa.VerifyHash(digest, signature);
        }
    }
}
