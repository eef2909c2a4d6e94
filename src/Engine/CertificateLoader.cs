using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DigitalCertificateTester.Engine
{
    /// <summary>Finds the certificate of a Windows store or PFX source.</summary>
    internal static class CertificateLoader
    {
        /// <summary>
        /// The certificates of a store that exists already (a name that is not a store fails
        /// instead of creating one); with onlyWithKey, those with a private key.
        /// </summary>
        public static List<X509Certificate2> ListStore(bool localMachine, string storeName, bool onlyWithKey)
        {
            X509Store store = new X509Store(storeName, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            try
            {
                return store.Certificates.Cast<X509Certificate2>().Where(c => !onlyWithKey || c.HasPrivateKey).ToList();
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Loads a PFX file with its key in memory only: nothing is written to a key store, so
        /// the certificate has no key provider information. file is the full path read.
        /// </summary>
        public static X509Certificate2 LoadPfx(string path, string password, out string file)
        {
            file = Path.GetFullPath(path);
            return new X509Certificate2(file, password, X509KeyStorageFlags.EphemeralKeySet);
        }

        /// <summary>The certificate of a store, smart card or PFX source; file is set for a PFX only.</summary>
        public static X509Certificate2 Load(KeySourceSettings source, out string file)
        {
            file = null;
            if (source.Certificate != null)
                return source.Certificate;
            if (source.Kind == SourceKind.Pfx)
                return LoadPfx(source.PfxPath, source.PfxPassword, out file);

            string thumbprint = (source.Thumbprint ?? string.Empty).Replace(" ", string.Empty);
            X509Certificate2 found = ListStore(source.LocalMachine, source.StoreName, false).FirstOrDefault(c =>
                string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new CryptographicException("The certificate with the thumbprint " + thumbprint + " is not in the store "
                    + (source.LocalMachine ? "Local Machine" : "Current User") + "\\" + source.StoreName + ".");
            return found;
        }
    }
}
