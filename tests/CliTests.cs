/*
 * Drives the command-line entry point CliMain.Run in-process by swapping Console's output, error
 * and input streams for in-memory ones. The tests then check the printed report, the JSON form,
 * the worker's line stream and the exit codes 0, 1 and 2. JobTests also calls the two Cli helpers,
 * so this stream swap is shared across test classes.
 */
using System;
using System.IO;
using System.Linq;
using DigitalCertificateTester.Cli;
using Xunit;

namespace DigitalCertificateTester.Tests.Unit
{
    public class CliTests
    {
        /// <summary>Runs the command-line mode with its output captured.</summary>
        internal static int Cli(out string output, params string[] args)
        {
            // Empty input means any read from Console.In reaches end of stream at once.
            return Cli(string.Empty, out output, args);
        }

        internal static int Cli(string input, out string output, params string[] args)
        {
            // The real streams are saved first so the finally block can put them back. Console
            // state is process-wide, so a capture left in place would swallow the output of every
            // later test.
            TextWriter stdout = Console.Out, stderr = Console.Error;
            TextReader stdin = Console.In;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            // Errors go into the same writer as output, so a message like the unknown-switch error
            // lands in the one string, in the order it was written.
            Console.SetError(captured);
            Console.SetIn(new StringReader(input));
            try
            {
                return CliMain.Run(args);
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                Console.SetIn(stdin);
                // output is assigned in finally, so it holds whatever was written even when Run
                // throws.
                output = captured.ToString();
            }
        }

        [Fact]
        public void SigningTestsPrintTheReportAndTheExitCode()
        {
            string output;
            Assert.Equal(0, Cli(out output, "/pfx", Inputs.Pfx, "/password", Inputs.Password, "/hash", "sha256,SHA-512"));
            Assert.Contains("== Signature SHA-512 ==", output);
            Assert.Contains("[ OK ] Verdict: The certificate CAN be used", output);

            // A wrong password gives exit code 1 and, with /json, a JSON object whose success flag
            // is false.
            Assert.Equal(1, Cli(out output, "/pfx", Inputs.Pfx, "/password", "wrong", "/json"));
            Assert.StartsWith("{\"success\":false,", output);
            Assert.Contains("\"name\":\"Certificate cannot be loaded\"", output);
        }

        [Fact]
        public void TheWorkerStreamsItemsThatReadBackAsTheReport()
        {
            string output;
            // In worker mode the password arrives on standard input as a password= line instead of
            // in the arguments.
            Assert.Equal(0, Cli("password=" + Inputs.Password + "\n", out output,
                "/worker", "/test", "/pfx", Inputs.Pfx, "/hash", "2.16.840.1.101.3.4.2.1"));
            // Each output line goes back through Report.FromWorkerLine. The last element comes
            // from the text after the final newline, so only it may be null, and the verdict is
            // the item before it.
            ReportItem[] items = output.Split('\n').Select(l => Report.FromWorkerLine(l.TrimEnd('\r'))).ToArray();
            Assert.DoesNotContain(null, items.Take(items.Length - 1));
            Assert.Equal("PFX file " + Inputs.Pfx, items.First(i => i.Name == "Source").Value);
            ReportItem verdict = items[items.Length - 2];
            Assert.Equal("Verdict", verdict.Name);
            Assert.Equal(Level.Ok, verdict.Level);
        }

        [Fact]
        public void SwitchesItCannotUseGetTheUsage()
        {
            string output;
            // Exit code 2 covers an unknown switch, switches that cannot go together and a hash
            // name that is not accepted. /gui makes IsCommandLine false even when other switches
            // follow it.
            Assert.Equal(2, Cli(out output, "/pfx", Inputs.Pfx, "/bogus", "1"));
            Assert.Contains("Unknown switch: /bogus", output);
            Assert.Contains("Usage:", output);
            Assert.Equal(2, Cli(out output, "/pfx", Inputs.Pfx, "/speed", "/inspect"));
            Assert.Equal(2, Cli(out output, "/pfx", Inputs.Pfx, "/hash", "MD5"));
            Assert.False(CliMain.IsCommandLine(new[] { "/gui", "/pfx", "x.pfx" }));
        }
    }
}
