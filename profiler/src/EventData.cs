/*
 * Per-event accumulator holding the call count, summed elapsed ticks and the latest start tick.
 */
namespace profiler {
public class EventData {
    public long count;
    public long totalTime;
    public long start;
    }
}
