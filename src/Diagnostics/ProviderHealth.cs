using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DigitalCertificateTester.Engine;
using Microsoft.Win32;

namespace DigitalCertificateTester.Diagnostics
{
    /// <summary>A CSP or KSP as it is registered in the machine.</summary>
    internal sealed class ProviderInfo
    {
        public string Name;
        public bool Ksp;
        /// <summary>
        /// 0 when the registration has no Type value.
        /// </summary>
        public uint Type;          // CSP only: the provider type
        /// <summary>
        /// May hold environment variables or no path at all. ResolveImage expands it.
        /// </summary>
        public string Image;       // registered DLL, as written in the registry
        public string[] Aliases = new string[0];   // KSP only
    }

    /// <summary>
    /// Lists every CSP and KSP registered in the machine and checks that each one actually loads,
    /// finding the providers that are registered but cannot answer: their DLL is missing, it was
    /// built for the other bitness, or the call into the provider hangs.
    /// </summary>
    static class ProviderHealth
    {
        /// <summary>
        /// HKLM\SOFTWARE is redirected for a 32-bit process on 64-bit Windows, so each bitness sees
        /// its own CSP list.
        /// </summary>
        const string CspKey = @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider";
        const string KspKey = @"SYSTEM\CurrentControlSet\Control\Cryptography\Providers";
        // How long a provider may take to load. A provider that does not answer inside this time
        // is reported as hanging.
        const int LoadTimeoutMs = 15000;
        // Registered as key storage providers by Windows, but not providers that applications open
        // for a private key: a load failure of one of them is reported, not counted as a failure.
        static readonly string[] NotStorageProviders =
        {
            "Microsoft Primitive Provider",
            "Microsoft SSL Protocol Provider",
            "Microsoft Key Protection Provider",
            "Windows Client Key Protection Provider",
            "Microsoft Pluton Cryptographic Provider",
        };

        static bool IsNotAStorageProvider(string name)
        {
            return NotStorageProviders.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The registered CSPs and KSPs, as the MACHINE registry holds them.</summary>
        public static List<ProviderInfo> Enumerate()
        {
            var list = new List<ProviderInfo>();
            try
            {
                // Each store has its own try, so a failure in the CSP list still lets the KSPs be
                // listed. An entry that cannot be read is skipped; the entries after it are still
                // listed.
                using (var key = Registry.LocalMachine.OpenSubKey(CspKey))
                    if (key != null)
                        foreach (string name in key.GetSubKeyNames())
                            try
                            {
                                using (var p = key.OpenSubKey(name))
                                    list.Add(new ProviderInfo { Name = name, Ksp = false,
                                        Type = Convert.ToUInt32(p.GetValue("Type") ?? 0u),
                                        Image = Convert.ToString(p.GetValue("Image Path")) });
                            }
                            catch (Exception) { }
            }
            catch (Exception) { }
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(KspKey))
                    if (key != null)
                        foreach (string name in key.GetSubKeyNames())
                            try
                            {
                                using (var p = key.OpenSubKey(name))
                                using (var um = key.OpenSubKey(name + @"\UM"))
                                    list.Add(new ProviderInfo { Name = name, Ksp = true,
                                        Image = um == null ? string.Empty : Convert.ToString(um.GetValue("Image")),
                                        Aliases = (p == null ? null : p.GetValue("Aliases") as string[]) ?? new string[0] });
                            }
                            catch (Exception) { }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>A provider by name, or null when it is not registered (or belongs to the other store).</summary>
        public static ProviderInfo Find(string name, bool ksp)
        {
            // Reads the registry anew on every call.
            return Enumerate().FirstOrDefault(p => p.Ksp == ksp && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The DLL file of a registered provider, expanded the way the system expands it. A provider
        /// DLL of a CSP or KSP is normally named without a path, because it lives in the system folder.
        /// </summary>
        public static string ResolveImage(string image)
        {
            if (string.IsNullOrEmpty(image)) return null;
            // Example: "%SystemRoot%\system32\x.dll" expands to a rooted path, while a bare
            // "x.dll" goes under the system folder. Under WOW64 a 32-bit process's file access to
            // System32 is redirected, so the file checked matches its bitness.
            string expanded = Environment.ExpandEnvironmentVariables(image);
            return Path.IsPathRooted(expanded)
                ? expanded
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), expanded);
        }

        /// <summary>The bitness of a PE image, from its header ("32-bit" / "64-bit" / "unknown").</summary>
        public static string Bitness(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(stream))
                {
                    // 0x3C holds the offset of the PE signature. The 4-byte signature is followed
                    // by the Machine field, so an offset of 0xF8 puts Machine at 0xFC. A short or
                    // non-PE file ends in the catch as "unknown".
                    stream.Seek(0x3C, SeekOrigin.Begin);
                    int offset = reader.ReadInt32();
                    stream.Seek(offset + 4, SeekOrigin.Begin);        // machine field of the COFF header
                    ushort machine = reader.ReadUInt16();
                    switch (machine)
                    {
                        case 0x014C: return "32-bit";                 // IMAGE_FILE_MACHINE_I386
                        // IMAGE_FILE_MACHINE_AMD64.
                        case 0x8664: return "64-bit";
                        case 0xAA64: return "64-bit (ARM64)";
                        default: return "unknown (0x" + machine.ToString("X") + ")";
                    }
                }
            }
            catch (Exception) { return "unknown"; }
        }

        /// <summary>
        /// Checks, for the diagnosis report of one certificate, that the provider it names can be
        /// loaded by THIS process. Returns true when its DLL exists and has the bitness of this process.
        /// </summary>
        public static bool CheckFiles(ProviderInfo p, Report report, string section)
        {
            string file = ResolveImage(p.Image);
            if (file == null) { report.Add(section, "Provider DLL", "the registration of '" + p.Name + "' has no DLL name", Level.Warn); return false; }
            if (!File.Exists(file))
            {
                report.Add(section, "Provider DLL", "MISSING: " + file
                    + " (registered for '" + p.Name + "'). This is the cause of \"Provider DLL failed to initialize correctly\" (0x8009001D): reinstall or repair the client software of the device.", Level.Error);
                return false;
            }
            string bits = Bitness(file);
            string version = string.Empty;
            try { var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(file); version = ", version " + v.FileVersion + (string.IsNullOrEmpty(v.CompanyName) ? string.Empty : ", " + v.CompanyName); } catch (Exception) { }
            // A 64-bit process cannot load 32-bit DLLs, and a 32-bit process on 64-bit Windows
            // cannot load 64-bit ones. ARM64 also starts with "64". "unknown" never counts as a
            // mismatch.
            bool mismatch = (Environment.Is64BitProcess && bits.StartsWith("32")) || (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem && bits.StartsWith("64"));
            report.Add(section, "Provider DLL", file + " (" + bits + version + ")" +
                (mismatch ? " - NOT loadable by this " + (Environment.Is64BitProcess ? "64-bit" : "32-bit")
                    + " process: use the " + bits + " build of the application" : string.Empty),
                mismatch ? Level.Warn : Level.Ok);
            return !mismatch;
        }

        /// <summary>Loads / acquires the provider. Returns the CryptoAPI error, or -1 when it did not answer in time.</summary>
        public static int TryLoad(ProviderInfo p, out bool timedOut)
        {
            timedOut = false;
            // The load runs on a pool thread, so a hanging provider can be timed out. On timeout
            // only the wait is abandoned: the call keeps running.
            var task = System.Threading.Tasks.Task.Run(delegate
                {
                    return p.Ksp ? NativeMethods.TryLoadKsp(p.Name) : NativeMethods.TryLoadCsp(p.Name, p.Type);
                });
            // -1 tells the caller there was no answer. An exception inside the load makes Wait
            // throw an AggregateException.
            if (!task.Wait(LoadTimeoutMs)) { timedOut = true; return -1; }
            return task.Result;
        }

        /// <returns>How many registered providers cannot be loaded.</returns>
        public static int CheckAll(Report report, bool onlyProblems)
        {
            var providers = Enumerate();
            report.Add("Provider health", "Providers", providers.Count(p => !p.Ksp) + " CSP (CryptoAPI) and " + providers.Count(p => p.Ksp)
                + " KSP (CNG) registered; the tester runs as " + (Environment.Is64BitProcess ? "a 64-bit" : "a 32-bit")
                + " process (the providers of the other bitness are not listed)", Level.Info);
            int failing = 0;
            // CSPs first (false sorts before true), then by name.
            foreach (var p in providers.OrderBy(x => x.Ksp).ThenBy(x => x.Name))
            {
                string what = (p.Ksp ? "KSP " : "CSP ") + p.Name;
                string file = ResolveImage(p.Image);
                // A missing DLL is counted as failing without any attempt to load it.
                if (file == null || !File.Exists(file))
                {
                    failing++;
                    report.Add("Provider health", what, "DLL MISSING (" + (file ?? "no DLL registered") + "): the provider is registered but cannot load - any certificate whose key is in it fails with 0x8009001D", Level.Error);
                    continue;
                }
                string bits = Bitness(file);
                bool mismatch = (Environment.Is64BitProcess && bits.StartsWith("32")) || (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem && bits.StartsWith("64"));
                bool timedOut;
                int error = TryLoad(p, out timedOut);
                // Order matters: a timeout always fails, and a Windows-internal KSP's load error
                // is ignored. The bitness warning appears only for a provider that loaded.
                // onlyProblems hides just the OK lines.
                if (timedOut)
                {
                    failing++;
                    report.Add("Provider health", what, "did not answer in " + (LoadTimeoutMs / 1000) + " seconds (the provider hangs: a network HSM or a smart card service that does not respond?)", Level.Error);
                }
                else if (error != 0 && p.Ksp && IsNotAStorageProvider(p.Name))
                {
                    report.Add("Provider health", what, "registered by Windows, not a key storage provider that applications open (or its hardware is absent): " + ErrorExplainer.CodeName(error) + " - ignored", Level.Info);
                }
                else if (error != 0)
                {
                    failing++;
                    report.Add("Provider health", what, "cannot be loaded: " + ErrorExplainer.CodeName(error) + " - " + file + " (" + bits + ")", Level.Error);
                }
                else if (mismatch)
                    report.Add("Provider health", what, "loads, but its DLL is " + bits + ": a process of the other bitness cannot use it", Level.Warn);
                else if (!onlyProblems)
                    report.Add("Provider health", what, "OK (" + bits + ", " + Path.GetFileName(file) + ")", Level.Ok);
            }
            report.Add("Provider health", "Result", failing == 0 ? "all providers load" : failing + " provider(s) fail to load", failing == 0 ? Level.Ok : Level.Error);
            return failing;
        }
    }
}
