/*
 * Exercises JobContext as a worker would. Changes must be marshalled through the
 * SynchronizationContext captured at construction even when calls come from a pool thread. Results
 * are counted by status, pausing blocks Next, and cancelling makes the waiting and every later
 * Next throw. The last test checks that the export writes a header plus one row per result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allevo.Core.Excel;
using Allevo.Core.UI;
using Xunit;

namespace Allevo.Core.Tests
{
    public class JobContextTests : TestFiles
    {
        /// <summary>
        /// Runs each callback inline and counts it, so the test can see how many changes were
        /// marshalled.
        /// </summary>
        private sealed class CountingContext : SynchronizationContext
        {
            public int Sends;
            public override void Send(SendOrPostCallback d, object state) { Sends++; d(state); }
        }

        private static JobContext RunThree(JobContext ctx)
        {
            ctx.Total = 3;
            ctx.Next("a.sldprt"); ctx.Add(ResultStatus.Ok, "saved");
            ctx.Next("b.sldprt"); ctx.Add(ResultStatus.Warning, "no material");
            ctx.Next("c.sldprt"); ctx.Add(ResultStatus.Ok, "saved");
            return ctx;
        }

        [Fact]
        public async Task CountsResultsByStatusOnTheCreatingContext()
        {
            var sync = new CountingContext();
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(sync);
            JobContext ctx;
            // Current is set only while the constructor runs and restored at once, which proves
            // the context is captured at construction rather than looked up later.
            try { ctx = new JobContext(); } finally { SynchronizationContext.SetSynchronizationContext(old); }
            int progress = 0;
            ctx.Progress += () => progress++;

            // Runs on a pool thread, so only the captured context can route the changes.
            await Task.Run(() => RunThree(ctx));

            Assert.Equal(3, ctx.Done);
            Assert.Equal(2, ctx.Count(ResultStatus.Ok));
            Assert.Equal(1, ctx.Count(ResultStatus.Warning));
            Assert.Equal(0, ctx.Count(ResultStatus.Error));
            Assert.Equal("b.sldprt", ctx.Results[1].Item);
            Assert.Equal("c.sldprt", ctx.Current);
            // Three Next calls plus three Add calls make six sends, each raising Progress once.
            Assert.Equal(6, sync.Sends);
            Assert.Equal(6, progress);
        }

        [Fact]
        public async Task PauseWaitsAndCancelMakesTheNextItemThrow()
        {
            var ctx = new JobContext();
            ctx.Next("first");
            ctx.IsPaused = true;
            // This Next blocks on the reset event while the job is paused.
            var waiting = Task.Run(() => ctx.Next("second"));
            // The 300 ms delay finishing first shows the call is still waiting.
            Assert.NotSame(waiting, await Task.WhenAny(waiting, Task.Delay(300)));
            // Cancel sets the flag and releases the wait, so the waiting Next wakes and throws.
            ctx.Cancel();
            await Assert.ThrowsAsync<OperationCanceledException>(() => waiting);
            Assert.Throws<OperationCanceledException>(() => ctx.Next("third"));
            // Both cancelled calls throw before updating Current, so it keeps the first item.
            Assert.Equal("first", ctx.Current);
        }

        [Fact]
        public void ExportReportWritesARowPerResult()
        {
            var ctx = RunThree(new JobContext());
            string path = PathOf("report.xlsx");
            ctx.ExportReport(path, "Toplu kaydetme");

            Assert.Equal(new[] { "Toplu kaydetme" }, XlsxReader.SheetNames(path));
            var rows = XlsxReader.Read(path);
            // One header row plus three results.
            Assert.Equal(4, rows.Count);
            Assert.Equal(new[] { "Item", "Status", "Message" }, rows[0]);
            // Row 2 is the second result; Status is written as the enum's name.
            Assert.Equal(new[] { "b.sldprt", "Warning", "no material" }, rows[2]);
        }
    }
}
