using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DigitalCertificateTester.Cli;
using DigitalCertificateTester.UI;

namespace DigitalCertificateTester {
    /// <summary>
    /// Application entry point.
    /// With no arguments the interactive WinForms interface starts; with any
    /// switch the console (cron/automation) mode runs instead.
    /// </summary>
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // The handler is attached before any Pkcs11Interop type is touched, so the first
            // reference to the wrapper is resolved from the embedded resource.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;

            if (CliMain.IsCommandLine(args)) {
                return CliMain.Run(args);
            }

            // Both calls must run before the first form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
            return 0;
        }

        /// <summary>
        /// Loads the embedded Pkcs11Interop wrapper from the single published
        /// .exe, so no additional files are required.
        /// </summary>
        private static Assembly ResolveEmbedded(object sender, ResolveEventArgs e) {
            string name = new AssemblyName(e.Name).Name;
            // Only the wrapper is served from here; returning null lets the runtime continue
            // normal probing for every other assembly.
            if (!string.Equals(name, "Pkcs11Interop", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("Pkcs11Interop.dll")) {
                if (s == null) {
                    return null;
                }
                byte[] bytes = new byte[s.Length];
                s.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);   // load from bytes -> no file on disk
            }
        }
    }
}
