using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DigitalCertificateTester.Engine
{
    /// <summary>
    /// The CryptoAPI (crypt32, advapi32) and CNG (ncrypt) calls the tester makes itself: the key
    /// provider information of a certificate, the PIN of a CryptoAPI key container and the load
    /// test of a provider.
    /// </summary>
    internal static class NativeMethods
    {
        public const uint CRYPT_MACHINE_KEYSET = 0x20;
        private const uint CRYPT_SILENT = 0x40;
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        public const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        private const uint AT_SIGNATURE = 2;
        private const uint PP_KEYEXCHANGE_PIN = 32;
        private const uint PP_SIGNATURE_PIN = 33;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CRYPT_KEY_PROV_INFO
        {
            public string pwszContainerName;
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptAcquireContextW(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenStorageProvider(out IntPtr phProvider, string pszProviderName, uint dwFlags);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptFreeObject(IntPtr hObject);

        /// <summary>
        /// The key provider information (CERT_KEY_PROV_INFO_PROP_ID) of a certificate; false when
        /// it has none.
        /// </summary>
        public static bool TryGetKeyProvInfo(X509Certificate2 certificate, out CRYPT_KEY_PROV_INFO info)
        {
            info = new CRYPT_KEY_PROV_INFO();
            uint size = 0;
            if (!CertGetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref size))
                return false;
            IntPtr block = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!CertGetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, block, ref size))
                    return false;
                info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(block, typeof(CRYPT_KEY_PROV_INFO));
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }

        /// <summary>
        /// Gives the PIN to the CryptoAPI container of the key, so the provider does not ask for it.
        /// The key set (user or machine) and the key spec come from the certificate.
        /// </summary>
        public static void SetCapiPin(X509Certificate2 certificate, string container, string provider, uint providerType, string pin)
        {
            CRYPT_KEY_PROV_INFO info;
            bool known = TryGetKeyProvInfo(certificate, out info);
            uint flags = CRYPT_SILENT | (known ? info.dwFlags & CRYPT_MACHINE_KEYSET : 0u);
            IntPtr provHandle;
            if (!CryptAcquireContextW(out provHandle, container, provider, providerType, flags))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The key container '" + container + "' of '" + provider + "' cannot be opened to set the PIN.");
            try
            {
                // CryptoAPI takes the PIN as a zero-terminated ANSI string.
                byte[] ansi = Encoding.Default.GetBytes(pin + "\0");
                uint param = known && info.dwKeySpec == AT_SIGNATURE ? PP_SIGNATURE_PIN : PP_KEYEXCHANGE_PIN;
                if (!CryptSetProvParam(provHandle, param, ansi, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The smart card PIN was not accepted by '" + provider + "'.");
            }
            finally
            {
                CryptReleaseContext(provHandle, 0);
            }
        }

        /// <summary>Acquires a CryptoAPI provider without a key; the Windows error, 0 when it loads.</summary>
        public static int TryLoadCsp(string name, uint type)
        {
            IntPtr provHandle;
            if (!CryptAcquireContextW(out provHandle, null, name, type, CRYPT_VERIFYCONTEXT | CRYPT_SILENT))
                return Marshal.GetLastWin32Error();
            CryptReleaseContext(provHandle, 0);
            return 0;
        }

        /// <summary>Opens a CNG key storage provider; the error status, 0 when it loads.</summary>
        public static int TryLoadKsp(string name)
        {
            IntPtr provider;
            int status = NCryptOpenStorageProvider(out provider, name, 0);
            if (status == 0)
                NCryptFreeObject(provider);
            return status;
        }
    }
}
