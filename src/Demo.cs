using System;
using System.Text.RegularExpressions;

namespace DigitalCertificateTester {
    /// <summary>
    /// Demo mode: masks real computer/user identity in all output so the tool
    /// can be screenshotted or recorded without revealing the environment.
    /// Enabled with the DCT_DEMO=1 environment variable.
    /// </summary>
    internal static class Demo {
        /// <summary>
        /// Read once, when the type is initialised; only the exact value "1" enables masking, and
        /// later changes to the variable have no effect.
        /// </summary>
        private static readonly bool On = Environment.GetEnvironmentVariable("DCT_DEMO") == "1";

        public static bool Enabled {
            get { return On; }
        }

        public static string Mask(string s) {
            if (!On || string.IsNullOrEmpty(s)) {
                return s;
            }
            // The machine name is replaced in its original and lowercase forms.
            s = s.Replace(Environment.MachineName, "SERVER01")
                 .Replace(Environment.MachineName.ToLowerInvariant(), "server01");
            // The user name is regex-escaped so its characters match literally, and it is matched
            // in any case.
            s = Regex.Replace(s, Regex.Escape(Environment.UserName), "svc_admin", RegexOptions.IgnoreCase);
            // Any domain SID with four numeric sub-authorities is replaced by one fixed
            // placeholder SID.
            s = Regex.Replace(s, @"S-1-5-21-\d+-\d+-\d+-\d+", "S-1-5-21-1111111111-2222222222-3333333333-1001");
            return s;
        }
    }
}
