using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DigitalCertificateTester.Diagnostics;
using DigitalCertificateTester.Engine;
using DigitalCertificateTester.Tests;

namespace DigitalCertificateTester.Cli
{
    /// <summary>
    /// The console mode, for cron jobs and automation: the source, the action and the options of
    /// the window given as switches, the report printed as text or JSON, and an exit code (0 when
    /// the report has no failure). With /worker it is the worker of "Run the test as": every item
    /// is printed as a worker line as soon as it is added, and the PINs and passwords are read
    /// from the standard input as name=value lines.
    /// </summary>
    internal static class CliMain
    {
        private const int Failed = 1;
        private const int UsageError = 2;

        /// <summary>Switches without a value. The actions are the first five; "test" is the default.</summary>
        private static readonly string[] Flags =
        {
            "test", "inspect", "speed", "continuous", "health",
            "problems", "json", "worker", "nopss", "nocms", "notokenhash", "noreuse"
        };

        private static readonly string[] Valued =
        {
            "store", "thumbprint", "scpin", "pfx", "password", "pkcs11", "slot", "pin", "cer",
            "hash", "size", "seconds", "threads", "interval", "simulate"
        };

        private const string UsageText =
            "Usage: \"Digital Certificate Tester.exe\" SOURCE [ACTION] [OPTIONS] [/json]\r\n" +
            "  SOURCE:  /store CurrentUser\\My /thumbprint T [/scpin PIN]\r\n" +
            "           /pfx FILE [/password P]\r\n" +
            "           /pkcs11 LIBRARY [/slot N] [/pin PIN] [/thumbprint T | /cer FILE]\r\n" +
            "           /simulate KSP|CSP:Provider:Type (a certificate whose key provider does not exist)\r\n" +
            "  ACTION:  /test (default), /inspect, /speed, /continuous, /health [/problems]\r\n" +
            "  OPTIONS: /hash SHA-256,SHA-384 /size BYTES /nopss /nocms /notokenhash\r\n" +
            "           /seconds S /threads N /noreuse /interval S\r\n" +
            "  With /gui the window opens with the source selected. Exit code: 0 no failure, 1 failure, 2 usage.";

        /// <summary>Any switch starts the console mode, except /gui, which keeps the window.</summary>
        public static bool IsCommandLine(string[] args)
        {
            return args.Length > 0 && !args.Any(a => a.TrimStart('/', '-').Equals("gui", StringComparison.OrdinalIgnoreCase));
        }

        public static int Run(string[] args)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            KeySourceSettings source;
            TestOptions test;
            SpeedOptions speed;
            string action;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string key = args[i].TrimStart('/', '-').ToLowerInvariant();
                    if (key == args[i] || !Flags.Contains(key) && !Valued.Contains(key))
                        throw new ArgumentException("Unknown switch: " + args[i]);
                    if (Flags.Contains(key)) map[key] = string.Empty;
                    else if (i + 1 < args.Length) map[key] = args[++i];
                    else throw new ArgumentException("The switch " + args[i] + " needs a value.");
                }
                if (map.ContainsKey("worker"))
                {
                    // The runner writes the secrets to the input and closes it.
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) map[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
                List<string> actions = Flags.Take(5).Where(map.ContainsKey).ToList();
                if (actions.Count > 1) throw new ArgumentException("Choose one action: " + string.Join(", ", actions.Select(a => "/" + a)) + ".");
                action = actions.DefaultIfEmpty("test").First();
                source = action == "health" || map.ContainsKey("simulate") ? new KeySourceSettings() : ReadSource(map);
                test = new TestOptions
                {
                    DataSize = Int(map, "size", 1024),
                    RsaPss = !map.ContainsKey("nopss"),
                    CmsFallback = !map.ContainsKey("nocms"),
                    TokenHash = !map.ContainsKey("notokenhash")
                };
                string hashes;
                if (map.TryGetValue("hash", out hashes))
                    test.HashOids = hashes.Split(',').Select(h => HashOid(h.Trim())).ToList();
                speed = new SpeedOptions
                {
                    HashOid = test.HashOids.First(),
                    DataSize = test.DataSize,
                    Seconds = Int(map, "seconds", 10),
                    Threads = Int(map, "threads", 1),
                    ReuseKey = !map.ContainsKey("noreuse")
                };
                if (action == "speed") source.Sessions = speed.Threads;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is NotSupportedException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(UsageText);
                return UsageError;
            }

            Report report = new Report();
            bool worker = map.ContainsKey("worker");
            if (worker) report.ItemAdded += i => Print(Report.ToWorkerLine(i));
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                // Ctrl+C ends a continuous or speed run, and the report is still printed.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
                try
                {
                    string spec;
                    if (action != "health" && map.TryGetValue("simulate", out spec))
                        source.Certificate = Simulation.CreateBroken(spec);
                    switch (action)
                    {
                        case "inspect":
                            Inspect(source, report);
                            break;
                        case "speed":
                            SpeedTest.Run(source, speed, report, cts.Token);
                            break;
                        case "continuous":
                            ContinuousTest.Run(source, speed.HashOid, Int(map, "interval", 5), Int(map, "seconds", 0), report, cts.Token);
                            break;
                        case "health":
                            ProviderHealth.CheckAll(report, map.ContainsKey("problems"));
                            break;
                        default:
                            SignatureTests.Run(source, test, report);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ErrorExplainer.AddTo(report, "Error", "The test could not run", ex, Level.Error);
                }
            }
            if (!worker) Print(map.ContainsKey("json") ? report.ToJson() : report.ToText().TrimEnd());
            return report.HasErrors ? Failed : 0;
        }

        /// <summary>What "Inspect key" shows: the token of a PKCS#11 source, or the certificate and its key.</summary>
        internal static void Inspect(KeySourceSettings source, Report report)
        {
            if (source.Kind == SourceKind.Pkcs11)
            {
                // A token is inspected by a scan without a PIN, so only what the token shows
                // before login is listed.
                Pkcs11Inspector.Scan(source.Pkcs11Library, report, null);
                return;
            }
            try
            {
                string file;
                KeyInspector.Inspect(CertificateLoader.Load(source, out file), source, report);
            }
            catch (Exception ex)
            {
                ErrorExplainer.AddTo(report, "Certificate and key", "Certificate cannot be loaded", ex, Level.Error);
            }
        }

        /// <summary>The source switches, read as the window's ApplyArguments reads them.</summary>
        private static KeySourceSettings ReadSource(Dictionary<string, string> map)
        {
            KeySourceSettings s = new KeySourceSettings();
            string v;
            map.TryGetValue("thumbprint", out s.Thumbprint);
            if (map.TryGetValue("pkcs11", out v))
            {
                s.Kind = SourceKind.Pkcs11;
                s.Pkcs11Library = v;
                s.Slot = Int(map, "slot", -1);
                map.TryGetValue("pin", out s.Pkcs11Pin);
                map.TryGetValue("cer", out s.CertificateFile);
            }
            else if (map.TryGetValue("pfx", out v))
            {
                s.Kind = SourceKind.Pfx;
                s.PfxPath = v;
                map.TryGetValue("password", out s.PfxPassword);
            }
            else if (map.TryGetValue("store", out v))
            {
                string[] p = v.Split('\\');
                s.LocalMachine = p[0].StartsWith("Local", StringComparison.OrdinalIgnoreCase);
                if (p.Length > 1) s.StoreName = p[1];
                if (string.IsNullOrEmpty(s.Thumbprint))
                    throw new ArgumentException("A store certificate is chosen with /thumbprint.");
                // A store certificate with a PIN is a smart card source.
                if (map.TryGetValue("scpin", out s.SmartCardPin)) s.Kind = SourceKind.SmartCard;
            }
            else
            {
                throw new ArgumentException("Choose the certificate with /store, /pfx, /pkcs11 or /simulate.");
            }
            return s;
        }

        /// <summary>A hash by its name (SHA-256 or SHA256, any case) or by its OID.</summary>
        private static string HashOid(string value)
        {
            HashInfo named = Hashes.Known.FirstOrDefault(h => string.Equals(h.Name.Replace("-", string.Empty),
                value.Replace("-", string.Empty), StringComparison.OrdinalIgnoreCase));
            string oid = named != null ? named.Oid : value;
            Hashes.Get(oid);
            return oid;
        }

        private static int Int(Dictionary<string, string> map, string key, int fallback)
        {
            string v;
            return map.TryGetValue(key, out v) ? int.Parse(v) : fallback;
        }

        /// <summary>Everything printed goes through the demo masking.</summary>
        private static void Print(string text)
        {
            Console.WriteLine(Demo.Mask(text));
            Console.Out.Flush();
        }
    }
}
