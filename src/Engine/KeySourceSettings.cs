using System.Security.Cryptography.X509Certificates;

namespace DigitalCertificateTester.Engine
{
    /// <summary>Where the certificate and its private key come from.</summary>
    internal enum SourceKind
    {
        WindowsStore,
        Pfx,
        Pkcs11,
        /// <summary>A certificate of the Windows store whose key needs the smart card PIN.</summary>
        SmartCard
    }

    /// <summary>
    /// The key source a job runs on, as the window or the command line chose it. The PIN and
    /// password fields never appear in the report.
    /// </summary>
    internal sealed class KeySourceSettings
    {
        public SourceKind Kind = SourceKind.WindowsStore;

        // Windows store and smart card
        public bool LocalMachine;
        public string StoreName = "My";
        public string Thumbprint;
        /// <summary>null when no PIN is given; an empty string is an empty PIN.</summary>
        public string SmartCardPin;

        // PFX file
        public string PfxPath;
        public string PfxPassword;

        // PKCS#11
        public string Pkcs11Library;
        public string Pkcs11Pin;
        /// <summary>The index among the slots with a token; negative means the slot where the certificate is found.</summary>
        public int Slot = -1;
        /// <summary>The certificate (.CER) of the key, when it is not taken from the token.</summary>
        public string CertificateFile;
        /// <summary>PKCS#11 sessions the signer may open at once.</summary>
        public int Sessions = 1;

        /// <summary>A certificate held in memory only (the broken-key simulation): it is used as it is.</summary>
        public X509Certificate2 Certificate;

        /// <summary>The "Source" line of the report.</summary>
        public string Describe()
        {
            if (Certificate != null)
                return "certificate in memory: " + Certificate.Subject;
            switch (Kind)
            {
                case SourceKind.Pfx:
                    return "PFX file " + PfxPath;
                case SourceKind.Pkcs11:
                    return "PKCS#11 library " + Pkcs11Library + ", slot " + (Slot < 0 ? "any" : Slot.ToString())
                        + (string.IsNullOrEmpty(CertificateFile) ? string.Empty : ", certificate file " + CertificateFile)
                        + (string.IsNullOrEmpty(Pkcs11Pin) ? ", no PIN" : ", PIN given");
                default:
                    return "Windows certificate store " + (LocalMachine ? "Local Machine" : "Current User") + "\\" + StoreName
                        + (Kind == SourceKind.SmartCard ? ", smart card PIN given" : string.Empty);
            }
        }
    }
}
