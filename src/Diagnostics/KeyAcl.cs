/*
 * Reports the Windows access rules on a software key file in two ways. Describe lists the file's
 * owner and each allow or deny rule, then tests whether the account running the tester can read
 * the file by actually opening it. CheckAccount resolves a named account to a SID and matches the
 * file's ACL against that SID plus a few built-in groups it belongs to by default. It then reports
 * deny, allow or no access, with remedies in the last case. All results go into the shared Report
 * under one section, and most failures become entries rather than thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DigitalCertificateTester.Diagnostics
{
    /// <summary>
    /// The permissions that Windows holds on a software key file, checked against the account
    /// that really uses the certificate and against the account that runs the tester.
    /// </summary>
    internal static class KeyAcl
    {
        private const string Section = "Private key access";

        /// <summary>Describes who owns the key file and who may read it.</summary>
        public static void Describe(string path, Report report)
        {
            // The ACL listing and the read test sit in separate try blocks. An account that may
            // not read the permissions still gets the real open test below.
            try
            {
                FileSecurity security = File.GetAccessControl(path);
                report.Add(Section, "Owner", Name(security.GetOwner(typeof(NTAccount))), Level.Info);

                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)).Cast<FileSystemAccessRule>())
                {
                    report.Add(Section, rule.AccessControlType == AccessControlType.Allow ? "Allow" : "DENY", Name(rule.IdentityReference) + ": " + Rights(rule.FileSystemRights), Level.Info);
                }
            }
            catch (UnauthorizedAccessException)
            {
                report.Add(Section, "ACL", "the permissions of the key file cannot be read by this account", Level.Warn);
            }
            catch (Exception ex)
            {
                report.Add(Section, "ACL", ex.Message, Level.Warn);
            }

            try
            {
                // Opening for read and closing at once is the test itself: it succeeds only if the
                // current account may read the data. FileShare.ReadWrite lets the open succeed
                // even while another process has the file open for writing.
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
                report.Add(Section, "This account (" + WindowsIdentity.GetCurrent().Name + ")", "can read the key file", Level.Ok);
            }
            catch (UnauthorizedAccessException)
            {
                report.Add(Section, "This account (" + WindowsIdentity.GetCurrent().Name + ")", "CANNOT read the key file (access denied): signing fails with 'Keyset does not exist' / 'Access is denied'", Level.Error);
            }
            catch (Exception ex) { report.Add(Section, "Key file", ex.Message, Level.Warn); }
        }

        /// <summary>Checks a given account (service identity, application pool, user) against the key file.</summary>
        public static void CheckAccount(string path, string account, Report report)
        {
            SecurityIdentifier sid;
            string how;
            // how stays empty unless the name was an application pool, whose SID is computed
            // rather than looked up.
            try { sid = ResolveSid(account, out how); }
            catch (Exception ex)
            {
                report.Add(Section, account, "the account cannot be resolved: " + ex.Message + " (for an application pool the name is IIS AppPool\\<pool name>)", Level.Warn);
                return;
            }

            if (!File.Exists(path))
            {
                report.Add(Section, account, "SID " + sid + (how.Length > 0 ? " (" + how + ")" : "") + " - the key file does not exist (the key is on a smart card / HSM or in another account's profile)", Level.Info);
                return;
            }

            try
            {
                FileSecurity security = File.GetAccessControl(path);
                var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();

                // The set holds the identities whose rules count for this account: its own SID and
                // the groups added next. Rules are matched against this set alone, and other group
                // memberships are not looked up.
                HashSet<string> sids = new HashSet<string>();
                sids.Add(sid.Value);

                // Everyone and Authenticated Users apply to every identity; BUILTIN\Users to all
                // but the well-known service accounts.
                sids.Add("S-1-1-0");
                sids.Add("S-1-5-11");
                // The three prefixes mark the service accounts left out of the Users group.
                // App-pool SIDs (prefix S-1-5-82-) also get S-1-5-32-568, and S-1-5-18 or
                // S-1-5-32-544 get S-1-5-32-544. Adding a SID already present does nothing, since
                // the set ignores duplicates.
                if (!sid.Value.StartsWith("S-1-5-18") && !sid.Value.StartsWith("S-1-5-19") && !sid.Value.StartsWith("S-1-5-20")) sids.Add("S-1-5-32-545");
                if (sid.Value.StartsWith("S-1-5-82-")) sids.Add("S-1-5-32-568");
                if (sid.Value == "S-1-5-18" || sid.Value == "S-1-5-32-544") sids.Add("S-1-5-32-544");

                // Only rules containing the ReadData bit matter. A matching deny is checked first
                // and wins over any allow. For example, an account allowed through Users but
                // denied by its own SID is reported as denied.
                bool denied = rules.Any(r => r.AccessControlType == AccessControlType.Deny && sids.Contains(r.IdentityReference.Value) && (r.FileSystemRights & FileSystemRights.ReadData) != 0);
                var allowedThrough = rules.Where(r => r.AccessControlType == AccessControlType.Allow && sids.Contains(r.IdentityReference.Value) && (r.FileSystemRights & FileSystemRights.ReadData) != 0).Select(r => Name(r.IdentityReference)).ToList();

                if (denied)
                {
                    report.Add(Section, account, "DENIED: an explicit deny rule applies", Level.Error);
                }
                else if (allowedThrough.Count > 0)
                {
                    report.Add(Section, account, "can read the key file (allowed through: " + string.Join(", ", allowedThrough.Distinct()) + ")", Level.Ok);
                }
                else
                {
                    report.Add(Section, account, "has NO read access to the key file", Level.Error);
                    if (path.IndexOf(@"\AppData\", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        report.Add(Section, "  Why", "this is a USER key stored in the profile of the account that installed it: a service or another user does not see it at all. Install the certificate with its private key in the Local Machine store (certlm.msc) for the account that runs the service.", Level.Info);
                    }
                    report.Add(Section, "  What to do", "certlm.msc > Personal > Certificates > the certificate > All Tasks > Manage Private Keys > Add '" + account + "' with Read. Command line (administrator): icacls \"" + path + "\" /grant \"" + account + "\":R", Level.Info);
                }
            }
            catch (Exception ex) { report.Add(Section, account, "the ACL cannot be evaluated: " + ex.Message, Level.Warn); }
        }

        /// <summary>
        /// Turns an account name into a SID. Application pool names are computed locally.
        /// NetworkService, LocalService, System and LocalSystem are mapped to their NT AUTHORITY
        /// names. Any other name is translated by Windows, which throws if it cannot be found;
        /// CheckAccount reports that as a warning.
        /// </summary>
        private static SecurityIdentifier ResolveSid(string account, out string how)
        {
            how = string.Empty;

            if (account.StartsWith("IIS APPPOOL\\", StringComparison.OrdinalIgnoreCase))
            {
                string pool = account.Substring("IIS APPPOOL\\".Length);
                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    // The SID comes from the SHA-1 of the pool name, lowercased and encoded as
                    // UTF-16, so 'MyPool' and 'mypool' give the same SID. The 20-byte hash is cut
                    // into five 4-byte words read in the machine's byte order. Each word is
                    // appended as one decimal sub-authority.
                    byte[] hash = sha1.ComputeHash(System.Text.Encoding.Unicode.GetBytes(pool.ToLowerInvariant()));
                    // S-1-5-82 is the identifier of application pool (virtual account) identities.
                    var sub = new System.Text.StringBuilder("S-1-5-82");
                    for (int i = 0; i < 5; i++)
                    {
                        sub.Append('-').Append(BitConverter.ToUInt32(hash, i * 4));
                    }

                    how = "computed virtual account SID of the application pool";
                    return new SecurityIdentifier(sub.ToString());
                }
            }

            string name = account;
            if (string.Equals(account, "NetworkService", StringComparison.OrdinalIgnoreCase)) name = "NT AUTHORITY\\NETWORK SERVICE";
            else if (string.Equals(account, "LocalService", StringComparison.OrdinalIgnoreCase)) name = "NT AUTHORITY\\LOCAL SERVICE";
            else if (string.Equals(account, "System", StringComparison.OrdinalIgnoreCase) || string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase)) name = "NT AUTHORITY\\SYSTEM";

            return (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
        }

        /// <summary>
        /// Shows the account name when Windows can translate the identity, and otherwise the raw
        /// value such as a SID string. One untranslatable entry therefore does not break the
        /// listing.
        /// </summary>
        private static string Name(IdentityReference r)
        {
            try { return r.Translate(typeof(NTAccount)).Value; }
            catch (Exception) { return r.Value; }
        }

        /// <summary>
        /// Checks run from the widest right downward, because Full control contains every Modify
        /// bit and Modify contains ReadAndExecute. A Full control rule must stop at the first test.
        /// Anything narrower, such as ReadData alone, falls back to the enum's own text.
        /// </summary>
        private static string Rights(FileSystemRights r)
        {
            if ((r & FileSystemRights.FullControl) == FileSystemRights.FullControl) return "Full control";
            if ((r & FileSystemRights.Modify) == FileSystemRights.Modify) return "Modify";
            if ((r & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute) return "Read";
            return r.ToString();
        }
    }
}
