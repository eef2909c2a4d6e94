/*
 * Runs each job the window offers by calling the engine and diagnostics classes directly, then
 * checks the items each job adds to a Report. The jobs run against the test PFX, a temporary
 * registry provider entry and the current user's certificate store. Every test builds its own
 * Report. Tests that change machine state undo it in a finally block, so a failed assertion leaves
 * nothing behind. The store test also goes through CliTests.Cli to reach the same signing path
 * from the command line.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DigitalCertificateTester.Diagnostics;
using DigitalCertificateTester.Engine;
using Microsoft.Win32;
using Xunit;

namespace DigitalCertificateTester.Tests.Unit
{
    /// <summary>One test a job of the window, through the classes its buttons call.</summary>
    public class JobTests
    {
        /// <summary>
        /// Dotted OID form of SHA-256, which ContinuousTest takes in place of a hash name.
        /// </summary>
        private const string Sha256 = "2.16.840.1.101.3.4.2.1";

        [Fact]
        public void SigningTestsOnAPfxEndWithThePositiveVerdict()
        {
            Report report = new Report();
            // Default TestOptions are enough for a SHA-384 section to appear, and the last item is
            // the verdict, which must be Ok.
            Assert.True(SignatureTests.Run(Inputs.PfxSource(), new TestOptions(), report));
            Assert.Contains(report.Items, i => i.Section == "Signature SHA-384" && i.Name.StartsWith("SignHash") && i.Level == Level.Ok);
            Assert.Equal(Level.Ok, report.Items.Last().Level);
            Assert.Contains("CAN be used", report.Items.Last().Value);
        }

        [Fact]
        public void InspectionReportsTheCertificateAndTheKeyInMemory()
        {
            string file;
            // LoadPfx also returns a file value through its out parameter, which this test does
            // not use.
            X509Certificate2 certificate = CertificateLoader.LoadPfx(Inputs.Pfx, Inputs.Password, out file);
            Report report = new Report();
            KeyInspector.Inspect(certificate, Inputs.PfxSource(), report);
            Assert.Equal("CN=DCT-Test", report.Items.First(i => i.Name == "Subject").Value);
            Assert.Equal("RSA 2048 bits", report.Items.First(i => i.Name == "Public key").Value);
            Assert.Contains("in memory only", report.Items.First(i => i.Name == "Key provider").Value);
            Assert.False(report.HasErrors);
        }

        [Fact]
        public void SpeedTestCountsSignaturesOnEveryThread()
        {
            Report report = new Report();
            // One second on two threads: the total must not start with zero, and a per-thread
            // breakdown must be reported.
            SpeedTest.Run(Inputs.PfxSource(), new SpeedOptions { Seconds = 1, Threads = 2 }, report, CancellationToken.None);
            ReportItem signatures = report.Items.First(i => i.Name == "Signatures");
            Assert.Equal(Level.Ok, signatures.Level);
            Assert.DoesNotMatch("^0 signatures", signatures.Value);
            Assert.Contains(report.Items, i => i.Name == "Per thread");
        }

        [Fact]
        public void ContinuousTestSignsUntilItsTimeIsUp()
        {
            Report report = new Report();
            // The last item must be Finished, at Ok level, with no failed signatures counted.
            ContinuousTest.Run(Inputs.PfxSource(), Sha256, 1, 2, report, CancellationToken.None);
            Assert.Contains(report.Items, i => i.Value.StartsWith("signing works"));
            ReportItem finished = report.Items.Last();
            Assert.Equal("Finished", finished.Name);
            Assert.Equal(Level.Ok, finished.Level);
            Assert.Contains("0 failed", finished.Value);
        }

        [Fact]
        public void ProviderHealthFailsAProviderWhoseDllIsMissing()
        {
            // The provider entry goes under HKLM with Type 1 and an image path to a file that does
            // not exist, so its DLL is missing.
            const string key = @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\DCT Test Missing CSP";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue("Type", 1);
                k.SetValue("Image Path", "/nonexistent/dct-missing.dll");
            }
            try
            {
                Report report = new Report();
                // CheckAll returns a count that must be at least one while this broken entry is
                // present. The item name is matched ignoring case.
                Assert.True(ProviderHealth.CheckAll(report, false) >= 1);
                ReportItem item = report.Items.First(i => i.Name.Equals("CSP DCT Test Missing CSP", StringComparison.OrdinalIgnoreCase));
                Assert.Equal(Level.Error, item.Level);
                Assert.StartsWith("DLL MISSING", item.Value);
                Assert.Equal(Level.Error, report.Items.Last().Level);
            }
            finally
            {
                // DeleteSubKeyTree runs even when an assertion fails, so the fake provider does
                // not stay on the machine.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void AStoreCertificateWithASmartCardPinSignsThroughTheCommandLine()
        {
            X509Certificate2 certificate = Inputs.Certificate;
            // certmgr imports the PFX into the current user's My store with the test password
            // before the command line looks it up by thumbprint.
            Inputs.Run("certmgr", "-add -c -p " + Inputs.Password + " My " + Inputs.Pfx);
            try
            {
                Assert.Contains(CertificateLoader.ListStore(false, "My", true), c => c.Thumbprint == certificate.Thumbprint);
                string output;
                // The store is named as location\name. The source line must report that a smart
                // card PIN was given.
                int code = CliTests.Cli(out output, "/store", @"CurrentUser\My", "/thumbprint", certificate.Thumbprint,
                    "/scpin", Inputs.Pin, "/hash", "SHA-256");
                Assert.Equal(0, code);
                Assert.Contains("Source: Windows certificate store Current User\\My, smart card PIN given", output);
                Assert.Contains("[ OK ] Verdict: The certificate CAN be used", output);
            }
            finally
            {
                // The store is opened read-write and the same certificate is removed, so the
                // import does not outlive the test.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
                store.Close();
            }
        }
    }
}
