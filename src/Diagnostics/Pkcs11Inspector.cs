/*
 * Scans a PKCS#11 library and writes what it finds into a Report, and collects the X.509
 * certificates found on its tokens. Scan gets a shared handle for the library path and runs every
 * library call inside handle.Use. It reports the library, then each slot, and passes each slot
 * that holds a token to DescribeToken. DescribeToken reports the token's information, PIN state
 * and signing mechanisms, then opens a read-only session to list certificates and private keys.
 * When a PIN is given, LoginAndList logs in on that same session and lists what appears only after
 * the login. One list of certificates is passed through all these calls and returned; refused PINs
 * are kept in a static set that every scan shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DigitalCertificateTester.Engine;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace DigitalCertificateTester.Diagnostics
{
    /// <summary>
    /// Reports what a PKCS#11 library and its token report about themselves: version of the
    /// library, label / manufacturer / model / serial of every token, what its public information
    /// promises (hardware RNG, on device key pair generation, protected authentication path), the
    /// PIN state, and the certificates that are already on the token.
    /// </summary>
    static class Pkcs11Inspector
    {
        /// <summary>
        /// Heading for library-level report lines; lines about one token use "PKCS#11 device - slot
        /// N" instead.
        /// </summary>
        const string Section = "PKCS#11 device";
        /// <summary>
        /// Keys are library + "|" + pinId, for example "lib.dll|p1", so a PIN refused by one
        /// library is still tried on another; nothing in this class removes an entry.
        /// </summary>
        static readonly HashSet<string> RejectedPins = new HashSet<string>();

        /// <summary>Whether this PIN was already refused by the device behind this library.</summary>
        public static bool IsRejected(string library, string pinId)
        {
            // A HashSet is not thread-safe, so every read and write locks on the set itself; scans
            // may run at the same time.
            lock (RejectedPins)
                return RejectedPins.Contains(library + "|" + pinId);
        }

        /// <summary>Remembers that the device behind this library refused this PIN.</summary>
        public static void Reject(string library, string pinId)
        {
            lock (RejectedPins)
                RejectedPins.Add(library + "|" + pinId);
        }

        /// <summary>
        /// Scans and reports. When a PIN is given, it is used to log in and to list the objects that
        /// the token only shows afterwards. Returns the certificates found so far.
        /// </summary>
        public static List<TokenCertificate> Scan(string libraryPath, Report report, string pin = null)
        {
            // Filled slot by slot and returned even when the scan stops partway, so the caller
            // keeps whatever was read before the failure.
            var found = new List<TokenCertificate>();
            var handle = Pkcs11LibraryHandle.For(libraryPath);
            try
            {
                // Every call into the library goes through the delegate passed to handle.Use.
                handle.Use(delegate
                {
                    int ignore;
                    var library = handle.GetLibrary(out ignore);
                    var info = library.GetInfo();
                    // The bitness of the tester is printed because the PKCS#11 DLL must match it
                    // to load.
                    report.Add(Section, "Library", libraryPath + " (" + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " tester)", Level.Info);
                    report.Add(Section, "Library info", info.LibraryDescription.Trim() + " - " + info.ManufacturerId.Trim()
                        + ", library version " + info.LibraryVersion + ", Cryptoki " + info.CryptokiVersion, Level.Info);

                    // Empty slots are listed too, so the report shows every slot the library
                    // exposes.
                    var slots = library.GetSlotList(SlotsType.WithOrWithoutTokenPresent);
                    report.Add(Section, "Slots", slots.Count + " (" + slots.Count(s => IsTokenPresent(s)) + " with a token present)", Level.Info);
                    int tokensPresent = 0;
                    // Used only to turn a slot into its position among the slots that hold tokens:
                    // with slot ids 0, 1 and 2 and tokens in 0 and 2, the token in slot id 2 gets
                    // index 1. FindIndex gives -1 if the slot is not in this second list.
                    var slotsWithTokens = library.GetSlotList(SlotsType.WithTokenPresent);
                    foreach (var slot in slots)
                    {
                        string location = "Slot id " + slot.SlotId.ToString();
                        // A slot whose information cannot be read gets a warning and does not stop
                        // the loop; IsTokenPresent then returns false for it, so it is skipped.
                        try
                        {
                            var slotInfo = slot.GetSlotInfo();
                            report.Add(Section, location, slotInfo.SlotDescription.Trim() + (slotInfo.SlotFlags.TokenPresent ? " - token present" : " - empty"), Level.Info);
                        }
                        catch (Exception ex)
                        {
                            report.Add(Section, location, "slot information cannot be read: " + ex.Message, Level.Warn);
                        }
                        if (!IsTokenPresent(slot)) continue;
                        int slotIndex = slotsWithTokens.FindIndex(s => s.SlotId == slot.SlotId);
                        DescribeToken(slot, slotIndex, report, found, handle.Factories, pin, handle);
                        // Counts every token handed to DescribeToken, including uninitialized ones
                        // that DescribeToken then skips.
                        tokensPresent++;
                    }
                    if (tokensPresent == 0)
                        report.Add(Section, "Token", "No token is present in any slot. Insert the token / check that the HSM client is running.", Level.Warn);
                });
            }
            catch (Exception ex)
            {
                // Errors that escape handle.Use, such as a library that cannot load or a failing
                // slot list, are explained under "Scan"; the certificates found so far are still
                // returned.
                ErrorExplainer.AddTo(report, Section, "Scan", ex, Level.Error);
            }
            return found;
        }

        static bool IsTokenPresent(ISlot slot)
        {
            // Any failure counts as "no token", so a broken slot is skipped instead of ending the
            // scan.
            try { return slot.GetSlotInfo().SlotFlags.TokenPresent; } catch { return false; }
        }

        static void DescribeToken(ISlot slot, int slotIndex, Report report, List<TokenCertificate> found,
            Pkcs11InteropFactories factories, string pin, Pkcs11LibraryHandle handle)
        {
            // Built from the slot index, not the slot id, so it can read "slot -1" when FindIndex
            // found nothing.
            string location = "PKCS#11 device - slot " + slotIndex.ToString();
            string tokenLabel = string.Empty;
            // If token information cannot be read, the catch below ends the method; mechanisms and
            // objects are then not listed.
            try
            {
                var token = slot.GetTokenInfo();
                tokenLabel = token.Label.Trim();
                report.Add(location, "Token", tokenLabel + " - " + token.ManufacturerId.Trim() + " " + token.Model.Trim()
                    + ", serial " + token.SerialNumber.Trim() + ", hardware " + token.HardwareVersion + ", firmware " + token.FirmwareVersion, Level.Info);
                report.Add(location, "PIN length", token.MinPinLen + " - " + token.MaxPinLen, Level.Info);
                var flags = token.TokenFlags;
                // A slot that holds no token at all still answers to every information call
                // (found with SoftHSM, which always keeps one free slot): it cannot be smart card,
                // RNG or anything else. Say so plainly instead of printing "no" over every line.
                if (!flags.TokenInitialized)
                {
                    report.Add(location, "Token", "this slot holds a token that is not initialized (a free slot: some devices, for example SoftHSM, always keep one). It is skipped.", Level.Info);
                    return;
                }
                report.Add(location, "Login required", flags.LoginRequired ? "yes" : "no", Level.Info);
                report.Add(location, "User PIN initialized", flags.UserPinInitialized ? "yes" : "NO", flags.UserPinInitialized ? Level.Info : Level.Warn);
                report.Add(location, "Hardware random generator", flags.Rng ? "yes" : "no", Level.Info);
                report.Add(location, "Protected authentication path", flags.ProtectedAuthenticationPath
                    ? "yes (the PIN is typed on the device)" : "no", Level.Info);
                // Only the most severe PIN state is reported, checked in the order locked, final
                // try, low count. "Must be changed" below is checked on its own.
                if (flags.UserPinLocked)
                    report.Add(location, "User PIN", "LOCKED: the token will refuse every PIN until it is unblocked.", Level.Error);
                else if (flags.UserPinFinalTry)
                    report.Add(location, "User PIN", "FINAL TRY: one more wrong PIN locks the token. Do not test with a PIN you are not sure of.", Level.Error);
                else if (flags.UserPinCountLow)
                    report.Add(location, "User PIN", "retry counter is low (a PIN was wrong recently); a wrong PIN again brings it closer to the lock.", Level.Warn);
                else
                    report.Add(location, "User PIN", "retry counter is full", Level.Ok);
                if (flags.UserPinToBeChanged)
                    report.Add(location, "User PIN", "must be changed before use", Level.Warn);
                // A maximum of 0 is printed as "unlimited".
                report.Add(location, "Sessions", token.SessionCount + " open / maximum " + (token.MaxSessionCount == 0 ? "unlimited" : token.MaxSessionCount.ToString()), Level.Info);
            }
            catch (Exception ex)
            {
                ErrorExplainer.AddTo(report, location, "Token information", ex, Level.Warn);
                return;
            }

            try
            {
                var mechanisms = slot.GetMechanismList();
                // Selected by the mechanism's name text: any name containing "RSA" except key pair
                // generation, plus names beginning "CKM_ECDSA". Substring(4) drops the "CKM_"
                // prefix: "CKM_SHA256_RSA_PKCS" becomes "SHA256_RSA_PKCS", and
                // "CKM_RSA_PKCS_KEY_PAIR_GEN" is left out.
                var signing = mechanisms.Where(m =>
                    (m.ToString().IndexOf("RSA", StringComparison.Ordinal) >= 0 && m.ToString().IndexOf("KEY_PAIR_GEN", StringComparison.Ordinal) < 0) ||
                    m.ToString().StartsWith("CKM_ECDSA", StringComparison.Ordinal)).Select(m => m.ToString().Substring(4)).ToArray();
                report.Add(location, "Mechanisms", mechanisms.Count + " in total; signing: "
                    + (signing.Length == 0 ? "(none)" : string.Join(", ", signing)), Level.Info);
            }
            catch (Exception ex)
            {
                // Only a warning: the objects on the token are still listed after this.
                report.Add(location, "Mechanisms", "cannot be read: " + ex.Message, Level.Warn);
            }

            try
            {
                // LoginAndList logs in on this same session, so the objects listed after the login
                // come from it; disposing the session closes it.
                using (var session = slot.OpenSession(SessionType.ReadOnly))
                {
                    // Matches certificate objects of type X.509 only; LoginAndList reuses this
                    // template.
                    var certTemplate = new List<IObjectAttribute>
                    {
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                    };
                    int visibleBeforeLogin = 0;
                    foreach (var certificateHandle in session.FindAllObjects(certTemplate))
                    {
                        // The results come back in the order requested: 0 is the DER value, 1 the
                        // label, 2 the CKA_ID.
                        var attributes = session.GetAttributeValue(certificateHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_LABEL, CKA.CKA_ID });
                        // A certificate whose value cannot be read is skipped without a report
                        // line.
                        if (attributes[0].CannotBeRead) continue;
                        try
                        {
                            // Decoding can throw; the catch is per object, so one bad certificate
                            // does not hide the others.
                            var certificate = new X509Certificate2(attributes[0].GetValueAsByteArray());
                            found.Add(new TokenCertificate
                            {
                                SlotIndex = slotIndex,
                                SlotId = slot.SlotId,
                                TokenLabel = tokenLabel,
                                Label = attributes[1].CannotBeRead ? string.Empty : attributes[1].GetValueAsString(),
                                Id = attributes[2].CannotBeRead ? new byte[0] : attributes[2].GetValueAsByteArray(),
                                Certificate = certificate,
                            });
                            // Counts only decoded certificates, so a token that holds only
                            // undecodable ones still gets the "none visible" line.
                            visibleBeforeLogin++;
                            report.Add(location, "Certificate on the token", certificate.GetNameInfo(X509NameType.SimpleName, false)
                                + " (" + new System.Security.Cryptography.Oid(certificate.GetKeyAlgorithm()).FriendlyName + "), CKA_ID " + Hashes.ToHex(attributes[2].CannotBeRead ? null : attributes[2].GetValueAsByteArray(), 0) + ", thumbprint " + certificate.Thumbprint, Level.Info);
                        }
                        catch (Exception ex)
                        {
                            report.Add(location, "Certificate object", "cannot be decoded: " + ex.Message, Level.Warn);
                        }
                    }
                    if (visibleBeforeLogin == 0)
                        report.Add(location, "Certificates", "none visible without a login (the certificate can be selected from a .CER file)", Level.Info);

                    // Matches every private key, whatever its key type.
                    var keyTemplate = new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY) };
                    var keys = session.FindAllObjects(keyTemplate);
                    if (keys.Count == 0)
                        report.Add(location, "Private keys", "none visible without a login (normal for most tokens: they show their keys after the PIN)", Level.Info);
                    else
                        foreach (var keyHandle in keys)
                            report.Add(location, "Private key", DescribeKey(session, keyHandle), Level.Info);

                    // An empty PIN counts as no PIN: no login is tried.
                    if (!string.IsNullOrEmpty(pin))
                        LoginAndList(session, slot, slotIndex, tokenLabel, location, report, found, factories, certTemplate, keyTemplate, pin, handle);
                }
            }
            catch (Exception ex)
            {
                // A failure to open the session or search objects lands here. Errors from
                // LoginAndList that are not PIN errors land here too. Certificates already added
                // to found stay there.
                ErrorExplainer.AddTo(report, location, "Objects", ex, Level.Warn);
            }
        }

        /// <summary>
        /// "section" is the per-slot location from DescribeToken.
        /// </summary>
        static void LoginAndList(ISession session, ISlot slot, int slotIndex, string label, string section, Report report,
            List<TokenCertificate> found, Pkcs11InteropFactories factories,
            List<IObjectAttribute> certTemplate, List<IObjectAttribute> keyTemplate, string pin, Pkcs11LibraryHandle handle)
        {
            // The same PIN, refused once, is never tried again for this library: every refusal
            // decrements the retry counter, and on the last attempt the token is locked.
            string pinId = Pkcs11KeySigner.PinId(pin);
            lock (handle.LoginSync)
            {
                // Checked inside the lock, so a refused PIN never reaches the device a second
                // time, even from a scan that runs at the same moment.
                if (IsRejected(handle.LibraryPath, pinId))
                {
                    report.Add(section, "Login", "this PIN was rejected by the device before: it is not sent again (every wrong PIN decrements the retry counter). Change the PIN and scan again.", Level.Warn);
                    return;
                }
                // LoggedInPin is set only after a successful Login, not when the slot was already
                // logged in.
                try { session.Login(CKU.CKU_USER, pin); handle.LoggedInPin = pinId; }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    // Other process or session already logged in on this slot: fine for a scan.
                }
                catch (Pkcs11Exception ex) when (Pkcs11KeySigner.IsPinError(ex.RV))
                {
                    Reject(handle.LibraryPath, pinId);
                    ErrorExplainer.AddTo(report, section, "Login with the PIN", ex, Level.Error);
                    return;
                }
            }
            // Also reached when the slot was already logged in, so "accepted" then means the
            // objects can be listed.
            report.Add(section, "Login", "the PIN was accepted: the objects that the token shows only after the login are listed", Level.Ok);
            foreach (var certificateHandle in session.FindAllObjects(certTemplate))
            {
                var attributes = session.GetAttributeValue(certificateHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_LABEL, CKA.CKA_ID });
                if (attributes[0].CannotBeRead) continue;
                try
                {
                    var certificate = new X509Certificate2(attributes[0].GetValueAsByteArray());
                    // The slot id and thumbprint must both match to skip. Certificates already
                    // listed before the login are not added twice, while the same certificate on
                    // another slot is still kept.
                    if (found.Any(c => c.SlotId == slot.SlotId && c.Certificate.Thumbprint == certificate.Thumbprint)) continue;
                    found.Add(new TokenCertificate
                    {
                        SlotIndex = slotIndex,
                        SlotId = slot.SlotId,
                        TokenLabel = label,
                        Label = attributes[1].CannotBeRead ? string.Empty : attributes[1].GetValueAsString(),
                        Id = attributes[2].CannotBeRead ? new byte[0] : attributes[2].GetValueAsByteArray(),
                        Certificate = certificate,
                    });
                    // Unlike the line before the login, this one leaves out the CKA_ID.
                    report.Add(section, "Certificate on the token (after login)", certificate.GetNameInfo(X509NameType.SimpleName, false)
                        + " (" + new System.Security.Cryptography.Oid(certificate.GetKeyAlgorithm()).FriendlyName + "), thumbprint " + certificate.Thumbprint, Level.Info);
                }
                catch (Exception ex)
                {
                    report.Add(section, "Certificate object", "cannot be decoded: " + ex.Message, Level.Warn);
                }
            }
            // Keys seen before the login are found again, so the count and list cover every key
            // visible now.
            var keys = session.FindAllObjects(keyTemplate);
            report.Add(section, "Private keys (after login)", keys.Count == 0 ? "none" : keys.Count.ToString(), Level.Info);
            foreach (var keyHandle in keys)
                report.Add(section, "Private key", DescribeKey(session, keyHandle), Level.Info);
        }

        /// <summary>Describes a private key object: its type, label, CKA_ID and what it may do.</summary>
        public static string DescribeKey(ISession session, IObjectHandle handle)
        {
            try
            {
                // Read in one call; the results follow this order, indexes 0 to 6.
                var attributes = session.GetAttributeValue(handle, new List<CKA>
                {
                    CKA.CKA_KEY_TYPE, CKA.CKA_LABEL, CKA.CKA_ID, CKA.CKA_SIGN, CKA.CKA_SENSITIVE, CKA.CKA_EXTRACTABLE,
                    CKA.CKA_ALWAYS_AUTHENTICATE,
                });
                // Used for indexes 3 to 6, the boolean attributes; "?" marks one the token would
                // not give.
                Func<int, string> flag = i => attributes[i].CannotBeRead ? "?" : (attributes[i].GetValueAsBool() ? "yes" : "no");
                // The numeric key type is cast to the CKK enum and its prefix removed, so CKK_RSA
                // prints as "RSA" and CKK_EC as "EC".
                string keyType = attributes[0].CannotBeRead ? "?" : ((CKK)(uint)attributes[0].GetValueAsUlong()).ToString().Replace("CKK_", string.Empty);
                string label = attributes[1].CannotBeRead ? string.Empty : attributes[1].GetValueAsString();
                string id = attributes[2].CannotBeRead ? string.Empty : Hashes.ToHex(attributes[2].GetValueAsByteArray(), 0);
                return keyType + " '" + label + "', CKA_ID " + id + ", sign " + flag(3) + ", sensitive " + flag(4)
                    + ", extractable " + flag(5) + ", always authenticate " + flag(6);
            }
            catch (Exception ex)
            {
                // The error is returned as text, so callers always get a line to report.
                return "(attributes cannot be read: " + ex.Message + ")";
            }
        }
    }
}
