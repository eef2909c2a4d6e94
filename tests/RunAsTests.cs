/*
 * Checks that RunAsRunner can start the worker as a given user, as NetworkService and as
 * LocalSystem, and collect the report items it streams back through a callback. BuildArguments
 * keeps the password out of the argument string and returns it separately in extra, which each
 * test passes to Run with the arguments.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DigitalCertificateTester.RunAs;
using Xunit;

namespace DigitalCertificateTester.Tests.Unit
{
    public class RunAsTests
    {
        [Fact]
        public void TheWorkerUnderAnotherUserStreamsTheVerdictBack()
        {
            Dictionary<string, string> extra;
            // RsaPss = false must appear as /nopss, while the password must appear only in extra
            // under the key password.
            string arguments = RunAsRunner.BuildArguments(Inputs.PfxSource(), "test",
                new TestOptions { HashOids = { "1.3.14.3.2.26" }, RsaPss = false }, null, out extra);
            Assert.DoesNotContain(Inputs.Password, arguments);
            Assert.Contains("/nopss", arguments);
            Assert.Equal(Inputs.Password, extra["password"]);

            ConcurrentQueue<ReportItem> items = new ConcurrentQueue<ReportItem>();
            // Items arrive through the items.Enqueue callback, which is why they go into a
            // concurrent queue. 120 is the time limit in seconds.
            RunAsRunner.Run(RunAsIdentity.User, "someone", "pw", arguments, extra, 120, items.Enqueue, CancellationToken.None);
            Assert.Contains(items, i => i.Section == "Signature SHA-1" && i.Level == Level.Ok);
            ReportItem verdict = items.Last();
            Assert.Equal("Verdict", verdict.Name);
            Assert.Equal(Level.Ok, verdict.Level);
        }

        [Fact]
        public void TheWorkerAsAServiceAccountRunsAsATaskAndStreamsTheVerdictBack()
        {
            Dictionary<string, string> extra;
            string arguments = RunAsRunner.BuildArguments(Inputs.PfxSource(), "test", new TestOptions(), null, out extra);
            ConcurrentQueue<ReportItem> items = new ConcurrentQueue<ReportItem>();
            // Service accounts take no user name or password, so both are null here.
            RunAsRunner.Run(RunAsIdentity.NetworkService, null, null, arguments, extra, 120, items.Enqueue, CancellationToken.None);
            ReportItem verdict = items.Last();
            Assert.Equal("Verdict", verdict.Name);
            Assert.Equal(Level.Ok, verdict.Level);
        }

        [Fact]
        public void ATaskPastItsTimeLimitIsEndedAndSaysSo()
        {
            Dictionary<string, string> extra;
            // A 60-second speed run under a 3-second limit must be ended early. The whole call
            // must finish in under 30 seconds, and the last item must be an error naming the
            // limit.
            string arguments = RunAsRunner.BuildArguments(Inputs.PfxSource(), "speed", null,
                new SpeedOptions { Seconds = 60 }, out extra);
            ConcurrentQueue<ReportItem> items = new ConcurrentQueue<ReportItem>();
            Stopwatch clock = Stopwatch.StartNew();
            RunAsRunner.Run(RunAsIdentity.LocalSystem, null, null, arguments, extra, 3, items.Enqueue, CancellationToken.None);
            Assert.True(clock.Elapsed.TotalSeconds < 30);
            ReportItem last = items.Last();
            Assert.Equal(Level.Error, last.Level);
            Assert.Contains("time limit of 3 seconds", last.Value);
        }
    }
}
