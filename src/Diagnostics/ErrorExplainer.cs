/*
 * Turns an exception from the signing stack into an Explanation that holds a summary, a code
 * label, causes, remedies and the flattened message chain. Explain walks the InnerException chain
 * once and then tries recognizers in a fixed priority: a PKCS#11 return value, a rejected-PIN
 * message, a missing file or folder, a numeric HRESULT or Win32 code looked up in Table, words in
 * the messages, and last the first message as it stands. ExplainPkcs11 builds the result for a CKR
 * value, and Make builds it from a Table entry. CodeName uses the same Table to label a bare code.
 * AddTo writes one Explanation into a Report section as several rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;

namespace DigitalCertificateTester.Diagnostics
{
    /// <summary>
    /// Translate the raw errors of the signing stack (Win32/NTE_* codes, CryptoException, PKCS#11 and smart
    /// card codes) into a plain-language explanation with the probable cause and what to do.
    /// </summary>
    internal static class ErrorExplainer
    {
        /// <summary>
        /// Each recognizer returns at once, so the order of the blocks below is the priority. A
        /// Pkcs11Exception deep in the chain beats a Win32 code on the outer exception, and a
        /// recognized code beats any text match.
        /// </summary>
        public static Explanation Explain(Exception ex)
        {
            // With null input only Summary is set, so AddTo later prints a single row with no
            // causes, remedies or technical detail.
            if (ex == null)
                return new Explanation { Summary = "Unknown error." };

            // flatten the exception chain so that the inner Win32 error is not lost
            var chain = new List<Exception>();
            // Outermost exception first, so chain[0] is always the exception that was passed in.
            // The summary and code fallbacks at the end rely on this.
            for (var e = ex; e != null; e = e.InnerException)
            {
                // Every exception is kept, not only the last one, because the useful code is often
                // on an inner exception while the outer one only rewraps the message.
                chain.Add(e);
                // Every inner exception of an aggregate follows it; the loop then goes on with the
                // first one's chain, so that one is listed twice.
                if (e is AggregateException agg)
                    chain.AddRange(agg.InnerExceptions);
            }
            // Distinct drops repeated "Type: message" entries, including the aggregate child that
            // is listed twice. For example, a CryptographicException wrapping a Win32Exception
            // gives "CryptographicException: Keyset does not exist -> Win32Exception: ...".
            var all = string.Join(" -> ", chain.Select(c => c.GetType().Name + ": " + c.Message.Trim())
                .Distinct());

            // PKCS#11 returned a well defined code
            foreach (var c in chain)
            {
                // The first Pkcs11Exception in chain order decides, and its RV goes straight to
                // ExplainPkcs11; the rest of the chain only feeds the Technical text.
                if (c is Pkcs11Exception p)
                    return ExplainPkcs11(p.RV, all);
            }

            // a PIN that the device rejected is not sent again
            foreach (var c in chain)
            {
                // Matched on message text, case-insensitively. A Pkcs11Exception with
                // CKR_PIN_INCORRECT never reaches this point, because the loop above already
                // returned for it.
                if (c.Message.IndexOf("rejected the PIN", StringComparison.OrdinalIgnoreCase) >= 0)
                    return new Explanation
                    {
                        Code = "CKR_PIN_*",
                        Technical = all,
                        Summary = "The device rejected the PIN; it was not sent again.",
                        Causes = { "A wrong or locked PIN." },
                        Remedies = { "Verify the PIN with the client software of the token before testing again; restart the tester to retry." }
                    };
            }

            // a file/directory path that does not resolve for this logon (a mapped drive is not visible to a
            // service/IIS account); without this the generic 0x80070002 translation wins and hides the path
            foreach (var c in chain)
            {
                // Both exception types count, and the summary is the exception's own message
                // rather than a Table text.
                if (c is System.IO.FileNotFoundException || c is System.IO.DirectoryNotFoundException)
                    return new Explanation
                    {
                        Code = "FILE",
                        Technical = all,
                        Summary = c.Message.Trim(),
                        Causes = { "The path is wrong, the file was moved or deleted, or the account that runs the test cannot see it (a mapped drive of another logon session)." },
                        Remedies = { "Select the file again; use a local or UNC path that the account can read." }
                    };
            }

            // a Win32 error code (CryptoException wraps the message, not the code)
            foreach (var c in chain)
            {
                // The signed HResult is reinterpreted as unsigned so that it can equal the Table
                // codes; for example -2146893795 becomes 0x8009001D, NTE_PROVIDER_DLL_FAIL.
                var hr = (uint)c.HResult;
                // Only a Win32Exception supplies a native code. Zero means there is none, and then
                // the two native comparisons below are skipped.
                var native = (uint)((c as Win32Exception)?.NativeErrorCode ?? 0);
                // The outer loop runs over the chain and the inner one over Table, so the
                // outermost exception with any matching code wins, whatever the order of Table.
                // Each Table code appears once, so one code matches at most one entry.
                foreach (var known in Table)
                {
                    // A native code matches either as it is or in its HRESULT form: its low 16
                    // bits are ORed into 0x80070000. For example, NativeErrorCode 5 becomes
                    // 0x80070005, E_ACCESSDENIED, and 0x56 becomes 0x80070056,
                    // ERROR_INVALID_PASSWORD.
                    if (known.Code == hr ||
                        (native != 0 && (known.Code == native || known.Code == (0x80070000u | (native & 0xFFFF)))))
                        return Make(known, all);
                }
            }

            // no code matched: recognize the error by the text of the messages
            var msgs = string.Join(" ", chain.Select(c => c.Message));
            // All messages are joined with spaces and searched case-insensitively. Each
            // Table.First lookup in this block needs its code to stay in Table, since First throws
            // InvalidOperationException when nothing matches.
            if (msgs.IndexOf("Provider DLL failed to initialize", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x8009001Du), all);
            // This case shares none of the Table texts, so it builds its own explanation. Its
            // summary is the outermost message, not the one that contained the matched words.
            if (msgs.IndexOf("was not found on the device", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msgs.IndexOf("cannot be identified", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Explanation
                {
                    Technical = all, Code = "PKCS#11 key",
                    Summary = chain[0].Message.Trim(),
                    Causes = { "The token in the selected slot has no private key that belongs to this certificate: another token or slot is used, the key was deleted or never created on this token, or the certificate belongs to another key pair.",
                               "The login succeeded but the token shows no keys to this PIN (for example the PIN of another user or of another token)." },
                    Remedies = { "Click Scan and select the certificate that is on the token; check the slot number (the first slot is 0).",
                                 "With the client software of the token, check that the certificate and its key pair are both there (same CKA_ID)." }
                };
            // The text "Provider DLL could not be found" maps to the same entry as code
            // 0x8009001E, so an exception that carries only the message still gets the full causes
            // and remedies.
            if (msgs.IndexOf("Provider DLL could not be found", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x8009001Eu), all);
            // Both words only have to appear somewhere in the joined text, not next to each other.
            // They may come from different exceptions of the chain.
            if (msgs.IndexOf("silent", StringComparison.OrdinalIgnoreCase) >= 0 &&
                msgs.IndexOf("context", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x80090022u), all);
            if (msgs.IndexOf("Keyset does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x80090016u), all);
            // An UnauthorizedAccessException anywhere in the chain counts as access denied even
            // when no message has the words.
            if (msgs.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                chain.Any(c => c is UnauthorizedAccessException))
                return Make(Table.First(k => k.Code == 0x80070005u), all);
            // The checks from here on are independent if statements, so when a text contains
            // several phrases, the first check in this order wins.
            if (msgs.IndexOf("Invalid provider type", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x80090014u), all);
            // A match maps to NTE_BAD_KEY_STATE, so the causes include both a missing key access
            // and a non-exportable key.
            if (msgs.IndexOf("not valid for use in specified state", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x8009000Bu), all);
            // A match maps to NTE_BAD_ALGID, whose remedies separate a legacy CSP from a token
            // that should use its KSP or PKCS#11 library.
            if (msgs.IndexOf("Invalid algorithm specified", StringComparison.OrdinalIgnoreCase) >= 0)
                return Make(Table.First(k => k.Code == 0x80090008u), all);
            // This is the last text check. It catches PKCS#11 failures that came without a
            // Pkcs11Exception, such as a library that cannot be loaded.
            if (msgs.IndexOf("PKCS#11 library", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msgs.IndexOf("No PKCS#11 device", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // prefer the first message of the chain that names PKCS#11
                var detail = chain.Select(c => c.Message.Trim())
                                  .FirstOrDefault(m => m.IndexOf("PKCS#11", StringComparison.OrdinalIgnoreCase) >= 0);
                // When no message names PKCS#11, for example when only "No PKCS#11 device" matched
                // through a different casing, detail is null and the fixed summary is used.
                return new Explanation
                {
                    Technical = all,
                    Summary = detail ?? "The PKCS#11 library or the device cannot be used.",
                    Code = "PKCS#11",
                    Causes = { "The library path is wrong, the library has the wrong bitness, the vendor software is missing, or no token is present." },
                    Remedies = { "Select the right library (\"Scan\" lists the ones found), use the same bitness as this tester, install the client of the device and insert the token." }
                };
            }

            // nothing recognized: return the most informative message, not a dump of the whole chain
            return new Explanation { Summary = chain[0].Message.Trim(), Technical = all, Code = "0x" + ((uint)chain[0].HResult).ToString("X8") };
        }

        /// <summary>
        /// Code is the enum name of rv, for example "CKR_PIN_INCORRECT", and Technical is the
        /// flattened chain built by Explain. Causes and Remedies start empty and each case fills
        /// only what it knows.
        /// </summary>
        private static Explanation ExplainPkcs11(CKR rv, string message)
        {
            var e = new Explanation { Code = rv.ToString(), Technical = message };
            // Several CKR values share one text where a maintainer would give the same advice. The
            // default case keeps any unlisted value explained instead of leaving Summary empty.
            switch (rv)
            {
                // A wrong PIN gets no retry advice on purpose, because each retry uses up one
                // attempt of the token's counter.
                case CKR.CKR_PIN_INCORRECT:
                    e.Summary = "The device rejected the PIN.";
                    e.Causes.Add("The PIN is wrong. Every wrong PIN decrements the retry counter of the token; it locks after a few attempts.");
                    e.Remedies.Add("Do not retry until you are sure of the PIN (the tester does not resend a rejected PIN).");
                    break;
                case CKR.CKR_PIN_LOCKED:
                    e.Summary = "The PIN of the token is locked.";
                    e.Causes.Add("Too many wrong PIN attempts.");
                    e.Remedies.Add("Unblock the token with the PUK / security officer PIN (for example SafeNet Authentication Client > Unlock Token).");
                    break;
                case CKR.CKR_PIN_EXPIRED:
                    e.Summary = "The PIN must be changed.";
                    e.Remedies.Add("Change the PIN with the client software of the token.");
                    break;
                // A PIN of the wrong format and a PIN of the wrong length get the same answer:
                // check the token's length rules.
                case CKR.CKR_PIN_INVALID:
                case CKR.CKR_PIN_LEN_RANGE:
                    e.Summary = "The PIN has an invalid format or length for this token.";
                    e.Remedies.Add("Check the PIN rules of the token (minimum and maximum length).");
                    break;
                // A removed device and a token that is not present are both reported as
                // unreachable hardware, not as a lost session.
                case CKR.CKR_DEVICE_REMOVED:
                case CKR.CKR_TOKEN_NOT_PRESENT:
                    e.Summary = "The token / HSM was removed or is not reachable.";
                    e.Causes.Add("The token is unplugged, the HSM network link is down, or the HSM client service stopped.");
                    e.Remedies.Add("Reconnect the token / restore the network, then retry. A long-running application keeps working after the library is reloaded (the tester shows when it happened).");
                    break;
                // A device error, a closed or unknown session, and an uninitialized library are
                // all treated as a dropped connection that a retry with a new session may solve.
                case CKR.CKR_DEVICE_ERROR:
                case CKR.CKR_SESSION_CLOSED:
                case CKR.CKR_SESSION_HANDLE_INVALID:
                case CKR.CKR_CRYPTOKI_NOT_INITIALIZED:
                    e.Summary = "The connection with the device was lost.";
                    e.Causes.Add("The device dropped the session (timeout, network interruption, reset of the token).");
                    e.Remedies.Add("Retry: a new session is opened. If it keeps failing, restart the client service of the device.");
                    break;
                // A lost login gets its own text because retrying logs in again; the advice also
                // checks that a PIN is set.
                case CKR.CKR_USER_NOT_LOGGED_IN:
                    e.Summary = "The login to the token was lost.";
                    e.Remedies.Add("Log in again (retry); check that the PIN is set.");
                    break;
                case CKR.CKR_MECHANISM_INVALID:
                    e.Summary = "The device does not support this signing mechanism.";
                    e.Remedies.Add("Use another mechanism (the tester lists the mechanisms of the token) or another hash.");
                    break;
                case CKR.CKR_KEY_FUNCTION_NOT_PERMITTED:
                    e.Summary = "The key may not be used for signing.";
                    e.Causes.Add("The key has CKA_SIGN = false.");
                    break;
                // The example fits the numbers: a SHA-512 digest is 64 bytes, more than a P-256
                // key accepts, which leads to this error.
                case CKR.CKR_DATA_LEN_RANGE:
                    e.Summary = "The device does not accept data of this length (for example a SHA-512 digest with a P-256 key).";
                    e.Remedies.Add("Use a hash that fits the curve, or let the device hash (CKM_ECDSA_SHA256 ...).");
                    break;
                case CKR.CKR_FUNCTION_NOT_SUPPORTED:
                    e.Summary = "The device does not implement this PKCS#11 function.";
                    break;
                case CKR.CKR_SLOT_ID_INVALID:
                    e.Summary = "The slot does not exist.";
                    e.Remedies.Add("Use \"Scan\" to list the slots; the first slot is 0.");
                    break;
                // rv.ToString() gives the enum name, or for a value outside the enum its number,
                // so the text stays usable either way. For example CKR_GENERAL_ERROR gives "The
                // PKCS#11 device returned an error: CKR_GENERAL_ERROR.".
                default:
                    e.Summary = "The PKCS#11 device returned an error: " + rv + ".";
                    e.Remedies.Add("Look up " + rv + " in the manual of the device; check the client software and the connection.");
                    break;
            }
            return e;
        }

        /// <summary>
        /// Make copies the Causes and Remedies of the Table entry into the new explanation's lists,
        /// so adding to an explanation later leaves Table unchanged. Every Table entry sets both
        /// arrays.
        /// </summary>
        private static Explanation Make(Known k, string technical)
        {
            // Code joins the eight-digit hex code and the name, for example "0x8009001D
            // NTE_PROVIDER_DLL_FAIL"; the name may itself hold two names joined by " / ".
            var e = new Explanation
            {
                Code = "0x" + k.Code.ToString("X8") + " " + k.Name,
                Summary = k.Summary,
                Technical = technical
            };
            e.Causes.AddRange(k.Causes);
            e.Remedies.AddRange(k.Remedies);
            return e;
        }

        /// <summary>The name of an HRESULT or Win32 error code.</summary>
        public static string CodeName(int code)
        {
            // The signed code is reinterpreted as unsigned so that negative HRESULTs compare with
            // the Table; for example -2146893802 becomes 0x80090016.
            var u = (uint)code;
            foreach (var k in Table)
            {
                // A value of at most 0xFFFF is treated as a plain Win32 code and also tried in its
                // HRESULT form. So 5 is shown as "0x80070005 E_ACCESSDENIED", with the HRESULT and
                // not the input number.
                if (k.Code == u || (u <= 0xFFFF && k.Code == (0x80070000u | u)))
                    return "0x" + k.Code.ToString("X8") + " " + k.Name;
            }
            // Outside the table, the text is the system message for the low 16 bits of a Win32
            // code or of its HRESULT form, and for the whole code otherwise. For example,
            // 0x80070020 is shown with the message of Win32 error 32.
            return "0x" + u.ToString("X8") + " (" + new Win32Exception(u <= 0xFFFF || (u & 0xFFFF0000u) == 0x80070000u ? code & 0xFFFF : code).Message + ")";
        }

        /// <summary>Append an explanation to a report section: explanation first, then the raw message.</summary>
        public static void AddTo(Report report, string section, string name, Exception ex, Level level = Level.Error)
        {
            // Every exception goes through the same recognizers as Explain itself, so the report
            // and any other caller show the same text for the same error.
            var e = Explain(ex);
            // The first row carries the caller's level and puts the code in brackets two spaces
            // after the summary, for example "The slot does not exist.  [CKR_SLOT_ID_INVALID]";
            // without a code, only the summary is written.
            report.Add(section, name, e.Summary + (e.Code.Length > 0 ? "  [" + e.Code + "]" : ""), level);
            // Causes come before remedies, and all follow-up rows use Level.Info whatever the
            // level of the main row; their names start with two spaces so that they read as
            // indented under it.
            foreach (var c in e.Causes)
                report.Add(section, "  Possible cause", c, Level.Info);
            foreach (var r in e.Remedies)
                report.Add(section, "  What to do", r, Level.Info);
            // The technical row is left out when there is no chain text, as for the null-exception
            // result.
            if (!string.IsNullOrEmpty(e.Technical))
                report.Add(section, "  Technical detail", e.Technical, Level.Info);
        }

        /// <summary>
        /// One Table row, with fixed texts for one error code.
        /// </summary>
        private struct Known
        {
            /// <summary>
            /// Code is always stored in its full 32-bit HRESULT form, such as 0x80070005, and never
            /// as a bare Win32 number; both Explain and CodeName rebuild that form before they
            /// compare.
            /// </summary>
            public uint Code;
            /// <summary>
            /// Name is only displayed, after the hex code; it is never parsed or compared.
            /// </summary>
            public string Name;
            public string Summary;
            /// <summary>
            /// Causes and Remedies are copied as they are by Make, one report row per string, so
            /// the order of the strings is the order shown.
            /// </summary>
            public string[] Causes;
            public string[] Remedies;
        }

        /// <summary>
        /// Each code appears once, so the first match that Explain and CodeName find is the only
        /// one. The text fallbacks in Explain look up 0x8009001D, 0x8009001E, 0x80090022,
        /// 0x80090016, 0x80070005, 0x80090014, 0x8009000B and 0x80090008 by value, so those entries
        /// must stay.
        /// </summary>
        private static readonly Known[] Table = new[]
        {
            new Known { Code = 0x8009001D, Name = "NTE_PROVIDER_DLL_FAIL",
                Summary = "The provider of the private key failed to initialize (\"Provider DLL failed to initialize correctly\").",
                Causes = new[] { "The DLL of the CSP/KSP that owns the key is missing, corrupt or blocked (check it with \"Provider health\").",
                           "The software of the HSM / token / smart card (client, middleware, drivers) is not installed, was removed or was upgraded and not restarted.",
                           "The HSM client service is stopped, or the network link to the HSM is down (the certificate is still listed in the store, but the key cannot be reached).",
                           "A 32-bit/64-bit mismatch: a 32-bit provider DLL cannot be loaded by a 64-bit process (or the reverse).",
                           "Windows security blocked the DLL (downloaded file, antivirus, Windows Defender Application Control, a missing dependency or Visual C++ runtime).",
                           "The account that runs the application cannot read the provider files or the smart card service." },
                Remedies = new[] { "Run \"Provider health\": it loads every CSP/KSP and shows which DLL is missing or fails.",
                             "Reinstall or repair the client software of the HSM/token and restart the application (and the service that uses the certificate).",
                             "Check that the HSM service/network is up (ping the HSM, restart its client service), then retry.",
                             "Start the tester with the same account and bitness as the application that fails: Run as another user, and the 32/64-bit build.",
                             "Run sfc /scannow and DISM /Online /Cleanup-Image /RestoreHealth if the Microsoft provider files are damaged.",
                             "If the DLL is downloaded, unblock it (file properties) or install the vendor package again." } },
            new Known { Code = 0x8009001E, Name = "NTE_PROV_DLL_NOT_FOUND",
                Summary = "The DLL of the provider of the private key cannot be found (\"Provider DLL could not be found\").",
                Causes = new[] { "The provider is registered in Windows but its DLL was deleted or never installed (the client software of the HSM / token was removed or is damaged).",
                           "The DLL is in a folder that this account cannot read or that is not on the path of the process." },
                Remedies = new[] { "Run \"Provider health\": it names the provider and the missing DLL.", "Reinstall or repair the client software of the HSM / token, then restart the application." } },
            new Known { Code = 0x80090022, Name = "NTE_SILENT_CONTEXT",
                Summary = "The key needs a PIN or a confirmation from a person, and no window can be shown here.",
                Causes = new[] { "The key is protected by a PIN (smart card, token) or by strong key protection, and the process has no desktop (service, IIS, scheduled task)." },
                Remedies = new[] { "Set the PIN in the application so the PIN window is not needed (the tester has a PIN field for it).", "Use a PKCS#11 configuration, which sends the PIN itself, or a key without user interaction." } },
            new Known { Code = 0x80090010, Name = "NTE_PERM",
                Summary = "Access to the private key is denied.",
                Causes = new[] { "The account that runs the application is not allowed to use the private key (Windows grants a key only to the account that installed it, to SYSTEM and to the administrators).",
                           "The key file is protected with a PIN/password and was opened from another logon session." },
                Remedies = new[] { "Grant Read on the private key to the account: certlm.msc (or certmgr.msc) > the certificate > All Tasks > Manage Private Keys > Add.",
                             "Use \"Analyse IIS AppPool / account\" to see exactly which account lacks access to the key file." } },
            new Known { Code = 0x80070005, Name = "E_ACCESSDENIED",
                Summary = "Access is denied to the private key or to the key store.",
                Causes = new[] { "The account that runs the application cannot read the key file or the certificate store (machine keys are readable only by the accounts in their ACL)." },
                Remedies = new[] { "Grant Read on the private key: certlm.msc > the certificate > All Tasks > Manage Private Keys.",
                             "For IIS: the identity is \"IIS AppPool\\<pool name>\", for example IIS AppPool\\TSAPool." } },
            new Known { Code = 0x80090016, Name = "NTE_BAD_KEYSET",
                Summary = "The key set does not exist, or the account cannot read it (\"Keyset does not exist\").",
                Causes = new[] { "The certificate is in the store but its private key file was deleted, or was installed by another user or machine account.",
                           "The key lives on a smart card / token / HSM that is not connected, or whose client is not running.",
                           "The account that runs the application has no access to the key file (the same wording is used)." },
                Remedies = new[] { "Reconnect the token / HSM, then retry.",
                             "Install the certificate again together with its private key (PFX) in the right store (Current User or Local Machine).",
                             "Grant Read on the private key to the account (Manage Private Keys)." } },
            new Known { Code = 0x80090014, Name = "NTE_BAD_PROV_TYPE / NTE_PROV_TYPE_NO_MATCH",
                Summary = "The provider type of the key does not match the provider (\"Invalid provider type specified\").",
                Causes = new[] { "The key refers to a CSP that is not installed or was replaced (the HSM client was removed), or the container belongs to another provider." },
                Remedies = new[] { "Reinstall the client of the HSM/token (it registers the provider), or install the certificate again with a provider that exists." } },
            new Known { Code = 0x8009000B, Name = "NTE_BAD_KEY_STATE",
                Summary = "The key cannot be used in this state (\"Key not valid for use in specified state\").",
                Causes = new[] { "No access to the key, or a key that needs the user (PIN, confirmation).", "The key was marked not exportable and the operation needs exporting it." },
                Remedies = new[] { "Check Manage Private Keys and the PIN setting; use a PKCS#11 configuration for tokens." } },
            new Known { Code = 0x80090008, Name = "NTE_BAD_ALGID",
                Summary = "The provider does not support the algorithm (hash or signature).",
                Causes = new[] { "A legacy CSP (Microsoft Base/Strong Cryptographic Provider, or an old token CSP) cannot sign with SHA-256/384/512.",
                           "The key is DSA or ECC and the provider does not support the chosen hash." },
                Remedies = new[] { "Use SHA-1 only for the test of a legacy CSP, or move the key to the \"Microsoft Enhanced RSA and AES Cryptographic Provider\" or to a KSP.",
                             "For a token, use the KSP (CNG) of the vendor or the PKCS#11 library: they support SHA-2." } },
            new Known { Code = 0x80090029, Name = "NTE_NOT_SUPPORTED",
                Summary = "The operation is not supported by the provider.",
                Causes = new[] { "The provider cannot do this kind of signature (for example RSA-PSS or a hash that the device does not support)." },
                Remedies = new[] { "Use the PKCS#1 v1.5 padding and SHA-256, or another mechanism of the device." } },
            new Known { Code = 0x80090020, Name = "NTE_FAIL",
                Summary = "The provider failed (an internal error of the CSP/KSP or of the device).",
                Causes = new[] { "A smart card or token that is stuck, a removed card, or a bug of the client software.", "A network HSM that dropped the connection." },
                Remedies = new[] { "Unplug and plug the token, restart the smart card service (SCardSvr), reconnect the HSM, then retry." } },
            new Known { Code = 0x8009000D, Name = "NTE_NO_KEY",
                Summary = "The private key does not exist (\"Key does not exist\").",
                Causes = new[] { "The key was deleted from the token/HSM, or the certificate was copied without its key." },
                Remedies = new[] { "Install the certificate again together with its key, or select the certificate that matches the key on the device." } },
            new Known { Code = 0x80090011, Name = "NTE_NO_KEY / NTE_NOT_FOUND",
                Summary = "The object (key container) was not found.",
                Causes = new[] { "The key container named in the certificate no longer exists." },
                Remedies = new[] { "Install the certificate again with its private key." } },
            new Known { Code = 0x80090006, Name = "NTE_BAD_SIGNATURE",
                Summary = "The signature is not valid.",
                Causes = new[] { "The device returned a wrong signature (a broken token, a corrupt key) or the verification used another certificate." },
                Remedies = new[] { "Retry with another hash algorithm; if it persists, the key or the device is damaged." } },
            new Known { Code = 0x80070056, Name = "ERROR_INVALID_PASSWORD",
                Summary = "The password of the PFX file is not correct.",
                Causes = new[] { "A wrong password (the message says \"network password\", which is the Windows wording for any PFX password).",
                           "The PFX file is corrupt or is not a PKCS#12 file." },
                Remedies = new[] { "Check the password with: certutil -dump file.pfx (it asks for the password), or openssl pkcs12 -info -in file.pfx.", "Export the certificate again from its source." } },
            new Known { Code = 0x80070002, Name = "ERROR_FILE_NOT_FOUND",
                Summary = "A file cannot be found (the key file or a provider DLL).",
                Causes = new[] { "The private key file was deleted or was installed by another account.", "The DLL of the provider is missing." },
                Remedies = new[] { "Reinstall the certificate with its key, or repair the HSM client (\"Provider health\" lists the missing DLLs)." } },
            new Known { Code = 0x8010000C, Name = "SCARD_E_NO_SMARTCARD",
                Summary = "There is no smart card / token in the reader.",
                Causes = new[] { "The token is not inserted or not recognized." },
                Remedies = new[] { "Insert the token or card and try again." } },
            new Known { Code = 0x80100069, Name = "SCARD_W_REMOVED_CARD",
                Summary = "The smart card was removed.",
                Causes = new[] { "The token was unplugged during the operation." },
                Remedies = new[] { "Insert it again, wait for it to be recognized, and retry." } },
            new Known { Code = 0x8010002E, Name = "SCARD_E_NO_READERS_AVAILABLE",
                Summary = "No smart card reader is available.",
                Causes = new[] { "The reader/token is not connected, or the Smart Card service (SCardSvr) is stopped." },
                Remedies = new[] { "Plug the reader, start the \"Smart Card\" service, retry." } },
            new Known { Code = 0x8010001D, Name = "SCARD_E_NO_SERVICE",
                Summary = "The Smart Card service is not running.",
                Causes = new[] { "The service SCardSvr is stopped or disabled." },
                Remedies = new[] { "Start the \"Smart Card\" service (services.msc) and retry." } },
            new Known { Code = 0x8010006B, Name = "SCARD_W_WRONG_CHV",
                Summary = "The PIN is not correct.",
                Causes = new[] { "A wrong PIN. Attention: after several wrong attempts the token is blocked." },
                Remedies = new[] { "Check the PIN; do not retry blindly." } },
            new Known { Code = 0x8010006C, Name = "SCARD_W_CHV_BLOCKED",
                Summary = "The PIN is blocked (too many wrong attempts).",
                Causes = new[] { "The token locked the PIN." },
                Remedies = new[] { "Unblock it with the PUK / administrator PIN of the token (SafeNet Authentication Client > Unlock)." } },
            new Known { Code = 0x800704C7, Name = "ERROR_CANCELLED",
                Summary = "The PIN entry was cancelled.",
                Causes = new[] { "The PIN window was closed." },
                Remedies = new[] { "Retry and enter the PIN, or set it in the tester." } },
            new Known { Code = 0x80090345, Name = "SEC_E_SMARTCARD_CERT_REVOKED / key requires PIN",
                Summary = "The smart card operation was refused.",
                Causes = new[] { "The card refused the operation." },
                Remedies = new[] { "Retry; contact the card issuer." } },
        };
    }
}
