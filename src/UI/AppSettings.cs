/*
 * Holds the user's last choices as public fields whose initializers are the defaults. Load builds
 * an instance, then overwrites each field from values under a subkey of HKEY_CURRENT_USER.
 * Integers outside a per-field range are ignored, and read errors silently leave the defaults.
 * Save writes every field back under the same names. In demo mode Load returns pure defaults and
 * Save does nothing, so real preferences are neither shown nor changed.
 */
using System;
using Microsoft.Win32;

namespace DigitalCertificateTester.UI {
    /// <summary>
    /// Persists the last-used selection/options in the current user's registry.
    /// </summary>
    internal sealed class AppSettings {
        private const string KeyPath = @"Software\Secure Soft\Digital Certificate Tester";

        /// <summary>
        /// Load accepts 0 to 2 here; any other stored value leaves this default.
        /// </summary>
        public int SourceKind = 0;
        public int StoreLocation = 0;
        public string StoreName = "My";
        public string Thumbprint = string.Empty;
        public string PfxPath = string.Empty;
        public string Pkcs11Library = string.Empty;
        public int Slot = 0;
        public string CertificateFile = string.Empty;

        public bool Sha1 = false;
        public bool Sha256 = true;
        public bool Sha384 = true;
        public bool Sha512 = true;
        public int DataSize = 1024;
        public bool Pss = true;
        public bool Cms = true;
        public bool TokenHash = true;

        public int SpeedSeconds = 10;
        public int SpeedThreads = 1;
        public bool ReuseKey = true;

        public int Interval = 5;
        public int Identity = 0;
        public string User = string.Empty;
        public string Account = @"IIS AppPool\TSAPool";

        public static AppSettings Load() {
            AppSettings s = new AppSettings();
            if (Demo.Enabled) {
                return s;   // never read real preferences in demo mode
            }

            try {
                // OpenSubKey opens the key read-only and returns null when nothing has ever been
                // saved, which keeps all defaults.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KeyPath)) {
                    if (rk == null) {
                        return s;
                    }
                    // Each Int call takes an inclusive range. A value outside it, such as
                    // SourceKind 5, is dropped in favour of the current default rather than
                    // clamped.
                    s.SourceKind = Int(rk, "SourceKind", s.SourceKind, 0, 2);
                    s.StoreLocation = Int(rk, "StoreLocation", s.StoreLocation, 0, 1);
                    s.StoreName = Str(rk, "StoreName", s.StoreName);
                    s.Thumbprint = Str(rk, "Thumbprint", s.Thumbprint);
                    s.PfxPath = Str(rk, "PfxPath", s.PfxPath);
                    s.Pkcs11Library = Str(rk, "Pkcs11Library", s.Pkcs11Library);
                    s.Slot = Int(rk, "Slot", s.Slot, 0, 1000);
                    s.CertificateFile = Str(rk, "CertificateFile", s.CertificateFile);

                    s.Sha1 = Bool(rk, "Sha1", s.Sha1);
                    s.Sha256 = Bool(rk, "Sha256", s.Sha256);
                    s.Sha384 = Bool(rk, "Sha384", s.Sha384);
                    s.Sha512 = Bool(rk, "Sha512", s.Sha512);
                    // The largest accepted size is 100,000,000; zero or negative sizes fall back
                    // to 1024.
                    s.DataSize = Int(rk, "DataSize", s.DataSize, 1, 100 * 1000 * 1000);
                    s.Pss = Bool(rk, "Pss", s.Pss);
                    s.Cms = Bool(rk, "Cms", s.Cms);
                    s.TokenHash = Bool(rk, "TokenHash", s.TokenHash);

                    s.SpeedSeconds = Int(rk, "SpeedSeconds", s.SpeedSeconds, 1, 3600);
                    s.SpeedThreads = Int(rk, "SpeedThreads", s.SpeedThreads, 1, 64);
                    s.ReuseKey = Bool(rk, "ReuseKey", s.ReuseKey);

                    s.Interval = Int(rk, "Interval", s.Interval, 1, 3600);
                    // Identity accepts 0 to 4, one more value than SourceKind.
                    s.Identity = Int(rk, "Identity", s.Identity, 0, 4);
                    s.User = Str(rk, "User", s.User);
                    s.Account = Str(rk, "Account", s.Account);
                }
            } catch (Exception) {
                // settings are optional
            }
            return s;
        }

        public void Save() {
            if (Demo.Enabled) {
                return;   // demo mode never persists anything
            }

            try {
                // CreateSubKey opens the key for writing and creates it first if it is missing.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(KeyPath)) {
                    if (rk == null) {
                        return;
                    }
                    Put(rk, "SourceKind", SourceKind);
                    Put(rk, "StoreLocation", StoreLocation);
                    Put(rk, "StoreName", StoreName);
                    Put(rk, "Thumbprint", Thumbprint);
                    Put(rk, "PfxPath", PfxPath);
                    Put(rk, "Pkcs11Library", Pkcs11Library);
                    Put(rk, "Slot", Slot);
                    Put(rk, "CertificateFile", CertificateFile);
                    // Booleans are passed as bool objects, which the registry stores as the
                    // strings "True" or "False". Bool reads them back with bool.TryParse.
                    Put(rk, "Sha1", Sha1);
                    Put(rk, "Sha256", Sha256);
                    Put(rk, "Sha384", Sha384);
                    Put(rk, "Sha512", Sha512);
                    Put(rk, "DataSize", DataSize);
                    Put(rk, "Pss", Pss);
                    Put(rk, "Cms", Cms);
                    Put(rk, "TokenHash", TokenHash);
                    Put(rk, "SpeedSeconds", SpeedSeconds);
                    Put(rk, "SpeedThreads", SpeedThreads);
                    Put(rk, "ReuseKey", ReuseKey);
                    Put(rk, "Interval", Interval);
                    Put(rk, "Identity", Identity);
                    Put(rk, "User", User);
                    Put(rk, "Account", Account);
                }
            } catch (Exception) {
                // settings are optional
            }
        }

        /// <summary>
        /// Any stored value type is accepted through ToString, so a numeric value read here becomes
        /// its decimal text.
        /// </summary>
        private static string Str(RegistryKey k, string name, string def) {
            try {
                object v = k.GetValue(name);
                return v == null ? def : v.ToString();
            } catch (Exception) {
                return def;
            }
        }

        private static bool Bool(RegistryKey k, string name, bool def) {
            try {
                object v = k.GetValue(name);
                bool b;
                // A missing value or text that is not "true" or "false" (in any case) returns the
                // default.
                if (v != null && bool.TryParse(v.ToString(), out b)) {
                    return b;
                }
            } catch (Exception) {
            }
            return def;
        }

        private static int Int(RegistryKey k, string name, int def, int min, int max) {
            try {
                object v = k.GetValue(name);
                int i;
                // Integers are written as DWORD values, which come back boxed; ToString and
                // TryParse also accept numeric strings. For example, SpeedThreads of 100 exceeds
                // 64, so it returns the default of 1.
                if (v != null && int.TryParse(v.ToString(), out i) && i >= min && i <= max) {
                    return i;
                }
            } catch (Exception) {
            }
            return def;
        }

        private static void Put(RegistryKey k, string name, object value) {
            try {
                // Each value is written on its own, so one failing write does not stop the
                // remaining values from being saved.
                k.SetValue(name, value);
            } catch (Exception) {
            }
        }
    }
}
