using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using DigitalCertificateTester.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalCertificateTester.Tests.Unit
{
    /// <summary>
    /// The inputs a user makes with the README's commands, made once per run in a folder of its
    /// own: an RSA key with its certificate, a PFX file in the encryption Mono reads, and a
    /// SoftHSM token "T1" holding the key and the certificate.
    /// </summary>
    internal static class Inputs
    {
        public const string Password = "secret";
        public const string Pin = "1234";
        public const string SoftHsm = "/usr/lib/softhsm/libsofthsm2.so";

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dct-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly Lazy<bool> Made = new Lazy<bool>(Make);
        private static readonly Lazy<bool> TokenMade = new Lazy<bool>(MakeToken);

        public static string Pfx { get { return Made.Value ? Path.Combine(Folder, "test.pfx") : null; } }
        public static string Cer { get { return Made.Value ? Path.Combine(Folder, "cert.der") : null; } }
        public static X509Certificate2 Certificate { get { return new X509Certificate2(Cer); } }

        /// <summary>The SoftHSM library, with SOFTHSM2_CONF set to the token folder of this run.</summary>
        public static string Token { get { return TokenMade.Value ? SoftHsm : null; } }

        public static KeySourceSettings PfxSource(string password = Password)
        {
            return new KeySourceSettings { Kind = SourceKind.Pfx, PfxPath = Pfx, PfxPassword = password };
        }

        private static bool Make()
        {
            Directory.CreateDirectory(Folder);
            // certmgr drops the key of a PFX when one of its private values is a leading zero byte
            // short of its full length (a Mono fault); openssl makes such a key now and then.
            do
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=DCT-Test -days 30");
            }
            while (!FullLength());
            Run("openssl", "x509 -in cert.pem -outform der -out cert.der");
            Run("openssl", "pkcs8 -topk8 -nocrypt -in key.pem -out key-pkcs8.pem");
            Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out test.pfx -passout pass:" + Password
                + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return true;
        }

        /// <summary>
        /// Whether every private value of key.pem has its full length: the INTEGERs are version, n,
        /// e, d, p, q, dp, dq and qinv; n carries a sign byte, d is as long as n without it and the
        /// others half as long.
        /// </summary>
        private static bool FullLength()
        {
            Run("openssl", "rsa -in key.pem -traditional -out rsa.pem");
            int[] l = Regex.Matches(Run("openssl", "asn1parse -in rsa.pem"), @"l=\s*(\d+) prim: INTEGER")
                .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            return l[3] >= l[1] - 1 && l.Skip(4).All(x => x >= (l[1] - 1) / 2);
        }

        private static bool MakeToken()
        {
            Made.Value.ToString();
            Directory.CreateDirectory(Path.Combine(Folder, "tokens"));
            File.WriteAllText(Path.Combine(Folder, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(Folder, "tokens") + "\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Folder, "softhsm2.conf"));
            foreach (string label in new[] { "T1", "T2" })
            {
                Run("softhsm2-util", "--init-token --free --label " + label + " --pin " + Pin + " --so-pin 5678");
                Run("softhsm2-util", "--import key-pkcs8.pem --token " + label + " --label k --id 01 --pin " + Pin);
                Run("pkcs11-tool", "--module " + SoftHsm + " --token-label " + label + " --login --pin " + Pin
                    + " --write-object cert.der --type cert --id 01 --label k");
            }
            return true;
        }

        public static string Run(string tool, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(tool + " " + arguments + ": " + output);
                return output;
            }
        }
    }
}
