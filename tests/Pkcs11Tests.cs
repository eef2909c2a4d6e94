/*
 * Exercises the PKCS#11 path against the token library in Inputs.Token. The tests cover signing
 * with a key held on the device, scanning slots before and after login, a multi-threaded speed
 * run, a rejected PIN and a library that cannot be loaded. Source builds the settings most tests
 * start from. The scan results name two tokens, T1 and T2, each holding the same certificate and
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DigitalCertificateTester.Diagnostics;
using DigitalCertificateTester.Engine;
using Xunit;

namespace DigitalCertificateTester.Tests.Unit
{
    /// <summary>The PKCS#11 jobs against SoftHSM tokens made in the run's own folder.</summary>
    public class Pkcs11Tests
    {
        /// <summary>
        /// Returns a new settings object on each call, so a test can change one copy without
        /// affecting another.
        /// </summary>
        private static KeySourceSettings Source()
        {
            // Both tokens hold the certificate, so it is chosen by its thumbprint.
            return new KeySourceSettings { Kind = SourceKind.Pkcs11, Pkcs11Library = Inputs.Token, Pkcs11Pin = Inputs.Pin,
                Thumbprint = Inputs.Certificate.Thumbprint };
        }

        [Fact]
        public void SigningTestsSignWithBothMechanismsFromTheScanAndFromTheCerFile()
        {
            // The second source also names a certificate file and slot 0, so signing is tried both
            // from the scan alone and from the .cer file in a fixed slot.
            KeySourceSettings fromFile = Source();
            fromFile.CertificateFile = Inputs.Cer;
            fromFile.Slot = 0;
            foreach (KeySourceSettings source in new[] { Source(), fromFile })
            {
                Report report = new Report();
                // Only SHA-1 is requested, so the hash-on-device check uses CKM_SHA1_RSA_PKCS
                // alongside plain CKM_RSA_PKCS.
                Assert.True(SignatureTests.Run(source, new TestOptions { HashOids = { "1.3.14.3.2.26" } }, report));
                Assert.Contains(report.Items, i => i.Name.Contains("CKM_RSA_PKCS") && i.Level == Level.Ok);
                Assert.Contains(report.Items, i => i.Name == "Hash on the device (CKM_SHA1_RSA_PKCS)" && i.Level == Level.Ok);
                Assert.StartsWith("RSA 'k', CKA_ID 01, sign yes", report.Items.First(i => i.Name == "Private key on the device").Value);
                Assert.Contains("(token 'T", report.Items.First(i => i.Name == "Slot used").Value);
            }
        }

        [Fact]
        public void ScanListsTheCertificateAndAfterTheLoginTheKey()
        {
            Report before = new Report();
            // A null PIN scans without logging in. Both tokens report the certificate labelled k,
            // but no private key is visible yet.
            List<TokenCertificate> found = Pkcs11Inspector.Scan(Inputs.Token, before, null);
            Assert.Equal(new[] { "T1", "T2" }, found.Select(c => c.TokenLabel).OrderBy(l => l));
            Assert.Equal("k", found[0].Label);
            Assert.Contains(before.Items, i => i.Name == "Private keys" && i.Value.StartsWith("none visible"));

            Report after = new Report();
            // With the PIN, each of the two tokens must show exactly one private key after login.
            Pkcs11Inspector.Scan(Inputs.Token, after, Inputs.Pin);
            Assert.Equal(2, after.Items.Count(i => i.Name == "Private keys (after login)" && i.Value == "1"));
            Assert.False(after.HasErrors);
        }

        [Fact]
        public void SpeedTestSharesOneSignerWithASessionPerThread()
        {
            Report report = new Report();
            // Three threads share one signer, and the configuration line must say each thread gets
            // its own session.
            SpeedTest.Run(Source(), new SpeedOptions { Seconds = 1, Threads = 3 }, report, CancellationToken.None);
            Assert.Contains("one PKCS#11 session per thread", report.Items.First(i => i.Name == "Configuration").Value);
            Assert.Equal(Level.Ok, report.Items.First(i => i.Name == "Signatures").Level);
        }

        [Fact]
        public void AWrongPinIsRefusedOnceAndNotSentAgain()
        {
            // T2 is logged in by no other test, so the device sees this PIN.
            int slot = Pkcs11Inspector.Scan(Inputs.Token, new Report(), null).First(c => c.TokenLabel == "T2").SlotIndex;
            // The signer is disposed at the end of this block, before the scan below runs.
            using (Pkcs11KeySigner signer = new Pkcs11KeySigner(Inputs.Token, slot, "0000", Inputs.Certificate, 1))
            {
                // The first SignData fails with the device's CKR_PIN_INCORRECT and sets
                // PinRejected. The second call must still throw.
                CryptographicException first = Assert.Throws<CryptographicException>(() => signer.SignData(new byte[8], "1.3.14.3.2.26"));
                Assert.Contains("CKR_PIN_INCORRECT", first.Message);
                Assert.True(signer.PinRejected);
                Assert.Throws<CryptographicException>(() => signer.SignData(new byte[8], "1.3.14.3.2.26"));
            }
            Report report = new Report();
            // Scanning with the same wrong PIN must report that it was rejected before and that
            // the user PIN retry counter is low.
            Pkcs11Inspector.Scan(Inputs.Token, report, "0000");
            Assert.Contains(report.Items, i => i.Name == "Login" && i.Value.StartsWith("this PIN was rejected by the device before"));
            Assert.Contains(report.Items, i => i.Name == "User PIN" && i.Value.StartsWith("retry counter is low"));
        }

        [Fact]
        public void AMissingLibraryIsExplained()
        {
            Report report = new Report();
            // A missing library yields an empty list rather than an exception. The error text
            // carries the path and a [PKCS#11] tag, and an indented What to do item follows.
            Assert.Empty(Pkcs11Inspector.Scan("/nonexistent/libpkcs11.so", report, null));
            ReportItem scan = report.Items.First(i => i.Level == Level.Error);
            Assert.Equal("The PKCS#11 library was not found: /nonexistent/libpkcs11.so  [PKCS#11]", scan.Value);
            Assert.Contains(report.Items, i => i.Name == "  What to do");
        }
    }
}
