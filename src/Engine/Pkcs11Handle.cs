/*
 * Signs with keys held on PKCS#11 devices through Pkcs11Interop, sharing one loaded library per
 * path between all signers. Pkcs11LibraryHandle loads the library on demand and stamps each load
 * with a generation number. Sign calls run under its read lock, while Release takes the write lock
 * to drop a broken connection. Pkcs11KeySigner picks a slot, logs in once per library, and finds
 * the private key by RSA modulus and exponent or by EC CKA_ID. It pools device sessions tagged
 * with their generation. After a lost-connection return code it releases the handle and retries
 * the signature once, and sessions from older generations are discarded when they are taken or
 * returned.
 */
using DigitalCertificateTester.Diagnostics;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace DigitalCertificateTester.Engine
{
    /// <summary>
    /// Handle zu einer geladenen PKCS#11-Bibliothek, je Pfad geteilt:
    /// Die Bibliothek wird beim ersten Zugriff geladen. Release() verwirft die
    /// Verbindung (z. B. nach Verbindungsverlust), damit sie beim nächsten Zugriff
    /// neu geladen wird. Dispose() gibt die Bibliothek frei (App-Ende); danach lädt
    /// die Handle keine Bibliothek mehr.
    /// </summary>
    internal sealed class Pkcs11LibraryHandle : IDisposable
    {
        /// <summary>
        /// Process-wide registry with one handle per library path, matched without regard to case,
        /// so signers on the same path share the loaded library, the login record and the
        /// generation counter.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pkcs11LibraryHandle> Cache =
            new ConcurrentDictionary<string, Pkcs11LibraryHandle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maximum wait in Release for running Use calls to finish before the connection is dropped
        /// anyway.
        /// </summary>
        private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Guards _library, _generation and _disposed, so loading, comparing and releasing see one
        /// consistent state.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Use holds this lock for reading and Release holds it for writing. With NoRecursion, a
        /// thread that already holds it cannot enter it again, so Use must not be nested and
        /// Release must not be called from inside Use.
        /// </summary>
        private readonly ReaderWriterLockSlim _inUse =
            new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Null until the first GetLibrary call and again after a Release that disposed it.
        /// </summary>
        private IPkcs11Library _library;
        /// <summary>
        /// Incremented by every Release that is not skipped. Sessions and slot choices store the
        /// value they were made under and are treated as stale once it differs.
        /// </summary>
        private int _generation;
        private bool _disposed;

        public static Pkcs11LibraryHandle For(string path)
        {
            // A null path is stored under the empty-string key, and Load later rejects it with a
            // CryptographicException. The cache is never emptied, so after Dispose this returns
            // the same disposed handle.
            return Cache.GetOrAdd(path ?? string.Empty, delegate (string p) { return new Pkcs11LibraryHandle(p); });
        }

        private Pkcs11LibraryHandle(string libraryPath)
        {
            LibraryPath = libraryPath;
        }

        public string LibraryPath { get; }
        /// <summary>
        /// Each handle has its own factory set, and signers use it to build mechanisms and
        /// attribute templates for this library.
        /// </summary>
        public Pkcs11InteropFactories Factories { get; } = new Pkcs11InteropFactories();
        /// <summary>Erfolgreich angemeldete Id der PIN je Bibliothek (feingranulare
        /// Protokollierung und PIN-Wechsel bei anderer PIN); geteilt, weil
        /// Logins für alle Objekte der Bibliothek gelten.</summary>
        public object LoginSync { get; } = new object();
        /// <summary>
        /// Holds the PinId of the last successful login, or null when nobody is known to be logged
        /// in. Login, Release and the signer's re-login change it only while holding LoginSync.
        /// </summary>
        public string LoggedInPin { get; set; }

        /// <summary>
        /// Volatile read, so signers can compare pool entries with it without taking _sync.
        /// </summary>
        public int Generation { get { return Volatile.Read(ref _generation); } }

        /// <summary>Einen zwischen Laden und Verbindungsverlust ausgeführten Sign-Aufruf
        /// abschließen lassen, bevor die Bibliothek freigegeben wird.</summary>
        public T Use<T>(Func<T> operation)
        {
            // Many signing calls can hold the read lock together. A pending Release waits for all
            // of them, up to ReleaseTimeout, before it disposes the library.
            _inUse.EnterReadLock();
            try
            {
                return operation();
            }
            finally
            {
                _inUse.ExitReadLock();
            }
        }

        public void Use(Action operation)
        {
            // Wraps the action in the generic overload so both share one locking path. The
            // returned true is discarded.
            Use<bool>(delegate
            {
                operation();
                return true;
            });
        }

        public IPkcs11Library GetLibrary(out int generation)
        {
            lock (_sync)
            {
                // Once Dispose has run, no library is loaded again.
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(Pkcs11LibraryHandle), "The PKCS#11 library was released.");
                }
                if (_library == null)
                {
                    // Load failures propagate as CryptographicException and leave _library null,
                    // so the next call tries to load again.
                    _library = Load(Factories, LibraryPath);
                }

                // The generation is read under the same lock as the library, so the caller gets a
                // matching pair.
                generation = _generation;
                return _library;
            }
        }

        public bool IsCurrent(IPkcs11Library library)
        {
            lock (_sync)
            {
                // Compares object identity with the library currently loaded. A null or replaced
                // library returns false, and callers use that to skip closing sessions that
                // belonged to a discarded library.
                return library != null && ReferenceEquals(library, _library);
            }
        }

        /// <summary>
        /// failedGeneration is the generation the caller saw before its failure. Null forces a
        /// release, as Dispose does.
        /// </summary>
        public void Release(int? failedGeneration)
        {
            // Kurz warten, falls ein Sign-Aufruf gerade noch das Gerät bedient; danach
            // zu Ende versuchen (im Fehlerfall wird die Verbindung dennoch verworfen).
            bool acquired = _inUse.TryEnterWriteLock(ReleaseTimeout);
            // If the write lock times out, the code below still advances the generation and clears
            // the login record, but it leaves the library object loaded.
            try
            {
                lock (_sync)
                {
                    // Example: two signers both capture generation 3 and both fail. The first
                    // release moves the generation to 4, the second sees 3 ≠ 4 and returns, so the
                    // library just reloaded for the first signer is not dropped again.
                    if (failedGeneration.HasValue && failedGeneration.Value != _generation)
                    {
                        // Ein anderer Aufruf hat bereits auf eine neue Verbindung umgeschaltet.
                        return;
                    }

                    // Bumping the generation marks every pooled session and cached slot as stale.
                    // Signers notice this in TakeSession, ReturnSession and OpenSession.
                    Interlocked.Increment(ref _generation);
                    // Device logins end with the connection, so the next Login must actually send
                    // the PIN again.
                    lock (LoginSync) { LoggedInPin = null; }
                    if (acquired && _library != null)
                    {
                        // Die Anmeldungen im Gerät erlöschen mit der Verbindung; die Session-Pools
                        // der Signierer trennen überholte Geräte-Sessions beim nächsten
                        // Zugriff und bauen neue auf.
                        try { _library.Dispose(); } catch (Exception) { }
                        // Clearing the field makes the next GetLibrary load a fresh library
                        // instance.
                        _library = null;
                    }
                }
            }
            finally
            {
                // The write lock is released only if it was taken, because exiting a lock that is
                // not held throws.
                if (acquired)
                {
                    _inUse.ExitWriteLock();
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Set before Release, so a GetLibrary that runs during or after the release throws
                // instead of loading again.
                _disposed = true;
            }
            // Passing null skips the generation check, so the library is released no matter which
            // generation is current.
            Release(null);
        }

        private static IPkcs11Library Load(Pkcs11InteropFactories factories, string libraryPath)
        {
            // Checking for the file first gives a clear message for an empty or wrong path before
            // Pkcs11Interop attempts the native load.
            if (string.IsNullOrEmpty(libraryPath) || !System.IO.File.Exists(libraryPath))
            {
                throw new CryptographicException("The PKCS#11 library was not found: " + libraryPath);
            }

            string processArch = Environment.Is64BitProcess ? "64-bit" : "32-bit";
            // When the architectures differ, the library is the opposite bitness of the process.
            // For a 64-bit process the message calls it a 32-bit library.
            string libraryArch = Environment.Is64BitProcess ? "32-bit" : "64-bit";
            try
            {
                // MultiThreaded lets several device sessions of this library be used from
                // different threads at once.
                return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
            }
            catch (LibraryArchitectureException ex)
            {
                // The native error is wrapped with advice naming the bitness the process needs.
                // The original exception stays as the inner exception.
                throw new CryptographicException(
                    "The PKCS#11 library " + libraryPath + " cannot be used: it is a " + libraryArch +
                    " library, while the application runs as " + processArch + "." +
                    " Select the " + processArch + " version of the library of the device" +
                    " (for a service under IIS: the 32-bit setting of the application pool).", ex);
            }
            catch (UnmanagedException ex)
            {
                // Other native load errors keep their message and add hints about the library's
                // bitness and the device software.
                throw new CryptographicException(
                    "The PKCS#11 library " + libraryPath + " cannot be loaded (" + ex.Message + ")." +
                    " Check that it is the " + processArch + " version of the library and that" +
                    " the software of the device (client, drivers) is installed.", ex);
            }
        }
    }

    /// <summary>
    /// Signierer über einen Schlüssel auf einem PKCS#11-Gerät (eToken PRO, SafeNet
    /// eToken 510x, …): Der öffentliche Schlüssel liegt im gewählten Zertifikat;
    /// der private Schlüssel wird im Gerät beim Signieren gesucht (RSA: Modulus/Exponent
    /// des Zertifikats; EC: CKA_ID des Zertifikats bzw. des öffentlichen Schlüssels).
    /// Die Schlüssel verlassen das Gerät nie.
    /// Nebenläufiges Signieren: Die Bibliotheks-Handle wird je Bibliothek geteilt;
    /// jeder Aufruf nimmt aus einem Pool eine eigene Geräte-Session. Die PIN-Anmeldung
    /// gilt je Bibliothek einmal. Die Anzahl gleichzeitiger Signaturen ist je Signierer
    /// durch maxSessions begrenzt.
    /// </summary>
    internal sealed class Pkcs11KeySigner : IKeySigner, IDisposable
    {
        /// <summary>
        /// Shared per library path. Several signers on the same library use the same loaded
        /// instance and login record.
        /// </summary>
        private readonly Pkcs11LibraryHandle _handle;
        private readonly int _slotNumber;
        private readonly string _pin;
        /// <summary>
        /// Hash-derived id of _pin. It is compared with the handle's LoggedInPin and passed to the
        /// rejection check instead of the PIN text.
        /// </summary>
        private readonly string _pinId;
        /// <summary>
        /// DER bytes of the certificate, compared with CKA_VALUE of certificates on the token to
        /// find the right slot and CKA_ID.
        /// </summary>
        private readonly byte[] _certificateValue;
        private readonly bool _isEc;
        /// <summary>
        /// RSA only: they match the device's private key through CKA_MODULUS and
        /// CKA_PUBLIC_EXPONENT.
        /// </summary>
        private readonly byte[] _modulus;
        private readonly byte[] _exponent;
        /// <summary>
        /// EC only: order length in bytes, used to shorten digests before CKM_ECDSA.
        /// </summary>
        private readonly int _ecOrderLength;
        /// <summary>
        /// EC only: public point bytes from the certificate, used to find the public key object and
        /// its CKA_ID.
        /// </summary>
        private readonly byte[] _ecPoint;
        /// <summary>
        /// One open device session and the private key handle found in it. Library and Generation
        /// record what it was opened under, so stale entries can be recognised and, if their
        /// library is gone, skipped when closing.
        /// </summary>
        private sealed class PooledSession
        {
            public IPkcs11Library Library;
            public ISession Session;
            public IObjectHandle PrivateKey;
            public int Generation;
        }

        /// <summary>
        /// Signals a key that is not visible in a session. Only this type makes OpenSession retry
        /// with a fresh session.
        /// </summary>
        private sealed class KeyNotFoundOnDeviceException : CryptographicException
        {
            public KeyNotFoundOnDeviceException(string message) : base(message) { }
        }

        // Begrenzt die parallelen Signaturen dieses Signierers auf maxSessions.
        private readonly SemaphoreSlim _concurrency;

        // Lazy: beim ersten Signieren ermittelt
        private readonly object _slotSync = new object();
        /// <summary>
        /// Cached slot choice, rebuilt when its recorded _slotGeneration differs from the handle's
        /// generation. It is read and written only under _slotSync.
        /// </summary>
        private ISlot _slot;
        private int _slotGeneration = -1;
        /// <summary>
        /// The CKA_ID found for the certificate on the chosen slot. Null means none was searched or
        /// found, and empty means the certificate had no readable ID. Only the EC key search uses
        /// it.
        /// </summary>
        private byte[] _certificateId;
        /// <summary>
        /// Idle sessions ready for reuse. The bag has no size limit, but _concurrency caps how many
        /// sessions are in use at once.
        /// </summary>
        private readonly ConcurrentBag<PooledSession> _idle = new ConcurrentBag<PooledSession>();
        private volatile bool _disposed;
        /// <summary>
        /// First PIN error of this signer. Once it is set, OpenSession refuses before opening any
        /// session, so the PIN is never sent again from this instance.
        /// </summary>
        private volatile Pkcs11Exception _pinError;

        public X509Certificate2 Certificate { get; }
        public bool IsEc { get { return _isEc; } }
        public string KeyDescription { get; }
        /// <summary>
        /// Counts connection-loss retries. It is incremented with Interlocked because signing runs
        /// on several threads.
        /// </summary>
        private int _reloads;
        public int Reloads { get { return _reloads; } }
        /// <summary>
        /// Index in the list of slots with a token present, not the PKCS#11 slot ID. It stays -1
        /// until a slot is chosen.
        /// </summary>
        public int SlotIndexUsed { get; private set; } = -1;
        /// <summary>
        /// When true, a login with this signer's PIN first logs out a different PIN that is already
        /// logged in on the library.
        /// </summary>
        public bool VerifyPin { get; set; }

        public Pkcs11KeySigner(string libraryPath, int slotNumber, string pin, X509Certificate2 certificate, int maxSessions)
        {
            _handle = Pkcs11LibraryHandle.For(libraryPath);
            _slotNumber = slotNumber;
            // A null PIN becomes empty, so PinId and Login always get a string.
            _pin = pin ?? string.Empty;
            _pinId = PinId(_pin);
            Certificate = certificate;
            _certificateValue = certificate.RawData;
            // Values of zero or below still allow one signature at a time.
            _concurrency = new SemaphoreSlim(Math.Max(1, maxSessions));

            string algorithm = certificate.GetKeyAlgorithm();
            // This OID branch takes the RSA path: modulus and exponent come from the certificate's
            // public key and later locate the private key on the device.
            if (algorithm == "1.2.840.113549.1.1.1")
            {
                using (RSA rsa = certificate.GetRSAPublicKey())
                {
                    RSAParameters p = rsa.ExportParameters(false);
                    _modulus = p.Modulus;
                    _exponent = p.Exponent;
                    KeyDescription = "RSA " + rsa.KeySize + " bits (PKCS#11)";
                }
            }
            else if (algorithm == "1.2.840.10045.2.1")
            {
                _isEc = true;
                // The encoded key value of an EC certificate is the public point, and it is kept
                // to match the public key on the token.
                _ecPoint = certificate.PublicKey.EncodedKeyValue.RawData;
                using (ECDsa ecdsa = certificate.GetECDsaPublicKey())
                {
                    // The key size in bits is rounded up to whole bytes. For a 256-bit curve, (256
                    // + 7) / 8 = 32, and for a 521-bit curve, (521 + 7) / 8 = 66.
                    _ecOrderLength = (ecdsa.KeySize + 7) / 8;
                    KeyDescription = "ECDSA " + ecdsa.KeySize + " bits (PKCS#11)";
                }
            }
            else
            {
                // Any other algorithm stops construction before a handle session is used. The
                // handle from For stays in the shared cache.
                throw new NotSupportedException("Only RSA and ECDSA keys are supported.");
            }
        }

        /// <summary>Das Gerät hat die PIN dieses Signierers abgewiesen; dann wird die PIN
        /// nicht erneut gesendet.</summary>
        public bool PinRejected { get { return _pinError != null; } }

        /// <summary>Label des benutzten Tokens; leer, bis ein Schlüssel bzw. Zertifikat dieses
        /// Zertifikats gefunden wurde.</summary>
        public string SlotTokenLabel { get; private set; }

        public string DescribeKeyObject()
        {
            // Runs under the handle's read lock like a signature, so Release cannot unload the
            // library while the key is inspected.
            return _handle.Use(delegate
            {
                PooledSession pooled = TakeSession();
                try
                {
                    string description = Pkcs11Inspector.DescribeKey(pooled.Session, pooled.PrivateKey);
                    // The session goes back to the pool only after success. On any error it is
                    // closed instead, so a session in an unknown state is never reused.
                    ReturnSession(pooled);
                    return description;
                }
                catch
                {
                    CloseSession(pooled);
                    throw;
                }
            });
        }

        public static string PinId(string pin)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The fixed prefix is hashed together with the UTF-8 PIN through SHA-256, giving a
                // 44-character Base64 id. Equal PINs give equal ids, and a null PIN hashes like an
                // empty one.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("pkcs11 pin|" + (pin ?? string.Empty))));
            }
        }

        public byte[] SignData(byte[] data, string hashOid)
        {
            // Hashes the data with the given algorithm, then signs the digest like SignHash.
            return SignHash(Hashes.Compute(data, hashOid), hashOid);
        }

        public byte[] SignHash(byte[] digest, string hashOid)
        {
            // RSA: DER-DigestInfo, Padding macht CKM_RSA_PKCS im Gerät.
            // ECDSA: nur der (auf die Ordnung gekürzte) Hash, der Rest macht CKM_ECDSA.
            byte[] input = _isEc ? TruncateEcdsaDigest(digest) : Hashes.DigestInfo(digest, hashOid);
            return SignWithMechanism(_isEc ? CKM.CKM_ECDSA : CKM.CKM_RSA_PKCS, input);
        }

        public byte[] SignWithMechanism(CKM mechanism, byte[] input)
        {
            // Blocks until one of this signer's maxSessions permits is free. The permit is held
            // across the retry below.
            _concurrency.Wait();
            try
            {
                // Captured before the attempt so that Release can tell whether another call has
                // already replaced the connection.
                int failedGeneration = _handle.Generation;
                try
                {
                    // Each attempt runs inside Use, so a parallel Release waits for it. The catch
                    // below runs after Use has released its read lock, which is required because
                    // the NoRecursion policy forbids taking the write lock while holding the read
                    // lock.
                    return _handle.Use(delegate { return SignWithPooledSession(mechanism, input); });
                }
                catch (Pkcs11Exception ex) when (IsConnectionLost(ex.RV))
                {
                    // Verbindung verloren (USB-Wiedereinstecken, Token-Wechsel, …):
                    // Handle verwerfen, Bibliothek/Slot/Session neu öffnen, einmal wiederholen.
                    _handle.Release(failedGeneration);
                    Interlocked.Increment(ref _reloads);
                    return _handle.Use(delegate { return SignWithPooledSession(mechanism, input); });
                }
            }
            finally
            {
                _concurrency.Release();
            }
        }

        private byte[] SignWithPooledSession(CKM mechanism, byte[] input)
        {
            PooledSession pooled = TakeSession();
            try
            {
                byte[] signature;
                using (IMechanism sign = _handle.Factories.MechanismFactory.Create(mechanism))
                {
                    try
                    {
                        // CKR_USER_NOT_LOGGED_IN usually means the library-wide login was lost
                        // while this session stayed open.
                        signature = pooled.Session.Sign(sign, pooled.PrivateKey, input);
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_NOT_LOGGED_IN)
                    {
                        // Clearing the shared record first makes the next Login send the PIN.
                        // Passing verify false skips the logout of another PIN. If the second Sign
                        // fails again, the outer connection-loss handler treats it as a lost
                        // connection.
                        lock (_handle.LoginSync) { _handle.LoggedInPin = null; }
                        Login(pooled.Session, false);
                        signature = pooled.Session.Sign(sign, pooled.PrivateKey, input);
                    }
                }
                // The signature is taken before ReturnSession, so a session that failed either
                // Sign is closed by the catch and never pooled.
                ReturnSession(pooled);
                return signature;
            }
            catch
            {
                CloseSession(pooled);
                throw;
            }
        }

        private PooledSession TakeSession()
        {
            PooledSession pooled;
            // Takes idle sessions until one matches the current generation. Stale ones are closed
            // or skipped on the way, and if none remain, a new session is opened.
            while (_idle.TryTake(out pooled))
            {
                if (pooled.Generation == _handle.Generation)
                {
                    return pooled;
                }
                CloseSession(pooled);
            }
            return OpenSession();
        }

        private void ReturnSession(PooledSession pooled)
        {
            // After Dispose or after a generation change, the session is closed instead of being
            // put back into the pool.
            if (pooled.Generation == _handle.Generation && !_disposed)
            {
                _idle.Add(pooled);
                return;
            }
            CloseSession(pooled);
        }

        private PooledSession OpenSession()
        {
            // After a PIN error, no new session is opened. Sessions already pooled can still be
            // used.
            if (_pinError != null)
            {
                throw CreatePinRejectedException();
            }
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(Pkcs11KeySigner));
            }

            // Loads the library if needed, and throws if the handle was disposed. The generation
            // returned here tags the new session and the cached slot.
            IPkcs11Library library = _handle.GetLibrary(out int generation);
            ISlot slot;
            byte[] certificateId;
            lock (_slotSync)
            {
                // The slot is chosen again after every reconnect, because a re-plugged token may
                // show up in a different position in the list.
                if (_slot == null || _slotGeneration != generation)
                {
                    var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                    if (slots.Count == 0)
                    {
                        // Throws CryptographicException when the list of slots with a token
                        // present is empty.
                        throw new CryptographicException("No PKCS#11 device is present (no token in any slot).");
                    }
                    // Sets _certificateId at the same time as the slot. For a slot chosen through
                    // its public key, or the configured slot as fallback, it is null.
                    _slot = SelectSlot(slots, out _certificateId);
                    SlotIndexUsed = slots.FindIndex(s => ReferenceEquals(s, _slot));
                    try
                    {
                        // The label only serves for display, so a failure to read token info is
                        // ignored and the label keeps its previous value.
                        SlotTokenLabel = _slot.GetTokenInfo().Label.Trim();
                    }
                    catch (Exception)
                    {
                    }
                    _slotGeneration = generation;
                }
                slot = _slot;
                certificateId = _certificateId;
            }

            // Bis zu drei Versuche mit jeweils neuer Session: manche PKCS#11-Geräte zeigen
            // den privaten Schlüssel unmittelbar nach dem Anmelden noch nicht.
            int attempt = 1;
            while (true)
            {
                // The session is read-only, since signing needs no writes to the token.
                ISession session = slot.OpenSession(SessionType.ReadOnly);
                try
                {
                    // Logs in before searching, because private key objects are usually only
                    // visible to a logged-in user.
                    Login(session, VerifyPin);
                    IObjectHandle privateKey = _isEc
                        ? FindEcPrivateKey(session, certificateId, generation)
                        : FindRsaPrivateKey(session);
                    return new PooledSession { Library = library, Session = session, PrivateKey = privateKey, Generation = generation };
                }
                catch (KeyNotFoundOnDeviceException) when (attempt < 3)
                {
                    // Example: attempt 1 waits 20 ms and attempt 2 waits 40 ms. On attempt 3 the
                    // filter no longer matches, so the general catch closes the session and
                    // rethrows the key-not-found error.
                    try { session.Dispose(); } catch (Exception) { }
                    Thread.Sleep(20 * attempt);
                }
                catch
                {
                    // Any other failure, including PIN errors, closes this session and propagates
                    // without a retry.
                    try { session.Dispose(); } catch (Exception) { }
                    throw;
                }
                attempt++;
            }
        }

        private string DescribeSession(ISession session)
        {
            // Diagnose: Zustand der Geräte-Session und wie viele private Schlüssel sie
            // überhaupt sieht (alle, ohne Attribut-Filter).
            try
            {
                // Counts every private key the session can see, whatever key it belongs to. The
                // count shows whether the key is missing or the session sees no private keys at
                // all.
                int privateKeys = session.FindAllObjects(new List<IObjectAttribute>
                {
                    _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
                }).Count;
                return " (session state " + session.GetSessionInfo().State + ", " + privateKeys + " private keys visible)";
            }
            catch (Exception)
            {
                // The description is only appended to error messages, so a failure here yields
                // empty text rather than hiding the original error.
                return string.Empty;
            }
        }

        private void Login(ISession session, bool verify)
        {
            // LoginSync is shared by all signers of the library, so logins, logouts and updates of
            // LoggedInPin on this library happen one at a time.
            lock (_handle.LoginSync)
            {
                // Checked inside the lock, as a login that runs at the same moment may be refused.
                if (Pkcs11Inspector.IsRejected(_handle.LibraryPath, _pinId))
                {
                    throw new CryptographicException("The PKCS#11 device rejected the PIN (CKR_PIN_INCORRECT) earlier in this session. To avoid locking the device, the PIN is not sent again until it is changed or the application is restarted.");
                }

                // Mit anderer PIN: Bisherigen Benutzerkontext verlassen und neu anmelden,
                // sonst gälte das alte Login für alle Zertifikate auf der Bibliothek
                // (eigenständige Protokollierung je PIN).
                if (verify && _handle.LoggedInPin != null && _handle.LoggedInPin != _pinId)
                {
                    // Logs out the other PIN's user context. A failed logout is ignored because a
                    // fresh login follows anyway.
                    try { session.Logout(); } catch (Pkcs11Exception) { }
                    _handle.LoggedInPin = null;
                }

                try
                {
                    // The PIN is sent every time a session is opened, even if the library is
                    // already logged in. The already-logged-in reply is handled below.
                    session.Login(CKU.CKU_USER, _pin);
                    _handle.LoggedInPin = _pinId;
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    // An existing record of another PIN is kept, since that PIN's login is the one
                    // still in effect.
                    if (_handle.LoggedInPin == null) { _handle.LoggedInPin = _pinId; }
                }
                catch (Pkcs11Exception ex) when (IsPinError(ex.RV))
                {
                    // PIN abgewiesen — einmal aufgefallen, in diesem Prozess nicht noch einmal senden.
                    _pinError = ex;
                    Pkcs11Inspector.Reject(_handle.LibraryPath, _pinId);
                    // Reject records the library path and PIN id, so that other signers with the
                    // same PIN stop before sending it.
                    throw CreatePinRejectedException();
                }
            }
        }

        private ISlot SelectSlot(List<ISlot> slots, out byte[] certificateId)
        {
            // Zuerst das konfigurierte Slot, dann die übrigen: erst nach dem Zertifikat,
            // dann nach dem öffentlichen Schlüssel suchen.
            ISlot configured = _slotNumber >= 0 && _slotNumber < slots.Count ? slots[_slotNumber] : null;
            var trySlots = configured == null
                ? slots
                : new[] { configured }.Concat(slots.Where(s => !ReferenceEquals(s, configured))).ToList();
            // The first pass looks in all slots for the exact certificate. Only if none has it
            // does the second pass accept a slot with a matching public key.
            foreach (bool requireCertificate in new[] { true, false })
            {
                foreach (ISlot slot in trySlots)
                {
                    try
                    {
                        using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                        {
                            if (requireCertificate && FindCertificateId(session, out certificateId))
                            {
                                // A slot whose certificate matches sets certificateId, which may
                                // be empty if its CKA_ID cannot be read.
                                return slot;
                            }
                            if (!requireCertificate && HasPublicKey(session))
                            {
                                certificateId = null;
                                return slot;
                            }
                        }
                    }
                    catch (Pkcs11Exception)
                    {
                        // nächstes Slot
                    }
                }
            }

            // With no match and no valid configured slot there is nothing to fall back to. With a
            // valid one, that slot is used and the key search decides later.
            if (configured == null)
            {
                throw new CryptographicException("The signing certificate was not found on the PKCS#11 devices and the slot " + _slotNumber + " does not exist (" + slots.Count + " slots are present; the first slot is 0).");
            }

            certificateId = null;
            return configured;
        }

        private bool FindCertificateId(ISession session, out byte[] certificateId)
        {
            var criteria = new List<IObjectAttribute>
            {
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
            };
            var attrs = new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID };
            // Compares each X.509 certificate's CKA_VALUE byte by byte with the signer's
            // certificate. The first match wins.
            foreach (IObjectHandle certificate in session.FindAllObjects(criteria))
            {
                List<IObjectAttribute> values = session.GetAttributeValue(certificate, attrs);
                if (!values[0].CannotBeRead && values[0].GetValueAsByteArray().SequenceEqual(_certificateValue))
                {
                    // An unreadable or missing CKA_ID is stored as an empty array, so the EC
                    // search then looks up the ID through the public key.
                    certificateId = values[1].CannotBeRead ? new byte[0] : (values[1].GetValueAsByteArray() ?? new byte[0]);
                    return true;
                }
            }
            certificateId = null;
            return false;
        }

        private bool HasPublicKey(ISession session)
        {
            if (!_isEc)
            {
                // RSA public keys are matched by modulus and exponent. EC public keys are matched
                // by point and must have a non-empty CKA_ID.
                return session.FindAllObjects(RsaKeyTemplate(CKO.CKO_PUBLIC_KEY)).Count > 0;
            }
            return FindEcPublicKeyId(session) != null;
        }

        private List<IObjectAttribute> RsaKeyTemplate(CKO objectClass)
        {
            return new List<IObjectAttribute>
            {
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass),
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, _modulus),
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, _exponent)
            };
        }

        private IObjectHandle FindRsaPrivateKey(ISession session)
        {
            // When several private keys share the modulus and exponent, the first one found is
            // used.
            var found = session.FindAllObjects(RsaKeyTemplate(CKO.CKO_PRIVATE_KEY));
            if (found.Count == 0)
            {
                throw new KeyNotFoundOnDeviceException("The private key of the selected certificate was not found on the device" + DescribeSession(session) + ".");
            }
            return found[0];
        }

        /// <summary>Anders als bei RSA wird der private EC-Schlüssel über den CKA_ID gesucht:
        /// den des Zertifikats auf dem Token oder, falls dieser fehlt oder leer ist, den des
        /// passenden öffentlichen Schlüssels auf dem Token.</summary>
        private IObjectHandle FindEcPrivateKey(ISession session, byte[] certificateId, int generation)
        {
            // A null ID means the slot was chosen without a certificate match. The certificate is
            // searched again in this logged-in session, where it may now be visible.
            if (certificateId == null)
            {
                FindCertificateId(session, out certificateId);
            }
            // An empty ID from a certificate without a readable CKA_ID also falls back to the
            // public key's ID.
            if (certificateId == null || certificateId.Length == 0)
            {
                certificateId = FindEcPublicKeyId(session);
            }
            if (certificateId == null)
            {
                throw new KeyNotFoundOnDeviceException("The EC private key of the selected certificate cannot be identified: neither the certificate nor its public key was found on the PKCS#11 device (or they have no CKA_ID)" + DescribeSession(session) + ".");
            }

            var template = new List<IObjectAttribute>
            {
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_ECDSA),
                _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, certificateId)
            };
            var found = session.FindAllObjects(template);
            if (found.Count == 0)
            {
                throw new KeyNotFoundOnDeviceException("The EC private key of the selected certificate was not found on the device" + DescribeSession(session) + ".");
            }

            // Den gefundenen CKA_ID auch am Slot merken, solange dieses noch bedient wird.
            lock (_slotSync)
            {
                // Stores the ID only if the slot choice is still the one this session was opened
                // under and no ID was known yet. Later sessions then skip the searches above.
                if (_slotGeneration == generation && (_certificateId == null || _certificateId.Length == 0))
                {
                    _certificateId = certificateId;
                }
            }
            // When several EC private keys share the ID, the first one found is used.
            return found[0];
        }

        /// <summary>Der öffentliche Schlüssel liegt auf dem Token entweder roh (CKA_EC_POINT =
        /// unkomprimierter Punkt) oder als DER-OCTET-STRING (Token-abhängig); beides wird
        /// probiert. Liefert dessen CKA_ID oder null.</summary>
        private byte[] FindEcPublicKeyId(ISession session)
        {
            // The DER-wrapped form is tried first, then the raw point. The first public key with a
            // non-empty readable CKA_ID ends the search.
            foreach (byte[] point in new[] { Der.OctetString(_ecPoint), _ecPoint })
            {
                var template = new List<IObjectAttribute>
                {
                    _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                    _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_ECDSA),
                    _handle.Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_POINT, point)
                };
                foreach (IObjectHandle key in session.FindAllObjects(template))
                {
                    List<IObjectAttribute> values = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_ID });
                    byte[] id = values[0].CannotBeRead ? null : values[0].GetValueAsByteArray();
                    if (id != null && id.Length > 0)
                    {
                        return id;
                    }
                }
            }
            return null;
        }

        private byte[] TruncateEcdsaDigest(byte[] digest)
        {
            // Digests no longer than the order are passed unchanged. Example: a 32-byte SHA-256
            // digest with a 66-byte order length stays 32 bytes.
            if (digest.Length <= _ecOrderLength)
            {
                return digest;
            }
            byte[] truncated = new byte[_ecOrderLength];
            // Keeps the leftmost bytes. Example: a 64-byte SHA-512 digest with a 32-byte order
            // length becomes its first 32 bytes.
            Array.Copy(digest, truncated, _ecOrderLength);
            return truncated;
        }

        /// <summary>PIN-Abweisungen des Geräts: einmal merken und die PIN nicht erneut senden, sonst sperrt das Gerät.</summary>
        public static bool IsPinError(CKR rv)
        {
            // Any of these codes marks the PIN as rejected for the rest of the process, in both
            // this signer and the shared rejection check.
            return rv == CKR.CKR_PIN_INCORRECT || rv == CKR.CKR_PIN_INVALID ||
                   rv == CKR.CKR_PIN_LEN_RANGE || rv == CKR.CKR_PIN_EXPIRED ||
                   rv == CKR.CKR_PIN_LOCKED;
        }

        /// <summary>Verbindungsverlust, z. B. nach erneutem Einstecken eines USB-Tokens.</summary>
        public static bool IsConnectionLost(CKR rv)
        {
            // Any of these codes makes SignWithMechanism release the connection and retry once.
            // This includes CKR_USER_NOT_LOGGED_IN after a failed re-login and
            // CKR_OPERATION_ACTIVE.
            return rv == CKR.CKR_SESSION_HANDLE_INVALID || rv == CKR.CKR_SESSION_CLOSED ||
                   rv == CKR.CKR_DEVICE_REMOVED || rv == CKR.CKR_TOKEN_NOT_PRESENT ||
                   rv == CKR.CKR_DEVICE_ERROR || rv == CKR.CKR_USER_NOT_LOGGED_IN ||
                   rv == CKR.CKR_CRYPTOKI_NOT_INITIALIZED || rv == CKR.CKR_OBJECT_HANDLE_INVALID ||
                   rv == CKR.CKR_KEY_HANDLE_INVALID || rv == CKR.CKR_OPERATION_ACTIVE;
        }

        private CryptographicException CreatePinRejectedException()
        {
            // Only called once _pinError is set. The message names the device's return code, and
            // the original exception stays as the inner exception.
            return new CryptographicException("The PKCS#11 device rejected the PIN (" + _pinError.RV + "). To avoid locking the device, the PIN is not sent again until the settings are changed or the application is restarted.", _pinError);
        }

        private void CloseSession(PooledSession pooled)
        {
            // Sessions are closed only through the library instance that is still loaded. Sessions
            // of a released library are just dropped.
            if (_handle.IsCurrent(pooled.Library))
            {
                DisposeQuietly(pooled.Session);
            }
        }

        private static void DisposeQuietly(IDisposable disposable)
        {
            try { if (disposable != null) { disposable.Dispose(); } }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Set first, so sessions returned by signatures still running are closed instead of
            // pooled, and no new sessions are opened.
            _disposed = true;
            try
            {
                // Runs under the read lock, so a parallel Release cannot unload the library while
                // idle sessions are closed. The handle itself is not disposed, because other
                // signers may share it.
                _handle.Use(delegate
                {
                    PooledSession pooled;
                    while (_idle.TryTake(out pooled))
                    {
                        CloseSession(pooled);
                    }
                });
            }
            catch (Exception)
            {
                // Bibliothek schon entladen — keine Session zu schließen
            }
        }
    }
}
