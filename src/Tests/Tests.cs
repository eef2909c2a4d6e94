/*
 * Runs three diagnostics against a signing key described by KeySourceSettings and writes every
 * finding into a Report. SignerFactory opens the key as either a PKCS#11 signer or a Windows
 * signer; when no certificate file is given, it first finds the certificate on the token.
 * SignatureTests opens the key once and signs random data with each configured hash through cases
 * built for the signer type. It verifies each signature, checks that altered data is rejected, and
 * then writes a verdict. SpeedTest counts signatures across threads over a fixed time and reports
 * throughput and latency percentiles, while ContinuousTest signs at an interval, reopens the key
 * after each failure and logs when signing stops and resumes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DigitalCertificateTester.Diagnostics;
using DigitalCertificateTester.Engine;

namespace DigitalCertificateTester.Tests
{
    // ------------------------------------------------------------------
    // Everything needed to run the signing test.
    // ------------------------------------------------------------------
    internal sealed class TestOptions
    {
        // Hash algorithms to try when signing (SHA-256, SHA-384, SHA-512).
        public System.Collections.Generic.List<string> HashOids =
            new System.Collections.Generic.List<string>
            {
                "2.16.840.1.101.3.4.2.1", "2.16.840.1.101.3.4.2.2", "2.16.840.1.101.3.4.2.3",
            };

        /// <summary>
        /// Size in bytes of the random data signed in each case; it must be at least 1, because Run
        /// alters the byte at index DataSize / 2.
        /// </summary>
        public int DataSize = 1024;

        // SignData lets the provider hash the data itself; SignHash hashes
        // the data first and passes the digest.
        public bool SignData = true;
        /// <summary>
        /// Has no effect with a PKCS#11 signer, because BuildCases adds the SignHash case only for
        /// other signers.
        /// </summary>
        public bool SignHash = true;

        // RSA-PSS variants, optional.
        public bool RsaPss = true;

        // CMS/PKCS#7 path.
        public bool CmsFallback = true;

        // PKCS#11 only: use the token's own hash mechanisms.
        public bool TokenHash = true;

        /// <summary>
        /// Number of extra signatures after the first one in each case, used only for the averaged
        /// second timing; negative values count as zero.
        /// </summary>
        public int WarmRuns = 3;
        /// <summary>
        /// When set, the certificate and key are inspected: before opening for non-PKCS#11 sources,
        /// and after opening for PKCS#11, whose certificate comes from the signer.
        /// </summary>
        public bool Inspect = true;
    }

    /// <summary>
    /// Builds an IKeySigner from KeySourceSettings and times the open; the signature test and the
    /// loop test use it for every source, the speed test only for PKCS#11.
    /// </summary>
    internal static class SignerFactory
    {
        // Opens a signer from the source settings.
        public static IKeySigner Open(KeySourceSettings s, Report report,
                                      string section, out double openMs,
                                      int sessions = 0)
        {
            // The stopwatch starts before the token scan, so on the PKCS#11 path openMs includes
            // scanning as well as opening the key.
            Stopwatch sw = Stopwatch.StartNew();
            IKeySigner signer;
            if (s.Kind == SourceKind.Pkcs11)
            {
                X509Certificate2 certFromFile = null;
                if (!string.IsNullOrEmpty(s.CertificateFile))
                {
                    // A configured certificate file takes precedence and skips the token scan
                    // entirely.
                    certFromFile = new X509Certificate2(s.CertificateFile);
                }
                else
                {
                    // Look for the certificate without a login first, then
                    // with the PIN if nothing suitable was found.
                    Report scan = new Report();
                    // Scan messages go to a private Report, so they reach the caller only as an
                    // exception message when no certificate is picked.
                    var certs = Pkcs11Inspector.Scan(s.Pkcs11Library, scan, null);
                    // Without a thumbprint, a certificate is picked only when exactly one was
                    // found. With a thumbprint, the first certificate whose thumbprint matches is
                    // taken, after spaces are removed and ignoring case; for example 'AB 12 CD'
                    // matches 'ab12cd'.
                    TokenCertificate pick = string.IsNullOrEmpty(s.Thumbprint)
                        ? (certs.Count == 1 ? certs[0] : null)
                        : certs.FirstOrDefault(c =>
                            string.Equals(c.Certificate.Thumbprint,
                                          s.Thumbprint.Replace(" ", string.Empty),
                                          StringComparison.OrdinalIgnoreCase));
                    // The second scan runs only when a PIN is configured, and its list replaces
                    // the first, so the counts and messages below refer to it.
                    if (pick == null && !string.IsNullOrEmpty(s.Pkcs11Pin))
                    {
                        certs = Pkcs11Inspector.Scan(s.Pkcs11Library, scan, s.Pkcs11Pin);
                        if (string.IsNullOrEmpty(s.Thumbprint))
                        {
                            pick = certs.Count == 1 ? certs[0] : null;
                        }
                        else
                        {
                            pick = certs.FirstOrDefault(c =>
                                string.Equals(c.Certificate.Thumbprint,
                                              s.Thumbprint.Replace(" ", string.Empty),
                                              StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    if (pick == null)
                    {
                        // The first error logged by either scan becomes the exception message,
                        // with a trailing space-and-bracketed part removed; for example 'Login
                        // failed [x]' becomes 'Login failed'.
                        if (scan.HasErrors)
                        {
                            throw new CryptographicException(
                                Regex.Replace(scan.Items.First(i => i.Level == Level.Error).Value,
                                              @"\s+\[[^\]]*\]$", string.Empty));
                        }
                        // An empty list and a list with no usable match get different messages;
                        // the number shown comes from the last scan.
                        throw new CryptographicException(certs.Count == 0
                            ? "No certificate was found on the PKCS#11 device without a login. Select the certificate file (.CER) of the key."
                            : "Select the certificate on the token (" + certs.Count
                              + " certificates were found).");
                    }
                    certFromFile = pick.Certificate;
                    // A negative slot means none was configured; it is then set to the slot of the
                    // token where the picked certificate was found.
                    if (s.Slot < 0)
                    {
                        s.Slot = pick.SlotIndex;
                    }
                }
                // A sessions argument above zero overrides the configured count; otherwise the
                // configured Sessions is used, raised to at least 1.
                signer = new Pkcs11KeySigner(s.Pkcs11Library, s.Slot,
                    s.Pkcs11Pin, certFromFile,
                    sessions > 0 ? sessions : Math.Max(1, s.Sessions));
            }
            else
            {
                // Every non-PKCS#11 kind loads the certificate first; only SmartCard sources pass
                // their PIN, and the others pass null.
                X509Certificate2 cert = CertificateLoader.Load(s, out _);
                signer = WindowsKeySigner.Open(cert,
                    s.Kind == SourceKind.SmartCard ? s.SmartCardPin : null);
            }
            openMs = sw.Elapsed.TotalMilliseconds;
            return signer;
        }
    }

    // ------------------------------------------------------------------
    // Signing self test.
    // ------------------------------------------------------------------
    internal static class SignatureTests
    {
        /// <summary>
        /// Section under which both the signature summary line and the verdict are added.
        /// </summary>
        private const string Summary = "Result";

        /// <summary>
        /// Returns true only when no core case failed and at least one case verified. A failure
        /// while loading or opening the key writes a verdict and returns false at once. The steps
        /// run in order: load and inspect, open, sign each case for each hash, then summarise.
        /// </summary>
        public static bool Run(KeySourceSettings source, TestOptions options, Report report)
        {
            // ok counts verified cases, failed counts core cases that went wrong, and optional
            // counts non-core cases that went wrong for any reason.
            int ok = 0, failed = 0, optional = 0;

            // Inspect the certificate first: this alone often explains a
            // failure.
            IKeySigner signer = null;
            X509Certificate2 certificate = null;
            try
            {
                // PKCS#11 sources are inspected only after opening, because their certificate may
                // come from the token through the signer.
                if (options.Inspect && source.Kind != SourceKind.Pkcs11)
                {
                    certificate = CertificateLoader.Load(source, out _);
                    KeyInspector.Inspect(certificate, source, report);
                }
            }
            catch (Exception ex)
            {
                // Reached by any exception from loading the certificate or from the inspection,
                // and the test ends here.
                ErrorExplainer.AddTo(report, "Certificate and key",
                    "Certificate cannot be loaded", ex, Level.Error);
                report.Add(Summary, "Verdict",
                    "The certificate cannot be loaded, so it cannot be used to sign.", Level.Error);
                return false;
            }

            double openMs;
            try
            {
                signer = SignerFactory.Open(source, report,
                                            "Open", out openMs);
                report.Add("Open the key", "Key", signer.KeyDescription, Level.Info);
                // Above 1000 ms a note is added to the text, and above 5000 ms the level becomes
                // Warn; for example 2500 ms is reported as Ok with the slow note.
                report.Add("Open the key", "Time to open the key",
                    Math.Round(openMs) + " ms" + (openMs > 1000
                        ? " (slow: the first signature of an application pays it)" : string.Empty),
                    openMs > 5000 ? Level.Warn : Level.Ok);
                if (options.Inspect && source.Kind == SourceKind.Pkcs11)
                {
                    KeyInspector.Inspect(signer.Certificate, source, report);
                }

                // Which PKCS#11 object holds the key and which slot was used.
                var pkcs11Signer = signer as Pkcs11KeySigner;
                if (pkcs11Signer != null)
                {
                    report.Add("Open the key", "Private key on the device",
                               pkcs11Signer.DescribeKeyObject(), Level.Info);
                }
                // A SlotIndexUsed below zero means there is no slot to report; otherwise it is
                // compared with the configured slot, and a difference is a warning.
                if (pkcs11Signer != null && pkcs11Signer.SlotIndexUsed >= 0)
                {
                    bool moved = pkcs11Signer.SlotIndexUsed != source.Slot;
                    report.Add("Open the key", "Slot used", pkcs11Signer.SlotIndexUsed
                        + " (token '" + pkcs11Signer.SlotTokenLabel + "')"
                        + (moved ? " - NOT the configured slot " + source.Slot
                            + ": the certificate was found on this token, so it was used "
                            + "(the order of the slots can change when tokens are plugged or unplugged)" : string.Empty),
                        moved ? Level.Warn : Level.Info);
                }
            }
            catch (Exception ex)
            {
                // Opening may have succeeded before a later report step threw, so the signer is
                // disposed here; the using block below is never reached on this path.
                if (signer != null) { signer.Dispose(); }
                ErrorExplainer.AddTo(report, "Open the key",
                    "The private key cannot be opened", ex, Level.Error);
                // certificate is still null here for PKCS#11 sources or when inspection is off.
                KeyInspector.ExplainProviderFailure(certificate, report);
                report.Add(Summary, "Verdict",
                    "The private key cannot be opened: the certificate CANNOT be used to sign from this process.",
                    Level.Error);
                return false;
            }

            // The signer is disposed when all cases finish, including when something outside the
            // per-case catch throws.
            using (signer)
            {
                // The same random data and tampered copy are used for every hash and every case.
                byte[] data = Hashes.RandomData(options.DataSize);
                byte[] tampered = (byte[])data.Clone();
                // Flip a byte in the middle of the data: a signature that
                // verifies for data that is not what was signed voids the
                // tool's conclusion.
                tampered[tampered.Length / 2] ^= 0x5A;

                // Same explanation printed once.
                var seenFailures = new System.Collections.Generic.HashSet<string>();
                // Ensures the provider-failure explanation is added at most once per run.
                bool explainedKeyFailure = false;
                X509Certificate2 signingCertificate = signer.Certificate;
                // For each hash, the digests of the data and of the tampered copy are computed
                // once and shared by all cases of that hash.
                foreach (string hashOid in options.HashOids)
                {
                    HashInfo hash = Hashes.Get(hashOid);
                    string section = "Signature " + hash.Name;
                    byte[] digest = Hashes.Compute(data, hashOid);
                    byte[] badDigest = Hashes.Compute(tampered, hashOid);

                    // Cases are rebuilt for each hash because their delegates capture that hash's
                    // OID.
                    foreach (Case test in BuildCases(signer, options, hash))
                    {
                        byte[] signature = null;
                        double firstMs = 0;
                        try
                        {
                            // Only the first signature is timed here; verification falls outside
                            // the timing.
                            Stopwatch sw = Stopwatch.StartNew();
                            signature = test.Sign(data, digest);
                            firstMs = sw.Elapsed.TotalMilliseconds;

                            bool valid = test.Verify(data, digest, signature);
                            bool acceptsTampered;
                            // The tampered check passes the tampered data and its own digest, so
                            // both data-based and digest-based cases see altered input; a
                            // CryptographicException counts as rejection.
                            try { acceptsTampered = test.Verify(tampered, badDigest, signature); }
                            catch (CryptographicException) { acceptsTampered = false; } // signature of wrong length etc.

                            double warmMs = 0;
                            // Example: WarmRuns 3 taking 90 ms in total gives 30 ms per signature.
                            // An exception during a warm signature goes to the catch below, so the
                            // case counts as failed even though its first signature verified.
                            int warm = Math.Max(0, options.WarmRuns);
                            if (warm > 0)
                            {
                                Stopwatch w = Stopwatch.StartNew();
                                for (int i = 0; i < warm; i++) { test.Sign(data, digest); }
                                warmMs = w.Elapsed.TotalMilliseconds / warm;
                            }

                            // EC signatures are described as IEEE P1363 r||s, with their length
                            // after conversion to DER shown alongside.
                            string kind = signature.Length + " bytes"
                                + (signer.IsEc ? " (IEEE P1363 r||s; DER form "
                                    + Der.EcdsaRawToDer(signature).Length + " bytes)" : string.Empty);
                            string timing = "first " + Math.Round(firstMs, 1) + " ms"
                                + (warm > 0 ? ", then " + Math.Round(warmMs, 1) + " ms" : string.Empty);

                            // A signature that does not verify is checked before tampered
                            // acceptance, so a case failing both checks is reported only as not
                            // verifying.
                            if (!valid)
                            {
                                if (test.Core) { failed++; } else { optional++; }
                                report.Add(section, test.Name,
                                    "the signature was created but does NOT verify with the public key of the certificate ("
                                    + kind + ") - the key on the device does not match the certificate, or the provider returned a wrong signature",
                                    test.Core ? Level.Error : Level.Warn);
                            }
                            else if (acceptsTampered)
                            {
                                // Accepting tampered data is reported as Error even for optional
                                // cases, though it still counts toward optional rather than
                                // failed.
                                if (test.Core) { failed++; } else { optional++; }
                                report.Add(section, test.Name,
                                    "the verification accepted MODIFIED data: the verification of this method is not reliable",
                                    Level.Error);
                            }
                            else
                            {
                                ok++;
                                report.Add(section, test.Name,
                                    "signed and verified (" + kind + "); modified data rejected; " + timing, Level.Ok);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are keyed by the innermost exception's type name and
                            // message, so the same root cause seen under another hash counts as a
                            // repeat.
                            string key = Unroll(ex).GetType().Name + Unroll(ex).Message;
                            bool repeat = seenFailures.Contains(key);
                            seenFailures.Add(key);
                            if (test.Core) { failed++; } else { optional++; }
                            // A non-core case refused as unsupported is only Info; this check
                            // comes before repeat detection, so such repeats are still listed as
                            // unsupported.
                            if (!test.Core && IsNotSupported(ex))
                            {
                                report.Add(section, test.Name, "not supported by this provider/device ("
                                    + Unroll(ex).Message.Trim() + ") - optional method", Level.Info);
                            }
                            else if (repeat)
                            {
                                report.Add(section, test.Name, "failed, same cause as above ("
                                    + Unroll(ex).Message.Trim() + ")", test.Core ? Level.Error : Level.Warn);
                            }
                            else
                            {
                                ErrorExplainer.AddTo(report, section, test.Name, ex,
                                    test.Core ? Level.Error : Level.Warn);
                            }

                            // Only the first new failure of a core case triggers the provider
                            // explanation, using the signer's certificate.
                            if (test.Core && !explainedKeyFailure && !repeat)
                            {
                                explainedKeyFailure = true;
                                KeyInspector.ExplainProviderFailure(signingCertificate, report);
                            }
                        }
                    }
                }

                var pk = signer as Pkcs11KeySigner;
                // Checked after all cases, so the reload count covers the whole signing phase.
                if (pk != null && pk.Reloads > 0)
                {
                    report.Add("Open the key", "Library reloads",
                        pk.Reloads + " (the connection with the device was lost and re-established during the test)",
                        Level.Warn);
                }
            }

            // If no case was built, for example when HashOids is empty, ok stays 0 and the verdict
            // is negative.
            bool consistent = failed == 0 && ok > 0;
            report.Add(Summary, "Signatures",
                ok + " verified, " + failed + " failed"
                + (optional > 0 ? ", " + optional + " optional method(s) not available" : string.Empty),
                consistent ? Level.Ok : Level.Error);
            report.Add(Summary, "Verdict",
                consistent
                    ? "The certificate CAN be used to sign from this process (" + WhoAmI()
                      + "): every signing method tested worked and verified."
                    : "The certificate CANNOT be used reliably to sign from this process ("
                      + WhoAmI() + "). See the failed lines above for the cause and what to do.",
                consistent ? Level.Ok : Level.Error);
            return consistent;
        }

        private static string WhoAmI()
        {
            // Account name of the current Windows identity, shown in the verdict because the
            // result holds for this process's identity.
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }

        private static Exception Unroll(Exception ex)
        {
            // Walks to the innermost exception; only its type and message are used by the callers.
            while (ex.InnerException != null) { ex = ex.InnerException; }
            return ex;
        }

        // An optional method the provider does not offer says so through a
        // PKCS#11 return code or a "not supported" exception; it is reported
        // as such instead of being presented as a broken feature.
        private static bool IsNotSupported(Exception ex)
        {
            // Checks every exception in the chain from outer to inner, so a refusal wrapped in
            // another exception is still recognised.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                var p = e as Net.Pkcs11Interop.Common.Pkcs11Exception;
                if (p != null && (p.RV == Net.Pkcs11Interop.Common.CKR.CKR_MECHANISM_INVALID
                    || p.RV == Net.Pkcs11Interop.Common.CKR.CKR_FUNCTION_NOT_SUPPORTED
                    || p.RV == Net.Pkcs11Interop.Common.CKR.CKR_MECHANISM_PARAM_INVALID))
                {
                    return true;
                }
                if (e is NotSupportedException || e is PlatformNotSupportedException)
                {
                    return true;
                }
                // HResult is a signed int; the unchecked cast allows comparison with the unsigned
                // hexadecimal constants below.
                uint u = unchecked((uint)e.HResult);
                // NTE_NOT_SUPPORTED / NTE_BAD_ALGID / NTE_INVALID_PARAMETER:
                // the provider refused the algorithm or parameters.
                if (u == 0x80090029 || u == 0x80090008 || u == 0x80090027)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One signing method under test. Sign receives (data, digest) and Verify receives (data,
        /// digest, signature), and each delegate uses only the arguments its method needs. Core
        /// decides whether a failure counts as failed or only as optional.
        /// </summary>
        private sealed class Case
        {
            public string Name;
            public bool Core;
            public Func<byte[], byte[], byte[]> Sign;
            public Func<byte[], byte[], byte[], bool> Verify;
        }

        /// <summary>
        /// Builds the cases for one signer and one hash. SignData is added when enabled, SignHash
        /// only for non-PKCS#11 signers, PSS and CMS only for Windows RSA keys, and token hashing
        /// only for PKCS#11 signers with a matching mechanism.
        /// </summary>
        private static System.Collections.Generic.List<Case> BuildCases(IKeySigner signer,
                                                          TestOptions o, HashInfo hash)
        {
            var cases = new System.Collections.Generic.List<Case>();
            X509Certificate2 cert = signer.Certificate;
            string oid = hash.Oid;

            // Both shared verifiers check against the certificate's public key with PSS off; the
            // PSS cases pass true instead.
            Func<byte[], byte[], byte[], bool> verifyData =
                (d, dig, s) => SignatureVerifier.VerifyData(cert, d, s, oid, false);
            Func<byte[], byte[], byte[], bool> verifyHash =
                (d, dig, s) => SignatureVerifier.VerifyHash(cert, dig, s, oid, false);

            var win = signer as WindowsKeySigner;
            var pk = signer as Pkcs11KeySigner;

            if (o.SignData)
            {
                // The PKCS#11 name shows the raw mechanism chosen by IsEc: CKM_ECDSA for EC keys,
                // otherwise CKM_RSA_PKCS.
                cases.Add(new Case
                {
                    Name = pk != null
                        ? "Sign the data (hash on the host, mechanism CKM_" + (signer.IsEc ? "ECDSA" : "RSA_PKCS") + ")"
                        : "SignData (the provider hashes and signs)",
                    Core = true,
                    Sign = (d, dig) => signer.SignData(d, oid),
                    Verify = verifyData,
                });
            }

            // Skipped for PKCS#11 signers even when SignHash is enabled.
            if (o.SignHash && pk == null)
            {
                cases.Add(new Case
                {
                    Name = "SignHash (the caller hashes, the provider signs the digest)",
                    Core = true,
                    Sign = (d, dig) => signer.SignHash(dig, oid),
                    Verify = verifyHash,
                });
            }

            if (win != null && !win.IsEc && o.RsaPss)
            {
                cases.Add(new Case
                {
                    Name = "RSA-PSS SignData",
                    Core = false,
                    Sign = (d, dig) => win.SignDataPss(d, oid),
                    Verify = (d, dig, s) => SignatureVerifier.VerifyData(cert, d, s, oid, true),
                });
                cases.Add(new Case
                {
                    Name = "RSA-PSS SignHash",
                    Core = false,
                    Sign = (d, dig) => win.SignHashPss(dig, oid),
                    Verify = (d, dig, s) => SignatureVerifier.VerifyHash(cert, dig, s, oid, true),
                });
            }

            if (win != null && !win.IsEc && o.CmsFallback)
            {
                // Holds the CMS blob from the latest Sign call; Verify ignores the signature bytes
                // it receives and checks this blob instead. Run verifies right after the first
                // Sign and before the warm runs, so both checks see the first signature's CMS.
                byte[] lastCms = null;
                cases.Add(new Case
                {
                    Name = "CMS fallback (SignedCms, for legacy CSPs)",
                    Core = false,
                    Sign = (d, dig) =>
                    {
                        byte[] cms;
                        byte[] sig = win.SignThroughCms(d, oid, out cms);
                        lastCms = cms;
                        return sig;
                    },
                    Verify = (d, dig, s) => WindowsKeySigner.VerifyCms(d, lastCms, cert),
                });
            }

            if (pk != null && o.TokenHash)
            {
                // Hash OIDs without a known pairing yield CKM_VENDOR_DEFINED, which skips this
                // case.
                var mechanism = TokenHashMechanism(signer.IsEc, hash);
                if (mechanism != Net.Pkcs11Interop.Common.CKM.CKM_VENDOR_DEFINED)
                {
                    // The device hashes the raw data itself, so the result is checked like a
                    // SignData signature.
                    cases.Add(new Case
                    {
                        Name = "Hash on the device (" + mechanism + ")",
                        Core = false,
                        Sign = (d, dig) => pk.SignWithMechanism(mechanism, d),
                        Verify = verifyData,
                    });
                }
            }
            return cases;
        }

        // PKCS#11 mechanism that pairs a key type with a hash.
        private static Net.Pkcs11Interop.Common.CKM TokenHashMechanism(
            bool ec, HashInfo hash)
        {
            // Matches exactly four OIDs: SHA-1 and the three SHA-2 OIDs used in the TestOptions
            // defaults; each is paired with the ECDSA or RSA PKCS mechanism according to ec.
            switch (hash.Oid)
            {
                case "1.3.14.3.2.26": return ec
                    ? Net.Pkcs11Interop.Common.CKM.CKM_ECDSA_SHA1
                    : Net.Pkcs11Interop.Common.CKM.CKM_SHA1_RSA_PKCS;
                case "2.16.840.1.101.3.4.2.1": return ec
                    ? Net.Pkcs11Interop.Common.CKM.CKM_ECDSA_SHA256
                    : Net.Pkcs11Interop.Common.CKM.CKM_SHA256_RSA_PKCS;
                case "2.16.840.1.101.3.4.2.2": return ec
                    ? Net.Pkcs11Interop.Common.CKM.CKM_ECDSA_SHA384
                    : Net.Pkcs11Interop.Common.CKM.CKM_SHA384_RSA_PKCS;
                case "2.16.840.1.101.3.4.2.3": return ec
                    ? Net.Pkcs11Interop.Common.CKM.CKM_ECDSA_SHA512
                    : Net.Pkcs11Interop.Common.CKM.CKM_SHA512_RSA_PKCS;
            }
            // Any other OID returns CKM_VENDOR_DEFINED, which BuildCases treats as meaning no
            // mechanism is available.
            return Net.Pkcs11Interop.Common.CKM.CKM_VENDOR_DEFINED;
        }
    }

    // ------------------------------------------------------------------
    // Speed test.
    // ------------------------------------------------------------------
    internal sealed class SpeedOptions
    {
        /// <summary>
        /// Hash used for every signature; the default is the first OID in the TestOptions list.
        /// </summary>
        public string HashOid = "2.16.840.1.101.3.4.2.1";
        public int DataSize = 1024;
        /// <summary>
        /// Run length in seconds; values below 1 run for one second.
        /// </summary>
        public int Seconds = 10;
        /// <summary>
        /// Number of workers; values below 1 run a single worker.
        /// </summary>
        public int Threads = 1;

        // Reuse one opened key per thread; false re-opens the key for every
        // signature.
        public bool ReuseKey = true;
    }

    internal static class SpeedTest
    {
        private const string Section = "Speed test";

        /// <summary>
        /// Opens or probes the key, pays the first-signature cost, then runs workers until the
        /// deadline or cancellation and reports count, rate and latencies. A failure during setup
        /// is reported and ends the test before any worker starts.
        /// </summary>
        public static void Run(KeySourceSettings source, SpeedOptions o, Report report,
                               CancellationToken cancel)
        {
            int threads = Math.Max(1, o.Threads);
            HashInfo hash = Hashes.Get(o.HashOid);
            byte[] data = Hashes.RandomData(o.DataSize);
            report.Add(Section, "Configuration",
                hash.Name + ", " + o.DataSize + " bytes of data, " + threads + " thread(s), "
                + o.Seconds + " seconds, " + (source.Kind == SourceKind.Pkcs11
                    ? "one PKCS#11 session per thread"
                    : (o.ReuseKey ? "the key is opened once per thread" : "the key is opened for every signature")),
                Level.Info);

            // A PKCS#11 key is opened once with one session per thread and
            // shared; a Windows key is opened through the factory.
            Func<IKeySigner> factory;
            IKeySigner shared = null;
            // PKCS#11 always uses the one shared signer, whatever ReuseKey says.
            bool reuse = o.ReuseKey || source.Kind == SourceKind.Pkcs11;
            try
            {
                if (source.Kind == SourceKind.Pkcs11)
                {
                    double openMs;
                    // threads is passed as the session count, overriding the configured Sessions.
                    shared = SignerFactory.Open(source, report, Section, out openMs, threads);
                    factory = () => shared;
                }
                else
                {
                    string ignored;
                    X509Certificate2 certificate = CertificateLoader.Load(source, out ignored);
                    string pin = source.Kind == SourceKind.SmartCard ? source.SmartCardPin : null;
                    factory = () => WindowsKeySigner.Open(certificate, pin);
                    // A probe signer confirms that the key opens and signs once before timing
                    // starts; it is then disposed, and the workers open their own keys.
                    using (IKeySigner probe = factory())
                    {
                        report.Add(Section, "Key", probe.KeyDescription, Level.Info);
                        probe.SignData(data, o.HashOid); // pays the first-signature cost once
                    }
                }
                // For PKCS#11, the shared signer's first signature is made here, outside the timed
                // run.
                if (shared != null)
                {
                    report.Add(Section, "Key", shared.KeyDescription, Level.Info);
                    shared.SignData(data, o.HashOid);
                }
            }
            catch (Exception ex)
            {
                ErrorExplainer.AddTo(report, Section, "The key cannot be used", ex, Level.Error);
                // shared is null on the Windows path, so only a PKCS#11 signer can need disposing
                // here.
                if (shared != null) { shared.Dispose(); }
                return;
            }

            var latencies = new ConcurrentBag<double>();
            // These counters are updated by all workers through Interlocked, and latencies go into
            // a concurrent bag.
            long errors = 0;
            string firstError = null;
            long count = 0;
            Stopwatch total = Stopwatch.StartNew();
            // The deadline uses the wall clock and throughput uses the stopwatch; both start here,
            // before the workers are scheduled.
            DateTime end = DateTime.UtcNow.AddSeconds(Math.Max(1, o.Seconds));
            Task.WaitAll(Enumerable.Range(0, threads).Select(i => Task.Run(() =>
            {
                IKeySigner own = null;
                try
                {
                    // With reuse and no shared signer, each worker opens its own key once. Without
                    // reuse, each signature opens and disposes a key inside the timed region, so
                    // the opening cost is part of the latency.
                    if (reuse && shared == null)
                    {
                        own = factory();
                    }
                    while (DateTime.UtcNow < end && !cancel.IsCancellationRequested)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        try
                        {
                            if (shared != null) { shared.SignData(data, o.HashOid); }
                            else if (reuse) { own.SignData(data, o.HashOid); }
                            else { using (IKeySigner s = factory()) { s.SignData(data, o.HashOid); } }
                            // Only successful signatures add a latency and a count; failed ones
                            // are counted only in errors.
                            latencies.Add(sw.Elapsed.TotalMilliseconds);
                            Interlocked.Increment(ref count);
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref errors);
                            // Stores the summary only while firstError is still null, so later
                            // errors from any worker never replace the first.
                            Interlocked.CompareExchange(ref firstError,
                                ErrorExplainer.Explain(ex).Summary, null);
                        }
                    }
                }
                finally
                {
                    if (own != null) { own.Dispose(); }
                }
            })).ToArray());
            total.Stop();
            // Disposed only after every worker has finished with the shared signer.
            if (shared != null) { shared.Dispose(); }

            double[] sorted = latencies.OrderBy(x => x).ToArray();
            // Throughput divides by stopwatch time floored at 1 ms. For example, 600 signatures in
            // 10 s give 60 per second and 3600 per minute, and with 4 threads 15 per thread.
            double seconds = Math.Max(0.001, total.Elapsed.TotalSeconds);
            double perSecond = count / seconds;
            report.Add(Section, "Signatures", count + " signatures in " + Math.Round(seconds, 1)
                + " s, " + errors + " error(s)", errors == 0 ? Level.Ok : Level.Error);
            // Latency figures need at least one success, because sorted is empty otherwise and
            // First would throw.
            if (count > 0)
            {
                report.Add(Section, "Speed", Math.Round(perSecond, 1) + " signatures per second = "
                    + Math.Round(perSecond * 60) + " signatures per minute", errors == 0 ? Level.Ok : Level.Warn);
                report.Add(Section, "Latency", "min " + Math.Round(sorted.First(), 1)
                    + " ms, average " + Math.Round(sorted.Average(), 1)
                    + " ms, median " + Math.Round(Percentile(sorted, 0.50), 1)
                    + " ms, 95th percentile " + Math.Round(Percentile(sorted, 0.95), 1)
                    + " ms, max " + Math.Round(sorted.Last(), 1) + " ms", Level.Info);
                if (threads > 1)
                {
                    report.Add(Section, "Per thread", Math.Round(perSecond / threads, 1)
                        + " signatures per second", Level.Info);
                }
            }
            if (errors > 0)
            {
                report.Add(Section, "First error", firstError, Level.Error);
            }
        }

        /// <summary>
        /// Nearest-rank percentile over ascending data: index = ceil(p * n) - 1, clamped to the
        /// array. With 20 values, p = 0.95 gives index 18 (the 19th value) and p = 0.5 gives index
        /// 9; an empty array gives 0.
        /// </summary>
        private static double Percentile(double[] sorted, double p)
        {
            if (sorted.Length == 0) { return 0; }
            int index = (int)Math.Ceiling(p * sorted.Length) - 1;
            return sorted[Math.Max(0, Math.Min(sorted.Length - 1, index))];
        }
    }

    // ------------------------------------------------------------------
    // Loop test: keep signing and log when the certificate stops working,
    // for the case "it works all day and then fails at night": the outage
    // length and what error the signer gets are the evidence.
    // ------------------------------------------------------------------
    internal static class ContinuousTest
    {
        private const string Section = "Continuous test";

        /// <summary>
        /// Signs a fixed 256-byte random buffer every intervalSeconds until cancelled or until
        /// maxSeconds elapse, where 0 or less means no limit. wasWorking is null before the first
        /// attempt, true while signing works and false during an outage. Only changes of state are
        /// logged, so a long outage gives one failure line and one recovery line.
        /// </summary>
        public static void Run(KeySourceSettings source, string hashOid, int intervalSeconds,
                               int maxSeconds, Report report, CancellationToken cancel)
        {
            IKeySigner signer = null;
            bool? wasWorking = null;
            // Start time of the current outage; it is meaningful only while wasWorking is false.
            DateTime failedAt = DateTime.MinValue;
            int count = 0, failures = 0, outages = 0;
            // Total length of all outages, including one still open when the loop ends.
            TimeSpan outage = TimeSpan.Zero;
            // Local time is used both for elapsed time and for the HH:mm:ss stamps in the log.
            DateTime started = DateTime.Now;
            byte[] data = Hashes.RandomData(256);
            report.Add(Section, "Started", started.ToString("HH:mm:ss")
                       + ": signing every " + intervalSeconds + " s with "
                       + Hashes.Get(hashOid).Name + ". Disconnect and reconnect the token/HSM to see the reaction.",
                       Level.Info);
            while (!cancel.IsCancellationRequested
                   && (maxSeconds <= 0 || (DateTime.Now - started).TotalSeconds < maxSeconds))
            {
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    // The key is opened on the first round and after every failure, so a failure
                    // to open counts as a signing failure.
                    if (signer == null) { signer = SignerFactory.Open(source, report, Section, out _); }
                    byte[] signature = signer.SignData(data, hashOid);
                    // Verify the signature itself, not just "the provider
                    // emitted bytes".
                    if (!SignatureVerifier.VerifyData(
                            signer.Certificate, data, signature, hashOid, false))
                    {
                        throw new CryptographicException(
                            "The signature does not verify with the public key of the certificate.");
                    }
                    count++;
                    // Logs only when the state changes to working: a recovery reports the outage
                    // length, and the first success reports how long that round took.
                    if (wasWorking != true)
                    {
                        if (wasWorking == false)
                        {
                            TimeSpan length = DateTime.Now - failedAt;
                            outage += length;
                            report.Add(Section, DateTime.Now.ToString("HH:mm:ss"),
                                "SIGNING WORKS AGAIN after " + Math.Round(length.TotalSeconds)
                                + " s of outage", Level.Ok);
                        }
                        else
                        {
                            report.Add(Section, DateTime.Now.ToString("HH:mm:ss"),
                                "signing works (" + Math.Round(sw.Elapsed.TotalMilliseconds) + " ms)", Level.Ok);
                        }
                        wasWorking = true;
                    }
                }
                catch (Exception ex)
                {
                    failures++;
                    // The signer is dropped after any failure so that the next round reopens the
                    // key; errors from disposing it are ignored.
                    if (signer != null)
                    {
                        try { signer.Dispose(); } catch { }
                        signer = null; // reopen on the next round
                    }
                    // Only the first failure of an outage is logged, with its code and at most two
                    // remedies; later failures only raise the failures count.
                    if (wasWorking != false)
                    {
                        outages++;
                        failedAt = DateTime.Now;
                        wasWorking = false;
                        var explanation = ErrorExplainer.Explain(ex);
                        report.Add(Section,
                            DateTime.Now.ToString("HH:mm:ss"), "SIGNING FAILED: "
                            + explanation.Summary + (explanation.Code.Length > 0 ? " [" + explanation.Code + "]" : string.Empty), Level.Error);
                        foreach (string r in explanation.Remedies.Take(2))
                        {
                            report.Add(Section, "  What to do", r, Level.Info);
                        }
                    }
                }
                // The interval counts from the start of the round: with 5 s and a 1200 ms round
                // the wait is 3800 ms, and a round longer than the interval waits 0.
                int wait = Math.Max(0, intervalSeconds * 1000 - (int)sw.ElapsedMilliseconds);
                // WaitOne returns true when cancellation is signalled, which ends the loop at once
                // instead of after the full wait.
                if (cancel.WaitHandle.WaitOne(wait)) { break; }
            }
            if (signer != null) { signer.Dispose(); }
            // An outage still running at the end is counted up to the current time.
            if (wasWorking == false)
            {
                outage += DateTime.Now - failedAt;
            }
            // A run with any failed round finishes as Warn rather than Ok.
            report.Add(Section, "Finished", "ran " + Math.Round((DateTime.Now - started).TotalSeconds)
                + " s: " + count + " signatures OK, " + failures + " failed, " + outages
                + " outage(s), " + Math.Round(outage.TotalSeconds) + " s without signing",
                failures == 0 ? Level.Ok : Level.Warn);
        }
    }
}
