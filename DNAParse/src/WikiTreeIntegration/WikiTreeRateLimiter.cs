/*
 * Enforces a client-side WikiTree call budget with one semaphore that lets only one caller at a
 * time through ConsumeAsync or ResetDailyCounter. Each consume first resets the counter when the
 * UTC date has changed, then throws once the daily cap is reached, otherwise waits out the minimum
 * spacing, counts the call and pushes the next allowed time forward.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// Client-side WikiTree API rate limiter and daily call budget: a minimum
    /// interval between calls and a maximum number of calls per UTC day.
    /// </summary>
    public static class WikiTreeRateLimiter
    {
        public static TimeSpan MinIntervalBetweenCalls { get; set; } = TimeSpan.FromMilliseconds(500);
        public static int MaxCallsPerDay { get; set; } = 2000;

        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starting at MinValue means the first call never waits.
        /// </summary>
        private static DateTime _nextEarliestCallUtc = DateTime.MinValue;
        /// <summary>
        /// Starting at MinValue's date makes the first rollover check record today and zero the
        /// counter.
        /// </summary>
        private static DateTime _todayDateUtc = DateTime.MinValue.Date;
        private static int _callsToday;

        public static int CallsToday
        {
            get
            {
                // Reading after UTC midnight reports 0 even before any new call; this path does
                // not take the gate.
                RolloverIfNewDay();
                return _callsToday;
            }
        }

        /// <summary>
        /// Waits for the next allowed slot, then consumes one call from the
        /// daily budget. Throws <see cref="WikiTreeDailyCapException"/> when
        /// the cap is exhausted.
        /// </summary>
        public static async Task ConsumeAsync(CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                RolloverIfNewDay();

                // The cap is checked before any delay, so a call over the cap throws at once and
                // finally still releases the gate.
                if (_callsToday >= MaxCallsPerDay)
                    throw new WikiTreeDailyCapException(
                        $"WikiTree daily call cap reached ({_callsToday}/{MaxCallsPerDay}). " +
                        "Either raise WikiTreeMaxCallsPerDay in settings or wait until tomorrow.");

                var now = DateTime.UtcNow;
                if (now < _nextEarliestCallUtc)
                {
                    // For example, if the next slot is 300.7 ms away, the cast gives 300 and the
                    // call waits 300 ms.
                    int waitMs = (int)(_nextEarliestCallUtc - now).TotalMilliseconds;
                    if (waitMs > 0)
                        await Task.Delay(waitMs, ct).ConfigureAwait(false);
                }

                // A cancelled delay throws before this, so the call is not counted.
                _callsToday++;
                _nextEarliestCallUtc = DateTime.UtcNow + MinIntervalBetweenCalls;
            }
            finally
            {
                _gate.Release();
            }
        }

        public static void ResetDailyCounter()
        {
            _gate.Wait();
            try
            {
                _todayDateUtc = DateTime.UtcNow.Date;
                _callsToday = 0;
            }
            finally
            {
                _gate.Release();
            }
        }

        private static void RolloverIfNewDay()
        {
            var today = DateTime.UtcNow.Date;
            if (today != _todayDateUtc)
            {
                _todayDateUtc = today;
                _callsToday = 0;
            }
        }
    }

    public class WikiTreeDailyCapException : Exception
    {
        public WikiTreeDailyCapException(string message) : base(message) { }
    }
}
