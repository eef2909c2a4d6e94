using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DigitalCertificateTester.Diagnostics;

namespace DigitalCertificateTester.Engine
{
    /// <summary>
    /// Self-test support. Builds a certificate whose key provider information
    /// points at a provider and container that do not exist, so the normal
    /// signing pipeline can be run against a certificate with a broken key.
    /// </summary>
    internal static class Simulation
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint propertyId, uint dwFlags, IntPtr pvData); // CERT_KEY_PROV_INFO_PROP_ID

        /// <summary>Creates a certificate whose key provider does not exist.</summary>
        /// <param name="spec">Provider kind ("KSP" or another), provider name and, for CryptoAPI, provider type, separated by colons.</param>
        public static X509Certificate2 CreateBroken(string spec)
        {
            // Example: "CSP:Foo:24" gives the CryptoAPI provider Foo with type 24. "KSP" alone
            // gives a CNG provider named NoSuchProvider. An empty spec falls through to CryptoAPI
            // with type 1.
            string[] p = spec.Split(':');
            bool ksp = p[0].Equals("KSP", StringComparison.OrdinalIgnoreCase);
            string provider = p.Length > 1 ? p[1] : "NoSuchProvider";
            // CNG providers are recorded with type 0. A third field that is not a number makes
            // uint.Parse throw.
            uint providerType = ksp ? 0u : (p.Length > 2 ? uint.Parse(p[2]) : 1u);

            byte[] raw;
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=Simulated certificate (key in " + provider + ")",
                    rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                    raw = made.RawData;
            }

            // Reloading from the raw bytes drops the link to the generated key, which is already
            // disposed, so the certificate has no usable key.
            X509Certificate2 broken = new X509Certificate2(raw);
            NativeMethods.CRYPT_KEY_PROV_INFO pi = new NativeMethods.CRYPT_KEY_PROV_INFO();
            // A fresh random container name means no existing key can be found under it.
            pi.pwszContainerName = "DCT-simulated-" + Guid.NewGuid().ToString("N");
            pi.pwszProvName = provider;
            pi.dwProvType = providerType;
            pi.dwFlags = 0u;
            pi.dwKeySpec = ksp ? 0u : 1u;

            IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CRYPT_KEY_PROV_INFO)));
            Marshal.StructureToPtr(pi, block, false);
            // It is attached to this certificate object's context only, as a copy, so the block
            // and its strings are freed afterwards.
            try
            {
                if (!CertSetCertificateContextProperty(broken.Handle, NativeMethods.CERT_KEY_PROV_INFO_PROP_ID, 0u, block))
                    throw new CryptographicException("The simulation cannot attach the provider to the certificate: " + Marshal.GetLastWin32Error().ToString());
            }
            finally
            {
                Marshal.DestroyStructure(block, typeof(NativeMethods.CRYPT_KEY_PROV_INFO));
                Marshal.FreeHGlobal(block);
            }
            return broken;
        }
    }
}
