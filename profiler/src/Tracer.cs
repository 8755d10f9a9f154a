/*
 * Times named events in one static map that exists only while tracing is on, and every call does
 * nothing while the map is null. RecordStart stamps a start tick, RecordEnd adds the elapsed ticks
 * and counts one call, and Raport lists each event's count and total milliseconds.
 */
namespace profiler {
using System;
using System.Collections.Generic;

public class Tracer {
    private static Dictionary<string, EventData> _trace;

    public static void Clear() {
        if (_trace == null)
            return;
        _trace.Clear();
    }

    public static void RecordStart(string eventName) {
        if (_trace == null)
            return;
        EventData e;
        if (!_trace.TryGetValue(eventName, out e)) {
            e = new EventData();
            _trace[eventName] = e;          // add event
        }
        e.start = DateTime.Now.Ticks;
        }

    public static void RecordEnd(string eventName) {
        if (_trace == null)
            return;
        EventData e;
        // An end with no earlier start for that name is ignored, and each end measures from the
        // most recent start only.
        if (_trace.TryGetValue(eventName, out e)) {
            e.count++;
            e.totalTime += DateTime.Now.Ticks - e.start;
            }
        }

    public static string Raport {get {
        string ret = "";
        if(_trace != null)
            foreach (var entry in _trace) {
                // Integer division truncates, so 15000 ticks shows as 1 ms.
                ret = ret+entry.Key+" c="+entry.Value.count+" t="+
                    (entry.Value.totalTime/TimeSpan.TicksPerMillisecond).ToString()+" ms\n";
                }
        return ret;
        }}

    public static void TracingOn() {
        // Turning tracing on again replaces the map and discards earlier totals.
        _trace = new Dictionary<string, EventData>();
    }

    public static void TracingOff() { _trace = null;}

    public static bool IsTracingOn {get{ return _trace != null;}}

}
}
