/*
 * Tests Job, Checker and the parsing helpers on real processes. Job runs /bin/sh scripts written
 * into the test folder, and Checker runs tools\setup_checks.ps1 scripts that each test writes
 * before the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Inf2Setup.Tests {
    // Job, Checker and the parsing helpers the jobs rest on.
    public class JobTests : Temp {
        /// <summary>
        /// Waits until the job has exited, then copies the queue; by then every line has been
        /// queued, which Drain relies on too.
        /// </summary>
        private static List<string> Lines(IJob job, int seconds = 30) {
            Until(() => job.Exited, seconds);
            return new List<string>(job.Lines);
        }

        [Fact]
        public void JobCollectsLinesAndTheExitCode() {
            // printf turns %% into %. The expected lines show that CRLF and LF both end a line,
            // that the 50% text before a bare CR is not kept, and that a last line without a
            // newline is still read.
            string script = Make("job.sh", "printf 'one\\r\\ntwo\\n50%%\\rdone\\n'; echo oops >&2; printf tail; exit 3");
            var job = new Job();
            job.Start("/bin/sh", script, Dir, null);
            List<string> lines = Lines(job);
            Assert.Equal(3, job.ExitCode);
            // oops comes from stderr, and its place among the stdout lines depends on timing, so
            // it is removed before the order is compared.
            lines.Remove("oops");
            Assert.Equal(new[] { "one", "two", "done", "tail" }, lines);
        }

        [Fact]
        public void KillEndsTheChildAndItsGrandchild() {
            string script = Make("job.sh", "echo started; sh -c 'sleep 60; echo late' & sleep 60");
            var job = new Job();
            job.Start("/bin/sh", script, Dir, null);
            while (job.Lines.IsEmpty) Thread.Sleep(20);
            job.Kill();
            // The grandchild holds the output pipe too: the job ends only once both are gone.
            Assert.Equal(new[] { "started" }, Lines(job, 10));
            // A killed job reports a nonzero exit code, which the window treats as a failed build.
            Assert.NotEqual(0, job.ExitCode);
        }

        private List<Row> Check(out string error) { return Checker.Run(Dir, "", "", out error); }

        [Fact]
        public void CheckerReadsRowsAndReportsWhatWentWrong() {
            string error;
            // Without the script, Checker returns no rows and an error naming the missing file and
            // the folder.
            List<Row> rows = Check(out error);
            Assert.Empty(rows);
            Assert.Equal("tools\\setup_checks.ps1 is missing in " + Dir, error);

            // Text printed before the JSON line is ignored. A Detail array is joined with spaces,
            // a missing Ok stays null and a missing Detail becomes empty.
            Make("tools/setup_checks.ps1",
                "Write-Output 'warming up'\n"
                + "'[{\"Name\":\"a\",\"Ok\":true,\"Detail\":\"x\"},{\"Name\":\"b\",\"Ok\":false,\"Detail\":[\"y\",\"z\"]},{\"Name\":\"c\"}]'\n");
            rows = Check(out error);
            Assert.Null(error);
            Assert.Equal(new bool?[] { true, false, null }, rows.ConvertAll(r => r.Ok));
            Assert.Equal(new[] { "a x", "b y z", "c " }, rows.ConvertAll(r => r.Name + " " + r.Detail));

            // On a failing exit, no rows come back and the error is only the first line written to
            // stderr.
            Make("tools/setup_checks.ps1", "[Console]::Error.WriteLine(\"first`nsecond\"); exit 2\n");
            rows = Check(out error);
            Assert.Empty(rows);
            Assert.Equal("first", error);
        }

        [Fact]
        public void CheckerUnblocksARefusedScriptAndRunsItAgain() {
            Make("tools/setup_checks.ps1", "'[{\"Name\":\"a\",\"Ok\":true}]'\n");
            // The Zone.Identifier mark makes the script count as blocked; Checker removes it, runs
            // the script again and counts one unblocked file.
            Make("tools/setup_checks.ps1:Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            int before = Checker.Unblocked;
            string error;
            List<Row> rows = Check(out error);
            Assert.Null(error);
            Assert.Single(rows);
            Assert.Equal(before + 1, Checker.Unblocked);

            // Refused with nothing left to unblock: no second run, and the help is the error.
            Make("tools/setup_checks.ps1", "[Console]::Error.WriteLine('PSSecurityException'); exit 1\n");
            rows = Check(out error);
            Assert.Empty(rows);
            // A PSSecurityException on stderr is replaced by Util.BlockedHelp as the error.
            Assert.Equal(Util.BlockedHelp, error);
            Assert.Equal(before + 1, Checker.Unblocked);
        }

        [Fact]
        public void ArgQuotesTheWayWindowsReadsItBack() {
            // A plain word is left as is; an empty string or one with a space is quoted.
            Assert.Equal("plain", Util.Arg("plain"));
            Assert.Equal("\"\"", Util.Arg(""));
            Assert.Equal("\"a b\"", Util.Arg("a b"));
            // A backslash before a quote is doubled and the quote escaped, so a\"b becomes
            // "a\\\"b".
            Assert.Equal("\"a\\\\\\\"b\"", Util.Arg("a\\\"b"));
            Assert.Equal("\"C:\\My Dir\\\\\"", Util.Arg("C:\\My Dir\\"));
            // A trailing backslash is doubled only inside quotes; unquoted, it stays single.
            Assert.Equal("C:\\dir\\", Util.Arg("C:\\dir\\"));
        }

        [Fact]
        public void NinjaAndPercentAcceptOnlyTheirLines() {
            int k, n;
            // [3/120] gives k 3 and n 120. The lines below are all rejected, among them k above n
            // and missing brackets or numbers.
            Assert.True(Util.Ninja("[3/120] cc x", out k, out n));
            Assert.Equal(3, k);
            Assert.Equal(120, n);
            foreach (string line in new[] { "[3/8] cc x", "[9/7] x", "[/20] x", "[3/20 x", "3/20] x", "[3] x" })
                Assert.False(Util.Ninja(line, out k, out n), line);

            Assert.Equal(42, Util.Percent("downloading 42% of it"));
            // Only the first number followed by % counts, and a % with no digit right before it
            // gives -1.
            Assert.Equal(7, Util.Percent("a 7% then 9%"));
            foreach (string line in new[] { "% at the start", "no digit %", "none" })
                Assert.Equal(-1, Util.Percent(line));
        }
    }
}
