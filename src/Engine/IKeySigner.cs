using System;
using System.Security.Cryptography.X509Certificates;

namespace DigitalCertificateTester.Engine
{
    /// <summary>
    /// A private key opened for signing, whatever holds it (a Windows provider or a PKCS#11
    /// device), with the certificate whose public key verifies its signatures.
    /// </summary>
    internal interface IKeySigner : IDisposable
    {
        X509Certificate2 Certificate { get; }
        bool IsEc { get; }
        string KeyDescription { get; }

        /// <summary>Hashes the data with the given hash and signs it.</summary>
        byte[] SignData(byte[] data, string hashOid);

        /// <summary>Signs a digest computed beforehand with the given hash.</summary>
        byte[] SignHash(byte[] digest, string hashOid);
    }
}
