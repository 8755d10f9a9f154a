/*
 * Checks the static profiler.Tracer: while on it counts each start/end pair per event name and
 * reports it in Raport, and while off it records nothing.
 */
using profiler;
using Xunit;

namespace PerfectScan.Tests
{
    /// <summary>
    /// Tracer is static, so its tests share this collection, which xUnit runs one test at a time.
    /// </summary>
    [Collection("Tracer")]
    public class TracerTests
    {
        [Fact]
        public void RecordsEachEventsCountWhileSwitchedOn()
        {
            Tracer.TracingOn();
            Tracer.RecordStart("detect");
            Tracer.RecordEnd("detect");
            Tracer.RecordStart("detect");
            Tracer.RecordEnd("detect");
            Tracer.RecordStart("extract");
            Tracer.RecordEnd("extract");
            // An end with no matching start adds no entry, as the last assertion checks.
            Tracer.RecordEnd("never started");
            string raport = Tracer.Raport;
            Tracer.TracingOff();

            // Two start/end pairs of "detect" give the count c=2.
            Assert.Contains("detect c=2 t=", raport);
            Assert.Contains("extract c=1 t=", raport);
            Assert.DoesNotContain("never started", raport);
        }

        [Fact]
        public void RecordsNothingWhileSwitchedOff()
        {
            Tracer.TracingOff();
            Tracer.RecordStart("detect");
            Tracer.RecordEnd("detect");
            Assert.False(Tracer.IsTracingOn);
            Assert.Equal("", Tracer.Raport);
        }
    }
}
