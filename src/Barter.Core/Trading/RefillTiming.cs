/*
 * Collects elapsed time and call counts for storage operations, per thread, between Begin and End.
 * Measure returns a Span whose Dispose adds the Stopwatch ticks since the span was made to the
 * matching Cost. The day, scan, trader and refill counters change only while collection is active.
 * All state is thread-static, so work done on other threads is not counted.
 */
using System.Diagnostics;

namespace ZalraRia.Barter.Trading;

/// <summary>Diagnostic accounting for daily refill restore work. Disabled unless Begin has been called.</summary>
public static class RefillTiming
{
    public enum Operation { AuthorityRead, AuthorityWrite, LocalRead, LocalWrite, CloudRead, CloudWrite, Promote, Flush, CloudFinish }
    public struct Cost { public long Ticks; public int Count; }
    public struct Result
    {
        public long TotalTicks; public int Day, Scanned, Traders, Refilled;
        public Cost AuthorityRead, AuthorityWrite, LocalRead, LocalWrite;
        public Cost CloudRead, CloudWrite, Promote, Flush, CloudFinish;
    }
    public readonly struct Span : System.IDisposable
    {
        private readonly Operation operation; private readonly long start; private readonly bool enabled;
        /// <summary>
        /// Whether to record is fixed when the span is made, so a span opened before Begin records
        /// nothing even if it is disposed later.
        /// </summary>
        internal Span(Operation operation, bool enabled) { this.operation = operation; this.enabled = enabled; start = enabled ? Stopwatch.GetTimestamp() : 0; }
        public void Dispose()
        {
            if (!enabled) return;
            // Ticks are Stopwatch ticks; divide by Stopwatch.Frequency for seconds. Nested spans
            // are each counted in full, so LocalWrite time includes Flush time.
            long ticks = Stopwatch.GetTimestamp() - start;
            switch (operation)
            {
                case Operation.AuthorityRead: Add(ref result.AuthorityRead, ticks); break;
                case Operation.AuthorityWrite: Add(ref result.AuthorityWrite, ticks); break;
                case Operation.LocalRead: Add(ref result.LocalRead, ticks); break;
                case Operation.LocalWrite: Add(ref result.LocalWrite, ticks); break;
                case Operation.CloudRead: Add(ref result.CloudRead, ticks); break;
                case Operation.CloudWrite: Add(ref result.CloudWrite, ticks); break;
                case Operation.Promote: Add(ref result.Promote, ticks); break;
                case Operation.Flush: Add(ref result.Flush, ticks); break;
                case Operation.CloudFinish: Add(ref result.CloudFinish, ticks); break;
            }
        }
    }
    [System.ThreadStatic] private static bool active;
    [System.ThreadStatic] private static long started;
    [System.ThreadStatic] private static Result result;
    /// <summary>
    /// Clears any earlier results on this thread.
    /// </summary>
    public static void Begin() { result = default; started = Stopwatch.GetTimestamp(); active = true; }
    /// <summary>
    /// Returns a copy of the struct. A span still open at End adds to the thread's result later,
    /// until the next Begin clears it.
    /// </summary>
    public static Result End() { result.TotalTicks = Stopwatch.GetTimestamp() - started; active = false; return result; }
    public static void SetDay(int day) { if (active) result.Day = day; }
    public static void Scanned() { if (active) result.Scanned++; }
    public static void Trader() { if (active) result.Traders++; }
    public static void Refilled() { if (active) result.Refilled++; }
    public static Span Measure(Operation operation) => new(operation, active);
    private static void Add(ref Cost cost, long ticks) { cost.Ticks += ticks; cost.Count++; }
}
