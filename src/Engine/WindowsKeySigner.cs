/*
 * Opens the private key of a Windows certificate and signs with it. Open chooses RSA or ECDSA from
 * the certificate's key algorithm and can set a smart-card PIN. For ECDSA, when the certificate
 * gives no key directly, OpenEcdsa falls back to the CNG container named in the key provider
 * information. The signing methods use whichever key field is set. SignThroughCms instead signs
 * through the certificate with SignedCms, then pulls the raw signature out of the DER message with
 * a small tag-length reader. Dispose releases the opened key.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using DigitalCertificateTester.Diagnostics;

namespace DigitalCertificateTester.Engine
{
    /// <summary>
    /// The Windows-side pipeline: locate the private key, open it and sign,
    /// for RSA and ECDSA keys.
    /// </summary>
    internal sealed class WindowsKeySigner : IKeySigner, IDisposable
    {
        /// <summary>
        /// Open sets exactly one of _rsa and _ecdsa, and the signing methods branch on whether _rsa
        /// is null.
        /// </summary>
        private readonly RSA _rsa;
        private readonly ECDsa _ecdsa;

        public X509Certificate2 Certificate { get; private set; }
        public bool IsEc { get { return _ecdsa != null; } }
        public string KeyDescription { get; private set; }
        /// <summary>
        /// Measured from the start of Open, so it includes getting the key and setting any PIN.
        /// </summary>
        public double OpenMilliseconds { get; private set; }
        public RSA Rsa { get { return _rsa; } }
        public ECDsa Ecdsa { get { return _ecdsa; } }

        private WindowsKeySigner(X509Certificate2 certificate, RSA rsa, ECDsa ecdsa, double openMs)
        {
            Certificate = certificate;
            _rsa = rsa;
            _ecdsa = ecdsa;
            OpenMilliseconds = openMs;
            // Built from the key size and runtime type name, for example "RSA 2048 bits ("
            // followed by the class name and ")".
            KeyDescription = rsa != null
                ? "RSA " + rsa.KeySize + " bits (" + rsa.GetType().Name + ")"
                : "ECDSA " + ecdsa.KeySize + " bits (" + ecdsa.GetType().Name + ")";
        }

        /// <summary>Opens the private key of a certificate.</summary>
        public static WindowsKeySigner Open(X509Certificate2 certificate, string smartCardPin)
        {
            if (certificate == null)
                throw new ArgumentNullException("certificate");

            // Started before the algorithm lookup, so OpenMilliseconds covers the whole opening.
            Stopwatch clock = Stopwatch.StartNew();
            string algorithm = certificate.GetKeyAlgorithm();

            if (algorithm == "1.2.840.113549.1.1.1")
            {
                RSA rsa;
                // The provider's exception is wrapped with a clearer message and kept as the inner
                // exception.
                try { rsa = certificate.GetRSAPrivateKey(); }
                catch (CryptographicException e) { throw new CryptographicException("The RSA private key of the certificate cannot be opened: " + e.Message, e); }
                // A null result means no private key is associated with the certificate, which is
                // different from a provider error.
                if (rsa == null)
                    throw new CryptographicException("The certificate has no usable RSA private key (it is installed without its key, or the provider of the key cannot be reached).");
                // A null or empty PIN leaves the key as it was opened.
                if (!String.IsNullOrEmpty(smartCardPin))
                    SetSmartCardPin(certificate, rsa, smartCardPin);
                return new WindowsKeySigner(certificate, rsa, null, clock.Elapsed.TotalMilliseconds);
            }
            // An algorithm other than RSA or id-ecPublicKey falls through to
            // NotSupportedException.
            if (algorithm == "1.2.840.10045.2.1") // id-ecPublicKey
            {
                ECDsa ecdsa = OpenEcdsa(certificate);
                if (!String.IsNullOrEmpty(smartCardPin))
                    SetSmartCardPin(certificate, ecdsa, smartCardPin);
                return new WindowsKeySigner(certificate, null, ecdsa, clock.Elapsed.TotalMilliseconds);
            }
            throw new NotSupportedException("The key algorithm of the certificate is not supported by the tester: " + algorithm + ". Only RSA and ECDSA keys are tested.");
        }

        /// <summary>
        /// Opens the ECDSA private key of a certificate: first the key the
        /// certificate exposes, then the CNG container (user or machine) named
        /// in its key provider information, explaining which step failed.
        /// </summary>
        public static ECDsa OpenEcdsa(X509Certificate2 certificate)
        {
            // 1. The key the certificate stack already holds. It fails for a key
            //    Windows cannot import, such as one with explicit curve parameters.
            try
            {
                // A null result falls through to the container lookup below, just as the caught
                // exceptions do.
                ECDsa direct = certificate.GetECDsaPrivateKey();
                if (direct != null)
                    return direct;
            }
            catch (ArgumentNullException) { }
            catch (CryptographicException) { }

            // Under RFC 5480 a named curve is encoded as an OBJECT IDENTIFIER, whose DER tag is
            // 0x06. Empty parameters, or any other leading tag, are treated as explicit curve
            // parameters.
            byte[] parameters = certificate.PublicKey.EncodedParameters.RawData;
            if (parameters == null || parameters.Length == 0 || parameters[0] != 0x06)
                throw new CryptographicException("The ECDSA key of the certificate uses explicit curve parameters instead of a named curve (RFC 5480 requires a named curve, for example P-256). Windows cannot import such a private key, so the certificate cannot be used from a PFX file or from the Windows store. Generate the certificate again with a named curve.");

            // 2. The provider name stored with the private key.
            NativeMethods.CRYPT_KEY_PROV_INFO provInfo;
            // Reads the key provider information property that the certificate context stores.
            if (!NativeMethods.TryGetKeyProvInfo(certificate, out provInfo))
                throw new CryptographicException("The private key of the certificate cannot be accessed: the certificate has no key provider information (it is installed without its private key).");

            string provider = String.IsNullOrEmpty(provInfo.pwszProvName) ? "(unknown provider)" : provInfo.pwszProvName;
            // A nonzero provider type marks a CryptoAPI provider, while CNG key storage providers
            // use 0.
            if (provInfo.dwProvType != 0)
                throw new CryptographicException("The private key of the certificate is in the CryptoAPI provider '" + provider + "', which cannot hold ECDSA keys.");

            // Without a container name there is nothing for CngKey.Open to look up.
            if (String.IsNullOrEmpty(provInfo.pwszContainerName))
                throw new CryptographicException("The private key of the certificate does not exist: the certificate refers to a key without a name of '" + provider + "'. Windows does not save the ECDSA key of a PFX file whose key has no friendly name when the certificate is installed in a certificate store. Install the certificate again from a PFX file whose key has a friendly name, or use the PFX file.");

            // Without CRYPT_MACHINE_KEYSET the container is looked up among the user's keys.
            bool machine = (provInfo.dwFlags & NativeMethods.CRYPT_MACHINE_KEYSET) != 0;
            try
            {
                // Uses the raw provider name, not the "(unknown provider)" text used in messages.
                CngKey key = CngKey.Open(provInfo.pwszContainerName, new CngProvider(provInfo.pwszProvName),
                    machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);
                // The wrapped key goes back to Open, which stores it in _ecdsa.
                return new ECDsaCng(key);
            }
            catch (CryptographicException e)
            {
                // The message names the container, whether it is a user or machine key, and the
                // provider. The original exception is kept as the inner exception.
                throw new CryptographicException("The private key '" + provInfo.pwszContainerName + "' (" +
                    (machine ? "machine" : "user") + " key of '" + provider + "') cannot be opened: " + e.Message.Trim(), e);
            }
        }

        private static void SetSmartCardPin(X509Certificate2 certificate, AsymmetricAlgorithm key, string pin)
        {
            // Two extra zero bytes end the UTF-16 string with a null terminator. For example,
            // "1234" takes 8 bytes, so the buffer is 10 bytes and its last two stay zero.
            byte[] utf16 = new byte[System.Text.Encoding.Unicode.GetByteCount(pin) + 2];
            System.Text.Encoding.Unicode.GetBytes(pin, 0, pin.Length, utf16, 0);

            // CNG keys of either kind expose their CngKey, and the PIN is set as that key's
            // SmartCardPin property.
            CngKey cng = key is RSACng rsaCng ? rsaCng.Key : key is ECDsaCng ecdsaCng ? ecdsaCng.Key : null;
            if (cng != null)
            {
                cng.SetProperty(new CngProperty("SmartCardPin", utf16, CngPropertyOptions.None));
                return;
            }
            // CryptoAPI RSA keys get the PIN through NativeMethods.SetCapiPin, using the container
            // name, provider name and provider type, with the plain string rather than the byte
            // buffer.
            RSACryptoServiceProvider csp = key as RSACryptoServiceProvider;
            if (csp != null)
            {
                var info = csp.CspKeyContainerInfo;
                NativeMethods.SetCapiPin(certificate, info.KeyContainerName, info.ProviderName, (uint)info.ProviderType, pin);
                return;
            }
            // Any other key type, such as an ECDSA key that is not CNG, is rejected.
            throw new NotSupportedException("The PIN cannot be set silently for a key of type " + key.GetType().FullName + ".");
        }

        // ---------------------------------------------------------- signing --

        /// <summary>Signs data: the key hashes and signs.</summary>
        public byte[] SignData(byte[] data, string hashOid)
        {
            // The RSA branch always uses PKCS #1 v1.5 padding, and PSS has its own methods.
            HashInfo h = Hashes.Get(hashOid);
            if (_rsa != null)
                return _rsa.SignData(data, h.Algorithm, RSASignaturePadding.Pkcs1);
            // ECDSA has no padding choice.
            return _ecdsa.SignData(data, h.Algorithm);
        }

        /// <summary>Signs a hash computed beforehand.</summary>
        public byte[] SignHash(byte[] digest, string hashOid)
        {
            HashInfo h = Hashes.Get(hashOid);
            if (_rsa != null)
                return _rsa.SignHash(digest, h.Algorithm, RSASignaturePadding.Pkcs1);
            // ECDSA signs the digest as given, and hashOid is only resolved.
            return _ecdsa.SignHash(digest);
        }

        /// <summary>RSASSA-PSS over data.</summary>
        public byte[] SignDataPss(byte[] data, string hashOid)
        {
            // The PSS methods use _rsa directly and have no ECDSA branch.
            return _rsa.SignData(data, Hashes.Get(hashOid).Algorithm, RSASignaturePadding.Pss);
        }

        public byte[] SignHashPss(byte[] digest, string hashOid)
        {
            return _rsa.SignHash(digest, Hashes.Get(hashOid).Algorithm, RSASignaturePadding.Pss);
        }

        /// <summary>
        /// PKCS #7 / CMS. The key is used through the certificate; returns the
        /// raw signature value and hands back the encoded message.
        /// </summary>
        public byte[] SignThroughCms(byte[] data, string hashOid, out byte[] cmsMessage)
        {
            // The detached flag keeps the content out of the message, so VerifyCms rebuilds the
            // same ContentInfo from the data.
            SignedCms message = new SignedCms(new ContentInfo(data), true);
            // The CMS stack finds the key from Certificate, not from the _rsa or _ecdsa fields.
            CmsSigner signer = new CmsSigner(Certificate);
            // No certificates are embedded, so VerifyCms needs the signer certificate passed in.
            signer.IncludeOption = X509IncludeOption.None;
            signer.DigestAlgorithm = new Oid(hashOid);
            // Passing false as the silent flag allows the key provider to show a prompt, for
            // example for a PIN.
            message.ComputeSignature(signer, false);
            if (message.SignerInfos.Count == 0)
                throw new CryptographicException("The signed message has no signature.");

            cmsMessage = message.Encode();
            // ExtractCmsSignature reads the value from the encoded bytes rather than from
            // SignerInfos.
            return ExtractCmsSignature(cmsMessage);
        }

        /// <summary>
        /// Verifies a detached CMS message against the given certificate,
        /// checking the signature only and not the certificate chain.
        /// </summary>
        public static bool VerifyCms(byte[] data, byte[] cmsMessage, X509Certificate2 signer)
        {
            try
            {
                SignedCms message = new SignedCms(new ContentInfo(data), true);
                message.Decode(cmsMessage);
                // Passing true checks the signature only, against the supplied certificate.
                message.CheckSignature(new X509Certificate2Collection(signer), true);
                return true;
            }
            catch (CryptographicException)
            {
                // Any CryptographicException, whether from a bad signature or a malformed message,
                // becomes false.
                return false;
            }
        }

        /// <summary>
        /// Fishes the raw signature value out of a DER-encoded CMS
        /// ContentInfo, without depending on SignedCms exposing it.
        /// </summary>
        private static byte[] ExtractCmsSignature(byte[] der)
        {
            // The path runs from the ContentInfo SEQUENCE to its contentType OID, then the [0]
            // wrapper, then the SignedData SEQUENCE.
            Tlv outer = Tlv.Read(der, 0);                         // ContentInfo
            Tlv contentType = Tlv.Read(der, outer.ValueOffset);   // OID
            // The wrapper starts right after the OID's value, at its value offset plus its length.
            Tlv wrapper = Tlv.Read(der, contentType.ValueOffset + contentType.Length); // [0]
            Tlv signedData = Tlv.Read(der, wrapper.ValueOffset);  // SignedData
            int p = signedData.ValueOffset;
            int end = signedData.ValueOffset + signedData.Length;
            Tlv signerInfos = null;
            // Keeps the last field of SignedData. In CMS that is the signerInfos SET, tag 0x31,
            // which comes after the optional certificates and CRLs.
            while (p < end)
            {
                Tlv item = Tlv.Read(der, p);
                signerInfos = item;
                p = item.ValueOffset + item.Length;
            }
            if (signerInfos == null || signerInfos.Tag != 0x31)
                throw new CryptographicException("The signed message has an unexpected structure.");

            // Only the first SignerInfo is read, and SignThroughCms adds exactly one signer.
            Tlv signerInfo = Tlv.Read(der, signerInfos.ValueOffset);
            int q = signerInfo.ValueOffset;
            int qEnd = signerInfo.ValueOffset + signerInfo.Length;
            byte[] signature = null;
            // The only top-level OCTET STRING (tag 0x04) in a SignerInfo is the signature, since
            // the signed and unsigned attributes carry context tags. If several matched, the last
            // would win.
            while (q < qEnd)
            {
                Tlv field = Tlv.Read(der, q);
                if (field.Tag == 0x04)
                {
                    signature = new byte[field.Length];
                    Buffer.BlockCopy(der, field.ValueOffset, signature, 0, field.Length);
                }
                q = field.ValueOffset + field.Length;
            }
            if (signature == null)
                throw new CryptographicException("The signature value was not found in the signed message.");
            return signature;
        }

        /// <summary>
        /// A minimal DER header reader that takes a single-byte tag and a short-form or long-form
        /// length.
        /// </summary>
        private sealed class Tlv
        {
            public int Tag, Length, ValueOffset;
            public static Tlv Read(byte[] data, int offset)
            {
                Tlv t = new Tlv();
                t.Tag = data[offset];
                int p = offset + 1;
                // A length byte below 0x80 is the length itself. For example, 0x82 0x01 0x2C means
                // 2 length octets, giving 0x012C, which is 300, with ValueOffset at offset + 4.
                int len = data[p++];
                if ((len & 0x80) != 0)
                {
                    int octets = len & 0x7F;
                    len = 0;
                    for (int i = 0; i < octets; i++)
                        len = (len << 8) | data[p++];
                }
                t.Length = len;
                // ValueOffset points past the header, so the next sibling starts at ValueOffset +
                // Length.
                t.ValueOffset = p;
                return t;
            }
        }

        /// <summary>
        /// Only the key objects are disposed, and Certificate stays with the caller.
        /// </summary>
        public void Dispose()
        {
            if (_rsa != null) _rsa.Dispose();
            if (_ecdsa != null) _ecdsa.Dispose();
        }
    }
}
