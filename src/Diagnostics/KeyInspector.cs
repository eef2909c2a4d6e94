/*
 * Writes a diagnostic of a certificate and its private key into the Report under one section.
 * Inspect first records the certificate's identity, its public key and the tester's own process,
 * and it stops there for PKCS#11 sources. Otherwise it reads the key provider information attached
 * to the certificate and branches into CNG or CryptoAPI inspection. Those branches return a
 * container name only when they judge the key to be stored in software, and that name drives
 * FindKeyFile, which searches the crypto folders and passes a found file to KeyAcl.Describe.
 * Provider registration, DLL files and CSP/KSP siblings are checked through ProviderHealth.
 * ExplainProviderFailure is a separate entry point that reports at most one likely cause.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using DigitalCertificateTester.Engine;

namespace DigitalCertificateTester.Diagnostics
{
    /// <summary>
    /// Everything about the certificate and about where its private key really lives:
    /// which provider (CSP / KSP) and which key container, smart card or HSM, key file
    /// and access rights, export policy and so on.
    /// </summary>
    internal static class KeyInspector
    {
        private const string Section = "Certificate and key";

        public static void Inspect(X509Certificate2 certificate, KeySourceSettings source, Report report)
        {
            report.Add(Section, "Subject", certificate.Subject, Level.Info);
            report.Add(Section, "Issuer", certificate.Issuer, Level.Info);
            report.Add(Section, "Serial number", certificate.SerialNumber, Level.Info);
            report.Add(Section, "Thumbprint", certificate.Thumbprint, Level.Info);
            report.Add(Section, "Source", source.Describe(), Level.Info);

            string algorithm = certificate.GetKeyAlgorithm();
            // The OID's friendly name is the fallback label. It stays when the algorithm is
            // neither of the two handled below, or when reading the key size throws.
            string display = new System.Security.Cryptography.Oid(algorithm).FriendlyName;
            try
            {
                if (algorithm == "1.2.840.113549.1.1.1")
                {
                    using (var rsa = certificate.GetRSAPublicKey())
                    {
                        display = "RSA " + rsa.KeySize + " bits";
                    }
                }
                else if (algorithm == "1.2.840.10045.2.1")
                {
                    using (var ecdsa = certificate.GetECDsaPublicKey())
                    {
                        byte[] parameters = certificate.PublicKey.EncodedParameters.RawData;  // ASN.1 OID of the curve
                        // The encoded parameters count as a named curve only when they start with
                        // tag 0x06 and hold more than two bytes; otherwise the curve is reported
                        // as explicit parameters. The dotted OID is shown when Windows has no
                        // friendly name for it.
                        string curve = parameters != null && parameters.Length > 2 && parameters[0] == 0x06
                            ? (new System.Security.Cryptography.Oid(Oid(parameters)).FriendlyName ?? Oid(parameters))
                            : "explicit parameters";
                        display = "ECDSA " + ecdsa.KeySize + " bits, curve " + curve;
                    }
                }
            }
            catch (Exception) { }
            report.Add(Section, "Public key", display, Level.Info);
            report.Add(Section, "Valid", certificate.NotBefore.ToString("yyyy-MM-dd") + " - " + certificate.NotAfter.ToString("yyyy-MM-dd") + " (informative only: validity is not tested)", Level.Info);

            report.Add(Section, "Test process", ProcessInfo(), Level.Info);

            // A PKCS#11 key is reached through the token, not through a Windows provider, so none
            // of the provider, container or file checks below apply.
            if (source.Kind == SourceKind.Pkcs11)
            {
                report.Add(Section, "Key location", "PKCS#11 device (the key never leaves the token)", Level.Info);
                return;
            }

            bool hasKey;
            // Reading HasPrivateKey is guarded because it can throw. The exception becomes an
            // explained error and inspection stops.
            try { hasKey = certificate.HasPrivateKey; }
            catch (Exception ex) { ErrorExplainer.AddTo(report, Section, "Private key", ex, Level.Error); return; }

            if (!hasKey)
            {
                report.Add(Section, "Private key", "The certificate has NO private key in this source (it was installed without its key, or the key was deleted).", Level.Error);
                return;
            }

            NativeMethods.CRYPT_KEY_PROV_INFO info;
            // Without the provider-info property there is nothing to open. For a PFX this is
            // expected and only informational; for other sources it is a warning.
            if (!NativeMethods.TryGetKeyProvInfo(certificate, out info))
            {
                report.Add(Section, "Key provider", source.Kind == SourceKind.Pfx
                    ? "none: the PFX key is loaded in memory only (ephemeral, no key file)"
                    : "no key provider information on the certificate", source.Kind == SourceKind.Pfx ? Level.Info : Level.Warn);
                return;
            }

            // Provider type 0 is how the code tells a CNG KSP from a typed CryptoAPI CSP. The
            // machine flag decides whether the key is opened and its file searched in the machine
            // store or the user store.
            bool ksp = info.dwProvType == 0;
            bool machine = (info.dwFlags & NativeMethods.CRYPT_MACHINE_KEYSET) != 0;
            report.Add(Section, "Provider", info.pwszProvName + (ksp ? "  -> KSP (CNG key storage provider)" : "  -> CSP (CryptoAPI provider, type " + info.dwProvType + ")"), Level.Info);
            report.Add(Section, "Key container", info.pwszContainerName, Level.Info);
            report.Add(Section, "Key set", machine ? "machine key (Local Machine)" : "user key (Current User)", Level.Info);
            report.Add(Section, "Key spec", info.dwKeySpec == 1 ? "AT_KEYEXCHANGE" : info.dwKeySpec == 2 ? "AT_SIGNATURE" : info.dwKeySpec == 0 ? "CNG (none)" : info.dwKeySpec.ToString(), Level.Info);

            string uniqueName = null;
            // Each branch returns the unique name only when it judges the key to be in software,
            // and null otherwise or when the key cannot be opened. FindKeyFile therefore runs only
            // when a file can exist.
            if (ksp) uniqueName = InspectCng(info, machine, report);
            else uniqueName = InspectCapi(info, machine, report);

            // Provider checks run whatever the branch returned, including when the key could not
            // be opened.
            ProviderDll(info.pwszProvName, ksp, report);
            RelatedProviders(info.pwszProvName, report);

            if (!string.IsNullOrEmpty(uniqueName)) FindKeyFile(uniqueName, ksp, machine, report);
        }

        /// <summary>
        /// Called when a provider error surfaces (typically 0x8009001D PROV_DLL_NOT_FOUND):
        /// says precisely which registered provider is broken, instead of only naming the failed DLL.
        /// </summary>
        public static void ExplainProviderFailure(X509Certificate2 certificate, Report report)
        {
            // Everything is wrapped so that a failure while explaining adds nothing, instead of
            // replacing the error being explained.
            try
            {
                NativeMethods.CRYPT_KEY_PROV_INFO info;
                if (certificate == null || !NativeMethods.TryGetKeyProvInfo(certificate, out info) || string.IsNullOrEmpty(info.pwszProvName)) return;

                bool ksp = info.dwProvType == 0;
                // Checks run from the most basic outward: registered, DLL present, DLL loads
                // without hanging, bitness matches. The first one that fails is reported. Only a
                // provider that passes all of them sends the user back to look at the key.
                ProviderInfo provider = ProviderHealth.Find(info.pwszProvName, ksp);
                string who = (ksp ? "KSP" : "CSP") + " '" + info.pwszProvName + "'";
                if (provider == null)
                {
                    report.Add("Likely cause", who, "is NOT registered on this computer: the client software of the device that holds the key is not installed (or was removed). Install it and try again.", Level.Error);
                    return;
                }

                string dll = ProviderHealth.ResolveImage(provider.Image);
                if (dll == null || !File.Exists(dll))
                {
                    report.Add("Likely cause", who, "is registered but its DLL is MISSING (" + (dll ?? "no DLL") + "): this is the \"Provider DLL failed to initialize correctly\" situation (0x8009001D / 0x8009001E). Repair or reinstall the client software of the device.", Level.Error);
                    return;
                }

                bool hung;
                int code = ProviderHealth.TryLoad(provider, out hung);
                if (hung) report.Add("Likely cause", who, "does not answer: it hangs when loaded (a network HSM that is down, or a stuck smart card service). Check the HSM link and restart its client service.", Level.Error);
                else if (code != 0) report.Add("Likely cause", who, "cannot be loaded: " + ErrorExplainer.CodeName(code), Level.Error);
                else
                {
                    string bits = ProviderHealth.Bitness(dll);
                    // Bitness text is compared by its leading digits against this process; text
                    // starting with neither counts as a match.
                    bool mismatch = (Environment.Is64BitProcess && bits.StartsWith("32")) || (!Environment.Is64BitProcess && bits.StartsWith("64"));
                    if (mismatch) report.Add("Likely cause", who, "loads, but its DLL is " + bits + " and this process is " + (Environment.Is64BitProcess ? "64" : "32") + "-bit: use the build of the tester (and of the application) that matches the provider.", Level.Error);
                    else report.Add("Likely cause", who, "is installed and loads: the provider itself is fine. Look at the key (is the token inserted? is the account allowed to use it? is the PIN set?).", Level.Info);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Who this process is running as, how it is built and what kind of session it has.</summary>
        private static string ProcessInfo()
        {
            string who = WindowsIdentity.GetCurrent().Name;
            string bits = Environment.Is64BitProcess ? "64-bit" : "32-bit";
            string session = Environment.UserInteractive ? "interactive" : "no desktop (service)";
            return who + ", " + bits + " process, " + session + (IsAdmin() ? ", elevated/administrator" : ", not an administrator");
        }

        /// <summary>
        /// Returns false when the role check throws, so the process line is still written.
        /// </summary>
        private static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Decodes a DER OID into dotted text. The first content byte holds the first two
        /// components as 40*a+b. Example: 06 08 2A 86 48 CE 3D 03 01 07 gives 0x2A=42 -&gt; 1.2,
        /// then 0x06,0x48 -&gt; 6*128+72 = 840, then 0x4E,0x3D -&gt; 78*128+61 = 10045, then 3, 1,
        /// 7, giving 1.2.840.10045.3.1.7.
        /// </summary>
        private static string Oid(byte[] der)
        {
            // DER: tag 0x06, length, then the sub-identifiers (7 bits per byte, high bit = continuation).
            if (der.Length < 3 || der[0] != 0x06) return string.Empty;
            int length = der[1];
            var parts = new System.Collections.Generic.List<string>();
            parts.Add((der[2] / 40).ToString());
            parts.Add((der[2] % 40).ToString());
            long value = 0;
            // The loop stops at the declared length or at the end of the array, whichever comes
            // first.
            for (int i = 3; i < 2 + length && i < der.Length; i++)
            {
                value = (value << 7) | (uint)(der[i] & 0x7F);
                if ((der[i] & 0x80) == 0) { parts.Add(value.ToString()); value = 0; }
            }
            return string.Join(".", parts);
        }

        private static string InspectCng(NativeMethods.CRYPT_KEY_PROV_INFO info, bool machine, Report report)
        {
            try
            {
                // Silent makes the open fail instead of showing a prompt, which is why providers
                // that insist on interaction end up in the catch below.
                var options = (machine ? System.Security.Cryptography.CngKeyOpenOptions.MachineKey : System.Security.Cryptography.CngKeyOpenOptions.None) | System.Security.Cryptography.CngKeyOpenOptions.Silent;
                using (var key = System.Security.Cryptography.CngKey.Open(info.pwszContainerName, new System.Security.Cryptography.CngProvider(info.pwszProvName), options))
                {
                    report.Add(Section, "CNG key", key.Algorithm.Algorithm + ", " + key.KeySize + " bits, " + (key.IsMachineKey ? "machine" : "user") + " key" + (key.IsEphemeral ? ", ephemeral" : string.Empty), Level.Info);
                    report.Add(Section, "Export policy", key.ExportPolicy == System.Security.Cryptography.CngExportPolicies.None ? "not exportable" : key.ExportPolicy.ToString(), Level.Info);

                    try
                    {
                        // The UI policy is read in its own try, so a provider that refuses this
                        // property still gets the storage and name lines. Any protection level
                        // other than None is a warning, because no person is present to answer
                        // inside a service.
                        var policy = key.UIPolicy;
                        report.Add(Section, "UI policy", policy.ProtectionLevel.ToString() + (string.IsNullOrEmpty(policy.UseContext) ? string.Empty : ", " + policy.UseContext) + (policy.ProtectionLevel != System.Security.Cryptography.CngUIProtectionLevels.None ? "  (the key asks a person for confirmation/PIN: a service cannot use it)" : string.Empty), policy.ProtectionLevel != System.Security.Cryptography.CngUIProtectionLevels.None ? Level.Warn : Level.Info);
                    }
                    catch (Exception) { }

                    string where = ReadImplementation(key);
                    if (where != null) report.Add(Section, "Key storage", where, Level.Info);

                    string reader = ReadString(key, "SmartCardReader");
                    if (!string.IsNullOrEmpty(reader)) report.Add(Section, "Smart card reader", reader, Level.Info);

                    string keyName = ReadString(key, "Name");
                    string unique = key.UniqueName;
                    if (!string.IsNullOrEmpty(keyName)) report.Add(Section, "Key name", keyName, Level.Info);
                    if (!string.IsNullOrEmpty(unique)) report.Add(Section, "Unique name", unique, Level.Info);
                    // The unique name is returned only when the storage text begins with software.
                    // 'software, removable' (0x2|0x8) qualifies, 'hardware, software' (0x1|0x2)
                    // does not, and null storage returns null.
                    return (string.Equals(where, "software", StringComparison.OrdinalIgnoreCase) || (where != null && where.StartsWith("software"))) ? unique : null;
                }
            }
            catch (Exception ex)
            {
                report.Add(Section, "CNG key properties", "cannot be read without opening the key (" + ex.Message.Trim() + "): some providers of tokens do not allow a silent open. This does not mean the key cannot sign - see the signature tests.", Level.Warn);
                return null;
            }
        }

        /// <summary>
        /// Reads the implementation type as a 32-bit flag word and names each known bit. A value
        /// with none of them, such as 0x4, gives 'unknown (0x4)'. A missing, short or unreadable
        /// value gives null, which skips the storage line and the key-file search.
        /// </summary>
        private static string ReadImplementation(System.Security.Cryptography.CngKey key)
        {
            try
            {
                byte[] value = key.GetProperty("Impl Type", System.Security.Cryptography.CngPropertyOptions.None).GetValue();
                if (value == null || value.Length < 4) return null;
                uint impl = BitConverter.ToUInt32(value, 0);
                var parts = new System.Collections.Generic.List<string>();
                if ((impl & 0x1) != 0) parts.Add("hardware");
                if ((impl & 0x2) != 0) parts.Add("software");
                if ((impl & 0x8) != 0) parts.Add("removable");
                if ((impl & 0x20) != 0) parts.Add("virtual (VBS/TPM-protected)");
                return parts.Count == 0 ? ("unknown (0x" + impl.ToString("X") + ")") : string.Join(", ", parts);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The bytes are decoded as UTF-16 and trailing NUL characters are trimmed. Any failure
        /// gives null, so the caller simply omits the line.
        /// </summary>
        private static string ReadString(System.Security.Cryptography.CngKey key, string name)
        {
            try
            {
                byte[] value = key.GetProperty(name, System.Security.Cryptography.CngPropertyOptions.None).GetValue();
                return value == null ? null : System.Text.Encoding.Unicode.GetString(value).TrimEnd('\0');
            }
            catch (Exception) { return null; }
        }

        private static string InspectCapi(NativeMethods.CRYPT_KEY_PROV_INFO info, bool machine, Report report)
        {
            // Opens the existing container through CspParameters (type, provider and name), without prompting.
            try
            {
                // KeyNumber comes from the certificate's key spec, so the matching key pair in the
                // container is opened. UseExistingKey keeps a missing container from being
                // created, and the machine flag follows the certificate's key set.
                var parameters = new System.Security.Cryptography.CspParameters((int)info.dwProvType, info.pwszProvName, info.pwszContainerName)
                {
                    KeyNumber = (int)info.dwKeySpec,
                    Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.NoPrompt | (machine ? System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore : 0)
                };

                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(parameters))
                {
                    System.Security.Cryptography.CspKeyContainerInfo ci = rsa.CspKeyContainerInfo;
                    report.Add(Section, "CAPI key", "RSA " + rsa.KeySize + " bits, " + (ci.MachineKeyStore ? "machine" : "user") + " key store", Level.Info);
                    // Each container property goes through Safe. A property that throws shows its
                    // message in parentheses, and the rest are still listed.
                    report.Add(Section, "Hardware device", Safe(() => ci.HardwareDevice ? "yes" : "no"), Level.Info);
                    report.Add(Section, "Removable", Safe(() => ci.Removable ? "yes" : "no"), Level.Info);
                    report.Add(Section, "Exportable", Safe(() => ci.Exportable ? "yes" : "no"), Level.Info);
                    report.Add(Section, "Accessible", Safe(() => ci.Accessible ? "yes" : "no (the key cannot be used now)"), Level.Info);
                    report.Add(Section, "Protected (PIN/confirmation)", Safe(() => ci.Protected ? "yes" : "no"), Level.Info);
                    string unique = Safe(() => ci.UniqueKeyContainerName);
                    bool hardware = false;
                    // HardwareDevice is read again directly. If it throws, hardware stays false
                    // and the unique name is returned, so the file search still runs.
                    try { hardware = ci.HardwareDevice; } catch (Exception) { }
                    if (!string.IsNullOrEmpty(unique)) report.Add(Section, "Unique name", unique, Level.Info);
                    return hardware ? null : unique;        // software container: look for its key file
                }
            }
            catch (Exception ex)
            {
                report.Add(Section, "CAPI key properties", "cannot be read without opening the key (" + ex.Message.Trim() + "). This does not mean the key cannot sign - see the signature tests.", Level.Warn);
                return null;
            }
        }

        private static string Safe(Func<string> f)
        {
            try { return f(); }
            catch (Exception ex) { return "(" + ex.Message.Trim() + ")"; }
        }

        /// <summary>
        /// An unregistered provider is reported as an error and checking stops. Otherwise
        /// ProviderHealth checks the registered files and reports into this section.
        /// </summary>
        private static void ProviderDll(string provider, bool ksp, Report report)
        {
            ProviderInfo info = ProviderHealth.Find(provider, ksp);
            if (info == null)
            {
                report.Add(Section, "Provider registration", "The provider '" + provider + "' is NOT registered on this computer (the client software of the device is not installed, or was removed).", Level.Error);
                return;
            }

            ProviderHealth.CheckFiles(info, report, Section);
        }

        /// <summary>Says whether the same device is also mapped under another provider (the classic CSP/KSP pair).</summary>
        private static void RelatedProviders(string provider, Report report)
        {
            // First pass: if the provider is a KSP, those of its aliases that are registered CSP
            // names are listed. If the provider is one of some KSP's aliases, that KSP is listed.
            // Distinct drops repeats when the list is printed.
            System.Collections.Generic.List<ProviderInfo> all = ProviderHealth.Enumerate();
            System.Collections.Generic.List<string> related = new System.Collections.Generic.List<string>();

            // The mapping a KSP provider declares through its aliases.
            foreach (ProviderInfo ksp in all)
            {
                if (ksp.Ksp && string.Equals(ksp.Name, provider, StringComparison.OrdinalIgnoreCase))
                {
                    related.AddRange(ksp.Aliases.Where(a => all.Any(x => !x.Ksp && string.Equals(x.Name, a, StringComparison.OrdinalIgnoreCase))).Select(a => "CSP '" + a + "'"));
                }
                else if (ksp.Ksp && ksp.Aliases.Any(a => string.Equals(a, provider, StringComparison.OrdinalIgnoreCase)))
                {
                    related.Add("KSP '" + ksp.Name + "'");
                }
            }

            if (related.Count > 0)
            {
                report.Add(Section, "CSP/KSP mapping", "'" + provider + "' is mapped by Windows to: " + string.Join(", ", related.Distinct()) + "  (the same key can be reached through both; applications that use CryptoAPI and CNG take different paths)", Level.Info);
            }

            // Other providers of the same device family, found by a name they share with this one.
            string key = (provider ?? string.Empty).ToLowerInvariant();
            string[] families = { "safenet", "etoken", "alfasign", "luna", "cryptoki", "utimaco", "nshield", "ncipher", "yubi", "gemalto", "idprime", "entrust", "thales", "smart card" };
            string word = families.FirstOrDefault(w => key.Contains(w));
            if (word == null) return;
            System.Collections.Generic.List<string> siblings = ProviderHealth.Enumerate().Where(p => !string.Equals(p.Name, provider, StringComparison.OrdinalIgnoreCase) && p.Name.ToLowerInvariant().Contains(word)).Select(p => (p.Ksp ? "KSP " : "CSP ") + "'" + p.Name + "'").ToList();
            // SafeNet and eToken names are treated as one family. Providers containing either word
            // are merged in, skipping the provider itself and labels already listed.
            if (word == "safenet" || word == "etoken")
            {
                foreach (ProviderInfo p in ProviderHealth.Enumerate().Where(p => p.Name.ToLowerInvariant().Contains("etoken") || p.Name.ToLowerInvariant().Contains("safenet")))
                {
                    string label = (p.Ksp ? "KSP " : "CSP ") + "'" + p.Name + "'";
                    if (!siblings.Contains(label) && !string.Equals(p.Name, provider, StringComparison.OrdinalIgnoreCase)) siblings.Add(label);
                }
            }
            if (siblings.Count > 0)
            {
                report.Add(Section, "Same device, other providers", string.Join("; ", siblings) + "  (a token can be mapped on both a CSP and a KSP: test the certificate through each application path that uses it)", Level.Info);
            }
        }

        /// <summary>
        /// Builds the folders where a key file with this unique name can sit: machine folders under
        /// common application data, or user folders under this account's roaming profile. A CAPI
        /// key is looked for in the RSA folder first, then in the folder used for KSP keys; a KSP
        /// key is looked for only in the latter.
        /// </summary>
        private static void FindKeyFile(string uniqueName, bool ksp, bool machine, Report report)
        {
            var candidates = new System.Collections.Generic.List<string>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            if (ksp)
            {
                candidates.Add(machine ? Path.Combine(common, @"Microsoft\Crypto\Keys") : Path.Combine(appData, @"Microsoft\Crypto\Keys"));
            }
            else
            {
                candidates.Add(machine ? Path.Combine(common, @"Microsoft\Crypto\RSA\MachineKeys") : Path.Combine(appData, @"Microsoft\Crypto\RSA"));
                candidates.Add(machine ? Path.Combine(common, @"Microsoft\Crypto\Keys") : Path.Combine(appData, @"Microsoft\Crypto\Keys"));
            }

            foreach (string folder in candidates)
            {
                try
                {
                    if (!Directory.Exists(folder)) continue;
                    // Subfolders are searched too. The first match is reported, its ACL is
                    // described, and the search ends.
                    string found = Directory.GetFiles(folder, uniqueName, SearchOption.AllDirectories).FirstOrDefault();
                    if (found == null) continue;
                    report.Add(Section, "Key file", found, Level.Info);
                    KeyAcl.Describe(found, report);
                    return;
                }
                catch (UnauthorizedAccessException) { report.Add(Section, "Key file", "the folder " + folder + " cannot be listed by this account", Level.Warn); }
                catch (Exception) { }
            }

            // Reached when no candidate folder held the file. Only this account's profile was
            // searched, hence the note about another account.
            report.Add(Section, "Key file", "not found (" + uniqueName + "): a key of a smart card / HSM has no file; for a software key it may belong to another account", Level.Info);
        }
    }
}
